// Part of the stand-in for the Aspose document engines: spreadsheets in and out.
// xlsx, xlsm, xltx, xltm and xlam are written and read with Open XML, xls with NPOI, ods as the small zip
// package it is, csv and tsv as text. XLSB (the binary workbook) is written by no package served here, so
// an "xlsb" file is written as an xlsx package, which the same application opens.
using System.IO.Compression;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using NPOI.HSSF.UserModel;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace Aspose.Core
{
    /// <summary>A worksheet: its name and its rows of cell texts.</summary>
    internal sealed class Sheet
    {
        public string Name = "";
        public List<List<string>> Rows = new();
    }

    internal static class SheetIO
    {
        /// <summary>The most characters a cell of Excel holds.</summary>
        private const int MaxCellText = 32767;

        /// <summary>A worksheet per page ("Page 1", ...), a row per line, a cell per text run.</summary>
        public static List<Sheet> FromPages(IList<PageContent> pages) =>
            pages.Select((page, i) => new Sheet
            {
                Name = "Page " + (i + 1),
                Rows = page.LineRuns().Select(line => line.Select(t => t.Text).ToList()).ToList(),
            }).ToList();

        /// <summary>Writes the sheets as xlsx, xlsm, xltx, xltm, xlam, xlsb, xls, ods, csv or tsv.</summary>
        public static void Write(IList<Sheet> sheets, Stream output, string format)
        {
            var list = sheets.Count > 0 ? sheets.ToList() : new List<Sheet> { new Sheet { Name = "Sheet1" } };
            var names = SheetNames(list);
            var buffer = new MemoryStream();
            switch (format.Trim().TrimStart('.').ToLowerInvariant())
            {
                case "xlsx": case "xlsb": WriteOpenXml(list, names, buffer, SpreadsheetDocumentType.Workbook); break;
                case "xlsm": WriteOpenXml(list, names, buffer, SpreadsheetDocumentType.MacroEnabledWorkbook); break;
                case "xltx": WriteOpenXml(list, names, buffer, SpreadsheetDocumentType.Template); break;
                case "xltm": WriteOpenXml(list, names, buffer, SpreadsheetDocumentType.MacroEnabledTemplate); break;
                case "xlam": WriteOpenXml(list, names, buffer, SpreadsheetDocumentType.AddIn); break;
                case "xls": WriteXls(list, names, buffer); break;
                case "ods": WriteOds(list, names, buffer); break;
                case "csv": WriteText(list, buffer, ',', CsvField); break;
                case "tsv": WriteText(list, buffer, '\t', TsvField); break;
                default: throw new NotSupportedException("Spreadsheet format '" + format + "' is not supported.");
            }
            buffer.Position = 0;
            buffer.CopyTo(output);
        }

        /// <summary>Reads the sheets of an xlsx-family package: texts of shared strings, inline strings and numbers.</summary>
        public static List<Sheet> Read(Stream input)
        {
            var result = new List<Sheet>();
            using var doc = SpreadsheetDocument.Open(ContentLoader.Seekable(input), false);
            var wbPart = doc.WorkbookPart ?? throw new InvalidDataException("The package holds no workbook.");
            var shared = wbPart.SharedStringTablePart?.SharedStringTable?.Elements<X.SharedStringItem>().Select(ItemText).ToList() ?? new List<string>();
            foreach (var entry in wbPart.Workbook?.Sheets?.Elements<X.Sheet>() ?? Enumerable.Empty<X.Sheet>())
            {
                var sheet = new Sheet { Name = entry.Name?.Value ?? "" };
                result.Add(sheet);
                if (entry.Id?.Value is not string id || wbPart.GetPartById(id) is not WorksheetPart wsPart)
                    continue;
                var data = wsPart.Worksheet?.GetFirstChild<X.SheetData>();
                if (data == null)
                    continue;
                foreach (var row in data.Elements<X.Row>())
                {
                    // Rows left out of the file (empty ones) come back as empty rows.
                    int rowIndex = (int)(row.RowIndex?.Value ?? (uint)(sheet.Rows.Count + 1));
                    while (sheet.Rows.Count < rowIndex - 1)
                        sheet.Rows.Add(new List<string>());
                    var cells = new List<string>();
                    foreach (var cell in row.Elements<X.Cell>())
                    {
                        int col = cell.CellReference?.Value is string r ? ColumnIndex(r) : cells.Count;
                        while (cells.Count < col)
                            cells.Add("");
                        cells.Add(CellText(cell, shared));
                    }
                    sheet.Rows.Add(cells);
                }
            }
            return result;
        }

        /// <summary>Drops the characters XML 1.0 cannot carry (control characters, lone surrogates).</summary>
        internal static string CleanXml(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    sb.Append(c).Append(text[++i]);
                else if (XmlConvert.IsXmlChar(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Valid, unique worksheet names: at most 31 characters, none of []:*?/\, not empty.</summary>
        private static List<string> SheetNames(IList<Sheet> sheets)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = new List<string>();
            for (int i = 0; i < sheets.Count; i++)
            {
                var name = new string(CleanXml(sheets[i].Name).Select(c => "[]:*?/\\".Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().Trim('\'');
                if (name.Length == 0)
                    name = "Sheet" + (i + 1);
                if (name.Length > 31)
                    name = name.Substring(0, 31);
                var candidate = name;
                for (int n = 2; !used.Add(candidate); n++)
                {
                    var suffix = " (" + n + ")";
                    candidate = name.Substring(0, Math.Min(name.Length, 31 - suffix.Length)) + suffix;
                }
                names.Add(candidate);
            }
            return names;
        }

        private static string Limit(string text) => text.Length > MaxCellText ? text.Substring(0, MaxCellText) : text;

        private static void WriteOpenXml(IList<Sheet> sheets, IList<string> names, Stream output, SpreadsheetDocumentType type)
        {
            using var doc = SpreadsheetDocument.Create(output, type);
            var wbPart = doc.AddWorkbookPart();
            var sheetList = new X.Sheets();
            wbPart.Workbook = new X.Workbook(sheetList);
            var sst = new X.SharedStringTable();
            var index = new Dictionary<string, int>();
            int refs = 0;
            for (int s = 0; s < sheets.Count; s++)
            {
                var data = new X.SheetData();
                uint r = 0;
                foreach (var row in sheets[s].Rows.Take(1048576))
                {
                    var xrow = new X.Row { RowIndex = ++r };
                    for (int c = 0; c < row.Count && c < 16384; c++)
                    {
                        var text = Limit(CleanXml(row[c] ?? ""));
                        if (text.Length == 0)
                            continue;
                        if (!index.TryGetValue(text, out int id))
                        {
                            index[text] = id = index.Count;
                            sst.AppendChild(new X.SharedStringItem(new X.Text(text) { Space = SpaceProcessingModeValues.Preserve }));
                        }
                        refs++;
                        xrow.AppendChild(new X.Cell
                        {
                            CellReference = ColumnName(c) + r,
                            DataType = X.CellValues.SharedString,
                            CellValue = new X.CellValue(id.ToString()),
                        });
                    }
                    data.AppendChild(xrow);
                }
                var wsPart = wbPart.AddNewPart<WorksheetPart>();
                wsPart.Worksheet = new X.Worksheet(data);
                sheetList.AppendChild(new X.Sheet { Id = wbPart.GetIdOfPart(wsPart), SheetId = (uint)(s + 1), Name = names[s] });
            }
            sst.Count = (uint)refs;
            sst.UniqueCount = (uint)index.Count;
            wbPart.AddNewPart<SharedStringTablePart>().SharedStringTable = sst;
        }

        private static void WriteXls(IList<Sheet> sheets, IList<string> names, Stream output)
        {
            using var wb = new HSSFWorkbook();
            for (int s = 0; s < sheets.Count; s++)
            {
                var sheet = wb.CreateSheet(names[s]);
                int r = 0;
                foreach (var row in sheets[s].Rows.Take(65536))
                {
                    var xrow = sheet.CreateRow(r++);
                    // A BIFF8 sheet has 256 columns: runs past the last one share its cell.
                    var cells = row.Count <= 256 ? row : row.Take(255).Append(string.Join(" ", row.Skip(255))).ToList();
                    for (int c = 0; c < cells.Count; c++)
                        if (!string.IsNullOrEmpty(cells[c]))
                            xrow.CreateCell(c).SetCellValue(Limit(cells[c]));
                }
            }
            var buffer = new MemoryStream();
            wb.Write(buffer);
            output.Write(buffer.ToArray());
        }

        private static void WriteOds(IList<Sheet> sheets, IList<string> names, Stream output)
        {
            const string mime = "application/vnd.oasis.opendocument.spreadsheet";
            const string office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
            const string table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
            const string textNs = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
            const string manifestNs = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false) };
            using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
            // The mimetype entry comes first and uncompressed, so the format can be told from the first bytes.
            using (var s = zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open())
                s.Write(Encoding.ASCII.GetBytes(mime));

            using (var s = zip.CreateEntry("META-INF/manifest.xml").Open())
            using (var w = XmlWriter.Create(s, settings))
            {
                w.WriteStartElement("manifest", "manifest", manifestNs);
                w.WriteAttributeString("manifest", "version", manifestNs, "1.2");
                foreach (var (path, type) in new[] { ("/", mime), ("content.xml", "text/xml") })
                {
                    w.WriteStartElement("manifest", "file-entry", manifestNs);
                    w.WriteAttributeString("manifest", "full-path", manifestNs, path);
                    if (path == "/")
                        w.WriteAttributeString("manifest", "version", manifestNs, "1.2");
                    w.WriteAttributeString("manifest", "media-type", manifestNs, type);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }

            using (var s = zip.CreateEntry("content.xml").Open())
            using (var w = XmlWriter.Create(s, settings))
            {
                w.WriteStartElement("office", "document-content", office);
                w.WriteAttributeString("xmlns", "table", null, table);
                w.WriteAttributeString("xmlns", "text", null, textNs);
                w.WriteAttributeString("office", "version", office, "1.2");
                w.WriteStartElement("office", "body", office);
                w.WriteStartElement("office", "spreadsheet", office);
                for (int i = 0; i < sheets.Count; i++)
                {
                    w.WriteStartElement("table", "table", table);
                    w.WriteAttributeString("table", "name", table, names[i]);
                    w.WriteStartElement("table", "table-column", table);
                    w.WriteAttributeString("table", "number-columns-repeated", table, Math.Max(1, sheets[i].Rows.Select(r => r.Count).DefaultIfEmpty(0).Max()).ToString());
                    w.WriteEndElement();
                    // A table holds at least one row and a row at least one cell.
                    var rows = sheets[i].Rows.Count > 0 ? sheets[i].Rows : new List<List<string>> { new() };
                    foreach (var row in rows)
                    {
                        w.WriteStartElement("table", "table-row", table);
                        foreach (var cell in row.Count > 0 ? row : new List<string> { "" })
                        {
                            w.WriteStartElement("table", "table-cell", table);
                            var text = CleanXml(cell ?? "");
                            if (text.Length > 0)
                            {
                                w.WriteAttributeString("office", "value-type", office, "string");
                                w.WriteElementString("text", "p", textNs, text);
                            }
                            w.WriteEndElement();
                        }
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }
                w.WriteEndDocument();
            }
        }

        /// <summary>All sheets' rows one after another, a line (CRLF) per row, UTF-8 with a byte order mark.</summary>
        private static void WriteText(IList<Sheet> sheets, Stream output, char separator, Func<string, string> field)
        {
            using var w = new StreamWriter(output, new UTF8Encoding(true), 65536, leaveOpen: true) { NewLine = "\r\n" };
            foreach (var row in sheets.SelectMany(s => s.Rows))
                w.WriteLine(string.Join(separator, row.Select(c => field(c ?? ""))));
        }

        /// <summary>RFC 4180: a field holding a comma, a quote or a line break is quoted, its quotes doubled.</summary>
        private static string CsvField(string text) =>
            text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;

        private static string TsvField(string text) => text.Replace("\r\n", " ").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

        /// <summary>"A" for 0, "Z" for 25, "AA" for 26, ...</summary>
        private static string ColumnName(int index)
        {
            var name = "";
            for (index++; index > 0; index = (index - 1) / 26)
                name = (char)('A' + (index - 1) % 26) + name;
            return name;
        }

        /// <summary>The zero-based column of a cell reference such as "C7".</summary>
        private static int ColumnIndex(string reference)
        {
            int col = 0;
            foreach (char c in reference.TakeWhile(char.IsLetter))
                col = col * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
            return Math.Max(0, col - 1);
        }

        /// <summary>The text of a shared or inline string: its plain text or its runs' texts, without phonetic runs.</summary>
        private static string ItemText(OpenXmlElement item)
        {
            var direct = item.GetFirstChild<X.Text>();
            return direct != null ? direct.Text : string.Concat(item.Elements<X.Run>().Select(r => r.Text?.Text ?? ""));
        }

        private static string CellText(X.Cell cell, IList<string> shared)
        {
            var type = cell.DataType?.Value;
            var value = cell.CellValue?.Text ?? "";
            if (type == X.CellValues.SharedString)
                return int.TryParse(value, out int i) && i >= 0 && i < shared.Count ? shared[i] : "";
            if (type == X.CellValues.InlineString)
                return cell.InlineString != null ? ItemText(cell.InlineString) : value;
            if (type == X.CellValues.Boolean)
                return value == "1" ? "TRUE" : value == "0" ? "FALSE" : value;
            return value;
        }
    }
}
