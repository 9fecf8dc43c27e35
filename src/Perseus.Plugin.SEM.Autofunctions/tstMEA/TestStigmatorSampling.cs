/*
 * Corrects the stigmator by alternating an external convergence routine with image sampling, and
 * keeps whichever observed microscope state is sharpest. Execute backs up the scan settings and
 * grabs key samples before and after repeated convergence runs. It can also sweep working distance
 * and stigmator over a spiral grid. Sharpness is computed on median-filtered image parts, and the
 * best sample's WD and stigmator are written back to the microscope. SetParameters and
 * SetDiagnosticsDir must be called before Execute. Abort may come from another thread and takes
 * effect at the abortion points and inside a running convergence.
 */
using Common.SimpleImageProcessing;
using Rendario.Common.Metadata;
using Maps.LoggingService;
using Plugin.SEM.Autofunctions;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces.Enums;
using SDBTool;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using XTCopied;

namespace tstMEA
{

    public class TestStigmatorSampling
    {
        /// <summary>
        /// Written by Abort, possibly from another thread. It is never reset, so after one Abort
        /// every later AbortionPoint on this instance throws.
        /// </summary>
        private volatile bool stopRequest = false;

        private ImageArea square;       // position and dimension of the small image
        private int bits;               // bit depth

        private IImgSource dataSource;
        private BeamType beamType;
        /// <summary>
        /// Both beamType and quad are overwritten at the start of Execute, with Electron and 1.
        /// </summary>
        private int quad;

        private int samplingResolution = 1;     // the number of half-size frames in one direction
        private bool doSpiralSampling = false;

        private string dirDiagnostics;

        /// <summary>
        /// Non-null only while DoConvergence runs, so Abort and OnAbort can forward the request to
        /// it.
        /// </summary>
        private StigmatorOngEtAl custom_af; // Custom stigmator

        private StigmatorOngEtAlSettings set;

        /// <summary>
        /// Both backups are taken at the start of Execute and reapplied on the success path and in
        /// SwitchSettingsBack.
        /// </summary>
        private ScanSet backup;
        private ScanSet backupRedAreaScanSettings;
        /// <summary>
        /// The reduced-area scan setup applied before every key grab.
        /// </summary>
        private ScanSet S;

        /// <summary>
        /// Replaced only when an evaluation finds a best key sample. Execute compares it by
        /// reference with the spiral winner.
        /// </summary>
        private RecStig currentBestSample;  // the best one from all samples including spiral sampling

        /// <summary>
        /// Key samples in grab order. An entry's index plus one is its file number in SaveImages.
        /// </summary>
        List<RecStig> lstKeySamples;

        /// <summary>
        /// Recreated at each spiral run; its samples never go to disk, and only its winner is
        /// copied into the key list.
        /// </summary>
        List<RecStig> lstSamples;   // samples produced by spiral sampling


        public void SetParameters(Plugin.SEM.Interfaces.IStigmatorSettings par, int quad, BeamType beamType)
        {
            // The Rect is built from the reduced area's left, top, right and bottom values as
            // given.
            set = new StigmatorOngEtAlSettings()
            {
                Resolution = new Resolution(par.Resolution.Width, par.Resolution.Height),
                DwellTime = par.DwellTime,
                LineIntegration = par.LineIntegration,
                FrameCount = par.FrameCount,
                ReducedAreaLocation = new Rect(par.ReducedAreaLocation.Left, par.ReducedAreaLocation.Top, par.ReducedAreaLocation.Right, par.ReducedAreaLocation.Bottom),
            };
            // This must follow the construction above because it changes fields of set.
            FixSettingsForSimulation();

            doSpiralSampling = par.DoSpiralSampling;
            samplingResolution = par.SamplingResolution;
        }


        public void SetDiagnosticsDir(string adirDiagnostics)
        {
            this.dirDiagnostics = adirDiagnostics;
        }

