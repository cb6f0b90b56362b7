// Stand-in for the maker's licence library, which cannot be had here. It stands for a licence
// server that always refuses: there is no licence, so every status is the free edition and every
// item is refused. No key, setting, date or file changes that.
namespace LicenseApi
{
    /// <summary>The editions and status names the program compares against.</summary>
    public enum ToolVersion
    {
        Free,
        Basic,
        Limited,
        Professional,
        Demo,
        Trail,
        DemoViewer,
        DemoApplication,
        FreeToolVersion,
        demo,
        limited
    }

    /// <summary>The answer for one item registered against a module.</summary>
    public enum ItemStatus
    {
        LicenseValid,
        LicenseInvalid
    }

    /// <summary>Raised when the licence state changes; this stand-in never changes it.</summary>
    public static class LicenseStateNotifier
    {
#pragma warning disable CS0067 // the stand-in server never changes the licence
        public static event Action? LicenseChanged;
#pragma warning restore CS0067
    }

    /// <summary>Asks the licence server about this tool; the stand-in server refuses every request.</summary>
    public class LicenseController
    {
        public LicenseController(int toolIndex, string toolName) => ToolName = toolName;

        public string ToolName { get; }

        /// <summary>No licence is found, so the tool runs as the free edition.</summary>
        public ToolVersion GetLicenceStatus(int days) => ToolVersion.Free;

        /// <summary>Every item is refused, with the reason in <paramref name="message"/>.</summary>
        public ItemStatus GetItemStatusOnAddItem(int moduleId, string moduleName, string itemPath, ref string message)
        {
            message = $"No licence was found for {ToolName} ({moduleName}).";
            return ItemStatus.LicenseInvalid;
        }
    }
}
