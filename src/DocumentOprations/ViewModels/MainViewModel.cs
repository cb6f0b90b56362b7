/*
 * Backs a file-list page. It holds the working list of files and lets the user add files through a
 * dialog, check, uncheck and remove them. From there it can go back to the home page or open the
 * converter page with the checked files. Every listed file is subscribed to
 * FileItem_PropertyChanged, so an IsSelected change keeps IsAllSelected, SelectedFiles and
 * SelectedPaths in step, and a file is unsubscribed when it is removed. Added and removed files
 * are mirrored into the shared AppSessionState.SelectedFiles, and both navigation paths delete the
 * shared preview folder, when it exists, before opening the next page. The ToolVersion given at
 * construction decides the Next button label and which limits and purchase prompts apply before
 * conversion.
 */
using DocumentOprations.Models;
using Document_Viewer;
using Document_Viewer.Commands;
using Document_Viewer.Models;
using Document_Viewer.Services;
using Document_Viewer.ViewModels;
using Document_Viewer.Views;
using LicenseApi;
using ApplicationConfig;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DocumentOprations.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        private bool _visible = true;
        private string _nextbtn = "Next";
        private ICollectionView _filesView;
        private readonly LogGenerator _logger;
        /// <summary>
        /// Licence level fixed at construction; the constructor reads it for the button label, and
        /// OpenConverterPage reads it for the purchase prompts and the five-file cap.
        /// </summary>
        private readonly ToolVersion m_ToolVersion;
        /// <summary>
        /// Asked of the tool object on every read, not cached.
        /// </summary>
        public string ToolName => GetObject.GetToolObject().GetToolName();
        public bool visible
        {
            get => _visible;
            set
            {
                _visible = value;
                OnPropertyChanged(nameof(visible));
            }
        }
        public string NextBtn
        {
            get => _nextbtn;
            set
            {
                _nextbtn = value;
                OnPropertyChanged(nameof(NextBtn));
            }
        }

        private int _currentStep = 1;
        /// <summary>
        /// Working list shown on the page. The constructor replaces this initial instance with a
        /// new collection built from the caller's items, so adding or removing here does not change
        /// the caller's collection.
        /// </summary>
        public ObservableCollection<FileItem> File { get; } = new ObservableCollection<FileItem>();
        private bool _isAllSelected;
        /// <summary>
        /// Re-entry guard for AddFiles: it is set while the dialog and file processing run, so a
        /// second click during that time returns at once.
        /// </summary>
        private bool _isAddingFiles = false;

        private Visibility _upgradeButtonVisibility = Visibility.Visible;

        /// <summary>
        /// Holds the checked items of File; UpdateSelectedPaths clears and refills it on every
        /// selection change.
        /// </summary>
        public ObservableCollection<FileItem> SelectedFiles { get; } = new ObservableCollection<FileItem>();


        public MainViewModel(ObservableCollection<FileItem> selectedFiles, ToolVersion toolVersion)
        {
            try
            {

                m_ToolVersion = toolVersion;
               
                visible = true;
                // Only for the tool whose index is 31 does the label depend on the version: free
                // and demo get Upgrade, any other version gets Next. For every other tool the
                // label keeps its initial Next.
                if (GetObject.GetToolObject().GetToolIndex() == 31)
                {
                    if (m_ToolVersion == ToolVersion.FreeToolVersion || m_ToolVersion == ToolVersion.demo)
                    {
                        NextBtn = "Upgrade";
                    }
                    else
                    {
                        NextBtn = "Next";
                    }
                }

                AddFilesCommand = new RelayCommand(AddFiles);

                _logger = new LogGenerator("MainwindowVm");
                // A null argument gives an empty list instead of failing.
                File = selectedFiles != null
                        ? new ObservableCollection<FileItem>(selectedFiles)
                        : new ObservableCollection<FileItem>();



                // Every file passed in starts checked.
                foreach (FileItem item in File)
                {
                    item.IsSelected = true;
                }

                // Files added later get the same handler in AddFiles.
                foreach (var file in File)
                {
                    file.PropertyChanged += FileItem_PropertyChanged;
                }
                // Created empty here; nothing else in this class adds to it.
                m_dictForFolderSelection = new Dictionary<string, List<string>>();



                SelectAllCommand = new RelayCommand(o => ToggleSelectAllVisible(), null);
                RemoveCommand = new RelayCommand(o => RemoveSelected(), null);
                RemoveAllCommand = new RelayCommand(o => RemoveAllFiles(), null);

                BackToHomeCommand = new RelayCommand(o => BackToHome(), null);
                OpenConverterCommand = new RelayCommand(OpenConverterPage);
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in MainViewModel constructor: " + ex.Message);
            }
        }

        /// <summary>
        /// Check-all toggle: if any file is unchecked, every file is checked, and only when all are
        /// checked are they all unchecked. For example, with 2 of 3 checked one press gives 3 of 3
        /// and the next gives 0 of 3. An empty list does nothing.
        /// </summary>
        private void ToggleSelectAllVisible()
        {
            try
            {
                // The whole list is used; nothing is filtered out here.
                var visibleFiles = File;
                if (!visibleFiles.Any()) return;

                bool newState = visibleFiles.Any(f => !f.IsSelected);

                foreach (var f in visibleFiles)
                    f.IsSelected = newState;
                // Recomputes IsAllSelected from the final state of the list after the loop.
                UpdateIsAllSelectedState();
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in ToggleSelectAllVisible: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the lower-cased extension of each entry in HomePageViewModel.FileTypes to the
        /// session's extension collection. AddFiles calls this before checking that the collection
        /// is not empty.
        /// </summary>
        private void SyncSelectedExtensions()
        {
            try
            {
                foreach (FileTypeItem item in HomePageViewModel.FileTypes)
                {
                    AppSessionState._selectedExtensions.Add(item.Extension.ToLowerInvariant());
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in SyncSelectedExtensions: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs as the add-files command in this order: extension check, file dialog,
        /// de-duplication against the list, processing of new paths in parallel, then adding
        /// results to File and to the session list. Each exception is caught here, and the guard is
        /// reset in finally.
        /// </summary>
        private async void AddFiles()
        {
            if (_isAddingFiles) return;
            _isAddingFiles = true;

            try
            {
                SyncSelectedExtensions();

                if (AppSessionState._selectedExtensions == null ||
                    AppSessionState._selectedExtensions.Count == 0)
                {
                    MessageBox.Show(
                        "Please select at least one file extension.",
                        GetObject.GetToolObject().GetToolName(),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var dialog = new OpenFileDialog { Multiselect = true };
                dialog.Filter = HomePageViewModel.BuildFilter();

                if (dialog.ShowDialog() != true)
                    return;

                // Paths are normalised with GetFullPath and de-duplicated ignoring case, so
                // picking C:\Docs\a.pdf and c:\docs\A.PDF keeps one entry.
                var selectedFiles = dialog.FileNames
                                          .Select(Path.GetFullPath)
                                          .Distinct(StringComparer.OrdinalIgnoreCase)
                                          .ToList();

                // Full paths already in File, compared ignoring case; entries with no path are
                // skipped. Paths are added to this set below as items are added, so it also
                // catches duplicates that appear only after processing.
                var existingPaths = new HashSet<string>(
                    File.Where(x => x != null && !string.IsNullOrWhiteSpace(x.FilePath))
                        .Select(x => Path.GetFullPath(x.FilePath)),
                    StringComparer.OrdinalIgnoreCase);

                var newFiles = selectedFiles
                    .Where(path => !existingPaths.Contains(path))
                    .ToList();

                // Reached when every picked path is already in the list.
                if (newFiles.Count == 0)
                {
                    MessageBox.Show(
                        "All selected files have already been added.",
                        GetObject.GetToolObject().GetToolName(),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Hands control back to the caller once before processing starts; in a UI context
                // the rest of the method resumes on the dispatcher.
                await Task.Yield();

                // One task per new path, all started before the await below. A file that throws is
                // logged and yields null, so it does not fail the whole batch.
                var tasks = newFiles.Select(async path =>
                {
                    try
                    {
                        return await HomePageViewModel.ProcessSingleFileAsync(path);
                    }
                    catch (Exception ex)
                    {
                        _logger.WriteLog($"Error processing file '{path}': {ex}");
                        return null;
                    }
                });

                // The result array keeps the order of newFiles, whichever task finishes first.
                var items = await Task.WhenAll(tasks);

                foreach (var item in items)
                {
                    // Skips failed files and results without a path.
                    if (item == null || string.IsNullOrWhiteSpace(item.FilePath))
                        continue;

                    string itemPath = Path.GetFullPath(item.FilePath);
                    // HashSet.Add returns false when the normalised path is already present. This
                    // covers a processed item whose path differs from the one picked but matches a
                    // file already listed.
                    if (!existingPaths.Add(itemPath))
                        continue;

                    File.Add(item);
                    // Without this, checking or unchecking the new item would not update
                    // IsAllSelected, SelectedFiles or SelectedPaths.
                    item.PropertyChanged += FileItem_PropertyChanged;

                    // The shared session list is matched by full path ignoring case, so an item is
                    // not added there a second time.
                    bool alreadyInSession = AppSessionState.SelectedFiles.Any(x =>
                        x != null &&
                        !string.IsNullOrWhiteSpace(x.FilePath) &&
                        string.Equals(Path.GetFullPath(x.FilePath), itemPath, StringComparison.OrdinalIgnoreCase));

                    if (!alreadyInSession)
                        AppSessionState.SelectedFiles.Add(item);
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in AddFiles: " + ex?.ToString());
                MessageBox.Show(
                    "An error occurred while adding files. Please check the log.",
                    GetObject.GetToolObject().GetToolName(),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Cleared on every exit, including the early returns, so the next click can add
                // files again.
                _isAddingFiles = false;
            }
        }


        public Dictionary<string, List<string>> m_dictForFolderSelection { get; }
        /// <summary>
        /// Notifies only when the value changes, through SetProperty; nothing else happens on
        /// change.
        /// </summary>
        public int CurrentStep
        {
            get => _currentStep;
            set
            {
                if (SetProperty(ref _currentStep, value))
                {
                }
            }
        }
        /// <summary>
        /// Computed from File on each read.
        /// </summary>
        public bool IsFilesEmpty => File.Count == 0;
        /// <summary>
        /// Two-way check-all. Setting it pushes the value onto every file whose state differs, and
        /// each such change comes back through FileItem_PropertyChanged. UpdateIsAllSelectedState
        /// writes the backing field instead of using this setter, so recomputing the flag never
        /// pushes a value back onto the files.
        /// </summary>
        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                if (SetProperty(ref _isAllSelected, value))
                {
                    foreach (var file in File)
                    {
                        if (file.IsSelected != value)
                            file.IsSelected = value;
                    }
                }
            }
        }
        public Visibility UpgradeButtonVisibility
        {
            get => _upgradeButtonVisibility;
            set
            {
                _upgradeButtonVisibility = value;
                OnPropertyChanged(nameof(UpgradeButtonVisibility));
            }
        }
        public ICommand SelectAllCommand { get; }
        public ICommand RemoveCommand { get; }
        public ICommand RemoveAllCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand AddFilesCommand { get; }
        public ICommand ActivateCommand { get; }
        public ICommand BackToHomeCommand { get; }
        public ICommand OpenConverterCommand { get; }
        public ICollectionView FilesView => _filesView;
        /// <summary>
        /// Raised by BackToHome after the user confirms and before the lists are cleared and the
        /// preview folder is deleted, so any subscriber runs while both still exist.
        /// </summary>
        public event Action ReleasePreviewRequested;
        /// <summary>
        /// Asks for confirmation, then raises ReleasePreviewRequested and clears this page's
        /// selection and the session list. It then deletes the preview folder and shows the home
        /// page in the main window.
        /// </summary>
        private void BackToHome()
        {
            try
            {

                var result = MessageBox.Show(
                        "Are you sure you want to go back to the Home page?",
                        GetObject.GetToolObject().GetToolName(),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }
                ReleasePreviewRequested?.Invoke();

                SelectedFiles.Clear();

                if (AppSessionState.SelectedFiles != null)
                {
                    AppSessionState.SelectedFiles.Clear();
                }

                // Deletes the whole preview folder recursively; a failure is only logged, so
                // navigation still goes ahead.
                if (!string.IsNullOrWhiteSpace(AppSessionState.PreviewPath) &&
                    Directory.Exists(AppSessionState.PreviewPath))
                {
                    try
                    {
                        Directory.Delete(AppSessionState.PreviewPath, true);
                    }
                    catch (Exception ex)
                    {
                        _logger.WriteLog("[OXPS] Previous temp cleanup failed: " + ex);
                    }
                }

                // Does the window work on the UI thread through the dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Reuses the first open ProgramMainWindow. Only when none exists is a new one
                    // created, hooked to the shared closing handler and shown.
                    var existingWindow = Application.Current.Windows.OfType<ProgramMainWindow>().FirstOrDefault();

                    if (existingWindow == null)
                    {
                        existingWindow = new ProgramMainWindow();
                        existingWindow.Closing += WindowCloseHelper.Window_Closing;
                        existingWindow.Show();
                    }

                    if (existingWindow.WindowState == WindowState.Minimized)
                        existingWindow.WindowState = WindowState.Normal;

                    existingWindow.OpenPage(GetHomeObject.HomeViewObject);

                    existingWindow.Activate();
                    // Turning Topmost on and straight off brings the window to the front without
                    // leaving it pinned above other windows.
                    existingWindow.Topmost = true;
                    existingWindow.Topmost = false;
                });
            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }

        private string _selectedPaths;
        public string SelectedPaths
        {
            get => _selectedPaths;
            set => SetProperty(ref _selectedPaths, value);
        }

        /// <summary>
        /// Rebuilds SelectedFiles from the checked items in File, in list order. SelectedPaths
        /// becomes their paths joined by new lines, for example a two-line string for two checked
        /// files, or No file selected when none is checked.
        /// </summary>
        private void UpdateSelectedPaths()
        {
            try
            {

                SelectedFiles.Clear();

                var selected = File.Where(f => f.IsSelected).ToList();

                foreach (var item in selected)
                {
                    SelectedFiles.Add(item);
                }
                SelectedPaths = selected.Any()
                    ? string.Join(Environment.NewLine, selected.Select(f => f.FilePath))
                    : "No file selected";
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in UpdateSelectedPaths: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared handler for every listed file; only IsSelected changes are acted on.
        /// IsAllSelected is updated first and then the selection lists, so both reflect the same
        /// state after each toggle.
        /// </summary>
        private void FileItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == nameof(FileItem.IsSelected))
                {
                    UpdateIsAllSelectedState();
                    UpdateSelectedPaths();
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in FileItem_PropertyChanged: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the checked files after a Yes/No prompt whose default is No. With nothing
        /// checked, the user is asked to select a file and nothing is removed.
        /// </summary>
        private void RemoveSelected()
        {
            try
            {
                // Copied into a list first, so the loop below does not change File while
                // enumerating it.
                var selected = File.Where(f => f.IsSelected).ToList();

                if (!selected.Any())
                {
                    MessageBox.Show("Please select at least one file.",
                        GetObject.GetToolObject().GetToolName(),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var result = MessageBox.Show(
                    "Are you sure you want to remove the selected file(s)?",
                    GetObject.GetToolObject().GetToolName(),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No);

                if (result != MessageBoxResult.Yes)
                    return;

                foreach (var item in selected)
                {
                    // Unsubscribes before removing, so the removed item no longer drives this view
                    // model if it changes later.
                    item.PropertyChanged -= FileItem_PropertyChanged;
                    File.Remove(item);
                    // Also removed from the shared session list; the null-conditional skips this
                    // when that list is null.
                    AppSessionState.SelectedFiles?.Remove(item);
                }
                UpdateIsAllSelectedState();
                UpdateSelectedPaths();
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in RemoveSelected: " + ex.Message);
            }
        }

        /// <summary>
        /// After confirmation, detaches the handler from every file and empties File and the
        /// session list. It then recomputes the flag and lists, which leaves IsAllSelected false
        /// and SelectedPaths reading No file selected.
        /// </summary>
        private void RemoveAllFiles()
        {
            try
            {
                var result = MessageBox.Show(
                    "Are you sure you want to remove all files?",
                    GetObject.GetToolObject().GetToolName(),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information
                );

                if (result == MessageBoxResult.Yes)
                {
                    // Handlers are removed while the items are still reachable through File, since
                    // Clear drops them.
                    foreach (var item in File)
                        item.PropertyChanged -= FileItem_PropertyChanged;
                    File.Clear();
                    AppSessionState.SelectedFiles.Clear();
                    UpdateIsAllSelectedState();
                    UpdateSelectedPaths();
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in RemoveAllFiles: " + ex);
            }
        }

        /// <summary>
        /// Recomputes IsAllSelected from the files. It writes _isAllSelected directly because the
        /// property setter copies its value onto every file. For example, with three files checked
        /// and one then unchecked, going through the setter with false would uncheck the other two.
        /// </summary>
        private void UpdateIsAllSelectedState()
        {
            try
            {
                // An empty list counts as not all selected, and this branch raises the
                // notification even when the flag was already false.
                if (File.Count == 0)
                {
                    _isAllSelected = false;
                    OnPropertyChanged(nameof(IsAllSelected));
                    return;
                }

                bool allSelected = File.All(f => f.IsSelected);

                // With files present, a notification is raised only when the value actually flips.
                if (_isAllSelected != allSelected)
                {
                    _isAllSelected = allSelected;
                    OnPropertyChanged(nameof(IsAllSelected));
                }

            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in UpdateIsAllSelectedState: " + ex.Message);
            }
        }

        /// <summary>
        /// Extensions accepted for conversion, with the leading dot and compared ignoring case. The
        /// same set, comma-joined, is what the user is shown when a checked file's extension is not
        /// in it.
        /// </summary>
        private static readonly HashSet<string> AllowedExtensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".pdf", ".dotm", ".docx", ".doc", ".dot", ".dotx", ".docm",
            ".xls", ".xlsx",".xlsm", ".xltx",".xlsb", ".xlt", ".xltm",
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".svg", ".webp",
            ".oxps", ".tif", ".tiff",
            ".odt", ".ods", ".csv", ".epub",
            ".ppt", ".pptx", ".rtf", ".txt", ".tsv",".ico",".xps"
        };

        /// <summary>
        /// Opens the converter page for the checked files after the licence checks. The free
        /// version always stops at a purchase prompt. The demo version stops when
        /// DemoLimit.ReturnCount() is already 5 or more, or when more than 5 files are checked; for
        /// example, with a count of 2 and 6 checked files the second demo prompt appears. In each
        /// prompt, OK opens the buy link.
        /// </summary>
        private void OpenConverterPage()
        {
            try
            {

                if (m_ToolVersion == ToolVersion.FreeToolVersion)
                {
                    var result = System.Windows.Forms.MessageBox.Show(
                        "To continue viewing and converting XPS and OXPS files, please upgrade the software to unlock all features " +
                        "\n\nDo you want to buy now?",
                            GetObject.GetToolObject().GetToolName(),
                        System.Windows.Forms.MessageBoxButtons.OKCancel,
                        System.Windows.Forms.MessageBoxIcon.Information
                    );

                    if (result == System.Windows.Forms.DialogResult.OK)
                    {
                        // With UseShellExecute the shell opens the link with its default handler.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = GetObject.GetToolObject().GetBuyLink(),
                            UseShellExecute = true
                        });
                    }
                    return;
                }

                // Reached by every version except free, so the previous preview folder is removed
                // even if a demo check below returns early; a delete failure is only logged.
                if (!string.IsNullOrWhiteSpace(AppSessionState.PreviewPath) &&
                    Directory.Exists(AppSessionState.PreviewPath))
                {
                    try
                    {
                        Directory.Delete(AppSessionState.PreviewPath, true);
                    }

                    catch (Exception ex)
                    {
                        _logger.WriteLog("[OXPS] Previous temp cleanup failed: " + ex);
                    }
                }

                // Checked files taken once and reused by the demo limit, the empty check, the
                // extension check and the converter page.
                var selectedFiles = File.Where(f => f.IsSelected).ToList();
                if (m_ToolVersion == ToolVersion.demo)
                {
                    if (Document_Viewer.Services.DemoLimit.ReturnCount() >= 5)
                    {
                        var result = System.Windows.Forms.MessageBox.Show(
                        "You are currently using the free version. Printing and conversion features are only available in the licensed version.\n\nDo you want to buy now?",
                         GetObject.GetToolObject().GetToolName(),
                       System.Windows.Forms.MessageBoxButtons.OKCancel,
                            System.Windows.Forms.MessageBoxIcon.Information
                        );

                        if (result == System.Windows.Forms.DialogResult.OK)
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = GetObject.GetToolObject().GetBuyLink(),
                                UseShellExecute = true
                            });
                        }
                        return;
                    }
                    if (selectedFiles.Count > 5)
                    {
                       var result = System.Windows.Forms.MessageBox.Show(
                        "You are currently using the free version. Conversion is limited to 5 files in the demo version.\n\nDo you want to buy now?",
                            GetObject.GetToolObject().GetToolName(),
                        System.Windows.Forms.MessageBoxButtons.OKCancel,
                        System.Windows.Forms.MessageBoxIcon.Information
                        );

                        if (result == System.Windows.Forms.DialogResult.OK)
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = GetObject.GetToolObject().GetBuyLink(),
                                UseShellExecute = true
                            });
                        }
                        return;
                    }
                }

                // Runs after the demo limits, so a demo user with nothing checked and a count
                // under 5 gets this message rather than a purchase prompt.
                if (!selectedFiles.Any())
                {
                    MessageBox.Show("Please select at least one file.", GetObject.GetToolObject().GetToolName(),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Matches each checked file's Extension against AllowedExtensions, ignoring case.
                var notSupported = selectedFiles.Where(f => !AllowedExtensions.Contains(f.Extension)).ToList();
                if (notSupported.Any())
                {
                    MessageBox.Show(
                        "Only these extensions are supported:\n\n" +
                        string.Join(", ", AllowedExtensions),
                        GetObject.GetToolObject().GetToolName(),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }


                // Only the limited version passes every checked file; any other version that gets
                // here passes at most five. For example, 8 checked files give the converter 8
                // under limited and 5 otherwise.
                var bool_include = true;
                if (m_ToolVersion == ToolVersion.limited)
                {
                    bool_include = false;
                }

                // Schedule UI navigation
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var existingWindow = Application.Current.Windows
                        .OfType<ProgramMainWindow>()
                        .FirstOrDefault();

                    if (existingWindow == null)
                    {
                        existingWindow = new ProgramMainWindow();
                        existingWindow.Closing += WindowCloseHelper.Window_Closing;
                        existingWindow.Show();
                    }

                    if (existingWindow.WindowState == WindowState.Minimized)
                        existingWindow.WindowState = WindowState.Normal;

                    // Take(5) keeps list order, so the first five checked files in File are the
                    // ones passed on.
                    ObservableCollection<FileItem> selectedFile = bool_include
                    ? new ObservableCollection<FileItem>(selectedFiles.Take(5))
                    : new ObservableCollection<FileItem>(selectedFiles);
                    existingWindow.OpenPage(new DocumentConverterr(selectedFile));

                    existingWindow.Activate();
                    existingWindow.Topmost = true;
                    existingWindow.Topmost = false;
                });


            }
            catch (Exception ex)
            {
                // Any failure in the checks or the navigation shows a generic message and logs the
                // full exception.
                MessageBox.Show("Something went wrong.",
                       GetObject.GetToolObject().GetToolName(), MessageBoxButton.OK, MessageBoxImage.Information);
                _logger.WriteLog("Error in OpenConverterPage: " + ex);
            }

        }
    }
}
