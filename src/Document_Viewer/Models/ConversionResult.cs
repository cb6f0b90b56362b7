using System;

namespace Document_Viewer.Models
{
    /// <summary>One row of the conversion history.</summary>
    public class ConversionResult
    {
        public string? FileName { get; set; }

        public string? SourcePath { get; set; }

        public string? DestinationPath { get; set; }

        public string? TargetFormat { get; set; }

        public string? Status { get; set; }

        /// <summary>The output file, or the output folder when no single file was found.</summary>
        public string? OutputPath { get; set; }

        public string? ErrorMessage { get; set; }

        public DateTime ConvertedOn { get; set; }
    }
}
