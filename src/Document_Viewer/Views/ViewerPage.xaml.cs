/*
 * Shows a list of document files and previews the selected XPS or OXPS file in an embedded
 * WebBrowser, as pages of rendered PNG images inside a generated HTML shell. Choosing a file first
 * releases the old preview: it cancels that preview's token, closes the XPS package, and deletes
 * its temp folder in the background. It then writes the first two page images and shell.html into
 * a new temp folder and navigates to them. The shell's script calls window.external as the user
 * nears the bottom, and LoadNextLazyXpsPageBatchAsync or LoadNextLazyOxpsPageBatchAsync answer
 * with more pages. The page cursor, page total and temp folder are shared by both formats, guarded
 * by _xpsPageLock, and reset on every release. The license tier decides whether a preview may
 * start.
 */
using DocumentOprations.Models;
using DocumentOprations.ViewModels;
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;

namespace Document_Viewer.Views
{
    public partial class ViewerPage : UserControl
    {
        /// <summary>
        /// License tier, read once in the constructor. FilesListView_SelectionChanged uses it to
        /// refuse previews on Free, to cap them on Limited, and to decide when the preview counter
        /// goes up.
        /// </summary>
        private LicenseApi.ToolVersion m_ToolVersion;
        private LicenseApi.LicenseController m_licenseController = null;
        private ApplicationConfig.ITool m_ToolConfiguration = ApplicationConfig.GetObject.GetToolObject();
        private readonly LogGenerator _logger;
        public ObservableCollection<FileItem> Files { get; set; }
        /// <summary>
        /// Resolution passed to the Aspose PNG options for OXPS pages. XPS pages are drawn at a
        /// fixed 96 DPI instead, so the two formats come out at different pixel sizes.
        /// </summary>
        private const int PdfPreviewDpi = 110;
        /// <summary>
        /// Folder for one preview, holding shell.html and its page PNGs. Each loader creates a new
        /// uniquely named folder. ReleasePreviewResources sets this to null, and batch renderers
        /// return an empty string while it is null.
        /// </summary>
        private string? _previewTempFolder;
        /// <summary>
        /// Reset to zero together with the XPS cursor and total whenever the preview is released.
        /// </summary>
        private int _lazyPageCursor;
        private int _lazyTotalPages;
        private string _lazyDocKind = "";
        /// <summary>
        /// Zoom factor read by InjectZoomIntoHtml, which turns 1.0 into 100% and 1.25 into 125%.
        /// </summary>
        private double _previewScale = 1.0;
        private readonly SemaphoreSlim _lazyPageLock = new(1, 1);
        private readonly HashSet<int> _renderedSheets = new();
        private string _lazyTempDir;
        private volatile bool _isLoadingNextBatch;
        private Aspose.Cells.Workbook? _activeWorkbook;
        /// <summary>
        /// The one loader window on screen, or null. ShowLoader will not open a second one while
        /// this is set, and the window's Closed handler clears it.
        /// </summary>
        private LoadingWindow _loadingWindow;
        /// <summary>
        /// Package opened from the XPS file, together with the URI it is registered under in
        /// PackageStore. CloseXpsPackage removes the registration and then closes the package.
        /// </summary>
        private Package? _xpsPackage;
        private Uri? _xpsPackageUri;
        private volatile bool _isClosing;
        private bool _skipWarning = false;
        /// <summary>
        /// XPS document and its fixed document sequence. Their paginator is read only inside
        /// dispatcher calls, both when the count is taken and when each page is rendered.
        /// </summary>
        private XpsDocument? _activeXpsDoc;
        private FixedDocumentSequence? _xpsSequence;
        /// <summary>
        /// Number of pages already rendered, used by both formats. For XPS it is also the
        /// zero-based index of the next page, and for OXPS the next page is this value plus one. It
        /// only changes while _xpsPageLock is held.
        /// </summary>
        private int _xpsPageCursor;
        private readonly List<string> _tempFiles = new();
        /// <summary>
        /// Page count of the current document. It is zero after a release, which makes the next
        /// batch request come back empty.
        /// </summary>
        private int _xpsTotalPages;
        /// <summary>
        /// Single-permit lock, so only one batch renders at a time. A scroll request that arrives
        /// while a batch is rendering waits for it instead of reading the same cursor.
        /// </summary>
        private readonly SemaphoreSlim _xpsPageLock = new(1, 1);
        private Aspose.Pdf.Document? _oxpsPdfDocument;
        private string? _oxpsPreviewPdfPath;
        /// <summary>
        /// OXPS file that LoadNextLazyOxpsPageBatchAsync reopens for every batch. ReleaseForBack
        /// and ClearPreviewIfFileRemoved set it to null.
        /// </summary>
        private string? _currentOxpsPath;
        /// <summary>
        /// Full path of the file currently previewed. ClearPreviewIfFileRemoved compares a removed
        /// item's full path against it, ignoring case.
        /// </summary>
        private string? _currentPreviewPath;
        /// <summary>
        /// Token source for the current preview, replaced on every selection.
        /// ReleasePreviewResources cancels it and sets it to null, so batch requests that come
        /// after a release run with CancellationToken.None.
        /// </summary>
        private CancellationTokenSource? _previewCts = new();
        /// <summary>
        /// Waiter for the current navigation. PreviewBrowser_LoadCompleted completes it and
        /// NavigatePreviewAndWaitAsync awaits it. It is set and cleared together with
        /// _pendingPreviewUri.
        /// </summary>
        private TaskCompletionSource<bool>? _navTcs;
        private Uri? _pendingPreviewUri;
        /// <summary>
        /// Takes the file list it is given, or else the session's saved list, or else a new empty
        /// one, and stores the result back in AppSessionState. A later page created with null
        /// therefore sees the same collection. Any exception during setup is logged, leaving the
        /// page only partly wired.
        /// </summary>
        public ViewerPage(ObservableCollection<FileItem>? files)
        {
            try
            {
                _logger = new LogGenerator("mainwindow");
                InitializeComponent();
                m_licenseController = new LicenseApi.LicenseController(ApplicationConfig.GetObject.GetToolObject().GetToolIndex(), ApplicationConfig.GetObject.GetToolObject().GetToolName());
                Files = files ?? Document_Viewer.Models.AppSessionState.SelectedFiles
                 ?? new ObservableCollection<FileItem>();
                Document_Viewer.Models.AppSessionState.SelectedFiles = Files;
                m_ToolVersion = LicenseHelper.GetCurrentToolVersion(15);
                // The view model gets its own copy of Files, so its adds and removes do not change
                // Files itself. Removals reach the preview only through the CollectionChanged
                // handler below.
                var vm = new MainViewModel(
              new ObservableCollection<FileItem>(Files), m_ToolVersion);
                // When the view model asks to release the preview, ReleaseForBack blanks the
                // browser and frees the preview's package and temp folder.
                vm.ReleasePreviewRequested += ReleaseForBack;
                // Remove All clears this copy before the page's Files, so a reset checks each file in Files.
                vm.File.CollectionChanged += (s, e) => { if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add) foreach (FileItem item in e.OldItems ?? Files) ClearPreviewIfFileRemoved(item); };
                DataContext = vm;
                PreviewBrowser.LoadCompleted += PreviewBrowser_LoadCompleted;
                // Makes the bridge object the page scripts' window.external, so the shell's
                // RequestNext calls reach this page.
                PreviewBrowser.ObjectForScripting = new PreviewScriptBridge(this);
                // If the browser's underlying ActiveX object is still null at this point, the call
                // returns without effect. PreviewBrowser_LoadCompleted applies the setting again
                // after every load.
                SuppressScriptErrors(PreviewBrowser);
                Loaded += MainWindow_Loaded;
            }
            catch
            {
                _logger.WriteLog("[ERROR]:ViewerPage Initialization Failed");
            }
        }
        /// <summary>
        /// The LoadCompleted handler is removed before navigating to about:blank. Otherwise that
        /// blank load would hide the loader and complete a pending navigation waiter. Any error is
        /// only logged.
        /// </summary>
        private void ReleaseForBack()
        {
            try
            {
                PreviewBrowser.LoadCompleted -= PreviewBrowser_LoadCompleted;
                PreviewBrowser.Navigate("about:blank");
                ReleasePreviewResources();

                _currentOxpsPath = null;
                _currentPreviewPath = null;

                // Collects, waits for finalizers, then collects again. Objects that become
                // unreachable only after their finalizers run are freed in the second pass.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception ex)
            {
                _logger.WriteLog($"ReleaseForBack Error: {ex}");
            }
        }
        /// <summary>
        /// Each close step has its own try, so a failure in one does not skip the rest, and the
        /// fields are cleared either way. The order is: close the document, remove the PackageStore
        /// entry, then close the package.
        /// </summary>
        private void CloseXpsPackage()
        {
            try { _activeXpsDoc?.Close(); } catch { }
            _activeXpsDoc = null;
            _xpsSequence = null;

            try
            {
                // Removes the entry added in LoadXpsPreviewLazyAsync, so the store no longer holds
                // on to the package that is about to be closed.
                if (_xpsPackageUri != null)
                    PackageStore.RemovePackage(_xpsPackageUri);
            }
            catch { }
            try { _xpsPackage?.Close(); } catch { }
            _xpsPackage = null;
            _xpsPackageUri = null;
        }
        /// <summary>
        /// Opens at most one loader, owned by whichever window is active. If no window is active,
        /// for example when the app is in the background, no loader appears and the call returns
        /// quietly.
        /// </summary>
        private void ShowLoader(string message)
        {
            try
            {
                if (_loadingWindow != null)
                    return;
                var owner = Application.Current.Windows
                    .OfType<Window>()
                    .FirstOrDefault(w => w.IsActive);
                if (owner == null)
                    return;
                _loadingWindow = new LoadingWindow(message)
                {
                    Owner = owner
                };
                // Clears the field when the window closes by any route, so a later ShowLoader can
                // open a new loader.
                _loadingWindow.Closed += (s, e) =>
                {
                    _loadingWindow = null;
                };
                _loadingWindow.Show();
            }
            catch (Exception ex)
            {
                _logger.WriteLog($"ShowLoader Error: {ex}");
            }
        }
        /// <summary>
        /// Closing the window also runs the Closed handler, which clears the field. It is set to
        /// null here as well. Calling this with no loader open does nothing.
        /// </summary>
        private void HideLoader()
        {
            try
            {
                if (_loadingWindow != null)
                {
                    _loadingWindow.Close();
                    _loadingWindow = null;
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog($"HideLoader Error: {ex}");
            }
        }
        /// <summary>
        /// Waits 50 ms and then selects the first file, if the list has one. An empty list leaves
        /// nothing selected and the placeholder stays.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await Task.Delay(50);
                if (Files.Count > 0)
                {
                    FilesListView.SelectedItem = Files[0];
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog($"MainWindow_Loaded Exception: {ex}");
            }
        }
        /// <summary>
        /// The message is HTML-encoded, so characters such as &lt; or &amp; in an error text show
        /// as text instead of markup.
        /// </summary>
        private static string CreateErrorHtml(string message)
        {
            return $@"
<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'/>
<style>
body{{
    font-family:Segoe UI;
    display:flex;
    justify-content:center;
    align-items:center;
    height:100vh;
    background:#f7f7f7;
    margin:0;
}}
.box{{
    background:white;
    padding:30px;
    border-radius:10px;
    box-shadow:0 2px 10px rgba(0,0,0,.15);
    max-width:500px;
    text-align:center;
}}
h2{{color:#c62828;}}
p{{color:#555;}}
</style>
</head>
<body>
<div class='box'>
<h2>Preview Not Available</h2>
<p>{WebUtility.HtmlEncode(message)}</p>
</div>
</body>
</html>";
        }
        private async Task<string> ConvertPlainTextToHtmlAsync(string filePath, CancellationToken token = default)
        {
            try
            {
                StringBuilder contentBuilder = new StringBuilder();
                using (StreamReader sr = new StreamReader(filePath, true))
                {
                    int lineNo = 1;
                    while (!sr.EndOfStream)
                    {
                        token.ThrowIfCancellationRequested();
                        string? line = await sr.ReadLineAsync();
                        contentBuilder.Append($@"
                            <div class='line'>
                                <span class='line-no'>{lineNo}</span>
                                <span class='line-text'>{WebUtility.HtmlEncode(line ?? string.Empty)}</span>
                            </div>");
                        lineNo++;
                    }
                }
                // This is an interpolated string, so the CSS braces are doubled in order to come
                // out as single braces.
                return $@"
<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'/>
<title>Text Preview</title>

<style>
* {{ margin:0; padding:0; box-sizing:border-box; }}

html, body {{
    width:100%;
    height:100%;
    background:#ffffff;
    font-family:'Segoe UI',sans-serif;
}}

.topbar {{
    position:sticky;
    top:0;
    z-index:100;
    height:42px;
    display:flex;
    align-items:center;
    padding:0 16px;
    background:#f8fafc;
    border-bottom:1px solid #e5e7eb;
    font-size:12px;
    color:#64748b;
}}

.topbar span {{
    color:#0f172a;
    font-weight:600;
}}

.editor {{
    width:100%;
}}

.line {{
    display:flex;
    min-height:24px;
    font-family:Consolas,'Courier New',monospace;
    font-size:13px;
    line-height:24px;
}}

.line:hover {{
    background:#f8fafc;
}}

.line-no {{
    width:70px;
    flex-shrink:0;
    text-align:right;
    padding-right:12px;
    background:#fafafa;
    color:#94a3b8;
    user-select:none;
    border-right:1px solid #e5e7eb;
}}

.line-text {{
    flex:1;
    padding-left:12px;
    padding-right:20px;
    color:#1e293b;
    white-space:pre-wrap;
    overflow-wrap:anywhere;
    word-break:break-word;
}}

</style>

</head>

<body>

<div class='editor'>
{contentBuilder}
</div>

</body>

</html>";
            }
            catch (OperationCanceledException)
            {
    return "";
            }
            catch (Exception ex)
            {
        _logger.WriteLog($"ConvertPlainTextToHtmlAsync Error: {ex}");
        return "";
            }
        }
        /// <summary>
        /// Empty or whitespace HTML throws inside the try and is only logged. Nothing navigates and
        /// the placeholder keeps its current visibility.
        /// </summary>
        private void RenderHtmlInBrowser(string html)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(html))
                    throw new InvalidOperationException("Document produced no preview content.");

                PreviewBrowser.NavigateToString(html);

            PreviewPlaceholder.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                _logger.WriteLog($"RenderHtmlInBrowser Error: {ex}");

            }
        }
        /// <summary>
        /// Swaps the browser for a new WebBrowser at the same position in its parent Panel, then
        /// gives the new one the same LoadCompleted handler, scripting bridge and silent mode. It
        /// returns without change when the parent is not a Panel.
        /// </summary>
        private void RecreatePreviewBrowser()
        {
            try
            {
                var parent = PreviewBrowser.Parent as Panel;
                if (parent == null)
                    return;
                int index = parent.Children.IndexOf(PreviewBrowser);
                PreviewBrowser.LoadCompleted -= PreviewBrowser_LoadCompleted;
                parent.Children.Remove(PreviewBrowser);
                var newBrowser = new WebBrowser();
                parent.Children.Insert(index, newBrowser);
                PreviewBrowser = newBrowser;
                PreviewBrowser.LoadCompleted += PreviewBrowser_LoadCompleted;
                PreviewBrowser.ObjectForScripting = new PreviewScriptBridge(this);
                SuppressScriptErrors(PreviewBrowser);

            }
            catch (Exception ex)
            {
                _logger.WriteLog($"RecreatePreviewBrowser Error: {ex}");
            }
        }
        /// <summary>
        /// Uses reflection to read the WPF WebBrowser's private ActiveX field and set its Silent
        /// property to true. When the field is missing or still null, or the call throws, the
        /// browser keeps its default script-error behavior without any error being raised.
        /// </summary>
        private static void SuppressScriptErrors(WebBrowser browser)
        {
            try
            {
                var field = typeof(WebBrowser)
                    .GetField("_axIWebBrowser2",
                              System.Reflection.BindingFlags.Instance |
                              System.Reflection.BindingFlags.NonPublic);

                if (field == null)
                    return;

                object? activeX = field.GetValue(browser);
                if (activeX == null)
                    return;
                activeX.GetType().InvokeMember(
                    "Silent",
                    System.Reflection.BindingFlags.SetProperty,
                    null,
                    activeX,
                    new object[] { true });
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Builds a CSS zoom from _previewScale; the int cast truncates, so 1.333 gives
        /// "zoom:133%;". The style goes onto the body tag if there is one, otherwise into a style
        /// block after the head tag, otherwise the whole input is wrapped in a new document. Any
        /// exception returns the input unchanged.
        /// </summary>
        private string InjectZoomIntoHtml(string html)
        {
            try
            {
                int zoomPercent = (int)(_previewScale * 100);

                string zoomStyle =
                    $"zoom:{zoomPercent}%;" +
                    $"-ms-zoom:{zoomPercent}%;" +
                    "transform-origin:0 0;";

                string lower = html.ToLowerInvariant();

                // Prefer body element if exists
                if (lower.Contains("<body"))
                {
                    // The replace runs on every match of the pattern, not only the first, and adds
                    // the zoom style as a style attribute on each body tag.
                    return System.Text.RegularExpressions.Regex.Replace(
                        html,
                        @"(?i)<body([^>]*)>",
                        m => $"<body{m.Groups[1].Value} style=\"{zoomStyle}\">",
                        System.Text.RegularExpressions.RegexOptions.Singleline);
                }

                // If head exists, inject style into head
                if (lower.Contains("<head"))
                {
                    return System.Text.RegularExpressions.Regex.Replace(
                        html,
                        @"(?i)<head[^>]*>",
                        m =>
                        m.Value +
                        "<style>" +
                        "html,body{" +
                        "height:100%;" +
                        "margin:0;" +
                        "padding:0;" +
                        "}" +
                        "body{" +
                        zoomStyle +
                        "}" +
                        "</style>",
                        System.Text.RegularExpressions.RegexOptions.Singleline);
                }

                // Fallback
                return "<html>" +
                       "<head>" +
                       "<meta charset='utf-8'/>" +
                       "<style>" +
                       "html,body{" +
                       "height:100%;" +
                       "margin:0;" +
                       "padding:0;" +
                       "}" +
                       "body{" +
                       zoomStyle +
                       "}" +
                       "</style>" +
                       "</head>" +
                       "<body>" +
                       html +
                       "</body>" +
                       "</html>";
            }
            catch
            {
                return html;
            }
        }
        private void PreviewBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
        }
        /// <summary>
        /// Loads an XPS preview in this order: reset the cursor, create a new temp folder and
        /// record it in AppSessionState, open the document on the dispatcher, render the first
        /// batch, write shell.html, and navigate. A document with zero pages navigates nothing and
        /// returns normally. Every exception is logged and rethrown so the selection handler sees
        /// it.
        /// </summary>
        private async Task LoadXpsPreviewLazyAsync(string path, CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();

                _xpsPageCursor = 0;

                _previewTempFolder = Path.Combine(
                    Path.GetTempPath(),
                    "XpsPreview_" + Guid.NewGuid().ToString("N"));

                Directory.CreateDirectory(_previewTempFolder);

                Document_Viewer.Models.AppSessionState.PreviewPath = _previewTempFolder;

                // The package, document and paginator are created on the dispatcher thread.
                // RenderNextXpsPageBatchAsync later reads the same paginator through dispatcher
                // calls.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    token.ThrowIfCancellationRequested();

                    CloseXpsPackage();

                    try { _activeXpsDoc?.Close(); }
                    catch { }

                    // Opens the file read-only while letting other processes keep read and write
                    // access to it.
                    var package = Package.Open(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite);

                    // A new GUID for each load gives every package its own PackageStore key.
                    // XpsDocument is given the same string as its URI, so it refers to the package
                    // registered under that key.
                    string key = $"memorystream://{Guid.NewGuid():N}.xps";
                    var uri = new Uri(key);

                    PackageStore.AddPackage(uri, package);
                    _xpsPackage = package;
                    _xpsPackageUri = uri;

                    _activeXpsDoc = new XpsDocument(
                        package,
                        System.IO.Packaging.CompressionOption.NotCompressed,
                        key);

                    _xpsSequence = _activeXpsDoc.GetFixedDocumentSequence();
                    _xpsTotalPages = _xpsSequence.DocumentPaginator.PageCount; 
                });

                _logger.WriteLog($"[XPS] Total Pages = {_xpsTotalPages}");

                if (_xpsTotalPages > 0)
                {
                    // The first batch is two pages, while scroll-driven batches take five.
                    // RenderNextXpsPageBatchAsync moves the cursor, so the script's first request
                    // continues from page three.
                    var firstBatch = await RenderNextXpsPageBatchAsync(2, token);

                    var shell = BuildLazyXpsPageShell(firstBatch, _xpsTotalPages);

                    var shellFile = Path.Combine(_previewTempFolder, "shell.html");

                    await File.WriteAllTextAsync(
                        shellFile,
                        shell,
                        Encoding.UTF8,
                        token);

                    // Waits for LoadCompleted, for up to 60 seconds.
                    await NavigatePreviewAndWaitAsync(shellFile, token);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.WriteLog("[XPS] Cancelled");
                throw;
            }
            catch (Exception ex)
            {
                _logger.WriteLog("[XPS] ERROR : " + ex);
                throw;
            }
        }
        /// <summary>
        /// Checks that the file exists and begins with "PK", the ZIP signature an OXPS package
        /// carries. It then reads the page count with Aspose.Page on a worker thread, renders up to
        /// two pages, writes shell.html and navigates. Unlike the XPS path, it returns without
        /// waiting for the load to complete. On cancellation or any failure, CleanupOxpsPreview
        /// deletes the folder and resets the counters before the exception is rethrown.
        /// </summary>
        private async Task LoadOxpsPreviewLazyAsync(string path, CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();

                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("OXPS file not found.", path);
                }

                _currentOxpsPath = path;
                _xpsPageCursor = 0;
                _xpsTotalPages = 0;

                _oxpsPdfDocument?.Dispose();
                _oxpsPdfDocument = null;

                // Any folder left from an earlier preview is deleted synchronously here. If that
                // fails it is logged, and the new folder is still created.
                if (!string.IsNullOrWhiteSpace(_previewTempFolder) &&
                    Directory.Exists(_previewTempFolder))
                {
                    try
                    {
                        Directory.Delete(_previewTempFolder, true);
                    }
                    catch (Exception cleanupEx)
                    {
                        _logger.WriteLog("[OXPS] Previous temp cleanup failed: " + cleanupEx);
                    }
                }

                _previewTempFolder = Path.Combine(
                    Path.GetTempPath(),
                    "OxpsPreview_" + Guid.NewGuid().ToString("N"));

                Directory.CreateDirectory(_previewTempFolder);

                token.ThrowIfCancellationRequested();

                await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();

                    using var fs = new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read);

                    byte[] sig = new byte[2];
                    int read = fs.Read(sig, 0, 2);

                    // A file shorter than two bytes fails this check too, because read then comes
                    // back less than 2.
                    if (read != 2 ||
                        sig[0] != (byte)'P' ||
                        sig[1] != (byte)'K')
                    {
                        throw new InvalidDataException(
                            "File is not a valid OXPS document. The file signature is invalid.");
                    }
                }, token);

                token.ThrowIfCancellationRequested();

                int totalPages = await Task.Run<int>(() =>
                {
                    token.ThrowIfCancellationRequested();

                    using var xpsDoc = new Aspose.Page.XPS.XpsDocument(path);

                    token.ThrowIfCancellationRequested();

                    return xpsDoc.TotalPageCount;
                }, token);

                _xpsTotalPages = totalPages;

                _logger.WriteLog($"[OXPS] Total Pages = {_xpsTotalPages}");

                // A document with zero pages counts as a failure, so the catch below cleans up and
                // rethrows.
                if (_xpsTotalPages <= 0)
                {
                    throw new InvalidOperationException("OXPS contains no pages.");
                }

                token.ThrowIfCancellationRequested();

                // Example: a one-page file renders just page 1 and sets the cursor to 1. The first
                // scroll request after that comes back empty and ends the document.
                int firstBatchCount = Math.Min(2, _xpsTotalPages);

                string firstBatch = await RenderOxpsPagesDirectAsync(
                    path,
                    startPage: 1,
                    count: firstBatchCount,
                    token: token);

                token.ThrowIfCancellationRequested();

                _xpsPageCursor = firstBatchCount;

                string shell = BuildLazyOxpsPageShell(firstBatch, _xpsTotalPages);

                token.ThrowIfCancellationRequested();

                string shellFile = Path.Combine(_previewTempFolder, "shell.html");

                await File.WriteAllTextAsync(
                    shellFile,
                    shell,
                    Encoding.UTF8,
                    token);

                token.ThrowIfCancellationRequested();

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    token.ThrowIfCancellationRequested();

                    // The bridge is set again before navigating, so the new shell's
                    // window.external calls reach this page.
                    PreviewBrowser.ObjectForScripting = new PreviewScriptBridge(this);
                    PreviewBrowser.Navigate(new Uri(shellFile));

                    PreviewPlaceholder.Visibility = Visibility.Collapsed;
                });

                _logger.WriteLog("[OXPS] Direct OXPS preview loaded successfully.");
            }
            catch (OperationCanceledException)
            {
                _logger.WriteLog("[OXPS] Preview cancelled.");
                CleanupOxpsPreview();
                throw;
            }
            catch (Exception ex)
            {
                _logger.WriteLog("[OXPS] Preview ERROR: " + ex);
                CleanupOxpsPreview();
                throw;
            }
        }
        /// <summary>
        /// On a worker thread, reopens the file and renders the pages from startPage to startPage +
        /// count - 1, capped at _xpsTotalPages; for example, start 3, count 5, total 6 gives pages
        /// 3 to 6. Each non-empty image is saved as a zero-padded PNG such as page_000003.png and
        /// referenced by its bare file name, which resolves against shell.html in the same folder.
        /// </summary>
        private async Task<string> RenderOxpsPagesDirectAsync(
    string path,
    int startPage,
    int count,
    CancellationToken token)
        {
            return await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();

                if (count <= 0)
                    return string.Empty;

                // A count of zero or less, or a start past the last page, returns an empty string
                // without opening the file.
                int endPage = Math.Min(startPage + count - 1, _xpsTotalPages);

                if (startPage > endPage)
                    return string.Empty;

                int[] pageNumbers = Enumerable
                    .Range(startPage, endPage - startPage + 1)
                    .ToArray();

                using var xpsDoc = new Aspose.Page.XPS.XpsDocument(path);

                token.ThrowIfCancellationRequested();

                var pngOptions = new Aspose.Page.XPS.Presentation.Image.PngSaveOptions
                {
                    Resolution = PdfPreviewDpi,
                    PageNumbers = pageNumbers
                };

                token.ThrowIfCancellationRequested();

                byte[][][] pageBytes =
                    xpsDoc.SaveAsImageBytes(pngOptions);

                token.ThrowIfCancellationRequested();

                var html = new StringBuilder();

                int renderedCount = 0;

                foreach (byte[][] imageGroup in pageBytes)
                {
                    foreach (byte[] imageBytes in imageGroup)
                    {
                        token.ThrowIfCancellationRequested();

                        if (imageBytes == null || imageBytes.Length == 0)
                        {
                            continue;
                        }

                        // Page numbers come from how many images have been written so far. An
                        // empty image is skipped without using up a number.
                        int pageNumber = startPage + renderedCount;

                        string fileName =
                            $"page_{pageNumber:D6}.png";

                        string imagePath =
                            Path.Combine(
                                _previewTempFolder!,
                                fileName);

                        File.WriteAllBytes(imagePath, imageBytes);

                        html.AppendLine(
$@"<div class=""xps-page"" data-page=""{pageNumber}"">
<img src=""{fileName}""
     alt=""Page {pageNumber}""
     loading=""lazy"" />
</div>");

                        renderedCount++;
                    }
                }

                _logger.WriteLog(
                    $"[OXPS] Direct rendered pages {startPage}-{endPage}. " +
                    $"Requested = {pageNumbers.Length}, " +
                    $"Rendered = {renderedCount}");

                return html.ToString();
            }, token);
        }
        /// <summary>
        /// Builds the OXPS shell. Its script asks for more pages once the scroll position is within
        /// 1600 px of the bottom, and sets a loading flag so it sends one request at a time. The
        /// host answers with appendPages and then __onBatchAppended, which clears the flag and
        /// checks again so a short page keeps filling. When nothing is left, the host calls
        /// __onAllPagesLoaded, which stops requests and shows the end text. A timer checks 300 ms
        /// after load.
        /// </summary>
        private string BuildLazyOxpsPageShell(string initialBatchHtml, int totalPages)
        {
            // The shell is a verbatim string, not an interpolated one, so the doubled braces in
            // its CSS are turned back into single braces once it is built (its script uses
            // single braces). Placeholders are filled with string.Replace, not by interpolation.
            string shell = @"
<!DOCTYPE html>
<html>

<head>

<meta charset='utf-8'/>

<meta http-equiv='X-UA-Compatible'
      content='IE=edge'/>

<style>

html,
body {{
    margin: 0;
    padding: 0;

    width: 100%;
    min-height: 100%;

    overflow-x: auto;
    overflow-y: auto;

    background: #f5f5f5;
}}

.viewer {{
    min-width: max-content;
    width: max-content;

    margin: 0 auto;
    padding: 0;
}}

.image-page {{
    margin: 0 auto;
    padding: 10px;

    display: flex;
    justify-content: center;
    align-items: flex-start;

    width: max-content;
    box-sizing: border-box;
}}

.image-page img {{
    display: block;

    max-width: none;
    width: auto;
    height: auto;

    margin: 0;
    padding: 0;

    vertical-align: top;

    image-rendering: auto;

    user-select: none;
    -webkit-user-select: none;
    -webkit-user-drag: none;

    border: 0;
    outline: none;
}}

</style>

</head>

<body>

<div class='viewer' id='viewer'>

__INITIAL_BATCH__

</div>


<div id='endOfDoc'
     style='
        display:none;
        text-align:center;
        color:#94a3b8;
        font-family:Segoe UI;
        padding:20px;
     '>

    End of document

</div>


<script>

(function() {

    var loading = false;
    var done = false;

    var THRESHOLD_PX = 1600;

    function nearBottom() {

        var scrollTop =
            window.pageYOffset ||
            document.documentElement.scrollTop ||
            0;

        var scrollBottom =
            scrollTop +
            window.innerHeight;

        var docHeight =
            Math.max(
                document.body.scrollHeight,
                document.documentElement.scrollHeight,
                document.body.offsetHeight,
                document.documentElement.offsetHeight
            );

        return scrollBottom >= (docHeight - THRESHOLD_PX);
    }

    function requestMore() {

        if (loading || done)
            return;

        if (!nearBottom())
            return;

        loading = true;

        try {

            window.external.RequestNextOxpsPage();

        }
        catch (e) {

            loading = false;

            console.error(
                'RequestNextOxpsPage error:',
                e
            );
        }
    }

    window.__onBatchAppended = function() {

        loading = false;

        requestMore();
    };

    window.__onAllPagesLoaded = function() {

        loading = false;

        done = true;

        var el =
            document.getElementById(
                'endOfDoc'
            );

        if (el) {

            el.style.display = 'block';

        }
    };

    window.appendPages = function(base64Html) {

        try {

            var html =
                decodeURIComponent(
                    escape(
                        window.atob(base64Html)
                    )
                );

            var viewer =
                document.getElementById(
                    'viewer'
                );

            if (!viewer)
                return;

            var tempDiv =
                document.createElement(
                    'div'
                );

            tempDiv.innerHTML = html;

            while (tempDiv.firstChild) {

                viewer.appendChild(
                    tempDiv.firstChild
                );
            }

        }
        catch (e) {

            console.error(
                'appendPages error:',
                e
            );

        }
    };

    window.addEventListener(
        'scroll',
        requestMore,
        { passive: true }
    );

    window.addEventListener(
        'resize',
        requestMore
    );

    setTimeout(
        requestMore,
        300
    );

})();

</script>

</body>

</html>".Replace("{{", "{").Replace("}}", "}");

            shell = shell.Replace("__PAGE_VIEWER_CSS__", PageViewerCss());

            // A null first batch becomes an empty string, leaving the viewer empty until the
            // script's first request.
            shell = shell.Replace("__INITIAL_BATCH__", initialBatchHtml ?? string.Empty);

            return shell;
        }
        /// <summary>
        /// Each part has its own try, so a failed dispose does not stop the folder from being
        /// deleted. The finally block resets the folder, path, cursor and total even if the delete
        /// throws. _currentOxpsPath is left as it is.
        /// </summary>
        private void CleanupOxpsPreview()
        {
            try
            {
                if (_oxpsPdfDocument != null)
                {
                    _oxpsPdfDocument.Dispose();
                    _oxpsPdfDocument = null;
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog("[OXPS] PDF dispose failed: " + ex);
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(_previewTempFolder) &&
                    Directory.Exists(_previewTempFolder))
                {
                    Directory.Delete(_previewTempFolder, true);
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog("[OXPS] Temp folder cleanup failed: " + ex);
            }
            finally
            {
                _previewTempFolder = null;
                _oxpsPreviewPdfPath = null;
                _xpsPageCursor = 0;
                _xpsTotalPages = 0;
            }
        }
        /// <summary>
        /// Answers the OXPS shell's request for more pages with up to five pages. Exceptions,
        /// including cancellation, are logged and no script callback runs.
        /// </summary>
        public async Task LoadNextLazyOxpsPageBatchAsync()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_currentOxpsPath))
                {
                    _logger.WriteLog("[OXPS] Cannot load next batch. Current OXPS path is empty.");
                    return;
                }

                // The preview's token is used, so a batch in progress stops when the preview
                // changes instead of writing into the next preview's folder and cursor.
                string html = await RenderNextOxpsPageBatchAsync(
                    _currentOxpsPath,
                    batchSize: 5,
                    token: _previewCts?.Token ?? CancellationToken.None);

                // An empty result covers the end of the document, a missing file, or a temp folder
                // that was already released. The script is told everything is loaded and stops
                // requesting.
                if (string.IsNullOrEmpty(html))
                {
                    PreviewBrowser.InvokeScript("eval", "window.__onAllPagesLoaded();");
                    return;
                }

                // The HTML is base64 of its UTF-8 bytes, so quotes and non-ASCII text pass through
                // InvokeScript unchanged. The shell's appendPages decodes it with atob, escape and
                // decodeURIComponent.
                string base64 = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(html));

                PreviewBrowser.InvokeScript("appendPages", base64);
                PreviewBrowser.InvokeScript("eval", "window.__onBatchAppended();");
            }
            catch (Exception ex)
            {
                _logger.WriteLog("LoadNextLazyOxpsPageBatchAsync Error " + ex);
            }
        }
        /// <summary>
        /// Takes the next run of up to batchSize pages after the cursor. Example: total 12, cursor
        /// 7 renders pages 8 to 12 and moves the cursor to 12, and the next call returns empty. The
        /// cursor moves only after the render finishes without cancellation, so a cancelled batch
        /// leaves it where it was.
        /// </summary>
        private async Task<string> RenderNextOxpsPageBatchAsync(
            string path,
            int batchSize,
            CancellationToken token)
        {
            // If the token is cancelled while waiting, this throws before the try, so the lock is
            // not released because it was never taken.
            await _xpsPageLock.WaitAsync(token);

            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return string.Empty;
                }

                if (string.IsNullOrWhiteSpace(_previewTempFolder))
                {
                    return string.Empty;
                }

                if (_xpsPageCursor >= _xpsTotalPages)
                {
                    return string.Empty;
                }

                int startPage = _xpsPageCursor + 1;

                int remaining = _xpsTotalPages - _xpsPageCursor;

                int count = Math.Min(batchSize, remaining);

                token.ThrowIfCancellationRequested();

                string html = await RenderOxpsPagesDirectAsync(
                    path,
                    startPage: startPage,
                    count: count,
                    token: token);

                token.ThrowIfCancellationRequested();

                _xpsPageCursor += count;

                return html;
            }
            finally
            {
                _xpsPageLock.Release();
            }
        }
        /// <summary>
        /// Shared stylesheet placed inline in the XPS shell. It styles the white .page card that
        /// AddPage wraps around each page, the page-number badge, and the splitter line between
        /// pages.
        /// </summary>
        private static string PageViewerCss() => @"
