// The start: does the Maps host's part and no more. It creates the microscope stand-in, the host services and an
// AutofunctionsFactory, creates the named autofunction from a definition with the plug-in's settings class
// (each Name=Value set on the property of that name), starts it on display 1 and prints what it changed.
using Excos;
using Maps.Host;
using Plugin.SEM.Autofunctions;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Rendario.Applications.Perseus.Plugin.SEM.Autofunctions;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using tstMEA;
using BeamType = Rendario.Common.Metadata.BeamType;

namespace AutofunctionsHost
{
    /// <summary>
    /// Runs one autofunction from the command line. It returns 0 after the runs, and 1 when the
    /// class name is missing or unknown or when an argument fits nowhere.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: AutofunctionsHost <className> [Name=Value ...]");
                return 1;
            }
            // The class name is checked before the microscope and services are built, so an
            // unknown name exits with 1 before anything else is created.
            string className = args[0];
            IAutofunctionSettings settings = CreateSettings(className);
            if (settings == null)
            {
                Console.WriteLine($"Unknown autofunction class name '{className}'.");
                return 1;
            }

            var microscope = new Microscope();
            var settingsService = new SemSettingsService();
            double[] drift = { 0, 0 };
            foreach (string arg in args.Skip(1))
            {
                // The split is at the first '=' only, so a value may itself contain '='. An
                // argument without '=' gives one part and does not fit.
                string[] nameValue = arg.Split(new[] { '=' }, 2);
                // Drift goes into the host's own drift array. Any other name is tried on the
                // autofunction's settings first and only then on the aligning settings, so a name
                // both have is set on the autofunction's settings alone whenever its text converts
                // there. Example: Drift=2e-6,-1e-6 makes drift {2e-6, -1e-6}.
                bool fits = nameValue.Length == 2 && (nameValue[0] == "Drift"
                    ? TryParseDoubles(nameValue[1], drift)
                    : TrySet(settings, nameValue[0], nameValue[1]) || TrySet(settingsService.Settings.AligningSettings, nameValue[0], nameValue[1]));
                // The first argument that fits nowhere ends the program before any autofunction is
                // created.
                if (!fits)
                {
                    Console.WriteLine($"'{arg}' does not fit {settings.GetType().Name} or the host's aligning settings.");
                    return 1;
                }
            }

            // Both managers are built on the same microscope object that Print reads before and
            // after the runs.
            var factory = new AutofunctionsFactory(new SemMicroscopeManager(microscope), new AcquisitionManager(microscope), new DataStorage(),
                new FocalReferencePlaneService(), settingsService);
            // One definition, holding the settings filled from the arguments, serves every energy
            // run.
            var definition = new AutofunctionDefinition(settings);
            // A zero correction; the same instance is handed to each run.
            var correction = new BeamShiftXYCorrection(0, 0);
            // There is one folder per class name under the temp folder, e.g.
            // <temp>/AutofunctionsHost/AutoFocus_Maps.
            string diagnosticDir = Path.Combine(Path.GetTempPath(), "AutofunctionsHost", className);
            Console.WriteLine($"diagnostic folder: {diagnosticDir}");
            Print("before", microscope);

            // position alignment runs along an energy stack: the reference energy 0, then energy 1 after the specimen drifted
            int energies = className == AutofunctionsHelper.positionAlignmentInfo.ClassName ? 2 : 1;
            for (int energy = 0; energy < energies; energy++)
            {
                // Energy 0 runs at the unmoved stage; only energy 1 moves it. The move is
                // relative, by drift in specimen x and y, with z and both angles zero. With the
                // default drift {0, 0}, the stage stays where it was.
                if (energy > 0)
                {
                    microscope.Positioning.Move(new Position(new Length(drift[0]), new Length(drift[1]), new Length(0), new Angle(0), new Angle(0)),
                        PositioningMoveMode.Relative, PositioningCoordinateSystem.Specimen);
                    Print($"drifted by {drift[0]:G3}, {drift[1]:G3} m", microscope);
                }
                // The position is read after any move, so the autofunction for energy 1 gets the
                // drifted position as its start.
                Position stage = microscope.Positioning.GetPosition(PositioningCoordinateSystem.Specimen);
                // A new autofunction is made for each energy, given the loop index as its energy
                // and a 768 by 512 pair.
                IAutofunction autofunction = factory.CreateAutofunction(className, definition, energy, 0, "tileset", Guid.Empty, new Pair<int>(768, 512),
                    new AcquisitionPosition(stage.X, stage.Y), correction, diagnosticDir);
                // Display 1 is both the reference and the only selected display, the same display
                // whose detector and LUT Print reads; runsOnTileset is false.
                var result = autofunction.Start(1, new List<int> { 1 }, BeamType.Electron, false);
                Console.WriteLine($"{className} (energy {energy}): {result}");
            }
            Print("after", microscope);
            return 0;
        }

        /// <summary>
        /// Maps a class name to a fresh settings object. Both focus class names share
        /// AutoFocusSettings, and null marks any name not listed here.
        /// </summary>
        private static IAutofunctionSettings CreateSettings(string className)
        {
            if (className == AutofunctionsHelper.positionAlignmentInfo.ClassName)
                return new PositionAlignmentSettings();
            if (className == AutofunctionsHelper.contrastBrightnessInfo.ClassName)
                return new Plugin.SEM.Autofunctions.ACB.AutoContrastBrightnessSettings();
            if (className == AutofunctionsHelper.focusInfo.ClassName || className == AutofunctionsHelper.focusMapsInfo.ClassName)
                return new Plugin.SEM.Autofunctions.Focus.AutoFocusSettings();
            if (className == AutofunctionsHelper.stigmatorInfo.ClassName)
                return new Plugin.SEM.Autofunctions.Stigmator.StigmatorSettings();
            return null;
        }

        /// <summary>Sets the public property of that name from the text: enums by name, numbers invariant, arrays comma separated.</summary>
        private static bool TrySet(object target, string name, string text)
        {
            // GetProperty matches the exact, case-sensitive public name, so a lower-case spelling
            // of a property name finds nothing and returns false.
            PropertyInfo property = target.GetType().GetProperty(name);
            // A missing or read-only property returns false, which lets Main try the next target.
            if (property == null || !property.CanWrite)
                return false;
            Type type = property.PropertyType;
            try
            {
                object value;
                // Enum.Parse is case-sensitive here and also accepts numeric text. An array text
                // such as "1e-4,5e-5" gives {0.0001, 0.00005}. Any other type goes through
                // Convert.ChangeType, e.g. "3" to an int or "true" to a bool.
                if (type.IsEnum)
                    value = Enum.Parse(type, text);
                else if (type == typeof(double[]))
                    value = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                else
                    value = System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                // An exception thrown by the setter itself arrives wrapped in
                // TargetInvocationException, which the filter below does not catch.
                property.SetValue(target, value);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                // Only parse and conversion failures turn into false; any other exception
                // propagates to Main.
                return false;
            }
        }

        private static bool TryParseDoubles(string text, double[] values)
        {
            string[] parts = text.Split(',');
            // The count must equal the array length: for drift that is exactly two numbers, so
            // "1e-6" or "1,2,3" fail.
            if (parts.Length != values.Length)
                return false;
            // On a bad part the earlier values stay written, but Main then exits, so the
            // half-filled array is never used.
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                    return false;
            return true;
        }

        private static void Print(string when, Microscope microscope)
        {
            // Target values are shown, not measured ones. Lengths in metres appear in mm (×1e3) or
            // um (×1e6).
            var beam = microscope.Beams.ElectronBeam;
            Position stage = microscope.Positioning.GetPosition(PositioningCoordinateSystem.Specimen);
            var detector = microscope.Imaging.DetectorManager.GetAttachedDetector(BeamType.Electron, 1);
            var lut = microscope.Imaging.ImageDataSourceManager.GetImageDataSource(BeamType.Electron, 1).LUT;
            Console.WriteLine($"-- {when}");
            // FocusWD and IdealStigmator are printed beside the beam's current values so the
            // change an autofunction made can be compared with them.
            Console.WriteLine($"   WD {beam.WorkingDistance.TargetValue.Value * 1e3:F6} mm (focus at {microscope.FocusWD * 1e3:F6} mm)");
            Console.WriteLine($"   stigmator {beam.Stigmator.TargetValue.X.Value:F5}, {beam.Stigmator.TargetValue.Y.Value:F5} (ideal {microscope.IdealStigmator.X:F5}, {microscope.IdealStigmator.Y:F5})");
            Console.WriteLine($"   beam shift {beam.BeamShift.TargetValue.X.Value * 1e6:F4}, {beam.BeamShift.TargetValue.Y.Value * 1e6:F4} um; stage {stage.X.Value * 1e6:F4}, {stage.Y.Value * 1e6:F4} um; HFW {beam.HorizontalFieldWidth.TargetValue.Value * 1e6:F3} um");
            Console.WriteLine($"   detector gain {detector.Gain:F4}, offset {detector.Offset:F4}; LUT gain {lut.DigitalGain}, gamma {lut.DigitalGamma}, offset {lut.DigitalOffset}");
        }
    }
}
