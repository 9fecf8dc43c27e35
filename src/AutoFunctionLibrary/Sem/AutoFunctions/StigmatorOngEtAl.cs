/*
 * Tunes the beam stigmator automatically. It saves the current scan state, switches to a
 * reduced-area scan with a corrected scan rotation, and then loops: each pass takes an
 * over-focused and an under-focused image around the working distance and turns each into a
 * log-scaled FFT power image. FourierThresholdHelper compares the pair and returns Ax, Ay and R,
 * which adapt per-axis stigmator steps and an optional working-distance correction. The loop ends
 * when IterationResults reports alignment or the iteration limit is reached. Execute must be the
 * entry point, because it sets the settings, data source and backup that every later step reads;
 * its finally block restores the scan state, and on an exception the catch also puts back the
 * stigmator and working distance.
 */
using Common.SimpleImageProcessing;
using Plugin.SEM.Infrastructure;
using SDBTool;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using tstMEA;

namespace XTCopied
{
    public class StigmatorOngEtAl
    {

		#region Fields

		bool abortRequest;

		BeamType beamType = BeamType.Electron;

		int quadindex = 1;

		/// <summary>
		/// Assigned at the start of Execute. PrepareScanningArea writes the adjusted reduced area
		/// back into this object, so the caller's settings instance is changed by a run.
		/// </summary>
		StigmatorOngEtAlSettings settings;

		/// <summary>
		/// Pixel rectangle of the reduced area, computed in PrepareScanningArea; GetImage reads it,
		/// so no image can be taken before scanning is prepared.
		/// </summary>
		private ImageArea square;
		private IImgSource dataSource;
		private string diagnosticsDir;
		/// <summary>
		/// Snapshot of the scan state taken before anything is changed; once it is non-null,
		/// Execute's catch and finally blocks restore from it.
		/// </summary>
		private OldSettings backup;

		/// <summary>
		/// Scan rotation read before PrepareScanning overwrites it, and written back on every exit
		/// from Execute.
		/// </summary>
		private double scanrotation_orig_deg;
		#endregion

		#region Diagnostic methods

		void StoreDebugImage(string s, Img i)
        {
        }

		#endregion

		#region Progress reporting and abort functionality


		void NotifyStartabilityChange()
		{
		}

		void SetProgress(double pgr)
		{
		}

		void AbortIfRequested()
		{
			if (abortRequest)
			{
				// The exception leaves FindIdealStigmator and passes through Execute's catch and
				// finally blocks, so an abort restores settings like any other failure.
				throw new AbortException("Aborting af");
			}
		}

		/// <summary>
		/// Only sets the flag and logs. The running search stops at its next AbortIfRequested check
		/// at the top of a loop pass, so a measurement already in progress finishes first.
		/// </summary>
		public void Abort()
		{
			abortRequest = true;
			Maps.LoggingService.Log.Warning(this, "Aborting request");
		}

		#endregion

		#region Functionality

		
		private void InitializeExecutionAndDumpSettings(StigmatorOngEtAlSettings executeSettings)
        {
			settings = executeSettings;
		}

