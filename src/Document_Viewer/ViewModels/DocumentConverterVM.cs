/*
 * Drives a WPF conversion page: it holds the uploaded files with their tick boxes, offers
 * target-format categories chosen by the configured tool index, lets the user pick an output
 * folder, and converts the ticked files in a background batch. Setting SelectedFile rebuilds
 * Categories, and ConvertFiles takes the first ticked category's extension as the single target
 * for the whole batch. ConvertFiles first applies license gates based on m_ToolVersion, then runs
 * ConvertSingle on each file it processes, judges success by finding a new output file, and
 * records an audit entry and a ConversionResult. StopConversion cancels the token source that
 * ConvertFiles created, and PublishResultsAsync moves the gathered rows into ConvertedFolders and
 * writes the report that OpenLogReport opens.
 */
using Document_Viewer.Commands;
using Document_Viewer.Models;
using Document_Viewer.Services;
using Document_Viewer.ViewModels.Converters;
using Document_Viewer.Views;
using DocumentOprations.Models;
using DocumentOprations.Services;
using LicenseApi;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using static ApplicationConfig.GetObject;

namespace Document_Viewer.ViewModels
{
    /// <summary>
    /// Every bindable property raises PropertyChanged through OnPropertyChanged after storing its
    /// value. The computed ones (IsUiEnabled, SelectedFilesCount, IsAnyFileSelected, HasReport)
    /// have no setter, so the members they depend on raise their names for them.
    /// </summary>
    public class DocumentConvertervm : INotifyPropertyChanged
    {
        /// <summary>
        /// Text form of the license status, set only in RefreshLicenseStatus. It stays null until
        /// the first LicenseChanged notification, even though m_ToolVersion is already filled in
        /// the constructor.
        /// </summary>
        public string? toolversion
        {
            get => _toolversion;
            set { _toolversion = value; OnPropertyChanged(nameof(toolversion)); }
        }

        /// <summary>
        /// License level read in the constructor and again on each license change. The gates at the
        /// start of ConvertFiles, the checks inside its per-file loop and the converters it is
        /// handed to all read this field.
        /// </summary>
        private LicenseApi.ToolVersion m_ToolVersion;
        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public RelayCommandGeneric<string> ViewFolderCommand { get; set; } = null!;
        public RelayCommand ClearSelectionCommand { get; }

