using System;
using System.IO;

namespace Document_Viewer
{
    /// <summary>
    /// Appends time-stamped lines to one log file per name, under the user's local application
    /// data in "&lt;tool name&gt;\Logs".
    /// </summary>
    public class LogGenerator
    {
        /// <summary>One lock for every logger, so lines written from several threads never mix.</summary>
        private static readonly object Sync = new object();

        private readonly string _logFilePath;

        public LogGenerator(string name)
        {
            _logFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                "Logs",
                name + ".log");
        }

        public void WriteLog(string message)
        {
            Append(message);
        }

        /// <summary>Writes the message with the method name and line number the caller passes.</summary>
        public void WriteLog(string message, int line, string method)
        {
            Append($"[{method}:{line}] {message}");
        }

        /// <summary>A line that cannot be written is dropped, so logging never breaks the caller.</summary>
        private void Append(string text)
        {
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath)!);
                    File.AppendAllText(_logFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {text}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }
    }
}