		/// <summary>
		/// The order of steps matters. The data source must exist before StoreOriginalSettings
		/// reads from it, and the backup must be filled before PrepareScanning changes rotation and
		/// scan settings, so the restore paths have values to put back.
		/// </summary>
		public StigmatorResult Execute(StigmatorOngEtAlSettings executeSettings, string adiagnosticsDir, BeamType aBeamType, int aquadindex)
        {
			this.abortRequest = false;
			this.diagnosticsDir = adiagnosticsDir;

			SetProgress(0.0);

			InitializeExecutionAndDumpSettings(executeSettings);
			beamType = aBeamType;
			quadindex = aquadindex;

			// Captured before the try, so the catch can return the stigmator and working distance
			// to their starting values even after the loop has moved them.
			DoubleXY originalStig = SDB.GetStigmator(BeamType.Electron);
			double originalWD = SDB.GetWorkingDistance(beamType);
			// Cleared so that a failure while getting the data source, before
			// StoreOriginalSettings runs, skips restoration instead of using a stale backup.
			this.backup = null;

			try
			{
				this.dataSource = SDB.GetImageDataSource(beamType, quadindex);
				StoreOriginalSettings();
				PrepareScanning();

				return FindIdealStigmator(originalStig, originalWD);
			}
			catch (Exception) when (this.backup != null)
			{
				// Failure path only: the stigmator and working distance are also reset before the
				// exception is rethrown, and the finally block then runs as well.
				this.dataSource.ApplyCurrentScanSettings(this.backup.CurrentScanSettings);
				SDB.SetLineIntegration(this.backup.LineIntegration, BeamType.Electron);
				SDB.SetScanRotationDeg(scanrotation_orig_deg, BeamType.Electron);
				SDB.SetWorkingDistance(originalWD, beamType);
				SDB.SetStigmator(originalStig, BeamType.Electron);
				throw;
			}
			finally
			{
				// Runs on success and on failure. Unlike the catch, it also reapplies the
				// reduced-area scan settings, and it leaves the stigmator and working distance as
				// the search left them.
				if (this.backup != null)
				{
					this.dataSource.ApplyCurrentScanSettings(this.backup.CurrentScanSettings);
					this.dataSource.ApplyReducedAreaScanSettingsHACKProblemWithPlatformAndSAL(this.backup.RAScanSettings);
					SDB.SetLineIntegration(this.backup.LineIntegration, BeamType.Electron);
					SDB.SetScanRotationDeg(scanrotation_orig_deg, BeamType.Electron);
				}
			}
		}

		void StoreOriginalSettings()
		{
			{
				this.backup = new OldSettings();
				this.backup.LineIntegration = SDB.GetLineIntegration(beamType);
				this.backup.WD = SDB.GetWorkingDistance(beamType);
				this.backup.Stigmator = SDB.GetStigmator(beamType);
				this.backup.RAScanSettings = this.dataSource.ReadReducedAreaScanSettings();
				this.backup.CurrentScanSettings = this.dataSource.ReadCurrentScanSettings();
				this.backup.HFV = SDB.GetHFV(beamType);
			}
		}

		private void PrepareScanningArea()
		{
			// Starts from the saved reduced-area settings and overrides dwell, frame count,
			// filter, line integration, bit depth and resolution from settings.
			ScanSet newss = backup.RAScanSettings.Clone();
			newss.DwellTime = settings.DwellTime;
			newss.NumberOfFrames = settings.FrameCount;
			// A FrameCount of 1 leaves the filter undefined; any other count selects averaging.
			newss.Filter = newss.NumberOfFrames == 1 ? FilterType.FilterTypeUndefined : FilterType.FilterTypeAverage;
			newss.LineIntegration = settings.LineIntegration;
			newss.BitDepth = settings.BitDepth;

			newss.ScanResolution = new Resolution(settings.Resolution.Width, settings.Resolution.Height);
			Rect raLocation = settings.ReducedAreaLocation;
			// The limiter is called with 100 and may reshape the area. The adjusted rectangle is
			// both stored in settings and used for the scan.
			ReducedAreaLimitter.CheckAndFixSquareReducedAreaAndMinimalSize(settings.Resolution, ref raLocation, "StigmatorOngEtAl", 100);
			settings.ReducedAreaLocation = raLocation;
			newss.ReducedArea = settings.ReducedAreaLocation;

			square = tstMEA.TypeConvertor.GetReducedAreaLocationInPixels(settings.ReducedAreaLocation, settings.Resolution);
			// A non-square area is only logged; acquisition continues with the rectangle as it is.
			if (square.Height != square.Width)
			{
				Maps.LoggingService.Log.Warning(this, string.Format("!!StigmatorOngEtAl - Acquisition area has to be square, now it is {0}x{1}\r\nPlease, modify the area.", square.Width, square.Height));
			}
			{
				this.dataSource.ApplyCurrentScanSettings(newss);
			}
		}