        public AutofunctionResult Execute()
        {
            // Each DoConvergence call overwrites result, so on success the method returns the
            // outcome of the last convergence run.
            AutofunctionResult result = AutofunctionResult.Ok;

            try
            {
                try
                {
                    // The diagnostics folder is emptied at each run, which removes files from a
                    // previous run. IO failures here are only logged, and the run continues.
                    if (!Directory.Exists(dirDiagnostics))
                    {
                        DirUtils.CreateDirectoryRecursively(dirDiagnostics);
                    }
                    DirUtils.ClearDirectory(dirDiagnostics);
                }
                catch (IOException e)
                {
                    Log.Error(this, "IOException", e);
                }

                beamType = BeamType.Electron;
                quad = 1;

                // Preparation
                //-------------------------------------------
                // Preserve settings
                dataSource = SDB.GetImageDataSource(beamType, quad);
                backupRedAreaScanSettings = dataSource.ReadReducedAreaScanSettings(); // settings for the small scan area (for general use it is around the patter that helps to correct)
                backup = dataSource.ReadCurrentScanSettings();       // settings for the larger scan area (customer settings from SEM, it will be altered)

                double defaultDwellTime = set.DwellTime; // the default value is from the settings but it can be made longer later

                // For SEM specific settings:
                bits = 8;

                // Final bitmap settings
                S = new ScanSet
                {
                    ScanMode = ScanMode.ReducedArea,
                    ScanResolution = set.Resolution,
                    ReducedArea = set.ReducedAreaLocation,
                    LineIntegration = 1,
                    NumberOfFrames = 1, // ScanInterlacing should be set to 1
                    ScanInterlacing = 1,
                    DwellTime = defaultDwellTime,
                    BitDepth = bits,
                };

                // Converts the reduced area, at the scan resolution in S, into the pixel rectangle
                // that every grab reads.
                square = TypeConvertor.GetReducedAreaLocationInPixels(S.ReducedArea, S.ScanResolution);

                // Prepare link to list of Key samples
                lstKeySamples = new List<RecStig>();

                // Sample the current state and immediate environment
                GrabAndStoreStatus();
                AbortionPoint();

                // Do stigmator convergence
                result = DoConvergence("1");
                AbortionPoint();
                GrabAndStoreStatus();

                // Do spiral sampling
                RecStig bestFromSpiral = null;
                if (doSpiralSampling)
                {
                    AbortionPoint();
                    bestFromSpiral = DoSpiralSamplingAndEvaluation();
                }

                AbortionPoint();
                // At this point the key list may include the spiral winner. The evaluation weighs
                // it against the convergence results and moves the microscope to the overall best.
                EvaluateKeySamplesAndSetTheCurrentBestToMicroscope();

                // Reference equality holds only if the spiral winner, which was appended to the
                // key list, was picked as best. Convergence then reruns starting from that state,
                // writing to subfolder "1_".
                if (doSpiralSampling && bestFromSpiral == currentBestSample && currentBestSample != null)
                {
                    AbortionPoint();
                    result = DoConvergence("1_");
                    AbortionPoint();
                    GrabAndStoreStatus();
                }

                AbortionPoint();
                EvaluateKeySamplesAndSetTheCurrentBestToMicroscope();

                // Do stigmator convergence (again)
                AbortionPoint();
                // A final convergence runs from the best state so far, followed by a grab and an
                // evaluation. The microscope ends at the best key sample overall, which need not
                // be the result of this run.
                result = DoConvergence("X");
                AbortionPoint();
                GrabAndStoreStatus();

                EvaluateKeySamplesAndSetTheCurrentBestToMicroscope();


                // Save diagnostic images
                SaveImages(lstKeySamples);

                // On success, acquisition is stopped before both scan settings are restored, and
                // it is not restarted here, unlike in SwitchSettingsBack.
                dataSource.StopAcquiring();
                dataSource.ApplyCurrentScanSettings(backup);
                dataSource.ApplyReducedAreaScanSettingsHACKProblemWithPlatformAndSAL(backupRedAreaScanSettings);
            }
            catch (Exception e)
            {
                Log.Error(this, "Sampling stigmator stopped", e);
                // An AbortException from an abortion point maps to Abort, and anything else maps
                // to Exception. Scan settings are restored and acquisition is restarted. No
                // diagnostic images are saved on this path.
                result = e is AbortException ? AutofunctionResult.Abort : AutofunctionResult.Exception;
                SwitchSettingsBack();
            }

            return result;
        }

        public void Abort()
        {
            stopRequest = true;
            // This also reaches a convergence that is already running, which would otherwise
            // continue until it finished.
            custom_af?.Abort();
        }


        protected void OnAbort()
        {
            custom_af?.Abort();
            // Thrown out to the catch in Execute after the running convergence has been told to
            // stop.
            throw new AbortException();
        }


        protected void AfterOtherException(Exception exc)
        {
            SwitchSettingsBack();
        }


        private void FixSettingsForSimulation()
        {
            // If a process with this name runs, iterations are capped at 3 and WD stabilization is
            // set to 2000 ms. Otherwise the settings keep their values.
            Process[] simulatorProc = Process.GetProcessesByName("vsImageSimulator");
            if (simulatorProc.Length == 0)
            {
                return;
            }

            set.MaxStigIterations = 3;
            set.WDSetStabilizationTimeMS = 2000;
        }


