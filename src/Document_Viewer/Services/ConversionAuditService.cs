using Document_Viewer.ViewModels.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Document_Viewer.Services
{
    /// <summary>
    /// Collects one entry per converted file during a batch (from the worker thread) and writes
    /// them as a CSV report into the output folder.
    /// </summary>
    public class ConversionAuditService
    {
        private readonly LogGenerator _logger = new LogGenerator("ConversionAuditService");
        private readonly object _sync = new object();
        private readonly List<AuditEntry> _entries = new List<AuditEntry>();

        private sealed class AuditEntry
        {
            public string? FileName { get; init; }
            public string? SourcePath { get; init; }
            public string? OutputFolder { get; init; }
            public string? Format { get; init; }
            public bool Success { get; init; }
            public string? Message { get; init; }
            public DateTime Time { get; init; }
        }

        /// <summary>Safe to call from several threads; the entry is stamped with the current time.</summary>
        public void AddEntry(string? fileName, string? sourcePath, string? outputFolder, string? format, bool success, string? message)
        {
            try
            {
                var entry = new AuditEntry
                {
                    FileName = fileName,
                    SourcePath = sourcePath,
                    OutputFolder = outputFolder,
                    Format = format,
                    Success = success,
                    Message = message,
                    Time = DateTime.Now
                };
                lock (_sync)
                {
                    _entries.Add(entry);
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in AddEntry: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes "ConversionReport_&lt;time stamp&gt;.csv" into <paramref name="folder"/> (created if
        /// missing) with one row per entry, and returns its path; any failure gives an empty
        /// string.
        /// </summary>
        public async Task<string> WriteReportAsync(string? folder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder))
                    return string.Empty;

                List<AuditEntry> snapshot;
                lock (_sync)
                {
                    snapshot = new List<AuditEntry>(_entries);
                }

                var csv = new StringBuilder();
                csv.AppendLine("File,Source,Output Folder,Target Format,Result,Message,Time");
                foreach (var e in snapshot)
                {
                    csv.AppendLine(string.Join(",",
                        Escape(e.FileName),
                        Escape(e.SourcePath),
                        Escape(e.OutputFolder),
                        Escape(e.Format),
                        e.Success ? "Success" : "Failed",
                        Escape(e.Message),
                        Escape(e.Time.ToString("yyyy-MM-dd HH:mm:ss"))));
                }

                Directory.CreateDirectory(folder);
                string path = XPSConverter.GetUniqueOutputPath(folder, $"ConversionReport_{DateTime.Now:yyyyMMdd_HHmmss}", "csv");

                // The byte-order mark lets spreadsheet programs read non-ASCII names correctly.
                await File.WriteAllTextAsync(path, csv.ToString(), new UTF8Encoding(true));
                return path;
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in WriteReportAsync: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>Quotes a field holding a comma, quote or line break, doubling its quotes.</summary>
        private static string Escape(string? value)
        {
            value ??= string.Empty;
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
                ? "\"" + value.Replace("\"", "\"\"") + "\""
                : value;
        }
    }
}
