using System;
using System.IO;
using System.Linq;

namespace Document_Viewer.Services
{
    /// <summary>
    /// The edition limits' counters: conversions and previews. They live in a small file under the
    /// user's local application data, in the tool's folder, and are read from it on every call, so
    /// they persist between runs. There is no reset.
    /// </summary>
    public static class DemoLimit
    {
        private const int Conversions = 0;
        private const int Previews = 1;

        private static readonly object Sync = new object();
        private static readonly LogGenerator _logger = new LogGenerator("DemoLimit");

        public static int ReturnCount() => Read(Conversions);

        public static void IncrementCount() => Increment(Conversions);

        public static int ReturnPreviewCount() => Read(Previews);

        public static void IncrementPreviewCount() => Increment(Previews);

        /// <summary>The file holds one line per counter: conversions, then previews.</summary>
        private static string CounterFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ApplicationConfig.GetObject.GetToolObject().GetToolName(),
            "DemoLimit.dat");

        private static int[] ReadCounters()
        {
            var counters = new int[2];
            if (File.Exists(CounterFile))
            {
                string[] lines = File.ReadAllLines(CounterFile);
                for (int i = 0; i < Math.Min(lines.Length, counters.Length); i++)
                    int.TryParse(lines[i], out counters[i]);
            }
            return counters;
        }

        /// <summary>A counter that cannot be read counts as used up, so the limit stays in force.</summary>
        private static int Read(int counter)
        {
            try
            {
                lock (Sync)
                {
                    return ReadCounters()[counter];
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error reading the demo counters: " + ex.Message);
                return int.MaxValue;
            }
        }

        private static void Increment(int counter)
        {
            try
            {
                lock (Sync)
                {
                    int[] counters = ReadCounters();
                    counters[counter]++;
                    Directory.CreateDirectory(Path.GetDirectoryName(CounterFile)!);
                    File.WriteAllLines(CounterFile, counters.Select(c => c.ToString()));
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error increasing the demo counters: " + ex.Message);
            }
        }
    }
}