        private void AbortionPoint()
        {
            if (stopRequest)
            {
                OnAbort();
            }
        }


        /// <summary>
        /// Grab image and store a sample to the list of key samples
        /// </summary>
        private void GrabAndStoreStatus()
        {
            // S is reapplied and acquisition restarted before each key grab, so every key sample
            // uses the same reduced-area setup whatever ran before. The spiral sweep, for one,
            // stops acquisition at its end.
            dataSource.ApplyCurrentScanSettings(S);
            dataSource.StartAcquiring();
            Thread.Sleep(1000); // at least 500 ms are required for scan to settle

            var item = CreateRecordByGrab();        // w/ calculating sharpness
            lstKeySamples.Add(item);
        }


        private void EvaluateKeySamplesAndSetTheCurrentBestToMicroscope()
        {
            // Only records not yet evaluated are computed. FindBestIndex keeps the earliest record
            // on ties, and the winner's recorded WD and stigmator are then sent to the microscope.
            EvaluateSharpness(lstKeySamples); // one should be the best and spiral sampling is not evaluated together
            int maxIndex = FindBestIndex(lstKeySamples);
            if (maxIndex >= 0)
            {
                currentBestSample = lstKeySamples[maxIndex];
                // The name b_{maxIndex+1} matches the file SaveImages writes for this record.
                Log.Info(this, $"Current Best: {currentBestSample.MakeInfo()},  image: {String.Format("b_{0:D4}.png", maxIndex + 1)}");
                SDB.SetWorkingDistance(currentBestSample.wd, beamType);
                SDB.SetStigmator(new DoubleXY(currentBestSample.sx, currentBestSample.sy), beamType);
            }
            else
            {
                Log.Warning(this, $"No best image found!");
            }
        }


        private Img GrabPartImg()
        {
            // Reads the pixels of the reduced-area rectangle at the configured bit depth.
            return dataSource.GetSEMImagePart(square, 1, 10, bits);
        }

        private Bitmap GrabPart()
        {
            int cenX = 384;
            int cenY = 345;
            int partSide = 256; // pixels

            int x1 = cenX - partSide / 2;
            int y1 = cenY - partSide / 2;

            Rectangle bounds = new Rectangle(x1, y1, partSide, partSide);

            Bitmap bmp = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            Graphics g = Graphics.FromImage(bmp);
            g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bmp.Size, CopyPixelOperation.SourceCopy);

            return bmp;
        }


        private RecStig CreateRecordByGrab()
        {
            // Reads the current WD and stigmator back from the microscope, so the record holds the
            // reported state rather than a requested value.
            double wd = SDB.GetWorkingDistance(beamType);
            DoubleXY stig = SDB.GetStigmator(beamType);
            return CreateRecordByGrab(stig.X, stig.Y, wd);
        }


        private void AddActualGrabToSamples()
        {
            double wd = SDB.GetWorkingDistance(beamType);
            DoubleXY stig = SDB.GetStigmator(beamType);
            var item = CreateRecordByGrab(stig.X, stig.Y, wd);
            // The list is created by DoSpiralSamplingAndEvaluation before the sweep, which is the
            // only caller path.
            lstSamples.Add(item);
        }


        private RecStig DoSpiralSamplingAndEvaluation()
        {
            lstSamples = new List<RecStig>();
            SampleStigmatorSpiral();

            // Spiral samples are evaluated apart from the key samples. The winner is appended to
            // the key list, where its position equals lstKeySamples.Count, the number used in the
            // log.
            EvaluateSharpness(lstSamples);
            int maxIndex = FindBestIndex(lstSamples);
            if (maxIndex >= 0)
            {
                var item = lstSamples[maxIndex];
                lstKeySamples.Add(item);
                Log.Info(this, $"Best from spiral sampling: {item.MakeInfo()},  image: {String.Format("b_{0:D4}.png", lstKeySamples.Count)}");
                return item; // spiral sampling is present
            }
            else
            {
                Log.Warning(this, $"No best image found!");
                // A null return makes the rerun condition in Execute false.
                return null;    // spiral sampling is not present (because not successful)
            }
        }


