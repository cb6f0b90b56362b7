// Stand-in for the maker's configuration library, which cannot be had here. It gives this
// program's identity: its name, its tool index (31, or the number in DOCUMENT_VIEWER_TOOL_INDEX,
// which picks another tool's formats), a placeholder buy link and its one licence module.
namespace ApplicationConfig
{
    /// <summary>A licence module of the tool.</summary>
    public class Module
    {
        public int ModuleId { get; set; }

        public string ModuleName { get; set; } = "";
    }

    /// <summary>The identity of one tool.</summary>
    public interface ITool
    {
        string GetToolName();

        int GetToolIndex();

        string GetBuyLink();

        List<Module> GetModuleList();
    }

    /// <summary>Hands out the tool this program is.</summary>
    public static class GetObject
    {
        public const string ToolIndexVariable = "DOCUMENT_VIEWER_TOOL_INDEX";

        public static ITool GetToolObject() => new DocumentViewerTool();

        private sealed class DocumentViewerTool : ITool
        {
            public string GetToolName() => "Document Viewer";

            public int GetToolIndex() =>
                int.TryParse(Environment.GetEnvironmentVariable(ToolIndexVariable), out int index) ? index : 31;

            public string GetBuyLink() => "https://example.com/document-viewer/buy";

            public List<Module> GetModuleList() => new() { new Module { ModuleId = 1, ModuleName = "Document Viewer" } };
        }
    }
}