		/// <summary>
		/// Sets the scan rotation to the negated auto rotation after saving the old value; for
		/// example, an auto rotation of 12 degrees gives a scan rotation of -12. It then applies
		/// the area settings and starts acquiring, all before the first image is grabbed.
		/// </summary>
		private void PrepareScanning()
		{
			scanrotation_orig_deg = SDB.GetScanRotationDeg(BeamType.Electron);
			double scanrotationcorrectionDeg = -SDB.GetAutoRotationDeg(BeamType.Electron);
			Maps.LoggingService.Log.Trace(this, String.Format("StigmatorRotationCorrection {0}", scanrotationcorrectionDeg));
			SDB.SetScanRotationDeg(scanrotationcorrectionDeg, BeamType.Electron);
			PrepareScanningArea();



			this.dataSource.StartAcquiring();
			SetProgress(0.05);
		}
		#endregion


		#region Algorithm


		string FormatWD(double wd)
		{
			// Working distance is in metres; the factor 1e3 prints millimetres, e.g. 0.004 prints
			// 4.000000 [mm].
			return String.Format("{0:F6} [mm]", wd * 1e3);
		}

		string FormatStig(DoubleXY v)
		{
			return String.Format("{0:F9}, {1:F9}", v.X, v.Y);
		}

		/// <summary>
		/// All step sizes are instrument sensitivities scaled by settings: the focus offset is the
		/// WD sensitivity times WDStep, and the correction base is the same sensitivity times
		/// BaseWDCorrectionStep. One measurement at the starting values seeds the results before
		/// any change is made.
		/// </summary>
		private StigmatorResult FindIdealStigmator(DoubleXY originalStig, double originalWD)
		{
			double WDstep = SDB.GetWorkingDistanceSensitivity(beamType) * settings.WDStep;
			double baseWDCorrectionStep = SDB.GetWorkingDistanceSensitivity(beamType) * settings.BaseWDCorrectionStep;
			Maps.LoggingService.Log.Trace(this, String.Format("Using WD step {0}, correction WD step {1}", FormatWD(WDstep), FormatWD(baseWDCorrectionStep)));


			DoubleXY originalStigmatorSensitivity = SDB.GetStigmatorSensitivity(BeamType.Electron);
			// Per-axis base step, e.g. sensitivity (0.001, 0.002) with StigmationStep 14 gives
			// (0.014, 0.028); nDeltaStig starts from this value and then adapts.
			DoubleXY stigmatorSensitivity = new DoubleXY(originalStigmatorSensitivity.X * settings.StigmationStep, originalStigmatorSensitivity.Y * settings.StigmationStep);
			Maps.LoggingService.Log.Trace(this, String.Format("Using stig. step {0}", FormatStig(stigmatorSensitivity)));


			GrabTesting("xBegin");

			IterationResults results = new IterationResults(settings);

			{
				results.AddResult(GetStigmationAndFocusInformation(1, originalWD, WDstep));
			}

			int iteration = 0;
			double currWD = originalWD;
			DoubleXY currStig = originalStig.Clone();

			DoubleXY nDeltaStig = stigmatorSensitivity.Clone();
			DoubleXY deltaStigLast = new DoubleXY(0.0, 0.0);

			// Alignment is checked first, so iteration is only incremented when another pass runs.
			// Because of the post-increment, iteration is 1 in the first pass; with
			// MaxStigIterations 20 the body runs at most 20 times.
			while (!results.WeAreAligned() && iteration++ < settings.MaxStigIterations)
			{
				double pr = (double)iteration / settings.MaxStigIterations;
				// The 0.05 floor keeps progress from falling below the value set by
				// PrepareScanning, e.g. iteration 1 of 20 reports 0.05 rather than 0.05 exactly by
				// chance.
				SetProgress((pr < 0.05) ? 0.05 : pr);
				AbortIfRequested();

				Maps.LoggingService.Log.Trace(this, String.Format("Iteration: {0}, {1}", iteration, results.GetLastResultLogLine()));

				if (results.ShouldCorrectWD())
				{
					// The correction is proportional to the last R: with base step b and R = -0.3,
					// WD moves by -3b. The new currWD takes effect through the next measurement.
					double c = baseWDCorrectionStep * results.LastResult.R * 10;
					currWD = currWD + c;
					Maps.LoggingService.Log.Trace(this, String.Format("Correcting working distance for {0} to {1}", FormatWD(c), FormatWD(currWD)));
				}

				DoubleXY deltastig = new DoubleXY(0, 0);

				bool changeX, changeY;
				results.ShouldChangeStigmation(out changeX, out changeY);

				// Step adaptation per axis. When the previous delta and the new A value have the
				// same sign, the step grows by one sensitivity unit; when the signs differ, it
				// halves; when the axis is not to be changed but moved last time, it also halves.
				// A zero previous delta leaves the step unchanged. For example, step 14u, last
				// delta +5 and Ax = +0.4 give 15u, while Ax = -0.4 gives 7u.
				if (changeX)
				{
					if (deltaStigLast.X * results.LastResult.Ax > 0.0)
					{
						nDeltaStig.X = nDeltaStig.X + stigmatorSensitivity.X;
					}
					if (deltaStigLast.X * results.LastResult.Ax < 0.0)
					{
						nDeltaStig.X = nDeltaStig.X / 2;
					}
				}
				else if (deltaStigLast.X != 0.0)
				{
					nDeltaStig.X = nDeltaStig.X / 2;
				}
				if (changeY)
				{
					if (deltaStigLast.Y * results.LastResult.Ay > 0.0)
					{
						nDeltaStig.Y = nDeltaStig.Y + stigmatorSensitivity.Y;
					}
					if (deltaStigLast.Y * results.LastResult.Ay < 0.0)
					{
						nDeltaStig.Y = nDeltaStig.Y / 2;
					}
				}
				else if (deltaStigLast.Y != 0.0)
				{
					nDeltaStig.Y = nDeltaStig.Y / 2;
				}
				// The applied change is the step times the measured A value, so both size and
				// direction follow the measurement, e.g. step 15u and Ax = -0.4 give -6u. Axes
				// that are not flagged get zero.
				if (changeX)
				{
					deltastig.X = nDeltaStig.X* results.LastResult.Ax;
				}
				if (changeY)
				{
					deltastig.Y = nDeltaStig.Y * results.LastResult.Ay;
				}
				Maps.LoggingService.Log.Trace(this, String.Format("StigDelta is {0}", FormatStig(deltastig)));
				currStig.X += deltastig.X;
				currStig.Y += deltastig.Y;

				// Kept for the sign comparison in the next pass.
				deltaStigLast = deltastig.Clone();


				SetStigmatorWithRespectToLogLimits(currStig);

				results.AddResult(GetStigmationAndFocusInformation(iteration, currWD, WDstep));
			}

			Maps.LoggingService.Log.Info(this, String.Format("Final statistics: {0}", results.GetLastResultLogLine()));

			if (settings.DoWDCorrection)
			{
				SDB.SetWorkingDistanceNoDegauss(currWD, beamType);
			}

			SetProgress(1.00);


			GrabTesting("xEnd");

			// Built from the last measurement, whether or not alignment was reached before the
			// iteration limit.
			var csd = new StigmatorOngEtAlResultDetails(results.LastResult.Ax, results.LastResult.Ay, results.LastResult.R);

			return new StigmatorResult { Details = csd};
		}