html,body { margin:0; padding:0; background:#eef1f6; font-family:'Segoe UI', Arial, sans-serif; overflow-x:hidden; overflow-y:auto; scroll-behavior:smooth; color:#222; }
.viewer { display:flex; flex-direction:column; align-items:center; padding:40px 0; gap:18px; max-width:100vw; }
.page { max-width:calc(100vw - 40px); overflow-x:auto; overflow-y:hidden; background:#fff; border-radius:12px; border:1px solid #e6eaf0; box-shadow:0 6px 20px rgba(0,0,0,0.10); position:relative; box-sizing:border-box; margin:0 auto; }
.page:hover { transform: translateY(-2px); box-shadow: 0 10px 28px rgba(0,0,0,0.12); }
.page-number { position:absolute; top:10px; right:12px; background:rgba(0,0,0,0.7); color:#fff; font-size:11px; padding:4px 10px; border-radius:20px; z-index:10; }
.splitter { width: 900px; max-width: 100%; height: 18px; display: flex; justify-content: center; align-items: center; }
.splitter::before { content: ''; width: 80%; height: 2px; background: linear-gradient(to right, transparent, #9aa4b2, transparent); }
.image-page { display:flex; justify-content:flex-start; align-items:flex-start; padding:20px; width:max-content; }
.image-page img { max-width:none; height:auto; display:block; border-radius:10px; box-shadow:0 8px 20px rgba(0,0,0,0.12); background:white; }
::-webkit-scrollbar { width:10px; height:10px; }
::-webkit-scrollbar-thumb { background:#c1c7d0; border-radius:10px; }";
        /// <summary>
        /// Renders XPS pages from the zero-based cursor up to cursor + batchSize, capped at the
        /// total; for example, cursor 2, batch 5, total 4 renders indices 2 and 3 as page_3.png and
        /// page_4.png and leaves the cursor at 4. PNGs are drawn on the dispatcher and written on a
        /// worker thread. Cancelling mid-batch leaves the cursor unchanged, though PNGs already
        /// written stay on disk.
        /// </summary>
        private async Task<string> RenderNextXpsPageBatchAsync(int batchSize, CancellationToken token)
        {
            await _xpsPageLock.WaitAsync(token);

            try
            {
                if (_xpsSequence == null)
                    return string.Empty;

                if (string.IsNullOrWhiteSpace(_previewTempFolder))
                    return string.Empty;

                int start = _xpsPageCursor;

                int end = Math.Min(_xpsTotalPages, start + batchSize);

                if (start >= end)
                    return string.Empty;

                var html = new StringBuilder();

                for (int i = start; i < end; i++)
                {
                    token.ThrowIfCancellationRequested();

                    // The dispatcher call is awaited before i increases, so the lambda sees this
                    // iteration's index even though every iteration shares the same loop variable.
                    byte[] pngBytes = await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        DocumentPage page = _xpsSequence.DocumentPaginator.GetPage(i);

                        // At 96 DPI, one pixel equals one device-independent unit, so a page of
                        // 816 by 1056 units becomes an 816 by 1056 bitmap. Fractional sizes are
                        // rounded up, and zero or negative sizes become 1.
                        int width = (int)Math.Ceiling(page.Size.Width);
                        int height = (int)Math.Ceiling(page.Size.Height);

                        if (width <= 0) width = 1;
                        if (height <= 0) height = 1;

                        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                            pixelWidth: width,
                            pixelHeight: height,
                            dpiX: 96,
                            dpiY: 96,
                            pixelFormat: System.Windows.Media.PixelFormats.Pbgra32);

                        bmp.Render(page.Visual);

                        // The bitmap already holds the pixels at this point, so the page can be
                        // disposed before it is encoded.
                        page.Dispose();

                        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();

                        encoder.Frames.Add(
                            System.Windows.Media.Imaging.BitmapFrame.Create(bmp));

                        using var ms = new MemoryStream();

                        encoder.Save(ms);

                        return ms.ToArray();
                    }, System.Windows.Threading.DispatcherPriority.Background);

                    string imagePath = Path.Combine(
                        _previewTempFolder,
                        $"page_{i + 1}.png");

                    await Task.Run(() =>
                    {
                        File.WriteAllBytes(imagePath, pngBytes);
                    }, token);

                    // An absolute file URI, so the image loads whatever the shell's own location
                    // is.
                    string uri = new Uri(imagePath).AbsoluteUri;

                    html.Append(AddPage(
                        $@"<div class='image-page'>
<img loading='lazy'
     src='{uri}'/>
</div>",
                        i + 1,
                        _xpsTotalPages));
                }

                _xpsPageCursor = end;

                return html.ToString();
            }
            finally
            {
                _xpsPageLock.Release();
            }
        }
        /// <summary>
        /// The label reads "Page 3 / 10" when a total is known, or "Page 3" when totalPages is 0. A
        /// splitter follows every page, including the last one.
        /// </summary>
        private string AddPage(string content, int pageNo, int totalPages = 0)
        {
            try
            {
                string pageLabel = totalPages > 0
                    ? $"Page {pageNo} / {totalPages}"
                    : $"Page {pageNo}";

                return $@"
<div class='page'>
    <div class='page-number'>{pageLabel}</div>
    {content}
</div>
<div class='splitter'></div>";
            }
            catch (Exception ex)
            {
                _logger.WriteLog($"AddPage Error: {ex}");
                return "";
            }
        }
        /// <summary>
        /// Answers the XPS shell's request with up to five more pages. An empty result tells the
        /// script that all pages are loaded, including after a release, when the sequence or folder
        /// is null. Exceptions are logged.
        /// </summary>
        public async Task LoadNextLazyXpsPageBatchAsync()
        {
            try
            {
                string html = await RenderNextXpsPageBatchAsync(5, _previewCts?.Token ?? CancellationToken.None);

                if (string.IsNullOrEmpty(html))
                {
                    PreviewBrowser.InvokeScript("eval", "window.__onAllPagesLoaded();");
                    return;
                }

                string base64 = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(html));

                PreviewBrowser.InvokeScript("appendPages", base64);

                PreviewBrowser.InvokeScript("eval", "window.__onBatchAppended();");
            }
            catch (Exception ex)
            {
                _logger.WriteLog("LoadNextLazyXpsPageBatchAsync Error " + ex);
            }
        }
        /// <summary>
        /// Builds the XPS shell. Because it is an interpolated string, every brace in the CSS and
        /// script is doubled. Its script works like the OXPS one but asks for more pages at 900 px
        /// from the bottom, and clears the loading flag quietly when the bridge call throws.
        /// </summary>
        private string BuildLazyXpsPageShell(string initialBatchHtml, int totalPages)
        {
            return $@"
<!DOCTYPE html>
<html>
<head>

<meta charset='utf-8'/>
<meta http-equiv='X-UA-Compatible' content='IE=edge'/>

<style>

{PageViewerCss()}

html, body {{margin: 0;
    padding: 0;
    overflow-x: auto;
    overflow-y: auto;
}}

.viewer {{min - width: max-content;}}


</style>

</head>

<body>


<div class='viewer' id='viewer'>

{initialBatchHtml}

</div>



<div id='endOfDoc'
style='display:none;
text-align:center;
color:#94a3b8;
font-family:Segoe UI;
padding:20px;'>

End of document

</div>



<script>

(function(){{


var loading = false;

var done = false;


var THRESHOLD_PX = 900;



function nearBottom()
{{

    var scrollBottom =
        (window.pageYOffset ||
         document.documentElement.scrollTop ||
         0)
         +
         window.innerHeight;



    var docHeight =
        Math.max(
            document.body.scrollHeight,
            document.documentElement.scrollHeight,
            document.body.offsetHeight,
            document.documentElement.offsetHeight
        );


    return scrollBottom >=
           (docHeight - THRESHOLD_PX);

}}



function requestMore()
{{

    if(loading || done)
        return;


    if(!nearBottom())
        return;


    loading = true;


    try
    {{

        window.external.RequestNextXpsPage();

    }}
    catch(e)
    {{

        loading = false;

    }}

}}




window.__onBatchAppended = function()
{{

    loading = false;

    requestMore();

}};



window.__onAllPagesLoaded = function()
{{

    loading = false;

    done = true;


    var el =
        document.getElementById(
            'endOfDoc');


    if(el)
        el.style.display='block';

}};




window.appendPages = function(base64Html)
{{

    try
    {{

        var html =
            decodeURIComponent(
                escape(
                    window.atob(base64Html)
                )
            );



        var viewer =
            document.getElementById(
                'viewer');



        if(viewer)
        {{

            var tempDiv =
                document.createElement(
                    'div');


            tempDiv.innerHTML = html;



            while(tempDiv.firstChild)
            {{

                viewer.appendChild(
                    tempDiv.firstChild);

            }}

        }}

    }}
    catch(e)
    {{

        console.error(
            'appendPages error:',
            e);

    }}

}};




window.addEventListener(
    'scroll',
    requestMore,
    {{passive:true}}
);



window.addEventListener(
    'resize',
    requestMore);



//
// Initial check
// If first 5 pages don't fill screen,
// automatically request more
//
setTimeout(
    requestMore,
    300);



}})();

</script>


</body>

</html>";
        }
        /// <summary>
        /// Blanks the browser, then runs a forced, blocking, compacting full collection and waits
        /// for finalizers.
        /// </summary>
        private void ClearPreviewMemory()
        {
            try
            {
                PreviewBrowser.NavigateToString("<html><body></body></html>");
                GC.Collect(
                    GC.MaxGeneration,
                    GCCollectionMode.Forced,
                    true,
                    true);
                GC.WaitForPendingFinalizers();
                _logger.WriteLog("Preview memory cleanup completed.");
            }
            catch (Exception ex)
            {
                _logger.WriteLog($"Memory cleanup error: {ex}");
            }
        }
        /// <summary>
        /// Builds one HTML page on a worker thread, with every stream turned into an embedded PNG
        /// data URI, and shows it on the dispatcher. A null or empty list returns without changing
        /// anything. The finally block disposes every stream and empties the caller's list, even if
        /// navigation throws.
        /// </summary>
        private async Task UpdatePreviewContainerUi(List<MemoryStream> pageImages)
        {
            if (pageImages == null || pageImages.Count == 0)
                return;
            string htmlContent = await Task.Run(() =>
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(@"
<html>
<head>
<style>
html,body
{
    margin:0;
    padding:0;
    background:#dfe3e8;
    font-family:'Segoe UI', Arial, sans-serif;
}
.viewer
{
    display:flex;
    flex-direction:column;
    align-items:center;
    justify-content:flex-start;
    width:100%;
    padding:25px 0;
}
.page
{
    background:white;
    width:88%;
    max-width:1100px;
    margin:0 auto 30px auto;
    padding:20px;
    box-shadow: 0 5px 20px rgba(0,0,0,0.25);
    border-radius:6px;
    display:flex;
    justify-content:center;
}
.page img
{
    width:100%;
    height:auto;
    display:block;
    margin:auto;
}
</style>
</head>
<body>
<div class='viewer'>
");
                foreach (MemoryStream ms in pageImages)
                {
                    string base64 = Convert.ToBase64String(ms.ToArray());
                    sb.Append($@"
<div class='page'>
<img src='data:image/png;base64,{base64}'/>
</div>
");
                }
                sb.Append(@"
</div>
</body>
</html>
");
                return sb.ToString();
            });
            try
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    PreviewBrowser.NavigateToString(htmlContent);
                    PreviewPlaceholder.Visibility = Visibility.Collapsed;
                });
            }
            finally
            {
                foreach (var stream in pageImages)
                {
                    try
                    {
                        stream.Dispose();
                    }
                    catch { }
                }
                pageImages.Clear();
            }
            GC.Collect(
                GC.MaxGeneration,
                GCCollectionMode.Forced,
                true,
                true);
            GC.WaitForPendingFinalizers();
        }
        /// <summary>
        /// On Free, every selection shows a purchase prompt and returns without a preview. On
        /// Limited, previews are refused once DemoLimit's count reaches 50; a count of 49 still
        /// loads. Otherwise the UI is disabled, the old preview is released, and the file is
        /// previewed by its extension. Other extensions load nothing. The finally block always
        /// hides the loader and re-enables the UI.
        /// </summary>
        private async void FilesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            const int maxLimit = 50;
            if (m_ToolVersion == LicenseApi.ToolVersion.Free)
            {
                var result = System.Windows.Forms.MessageBox.Show("To continue viewing and converting XPS files or unlock all features. please upgrade the software \n\nDo you want to buy now?", ApplicationConfig.GetObject.GetToolObject().GetToolName(), System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Information);
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = ApplicationConfig.GetObject.GetToolObject().GetBuyLink(),
                        UseShellExecute = true
                    };
                    // UseShellExecute opens the buy link with the system's default handler, such
                    // as the default browser for a web link.
                    Process.Start(psi);
                }
                return;
            }
            if (m_ToolVersion == LicenseApi.ToolVersion.Limited || m_ToolVersion == LicenseApi.ToolVersion.Free)
            {
                if (Document_Viewer.Services.DemoLimit.ReturnPreviewCount() >= maxLimit)
                {
                    var result = System.Windows.Forms.MessageBox.Show("Please buy a product license to view more files.\n\nDo you want to buy now?", ApplicationConfig.GetObject.GetToolObject().GetToolName(), System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Information);
                    if (result == System.Windows.Forms.DialogResult.OK)
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = ApplicationConfig.GetObject.GetToolObject().GetBuyLink(),
                            UseShellExecute = true
                        };
                        Process.Start(psi);
                    }
                    return;
                }
            }
            ShowLoader("Loading Preview...");
            RootGrid.IsEnabled = false;
            footer.IsEnabled = false;
            try
            {
                // Releasing first cancels the previous preview's token, so its pending awaits
                // throw and its batch requests stop. Only then is a new token source made for this
                // preview.
                ReleasePreviewResources();

                _previewCts = new CancellationTokenSource();
                var token = _previewCts.Token;

                // When the selection is cleared, the old preview has already been released here,
                // and the finally block still re-enables the UI.
                if (FilesListView.SelectedItem is not FileItem fileItem)
                    return;

                string path = fileItem.FilePath;
                string password = fileItem.Password;
                FileInfo fi = new FileInfo(path);
                _currentPreviewPath = Path.GetFullPath(path);
                string ext = Path.GetExtension(path).ToLowerInvariant();
                PreviewPlaceholder.Visibility = Visibility.Collapsed;

                // The extension is lower-cased first, so ".XPS" and ".OXPS" load a preview too.
                if (ext == ".oxps")
                {
                    await LoadOxpsPreviewLazyAsync(path, token);
                    // The preview counter goes up only after a load finishes without throwing. A
                    // load that fails rethrows, skips this line and is not counted.
                    if (m_ToolVersion == LicenseApi.ToolVersion.Limited)
                    {
                        Document_Viewer.Services.DemoLimit.IncrementPreviewCount();
                    }
                }
                else if (ext == ".xps")
                {
                    await LoadXpsPreviewLazyAsync(path, token);
                    if (m_ToolVersion == LicenseApi.ToolVersion.Limited)
                    {
                        Document_Viewer.Services.DemoLimit.IncrementPreviewCount();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                HideLoader();
                _logger.WriteLog("Preview operation was canceled.");
            }
            catch (Exception ex)
            {
                HideLoader();
                _logger.WriteLog($"FilesListView_SelectionChanged Error: {ex}");
            }
            finally
            {
                HideLoader();
                RootGrid.IsEnabled = true;
                footer.IsEnabled = true;
            }
        }
        /// <summary>
        /// Marks the press as handled, so it does not go on to the row and change the selection.
        /// The box is toggled here instead: true becomes false, false becomes true, and null stays
        /// null.
        /// </summary>
        private void FileCheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (sender is CheckBox cb)
            {
                cb.IsChecked = !cb.IsChecked;
            }
        }
        /// <summary>
        /// Runs after every navigation, including blank pages. It reapplies silent mode, refreshes
        /// the layout, hides the loader, and completes any pending navigation waiter. TrySetResult
        /// keeps a second load from throwing on a waiter that is already completed.
        /// </summary>
        private void PreviewBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            SuppressScriptErrors(PreviewBrowser);

            try
            {
                PreviewBrowser.InvalidateVisual();
                PreviewBrowser.UpdateLayout();
                _logger.WriteLog($"Browser loaded: {e.Uri}");
            }
            catch (Exception ex)
            {
                _logger.WriteLog(ex.ToString());
                _logger.WriteLog($"Browser loaded: {e.Uri}");
            }
            HideLoader();
            _navTcs?.TrySetResult(true);
        }
        /// <summary>
        /// The same UTF-8 base64 encoding that the batch loaders build inline for appendPages.
        /// </summary>
        private static string ToUtf8Base64(string html)
        {
            return Convert.ToBase64String(
        Encoding.UTF8.GetBytes(html));
        }
        /// <summary>
        /// Navigates to the HTML file and waits until LoadCompleted fires. It throws
        /// TimeoutException after 60 seconds and OperationCanceledException when the token is
        /// cancelled.
        /// </summary>
        private async Task NavigatePreviewAndWaitAsync(
                            string htmlFile,
                            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            var uri = new Uri(htmlFile);

            // With RunContinuationsAsynchronously, the code after the await does not run inside
            // the LoadCompleted handler when the handler completes the waiter.
            var tcs = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            _pendingPreviewUri = uri;
            _navTcs = tcs;

            try
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    token.ThrowIfCancellationRequested();

                    PreviewBrowser.ObjectForScripting =
                        new PreviewScriptBridge(this);

                    PreviewBrowser.Navigate(uri);

                    PreviewPlaceholder.Visibility = Visibility.Collapsed;
                });

                await tcs.Task.WaitAsync(TimeSpan.FromSeconds(60), token);
            }
            finally
            {
                // The waiter is cleared only if it is still this call's own. An older navigation
                // finishing late therefore does not wipe out a newer one's waiter.
                if (ReferenceEquals(_navTcs, tcs))
                {
                    _navTcs = null;
                    _pendingPreviewUri = null;
                }
            }
        }
        /// <summary>
        /// Clears the preview only when the removed item's full path matches the file on screen,
        /// ignoring case; for example, C:\Docs\A.xps matches c:\docs\a.xps. A null item or empty
        /// path returns at once, and an invalid path throws inside the try and is logged.
        /// </summary>
        public void ClearPreviewIfFileRemoved(FileItem item)
        {
            try
            {
                if (item == null || string.IsNullOrWhiteSpace(item.FilePath))
                    return;

                if (!string.Equals(
                        Path.GetFullPath(item.FilePath),
                        _currentPreviewPath,
                        StringComparison.OrdinalIgnoreCase))
                    return;

                ReleasePreviewResources();

                _currentOxpsPath = null;
                PreviewBrowser.NavigateToString("<html><body></body></html>");

                PreviewPlaceholder.Visibility = Visibility.Visible;

                _logger.WriteLog("Opened file removed. Preview cleared.");
            }
            catch (Exception ex)
            {
                _logger.WriteLog("ClearPreviewIfFileRemoved Error: " + ex);
            }
        }
        /// <summary>
        /// Cancels the token first, so running loaders and batches stop. It then closes the
        /// package, resets every cursor and total, and sets the folder field to null, which makes
        /// late batch requests return empty. The old folder is deleted on a worker thread, so the
        /// UI does not wait for it. The collection at the end is forced but does not block.
        /// </summary>
        private void ReleasePreviewResources()
        {
            try
            {
                try
                {
                    _previewCts?.Cancel();
                    _previewCts?.Dispose();
                    _previewCts = null;
                }
                catch { }

                CloseXpsPackage();

                try { _activeXpsDoc?.Close(); }
                catch { }

                _activeXpsDoc = null;
                _xpsSequence = null;

                // The path is copied before the field is set to null, so the background delete
                // still knows which folder to remove after a new load has set its own.
                string? folder = _previewTempFolder;

                _previewTempFolder = null;

                _lazyPageCursor = 0;
                _lazyTotalPages = 0;
                _xpsPageCursor = 0;
                _xpsTotalPages = 0;

                if (!string.IsNullOrWhiteSpace(folder))
                {
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            if (Directory.Exists(folder))
                                Directory.Delete(folder, true);
                        }
                        catch (Exception ex)
                        {
                            _logger.WriteLog("Temp delete failed : " + ex.Message);
                        }
                    });
                }

                GC.Collect(2, GCCollectionMode.Forced, false);
            }
            catch (Exception ex)
            {
                _logger.WriteLog("ReleasePreviewResources Error : " + ex);
            }
        }
    }
}
