/*
 * Converts one Word-processing file into a set of requested output formats: document formats,
 * spreadsheets, slides, HTML, text, EPUB, XPS and per-page images. Convert loops over the formats,
 * and ConvertSingle reloads the source for each one, so edits made during one conversion
 * (watermarks, locked aspect ratios, font settings) never carry into the next. ConvertSingle then
 * dispatches on the upper-cased format name to a save helper. For the demo tool versions, a
 * watermark is added before saving: for Word-based targets it is a rendered PNG placed on every
 * page, and for PDF it is applied afterwards to the finished PDF file. Output file names are made
 * unique with numbered suffixes, and a failed save deletes its partial file before the error is
 * logged.
 */
using Aspose.Words;
using Aspose.Words.Drawing;
using Aspose.Words.Fonts;
using Aspose.Words.Layout;
using Aspose.Words.Loading;
using Aspose.Words.Saving;
using Document_Viewer.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Color = System.Drawing.Color;
using HorizontalAlignment = Aspose.Words.Drawing.HorizontalAlignment;
using IWarningCallback = Aspose.Words.IWarningCallback;
using LoadOptions = Aspose.Words.Loading.LoadOptions;
using Paragraph = Aspose.Words.Paragraph;
using PdfSaveOptions = Aspose.Words.Saving.PdfSaveOptions;
using RelativeHorizontalPosition = Aspose.Words.Drawing.RelativeHorizontalPosition;
using RelativeVerticalPosition = Aspose.Words.Drawing.RelativeVerticalPosition;
using SaveFormat = Aspose.Words.SaveFormat;
using Section = Aspose.Words.Section;
using Shape = Aspose.Words.Drawing.Shape;
using ShapeType = Aspose.Words.Drawing.ShapeType;
using VerticalAlignment = Aspose.Words.Drawing.VerticalAlignment;
using WarningInfo = Aspose.Words.WarningInfo;
using WarningType = Aspose.Words.WarningType;

namespace Document_Viewer.ViewModels.Converters
{
    public static class WordConverter
    {
        // ------------------------------------------------------------------
        // PUBLIC ENTRY POINT
        // ------------------------------------------------------------------

        private static readonly FontSettings SharedFontSettings = CreateSharedFontSettings();

        /// <summary>
        /// Attached to a document's WarningCallback only while a save runs; each helper that
        /// attaches it sets the callback back to null in its finally block.
        /// </summary>
        private class FontSubstitutionWarningCallback : IWarningCallback
        {
            public void Warning(WarningInfo info)
            {
                // Only warnings whose type is FontSubstitution pass this test.
                if (info.WarningType == WarningType.FontSubstitution)
                {
                }
            }
        }