		private void SaveDiagnosticsImage(Img img, int index, string tag)
		{
			if (!Directory.Exists(diagnosticsDir))
			{
				DirUtils.CreateDirectoryRecursively(diagnosticsDir);
			}
			// Files are named by zero-padded index and tag, e.g. index 3 with tag 1OF gives
			// img_0003_1OF.png.
			string path = Path.Combine(diagnosticsDir, string.Format("img_{0:0000}_{1}.png", index, tag));
			ImgFormatExporter.Save(img, path);
		}

		void SaveDiagnosticsImageSpec(Img img, string name)
		{
			if (!Directory.Exists(diagnosticsDir))
			{
				DirUtils.CreateDirectoryRecursively(diagnosticsDir);
			}
			string path = Path.Combine(diagnosticsDir, string.Format("{0}.png", name));
			ImgFormatExporter.Save(img, path);
		}


		/// <summary>
		/// Saves one image and its FFT under a fixed name; it is called before the search and after
		/// it.
		/// </summary>
		private void GrabTesting(string name)
		{
			Img img = GetImage();
			SaveDiagnosticsImageSpec(img, name);
			Img fftimg = ComputeFFT(img);
			SaveDiagnosticsImageSpec(fftimg, name + "_FFT");
		}


		private Img ComputeFFT(Img inputImage)
		{
			return ComputeFFTInternal(inputImage);
		}