        private readonly LogGenerator _logger;
        private string? _toolversion;
        private bool _isLoading = false;
        /// <summary>
        /// Skips notification when the value is unchanged. On a change it also raises IsUiEnabled,
        /// because that property is computed from the same field and has no setter of its own.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
                OnPropertyChanged(nameof(IsUiEnabled));
            }
        }

        public bool IsUiEnabled => !_isLoading;
        /// <summary>
        /// Set false when a batch starts, and set by the finally block of ConvertFiles to true
        /// unless the batch was stopped. Unlike IsLoading, it raises PropertyChanged even when the
        /// value is the same.
        /// </summary>
        private bool _isProcessingFinished = false;
        public bool IsProcessingFinished
        {
            get => _isProcessingFinished;
            set
            {
                _isProcessingFinished = value;
                OnPropertyChanged(nameof(IsProcessingFinished));
            }
        }

        /// <summary>
        /// Cleared while a batch runs and restored by the finally block of ConvertFiles, which runs
        /// however that method ends.
        /// </summary>
        private bool _canConvert = true;
        public bool CanConvert
        {
            get => _canConvert;
            set
            {
                _canConvert = value;
                OnPropertyChanged(nameof(CanConvert));
            }
        }
        public RelayCommand Previous { get; }
        /// <summary>
        /// Target format groups rebuilt by LoadFileTypes. ConvertFiles uses the SelectedExtension
        /// of the first category, in list order, whose IsSelected is true.
        /// </summary>
        public ObservableCollection<FormatCategory> Categories { get; set; } = new ObservableCollection<FormatCategory>();
        /// <summary>
        /// History rows. PublishResultsAsync inserts each batch at the front, while
        /// AddFolderToHistory appends to the end.
        /// </summary>
        public ObservableCollection<ConversionResult> ConvertedFolders { get; set; } = new ObservableCollection<ConversionResult>();
        private readonly Dictionary<string, List<FileTypeItem>> _conversionMap;
        private FileTypeItem _selectedFileType = null!;
        private string? _outputFolder;

        public RelayCommand BrowseFolderCommand { get; }

        public RelayCommand OpenFolderCommand { get; }

        public RelayCommand ConvertCommand { get; }

        /// <summary>
        /// Prompts first, and cancels through _conversionCts only when the user answers Yes.
        /// </summary>
        public ICommand StopConversionCommand { get; }

        /// <summary>
        /// Report file path returned by the audit service after the last published batch;
        /// OpenLogReport and HasReport both depend on it.
        /// </summary>
        private string? _lastReportPath;

        /// <summary>
        /// The collection passed to the constructor is stored by reference, so UpdateFiles clearing
        /// and refilling it changes that same instance for every other holder of it.
        /// </summary>
        public ObservableCollection<FileItem> SelectedFiles { get; private set; }

        /// <summary>
        /// Starts empty. SetAllFileTypesSelection and FileTypeSelectionChanged walk it to keep
        /// IsAllSelected in step with its items.
        /// </summary>
        public ObservableCollection<FileTypeItem> FileTypes { get; set; }

        /// <summary>
        /// Prefers the extension returned by MimeDetectionService.DetectFileExtension and uses the
        /// path's own extension only when that result is null or blank. For example, a file named
        /// Scan.XPS with a blank detection result yields xps. Any exception is logged and yields an
        /// empty string, which ConvertFiles then passes on to FileFormatProvider.CanConvert.
        /// </summary>
        private string NormalizeExt(string path)
        {
            try
            {
                var actual = DocumentOprations.Services.MimeDetectionService.DetectFileExtension(path);
                var ext = string.IsNullOrWhiteSpace(actual) ? Path.GetExtension(path) : actual;
                // TrimStart gives the same result whether the extension arrives as .xps or xps.
                // The ?? covers a null from Path.GetExtension.
                return ext?.TrimStart('.').ToLowerInvariant() ?? "";
            }
            catch (Exception ex)
            {
                _logger.WriteLog(ex.ToString());
                return "";
            }
        }

        public FileTypeItem SelectedFileType
        {
            get => _selectedFileType;
            set
            {
                _selectedFileType = value;
                OnPropertyChanged(nameof(SelectedFileType));
            }
        }

        public string? OutputFolder
        {
            get => _outputFolder;
            set
            {
                _outputFolder = value;
                OnPropertyChanged(nameof(OutputFolder));
            }
        }
        /// <summary>
        /// Created in the constructor. RefreshLicenseStatus and the per-file Professional check in
        /// ConvertFiles both call it.
        /// </summary>
        private LicenseController? m_licenseController = null;
        /// <summary>
        /// Read once when the instance is created. ConvertFiles uses its module list to confirm
        /// that a module exists before a Professional batch.
        /// </summary>
        private ApplicationConfig.ITool m_ToolConfiguration = ApplicationConfig.GetObject.GetToolObject();
        private bool licenseCheck = false;
        /// <summary>
        /// The order of steps matters. The logger comes first so the catch can write to it. File
        /// handlers are hooked before IsAllFilesSelected is set, so the selection change below
        /// reaches OnFileItemPropertyChanged through whatever notifications FileItem raises. An
        /// exception is logged, and any command not yet assigned stays null.
        /// </summary>
        public DocumentConvertervm(ObservableCollection<FileItem> files)
        {
            try
            {
                _logger = new LogGenerator("DocumentConverter");
                // Initialize License Controller
                m_licenseController = new LicenseController(
                    ApplicationConfig.GetObject.GetToolObject().GetToolIndex(),
                    ApplicationConfig.GetObject.GetToolObject().GetToolName());

                LicenseStateNotifier.LicenseChanged += RefreshLicenseStatus;
                // Seeds m_ToolVersion before any LicenseChanged event; RefreshLicenseStatus passes
                // the same argument again.
                this.m_ToolVersion = m_licenseController.GetLicenceStatus(15);
                SelectedFiles = files;
                HookFileSelectionChanged();

                // _isAllFilesSelected starts false, so this always passes the setter's equality
                // check and ticks every file in the list.
                IsAllFilesSelected = true;
                Previous = new RelayCommand(GoPrevious);
                ConvertCommand = new RelayCommand(ConvertFiles);
                ViewHistoryCommand = new RelayCommand(OpenLogReport);
                FileTypes = new ObservableCollection<FileTypeItem>();
                StopConversionCommand = new RelayCommand(_ => StopConversion());
                IsLoading = false;
                IsProcessingFinished = false;
                CanConvert = true;
                ViewFolderCommand = new RelayCommandGeneric<string>(OpenFolder);
                // Unticks the files one at a time rather than through IsAllFilesSelected. If
                // FileItem raises PropertyChanged for IsSelected, each change runs
                // OnFileItemPropertyChanged, which recomputes the select-all flag and the counts.
                ClearSelectionCommand = new RelayCommand(() =>
                {
                    foreach (var f in SelectedFiles)
                    {
                        f.IsSelected = false;
                    }
                });
                BrowseFolderCommand = new RelayCommand(BrowseFolder);

                // Set first file as selected by default
                if (SelectedFiles != null && SelectedFiles.Count > 0)
                {
                    // Setting SelectedFile runs LoadFileTypes, the only place Categories is
                    // filled. With an empty list, Categories stays empty until UpdateFiles or a
                    // later selection sets a file.
                    SelectedFile = SelectedFiles[0];
                }


            }
            catch (Exception e)
            {
                _logger.WriteLog(e.ToString());
            }
        }


        /// <summary>
        /// Runs the refresh synchronously on the dispatcher, so a caller on a worker thread waits
        /// for it. Replacing m_ToolVersion here means a batch started afterwards sees the new
        /// level. Failures, including a null Application.Current or a null controller, are logged
        /// with the message only.
        /// </summary>
        public void RefreshLicenseStatus()
        {
            try
            {
                // Ensure update happens on UI thread
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    m_ToolVersion = m_licenseController.GetLicenceStatus(15);
                    toolversion = m_ToolVersion.ToString();

                    // If any visibility or demo limits are bound, fire property changes
                    OnPropertyChanged(nameof(toolversion));
                });
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in RefreshLicenseStatus: " + ex.Message);
            }
        }

        public RelayCommand OpenFileCommand { get; }

        public RelayCommand ViewHistoryCommand { get; }

        /// <summary>
        /// Also raises HasReport, since that property is computed from this path.
        /// </summary>
        public string? LastReportPath
        {
            get => _lastReportPath;
            set { _lastReportPath = value; OnPropertyChanged(nameof(LastReportPath)); OnPropertyChanged(nameof(HasReport)); }
        }

        /// <summary>
        /// Computed from the tool index on every read, with no change notification. This label and
        /// the two below change wording only when the index is 58.
        /// </summary>
        public string ConvertToText
        {
            get
            {
                return ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 58 ? "Extract To" : "Convert To";
            }
        }
        public string ConvertHistory
        {
            get
            {
                return ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 58 ? "Extract History" : "Conversion History";
            }
        }
        public string Convertbtn
        {
            get
            {
                return ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 58 ? "Extract" : "Convert";
            }
        }
        /// <summary>
        /// When no batch has produced a report yet, or the report file has since been removed,
        /// shows an information box and stops. Otherwise the report opens in whatever program the
        /// shell associates with its extension.
        /// </summary>
        private void OpenLogReport()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(LastReportPath) || !File.Exists(LastReportPath))
                {
                    System.Windows.MessageBox.Show("No conversion report found yet. Convert some files first.",
                     ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                     MessageBoxButton.OK,
                     MessageBoxImage.Information);
                    return;
                }
                Process.Start(new ProcessStartInfo { FileName = LastReportPath, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error opening log report: " + ex.Message);
            }
        }
        /// <summary>
        /// Checks the file system on every read, but bindings only re-read it when LastReportPath
        /// raises its change.
        /// </summary>
        public bool HasReport => !string.IsNullOrWhiteSpace(LastReportPath) && File.Exists(LastReportPath);

        /// <summary>Selects or clears all file types.</summary>
        private bool _isAllSelected;
        /// <summary>
        /// Changing it pushes the value to every FileTypes item. FileTypeSelectionChanged writes
        /// the backing field directly when a single item changes, so that path does not loop back
        /// into SetAllFileTypesSelection.
        /// </summary>
        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                if (_isAllSelected == value) return;
                _isAllSelected = value;
                OnPropertyChanged(nameof(IsAllSelected));
                SetAllFileTypesSelection(value);
            }
        }

        /// <summary>
        /// Subscribes every file currently in SelectedFiles. UpdateFiles removes these
        /// subscriptions before clearing, so a file dropped from the list no longer drives this
        /// view model.
        /// </summary>
        private void HookFileSelectionChanged()
        {
            foreach (var f in SelectedFiles)
                f.PropertyChanged += OnFileItemPropertyChanged;
        }

        /// <summary>
        /// Writes _isAllFilesSelected directly instead of going through IsAllFilesSelected, because
        /// that setter would push the value back onto every file. With three ticked files,
        /// unticking one makes All return false, and the setter would then untick the other two.
        /// </summary>
        private void OnFileItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName != nameof(FileItem.IsSelected)) return;

                // All returns true for an empty list, so the select-all box shows as ticked when
                // there are no files.
                _isAllFilesSelected = SelectedFiles.All(f => f.IsSelected);
                OnPropertyChanged(nameof(IsAllFilesSelected));

                OnPropertyChanged(nameof(SelectedFilesCount));
                OnPropertyChanged(nameof(IsAnyFileSelected));
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in OnFileItemPropertyChanged: " + ex.Message);
            }
        }

        /// <summary>
        /// Cleared while a batch runs. BrowseFolder returns early while it is false, so that
        /// command cannot change the output folder mid-batch.
        /// </summary>
        private bool _isVisible = true;

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value) return;
                _isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        /// <summary>Updates the list of uploaded files (e.g. when coming from the uploader page).</summary>
        public void UpdateFiles(ObservableCollection<FileItem> files)
        {
            // A null list is ignored and leaves the current files untouched. Each incoming file is
            // ticked and then hooked before it is added, and the select-all flag and counts are
            // raised once the whole list is in place.
            try
            {
                if (files == null) return;
                foreach (var f in SelectedFiles)
                {
                    f.PropertyChanged -= OnFileItemPropertyChanged;
                }
                SelectedFiles.Clear();
                foreach (var file in files)
                {
                    file.IsSelected = true; // All selected by default
                    file.PropertyChanged += OnFileItemPropertyChanged;
                    SelectedFiles.Add(file);
                }
                // If the flag was already true, the setter returns at once. Otherwise its loop
                // re-ticks files that are already ticked. Either way the flag ends true and the
                // files stay selected.
                IsAllFilesSelected = true;
                OnPropertyChanged(nameof(SelectedFiles));
                OnPropertyChanged(nameof(SelectedFilesCount));
                OnPropertyChanged(nameof(IsAnyFileSelected));
                // Reselecting the first file rebuilds Categories through LoadFileTypes. That
                // resets every category's IsSelected and SelectedExtension to the defaults written
                // there, discarding any earlier choice.
                if (SelectedFiles.Count > 0)
                {
                    SelectedFile = SelectedFiles[0];
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in UpdateFiles: " + ex.Message);
            }
        }

        /// <summary>
        /// Assigns the value to each item in turn. An exception stops the loop part way and is only
        /// logged, leaving the earlier items changed and the later ones not.
        /// </summary>
        private void SetAllFileTypesSelection(bool isSelected)
        {
            try
            {
                foreach (var fileType in FileTypes)
                {
                    fileType.IsSelected = isSelected;
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in SetAllFileTypesSelection: " + ex.Message);
            }
        }

        private bool _isAllFilesSelected;
        /// <summary>
        /// Changing it ticks or unticks every file. An unchanged value returns before the loop, so
        /// repeated sets with the same value do nothing.
        /// </summary>
        public bool IsAllFilesSelected
        {
            get => _isAllFilesSelected;
            set
            {
                if (_isAllFilesSelected == value) return;
                _isAllFilesSelected = value;
                OnPropertyChanged(nameof(IsAllFilesSelected));

                foreach (var f in SelectedFiles)
                    f.IsSelected = value;
            }
        }


        /// <summary>
        /// Both are computed on each read and return 0 or false when SelectedFiles is null.
        /// Bindings refresh them only through the explicit notifications sent by
        /// OnFileItemPropertyChanged and UpdateFiles.
        /// </summary>
        public int SelectedFilesCount =>
            SelectedFiles?.Count(f => f.IsSelected) ?? 0;

        public bool IsAnyFileSelected =>
            SelectedFiles?.Any(f => f.IsSelected) ?? false;

        /// <summary>
        /// Mirrors OnFileItemPropertyChanged for file types. Only IsSelected changes count, and the
        /// backing field is written directly so that IsAllSelected's setter, which would overwrite
        /// every item, is bypassed.
        /// </summary>
        private void FileTypeSelectionChanged(object? sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == nameof(FileTypeItem.IsSelected))
                {
                    _isAllSelected = FileTypes.All(x => x.IsSelected);
                    OnPropertyChanged(nameof(IsAllSelected));
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in FileTypeSelectionChanged: " + ex.Message);
            }
        }

        private FileItem _selectedFile = null!;

        /// <summary>
        /// Each assignment, even of the same file, rebuilds Categories through LoadFileTypes. The
        /// chosen file is passed along but not read there, so the format list depends only on the
        /// tool index.
        /// </summary>
        public FileItem SelectedFile
        {
            get => _selectedFile;
            set
            {
                _selectedFile = value;
                OnPropertyChanged(nameof(SelectedFile));
                LoadFileTypes(_selectedFile);
            }
        }

        /// <summary>
        /// Clears Categories and refills it from a fixed table chosen by the tool index that
        /// ApplicationConfig reports. Indices 51 and 57 share one list, and any index without a
        /// branch of its own gets the general list in the final else. In every list the first
        /// category is created with IsSelected true, so ConvertFiles has a target without any user
        /// action.
        /// </summary>
        private void LoadFileTypes(FileItem file)
        {
            try
            {
                Categories.Clear();
                if (ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 35)
                {
                    Categories.Add(new FormatCategory
                    {
                        Name = "Document",
                        IsSelected = true,
                        Extensions = new ObservableCollection<string> { "DOCX", "DOC", "RTF", "TXT" },
                        SelectedExtension = "DOCX"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Spreadsheet",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "XLSX", "ODS", "CSV", "XLTM", "XLSB", "XLSM", "XLT" },
                        SelectedExtension = "XLSX"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Presentation",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "PPTX" },
                        SelectedExtension = "PPTX"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Image",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "JPG", "JPEG", "PNG", "BMP", "GIF", "TIFF", "SVG", "TIF" },
                        SelectedExtension = "JPG"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Ebook",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "EPUB" },
                        SelectedExtension = "EPUB"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Web & Markup",
                        IsSelected = false,

                        Extensions = new ObservableCollection<string> { "HTML" },
                        SelectedExtension = "HTML"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Other",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "XPS" },
                        SelectedExtension = "XPS"
                    });
                }
                else if (ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 38)
                {
                    Categories.Add(new FormatCategory
                    {
                        Name = "Word",
                        IsSelected = true,
                        Extensions = new ObservableCollection<string> { "DOCX", "DOC", "DOCM", "DOT", "DOTM", "DOTX" },
                        SelectedExtension = "DOCX"
                    });
                }
                else if (ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 39)
                {
                    Categories.Add(new FormatCategory
                    {
                        Name = "Adobe Acrobat",
                        IsSelected = true,
                        Extensions = new ObservableCollection<string> { "PDF" },
                        SelectedExtension = "PDF"
                    });
                }
                else if (ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 44)
                {
                    Categories.Add(new FormatCategory
                    {
                        Name = "Adobe Acrobat",
                        IsSelected = true,
                        Extensions = new ObservableCollection<string> { "PDF" },
                        SelectedExtension = "PDF"
                    });
                }
                else if (ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 37)
                {
                    Categories.Add(new FormatCategory
                    {
                        Name = "Adobe Acrobat",
                        IsSelected = true,
                        Extensions = new ObservableCollection<string> { "PDF" },
                        SelectedExtension = "PDF"
                    });
                    Categories.Add(new FormatCategory
                    {
                        Name = "Image",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "JPG", "JPEG", "PNG", "BMP", "GIF", "TIFF", "TIF" },
                        SelectedExtension = "JPG"
                    });
                }
                else if (ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 58)
                {
                    Categories.Add(new FormatCategory
                    {
                        Name = "Image",
                        IsSelected = true,
                        Extensions = new ObservableCollection<string> { "JPG", "JPEG", "PNG", "BMP", "GIF", "TIFF", "TIF" },
                        SelectedExtension = "JPG"
                    });
                    Categories.Add(new FormatCategory
                    {
                        Name = "TXT",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "TXT" },
                        SelectedExtension = "TXT"
                    });
                }
                else if (ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 53)
                {
                    Categories.Add(new FormatCategory
                    {
                        Name = "Adobe Acrobat",
                        IsSelected = true,
                        Extensions = new ObservableCollection<string> { "PDF" },
                        SelectedExtension = "PDF"
                    });

                    // Sets no IsSelected, so it starts with FormatCategory's default. Its
                    // extension text PDF (OCR) is the exact string ConvertFiles compares against
                    // and maps to a .pdf output.
                    Categories.Add(new FormatCategory
                    {
                        Name = "OCR PDF",
                        Extensions = new ObservableCollection<string> { "PDF (OCR)" },
                        SelectedExtension = "PDF (OCR)"
                    });
                }
                else if (ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 51 ||
                ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 57
                )
                {
                    Categories.Add(new FormatCategory
                    {
                        Name = "Adobe Acrobat",
                        IsSelected = true,
                        Extensions = new ObservableCollection<string> { "PDF" },
                        SelectedExtension = "PDF"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "OCR PDF",
                        Extensions = new ObservableCollection<string> { "PDF (OCR)" },
                        SelectedExtension = "PDF (OCR)"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Image",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "JPG", "JPEG", "PNG", "BMP", "GIF", "TIFF", "TIF" },
                        SelectedExtension = "JPG"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Presentation",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "PPTX", "PPT" },
                        SelectedExtension = "PPTX"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Document",
                        Extensions = new ObservableCollection<string> { "DOCX", "DOC", "DOCM", "DOT", "DOTM", "DOTX","TXT", "RTF", "ODT" },
                        SelectedExtension = "DOCX"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Spreadsheet",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "XLSX", "XLS", "CSV", "TSV", "XLSM", "XLSB", "XLTM", "XLTX", "XLAM" },
                        SelectedExtension = "XLSX"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Web & Markup",
                        Extensions = new ObservableCollection<string> { "HTML" },
                        SelectedExtension = "HTML"
                    });

                }
                else if (ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 45)
                {
                    Categories.Add(new FormatCategory
                    {
                        Name = "Adobe Acrobat",
                        IsSelected = true,
                        Extensions = new ObservableCollection<string> { "PDF" },
                        SelectedExtension = "PDF"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Spreadsheet",
                        Extensions = new ObservableCollection<string> { "XLSX", "XLS", "ODS", "CSV", "TSV", "XLSM", "XLSB", "XLTM", "XLTX", "XLAM" },
                        SelectedExtension = "XLSX"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Document",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "DOCX", "TXT" },
                        SelectedExtension = "DOCX"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Microsoft XPS",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "XPS" },
                        SelectedExtension = "XPS"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Web & Markup",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "HTML", "JSON" },
                        SelectedExtension = "HTML"
                    });




                }
                else
                {
                    Categories.Add(new FormatCategory
                    {
                        Name = "Document",
                        IsSelected = true,
                        Extensions = new ObservableCollection<string> { "DOCX", "DOC", "DOCM", "DOT", "DOTM", "ODT", "RTF", "TXT", "DOTX" },
                        SelectedExtension = "DOCX"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Spreadsheet",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "XLSX", "XLS", "ODS", "CSV", "TSV", "XLSM", "XLSB", "XLTM", "XLTX", "XLAM" },
                        SelectedExtension = "XLSX"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Presentation",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "PPTX", "PPT" },
                        SelectedExtension = "PPTX"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Adobe Acrobat",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "PDF" },
                        SelectedExtension = "PDF"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Image",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "JPG", "JPEG", "PNG", "BMP", "GIF", "TIFF", "SVG" },
                        SelectedExtension = "JPG"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Ebook",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "EPUB" },
                        SelectedExtension = "EPUB"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Web & Markup",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "HTML" },
                        SelectedExtension = "HTML"
                    });

                    Categories.Add(new FormatCategory
                    {
                        Name = "Microsoft XPS",
                        IsSelected = false,
                        Extensions = new ObservableCollection<string> { "XPS" },
                        SelectedExtension = "XPS"
                    });
                }

            }
            catch (Exception ex)
            {
                _logger.WriteLog(ex.Message);
            }
        }

        /// <summary>Opens a folder browser to select output folder.</summary>
        private void BrowseFolder()
        {
            // Does nothing while a batch runs, because IsVisible is false then. Cancelling the
            // dialog leaves OutputFolder as it was, and the using declaration disposes the dialog
            // when the method returns.
            try
            {
                if (!IsVisible) return;
                using var dialog = new FolderBrowserDialog
                {
                    Description = "Select Output Folder",
                    UseDescriptionForTitle = true
                };
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    OutputFolder = dialog.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in BrowseFolder: " + ex.Message);
            }
        }

        /// <summary>
        /// Re-enters itself on the UI thread when called from another thread, because the window
        /// lookup and creation below must run on the dispatcher's thread. Without an
        /// Application.Current there is nothing to navigate, so it returns.
        /// </summary>
        private void GoPrevious()
        {
            try
            {
                if (System.Windows.Application.Current == null) return;

                // Marshal to UI thread if needed
                if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(GoPrevious);
                    return;
                }

                // Reuse existing main window if open to avoid spawning multiple top-level windows
                var existing = System.Windows.Application.Current.Windows
                    .OfType<Window>()
                    .FirstOrDefault(w => w is ProgramMainWindow);

                if (existing is not ProgramMainWindow mainWindow)
                {
                    mainWindow = new ProgramMainWindow();
                    mainWindow.Show();
                }

                // Restore from minimized if needed
                if (mainWindow.WindowState == WindowState.Minimized)
                    mainWindow.WindowState = WindowState.Normal;

                // Navigate current viewer to ViewerPage
                mainWindow.OpenPage(new Views.ViewerPage(AppSessionState.SelectedFiles));
                mainWindow.Show();
                mainWindow.Activate();
                // Switching Topmost on and then straight off raises the window above the others
                // once, without leaving it pinned on top.
                mainWindow.Topmost = true;
                mainWindow.Topmost = false;
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in GoPrevious: " + ex.Message);
            }
        }

        /// <summary>Opens the given folder in Windows Explorer.</summary>
        private void OpenFolder(string? path)
        {
            // Blank input is ignored. A file path is reduced to its folder, so a row pointing at
            // out\Report.pdf opens out. A path that is neither an existing file nor an existing
            // folder produces an information box that names it.
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                if (File.Exists(path))
                {
                    path = Path.GetDirectoryName(path);
                }
                if (Directory.Exists(path))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = path,
                        UseShellExecute = true
                    });
                }
                else
                {
                    System.Windows.MessageBox.Show($"The selected folder could not be found:\n\n{path}\n\nPlease check that the folder exists and try again.",
                        ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in OpenFolder: " + ex.Message);
            }
        }
        /// <summary>Adds a history entry by folder path (e.g. from uploader completed packages).</summary>
        public void AddFolderToHistory(string path, string Status, string? fileName = null)
        {
            // Appends to the end of ConvertedFolders, unlike PublishResultsAsync, which inserts at
            // the front. Without fileName, the last path segment is used, so a path ending in a
            // separator gives an empty name. The row carries no SourcePath, TargetFormat or
            // ErrorMessage.
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                ConvertedFolders.Add(new ConversionResult
                {
                    FileName = fileName ?? Path.GetFileName(path),
                    DestinationPath = path,
                    OutputPath = path,
                    Status = Status,
                    ConvertedOn = DateTime.Now
                });
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in AddFolderToHistory: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false rather than throwing for any failure, including an unsupported pair; a stop
        /// is thrown on. The caller then records the file as failed unless an output file is found.
        /// </summary>
        private bool ConvertSingle(string filePath, string ext, string format, string outputFolder,
                           string password, int fileSize,
                           System.Threading.CancellationToken cancellationToken = default)
        {
            // ConversionMatrix decides support first. A refused pair throws and is caught below as
            // false, the same outcome as a converter failure. Unless the tool index is 58, the
            // source must be xps or oxps, already lowercased by NormalizeExt; at 58,
            // ImageExtractor takes any source the matrix allows. ImageExtractor gets the password
            // but not the size or token, while XPSConverter gets the size and token but not the
            // password.
            try
            {
                if (!ConversionMatrix.IsSupported(ext, format))
                {
                    throw new NotSupportedException($"Conversion from {ext.ToUpper()} to {format.ToUpper()} is not possible.");
                }
                // The converters take a list, but here it always holds the single requested
                // format.
                var selectedFormats = new List<string> { format };

                if (ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 58)
                {
                    ImageExtractor.Convert(filePath, selectedFormats, outputFolder, m_ToolVersion, _logger, password);
                }
                else
                {
                    // Route to specialized converter based on source format
                    switch (ext)
                    {
                        case "xps":
                            XPSConverter.Convert(filePath, selectedFormats, outputFolder, m_ToolVersion, _logger, fileSize, cancellationToken);
                            break;
                        case "oxps":
                            XPSConverter.Convert(filePath, selectedFormats, outputFolder, m_ToolVersion, _logger, fileSize, cancellationToken);
                            break;
                        default:
                            throw new NotSupportedException($"Format '{ext}' is not supported.");
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.WriteLog($"Error converting file '{filePath}' to format '{format}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Only requests cancellation: the loop notices at its next token check, or when a
        /// converter observes the token. Before any batch has run the source is null, and the ?.
        /// makes the Yes answer do nothing.
        /// </summary>
        public void StopConversion()
        {
            var result = System.Windows.MessageBox.Show(
             "Are you sure you want to stop the conversion process?",
             ApplicationConfig.GetObject.GetToolObject().GetToolName(),
             MessageBoxButton.YesNo,
             MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                _conversionCts?.Cancel();
            }

        }

        /// <summary>
        /// Every ConvertFiles call creates a new source that replaces the previous one, so
        /// StopConversion targets the latest batch.
        /// </summary>
        private System.Threading.CancellationTokenSource? _conversionCts;

        /// <summary>
        /// Declared async void because it is bound to a command, and it catches every exception
        /// inside, since no caller can await it. The guards run on the UI thread and return early
        /// with a message. The per-file work runs inside Task.Run, and the finally block restores
        /// IsLoading, IsVisible and CanConvert on every exit.
        /// </summary>
        private async void ConvertFiles()
        {
            bool isCancelled = false;
            _conversionCts = new System.Threading.CancellationTokenSource();
            var token = _conversionCts.Token;

            var results = new List<ConversionResult>();
            var auditService = new ConversionAuditService();
            // Batch start time, used by the cancel handler to tell a partial output from this
            // batch apart from an older file of the same name.
            var startedAt = DateTime.Now;

            try
            {
                {
                    // Free and Basic licenses stop once DemoLimit's stored count reaches this
                    // value. The count grows by one for each Free conversion whose output file is
                    // found.
                    int maxLimit = 5;

                    // A Basic license is refused outright, with an offer to open the buy link,
                    // before any count is checked.
                    if (m_ToolVersion == LicenseApi.ToolVersion.Basic)
                    {
                        var result = System.Windows.Forms.MessageBox.Show(
                         "You are currently Demo expire version. Printing and conversion features are only available in the licensed version.\n\nDo you want to buy now?",
                         ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                         MessageBoxButtons.OKCancel,
                         MessageBoxIcon.Information);

                        if (result == DialogResult.OK)
                        {
                            Process.Start(new ProcessStartInfo { FileName = ApplicationConfig.GetObject.GetToolObject().GetBuyLink(), UseShellExecute = true });
                        }
                        return;
                    }

                    if (m_ToolVersion == LicenseApi.ToolVersion.Free || m_ToolVersion == LicenseApi.ToolVersion.Basic)
                    {
                        if (DemoLimit.ReturnCount() >= maxLimit)
                        {
                            var result = System.Windows.Forms.MessageBox.Show(
                             "You are currently using the free version. Printing and conversion features are only available in the licensed version.\n\nDo you want to buy now?",
                             ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                             MessageBoxButtons.OKCancel,
                             MessageBoxIcon.Information);

                            if (result == DialogResult.OK)
                            {
                                Process.Start(new ProcessStartInfo { FileName = ApplicationConfig.GetObject.GetToolObject().GetBuyLink(), UseShellExecute = true });
                            }
                            return;

                        }
                    }

                    token.ThrowIfCancellationRequested();
                    // Only ticked categories with a non-blank extension count, and the list keeps
                    // Categories order. Because fmt below is its first entry, ticking Document and
                    // Image in a list where Document comes first converts to the Document choice
                    // only.
                    var selectedFormats = Categories.Where(c => c.IsSelected).Select(c => c.SelectedExtension).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();

                    token.ThrowIfCancellationRequested();
                    // Empty when nothing is ticked. The selectedFormats check further down reports
                    // that case, after the license gates have run.
                    var fmt = selectedFormats.FirstOrDefault() ?? string.Empty;

                    // True for tool indices 51, 53 and 57. The first operand negates "neither 53
                    // nor 51", so it holds for 53 or 51, and the second operand adds 57. Those
                    // tools get the Free-license target limits, and every other index goes to the
                    // Professional checks in the else branch.
                    if (!(ApplicationConfig.GetObject.GetToolObject().GetToolIndex() != 53 && ApplicationConfig.GetObject.GetToolObject().GetToolIndex() != 51) || ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 57)
                    {
                        // Demo restriction: spreadsheet formats not allowed
                        if (m_ToolVersion == LicenseApi.ToolVersion.Free)
                        {
                            var spreadsheetFormats = new[] { "xlsx", "xls", "csv", "tsv", "xlsm", "xlsb", "xltm", "xltx", "xlam" };
                            // fmt holds the category's SelectedExtension, which is upper case in
                            // these lists, so it is lowercased before being compared with this
                            // lowercase array.
                            if (spreadsheetFormats.Contains(fmt.ToLower()))
                            {
                                var result = System.Windows.Forms.MessageBox.Show(
                                 "Demo Version does not allow conversion to spreadsheet formats (XLSX, XLS, CSV, TSV, etc.).\n\n" +
                                 "To export files into Excel or other spreadsheet formats, please upgrade to the Professional Version.\n\n" +
                                 "Do you want to buy now?",
                                 ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                                 System.Windows.Forms.MessageBoxButtons.OKCancel,
                                 System.Windows.Forms.MessageBoxIcon.Information);

                                if (result == System.Windows.Forms.DialogResult.OK)
                                {
                                    Process.Start(new
                                     ProcessStartInfo
                                    {
                                        FileName = ApplicationConfig.GetObject.GetToolObject().GetBuyLink(),
                                        UseShellExecute = true
                                    });
                                }
                                return;
                            }

                            // Demo restriction: PDF (OCR) output not allowed
                            if (fmt == "PDF (OCR)")
                            {
                                var result = System.Windows.Forms.MessageBox.Show(
                                    "PDF (OCR) is not available in the Demo version.\n" +
                                    "This feature is available in the Professional version.\n\n" +
                                    "Do you want to buy now?",
                                    ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                                    System.Windows.Forms.MessageBoxButtons.OKCancel,
                                    System.Windows.Forms.MessageBoxIcon.Information);

                                if (result == DialogResult.OK)
                                {
                                    System.Diagnostics.Process.Start(new ProcessStartInfo
                                    {
                                        FileName = ApplicationConfig.GetObject.GetToolObject().GetBuyLink(),
                                        UseShellExecute = true
                                    });
                                }
                                return;
                            }
                        }
                    }
                    else
                    {
                        // These checks run only for a Professional license. A Free license on a
                        // tool outside 51, 53 and 57 skips them and relies on the per-file limits
                        // in the loop.
                        if (this.m_ToolVersion == ToolVersion.Professional)
                        {
                            try
                            {
                                var tool = ApplicationConfig.GetObject.GetToolObject();
                                if (tool == null)
                                {
                                    System.Windows.MessageBox.Show("Tool configuration not found.", "License Error",
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }

                                int toolIndex = tool.GetToolIndex();
                                // Only the tool indices listed here may convert; any other index
                                // gets a message and the batch does not start.
                                if (toolIndex != 32 && toolIndex != 35 && toolIndex != 31 && toolIndex != 44 && toolIndex != 37 && toolIndex != 38 && toolIndex != 39 && toolIndex != 45 && toolIndex != 51 && toolIndex != 53 && toolIndex != 57 && toolIndex != 58)
                                {
                                    System.Windows.MessageBox.Show("Converter is not available for this License.", tool.GetToolName(),
                                        MessageBoxButton.OK, MessageBoxImage.Information);
                                    return;
                                }

                                // Checks only that the list is non-empty. Whether any file is
                                // ticked is checked later, for every license level.
                                if (SelectedFiles == null || SelectedFiles.Count == 0)
                                {
                                    System.Windows.MessageBox.Show("No files selected.", tool.GetToolName(),
                                        MessageBoxButton.OK, MessageBoxImage.Information);
                                    return;
                                }

                                if (m_licenseController == null)
                                {
                                    System.Windows.MessageBox.Show("License controller not initialized.", tool.GetToolName(),
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }

                                var modules = m_ToolConfiguration?.GetModuleList();
                                if (modules == null || modules.Count == 0)
                                {
                                    System.Windows.MessageBox.Show("License module configuration not found.", tool.GetToolName(),
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }

                                // Only the first module is checked, and the per-file license call
                                // in the loop also reads index 0 of the module list.
                                var module = modules[0];
                                if (module == null)
                                {
                                    System.Windows.MessageBox.Show("Invalid module configuration.", tool.GetToolName(),
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }
                            }
                            catch (System.OperationCanceledException)
                            {
                                // A stop is rethrown so that the outer handler treats it as a
                                // cancellation rather than a failed license validation.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                System.Windows.MessageBox.Show(
                                    "License validation failed.\n\n" + ex.Message,
                                    ApplicationConfig.GetObject.GetToolObject().GetToolName() ?? "License Error",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error
                                );

                                _logger.WriteLog("License validation failed: " + ex.Message);
                                return;
                            }
                        }
                    }
                    // The output folder and format checks come after the license gates, so an
                    // unlicensed user sees the upgrade prompt before these messages.
                    if (string.IsNullOrWhiteSpace(OutputFolder))
                    {
                        System.Windows.MessageBox.Show("Please select a destination folder.",
                        ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                        return;
                    }

                    if (selectedFormats.Any() == false)
                    {
                        System.Windows.MessageBox.Show("Please select at least one format.",
                        ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                        return;
                    }

                    // Targets refused per file in Free or Basic mode, compared without regard to
                    // case. Unlike the spreadsheet check above, this applies to every tool index
                    // and records a failed row for each file instead of stopping the batch.
                    var proFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
{
    "XLS", "XLSX", "CSV", "ODS", "EPUB","TSV","XLSM","XLSB","XLTM","XLTX","XLAM"
};
                    bool isDemoMode = m_ToolVersion == LicenseApi.ToolVersion.Free || m_ToolVersion == LicenseApi.ToolVersion.Basic;

                    // Get files that are both loaded AND selected (checkbox selected)
                    List<FileItem>? filesToConvert = SelectedFiles?.Where(f => f.IsSelected).ToList();
                    // filesToConvert is a copy taken with ToList, so ticking changes made during
                    // the run do not alter the batch. An empty copy stops here with a message.
                    if (filesToConvert == null || filesToConvert.Count == 0)
                    {
                        System.Windows.MessageBox.Show("Please select at least one file.",
                        ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                        return;
                    }
                    // The UI flags change only after every guard has passed, so an early return
                    // leaves the page usable. The finally block resets them however the method
                    // ends.
                    IsVisible = false;
                    IsLoading = true;
                    CanConvert = false;
                    IsProcessingFinished = false;

                    // Runs the loop on a thread-pool thread with the same token. If the token is
                    // already cancelled before the task starts, or the loop throws on it, the
                    // await rethrows OperationCanceledException to the outer handler. The results
                    // list and auditService are filled from that thread and read only after the
                    // await.
                    await Task.Run(() =>
                    {
                        foreach (var file in filesToConvert)
                        {
                            if (file == null)
                            {
                                continue;
                            }
                            // Checked before each file, so a stop between files ends the batch
                            // without starting the next one.
                            token.ThrowIfCancellationRequested();
                            try
                            {
                                // A return here leaves the lambda and so ends the whole batch, not
                                // just this file. The code after the await still publishes the
                                // rows gathered so far and shows the completion window.
                                if (m_ToolVersion == LicenseApi.ToolVersion.Basic)
                                {
                                    var result = System.Windows.Forms.MessageBox.Show(
                                        "The demo version limit has been reached. Upgrade to the Professional Version to continue converting files without restrictions.\n\nDo you want to buy now?",
                                        ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                                        MessageBoxButtons.OKCancel,
                                        MessageBoxIcon.Information);

                                    if (result == DialogResult.OK)
                                    {
                                        Process.Start(new ProcessStartInfo { FileName = ApplicationConfig.GetObject.GetToolObject().GetBuyLink(), UseShellExecute = true });
                                    }
                                    return;
                                }

                                if (m_ToolVersion == LicenseApi.ToolVersion.Free)
                                {
                                    // The count is re-read for each file and grows only when an
                                    // output is found. With a stored count of 3 and four files
                                    // that all succeed, the first two convert and raise it to 5.
                                    // The third meets the limit and gets the prompt and a failed
                                    // row, and the return ends the batch, so the fourth gets no
                                    // row.
                                    if (DemoLimit.ReturnCount() >= maxLimit)
                                    {
                                        var result = System.Windows.Forms.MessageBox.Show(
                                            "The demo version limit has been reached. Upgrade to the Professional Version to continue converting files without restrictions.\n\nDo you want to buy now?",
                                            ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                                            MessageBoxButtons.OKCancel,
                                            MessageBoxIcon.Information);

                                        if (result == DialogResult.OK)
                                        {
                                            Process.Start(new ProcessStartInfo { FileName = ApplicationConfig.GetObject.GetToolObject().GetBuyLink(), UseShellExecute = true });
                                        }

                                        auditService.AddEntry(file.FileName, file.FilePath, this.OutputFolder, fmt, false, "The demo version limit has been reached.");
                                        results.Add(new ConversionResult
                                        {
                                            FileName = file.FileName,
                                            SourcePath = file.FilePath,
                                            DestinationPath = this.OutputFolder,
                                            TargetFormat = fmt,
                                            Status = "Status Failed : View the History",
                                            OutputPath = this.OutputFolder,
                                            ErrorMessage = "The Demo Limit are reached.",
                                            ConvertedOn = DateTime.Now
                                        });
                                        return;
                                    }
                                }

                                var ext = NormalizeExt(file.FilePath);

                                try
                                {
                                    // With a Professional license, each file is registered with
                                    // the license controller under the first module. A
                                    // LicenseInvalid status records a failed row, using the
                                    // controller's message when it gave one, and moves on to the
                                    // next file instead of ending the batch.
                                    if (this.m_ToolVersion == ToolVersion.Professional)
                                    {
                                        string m_Message = string.Empty;

                                        ItemStatus itemStatus = m_licenseController.GetItemStatusOnAddItem(ApplicationConfig.GetObject.GetToolObject().GetModuleList()[0].ModuleId,
                                            ApplicationConfig.GetObject.GetToolObject().GetModuleList()[0].ModuleName, file.FilePath, ref m_Message);

                                        // The message is logged whenever it is non-empty, whatever
                                        // status came back.
                                        if (!String.IsNullOrEmpty(m_Message))
                                        {
                                            _logger.WriteLog(m_Message);
                                        }
                                        if (itemStatus == ItemStatus.LicenseInvalid)
                                        {
                                            string errorMsg = string.IsNullOrWhiteSpace(m_Message) ? "Conversion failed. Your license is either invalid, expired, or has exceeded its limit. Please renew your license." : m_Message;
                                            auditService.AddEntry(file.FileName, file.FilePath, this.OutputFolder, fmt, false, errorMsg);
                                            results.Add(new ConversionResult
                                            {
                                                FileName = file.FileName,
                                                SourcePath = file.FilePath,
                                                DestinationPath = this.OutputFolder,
                                                TargetFormat = fmt,
                                                Status = "Status Failed : View the History",
                                                OutputPath = this.OutputFolder,
                                                ErrorMessage = errorMsg,
                                                ConvertedOn = DateTime.Now
                                            });

                                            continue;
                                        }
                                    }

                                    // Checked for every file even though fmt is the same for the
                                    // whole batch, so in demo mode each file gets its own failed
                                    // row and audit entry.
                                    if (isDemoMode && proFormats.Contains(fmt))
                                    {
                                        auditService.AddEntry(file.FileName, file.FilePath, this.OutputFolder, fmt, false, "These features are available in the full version of the software");
                                        results.Add(new ConversionResult
                                        {
                                            FileName = file.FileName,
                                            SourcePath = file.FilePath,
                                            DestinationPath = this.OutputFolder,
                                            TargetFormat = fmt,
                                            Status = "Status Failed : View the History",
                                            OutputPath = this.OutputFolder,
                                            ErrorMessage = "Available only in the Professional Edition.",
                                            ConvertedOn = DateTime.Now
                                        });
                                        continue;
                                    }

                                    // FileFormatProvider's answer decides here. ConvertSingle then
                                    // applies ConversionMatrix as a separate, second test, which
                                    // returns false instead of producing this message.
                                    if (!FileFormatProvider.CanConvert(ext, fmt))
                                    {
                                        string err = $"Unsupported conversion: {ext.ToUpper()} → {fmt.ToUpper()}";
                                        auditService.AddEntry(file.FileName, file.FilePath, this.OutputFolder, fmt, false, err);
                                        results.Add(new ConversionResult
                                        {
                                            FileName = file.FileName,
                                            SourcePath = file.FilePath,
                                            DestinationPath = this.OutputFolder,
                                            TargetFormat = fmt,
                                            Status = "Status Failed : View the History",
                                            OutputPath = this.OutputFolder,
                                            ErrorMessage = err,
                                            ConvertedOn = DateTime.Now
                                        });
                                        continue;
                                    }

                                    int fileSize = 0;
                                    // A missing source file makes Length throw, and the generic
                                    // catch below records that file as failed.
                                    FileInfo fileInfo = new FileInfo(file.FilePath);
                                    long sizeInBytes = fileInfo.Length;
                                    // Size in whole megabytes, rounded up. 1,572,864 bytes is 1.5
                                    // MB and becomes 2, a 1-byte file becomes 1, and an empty file
                                    // stays 0.
                                    fileSize = (int)Math.Ceiling((double)sizeInBytes / (1024 * 1024));
                                    // PDF (OCR) writes a .pdf file.
                                    string outExt = fmt == "PDF (OCR)" ? "pdf" : fmt;
                                    // Files already there before this conversion are not its output.
                                    var existingOutputs = Directory.Exists(this.OutputFolder)
                                        ? Directory.EnumerateFiles(this.OutputFolder, $"*.{outExt}", SearchOption.AllDirectories).ToHashSet(StringComparer.OrdinalIgnoreCase)
                                        : new HashSet<string>();
                                    // ok only means ConvertSingle did not throw. Success is
                                    // decided below by looking for a new file, so a converter that
                                    // returns without writing anything still yields a failed row.
                                    bool ok = ConvertSingle(file.FilePath, ext, fmt!, this.OutputFolder!, file.Password, fileSize, token);
                                    // The converters log a stop and return, so a stop during this
                                    // file is raised here for the Cancelled branch below.
                                    token.ThrowIfCancellationRequested();
                                    // Stays false when ok is false, which sends the file to the
                                    // failed branch without scanning the folder.
                                    bool outputExists = false;
                                    if (ok)
                                    {
                                        // Check ALL formats (JPG/PNG/BMP/GIF/TIFF/SVG) in subfolders
                                        var imageFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "PNG", "JPG", "JPEG", "BMP", "GIF", "TIFF",
        "TIF", "SVG"
    };
                                        // baseName is matched as a prefix. For Invoice.xps, a new
                                        // Invoice (1).pdf counts, and so does a new Invoice2.pdf.
                                        string baseName = Path.GetFileNameWithoutExtension(file.FilePath);

                                        // For images: accept ANY file with this extension in subtree
                                        if (imageFormats.Contains(fmt))
                                        {
                                            // Image targets can land in subfolders under names
                                            // that differ from the source, so any new file with
                                            // that extension anywhere under the output folder
                                            // counts as output.
                                            outputExists = Directory
                                                .EnumerateFiles(this.OutputFolder, $"*.{outExt}",
                                                    SearchOption.AllDirectories)
                                                .Any(f => !existingOutputs.Contains(f));
                                        }
                                        else
                                        {
                                            // For non-images: a new root file of this name, or of
                                            // this name with the " (n)" that keeps an older one
                                            outputExists = Directory
                                               .EnumerateFiles(this.OutputFolder, $"*.{outExt}",
                                                   SearchOption.TopDirectoryOnly)
                                               .Any(f => !existingOutputs.Contains(f) && Path.GetFileNameWithoutExtension(f)
                                                   .StartsWith(baseName, StringComparison.OrdinalIgnoreCase));
                                        }
                                    }

                                    if (outputExists)
                                    {
                                        // Only a found output uses up a Free conversion, so
                                        // failed, refused and cancelled files leave DemoLimit
                                        // unchanged.
                                        if (m_ToolVersion == LicenseApi.ToolVersion.Free)
                                        {
                                            DemoLimit.IncrementCount();
                                        }
                                        // This looks for a new file with an exact base-name match
                                        // or a name that starts with the source base name. When
                                        // none is found, for example with image output in a
                                        // subfolder, the row falls back to the output folder path.
                                        var outputFile = Directory.EnumerateFiles(this.OutputFolder)
                                        .FirstOrDefault(f => !existingOutputs.Contains(f) && Path.GetExtension(f).Equals($".{outExt}", StringComparison.OrdinalIgnoreCase) && (Path.GetFileNameWithoutExtension(f).Equals(Path.GetFileNameWithoutExtension(file.FilePath), StringComparison.OrdinalIgnoreCase) || Path.GetFileNameWithoutExtension(f).
                                                              StartsWith(Path.GetFileNameWithoutExtension(file.FilePath), StringComparison.OrdinalIgnoreCase)));

                                        // The audit entry stores the output folder, while the
                                        // history row below points at the matched file when one
                                        // was found.
                                        auditService.AddEntry(file.FileName, file.FilePath, this.OutputFolder, fmt, true, "Conversion completed successfully.");
                                        results.Add(new ConversionResult
                                        {
                                            FileName = file.FileName,
                                            SourcePath = file.FilePath,
                                            DestinationPath = outputFile ?? this.OutputFolder,
                                            TargetFormat = fmt,
                                            Status = "Success",
                                            OutputPath = outputFile ?? this.OutputFolder,
                                            ErrorMessage = null,
                                            ConvertedOn = DateTime.Now
                                        });
                                    }
                                    else
                                    {
                                        // This row leaves ErrorMessage unset. The audit entry
                                        // carries the text "Conversion failed" instead.
                                        auditService.AddEntry(file.FileName, file.FilePath, this.OutputFolder, fmt, false, "Conversion failed");
                                        results.Add(new ConversionResult
                                        {
                                            FileName = file.FileName,
                                            SourcePath = file.FilePath,
                                            DestinationPath = this.OutputFolder,
                                            TargetFormat = fmt,
                                            Status = "Status Failed : View the History",
                                            OutputPath = this.OutputFolder,
                                            ConvertedOn = DateTime.Now
                                        });
                                    }
                                }
                                catch (Exception convErr) when (convErr is System.OperationCanceledException || token.IsCancellationRequested)
                                {
                                    // Cancelled mid-conversion: discard anything already written for this
                                    // file (no ghost output) and log it as Cancelled, not Failed.
                                    try
                                    {
                                        // The path is built from fmt as given, in the root of the
                                        // output folder, so only a file with that exact name is
                                        // removed and nested output is left in place. With the
                                        // two-second slack, a file last written one second before
                                        // startedAt is deleted, while one written five seconds
                                        // before is kept.
                                        string partial = Path.Combine(this.OutputFolder!, $"{Path.GetFileNameWithoutExtension(file.FilePath)}.{fmt}");
                                        if (File.Exists(partial) && File.GetLastWriteTime(partial) >= startedAt.AddSeconds(-2))
                                            File.Delete(partial);
                                    }
                                    catch { }

                                    auditService.AddEntry(file.FileName, file.FilePath, this.OutputFolder, fmt, false, "Conversion cancelled by user.");
                                    results.Add(new ConversionResult
                                    {
                                        FileName = file.FileName,
                                        SourcePath = file.FilePath,
                                        DestinationPath = this.OutputFolder,
                                        TargetFormat = fmt,
                                        Status = "Cancelled",
                                        OutputPath = this.OutputFolder,
                                        ErrorMessage = "Conversion cancelled by user.",
                                        ConvertedOn = DateTime.Now
                                    });
                                    // An OperationCanceledException passes through the outer catch
                                    // and ends the task. Any other exception caught here only
                                    // because the token was set lands in the outer generic catch,
                                    // and the token check at the next file then ends the loop.
                                    throw;
                                }
                                catch (Exception convErr)
                                {
                                    // Any other error fails only this file, and the loop carries
                                    // on with the next one.
                                    _logger.WriteLog($"Error converting file '{file.FileName}' to format '{fmt}': {convErr.Message}");

                                    auditService.AddEntry(file.FileName, file.FilePath, this.OutputFolder, fmt, false, convErr.Message);
                                    results.Add(new ConversionResult
                                    {
                                        FileName = file.FileName,
                                        SourcePath = file.FilePath,
                                        DestinationPath = this.OutputFolder,
                                        TargetFormat = fmt,
                                        Status = "Status Failed : View the History",
                                        OutputPath = this.OutputFolder,
                                        ErrorMessage = convErr.Message,
                                        ConvertedOn = DateTime.Now
                                    });
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // Lets a stop get past the generic catch below, which would
                                // otherwise record it as a failure and continue.
                                throw;
                            }
                            catch (Exception errRes)
                            {
                                // Catches errors from the license-limit section before the inner
                                // try, as well as non-cancel errors rethrown by the cancel
                                // handler. Its row carries only the name, status and message, and
                                // no audit entry is added.
                                results.Add(new ConversionResult
                                {
                                    FileName = file.FileName,
                                    Status = "Status Failed : View the History",
                                    ErrorMessage = errRes.Message
                                });
                                _logger.WriteLog("Error processing file '" + file.FileName + "': " + errRes.Message);
                            }
                        }
                    }, token);
                    // Publishing happens before the flags are reset and before the modal
                    // completion window, so the history already shows this batch when the window
                    // opens.
                    await PublishResultsAsync(results, auditService);

                    IsLoading = false;
                    IsVisible = true;
                    CanConvert = true;
                    IsProcessingFinished = true;

                    // ShowDialog keeps ConvertFiles suspended here until the window closes. The
                    // finally block then applies the same flag values again.
                    var popup = new ConversionCompleteWindow(this.OutputFolder!)
                    {
                        Owner = System.Windows.Application.Current.MainWindow,   // important for centering
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };

                    popup.ShowDialog();
                }
            }
            catch (OperationCanceledException)
            {
                // Marks the run as stopped, so the finally block leaves IsProcessingFinished
                // false. No completion window is shown on this path.
                isCancelled = true;
                _logger.WriteLog("Conversion cancelled by user.");

                // Save + publish whatever completed BEFORE the stop, so the History shows
                // valid rows (with correct paths) instead of empty ones.
                try
                {
                    // If nothing was gathered, PublishResultsAsync returns early and
                    // LastReportPath keeps the previous batch's report.
                    await PublishResultsAsync(results, auditService);
                    IsLoading = false;
                    IsVisible = true;
                    CanConvert = true;
                    IsProcessingFinished = false;
                }
                catch (Exception saveEx)
                {
                    _logger.WriteLog("Error publishing results after cancel: " + saveEx.Message);
                }
            }
            catch (Exception ex)
            {
                // Rows gathered before an unexpected error are not published on this path; only
                // the log records the error.
                _logger.WriteLog("Unexpected error in ConvertFiles: " + ex.Message);
            }
            finally
            {
                // Runs after every exit. isCancelled is set only by the cancellation handler, so
                // every other exit, the early guard returns included, leaves IsProcessingFinished
                // true.
                IsLoading = false;
                IsVisible = true;
                CanConvert = true;
                IsProcessingFinished = !isCancelled;
            }
        }

        /// <summary>
        /// An empty list returns before the report is written, so LastReportPath keeps its previous
        /// value. Inserting from the last row to the first at index 0 keeps the batch in order at
        /// the top: with rows A, B, C and an existing X, the list becomes C X, then B C X, then A B
        /// C X. Clearing results means a second call with the same list adds nothing.
        /// </summary>
        private async Task PublishResultsAsync(List<ConversionResult> results, ConversionAuditService auditService)
        {
            if (results.Count == 0) return;

            // snapshot the completed rows NOW, before anything else can touch the list.
            var snapshot = results.ToList();
            results.Clear();
            for (int i = snapshot.Count - 1; i >= 0; i--) ConvertedFolders.Insert(0, snapshot[i]);

            LastReportPath = await auditService.WriteReportAsync(OutputFolder);
        }

        /// <summary>
        /// Returns true only after asking the application to shut down. False means the user chose
        /// to stay, and the caller decides what to do with that.
        /// </summary>
        public bool CloseWarning()
        {
            var result = System.Windows.MessageBox.Show(
               "Are you sure you want to exit?",
               ApplicationConfig.GetObject.GetToolObject().GetToolName(),
               MessageBoxButton.YesNo,
               MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes)
            {
                System.Windows.Application.Current.Shutdown();
                return true;
            }
            return false;
        }
    }
}
