/*
 * Converts one XPS file into each requested format: plain or OCR-searchable PDF, Word-family and
 * spreadsheet formats, PowerPoint, EPUB, HTML and per-page raster images. Convert walks the format
 * list and hands each name to ConvertSingle, whose switch routes it to a family method. Most of
 * these load the XPS through Aspose.Pdf as a Document, save it in the target format, check that
 * the output exists and is non-empty, and watermark it in demo or trial mode. Output names mostly
 * come from GetUniqueOutputPath, which skips names already on disk. Heavy steps end with forced
 * garbage collections, and the PDF routes split pages into temporary part files that are
 * concatenated afterward to bound memory.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using Aspose.Cells;
using Aspose.OCR;
using Aspose.Page.XPS;
using Aspose.Page.XPS.Presentation.Pdf;
using Aspose.Pdf;
using Aspose.Pdf.Devices;
using Aspose.Pdf.Facades;
using Aspose.Pdf.Text;
using LicenseApi;
using Document = Aspose.Pdf.Document;
using LoadOptions = Aspose.Pdf.LoadOptions;
using PdfSaveOptions = Aspose.Page.XPS.Presentation.Pdf.PdfSaveOptions;
using PptxSaveOptions = Aspose.Pdf.PptxSaveOptions;
using SaveFormat = Aspose.Cells.SaveFormat;
using XpsLoadOptions = Aspose.Pdf.XpsLoadOptions;

namespace Document_Viewer.ViewModels.Converters
{
    /// <summary>
    /// All state is local to each call: the only fields are the two constants below, and every
    /// temporary folder gets a fresh GUID name.
    /// </summary>
    public static class XPSConverter
    {
        /// <summary>
        /// Byte threshold (50 × 1024 × 1024) between the in-memory and batched OCR-PDF routes: a
        /// 52,428,799-byte file is converted in memory, while a file of exactly 52,428,800 bytes
        /// goes through temporary batches.
        /// </summary>
        private const long MaxMemorySize = 52428800L; // 50 MB
        /// <summary>
        /// Pages per part file in ConvertLargeWithTempBatches; with 1, every page is saved and
        /// watermarked as its own PDF before merging, so a 45-page file yields 45 parts.
        /// </summary>
        private const int ConvBatchSize = 1;
        /// <summary>
        /// Each requested format is converted independently, and failures are logged per format.
        /// Cancellation is checked after each format finishes and reaches the caller.
        /// </summary>
        public static void Convert(string xpsPath, IEnumerable<string> targetFormats, string outputFolder
           ,LicenseApi.ToolVersion m_ToolVersion, LogGenerator logger,int fileSize, CancellationToken cancellationToken = default)
        {
            // Checked once before the loop and outside any try, so a missing source fails the
            // whole call with FileNotFoundException instead of being logged once per format.
            if (!File.Exists(xpsPath))
                throw new FileNotFoundException("XPS file not found: " + xpsPath);

            // Created before any format runs; CreateDirectory does nothing when the folder already
            // exists.
            Directory.CreateDirectory(outputFolder);

            foreach (var f in targetFormats)
            {
                try
                {
                    // ConvertSingle catches and logs every exception itself, cancellation
                    // included, so it normally returns even after a failure or a cancel; the check
                    // on the next line is what turns a pending cancel into an
                    // OperationCanceledException that leaves the loop and reaches the caller.
                    ConvertSingle(xpsPath, f, outputFolder, logger, m_ToolVersion, fileSize , cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any other error is logged with the format name, and the loop carries on with
                    // the next format, so one failing format does not stop the rest.
                    logger.WriteLog("XPS conversion failed " + f + ": " + ex.Message, 77, "Convert");
                }
            }
        }

        /// <summary>
        /// Dispatches one format name to its converter. Each case passes the XPS file name without
        /// its extension as the base output name. An unknown name raises NotSupportedException,
        /// which the catch below logs like any other failure, so nothing thrown inside the try
        /// reaches Convert.
        /// </summary>
        private static void ConvertSingle(string xpsPath, string format, string outputFolder, LogGenerator logger, LicenseApi.ToolVersion toolVersion, int fileSize, CancellationToken ct)
        {
            // Sits outside the try, so a cancel requested before any work starts propagates to
            // Convert instead of being logged.
            ct.ThrowIfCancellationRequested();

            try
            {

                // Upper-casing makes the match case-insensitive, so "docx" and "Docx" both reach
                // the DOCX case; a null format throws here and is logged by the catch.
                switch (format.ToUpper())
                {
                    // Plain PDF uses the three-page batch route and writes straight to the unique
                    // output path. For Demo, the watermark is added afterward by reopening the
                    // finished PDF and saving it back to the same path.
                    case "PDF":
                        string nameWithoutPdfExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        string pdfFile = GetUniqueOutputPath(outputFolder, nameWithoutPdfExtension, "pdf");
                        ct.ThrowIfCancellationRequested();
                        // Three pages per part file; cancellation is checked before each batch
                        // inside the call.
                        ConvertXpsToPdfBatched(xpsPath, pdfFile, 3, ct);
                        if (toolVersion == ToolVersion.Demo)
                        {
                            using (var pdfDocWatermarked = new Document(pdfFile))
                            {
                                PDFConverter.AddPdfWatermark(pdfDocWatermarked, toolVersion,  ApplicationConfig.GetObject.GetToolObject().GetToolName(), logger);
                                pdfDocWatermarked.Save(pdfFile);
                            }
                        }
                        break;

                    // The OCR route decides its watermark and its in-memory or batched path inside
                    // ConvertXpsToPdfOptimized from the tool version and file size; the true
                    // argument requests the OCR pass.
                    case "PDF (OCR)":
                        string nameWithoutPDFOCRExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertXpsToPdfOptimized(xpsPath, outputFolder, nameWithoutPDFOCRExtension, logger, toolVersion, ApplicationConfig.GetObject.GetToolObject().GetToolName(),  true, ct);
                        break;

                    // DOCX has its own converter that writes the file directly; the other
                    // Word-family cases go through ConvertWordsFormate.
                    case "DOCX":
                        string nameWithoutDOCXExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertXpsToDocx(xpsPath, outputFolder, nameWithoutDOCXExtension, logger, "docx", toolVersion, ct);
                        break;

                    case "DOCM":
                        string nameWithoutDOCMExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertWordsFormate(xpsPath, outputFolder, nameWithoutDOCMExtension, logger, "docm", toolVersion, ct);
                        break;

                    case "DOTX":
                        string nameWithoutDOTXExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertWordsFormate(xpsPath, outputFolder, nameWithoutDOTXExtension, logger, "dotx", toolVersion, ct);
                        break;

                    // XLSX goes straight to the direct Aspose.Pdf export, not through the
                    // Aspose.Cells round trip that ConvertSpreadSheetFormate uses for the other
                    // spreadsheet formats.
                    case "XLSX":
                        string nameWithoutXLSXExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertXpsToExcel(xpsPath, outputFolder, nameWithoutXLSXExtension, logger, toolVersion, "xlsx", ct);
                        break;

                    case "DOT":
                        string nameWithoutDOTExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertWordsFormate(xpsPath, outputFolder, nameWithoutDOTExtension, logger, "dot", toolVersion, ct);
                        break;

                    case "DOTM":
                        string nameWithoutDOTMExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertWordsFormate(xpsPath, outputFolder, nameWithoutDOTMExtension, logger, "dotm", toolVersion, ct);
                        break;

                    case "RTF":
                        string nameWithoutRTFExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertWordsFormate(xpsPath, outputFolder, nameWithoutRTFExtension, logger, "rtf", toolVersion, ct);
                        break;

                    case "TXT":
                        string nameWithoutTXTExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertWordsFormate(xpsPath, outputFolder, nameWithoutTXTExtension, logger, "txt", toolVersion, ct);
                        break;

                    case "ODT":
                        string nameWithoutODTExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertWordsFormate(xpsPath, outputFolder, nameWithoutODTExtension, logger, "odt", toolVersion, ct);
                        break;

                    case "XLS":
                        string nameWithoutXLSExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertSpreadSheetFormate(xpsPath, outputFolder, nameWithoutXLSExtension, logger, "xls", toolVersion, ct);
                        break;

                    case "XLSB":
                        string nameWithoutXLSBExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertSpreadSheetFormate(xpsPath, outputFolder, nameWithoutXLSBExtension, logger, "xlsb", toolVersion, ct);
                        break;

                    case "ODS":
                        string nameWithoutODSExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertSpreadSheetFormate(xpsPath, outputFolder, nameWithoutODSExtension, logger, "ods", toolVersion, ct);
                        break;

                    case "CSV":
                        string nameWithoutCSVExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertSpreadSheetFormate(xpsPath, outputFolder, nameWithoutCSVExtension, logger, "csv", toolVersion, ct);
                        break;

                    case "TSV":
                        string nameWithoutTSVExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertSpreadSheetFormate(xpsPath, outputFolder, nameWithoutTSVExtension, logger, "tsv", toolVersion, ct);
                        break;

                    case "XLSM":
                        string nameWithoutXLSMExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertSpreadSheetFormate(xpsPath, outputFolder, nameWithoutXLSMExtension, logger, "xlsm", toolVersion, ct);
                        break;

                    case "XLTX":
                        string nameWithoutXLTXExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertSpreadSheetFormate(xpsPath, outputFolder, nameWithoutXLTXExtension, logger, "xltx", toolVersion, ct);
                        break;

                    case "XLTM":
                        string nameWithoutXLTMExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertSpreadSheetFormate(xpsPath, outputFolder, nameWithoutXLTMExtension, logger, "xltm", toolVersion, ct);
                        break;

                    case "XLAM":
                        string nameWithoutXLAMExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertSpreadSheetFormate(xpsPath, outputFolder, nameWithoutXLAMExtension, logger, "xlam", toolVersion, ct);
                        break;

                    case "DOC":
                        string nameWithoutDOCExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertWordsFormate(xpsPath, outputFolder, nameWithoutDOCExtension, logger, "doc", toolVersion, ct);
                        break;

                    // SVG is handled as a Word-family target: the pages become DOCX in memory, and
                    // Aspose.Words writes the SVG.
                    case "SVG":
                        string nameWithoutSVGExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertWordsFormate(xpsPath, outputFolder, nameWithoutSVGExtension, logger, "svg", toolVersion, ct);
                        break;

                    case "EPUB":
                        string nameWithoutEPUBExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertXpsToEpub(xpsPath, outputFolder, nameWithoutEPUBExtension, logger, toolVersion, ApplicationConfig.GetObject.GetToolObject().GetToolName(), ct);
                        break;


                    // PPTX and PPT share one converter, and the lowercase extension decides
                    // whether a second save in the legacy PPT format happens. These calls take no
                    // cancellation token.
                    case "PPTX":
                        string nameWithoutPPTXExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertXpsTopptx(xpsPath, outputFolder, nameWithoutPPTXExtension, logger, "pptx", toolVersion, ApplicationConfig.GetObject.GetToolObject().GetToolName());
                        break;

                    case "PPT":
                        string nameWithoutPPTExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertXpsTopptx(xpsPath, outputFolder, nameWithoutPPTExtension, logger, "ppt", toolVersion, ApplicationConfig.GetObject.GetToolObject().GetToolName());
                        break;

                    case "HTML":
                        string nameWithoutHTMLExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        // No token is passed here, so the HTML converter runs with its default
                        // token and cannot be cancelled mid-way.
                        ConvertXpsToHtml(xpsPath, outputFolder, nameWithoutHTMLExtension, logger, toolVersion, ApplicationConfig.GetObject.GetToolObject().GetToolName());
                        break;

                    // Every image case renders one file per page into a new subfolder. JPEG/JPG
                    // and TIFF/TIF differ only in the extension written, because the renderer maps
                    // each pair to the same device.
                    case "PNG":
                        string nameWithoutPngExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertXpsToImage(xpsPath, outputFolder, nameWithoutPngExtension, logger, "png", toolVersion);
                        break;

                    case "JPEG":
                        string nameWithoutJpegExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertXpsToImage(xpsPath, outputFolder, nameWithoutJpegExtension, logger, "jpeg", toolVersion);
                        break;
                    case "JPG":
                        string nameWithoutJPGExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertXpsToImage(xpsPath, outputFolder, nameWithoutJPGExtension, logger, "jpg", toolVersion);
                        break;
                    case "BMP":
                        string nameWithoutBMPExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertXpsToImage(xpsPath, outputFolder, nameWithoutBMPExtension, logger, "bmp", toolVersion);
                        break;
                    case "GIF":
                        string nameWithoutGIFExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertXpsToImage(xpsPath, outputFolder, nameWithoutGIFExtension, logger, "gif", toolVersion);
                        break;
                    case "TIFF":
                        string nameWithoutTIFFExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertXpsToImage(xpsPath, outputFolder, nameWithoutTIFFExtension, logger, "tiff", toolVersion);
                        break;
                    case "TIF":
                        string nameWithoutTIFExtension = Path.GetFileNameWithoutExtension(xpsPath);
                        ConvertXpsToImage(xpsPath, outputFolder, nameWithoutTIFExtension, logger, "tif", toolVersion);
                        break;
                    // Thrown inside the try, so an unsupported name is logged by the catch below,
                    // not returned to Convert as an error.
                    default:
                        throw new NotSupportedException($"XPS to {format} is not supported.");
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception text, including the stack trace, and does not rethrow,
                // so Convert sees a normal return.
                logger.WriteLog(ex.ToString(),688, "ConvertSingle");
            }
            finally
            {
                // Runs after every format, whether it succeeded or failed: a full collection, then
                // a wait for finalizers so the objects they release become collectable, then a
                // second collection to reclaim them.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }

        }

        #region to Pdf Methods

        // Convert one XPS page range → PDF part file; a failure reaches the caller
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ConvertBatch(string xpsPath, string partPath, int start, int end)
        {
            // Any exception from loading or saving propagates unchanged to ConvertXpsToPdfBatched,
            // which stops the run and deletes the temp folder.
            try
            {
                // The whole XPS is reopened for each batch and disposed as soon as the part is
                // saved, so no document stays alive across batches.
                using (var doc = new XpsDocument(xpsPath))
                {
                    // Page numbers are 1-based and inclusive: start 4 and end 6 give
                    // Enumerable.Range(4, 3) = 4, 5, 6, and a final short batch 7..7 gives just 7.
                    // Images in the part are saved at JPEG quality 75.
                    var pdfOptions = new PdfSaveOptions()
                    {
                        PageNumbers = Enumerable.Range(start, end - start + 1).ToArray(),
                        JpegQualityLevel = 75
                    };

                    doc.SaveAsPdf(partPath, pdfOptions);
                }

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Forces two full, blocking, compacting collections around a finalizer wait. CompactOnce
        /// is set first, so the first of these collections also compacts the large object heap; the
        /// runtime then resets the mode to Default.
        /// </summary>
        static void ReleaseMemory()
        {
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
        }

        /// <summary>
        /// Converts the whole XPS to one PDF by saving fixed page ranges to numbered part files in
        /// a private temp folder, releasing memory after each one, and concatenating the parts with
        /// PdfFileEditor. With 7 pages and batchSize 3, the parts cover 1-3, 4-6 and 7. batchSize
        /// must be at least 1, or start never advances. The temp folder is removed whether the run
        /// succeeds or fails.
        /// </summary>
        public static void ConvertXpsToPdfBatched(
       string xpsPath,
       string outputPath,
       int batchSize = 3,
       CancellationToken ct = default)
        {
            int totalPages;

            // Opened only to read the page count, and disposed before any conversion starts.
            using (var doc = new XpsDocument(xpsPath))
                totalPages = doc.TotalPageCount;

            // A GUID-named folder under the system temp path, so concurrent calls do not share
            // part files.
            string tempDir = Path.Combine(
                Path.GetTempPath(),
                "XpsPdf_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);

            var parts = new List<string>();

            try
            {
                // Create PDF parts one at a time.
                for (int start = 1; start <= totalPages; start += batchSize)
                {
                    ct.ThrowIfCancellationRequested();

                    // Clamps the last batch: start 7, batchSize 3 and totalPages 7 give end =
                    // min(9, 7) = 7.
                    int end = Math.Min(start + batchSize - 1, totalPages);
                    // Named by the start page padded to five digits (part_00001, part_00004, ...),
                    // so the names also sort in page order. The parts are concatenated in the
                    // order they were added to the list, not by name.
                    string partPath = Path.Combine(
                        tempDir,
                        $"part_{start:D5}.pdf");

                    ConvertBatch(xpsPath, partPath, start, end);

                    // Keep only the generated path.
                    parts.Add(partPath);

                    // Runs after every part, so the memory used by one batch is reclaimed before
                    // the next XpsDocument is opened.
                    ReleaseMemory();
                }

                // Concatenate the part files into the final PDF.
                var editor = new PdfFileEditor();
                // Concatenates in list order, which is ascending page order; the output is written
                // to outputPath even if a file already exists there.
                editor.Concatenate(parts.ToArray(), outputPath);
            }
            finally
            {
                // Remove temporary part files.
                try { Directory.Delete(tempDir, true); } catch { }
            }
        }

        /// <summary>
        /// Converts XPS to PDF. Files below the memory threshold are converted in memory,
        /// larger files are converted in page batches through temporary files.
        /// </summary>
        /// <param name="xpsPath">Full path to the input XPS file.</param>
        /// <param name="outputFolder">Folder where the final PDF will be saved.</param>
        /// <param name="fileName">Base name of the output file (without extension).</param>
        /// <param name="logger">Logger instance for recording process steps, errors, and elapsed times.</param>
        /// <param name="toolVersion">Indicates whether the tool is running in trial/demo mode.</param>
        /// <param name="watermarkText">Text to be displayed as watermark in trial mode.</param>
        /// <param name="needsOcr">Indicates whether the PDF should be processed with OCR to enable text search.</param>
        /// <param name="ct">Cancellation token to support task cancellation.</param>
        /// <exception cref="FileNotFoundException">Thrown when the input XPS file does not exist.</exception>
        /// <exception cref="Exception">Thrown when the final PDF is missing, empty, or conversion fails.</exception>
        private static void ConvertXpsToPdfOptimized(
     string xpsPath,
     string outputFolder,
     string fileName,
     LogGenerator logger,
     LicenseApi.ToolVersion toolVersion,
     string watermarkText,
     bool needsOcr,
     CancellationToken ct = default)
        {
            // Re-checked here because this route is also reached without going through Convert.
            if (!File.Exists(xpsPath))
                throw new FileNotFoundException("XPS file not found: " + xpsPath);

            Directory.CreateDirectory(outputFolder);

            // The path is reserved before conversion, so an existing report.pdf leads to report
            // (1).pdf rather than being overwritten.
            string output = GetUniqueOutputPath(outputFolder, fileName, "pdf");
            // Both Demo and Trail get a watermark on this route; it is applied before OCR on
            // either path.
            bool addWatermark = toolVersion == ToolVersion.Demo || toolVersion == ToolVersion.Trail;

            FileInfo fi = new FileInfo(xpsPath);
            bool smallFile = fi.Length < MaxMemorySize;

            Stopwatch total = Stopwatch.StartNew();

            try
            {
                // The small route holds the whole PDF in a MemoryStream. The large route converts
                // page by page to temp files, so its peak memory follows one page rather than the
                // whole document.
                if (smallFile)
                    ConvertSmallInMemory(
                        xpsPath,
                        output,
                        addWatermark,
                        toolVersion,
                        watermarkText,
                        needsOcr,
                        logger,
                        cancellationToken: ct);
                else
                {
                    ConvertLargeWithTempBatches(
                        xpsPath,
                        output,
                        addWatermark,
                        toolVersion,
                        watermarkText,
                        needsOcr,
                        logger,
                        ct);
                }

                // Both routes must leave a non-empty file at output. Otherwise this throws, and
                // the catch below removes whatever was written.
                if (!File.Exists(output) || new FileInfo(output).Length == 0)
                    throw new Exception("Final PDF is missing or empty.");

                // Checked only after the output is verified, so a cancel arriving at this point
                // still throws, and the catch deletes the finished PDF.
                ct.ThrowIfCancellationRequested();
                logger.WriteLog(
                    $"XPS to PDF completed: {output} [Total: {total.ElapsedMilliseconds} ms]",
                    804,
                    "ConvertXpsToPdfOptimized");
            }
            catch (Exception ex)
            {
                logger.WriteLog($"ConvertXpsToPdfOptimized failed: {ex}", 808, "ConvertXpsToPdfOptimized");
                // Removes a partial or complete output before rethrowing, so a failed or cancelled
                // run leaves no PDF behind; ConvertSingle then logs the same failure again.
                TryDelete(output);
                throw;
            }
            finally
            {
                // Runs on success and on failure, after any output has been deleted.
                CleanupMemory();
            }
        }

        /// <summary>
        /// Converts a small XPS document to PDF directly in memory 
        /// without using temporary files. This improves performance 
        /// for files below the configured memory threshold.
        /// </summary>
        /// <param name="xpsPath">Full path to the input XPS file.</param>
        /// <param name="outputPath">Full path where the converted PDF will be saved.</param>
        /// <param name="isDemo">Indicates whether the tool is running in demo/trial mode.</param>
        /// <param name="toolVersion">Current tool version.</param>
        /// <param name="watermarkText">Text to be displayed as watermark in demo mode.</param>
        /// <param name="needsOcr">Indicates whether the PDF should be processed with OCR to enable text search.</param>
        /// <param name="logger">Logger instance for writing conversion steps and errors.</param>
        /// <param name="cancellationToken">Token used to cancel the operation if requested.</param>
        /// <exception cref="Exception">Thrown when conversion or post-processing steps fail.</exception>
        private static void ConvertSmallInMemory(
    string xpsPath,
    string outputPath,
    bool isDemo,
    LicenseApi.ToolVersion toolVersion,
    string watermarkText,
    bool needsOcr,
    LogGenerator logger,
    CancellationToken cancellationToken = default)
        {
            // Declared outside a using because it may be replaced by the watermarked copy; the
            // finally disposes whichever stream ms refers to last. MemoryStream.Dispose may be
            // called more than once, so the earlier Dispose calls cause no error.
            var ms = new MemoryStream();
            try
            {
                using (var xpsDoc = new XpsDocument(xpsPath))
                {
                    // BuildPdfOptions with no page list converts every page into the stream.
                    xpsDoc.SaveAsPdf(ms, BuildPdfOptions());
                }

                if (isDemo)
                {
                    // Returns a new stream. The original is disposed here, and ms is repointed to
                    // the copy so the finally disposes the copy.
                    var watermarked = AddWatermarkInMemory(ms, toolVersion, watermarkText, logger);
                    ms.Dispose();
                    ms = watermarked;
                }

                // Rewinds before copying; without it, CopyTo would start at the end and write an
                // empty file.
                ms.Position = 0;
                using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    ms.CopyTo(fs);
                }

                // A cancel noticed here comes after the PDF is on disk; the caller's catch deletes
                // it.
                cancellationToken.ThrowIfCancellationRequested();
                ms.Dispose();

                logger.WriteLog("PDF created (in-memory).", 847, "ConvertSmallInMemory");
                if (needsOcr)
                {
                    // Input and output are the same path here. RunOcr writes to a temporary
                    // sibling and moves it over the PDF only after success, so the file is never
                    // read and written at the same time.
                    RunOcr(outputPath, outputPath, logger, cancellationToken);
                }
            }
            finally
            {
                ms.Dispose();
            }
        }

        /// <summary>
        /// Rewinds source, loads it as an Aspose.Pdf Document, applies the shared PDF watermark,
        /// and saves into a fresh stream positioned at 0. The caller owns both streams: source is
        /// left open, and the returned stream must be disposed by the caller.
        /// </summary>
        private static MemoryStream AddWatermarkInMemory(MemoryStream source, LicenseApi.ToolVersion toolVersion, string watermarkText, LogGenerator logger)
        {
            source.Position = 0;
            var outMs = new MemoryStream();

            using (var doc = new Document(source))
            {
                PDFConverter.AddPdfWatermark(doc, toolVersion, watermarkText, logger);
                doc.Save(outMs);
            }

            outMs.Position = 0;
            return outMs;
        }
        
        /// <summary>
        /// Converts a large XPS document to PDF using a batch-based processing approach
        /// to minimize memory consumption. The conversion is performed in page batches
        /// with optional watermarking and OCR processing.
        /// </summary>
        /// <param name="xpsPath">Full path to the input XPS file.</param>
        /// <param name="outputPath">Full path where the converted PDF will be saved.</param>
        /// <param name="isDemo">Indicates whether the tool is running in demo/trial mode.</param>
        /// <param name="toolVersion">Current tool version.</param>
        /// <param name="watermarkText">Text to be displayed as watermark in demo mode.</param>
        /// <param name="needsOcr">Indicates whether the PDF should be processed with OCR to enable text search.</param>
        /// <param name="logger">Logger instance for writing conversion steps and errors.</param>
        /// <param name="cancellationToken">Token used to cancel the operation if requested.</param>
        /// <exception cref="Exception">
        /// Thrown when conversion, batch merging, or post-processing steps fail.
        /// </exception>
        private static void ConvertLargeWithTempBatches(
    string xpsPath,
    string outputPath,
    bool isDemo,
    LicenseApi.ToolVersion toolVersion,
    string watermarkText,
    bool needsOcr,
    LogGenerator logger,
    CancellationToken cancellationToken = default)
        {
            // One GUID-named folder holds every intermediate file (page parts, watermark copies,
            // merge groups and OCR outputs), and the finally deletes it all.
            string tempDir = Path.Combine(Path.GetTempPath(), "xps_batch_" + Guid.NewGuid().ToString("N"));

            try
            {
                Directory.CreateDirectory(tempDir);

                // Counts .fpage parts in the zip package instead of loading the document; a count
                // of zero stops the run before any batch starts.
                int totalPages = SafeCountXpsPages(xpsPath);
                if (totalPages == 0)
                    throw new Exception("XPS has no pages.");

                List<string> batchFiles = new List<string>();
                Stopwatch sw = new Stopwatch();

                // Each batch holds ConvBatchSize pages, which is one, so end always equals start and
                // the page array has one element. The Math.Min form still keeps end within
                // totalPages if the step is widened.
                for (int start = 1; start <= totalPages; start += ConvBatchSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int end = Math.Min(start + ConvBatchSize - 1, totalPages);
                    int[] pages = Enumerable.Range(start, end - start + 1).ToArray();

                    // Named by the current list count, so parts are numbered 0, 1, 2, ... in page
                    // order and never collide.
                    string tempPart = Path.Combine(tempDir, $"part_{batchFiles.Count:D5}.pdf");

                    sw.Restart();

                    // The XPS is reopened for every batch and disposed right after, so no
                    // XpsDocument stays open between pages.
                    using (var xpsDoc = new XpsDocument(xpsPath))
                    {
                        xpsDoc.SaveAsPdf(tempPart, BuildPdfOptions(pages));
                    }

                    // A missing or empty part stops the run with the page range in the message;
                    // page 12 on its own reports "Batch 12-12".
                    if (!File.Exists(tempPart) || new FileInfo(tempPart).Length == 0)
                        throw new Exception($"Batch {start}-{end} produced no output.");

                    if (isDemo)
                    {
                        // The Document reads tempPart until it is disposed, so the watermarked
                        // copy goes to a sibling .wm file and replaces the part only after the
                        // using block has closed.
                        string tmp = tempPart + ".wm";

                        using (var doc = new Document(tempPart))
                        {
                            PDFConverter.AddPdfWatermark(doc, toolVersion, watermarkText, logger);
                            doc.Save(tmp);
                        }

                        File.Move(tmp, tempPart, true);
                    }

                    batchFiles.Add(tempPart);
                    // Every batch is followed by a forced full collection, then a log line with
                    // the elapsed time and the process memory figures from MemInfo.
                    CleanupMemory();

                    logger.WriteLog($"[Batch] pages {start}-{end}/{totalPages} in {sw.ElapsedMilliseconds} ms | {MemInfo()}",925,"ConvertLargeWithTempBatches");
                }

                // Merge the batch files into the final PDF.
                MergePdfFiles(batchFiles, outputPath, tempDir, false, 20, cancellationToken);

                // The merge above ran with deleteInputs false, so the page parts in batchFiles are
                // still on disk for the OCR step; intermediate merges take 20 files at a time.
                logger.WriteLog("PDF created (temp batches).",931,"ConvertLargeWithTempBatches");
                // OCR starts again from the per-page parts, not from the merged output. Each part
                // is recognised into its own ocr_ file, those files are merged with deleteInputs
                // true, and the result replaces the merged PDF at outputPath.
                if (needsOcr)
                {
                    List<string> ocrFiles = new List<string>();

                    foreach (var pdf in batchFiles)
                    {
                        // Numbered by list count in the same order as batchFiles, so the OCR merge
                        // keeps page order.
                        string ocrTemp = Path.Combine(tempDir, $"ocr_{ocrFiles.Count:D5}.pdf");

                        // RunOcr gets its default token here, so cancellation is not checked
                        // between OCR pages.
                        RunOcr(pdf, ocrTemp, logger);  // Direct OCR → new PDF

                        ocrFiles.Add(ocrTemp);
                        CleanupMemory();
                    }
                    string ocrFinal = Path.Combine(tempDir, "ocr_final.pdf");

                    // Merge OCR outputs
                    MergePdfFiles(ocrFiles, ocrFinal, tempDir, true, 20, cancellationToken);

                    // Overwrites the non-OCR PDF written by the first merge.
                    File.Move(ocrFinal, outputPath, true);
                }

            }
            finally
            {
                // Cleanup errors are ignored, so they cannot replace an exception that ended the
                // try.
                try
                {
                    if (Directory.Exists(tempDir))
                        Directory.Delete(tempDir, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs OCR on the given PDF file and saves the result to the specified output path.
        /// </summary>
        /// <param name="inputPath">The PDF file to process.</param>
        /// <param name="outputPath">The path where the OCR output will be saved.</param>
        /// <param name="logger">The logger to record messages.</param>
        private static void RunOcr(string inputPath, string outputPath, LogGenerator logger, CancellationToken cancellationToken = default)
        {
            // A unique temp name next to the output, so inputPath and outputPath may be the same
            // file: the result replaces the target only once it is complete and non-empty.
            string tempOut = outputPath + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                // Uses half the logical processors, clamped to the range 1 to 4: 8 cores give 4, 6
                // give 3, 16 still give 4, and 1 core gives 0, which is raised to 1.
                RecognitionSettings settings = new RecognitionSettings
                {
                    Language = Language.Eng,
                    ThreadsCount = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2))
                };

                cancellationToken.ThrowIfCancellationRequested();

                using (AsposeOcr ocr = new AsposeOcr())
                using (OcrInput input = new OcrInput(InputType.PDF))
                {
                    input.Add(inputPath);

                    // A null or empty result is treated as a failure instead of saving an empty
                    // document.
                    var result = ocr.Recognize(input, settings);
                    if (result == null || result.Count == 0)
                        throw new Exception("OCR returned no results.");

                    // Writes all recognised pages into one PDF at the temporary path.
                    AsposeOcr.SaveMultipageDocument(
                        tempOut,
                        Aspose.OCR.SaveFormat.Pdf,
                        result,
                        null,
                        PdfOptimizationMode.Speed
                    );
                }

                // Guards the move: an absent or zero-length temp file throws, and the existing
                // target is left untouched.
                if (!File.Exists(tempOut) || new FileInfo(tempOut).Length == 0)
                    throw new Exception("OCR output is empty.");

                // Overwrites outputPath, which may be the input file itself.
                File.Move(tempOut, outputPath, true);
            }
            catch (Exception ex)
            {
                // Logged here and rethrown, so callers' catch blocks log the same failure again.
                logger.WriteLog("OCR failed: " + ex.ToString(), 995, "RunOcr");
                throw;
            }
            finally
            {
                // After a successful move, tempOut no longer exists, so this only removes
                // leftovers from a failed run.
                TryDelete(tempOut);
            }
        }

        // Helper method to build PdfSaveOptions with optional page selection, used for both full and partial conversions
        private static PdfSaveOptions BuildPdfOptions(int[] pages = null)
        {
            // Shared save options for both PDF routes. Fonts are searched in the Windows fonts
            // folder and in a Fonts folder beside the executable, text is Flate-compressed, and
            // image compression is left on Auto.
            var options = new PdfSaveOptions
            {
                BatchSize  = 1,
                AdditionalFontsFolders = new string[]{@"C:\Windows\Fonts", Path.Combine(AppContext.BaseDirectory, "Fonts")},

                TextCompression = PdfTextCompression.Flate,
                ImageCompression = PdfImageCompression.Auto,
            };

            // With pages null, PageNumbers stays unset and every page is saved; otherwise only the
            // listed 1-based pages are saved.
            if (pages != null)
                options.PageNumbers = pages;

            return options;
        }

        // Helper method to safely count total pages in XPS by reading the zip structure directly, used to determine when to stop batch conversion without loading the document each time
        private static int SafeCountXpsPages(string xpsPath)
        {
            // An XPS file is a zip package whose fixed pages are stored as .fpage parts, so
            // counting those entries case-insensitively gives the page count without parsing the
            // document. Entries from every fixed document in the package are counted together.
            using (var z = System.IO.Compression.ZipFile.OpenRead(xpsPath))
                return z.Entries.Count(e => e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase));
        }

        // Helper method to merge PDF files using Aspose.Pdf Facades with grouping to handle large numbers of PDFs in several passes
        private static void MergePdfFiles(List<string> files, string outputPath, string tempDir, bool deleteInputs, int groupSize = 20, CancellationToken cancellationToken = default)
        {
            // Merges in passes until at most groupSize files remain, then does one final
            // concatenation. With 45 files and groupSize 20, pass 0 merges groups of 20, 20 and 5
            // into merge_0_0000 to merge_0_0002, and those 3 are concatenated into outputPath.
            // groupSize must be at least 2: with 1, every group is a single passed-through file
            // and the count never drops.
            PdfFileEditor editor = new PdfFileEditor();
            // Tracks the files this method created, so intermediate merges are deleted once merged
            // again even when deleteInputs is false, while the caller's own files are kept.
            HashSet<string> generatedTemporaryFiles = new HashSet<string>();
            int level = 0;

            // Reduce the list in passes until the final merge step.
            while (files.Count > groupSize)
            {
                // Checked once per pass and once per group; when there are groupSize files or
                // fewer, no pass runs and the token is never checked.
                cancellationToken.ThrowIfCancellationRequested();

                var next = new List<string>();

                for (int i = 0; i < files.Count; i += groupSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Takes the next slice; the last one may be shorter, such as 5 of 45.
                    var group = files.Skip(i).Take(groupSize).ToArray();

                    // A lone leftover file is carried into the next pass unmerged: with 41 files,
                    // the 41st goes forward unchanged next to the two merged files.
                    if (group.Length == 1)
                    {
                        next.Add(group[0]);
                        continue;
                    }

                    // Named by pass level and position, so names from different passes cannot
                    // clash in the shared temp folder.
                    string tmp = Path.Combine(tempDir, $"merge_{level}_{next.Count:D4}.pdf");

                    editor.Concatenate(group, tmp);
                    generatedTemporaryFiles.Add(tmp);

                    // Caller-owned inputs are deleted only when deleteInputs is true, but merge
                    // files from an earlier pass are always removed once merged again.
                    foreach (var f in group)
                        if (deleteInputs || generatedTemporaryFiles.Contains(f))
                            TryDelete(f);

                    next.Add(tmp);
                }

                // Reassigns only the parameter. The caller's list is unchanged, which lets
                // ConvertLargeWithTempBatches go on using batchFiles for OCR.
                files = next;
                level++;
            }

            // One file remains only for a one-file input, since every pass starts with more than
            // groupSize files and leaves at least two; that file is copied rather than
            // concatenated.
            if (files.Count == 1)
                File.Copy(files[0], outputPath, true);
            else
                editor.Concatenate(files.ToArray(), outputPath);

            // Only the last level is deleted here, because earlier levels were removed during the
            // passes. With deleteInputs false, the final-level intermediates stay in tempDir until
            // the caller deletes the folder.
            if (deleteInputs)
            {
                foreach (var f in files)
                    TryDelete(f);
            }
        }

        // Helper method to log current memory usage of the process, used for performance monitoring during conversions
        private static string MemInfo()
        {
            // Reports working set, private bytes and managed heap in whole megabytes by integer
            // division: 157,286,400 bytes shows as 150 MB, and 1,048,575 bytes shows as 0.
            using var p = System.Diagnostics.Process.GetCurrentProcess();
            return $"WS={p.WorkingSet64 / (1024 * 1024)} MB, Private={p.PrivateMemorySize64 / (1024 * 1024)} MB, GC={GC.GetTotalMemory(false) / (1024 * 1024)} MB";
        }

        // Helper method to safely delete a file if it exists, ignoring any errors to ensure cleanup attempts do not throw exceptions
        private static void TryDelete(string path)
        {
            // Missing files and any delete error are ignored, so this can run in finally blocks
            // and on paths that may not exist.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        // Helper method to perform aggressive memory cleanup, used after heavy operations to prompt the GC to free resources and compact the Large Object Heap if needed
        private static void CleanupMemory()
        {
            // Runs two full compacting collections around a finalizer wait, then sets CompactOnce
            // and runs a default GC.Collect, so the large object heap is compacted by that last
            // collection; ReleaseMemory instead sets the mode first.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
        }
        #endregion

        #region To Docx Methods

        /// <summary>
        /// Loads the XPS through Aspose.Pdf and saves DOCX with textbox recognition and bullet
        /// detection, single-threaded. The output must exist and be non-empty before Demo or Trail
        /// watermarking reopens it with Aspose.Words and saves over the same path. Errors are
        /// logged and rethrown, and a file already written stays on disk when a later step fails.
        /// </summary>
        private static void ConvertXpsToDocx(string xpsPath, string outputFolder, string fileName, LogGenerator logger, string ext, LicenseApi.ToolVersion toolVersion, CancellationToken cancellationToken = default)
        {
            if (!File.Exists(xpsPath))
                throw new FileNotFoundException($"XPS file not found: {xpsPath}");

            Directory.CreateDirectory(outputFolder);

            string outputFile = GetUniqueOutputPath(outputFolder, fileName, ext);

            try
            {
                // XpsLoadOptions tells Aspose.Pdf to parse the input as XPS rather than PDF; the
                // same loading pattern recurs in every Aspose.Pdf-based converter below.
                LoadOptions loadOptions = new XpsLoadOptions();

                using (Document pdfDoc = new Document(xpsPath, loadOptions))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    DocSaveOptions docOptions = new DocSaveOptions
                    {
                        Format = DocSaveOptions.DocFormat.DocX,
                        Mode = DocSaveOptions.RecognitionMode.Textbox,
                        RecognizeBullets = true,
                        ReSaveFonts = false,
                        CacheGlyphs = false,
                        IsMultiThreading = false
                    };

                    cancellationToken.ThrowIfCancellationRequested();

                    pdfDoc.Save(outputFile, docOptions);
                    // Called before the using block disposes the document, and only when the save
                    // returns normally.
                    pdfDoc.FreeMemory();
                }

                if (!File.Exists(outputFile))
                    throw new Exception("DOCX file was not created.");

                FileInfo docxInfo = new FileInfo(outputFile);
                if (docxInfo.Length == 0)
                    throw new Exception("Generated DOCX is empty.");

                // Demo and Trail both reopen the DOCX in Aspose.Words; cancellation is checked
                // before and after the watermark, so a cancel can leave an unwatermarked file on
                // disk.
                if (toolVersion == ToolVersion.Demo || toolVersion == ToolVersion.Trail)
                {
                    var doc = new Aspose.Words.Document(outputFile);

                    cancellationToken.ThrowIfCancellationRequested();

                    WordConverter.AddWordWatermark(doc, ApplicationConfig.GetObject.GetToolObject().GetToolName(),logger);

                    cancellationToken.ThrowIfCancellationRequested();

                    doc.Save(outputFile);
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"XPS -> DOCX failed: {ex}", 1168, "ConvertXpsToDocx");
                throw;
            }
            finally
            {
                CleanupMemory();
            }
        }

        /// <summary>
        /// DOC is saved directly from Aspose.Pdf. Every other Word-family extension goes from XPS
        /// to DOCX in memory, then into Aspose.Words, where Demo/Trail watermarking happens before
        /// WordConverter writes the final file in the format from GetSaveFormatFromExtension. For
        /// those formats, the output path is chosen inside WordConverter from outputFolder and
        /// fileName, not by GetUniqueOutputPath here.
        /// </summary>
        public static void ConvertWordsFormate(string xpsPath, string outputFolder, string fileName, LogGenerator logger, string ext, LicenseApi.ToolVersion toolVersion, CancellationToken ct = default)
        {
            // These checks sit before the try, so they throw without this method's log line or the
            // CleanupMemory call.
            if (string.IsNullOrWhiteSpace(xpsPath))
                throw new ArgumentException("XPS path cannot be empty.", nameof(xpsPath));

            if (!File.Exists(xpsPath))
                throw new FileNotFoundException("XPS file not found: " + xpsPath, xpsPath);

            if (string.IsNullOrWhiteSpace(outputFolder))
                throw new ArgumentException("Output folder cannot be empty.", nameof(outputFolder));

            Directory.CreateDirectory(outputFolder);

            try
            {
                // DOC is saved directly from the loaded XPS document.
                if (string.Equals(ext, "doc", StringComparison.OrdinalIgnoreCase))
                {
                    // A unique .doc path is reserved only in this branch; the DOC uses the same
                    // recognition options as the DOCX route.
                    string outputFile = GetUniqueOutputPath(outputFolder, fileName, "doc");

                    LoadOptions loadOptionsDoc = new XpsLoadOptions();
                    using (Document pdfDoc = new Document(xpsPath, loadOptionsDoc))
                    {
                        ct.ThrowIfCancellationRequested();

                        DocSaveOptions docOptions = new DocSaveOptions
                        {
                            Format = DocSaveOptions.DocFormat.Doc,
                            Mode = DocSaveOptions.RecognitionMode.Textbox,
                            RecognizeBullets = true,
                            ReSaveFonts = false,
                            CacheGlyphs = false,
                            IsMultiThreading = false
                        };

                        pdfDoc.Save(outputFile, docOptions);
                        pdfDoc.FreeMemory();
                    }

                    ct.ThrowIfCancellationRequested();

                    if (toolVersion == ToolVersion.Demo || toolVersion == ToolVersion.Trail)
                    {
                        var doc = new Aspose.Words.Document(outputFile);

                        WordConverter.AddWordWatermark(doc, ApplicationConfig.GetObject.GetToolObject().GetToolName(),logger);

                        ct.ThrowIfCancellationRequested();

                        doc.Save(outputFile);
                    }

                    // Returns early so the DOC is not written a second time by the Aspose.Words
                    // path below; the finally still runs CleanupMemory.
                    return;
                }

                // Other document formats continue through the Aspose.Words path.
                using (MemoryStream tempDocx = new MemoryStream())
                {
                    // The intermediate DOCX lives only in this MemoryStream; nothing is written to
                    // disk until WordConverter saves the target format.
                    LoadOptions loadOptions = new XpsLoadOptions();

                    ct.ThrowIfCancellationRequested();

                    using (Document pdfDoc = new Document(xpsPath, loadOptions))
                    {
                        DocSaveOptions docOptions = new DocSaveOptions
                        {
                            Format = DocSaveOptions.DocFormat.DocX,
                            Mode = DocSaveOptions.RecognitionMode.Textbox,
                            RecognizeBullets = true,
                            ReSaveFonts = false,
                            CacheGlyphs = false,
                            IsMultiThreading = false
                        };

                        ct.ThrowIfCancellationRequested();

                        pdfDoc.Save(tempDocx, docOptions);
                        ct.ThrowIfCancellationRequested();
                        pdfDoc.FreeMemory();
                    }

                    // Rewinds the in-memory DOCX, since saving left its position at the end and
                    // Aspose.Words reads from the current position.
                    tempDocx.Position = 0;

                    Aspose.Words.Document wordDoc = new Aspose.Words.Document(tempDocx);
                    // The watermark is added to the Word model before conversion, so every target
                    // format produced from it carries the mark.
                    if (toolVersion == ToolVersion.Demo || toolVersion == ToolVersion.Trail)
                    {
                        WordConverter.AddWordWatermark(wordDoc,ApplicationConfig.GetObject.GetToolObject().GetToolName(),logger);
                    }

                    // GetSaveFormatFromExtension turns "dotm" into Dotm, "txt" into Text and so
                    // on; the raw ext is passed as well for the output file name.
                    WordConverter.ConvertLargeWordFormatOptimized(
                        wordDoc,
                        outputFolder,
                        fileName,
                        GetSaveFormatFromExtension(ext),
                        ext,
                        logger,
                        ct
                    );
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"XPS -> {ext} failed: {ex}", 1293, "ConvertWordsFormate");
                throw;
            }
            finally
            {
                CleanupMemory();
            }
        }

        #endregion

        #region To SpreadsSheet Method

        /// <summary>
        /// Converts to XLS, XLSB, ODS, CSV, TSV and the macro and template spreadsheet formats
        /// through an in-memory XLSX that Aspose.Cells reloads and saves in the target format; XLSX
        /// itself is handed to ConvertXpsToExcel. CSV and TSV first check whether any page has
        /// text, and write a one-line message file instead when none does. On failure, the output
        /// is deleted before the exception is rethrown.
        /// </summary>
        public static void ConvertSpreadSheetFormate(string xpsPath, string outputFolder,string fileName, LogGenerator logger, string ext, LicenseApi.ToolVersion toolVersion, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(xpsPath))
                throw new ArgumentException("XPS path cannot be empty.", nameof(xpsPath));

            if (!File.Exists(xpsPath))
                throw new FileNotFoundException("XPS file not found: " + xpsPath, xpsPath);

            if (string.IsNullOrWhiteSpace(outputFolder))
                throw new ArgumentException("Output folder cannot be empty.", nameof(outputFolder));

            Directory.CreateDirectory(outputFolder);

            // Reserved before the branches so every failure path deletes the same file; the XLSX
            // branch reserves its own path inside ConvertXpsToExcel.
            string outputFile = GetUniqueOutputPath(outputFolder, fileName, ext);

            try
            {
                // CSV/TSV get a message file when the XPS contains no extractable text.
                if (string.Equals(ext, "csv", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ext, "tsv", StringComparison.OrdinalIgnoreCase))
                {
                    ct.ThrowIfCancellationRequested();

                    bool hasAnyText = false;

                    using (Document checkDoc = new Document(xpsPath, new XpsLoadOptions()))
                    {
                        // Stops at the first page with non-blank text, so a text-bearing first
                        // page costs one extraction, while a document of images only is scanned to
                        // the end.
                        foreach (Page page in checkDoc.Pages)
                        {
                            ct.ThrowIfCancellationRequested();

                            TextAbsorber absorber = new TextAbsorber();
                            absorber.Visit(page);

                            if (!string.IsNullOrWhiteSpace(absorber.Text))
                            {
                                hasAnyText = true;
                                break;
                            }
                        }
                    }

                    if (!hasAnyText)
                    {
                        ct.ThrowIfCancellationRequested();

                        string noTextMessage = "No extractable text was found in this XPS file. The file may contain images or be empty.";

                        // Only CSV is quoted: the message is wrapped in double quotes, with any
                        // inner quote doubled, so it reads as one field; TSV gets the raw text.
                        if (string.Equals(ext, "csv", StringComparison.OrdinalIgnoreCase))
                        {
                            noTextMessage = "\"" + noTextMessage.Replace("\"", "\"\"") + "\"";
                        }

                        // Written as UTF-8 at the reserved path, and the method returns without
                        // running the spreadsheet export.
                        File.WriteAllText(outputFile, noTextMessage, System.Text.Encoding.UTF8);
                        logger.WriteLog($"XPS -> {ext.ToUpperInvariant()} created with no-text message.", 1378, "ConvertSpreadSheetFormate");
                        return;
                    }
                }

                // XLSX uses the Excel-specific path for formatting.
                if (string.Equals(ext, "xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    // Reached only when this method is called with "xlsx" directly, because
                    // ConvertSingle sends XLSX to ConvertXpsToExcel itself.
                    ConvertXpsToExcel(xpsPath, outputFolder, fileName, logger, toolVersion, "xlsx", ct);
                    return;
                }

                // Generic spreadsheet output used for other spreadsheet formats.
                using (MemoryStream tempExcel = new MemoryStream())
                {
                    // The intermediate XLSX is built in memory, so nothing but the final file
                    // touches the output folder.
                    LoadOptions loadOptions = new XpsLoadOptions();

                    using (Document pdfDoc = new Document(xpsPath, loadOptions))
                    {
                        ct.ThrowIfCancellationRequested();

                        // Aspose.Pdf writes XLSX into memory with worksheet minimising, uniform
                        // worksheets and the extra blank first column all turned off, the same
                        // settings as ConvertXpsToExcel.
                        ExcelSaveOptions excelOptions = new ExcelSaveOptions
                        {
                            Format = ExcelSaveOptions.ExcelFormat.XLSX,
                            MinimizeTheNumberOfWorksheets = false,
                            InsertBlankColumnAtFirst = false,
                            UniformWorksheets = false
                        };

                        ct.ThrowIfCancellationRequested();

                        pdfDoc.Save(tempExcel, excelOptions);

                        pdfDoc.FreeMemory();
                    }

                    tempExcel.Position = 0;

                    // Rewound bytes are reloaded in Aspose.Cells with MemoryPreference, which
                    // favours lower memory use over speed.
                    Aspose.Cells.LoadOptions cellLoadOptions = new Aspose.Cells.LoadOptions(Aspose.Cells.LoadFormat.Xlsx)
                    {
                        MemorySetting = Aspose.Cells.MemorySetting.MemoryPreference
                    };

                    ct.ThrowIfCancellationRequested();

                    using (Workbook workbook = new Workbook(tempExcel, cellLoadOptions))
                    {
                        // For example, "xls" maps to Excel97To2003 and "tsv" to TabDelimited;
                        // anything unmatched falls back to Xlsx.
                        SaveFormat saveFormat = GetSpreadsheetSaveFormat(ext);

                        ct.ThrowIfCancellationRequested();

                        // 64 KB buffer; FileMode.Create truncates anything already at the path.
                        using (FileStream finalStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                        {
                            ct.ThrowIfCancellationRequested();

                            workbook.Save(finalStream, saveFormat);
                            finalStream.Flush();
                        }
                    }
                }

                ct.ThrowIfCancellationRequested();

                // Confirms the saved workbook produced a non-empty file; failing that, the catch
                // deletes it.
                if (!File.Exists(outputFile) || new FileInfo(outputFile).Length == 0)
                {
                    throw new Exception("Spreadsheet " + ext.ToUpperInvariant() + " was not created or is empty.");
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"XPS -> {ext} spreadsheet conversion failed: {ex}", 1442, "ConvertSpreadSheetFormate");

                // Deletes any partly written output before rethrowing; a delete error is ignored
                // so the original exception still propagates.
                if (File.Exists(outputFile))
                {
                    try { File.Delete(outputFile); } catch { }
                }

                throw;
            }
            finally
            {
                CleanupMemory();
            }
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Trims and lower-cases before matching, so " DOTM " gives Dotm; null, blank or unknown
        /// extensions give Docx, and "txt" maps to plain Text.
        /// </summary>
        private static Aspose.Words.SaveFormat GetSaveFormatFromExtension(string ext)
        {
            if (string.IsNullOrWhiteSpace(ext))
            {
                return Aspose.Words.SaveFormat.Docx;
            }

            switch (ext.Trim().ToLowerInvariant())
            {
                case "docm":
                    return Aspose.Words.SaveFormat.Docm;
                case "doc":
                    return Aspose.Words.SaveFormat.Doc;
                case "docx":
                    return Aspose.Words.SaveFormat.Docx;
                case "dot":
                    return Aspose.Words.SaveFormat.Dot;
                case "dotm":
                    return Aspose.Words.SaveFormat.Dotm;
                case "dotx":
                    return Aspose.Words.SaveFormat.Dotx;
                case "rtf":
                    return Aspose.Words.SaveFormat.Rtf;
                case "txt":
                    return Aspose.Words.SaveFormat.Text;
                case "odt":
                    return Aspose.Words.SaveFormat.Odt;
                case "svg":
                    return Aspose.Words.SaveFormat.Svg;
                default:
                    return Aspose.Words.SaveFormat.Docx; // Default to a known safe format for unrecognized extensions
            }
        }

        /// <summary>
        /// Lower-cases without trimming, and a null extension passes through ?. to the default, so
        /// null or unknown extensions give Xlsx.
        /// </summary>
        private static SaveFormat GetSpreadsheetSaveFormat(string extension)
        {
            switch (extension?.ToLowerInvariant())
            {
                case "ods":
                    return SaveFormat.Ods;
                case "csv":
                    return SaveFormat.CSV;
                case "tsv":
                    return SaveFormat.TabDelimited;
                case "xls":
                    return SaveFormat.Excel97To2003;
                case "xlsx":
                    return SaveFormat.Xlsx;
                case "xlsm":
                    return SaveFormat.Xlsm;
                case "xltx":
                    return SaveFormat.Xltx;
                case "xltm":
                    return SaveFormat.Xltm;
                case "xlam":
                    return SaveFormat.Xlam;
                case "xlsb":
                    return SaveFormat.Xlsb;
                default:
                    return SaveFormat.Xlsx; // Default to a known safe format for unrecognized extensions
            }
        }

        #endregion

        #region To PPTX Methods

        /// <summary>
        /// Aspose.Pdf writes an editable PowerPoint (slides not rendered as images) to the reserved
        /// path, even when that path ends in .ppt. If a watermark is needed or the target is PPT,
        /// Aspose.Slides reopens it, adds the watermark if required and saves to a .wm.tmp sibling
        /// in the final format, which then replaces the first file.
        /// </summary>
        private static void ConvertXpsTopptx(string xpsPath, string outputFolder, string fileName, LogGenerator logger, string ext, LicenseApi.ToolVersion toolVersion, string watermarkText)
        {
            if (!File.Exists(xpsPath))
                throw new FileNotFoundException($"XPS file not found: {xpsPath}");

            Directory.CreateDirectory(outputFolder);

            string outputFile = GetUniqueOutputPath(outputFolder, fileName, ext);
            // Demo and Trail both get a watermark here.
            bool addWatermark = toolVersion == ToolVersion.Demo || toolVersion == ToolVersion.Trail;

            try
            {
                LoadOptions loadOptions = new XpsLoadOptions();

                using (Document pdfDoc = new Document(xpsPath, loadOptions))
                {
                    PptxSaveOptions pptxOptions = new PptxSaveOptions
                    {
                        SlidesAsImages = false
                    };

                    // For a PPT target, this first save still writes PPTX content under the .ppt
                    // name; the block below rewrites it in the legacy format.
                    pdfDoc.Save(outputFile, pptxOptions);
                    pdfDoc.FreeMemory();
                }

                if (!File.Exists(outputFile) || new FileInfo(outputFile).Length == 0)
                    throw new Exception("Generated PowerPoint document is empty or missing.");

                // PPT is saved again through the presentation engine, which writes the legacy format.
                if (addWatermark || ext == "ppt")
                {
                    // The result is saved to a sibling and moved over outputFile only after the
                    // presentation is disposed, so the source is not written while it is still
                    // loaded.
                    string tempOutput = outputFile + ".wm.tmp";

                    using (Aspose.Slides.Presentation presentation = new Aspose.Slides.Presentation(outputFile))
                    {
                        if (addWatermark)
                            PresentationConverter.AddPresentationWatermark(presentation, watermarkText,logger);
                        // The extension test is case-sensitive, so only lowercase "ppt" selects
                        // the legacy format; ConvertSingle always passes lowercase.
                        presentation.Save(tempOutput, ext == "ppt" ? Aspose.Slides.Export.SaveFormat.Ppt : Aspose.Slides.Export.SaveFormat.Pptx);
                    }

                    File.Move(tempOutput, outputFile, true);
                }

                // Logs with the PPTX label for both PPT and PPTX targets.
                logger.WriteLog("XPS -> PPTX completed: " + outputFile, 1581, "ConvertXpsTopptx");
            }
            catch (Exception ex)
            {
                logger.WriteLog($"XPS -> PPTX failed: {ex}", 1585, "ConvertXpsTopptx");
                throw;
            }
            finally
            {
                CleanupMemory();
            }
        }

        #endregion

        #region PNG Methods

        /// <summary>
        /// Reports managed heap size only, in whole megabytes by integer division, without forcing
        /// a collection first.
        /// </summary>
        private static void LogMemory(string message,LogGenerator logger)
        {
            long memory = GC.GetTotalMemory(false) / (1024 * 1024);
            logger.WriteLog($"{message} Memory: {memory} MB",1599, "LogMemory");
        }
        /// <summary>
        /// Renders each page at 100 DPI to its own image file in a new per-document folder. For
        /// report.xps written into out, pages become out\report\report_1.png,
        /// out\report\report_2.png and so on, or go to out\report(1)\ if out\report already exists.
        /// Demo and Trail images are watermarked one by one after rendering.
        /// </summary>
        private static void ConvertXpsToImage(string xpsPath,string outputFolder,string fileName,LogGenerator logger,string ext,LicenseApi.ToolVersion toolVerson)
        {
            if (!File.Exists(xpsPath))
                throw new FileNotFoundException($"XPS file not found: {xpsPath}");

            try
            {
                // Replaces the fileName argument with a form of the XPS name that has invalid
                // characters swapped out.
                fileName = GetSafeFileNameFromXps(xpsPath);

                // Replaces the outputFolder argument with a fresh subfolder, which
                // GetDocumentOutputFolder also creates.
                outputFolder = GetDocumentOutputFolder(outputFolder, fileName);

                Directory.CreateDirectory(outputFolder);

                LoadOptions loadOptions = new XpsLoadOptions();

                using (Document pdfDoc = new Document(xpsPath, loadOptions))
                {
                    Resolution resolution = new Resolution(100);

                    // Aspose.Pdf page indices are 1-based, so the loop runs from 1 to Count, and
                    // the page number doubles as the file suffix.
                    for (int page = 1; page <= pdfDoc.Pages.Count; page++)
                    {
                        // FileMode.Create below overwrites a same-named image, but the folder is
                        // new for each run.
                        string filePath = Path.Combine(outputFolder, $"{fileName}_{page}.{ext}");
                        string pageFolder = Path.GetDirectoryName(filePath);
                        if (!string.IsNullOrEmpty(pageFolder))
                            Directory.CreateDirectory(pageFolder);
                        using (FileStream imageStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                        {
                            RenderXpsPageToImage(pdfDoc.Pages[page], imageStream, ext, resolution);
                            imageStream.Flush();
                        }

                        // Checked per page, so a failure stops the run with the earlier pages'
                        // images already on disk.
                        if (!File.Exists(filePath) || new FileInfo(filePath).Length == 0)
                        {
                            throw new Exception($"Generated {ext.ToUpperInvariant()} is empty or was not created: {filePath}");
                        }

                        // Add watermark / logo
                        if (toolVerson == ToolVersion.Demo || toolVerson == ToolVersion.Trail)
                        {
                            PDFConverter.AddImageWatermark(filePath, toolVerson, ApplicationConfig.GetObject.GetToolObject().GetToolName());
                        }
                    }

                    pdfDoc.FreeMemory();
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"XPS -> {ext} failed: {ex}", 1672, "ConvertXpsToImage");
                throw;
            }
            finally
            {
                CleanupMemory();
            }
        }

        /// <summary>
        /// Matches the format case-insensitively. JPG and JPEG share the JPEG device, TIF and TIFF
        /// the TIFF device, and the page is drawn at the resolution given.
        /// </summary>
        private static void RenderXpsPageToImage(Page page, Stream output, string format, Resolution resolution)
        {
            switch (format.ToUpperInvariant())
            {
                case "PNG":
                    new PngDevice(resolution).Process(page, output);
                    break;

                case "JPG":
                case "JPEG":
                    new JpegDevice(resolution).Process(page, output);
                    break;

                case "BMP":
                    new BmpDevice(resolution).Process(page, output);
                    break;

                case "GIF":
                    new GifDevice(resolution).Process(page, output);
                    break;

                case "TIF":
                case "TIFF":
                    new TiffDevice(resolution).Process(page, output);
                    break;

                // Any other name is rendered as JPEG while still being written under the requested
                // extension.
                default:
                    new JpegDevice(resolution).Process(page, output);
                    break;
            }
        }

        /// <summary>
        /// Replaces both slash characters and every character returned by
        /// Path.GetInvalidFileNameChars with '_', then trims spaces and trailing dots. On Windows,
        /// "plan:v2. " becomes "plan_v2. ", then "plan_v2.", then "plan_v2".
        /// </summary>
        private static string GetSafeFileNameFromXps(string xpsPath)
        {
            string raw = Path.GetFileNameWithoutExtension(xpsPath);

            raw = raw.Replace("\\", "_").Replace("/", "_");

            // The invalid set depends on the platform; on Windows it includes characters such as
            // ':', '?' and '*'.
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                raw = raw.Replace(c, '_');
            }

            // Trailing dots are removed after trimming, so a name that ends in ". " loses both the
            // space and the dot.
            return raw.Trim().TrimEnd('.');
        }
        #endregion

        #region To Epub
        /// <summary>
        /// Loads the XPS as an Aspose.Pdf document, applies the watermark to the loaded document in
        /// Demo or Trail mode, and saves it with Aspose.Pdf's EPUB format. A missing or empty
        /// result throws, and the error is logged and rethrown.
        /// </summary>
        public static void ConvertXpsToEpub(string xpsPath, string outputFolder, string fileName, LogGenerator logger, LicenseApi.ToolVersion toolVersion, string watermarkText, CancellationToken ct = default)
        {
            if (!File.Exists(xpsPath))
                throw new FileNotFoundException($"XPS file not found : {xpsPath}");

            Directory.CreateDirectory(outputFolder);

            string outputFile = GetUniqueOutputPath(outputFolder, fileName, "epub");
            bool addWatermark = toolVersion == ToolVersion.Demo || toolVersion == ToolVersion.Trail;

            try
            {
                LoadOptions loadOptions = new XpsLoadOptions();

                using (Document pdfDoc = new Document(xpsPath, loadOptions))
                {
                    ct.ThrowIfCancellationRequested();

                    // The watermark is applied before saving, so it becomes part of the content
                    // that is exported.
                    if (addWatermark)
                        PDFConverter.AddPdfWatermark(pdfDoc, toolVersion, watermarkText, logger);

                    ct.ThrowIfCancellationRequested();

                    // Cancellation is checked on both sides of the save, but the save itself runs
                    // to completion once started.
                    pdfDoc.Save(outputFile, Aspose.Pdf.SaveFormat.Epub);
                    pdfDoc.FreeMemory();

                    ct.ThrowIfCancellationRequested();
                }

                if (!File.Exists(outputFile) || new FileInfo(outputFile).Length == 0)
                    throw new Exception("Generated EPUB is empty or missing.");
            }
            catch (Exception ex)
            {
                logger.WriteLog($"XPS -> EPUB failed: {ex}", 1781, "ConvertXpsToEpub");
                throw;
            }
            finally
            {
                CleanupMemory();
            }
        }
        #endregion


        #region To HTML
        /// <summary>
        /// Loads the XPS as an Aspose.Pdf document, watermarks it in Demo or Trail mode, and saves
        /// it as HTML. A missing or empty result throws InvalidOperationException, and any failure
        /// deletes the output before rethrowing.
        /// </summary>
        public static void ConvertXpsToHtml(string xpsPath, string outputFolder, string fileName, LogGenerator logger, LicenseApi.ToolVersion toolVersion, string watermarkText, CancellationToken ct = default)
        {
            if (!File.Exists(xpsPath))
                throw new FileNotFoundException("XPS file not found.", xpsPath);

            Directory.CreateDirectory(outputFolder);

            string outputFile = GetUniqueOutputPath(outputFolder, fileName, "html");
            bool addWatermark = toolVersion == ToolVersion.Demo || toolVersion == ToolVersion.Trail;

            try
            {
                LoadOptions loadOptions = new XpsLoadOptions();

                ct.ThrowIfCancellationRequested();
                using (Document pdfDoc = new Document(xpsPath, loadOptions))
                {
                    if (addWatermark)
                        PDFConverter.AddPdfWatermark(pdfDoc, toolVersion, watermarkText, logger);

                    ct.ThrowIfCancellationRequested();

                    // Embeds images, fonts and styles and does not split by page, so the result is
                    // one self-contained HTML file with no companion folder.
                    Aspose.Pdf.HtmlSaveOptions options = new Aspose.Pdf.HtmlSaveOptions
                    {
                        PartsEmbeddingMode = Aspose.Pdf.HtmlSaveOptions.PartsEmbeddingModes.EmbedAllIntoHtml,
                        SplitIntoPages = false
                    };

                    ct.ThrowIfCancellationRequested();
                    pdfDoc.Save(outputFile, options);

                    ct.ThrowIfCancellationRequested();
                    pdfDoc.FreeMemory();
                }

                if (!File.Exists(outputFile) || new FileInfo(outputFile).Length == 0)
                    throw new InvalidOperationException("Generated HTML is empty or missing.");

                logger.WriteLog("XPS -> HTML completed: " + outputFile, 1842, "ConvertXpsToHtml");
            }
            catch (Exception ex)
            {
                logger.WriteLog($"XPS -> HTML failed. File: {xpsPath}. Exception: {ex}", 1846, "ConvertXpsToHtml");
                // Deletes a partial HTML file before rethrowing; delete errors are ignored.
                try { if (File.Exists(outputFile)) File.Delete(outputFile); } catch { }
                throw;
            }
            finally
            {
                CleanupMemory();
            }

        }
        #endregion

        /// <summary>
        /// Returns folder\name.ext if that path is free, otherwise the first free "name (n).ext"
        /// counting from 1: with report.pdf and report (1).pdf present, it returns report (2).pdf.
        /// It only checks existence and creates nothing, so the name is taken only once the caller
        /// writes the file.
        /// </summary>
        public static string GetUniqueOutputPath(string outputFolder, string fileName, string extension)
        {
            string outputFile = Path.Combine(outputFolder, fileName + "." + extension);

            if (!File.Exists(outputFile))
                return outputFile;

            // Counts up without limit until a free name is found.
            int counter = 1;
            while (true)
            {
                string newFileName = $"{fileName} ({counter}).{extension}";
                string newOutputFile = Path.Combine(outputFolder, newFileName);

                if (!File.Exists(newOutputFile))
                    return newOutputFile;

                counter++;
            }
        }

        /// <summary>
        /// Direct Aspose.Pdf export to an XLSX file at a unique path, with the same worksheet
        /// options as the in-memory spreadsheet route. ext only names the file, since the save
        /// format is always XLSX, and both callers pass "xlsx". On failure, the output is deleted
        /// and the exception rethrown.
        /// </summary>
        private static void ConvertXpsToExcel(
      string xpsPath,
      string outputFolder,
      string fileName,
      LogGenerator logger,
      LicenseApi.ToolVersion toolVersion, string ext,
      CancellationToken cancellationToken = default)
        {
            if (!File.Exists(xpsPath))
                throw new FileNotFoundException($"XPS file not found: {xpsPath}");

            Directory.CreateDirectory(outputFolder);

            string outputFile = GetUniqueOutputPath(outputFolder, fileName, ext);

            try
            {
                LoadOptions loadOptions = new XpsLoadOptions();

                cancellationToken.ThrowIfCancellationRequested();

                using (Document pdfDoc = new Document(xpsPath, loadOptions))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    ExcelSaveOptions excelOptions = new ExcelSaveOptions
                    {
                        Format = ExcelSaveOptions.ExcelFormat.XLSX,
                        MinimizeTheNumberOfWorksheets = false,
                        InsertBlankColumnAtFirst = false,
                        UniformWorksheets = false
                    };

                    cancellationToken.ThrowIfCancellationRequested();

                    // Written straight to disk, with no in-memory intermediate.
                    pdfDoc.Save(outputFile, excelOptions);

                    cancellationToken.ThrowIfCancellationRequested();

                    pdfDoc.FreeMemory();
                }

                if (!File.Exists(outputFile) || new FileInfo(outputFile).Length == 0)
                    throw new Exception("Generated XLSX is empty or missing.");
            }
            catch (Exception ex)
            {
                logger.WriteLog($"XPS -> XLSX failed: {ex}", 1939, "ConvertXpsToExcel");

                if (File.Exists(outputFile))
                {
                    try { File.Delete(outputFile); } catch { }
                }

                throw;
            }
            finally
            {
                CleanupMemory();
            }
        }

        /// <summary>
        /// Returns outputFolder\fileName if that folder does not exist yet, otherwise fileName(1),
        /// fileName(2) and so on, with no space before the number, unlike GetUniqueOutputPath. The
        /// chosen folder is created before returning, so each image run writes into a folder of its
        /// own.
        /// </summary>
        internal static string GetDocumentOutputFolder(string outputFolder, string fileName)
        {
            string folder = Path.Combine(outputFolder, fileName);
            int counter = 0;

            // The counter starts at 0 and is raised before use, so the first alternative name is
            // fileName(1).
            while (Directory.Exists(folder))
            {
                counter++;
                folder = Path.Combine(outputFolder, $"{fileName}({counter})");
            }

            Directory.CreateDirectory(folder);
            return folder;
        }

    }
}