		/// <summary>
		/// Hann window weight for sample n of N, 0 at both ends and 1 in the middle; e.g. N = 5
		/// gives 0, 0.5, 1, 0.5, 0.
		/// </summary>
		private static double Hann(int n, int N)
		{
			return 0.5 * (1.0 - Math.Cos(2 * Math.PI * n / (N - 1)));
		}

		/// <summary>
		/// Produces a display image of the centred power spectrum. Mean-subtracted, Hann-windowed
		/// pixels go through a 2D forward FFT and are shifted so zero frequency sits in the centre.
		/// The result is squared to power, log-compressed and stretched to 0..255.
		/// </summary>
		private Img ComputeFFTInternal(Img inputImage)
		{
			// Normalize the input image data to the range 0 to 1
			ImgMath.Normalize(inputImage, 0, 1);
			float mean = ImgStatistics.Mean(inputImage);

			int width = inputImage.width;
			int height = inputImage.height;

			// Compute fft image
			Img hannedImage = inputImage.EmptyClone();

			// Apply Hann windowing
			for (int y = 0; y < height; ++y)
			{
				double hy = Hann(y, height);
				for (int x = 0; x < width; ++x)
				{
					double hx = Hann(x, width);
					// Removing the mean and tapering the edges keep the zero-frequency peak and
					// edge discontinuities from dominating the spectrum.
					double v = (inputImage.data[y * width + x] - mean);
					hannedImage.data[y * width + x] = (float)(v * hx * hy);
				}
			}

			ImgCplx fft = new ImgCplx(hannedImage);
			ImgFftw.Fftw2d(FftDirection.Forward, fft.Re.data, fft.Im.data, fft.Re.width, fft.Re.height);

			ImgCplx fftshifted = fft.FFTShift();

			Img fftImage = inputImage.EmptyClone();

			// compute FFT magnitude
			for (int y = 0; y < height; ++y)
				for (int x = 0; x < width; ++x)
				{
					float re = fftshifted.Re.data[y * width + x];
					float im = fftshifted.Im.data[y * width + x];
					fftImage.data[y * width + x] = re * re + im * im;
				}

			// Log - scale
			float fft_image_min;
			float fft_image_max;
			ImgStatistics.MinMax(fftImage, out fft_image_min, out fft_image_max);
			// The power is divided by log2 of its maximum and then compressed with log(1 + p).
			// This loop only finds the minimum and maximum of those log values, so the next loop
			// can stretch them to 0..255.
			fftImage = fftImage / (float)Math.Log(fft_image_max, 2);
			float fft_min = Single.MaxValue, fft_max = Single.MinValue;
			for (int y = 0; y < height; ++y)
				for (int x = 0; x < width; ++x)
				{
					float fft_pix = fftImage.data[y * width + x];
					fft_pix = (float)Math.Log(1 + fft_pix);
					if (fft_pix < fft_min)
					{
						fft_min = fft_pix;
					}
					if (fft_pix > fft_max)
					{
						fft_max = fft_pix;
					}
				}

			Img NormalizedFftImage = inputImage.EmptyClone();
			for (int y = 0; y < height; ++y)
				for (int x = 0; x < width; ++x)
				{
					float fft_pix = fftImage.data[y * width + x];
					double scaled = 255 * (Math.Log(1 + fft_pix) - fft_min) / (fft_max - fft_min);
					NormalizedFftImage.data[y * width + x] = (float)(scaled);
				}

			return NormalizedFftImage;
		}