        private void SampleStigmatorSpiral()
        {
            int wdTime = 150;
            int wait1 = 100;
            int waitBeforeStatus = 50;

            // The sweep is centred on the working distance found at its start. Each step sets wd0
            // plus an offset, so errors do not accumulate.
            double wd0 = SDB.GetWorkingDistance(beamType);

            // warm-up
            Thread.Sleep(wait1);
            AddActualGrabToSamples();
            Thread.Sleep(waitBeforeStatus);
            AddActualGrabToSamples();

            // WD range is [-X, +X]
            const double wdToleranceHalfInMeters = 80E-6;

            // The step is 16 µm. The loop starts at wd0 − 80 µm and stops before reaching wd0 + 80
            // µm, so the upper bound itself is not sampled.
            const double wdsampling = wdToleranceHalfInMeters / 5;

            // ATTENTION: Stig is limited to the range [-0.01, +0.01]
            double xx = 0.005; // stig range reduction, value usually determined through testing
            // With xx = 0.005, both stigmator axes are limited to [-0.005, +0.005].
            double stigaxmin = -0.01 + xx;
            double stigaxmax = 0.01 - xx;
            double stigaymin = -0.01 + xx;
            double stigaymax = 0.01 - xx;

            // stigmator detailed sampling resolution/term begin
            int srx = samplingResolution;
            int sry = samplingResolution;

            // size = (2·srx+1)². For example, samplingResolution 2 gives 5 × 5 = 25 spiral points
            // for each WD step.
            int bufx = 2 * srx + 1;
            int bufy = 2 * sry + 1;
            int size = bufx * bufy;

            // This is the stigmator value of one spiral unit, 0.005 / srx. For srx = 2 it is
            // 0.0025, so an offset of 2 reaches the 0.005 limit.
            double x_stxrange = stigaxmax / srx;
            double y_styrange = stigaymax / sry;

            // full detailed output
            Log.Info(this, $"Range WD           :  [ {Fmt.FormatWD(wd0 - wdToleranceHalfInMeters)},  {Fmt.FormatWD(wd0 + wdToleranceHalfInMeters)} ] step: {Fmt.FormatWD(wdsampling)}");
            Log.Info(this, $"Range stigmatorX   :  [ {Fmt.FormatStig(stigaxmin)},  {Fmt.FormatStig(stigaxmax)} ] step: {Fmt.FormatStig(x_stxrange)}");
            Log.Info(this, $"Range stigmatorY   :  [ {Fmt.FormatStig(stigaymin)},  {Fmt.FormatStig(stigaymax)} ] step: {Fmt.FormatStig(y_styrange)}");

            // sampling in the range of WD
            for (double wd = -wdToleranceHalfInMeters; wd < wdToleranceHalfInMeters; wd = wd + wdsampling)
            {
                double wwd = wd0 + wd;
                Log.Info(this, "wd= " + Fmt.FormatWD(wwd));

                SDB.SetWorkingDistanceNoDegauss(wwd, beamType); // ! No degauss
                Thread.Sleep(wdTime);

                // spiral 3
                // ATTENTION: last condition is the number of samples to go through
                foreach (DoubleXY sp in new Spiral().Generate(0, size))
                {
                    double sx = sp.X * x_stxrange;
                    double sy = sp.Y * y_styrange;

                    SDB.SetStigmator(new DoubleXY(sx, sy), beamType);
                    // Each point is grabbed twice after the waits, and both grabs are stored. A
                    // sweep therefore yields 2·size samples per WD step, plus the two warm-up
                    // grabs.
                    Thread.Sleep(wait1);
                    AddActualGrabToSamples();
                    Thread.Sleep(waitBeforeStatus);
                    AddActualGrabToSamples();

                    // Abort is checked once per stigmator point.
                    AbortionPoint();
                }
            }

            // The microscope is left at the last swept WD and stigmator. Execute's next evaluation
            // sets the best values, and the next key grab restarts acquisition.
            dataSource.StopAcquiring();
        }


        private RecStig CreateRecordByGrab(double sx, double sy, double wd)
        {
            // The timestamp is in DateTime ticks. Sharpness and variance stay 0 until
            // EvaluateSharpness marks the record as evaluated.
            var item = new RecStig
            {
                sx = sx,
                sy = sy,
                wd = wd,
                timestamp = DateTime.Now.Ticks,
                sharpness = 0,  // to be evaluated
                variance = 0,   // to be evaluated
                evaluated = false,
                img = GrabPartImg(),
            };
            return item;
        }


