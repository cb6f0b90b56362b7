/*
 * Tests two view models without opening any window: the home page's file filter and file-item
 * loading, and the upgrade popup's commands.
 */
using Document_Viewer.ViewModels;
using DocumentOprations.ViewModels;
using LicenseApi;

namespace Document_Viewer.Tests
{
    public class ViewModelTests
    {
        [Fact]
        public async Task HomePageViewModel_builds_the_filter_and_a_file_item()
        {
            string filter = HomePageViewModel.BuildFilter();
            Assert.Contains("*.xps", filter);
            Assert.Contains("*.oxps", filter);
            // A dialog filter alternates description and pattern, so splitting on | must give an
            // even number of parts.
            Assert.Equal(0, filter.Split('|').Length % 2);

            string folder = TestDocuments.NewFolder();
            string path = TestDocuments.Xps(folder, "Report.OXPS", openXps: true);
            // The upper-case name checks that the item keeps the file name as given and that the
            // extension matches without regard to case. A missing file yields null.
            var item = await HomePageViewModel.ProcessSingleFileAsync(path);

            Assert.NotNull(item);
            Assert.Equal(Path.GetFullPath(path), item!.FilePath);
            Assert.Equal("Report.OXPS", item.FileName);
            Assert.Equal(".oxps", item.Extension, ignoreCase: true);
            Assert.Null(await HomePageViewModel.ProcessSingleFileAsync(Path.Combine(folder, "missing.xps")));
        }

        [Fact]
        public void UpgradePopup_hands_the_answer_to_CloseAction()
        {
            var popup = new UpgradePopupViewModel(ToolVersion.Free);
            var answers = new List<bool>();
            popup.CloseAction = answers.Add;

            // FreeTrialCommand hands true and PurchaseCommand hands false to CloseAction, recorded
            // in the order they run.
            popup.FreeTrialCommand.Execute(null);
            popup.PurchaseCommand.Execute(null);

            Assert.Equal(new[] { true, false }, answers);
        }
    }
}
