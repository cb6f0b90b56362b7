using Document_Viewer;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;

namespace DocumentOprations.Services
{
    /// <summary>
    /// Tells a file's type from its content rather than its name. XPS and OpenXPS are both zip
    /// packages of fixed pages; they are told apart by the namespace of the fixed-page markup.
    /// </summary>
    public static class MimeDetectionService
    {
        private const string XpsNamespace = "http://schemas.microsoft.com/xps/2005/06";
        private const string OxpsNamespace = "http://schemas.openxps.org/oxps/v1.0";

        private static readonly LogGenerator _logger = new LogGenerator("MimeDetectionService");

        /// <summary>
        /// ".xps" for an XPS package, ".oxps" for an OpenXPS package, and an empty string for any
        /// other content or a file that cannot be read, so that the file name decides.
        /// </summary>
        public static string DetectFileExtension(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return string.Empty;

                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

                // Every zip file starts with "PK"; anything else is not a package, and is not
                // worth an exception from ZipArchive.
                if (stream.ReadByte() != 'P' || stream.ReadByte() != 'K')
                    return string.Empty;
                stream.Position = 0;

                using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

                // Fixed pages are checked first; the document and sequence parts carry the same
                // namespace and decide for a package whose pages are named differently.
                var parts = archive.Entries
                    .Where(e => e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase))
                    .Concat(archive.Entries.Where(e =>
                        e.FullName.EndsWith(".fdoc", StringComparison.OrdinalIgnoreCase) ||
                        e.FullName.EndsWith(".fdseq", StringComparison.OrdinalIgnoreCase)));

                foreach (var entry in parts)
                {
                    string? ns = ReadRootNamespace(entry);
                    if (ns == XpsNamespace) return ".xps";
                    if (ns == OxpsNamespace) return ".oxps";
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger.WriteLog($"Error in DetectFileExtension for '{path}': {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>The namespace of the part's root element, or null when the part is not XML.</summary>
        private static string? ReadRootNamespace(ZipArchiveEntry entry)
        {
            try
            {
                using var partStream = entry.Open();
                using var reader = XmlReader.Create(partStream);
                return reader.MoveToContent() == XmlNodeType.Element ? reader.NamespaceURI : null;
            }
            catch (XmlException)
            {
                return null;
            }
        }
    }
}