		/// <summary>
		/// Takes one image at baseWD + step and one at baseWD - step, waiting
		/// WDSetStabilizationTimeMS after each move, then returns to baseWD and compares the two
		/// FFT images. The threshold search first runs between InitialFourierThreshold and 255,
		/// then between 1 and InitialFourierThreshold; if both fail it throws, which ends Execute
		/// through its restore paths.
		/// </summary>
		private FourierThresholdHelper.ThresholdData GetStigmationAndFocusInformation(int iteration, double baseWD, double wDStep)
		{
			SDB.SetWorkingDistanceNoDegauss(baseWD + wDStep, beamType);
			Thread.Sleep(settings.WDSetStabilizationTimeMS);

			Img overImg = GetImage();
			SaveDiagnosticsImage(overImg, iteration, "1OF");

			SDB.SetWorkingDistanceNoDegauss(baseWD - wDStep, beamType);
			Thread.Sleep(settings.WDSetStabilizationTimeMS);

			Img underImg = GetImage();
			SaveDiagnosticsImage(underImg, iteration, "1UF");

			// restore previous WD
			SDB.SetWorkingDistanceNoDegauss(baseWD, beamType);

			Img fftOverImg = ComputeFFT(overImg);
			Img fftUnderImg = ComputeFFT(underImg);

			SaveDiagnosticsImage(fftOverImg, iteration, "2OF_FFT");
			SaveDiagnosticsImage(fftUnderImg, iteration, "2UF_FFT");

			FourierThresholdHelper.ThresholdData? data = FourierThresholdHelper.GetFourierThreshold((byte)settings.InitialFourierThreshold, 255,
				settings.SwapAxes, settings.SwapXPolarity, settings.SwapYPolarity,
				fftOverImg, fftUnderImg);


			if (!data.HasValue)
			{
				Maps.LoggingService.Log.Warning(this, String.Format("Fourier threshold not found for the given initial threshold {0}, trying lower values, result may be unreliable.", settings.InitialFourierThreshold));

				data = FourierThresholdHelper.GetFourierThreshold(1, (byte)settings.InitialFourierThreshold,
					settings.SwapAxes, settings.SwapXPolarity, settings.SwapYPolarity,
					fftOverImg, fftUnderImg);

				if (!data.HasValue)
				{
					throw new InvalidOperationException("Unable to get the best threshold of Fourier transform images.");
				}
			}

			return data.Value;
		}

		/// <summary>
		/// Clamps each axis to the limits reported by SDB: an out-of-range value becomes 0.999
		/// times the crossed limit, e.g. X = 1.2 with high 1.0 becomes 0.999. A failed set is only
		/// logged, so the search continues and measures with the stigmator left as it was.
		/// </summary>
		private void SetStigmatorWithRespectToLogLimits(DoubleXY stig)
		{
			DoubleXY low, high;

			SDB.GetStigmatorLimits(out low, out high, BeamType.Electron);

			if (stig.X > high.X)
			{
				stig.X = high.X * 0.999;
				Maps.LoggingService.Log.Warning(this, "algorithm requested to set stigmator value beyond limits, lowering X to limits.");
			}
			if (stig.Y > high.Y)
			{
				stig.Y = high.Y * 0.999;
				Maps.LoggingService.Log.Warning(this, "algorithm requested to set stigmator value beyond limits, lowering Y to limits.");
			}

			if (stig.X < low.X)
			{
				stig.X = low.X * 0.999;
				Maps.LoggingService.Log.Warning(this, "algorithm requested to set stigmator value beyond limits, raising X to limits.");
			}
			if (stig.Y < low.Y)
			{
				stig.Y = low.Y * 0.999;
				Maps.LoggingService.Log.Warning(this, "algorithm requested to set stigmator value beyond limits, raising Y to limits.");
			}

			try
			{
				SDB.SetStigmator(stig, BeamType.Electron);
			}
			catch (Exception ex)
			{
				Maps.LoggingService.Log.Error(this, String.Format("Failed to set stigmator value {0}", stig), ex);
			}
		}

