/*
 * Checks the service classes directly: the demo usage counters, content-based XPS and OpenXPS
 * detection, the conversion matrix and format provider, and the audit report. The counter test
 * reads values that persist between runs. The matrix test changes a process-wide environment
 * variable and restores it, so both rely on state outside the test.
 */
using Document_Viewer.Services;
using DocumentOprations.Services;

namespace Document_Viewer.Tests
{
    public class ServicesTests
    {
        [Fact]
        public void DemoLimit_counts_grow_by_one_and_are_kept_in_a_file()
        {
            // The counts persist between runs, so the test checks growth by one from whatever they
            // were rather than fixed values.
            int conversions = DemoLimit.ReturnCount();
            int previews = DemoLimit.ReturnPreviewCount();

            DemoLimit.IncrementCount();
            DemoLimit.IncrementPreviewCount();

            Assert.Equal(conversions + 1, DemoLimit.ReturnCount());
            Assert.Equal(previews + 1, DemoLimit.ReturnPreviewCount());
            // The counter file is looked for in a folder named after the tool under local
            // application data. Any file there whose text contains the new count passes.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ApplicationConfig.GetObject.GetToolObject().GetToolName());
            Assert.Contains(Directory.GetFiles(folder), f => File.ReadAllText(f).Contains((conversions + 1).ToString()));
        }

        [Fact]
        public void MimeDetection_tells_xps_from_openxps_by_content()
        {
            string folder = TestDocuments.NewFolder();
            string text = Path.Combine(folder, "notes.xps");
            File.WriteAllText(text, "plain text");

            // The extensions disagree with the contents: a.oxps holds XPS and b.xps holds OpenXPS,
            // so the answer must come from the content, not the file name.
            Assert.Equal(".xps", MimeDetectionService.DetectFileExtension(TestDocuments.Xps(folder, "a.oxps")));
            Assert.Equal(".oxps", MimeDetectionService.DetectFileExtension(TestDocuments.Xps(folder, "b.xps", openXps: true)));
            // Plain text and a Word package are neither kind and give an empty string.
            Assert.Equal("", MimeDetectionService.DetectFileExtension(text));
            Assert.Equal("", MimeDetectionService.DetectFileExtension(TestDocuments.Docx(folder, "c.docx")));
        }

        [Fact]
        public void ConversionMatrix_and_FileFormatProvider_accept_and_refuse_the_right_pairs()
        {
            // Format names match without regard to case, as "xlsx" shows. Converting a source to
            // its own format, or any unknown source or target, is refused.
            Assert.True(ConversionMatrix.IsSupported("xps", "PDF"));
            Assert.True(ConversionMatrix.IsSupported("oxps", "PDF (OCR)"));
            Assert.True(ConversionMatrix.IsSupported("xps", "xlsx"));
            Assert.False(ConversionMatrix.IsSupported("xps", "XPS"));
            Assert.False(ConversionMatrix.IsSupported("xps", "JSON"));
            Assert.False(ConversionMatrix.IsSupported("docx", "PDF"));

            // FileFormatProvider allows OXPS to XPS but not XPS to itself, and it refuses a PDF
            // source.
            Assert.True(FileFormatProvider.CanConvert("oxps", "XPS"));
            Assert.False(FileFormatProvider.CanConvert("xps", "XPS"));
            Assert.False(FileFormatProvider.CanConvert("pdf", "DOCX"));

            // Tool 58 extracts: its own formats only.
            string? tool = Environment.GetEnvironmentVariable(ApplicationConfig.GetObject.ToolIndexVariable);
            try
            {
                Environment.SetEnvironmentVariable(ApplicationConfig.GetObject.ToolIndexVariable, "58");
                Assert.True(ConversionMatrix.IsSupported("xps", "TXT"));
                Assert.True(ConversionMatrix.IsSupported("oxps", "TIF"));
                Assert.False(ConversionMatrix.IsSupported("xps", "PDF"));
            }
            finally
            {
                // Restoring the saved value in finally runs even when an assertion fails. A saved
                // null removes the variable again.
                Environment.SetEnvironmentVariable(ApplicationConfig.GetObject.ToolIndexVariable, tool);
            }
        }

        [Fact]
        public async Task ConversionAuditService_report_holds_every_entry()
        {
            string folder = TestDocuments.NewFolder();
            var audit = new ConversionAuditService();
            // Two entries are added at once from thread-pool tasks, so the report must hold both
            // however their writes interleave.
            await Task.WhenAll(
                Task.Run(() => audit.AddEntry("one.xps", "/in/one.xps", folder, "PDF", true, "Conversion completed successfully.")),
                Task.Run(() => audit.AddEntry("two.oxps", "/in/two.oxps", folder, "XLSX", false, "Available only in the Professional Edition.")));

            string report = await audit.WriteReportAsync(folder);

            // The report file is written directly inside the folder given to WriteReportAsync.
            Assert.Equal(folder, Path.GetDirectoryName(report));
            string text = File.ReadAllText(report);
            foreach (var expected in new[] { "one.xps", "/in/two.oxps", "PDF", "XLSX", "Conversion completed successfully.", "Available only in the Professional Edition." })
                Assert.Contains(expected, text);
        }
    }
}
