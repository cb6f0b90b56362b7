// Part of the stand-in for the Aspose document engines: the Aspose.Cells surface the program calls.
// A workbook is its sheets of cell texts, read from an xlsx-family package and saved in the chosen format.
using Aspose.Core;

namespace Aspose.Cells
{
    /// <summary>The kind of file a workbook is loaded from.</summary>
    public enum LoadFormat
    {
        Xlsx,
    }

    /// <summary>How a workbook holds its cells; the stand-in holds them one way only.</summary>
    public enum MemorySetting
    {
        MemoryPreference,
    }

    /// <summary>The formats a workbook is saved in.</summary>
    public enum SaveFormat
    {
        Xlsx,
        Xlsm,
        Xltx,
        Xltm,
        Xlam,
        /// <summary>Written as an xlsx package (no served package writes the binary workbook).</summary>
        Xlsb,
        Excel97To2003,
        Ods,
        Csv,
        CSV = Csv,
        TabDelimited,
    }

    /// <summary>Options for loading a workbook; they are stored only.</summary>
    public class LoadOptions
    {
        public LoadOptions(LoadFormat loadFormat)
        {
        }

        public MemorySetting MemorySetting { get; set; }
    }

    /// <summary>A workbook: the sheets of an xlsx-family package.</summary>
    public class Workbook : IDisposable
    {
        internal List<Sheet> Sheets;

        public Workbook(Stream stream, LoadOptions loadOptions) => Sheets = SheetIO.Read(stream);

        public Workbook(string file, LoadOptions loadOptions)
        {
            using var stream = File.OpenRead(file);
            Sheets = SheetIO.Read(stream);
        }

        public void Save(Stream stream, SaveFormat saveFormat)
        {
            string format = saveFormat switch
            {
                SaveFormat.Excel97To2003 => "xls",
                SaveFormat.Csv => "csv",
                SaveFormat.TabDelimited => "tsv",
                _ => saveFormat.ToString().ToLowerInvariant(),
            };
            SheetIO.Write(Sheets, stream, format);
        }

        public void Dispose() => Sheets = new List<Sheet>();
    }
}