		private Img GetImage()
		{
			// Each image comes from a restarted scan after the latest WD or stigmator change, and
			// covers only the square region.
			this.dataSource.RestartScan();
			return this.dataSource.GetSEMImagePart(square, 1, 10.0, 8);
		}

		#endregion
	}

	/// <summary>
	/// Read-only after construction; carries the Ax, Ay and R values of the final measurement.
	/// </summary>
	public class StigmatorOngEtAlResultDetails
    {
		public double Ax { get; private set; }
		public double Ay { get; private set; }
		public double R { get; private set; }

		public StigmatorOngEtAlResultDetails(double ax, double ay, double r)
        {
			this.Ax = ax;
			this.Ay = ay;
			this.R = r;
        }
    }

	/// <summary>
	/// The converter lets property grids show this object as an expandable nested item. WDStep,
	/// BaseWDCorrectionStep and StigmationStep are multiplied by instrument sensitivities, so they
	/// count sensitivity units, not physical sizes.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class StigmatorOngEtAlSettings
	{
		public StigmatorOngEtAlSettings()
		{
			// Relative frame coordinates; they are converted to pixels with Resolution and may be
			// reshaped by the limiter.
			ReducedAreaLocation = new Rect(0.375, 0.355, 0.625, 0.644);
			Resolution = new Resolution(1024, 884);

			DwellTime = 1e-6;
			UseFourierDifferencesOnly = false;
			InitialFourierThreshold = 90;
			WDStep = 330;
			WDSetStabilizationTimeMS = 50;
			SwapAxes = true;
			SwapXPolarity = false;
			SwapYPolarity = false;
			DoSimpleDiagnosticMeasurement = false;
			DoScanRotDiagnosticMeasurement = false;
			StoreThresholdedImages = false;
			StigmationStep = 14;//14 for scios, 6 for helios
			MaxStigIterations = 20;
			AlignedThreshold = 3;
			AlignedAveragingThresholdForEach = 6;
			AlignedNumOfAveragedResults = 3;
			DoWDCorrection = true;
			BaseWDCorrectionStep = 7;

			FrameCount = 1;
			LineIntegration = 1;
			BitDepth = 8;
		}

		public Rect ReducedAreaLocation { get; set; }
		public Resolution Resolution { get; set; }

		[Description("Use 3e-06 for Quanta, use 1.0e-6 for anything else")]
		public double DwellTime { get; set; }

		public double WDStep { get; set; }

		[Description("For Versa use 90, for others use 50")]
		public int WDSetStabilizationTimeMS { get; set; }

		public bool UseFourierDifferencesOnly { get; set; }
		public int InitialFourierThreshold { get; set; }

		[Description("Use false for NNS and Quanta, use true for Versa, Scios and Helios")]
		public bool SwapAxes { get; set; }

		[Description("Use false for NNS, Quanta, Scios and Helios, use true for Versa")]
		public bool SwapXPolarity { get; set; }

		[Description("Use false for NNS, Quanta, Versa and Scios, use true for Helios")]
		public bool SwapYPolarity { get; set; }

		public bool DoSimpleDiagnosticMeasurement { get; set; }
		public bool DoScanRotDiagnosticMeasurement { get; set; }

		public bool StoreThresholdedImages { get; set; }

		[Description("Use approx. 14 for Scios, 6 for Helios")]
		public double StigmationStep { get; set; }

		public int MaxStigIterations { get; set; }

		public double AlignedThreshold { get; set; }

		public double AlignedAveragingThresholdForEach { get; set; }

		public int AlignedNumOfAveragedResults { get; set; }

		public bool DoWDCorrection { get; set; }
		public double BaseWDCorrectionStep { get; set; }

		public int FrameCount { get; set; }
		public int LineIntegration { get; set; }

		public int BitDepth { get; set; }
	}
}
