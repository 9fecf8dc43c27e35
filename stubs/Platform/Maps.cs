// Stand-in for the Maps host's logging service, its plug-in service interfaces and its data storage,
// which come with the Maps application and are not available here.
using Rendario.Imaging;
using System;
using System.Collections.Generic;

namespace Maps.LoggingService
{
    /// <summary>Writes each log line to standard error.</summary>
    public static class Log
    {
        public static void Trace(object source, string message) => Write("TRACE", source, message, null, null);
        public static void Info(object source, string message, string member = null) => Write("INFO", source, message, null, member);
        public static void Warning(object source, string message) => Write("WARN", source, message, null, null);
        public static void Error(object source, string message, Exception exception = null, string member = null) => Write("ERROR", source, message, exception, member);

        private static void Write(string level, object source, string message, Exception exception, string member)
        {
            string name = (source as Type ?? source?.GetType())?.Name;
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {name}{(member == null ? "" : "." + member)}: {message}{(exception == null ? "" : " - " + exception)}");
        }
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    public interface ISemSettingsService
    {
        SemSettings Settings { get; }
    }

    public class SemSettings
    {
        public AligningSettings AligningSettings { get; } = new AligningSettings();
    }

    public class AligningSettings
    {
        public bool Stigmator_DoSampling { get; set; }
        public int Stigmator_SamplingResolution { get; set; } = 1;
        public double Stigmator_PercentualToleranceToAvoidOutZooming { get; set; } = 5;
    }

    public interface IFocalReferencePlaneService
    {
    }
}

namespace Excos
{
    /// <summary>The host's store of aligning images, kept by prefix, tileset, energy index and HFW (in micrometres).</summary>
    public class DataStorage
    {
        private readonly Dictionary<string, AdornedImage> images = new Dictionary<string, AdornedImage>();

        private static string Key(string prefix, string tilesetName, int energyIndex, double hfwMicrometres)
        {
            return $"{prefix}/{tilesetName}/E{energyIndex}/HFW{hfwMicrometres:0.###}";
        }

        public string StoreAligningImage(AdornedImage image, string prefix, string tilesetName, int energyIndex, double hfwMicrometres)
        {
            string key = Key(prefix, tilesetName, energyIndex, hfwMicrometres);
            images[key] = image;
            return key;
        }

        public AdornedImage LoadAligningImage(string prefix, string tilesetName, int energyIndex, double hfwMicrometres)
        {
            images.TryGetValue(Key(prefix, tilesetName, energyIndex, hfwMicrometres), out AdornedImage image);
            return image;
        }
    }
}