        /// <summary>
        /// Each record gets a median filter with parameter 3 and then an L1 xy sharpness. The
        /// variance field stores the square root of the variance. The evaluated flag means repeated
        /// calls on the same list compute each record once.
        /// </summary>
        private static void EvaluateSharpness(List<RecStig> lstRec)
        {
            Log.Info(typeof(TestStigmatorSampling), $"Start evaluation:  NumRecords={lstRec.Count}");
            foreach (var rec in lstRec)
            {
                if (!rec.evaluated)
                {
                    Img im = rec.img;
                    Img im2 = ImgProofOfConcepts.Median(im, 3f);
                    rec.sharpness = ImgStatistics.SharpnessL1NormXy(im2);
                    rec.variance = Math.Sqrt(ImgStatistics.Variance(im2));
                    rec.evaluated = true;
                }
            }
            Log.Info(typeof(TestStigmatorSampling), "Stop evaluation");
        }


        /// <summary>
        /// Writes the images as b_0001.png, b_0002.png and so on into the diagnostics folder. It
        /// also writes one CSV row per record to xeval.csv, overwriting any earlier file.
        /// </summary>
        private void SaveImages(List<RecStig> lstRec)
        {
            Log.Info(this, "Start saving images");

            int i = 0;

            var sb = new StringBuilder();
            sb.AppendLine("time, file, wd, sx, sy, sharpness, variance");

            foreach (var rec in lstRec)
            {
                i++;
                // A progress line is logged every 50 images.
                if (i % 50 == 0)
                {
                    Log.Info(this, $"{i}");
                }
                Img im = rec.img;
                var f = String.Format("b_{0:D4}.png", i);
                var f2 = Path.Combine(dirDiagnostics, f);

                sb.AppendLine($"{rec.timestamp}, {f}, {rec.wd:F9}, {rec.sx:F9}, {rec.sy:F9}, {rec.sharpness:F2}, {rec.variance:F2}");

                ImgFormatExporter.Save(im, f2);
            }

            File.WriteAllText(Path.Combine(dirDiagnostics, $"xeval.csv"), sb.ToString());
            Log.Info(this, "Stop saving images");
        }


        /// <summary>
        /// find the best image, use least complicated algorithm
        /// </summary>
        /// <param name="lst"></param>
        /// <returns></returns>
        private static int FindBestIndex(List<RecStig> lst)
        {
            // Returns -1 for an empty list. The i == 0 test accepts the first value whatever it
            // is, and the strict > keeps the earliest on ties; sharpness [5, 7, 7] gives index 1.
            double maxValue = 0;
            int maxIndex = -1;
            for (int i = 0; i < lst.Count; i++)
            {
                double v = lst[i].sharpness;
                if (i == 0 || v > maxValue)
                {
                    maxValue = v;
                    maxIndex = i;
                }
            }
            return maxIndex;
        }


        /// <summary>
        /// find the best image, use very easy algorith
        /// </summary>
        /// <param name="lst"></param>
        /// <returns></returns>
        private RecStig FindBest(List<RecStig> lst)
        {
            double maximumValue = lst.Max(x => x.sharpness);
            var maximumElement = lst.First(x => x.sharpness == maximumValue);

            return maximumElement;
        }


        /// <summary>
        /// convergence of Stigmator (alone)
        /// </summary>
        /// <param name="subdir"> string to extend directory name </param>
        /// <returns></returns>
        private AutofunctionResult DoConvergence(string subdir)
        {
            AutofunctionResult result = AutofunctionResult.Ok;

            try
            {
                // A new instance is created per call, and it writes its diagnostics into the
                // subfolder named by subdir.
                custom_af = new StigmatorOngEtAl();
                custom_af.Execute(set, Path.Combine(dirDiagnostics, subdir), beamType, quad);
                result = AutofunctionResult.Ok;
            }
            catch (AbortException e)
            {
                Log.Error(this, "Abortion custom stigmator", e);
                // An abort inside the convergence is returned as Abort instead of propagating. The
                // caller's next AbortionPoint decides whether Execute stops.
                result = AutofunctionResult.Abort;
            }
            catch (Exception e)
            {
                Log.Error(this, "other exception on custom stigmator", e);
                result = AutofunctionResult.Exception;
            }
            finally
            {
                // The field is cleared, so an Abort after the convergence has finished only sets
                // stopRequest.
                custom_af = null;
            }

            return result;
        }


        /// <summary>
        /// Used on the error path. It restores both scan settings and restarts acquisition.
        /// </summary>
        private void SwitchSettingsBack()
        {
            dataSource.ApplyCurrentScanSettings(backup);
            dataSource.ApplyReducedAreaScanSettingsHACKProblemWithPlatformAndSAL(backupRedAreaScanSettings);
            dataSource.StartAcquiring();
        }
    }

}