        /// <summary>
        /// Entry point. It checks that the source exists and makes sure the output folder exists,
        /// then runs one independent conversion per entry in targetFormats. A failure on one format
        /// is logged and the loop goes on to the next, so an error is never raised for a single bad
        /// format. The password is passed through to loading and is only used when it is not blank.
        /// </summary>
        public static void Convert(string docPath, IEnumerable<string> targetFormats, string outputFolder, LicenseApi.ToolVersion  m_ToolVersion, LogGenerator logger, string password)
        {
            if (!File.Exists(docPath))
                throw new FileNotFoundException("Document not found: " + docPath);

            // CreateDirectory does nothing if the folder already exists, so repeated runs can
            // share one output folder.
            Directory.CreateDirectory(outputFolder);

            // Each pass reloads the source, so the order of the formats does not change any
            // output; duplicate entries produce numbered copies through GetUniqueOutputPath.
            foreach (var format in targetFormats)
            {

                try
                {
                    try
                    {
                        ConvertSingle(docPath, format, outputFolder, m_ToolVersion, logger, password);
                    }
                    catch (Exception ex)
                    {
                        // The message goes to both the console and the log.
                        Console.WriteLine($"Failed to convert {Path.GetFileName(docPath)} to {format}: {ex.Message}");
                        logger.WriteLog($"Failed to convert {Path.GetFileName(docPath)} to {format}: {ex.Message}");
                    }
                }
                finally
                {
                    // A full collection runs, then finalizers, then another collection, after
                    // every format. This releases the large document and rendering objects before
                    // the next load.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
            }
        }

        /// <summary>
        /// Returns a new sub-folder of outputFolder named after the file, used for multi-page image
        /// output. If "report" is already taken, it tries "report(1)", then "report(2)", with no
        /// space before the bracket, and creates the first free one.
        /// </summary>
        private static string GetDocumentOutputFolder(
    string outputFolder,
    string fileName)
        {
            // Build the base sub-folder path, e.g. <outputFolder>\<fileName>
            string subFolder =
                Path.Combine(outputFolder, fileName);



            // The suffix starts at 0 so that the first retry is (1).
            int suffix = 0;

            // Keep incrementing the suffix until we find a
            // sub-folder that does not already exist
            while (Directory.Exists(subFolder))
            {
                suffix++;
                subFolder =
                    Path.Combine(outputFolder, $"{fileName}({suffix})");
            }

            // Create the unique sub-folder and return its path
            Directory.CreateDirectory(subFolder);

            return subFolder;
        }


        /// <summary>
        /// Picks the watermark text: the name of the first module from the application config. It
        /// falls back to "DEMO" if the lookup throws, returns null, returns an empty list, or gives
        /// an empty name.
        /// </summary>
        static string GetWatermarkText()
        {
            try
            {
                // The null-conditional operator turns a missing tool object into a null result,
                // which the check below treats like an empty list.
                var apiResult = ApplicationConfig.GetObject.GetToolObject()?.GetModuleList();
                if (apiResult != null && apiResult.Count > 0 && !string.IsNullOrEmpty(apiResult[0].ModuleName))
                    return apiResult[0].ModuleName;
            }
            catch (Exception)
            {
            }
            return "DEMO";
        }

        // ------------------------------------------------------------------
        // PRIVATE HELPER METHODS
        // ------------------------------------------------------------------
        private static void ConvertSingle
            (string docPath, string format, string outputFolder, 
            LicenseApi.ToolVersion  m_ToolVersion,
            LogGenerator logger,
            string password)
        {
            // Declared outside the try blocks so the finally block can release the reference after
            // any outcome.
            Document doc = null;

            try
            {

                try
                {
                    // The options object is built every time but only used when a password was
                    // given; otherwise the plain constructor loads the file.
                    LoadOptions loadOptions = new LoadOptions
                    {
                        Password = password
                    };

                    if (!string.IsNullOrWhiteSpace(password))
                    {
                        doc = new Document(docPath, loadOptions);
                    }
                    else
                    {
                        doc = new Document(docPath);
                    }


                    // The text is computed for every format; the PDF, PPTX and Word-format helpers
                    // receive it and use it only for the demo versions.
                    string textToWrite = GetWatermarkText();
                    // The comparison is exact and case-sensitive. For PDF, the watermark is added
                    // to the finished PDF inside ConvertWordToPdfOptimized rather than to the Word
                    // document.
                    if (format != "PDF")
                    {
                        if (m_ToolVersion == LicenseApi.ToolVersion.DemoViewer || m_ToolVersion == LicenseApi.ToolVersion.DemoApplication)

                        {
                            // This reads the module list directly, without the fallback that
                            // GetWatermarkText applies.
                            string watermarkText = ApplicationConfig.GetObject.GetToolObject().GetModuleList()[0].ModuleName;
                            AddWordWatermark(doc, watermarkText, logger);
                        }
                    }
                    // Every output name is based on the source name without its extension, e.g.
                    // "C:\in\report.docx" gives "report".
                    var fileName = Path.GetFileNameWithoutExtension(docPath);

                    // Upper-casing makes the case labels match "pdf", "Pdf" and "PDF" alike.
                    switch (format.ToUpper())
                    {

                        case "PDF":
                            ConvertWordToPdfOptimized(doc, outputFolder,
                            fileName, logger, m_ToolVersion, textToWrite, "pdf");
                            break;
                        case "DOCX":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Docx, "docx", logger);
                            break;
                        // ConvertToWordFormat chooses the actual save route from the extension
                        // string. "ods", "tsv", "csv" and the "xl*" extensions take its
                        // spreadsheet path.
                        case "ODS":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Docx, "ods", logger);
                            break;
                        case "PPTX":
                            ConvertWordToPptx(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, "pptx", logger);
                            break;
                        case "TSV":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Docx, "tsv", logger);
                            break;
                        case "XLT":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Docx, "xlt", logger);
                            break;
                        case "CSV":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Docx, "csv", logger);
                            break;
                        case "XLS":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Docx, "xls", logger);
                            break;
                        case "XLSB":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Docx, "xlsb", logger);
                            break;
                        case "XLSM":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Docx, "xlsm", logger);
                            break;
                        case "XLTX":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Docx, "xltx", logger);
                            break;
                        case "XLTM":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Docx, "xltm", logger);
                            break;
                        case "XLAM":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Docx, "xlam", logger);
                            break;
                        // Here too, the extension string passed on ("doc", "docm", "dotm" and so
                        // on) decides the saved format inside ConvertToWordFormat.
                        case "DOC":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Doc, "doc", logger);
                            break;
                        case "DOCM":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Doc, "docm", logger);
                            break;
                        case "DOTM":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Doc, "dotm", logger);
                            break;
                        case "DOT":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Doc, "dot", logger);
                            break;
                        case "DOTX":
                            ConvertToWordFormat(doc, outputFolder,
                            fileName, m_ToolVersion, textToWrite, SaveFormat.Doc, "dotx", logger);
                            break;


                        // Saved directly to the plain name, without the numbered-suffix lookup
                        // used by the other helpers.
                        case "TXT":
                            doc.Save(Path.Combine(outputFolder, fileName + ".txt"), SaveFormat.Text);
                            break;

                        // Fields and page layout are refreshed first because fixed-layout HTML
                        // reproduces the paginated pages. All images, fonts, CSS and SVG are
                        // embedded, so the result is a single self-contained .html file.
                        case "HTML":
                            doc.UpdateFields();
                            doc.UpdatePageLayout();
                            HtmlFixedSaveOptions HTMLoptions = new HtmlFixedSaveOptions()
                            {
                                ExportEmbeddedImages = true,
                                ExportEmbeddedFonts = true,
                                ExportEmbeddedCss = true,
                                ExportEmbeddedSvg = true,
                                SaveFontFaceCssSeparately = false,
                                PrettyFormat = true,
                                Encoding = Encoding.UTF8
                            };
                            doc.Save(Path.Combine(outputFolder, fileName + ".html"), HTMLoptions);
                            break;

                        // Each image format writes one file per page into its own unique
                        // sub-folder.
                        case "JPG":
                            SaveAsImages(doc, outputFolder, fileName, SaveFormat.Jpeg, "jpg");
                            break;
                        case "PNG":
                            SaveAsImages(doc, outputFolder, fileName, SaveFormat.Png, "png");
                            break;
                        case "JPEG":
                            SaveAsImages(doc, outputFolder, fileName, SaveFormat.Jpeg, "jpeg");
                            break;
                        case "TIFF":
                            SaveAsImages(doc, outputFolder, fileName, SaveFormat.Tiff, "tiff");
                            break;
                        case "BMP":
                            SaveAsImages(doc, outputFolder, fileName, SaveFormat.Bmp, "bmp");
                            break;
                        case "GIF":
                            SaveAsImages(doc, outputFolder, fileName, SaveFormat.Gif, "gif");
                            break;
                        // RTF, SVG, ODT, XLSX and XPS are saved from a copy assembled section by
                        // section, and failures there are logged with the full exception.
                        case "RTF":
                            ConvertLargeWordFormatOptimized(doc, outputFolder, fileName, SaveFormat.Rtf, "rtf",logger);                            
                            break;
                        case "SVG":
                            ConvertLargeWordFormatOptimized(doc, outputFolder, fileName, SaveFormat.Svg, "svg",logger);
                            break;
                        case "ODT":
                            ConvertLargeWordFormatOptimized(doc, outputFolder, fileName, SaveFormat.Odt, "odt", logger);
                            break;
                        case "XLSX":
                            ConvertLargeWordFormatOptimized(doc, outputFolder, fileName, SaveFormat.Xlsx, "xlsx", logger);
                            break;
                        // Like TXT, EPUB is saved to the plain name, with no unique-name lookup.
                        case "EPUB":
                            doc.Save(Path.Combine(outputFolder, fileName + ".epub"), SaveFormat.Epub);
                            break;
                        case "XPS":
                            ConvertLargeWordFormatOptimized(doc, outputFolder, fileName, SaveFormat.Xps,"xps",logger);
                            break;

                        // An unknown format throws here. The catch below logs it, so Convert sees
                        // the call return normally.
                        default:
                            throw new NotSupportedException("DOC/DOCX to " + format + " conversion is not supported.");
                    }
                }
                catch (Exception ex)
                {
                    // This catch ends every failure path of this method, so exceptions rethrown by
                    // the helpers stop here after being logged.
                    logger.WriteLog($"Error converting {Path.GetFileName(docPath)} to {format}: {ex.Message}");
                }
            }
            finally
            {
                // Clearing the local reference before collecting lets the loaded document be
                // reclaimed before the next format is processed.
                doc = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        /// <summary>
        /// Renders one image per page at 200 dpi into a unique sub-folder, with pages numbered from
        /// 1 in the file names. Any failure stops the remaining pages and reaches the caller.
        /// </summary>
        static void SaveAsImages(Document doc, string outputFolder, string fileName, SaveFormat format, string ext)
        {
            try
            {
                // Reading PageCount makes the document lay out its pages; the count fixes how many
                // images are written.
                int pageCount = doc.PageCount;
                // The sub-folder is unique per call, so converting the same file twice never mixes
                // images from two runs.
                outputFolder = GetDocumentOutputFolder(outputFolder, fileName);
                for (int i = 0; i < pageCount; i++)
                {
                    // Configure save options for the current page
                    var imageOptions = new ImageSaveOptions(format)
                    {
                        PageSet = new PageSet(i),
                        Resolution = 200,
                        UseAntiAliasing = true,
                        UseHighQualityRendering = true
                    };

                    // Generate output file name
                    string outputFilePath = Path.Combine(
                        outputFolder,
                        $"{fileName}_page_{i + 1}.{ext}");

                    // Save the current page as an image
                    doc.Save(outputFilePath, imageOptions);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Copies every section of sourceDoc into a new, empty document while keeping the source
        /// formatting, then streams the copy to a uniquely named file. A source with no sections
        /// returns early without creating a file. On any failure, including cancellation through
        /// ct, the error is logged, a partial file is deleted, and the exception is rethrown.
        /// </summary>
        public static void ConvertLargeWordFormatOptimized(
    Document sourceDoc,
    string outputFolder,
    string fileName,
    SaveFormat format,
    string extension,
    LogGenerator logger,
    CancellationToken ct = default)
        {
            // The name is fixed before any work starts; if a later attempt finds this name taken,
            // it gets the next numbered name instead.
            var outputPath = GetUniqueOutputPath(outputFolder, fileName, extension);
            logger.WriteLog("Output Path: " + outputPath);
            try
            {
                // Cancellation is checked before the work, before each section, and after the
                // save.
                ct.ThrowIfCancellationRequested();

                int sectionCount = sourceDoc.Sections.Count;

                if (sectionCount == 0)
                    return;

                // A new Document starts with one empty section. Removing all children first means
                // the output contains only the imported sections, in source order.
                Document targetDoc = new Document();

                targetDoc.RemoveAllChildren();


                // A single importer is reused for all sections, so styles and lists are mapped the
                // same way each time with KeepSourceFormatting.
                NodeImporter importer = new
                NodeImporter(sourceDoc, targetDoc,
                ImportFormatMode.KeepSourceFormatting);

                for (int i = 0; i < sectionCount; i++)
                {
                    try
                    {
                        ct.ThrowIfCancellationRequested();

                        // Passing true imports each section deeply, including its body, headers
                        // and footers.
                        Section importedSection = (Section)importer.ImportNode(
                            sourceDoc.Sections[i],
                            true);

                        targetDoc.AppendChild(importedSection);
                    }
                    catch (Exception ex)
                    {
                        // The failing section index is logged before the exception moves up to the
                        // outer catch, which also deletes the output.
                        logger.WriteLog($"Section {i} conversion failed : {ex}");
                        throw;
                    }
                }

                // The file is created only after every section has been imported, so an import
                // failure leaves no file behind. The 64 KB buffer reduces the number of disk
                // writes for large outputs.
                using (FileStream output = new FileStream(outputPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    65536))
                {
                    targetDoc.Save(output, format);
                }

                // A cancellation seen here still takes the catch path, which deletes the file that
                // was just written.
                ct.ThrowIfCancellationRequested();
            }
            catch (Exception ex)
            {
                logger.WriteLog($"Large conversion failed : {ex}");

                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }

                throw;
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Adds one centered PNG watermark to every page it can find an anchor paragraph for. A
        /// null document or blank text returns without changes. Failures on individual pages, and
        /// any other exception, are only logged, so the caller's conversion always goes on.
        /// </summary>
        public static void AddWordWatermark(Document? doc, string? text, LogGenerator logger)
        {
            try
            {
                if (doc is null)
                    return;

                if (string.IsNullOrWhiteSpace(text))
                    return;

                // The layout must be current before LayoutCollector is queried; otherwise the page
                // indices would describe stale pagination.
                doc.UpdatePageLayout();

                var collector = new LayoutCollector(doc);

                double watermarkWidth;
                double watermarkHeight;

                // -45 degrees gives a diagonal that rises from lower left to upper right.
                // RenderWatermarkToPng also uses this angle to size the bounding box.
                const double watermarkRotation = -45.0;

                byte[]? watermarkPng = RenderWatermarkToPng(
                    text,
                    watermarkRotation,
                    out watermarkWidth,
                    out watermarkHeight,
                    logger);

                // A null or empty PNG means rendering failed, and that failure has already been
                // logged by the renderer.
                if (watermarkPng is null || watermarkPng.Length == 0)
                {
                    logger?.WriteLog("Watermark image could not be generated.");
                    return;
                }

                var paragraphs = doc.GetChildNodes(
                    NodeType.Paragraph,
                    true);

                // The page count is the highest end-page index across all paragraphs rather than
                // doc.PageCount. For example, paragraphs ending on pages 1, 1, 3 and 2 give
                // pageCount = 3.
                int pageCount = 0;
                foreach (Paragraph p in paragraphs)
                {
                    int endPage = collector.GetEndPageIndex(p);
                    if (endPage > pageCount)
                        pageCount = endPage;
                }


                // Zero means no paragraph could be placed in the layout, so there is nothing to
                // anchor to.
                if (pageCount <= 0)
                {
                    logger?.WriteLog("Could not determine document page count.");
                    return;
                }

                logger?.WriteLog($"Document contains {pageCount} pages.");

                // Maps 1-based page numbers to the paragraph that will carry that page's
                // watermark.
                var pageAnchors = FindPageAnchors(
                    doc,
                    collector,
                    paragraphs,
                    pageCount);

                for (int page = 1; page <= pageCount; page++)
                {
                    // A page without an anchor is skipped and logged; the final log line reports
                    // how many pages received an anchor.
                    if (!pageAnchors.ContainsKey(page))
                    {
                        logger?.WriteLog(
                            $"No paragraph anchor found for page {page}.");

                        continue;
                    }

                    Paragraph anchor = pageAnchors[page];

                    // Each page is attempted separately, so one failed insertion does not stop the
                    // remaining pages.
                    try
                    {
                        InsertWatermarkImage(
                            anchor,
                            watermarkPng,
                            watermarkWidth,
                            watermarkHeight);

                        logger?.WriteLog(
                            $"Watermark added to page {page}.");
                    }
                    catch (Exception ex)
                    {
                        logger?.WriteLog(
                            $"Watermark failed on page {page}: {ex}");
                    }
                }

                // The collector's page data no longer matches after the shapes were added, so it
                // is cleared and the layout is rebuilt for the save that follows.
                collector.Clear();

                doc.UpdatePageLayout();

                logger?.WriteLog(
                    $"Watermark processing completed. " +
                    $"Anchors found: {pageAnchors.Count}/{pageCount}");
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"AddWordWatermark failed: {ex}");
            }
        }



        /// <summary>
        /// Builds the page-to-paragraph map in two passes: first the first paragraph that starts on
        /// each page, then, for pages still without one, the first paragraph whose range covers
        /// that page. Pages that neither pass fills stay out of the map.
        /// </summary>
        private static Dictionary<int, Paragraph> FindPageAnchors(
        Document doc,
        LayoutCollector collector,
        NodeCollection paragraphs,
        int totalPages)
        {
            Dictionary<int, Paragraph> anchors =
                new Dictionary<int, Paragraph>();

            // First pass:
            // Prefer the first paragraph that actually begins on a page.
            foreach (Paragraph p in paragraphs)
            {
                int startPage =
                    collector.GetStartPageIndex(p);

                // Page indices from LayoutCollector begin at 1; values of 0 or below are not pages
                // and are skipped.
                if (startPage <= 0)
                    continue;

                // Paragraphs are visited in document order, so keeping the first one for each page
                // selects that page's earliest starting paragraph.
                if (!anchors.ContainsKey(startPage))
                {
                    anchors.Add(startPage, p);
                }
            }

            // Second pass:
            // For pages that contain no paragraph start
            // (common for pages containing only media objects),
            // attach watermark to any paragraph that spans that page.
            for (int page = 1; page <= totalPages; page++)
            {
                if (anchors.ContainsKey(page))
                    continue;

                Paragraph fallback =
                    FindParagraphSpanningPage(
                        paragraphs,
                        collector,
                        page);

                if (fallback != null)
                {
                    anchors.Add(page, fallback);
                }
            }

            return anchors;
        }




        /// <summary>
        /// Appends one floating image shape built from the PNG bytes to the anchor paragraph, sized
        /// to width by height in points and centered on the page the anchor falls on. Null or empty
        /// inputs, or an anchor not attached to a Document, return without changes.
        /// </summary>
        public static void InsertWatermarkImage(
    Paragraph? anchor,
    byte[]? watermarkPngBytes,
    double width,
    double height)
        {
            try
            {
                if (anchor is null)
                    return;

                if (watermarkPngBytes is null || watermarkPngBytes.Length == 0)
                    return;

                // The shape must be created for the same document that owns the anchor, so a
                // paragraph not attached to a Document is ignored.
                Document? doc = anchor.Document as Document;
                if (doc is null)
                    return;

                // The stream wraps the byte array read-only and is disposed once SetImage has
                // consumed it.
                using (MemoryStream stream = new MemoryStream(watermarkPngBytes, false))
                {
                    Shape shape = new Shape(doc, ShapeType.Image);

                    // Assign the watermark image before setting layout properties
                    shape.ImageData.SetImage(stream);

                    // Adding a GUID in "N" form (32 hex digits) keeps the shape name unique,
                    // because every page receives its own copy.
                    shape.Name = "DemoWatermark_" + Guid.NewGuid().ToString("N");

                    shape.Width = width;
                    shape.Height = height;

                    // Positioning relative to the page and centering both ways puts the image in
                    // the page center, no matter where the anchor paragraph sits on the page.
                    shape.RelativeHorizontalPosition = RelativeHorizontalPosition.Page;
                    shape.RelativeVerticalPosition = RelativeVerticalPosition.Page;

                    shape.HorizontalAlignment = HorizontalAlignment.Center;
                    shape.VerticalAlignment = VerticalAlignment.Center;

                    // With no wrapping, the image floats over the text and does not move it.
                    // BehindText false and a high ZOrder keep the image in front.
                    shape.WrapType = WrapType.None;
                    shape.BehindText = false;
                    shape.ZOrder = 1000;
                    shape.IsLayoutInCell = false;

                    // Appending is done on the paragraph itself.
                    anchor.AppendChild(shape);
                }
            }
            catch
            {
                // Intentionally swallowed so document generation continues.
            }
        }


        /// <summary>
        /// Returns the first paragraph in document order whose start and end pages both lie in the
        /// layout and bracket targetPage, or null when none does. For example, a paragraph running
        /// from page 2 to page 4 qualifies for page 3.
        /// </summary>
        private static Paragraph? FindParagraphSpanningPage(
    NodeCollection paragraphs,
    LayoutCollector collector,
    int targetPage)
        {
            foreach (Paragraph p in paragraphs)
            {
                int startPage = collector.GetStartPageIndex(p);
                int endPage = collector.GetEndPageIndex(p);

                // Paragraphs outside the page layout report 0 and cannot be matched to a page.
                if (startPage <= 0 || endPage <= 0)
                    continue;

                // Any paragraph spanning the target page qualifies.
                if (startPage <= targetPage &&
                    endPage >= targetPage)
                {
                    return p;
                }
            }

            return null;
        }



        /// <summary>
        /// Builds the font configuration shared by the class. It scans two local font folders,
        /// including their subfolders because of the true argument, and falls back to Arial for any
        /// font that cannot be found.
        /// </summary>
        private static FontSettings CreateSharedFontSettings()
        {
            var fontSettings = new FontSettings();

            fontSettings.SetFontsFolders(new[]
            {
                @"C:\Fonts",
                @"C:\Windows\Fonts"
            }, true);

            // Default substitution applies when no closer match is found, and font-info
            // substitution lets the library pick a similar font from the metrics stored in the
            // document first.
            fontSettings.SubstitutionSettings.DefaultFontSubstitution.DefaultFontName = "Arial";
            fontSettings.SubstitutionSettings.DefaultFontSubstitution.Enabled = true;
            fontSettings.SubstitutionSettings.FontInfoSubstitution.Enabled = true;

            return fontSettings;
        }


        /// <summary>
        /// Saves sourceDoc as PDF to a unique path with the shared fonts and locked image aspect
        /// ratios. For the demo versions, it reopens the saved PDF with the PDF library, adds the
        /// watermark there, and saves it again in place. On failure, the partial file is deleted (a
        /// deletion failure is only logged) and the exception is rethrown.
        /// </summary>
        private static void ConvertWordToPdfOptimized(
                Document sourceDoc,
                string outputFolder,
                string fileName,
                LogGenerator logger,
                LicenseApi.ToolVersion m_ToolVersion,
                string watermarkText,
                string extension)
        {
            var outputPath = GetUniqueOutputPath(outputFolder, fileName, extension);
            
            FontSubstitutionWarningCallback warningCallback = null;

            try
            {
                // Assigning the shared settings ties this document to the fonts configured once by
                // CreateSharedFontSettings.
                sourceDoc.FontSettings = SharedFontSettings;

                warningCallback = new FontSubstitutionWarningCallback();
                sourceDoc.WarningCallback = warningCallback;

                var shapes = sourceDoc.GetChildNodes(NodeType.Shape, true);
                int shapeCount = shapes.Count;

                // The shape count is captured once; locking the aspect ratio keeps image
                // proportions fixed if anything resizes the shapes during layout.
                for (int i = 0; i < shapeCount; i++)
                {
                    var shape = (Aspose.Words.Drawing.Shape)shapes[i];
                    if (shape.HasImage)
                    {
                        shape.AspectRatioLocked = true;
                    }
                }

                // OptimizeOutput is off and high-quality rendering is on, so the output favors
                // rendering quality over file size.
                var saveOptions = new PdfSaveOptions
                {
                    OptimizeOutput = false,
                    UseHighQualityRendering = true
                };

                // The PDF must be fully written and the stream closed before the PDF library
                // reopens the same path below.
                using (var stream = new FileStream(
                    outputPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    65536,
                    FileOptions.SequentialScan))
                {
                    sourceDoc.Save(stream, saveOptions);
                }

                // The demo check uses m_ToolVersion, and the text comes from ConvertSingle, so the
                // Word document itself gets no watermark on this route.
                if (m_ToolVersion == LicenseApi.ToolVersion.DemoViewer || m_ToolVersion == LicenseApi.ToolVersion.DemoApplication)

                {
                    // The same path is read and then overwritten, which replaces the first PDF
                    // with the watermarked one.
                    using (var pdfDoc = new Aspose.Pdf.Document(outputPath))
                    {
                        PDFConverter.AddPdfWatermark(pdfDoc, m_ToolVersion, watermarkText, logger);
                        pdfDoc.Save(outputPath);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"ConvertWordToPdfOptimized failed : {ex}");

                if (File.Exists(outputPath))
                {
                    try
                    {
                        File.Delete(outputPath);
                    }
                    catch (Exception deleteEx)
                    {
                        logger.WriteLog($"Output cleanup failed : {deleteEx}");
                    }
                }

                throw;
            }
            finally
            {
                try
                {
                    // Detaching the callback in finally means the document never keeps this
                    // callback after the call, whether the save succeeded or failed.
                    sourceDoc.WarningCallback = null;
                    warningCallback = null;
                }
                catch (Exception warningEx)
                {
                    logger.WriteLog($"Warning callback cleanup failed : {warningEx}");
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Produces PPTX by exporting sourceDoc to HTML in memory and importing that HTML into a
        /// new presentation. For the demo versions, the PNG watermark is added to the Word document
        /// before the export. On failure, the partial file is deleted and the exception is
        /// rethrown.
        /// </summary>
        private static void ConvertWordToPptx(
                Document sourceDoc,
                string outputFolder,
                string fileName,
                LicenseApi.ToolVersion m_ToolVersion,
                string watermarkText,
                string extension,
                LogGenerator logger)
        {
            var outputPath = GetUniqueOutputPath(outputFolder, fileName, extension);
            
            FontSubstitutionWarningCallback warningCallback = null;

            try
            {
                sourceDoc.FontSettings = SharedFontSettings;

                warningCallback = new FontSubstitutionWarningCallback();
                sourceDoc.WarningCallback = warningCallback;

                // The watermark goes into the Word document before the HTML export, so it travels
                // into the slides as an embedded image.
                if (m_ToolVersion == LicenseApi.ToolVersion.DemoViewer || m_ToolVersion == LicenseApi.ToolVersion.DemoApplication)

                {
                    AddWordWatermark(sourceDoc, watermarkText, logger);
                }

                var shapes = sourceDoc.GetChildNodes(NodeType.Shape, true);

                foreach (Aspose.Words.Drawing.Shape shape in shapes)
                {
                    if (shape.HasImage)
                    {
                        shape.AspectRatioLocked = true;
                    }
                }

                using (var memoryStream = new MemoryStream())
                {
                    // Images are inlined as base64, so the HTML string is self-contained. Headers
                    // and footers are left out, and list numbers become plain text so they survive
                    // the import into slides.
                    var htmlOptions = new Aspose.Words.Saving.HtmlSaveOptions
                    {
                        SaveFormat = SaveFormat.Html,
                        ExportImagesAsBase64 = true,
                        ExportHeadersFootersMode = Aspose.Words.Saving.ExportHeadersFootersMode.None,
                        ExportListLabels = Aspose.Words.Saving.ExportListLabels.AsInlineText,
                        PrettyFormat = false
                    };

                    sourceDoc.Save(memoryStream, htmlOptions);
                    // The stream is rewound after saving so the reader starts from the first byte
                    // of the HTML.
                    memoryStream.Position = 0;

                    using (var reader = new StreamReader(memoryStream))
                    {
                        string htmlContent = reader.ReadToEnd();

                        // AddFromHtml appends slides after those the presentation already holds.
                        using (Aspose.Slides.Presentation presentation = new Aspose.Slides.Presentation())
                        {
                            presentation.Slides.AddFromHtml(htmlContent);
                            // When more than one slide exists, the first is removed; a deck with a
                            // single slide keeps it, so the output is never empty.
                            if (presentation.Slides.Count > 1)
                            {
                                presentation.Slides.RemoveAt(0);
                            }

                            // The PPTX file is opened only after the slides are built, so a
                            // failure during the HTML import leaves no file.
                            using (var fileStream = new FileStream(
                                outputPath,
                                FileMode.Create,
                                FileAccess.Write,
                                FileShare.None,
                                65536,
                                FileOptions.SequentialScan))
                            {
                                presentation.Save(fileStream, Aspose.Slides.Export.SaveFormat.Pptx);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"ConvertWordToPptx failed : {ex}");

                if (File.Exists(outputPath))
                {
                    try
                    {
                        File.Delete(outputPath);
                    }
                    catch (Exception deleteEx)
                    {
                        logger.WriteLog($"Output cleanup failed : {deleteEx}");
                    }
                }

                throw;
            }
            finally
            {
                sourceDoc.WarningCallback = null;
                warningCallback = null;
            }
        }



        /// <summary>
        /// Saves sourceDoc in the format named by extension. Spreadsheet extensions go through a
        /// temporary XLSX converted by the Cells library (TSV instead goes through plain text), and
        /// Word extensions are saved directly. Demo versions receive the PNG watermark first. Blank
        /// folder or extension and a null document throw before any work. Later failures delete the
        /// partial output and are rethrown.
        /// </summary>
        public static void ConvertToWordFormat(
    Document sourceDoc,
    string outputFolder,
    string fileName,
    LicenseApi.ToolVersion  m_ToolVersion,
    string watermarkText,
    SaveFormat finalFormat,
    string extension,
    LogGenerator logger)
        {
            if (sourceDoc is null)
                throw new ArgumentNullException("sourceDoc");

            if (string.IsNullOrWhiteSpace(outputFolder))
                throw new ArgumentException("Output folder cannot be empty.", "outputFolder");

            if (string.IsNullOrWhiteSpace(extension))
                throw new ArgumentException("Extension cannot be empty.", "extension");

            // The unique name is picked before anything is written, from whichever files exist at
            // this moment.
            var outputPath = GetUniqueOutputPath(outputFolder, fileName, extension);
            
            FontSubstitutionWarningCallback warningCallback = null;

            // Normalizing lets ".XLSX", "xlsx" and "Xlsx" all select the same branch.
            string normalizedExtension = extension
                .TrimStart('.')
                .ToLowerInvariant();

            try
            {
                sourceDoc.FontSettings = SharedFontSettings;

                warningCallback = new FontSubstitutionWarningCallback();
                sourceDoc.WarningCallback = warningCallback;

                NodeCollection shapes = sourceDoc.GetChildNodes(NodeType.Shape, true);
                int shapeCount = shapes.Count;

                for (int i = 0; i < shapeCount; i++)
                {
                    Aspose.Words.Drawing.Shape shape =
                        shapes[i] as Aspose.Words.Drawing.Shape;

                    if (shape == null)
                        continue;

                    if (shape.HasImage)
                    {
                        shape.AspectRatioLocked = true;
                    }
                }

                shapes = null;

                if (m_ToolVersion == LicenseApi.ToolVersion.DemoViewer || m_ToolVersion == LicenseApi.ToolVersion.DemoApplication)

                {
                    AddWordWatermark(sourceDoc, watermarkText, logger);
                }

                // Both the spreadsheet route and the Word route below depend on this normalized
                // extension alone.
                bool useSpreadsheetPath =
                    normalizedExtension == "tsv" ||
                    normalizedExtension == "ods" ||
                    normalizedExtension == "csv" ||
                    normalizedExtension == "xls" ||
                    normalizedExtension == "xlt" ||
                    normalizedExtension == "xlsx" ||
                    normalizedExtension == "xlsm" ||
                    normalizedExtension == "xlsb" ||
                    normalizedExtension == "xltx" ||
                    normalizedExtension == "xltm" ||
                    normalizedExtension == "xlam";

                if (useSpreadsheetPath)
                {
                    // A GUID-named folder under the system temp path keeps parallel conversions
                    // from sharing intermediate files.
                    string tempFolder = Path.Combine(
                        Path.GetTempPath(),
                        "AsposeSpreadsheet_" + Guid.NewGuid().ToString("N"));

                    Directory.CreateDirectory(tempFolder);

                    try
                    {
                        // TSV is produced from the document's plain text, one text line per output
                        // line.
                        if (normalizedExtension == "tsv")
                        {
                            string tempTextPath = Path.Combine(tempFolder, "document.txt");

                            // The Text save format writes the body text; paragraphs become
                            // separate lines.
                            sourceDoc.Save(tempTextPath, SaveFormat.Text);

                            using (FileStream inputStream = new FileStream(
                                tempTextPath,
                                FileMode.Open,
                                FileAccess.Read,
                                FileShare.Read,
                                65536,
                                FileOptions.SequentialScan))
                            using (StreamReader reader = new StreamReader(
                                inputStream,
                                Encoding.UTF8,
                                true,
                                65536))
                            using (FileStream outputStream = new FileStream(
                                outputPath,
                                FileMode.Create,
                                FileAccess.Write,
                                FileShare.None,
                                65536,
                                FileOptions.SequentialScan))
                            using (StreamWriter writer = new StreamWriter(
                                outputStream,
                                new UTF8Encoding(false),
                                65536))
                            {
                                string line;

                                while ((line = reader.ReadLine()) != null)
                                {
                                    // Tabs inside a line are turned into spaces, so no cell breaks
                                    // are created. For example, "Name\tAge" is written as "Name
                                    // Age".
                                    if (line.IndexOf('\t') >= 0)
                                    {
                                        line = line.Replace('\t', ' ');
                                    }

                                    writer.WriteLine(line);
                                }

                                // The writer is flushed explicitly before the using blocks close
                                // the two streams.
                                writer.Flush();
                            }

                            // Returning from inside the try still runs the finally below, so the
                            // temp folder is removed on this path too.
                            return;
                        }

                        // Every other spreadsheet target is first saved as XLSX by the Words
                        // library, then reloaded and re-saved by Cells.
                        string xlsxPath = Path.Combine(tempFolder, "document.xlsx");

                        sourceDoc.Save(xlsxPath, SaveFormat.Xlsx);

                        Aspose.Cells.SaveFormat cellsFormat =
                            GetSpreadsheetSaveFormat(normalizedExtension);

                        // MemoryPreference tells Cells to favor lower memory use when loading the
                        // intermediate workbook.
                        var cellsLoadOptions = new Aspose.Cells.LoadOptions(
                            Aspose.Cells.LoadFormat.Xlsx)
                        {
                            MemorySetting = Aspose.Cells.MemorySetting.MemoryPreference
                        };

                        Aspose.Cells.Workbook workbook = null;

                        try
                        {
                            workbook = new Aspose.Cells.Workbook(
                                xlsxPath,
                                cellsLoadOptions);

                            using (FileStream outputStream = new FileStream(
                                outputPath,
                                FileMode.Create,
                                FileAccess.Write,
                                FileShare.None,
                                65536,
                                FileOptions.SequentialScan))
                            {
                                workbook.Save(outputStream, cellsFormat);
                                outputStream.Flush();
                            }
                        }
                        finally
                        {
                            // The workbook is disposed whether or not the save succeeded.
                            if (workbook != null)
                            {
                                workbook.Dispose();
                                workbook = null;
                            }
                        }

                        // After the workbook is released, a blocking full collection and finalizer
                        // pass run before the method returns.
                        GC.Collect(
                            GC.MaxGeneration,
                            GCCollectionMode.Optimized,
                            false,
                            false);

                        GC.WaitForPendingFinalizers();

                        return;
                    }
                    finally
                    {
                        // The temp folder is deleted recursively after success, an early return,
                        // or an exception. A cleanup failure is logged but does not replace the
                        // original outcome.
                        try
                        {
                            if (Directory.Exists(tempFolder))
                            {
                                Directory.Delete(tempFolder, true);
                            }
                        }
                        catch (Exception cleanupEx)
                        {
                            logger.WriteLog(
                                $"Temporary folder cleanup failed: {cleanupEx}");
                        }
                    }
                }

                SaveFormat actualSaveFormat;

                // Word-family extensions map one-to-one to Words save formats; "html" and "htm"
                // both save as flowing HTML.
                switch (normalizedExtension)
                {
                    case "doc":
                        actualSaveFormat = SaveFormat.Doc;
                        break;

                    case "docx":
                        actualSaveFormat = SaveFormat.Docx;
                        break;

                    case "docm":
                        actualSaveFormat = SaveFormat.Docm;
                        break;

                    case "dot":
                        actualSaveFormat = SaveFormat.Dot;
                        break;

                    case "dotx":
                        actualSaveFormat = SaveFormat.Dotx;
                        break;

                    case "dotm":
                        actualSaveFormat = SaveFormat.Dotm;
                        break;

                    case "rtf":
                        actualSaveFormat = SaveFormat.Rtf;
                        break;

                    case "txt":
                        actualSaveFormat = SaveFormat.Text;
                        break;

                    case "html":
                    case "htm":
                        actualSaveFormat = SaveFormat.Html;
                        break;

                    // The exception thrown here is handled by the catch below like a save failure:
                    // it is logged, any output is deleted, and it is rethrown.
                    default:
                        throw new NotSupportedException(
                            "Unsupported Word format: " + extension);
                }

                logger.WriteLog(
                    $"Saving Word document. " +
                    $"Extension: {extension}, " +
                    $"SaveFormat: {actualSaveFormat}");

                using (FileStream outputStream = new FileStream(
                    outputPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    65536,
                    FileOptions.SequentialScan))
                {
                    sourceDoc.Save(outputStream, actualSaveFormat);
                    outputStream.Flush();
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"ConvertToWordFormat failed : {ex}");

                // A delete failure is logged and the original exception is still rethrown.
                if (File.Exists(outputPath))
                {
                    try
                    {
                        File.Delete(outputPath);
                    }
                    catch (Exception deleteEx)
                    {
                        logger.WriteLog($"Output cleanup failed : {deleteEx}");
                    }
                }

                throw;
            }
            finally
            {
                if (sourceDoc != null)
                {
                    sourceDoc.WarningCallback = null;
                }

                warningCallback = null;
            }
        }

        /// <summary>
        /// Maps a spreadsheet extension to the Cells save format. The comparison ignores case, and
        /// anything outside the list throws NotSupportedException.
        /// </summary>
        private static Aspose.Cells.SaveFormat GetSpreadsheetSaveFormat(
    string extension)
        {
            switch (extension.ToLowerInvariant())
            {
                case "ods":
                    return Aspose.Cells.SaveFormat.Ods;

                case "csv":
                    return Aspose.Cells.SaveFormat.Csv;

                // xls and xlt share the legacy binary format; the extension only affects the file
                // name.
                case "xls":
                case "xlt":
                    return Aspose.Cells.SaveFormat.Excel97To2003;

                case "xlsx":
                    return Aspose.Cells.SaveFormat.Xlsx;

                case "xlsm":
                    return Aspose.Cells.SaveFormat.Xlsm;

                case "xltx":
                    return Aspose.Cells.SaveFormat.Xltx;

                case "xltm":
                    return Aspose.Cells.SaveFormat.Xltm;

                case "xlam":
                    return Aspose.Cells.SaveFormat.Xlam;

                case "xlsb":
                    return Aspose.Cells.SaveFormat.Xlsb;

                default:
                    throw new NotSupportedException(
                        "Spreadsheet format '" + extension + "' is not supported.");
            }
        }


        /// <summary>
        /// Returns "&lt;folder&gt;\&lt;name&gt;.&lt;ext&gt;" if that file is free, otherwise the
        /// first free numbered name. If "report.pdf" and "report (1).pdf" both exist, the result is
        /// "report (2).pdf". The check is made once, so a file created after it can still collide.
        /// </summary>
        private static string GetUniqueOutputPath(
    string outputFolder,
    string fileName,
    string extension)
        {
             string outputPath = Path.Combine(
                outputFolder,
                fileName + "." + extension);

            if (!File.Exists(outputPath))
                return outputPath;

            // Numbering starts at 1 and uses a space before the bracket, unlike the folder names
            // from GetDocumentOutputFolder.
            int count = 1;

            while (true)
            {
                string candidate = Path.Combine(
                    outputFolder,
                    $"{fileName} ({count}).{extension}");

                if (!File.Exists(candidate))
                    return candidate;

                count++;
            }
        }

        /// <summary>
        /// Renders the text as rotated WordArt on a tightly sized transparent page and returns the
        /// PNG bytes. It also returns, in points, the bounding box of the rotated text plus a
        /// margin, which InsertWatermarkImage uses for the shape size. On any error it logs, sets
        /// both sizes to 0 and returns null.
        /// </summary>
        public static byte[]? RenderWatermarkToPng(
    string text,
    double rotationDegrees,
    out double outShapeWidth,
    out double outShapeHeight,
    LogGenerator logger)
        {
            try
            {
                float fontSize = 38f;
                float charWidth = 0.58f;
                // The width is estimated at 0.58 of the font size per character, with at least one
                // font size. For "DEMO": 4 × 38 × 0.58 = 88.16 points.
                float textWidth = Math.Max(text.Length * fontSize * charWidth, fontSize);
                float textHeight = 60.8f;
                float padding = 20f;
                float shapeWidth = textWidth + padding * 2;
                // Padding of 20 on each side gives, for "DEMO", a 128.16 × 100.8 rectangle before
                // rotation.
                float shapeHeight = textHeight + padding * 2;

                // Compute bounding box of rotated rectangle (width/height of the overall shape)
                double radians = rotationDegrees * Math.PI / 180.0;
                double cos = Math.Abs(Math.Cos(radians));
                double sin = Math.Abs(Math.Sin(radians));
                // The bounding box of a rotated rectangle is w·cos + h·sin wide and w·sin + h·cos
                // tall. At -45 degrees, both values equal (128.16 + 100.8) × 0.7071 ≈ 161.9 for
                // "DEMO".
                double computedWidth = shapeWidth * cos + shapeHeight * sin;
                double computedHeight = shapeWidth * sin + shapeHeight * cos;
                // A further 20 points are added to each side length, so the "DEMO" box becomes
                // about 181.9 × 181.9.
                computedWidth += 20;
                computedHeight += 20;

                // Create a new Word document to host the shape
                Document tempDoc = new Document();
                // A new Document has one section, and that section's page is resized to the
                // bounding box with zero margins, so the rendered page is just the watermark.
                Section section = tempDoc.Sections[0];
                section.PageSetup.PageWidth = computedWidth;
                section.PageSetup.PageHeight = computedHeight;
                section.PageSetup.TopMargin = 0;
                section.PageSetup.BottomMargin = 0;
                section.PageSetup.LeftMargin = 0;
                section.PageSetup.RightMargin = 0;



                // Create a WordArt (TextPath) shape sized to hold the text
                var shape = new Shape(tempDoc, ShapeType.TextPlainText)
                {
                    Width = shapeWidth,
                    Height = shapeHeight,
                    Rotation = rotationDegrees,
                    RelativeHorizontalPosition = RelativeHorizontalPosition.Page,
                    RelativeVerticalPosition = RelativeVerticalPosition.Page,
                    HorizontalAlignment = Aspose.Words.Drawing.HorizontalAlignment.Center,
                    VerticalAlignment = Aspose.Words.Drawing.VerticalAlignment.Center,
                    WrapType = WrapType.None,
                    StrokeColor = Color.FromArgb(100, 220, 20, 60),
                    FillColor = Color.FromArgb(100, 220, 20, 60),
                    TextPath =
                    {
                        Text = text,
                        FontFamily = "Arial",
                        Bold = false,
                        Size = fontSize,
                        FitShape = true
                    }
                };
                // Append to a paragraph and render
                tempDoc.FirstSection.Body.FirstParagraph.AppendChild(shape);

                // Save to a PNG in memory
                var imageOptions = new ImageSaveOptions(SaveFormat.Png)
                {
                    PaperColor = System.Drawing.Color.Transparent,
                    Resolution = 200,
                    UseAntiAliasing = true,
                    UseHighQualityRendering = true,
                };

                // The page holds only the centered WordArt, filled and outlined in a color with
                // alpha 100 of 255, and is rendered on transparent paper at 200 dpi. The PNG is
                // therefore partly see-through text with no background.
                using (var output = new MemoryStream())
                {
                    // The page is sized to the box computed above, so the saved image covers only
                    // the watermark's bounding box.
                    tempDoc.Save(output, imageOptions);
                    // Return the PNG bytes and the rotated dimensions so caller can set the Word shape size
                    outShapeWidth = computedWidth;
                    outShapeHeight = computedHeight;

                    // ToArray copies the rendered bytes out before the stream is disposed.
                    return output.ToArray();
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog("Error in RenderWatermarkToPng for text: " + ex.ToString());
                // The out parameters must be assigned on every path, so the failure path reports a
                // zero size next to the null result.
                outShapeWidth = 0; outShapeHeight = 0;
                return null;
            }
        }
    }
}
