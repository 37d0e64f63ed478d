/*
 * Imports a website for APK packaging. The user picks a ZIP, a folder, or types a directory, and
 * the import service analyses it. ApplyImportResult then copies the returned WebsiteImportResult
 * into the shared ProjectConfiguration and into a set of bindable display properties. The latest
 * result is kept in _lastImportResult and is the reference for candidate selection, the build
 * flags and the in-app production build. When an import finds several website roots, the user
 * picks one through SelectedCandidate, and the service re-resolves that root. Projects that need a
 * Node build can be built in place with npm, after which the folder is analysed again and the same
 * apply path runs.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using Website2ApkBuilder.Core.Models;
using Website2ApkBuilder.Core.Interfaces;

namespace Web2APKStudio.ViewModels
{
    /// <summary>
    /// Holds no import state of its own beyond display values. The current ProjectConfiguration
    /// lives in the project service, so every write to Project here is seen by the later steps that
    /// read the same project.
    /// </summary>
    public class LocalHtmlViewModel : ViewModelBase
    {
        private readonly IProjectService _projectService;
        private readonly IWebsiteImportService _importService;
        private readonly INavigationService _navigationService;
        private readonly ILoggerService _logger;
        /// <summary>
        /// Optional in the constructor. Every read below goes through a null-conditional, so a
        /// missing service makes Node count as not installed.
        /// </summary>
        private readonly IEnvironmentDiagnosticService _envService;

        /// <summary>
        /// True only while ExecuteBuildProductionWebsiteAsync is running. It is the guard that
        /// keeps the build command from starting a second npm run at the same time.
        /// </summary>
        private bool _isBuildingWebsite;
        public bool IsBuildingWebsite
        {
            get => _isBuildingWebsite;
            set
            {
                // The build command's CanExecute reads CanRunProductionBuild, a computed value, so
                // the command must be told to re-query whenever this flag flips. Otherwise the
                // button stays enabled during a build, or disabled after one.
                if (SetProperty(ref _isBuildingWebsite, value))
                {
                    OnPropertyChanged(nameof(IsNotBuildingWebsite));
                    OnPropertyChanged(nameof(CanRunProductionBuild));
                    _buildProductionWebsiteCommand?.RaiseCanExecuteChanged();
                }
            }
        }
        public bool IsNotBuildingWebsite => !IsBuildingWebsite;

        /// <summary>
        /// True when the detected framework has a package.json but no prebuilt output folder. For
        /// example, a source project with package.json and no dist is true; the same project after
        /// a successful build and rescan is false if the service then reports prebuilt output.
        /// </summary>
        public bool RequiresProductionBuild =>
            _lastImportResult?.FrameworkInfo != null && 
            _lastImportResult.FrameworkInfo.HasPackageJson && 
            !_lastImportResult.FrameworkInfo.HasPrebuiltDist;

        /// <summary>
        /// Reads the cached diagnostics, so a Node install made after start-up is only seen after
        /// RefreshEnvironmentCommand re-runs the diagnostics.
        /// </summary>
        public bool IsNodeReady => _envService?.EnvironmentInfo.IsNodeInstalled ?? false;

        private RelayCommand? _buildProductionWebsiteCommand;
        /// <summary>
        /// Created lazily on first access, and kept in a typed field so that RaiseCanExecuteChanged
        /// can be called on it from IsBuildingWebsite and RefreshPreviewState.
        /// </summary>
        public ICommand BuildProductionWebsiteCommand =>
            _buildProductionWebsiteCommand ??= new RelayCommand(
                async () => await ExecuteBuildProductionWebsiteAsync(),
                () => CanRunProductionBuild);

        /// <summary>
        /// All three conditions must hold. ShowMissingNodeBuildGuidance below uses the same first
        /// two with the Node test inverted, so at most one of the two is true at any time.
        /// </summary>
        public bool CanRunProductionBuild => 
            !IsBuildingWebsite && 
            RequiresProductionBuild && 
            IsNodeReady;

        public bool ShowMissingNodeBuildGuidance => 
            !IsBuildingWebsite && 
            RequiresProductionBuild && 
            !IsNodeReady;

        public string MissingNodeGuidanceMessage => 
            "This project is a modern web framework source project (e.g. Vite, React, Vue, Next.js) that requires a production build before APK packaging. " +
            "Node.js and npm are not currently detected on your system.\n\n" +
            "To build directly inside Web2APK Studio, please install Node.js LTS (which includes npm) from https://nodejs.org/.\n" +
            "After installation, click 'Refresh Environment' below to enable the in-app build.\n\n" +
            "Alternatively, run 'npm run build' manually in your project folder and import the generated 'dist' or 'build' folder.";

        /// <summary>
        /// Shown next to the build button. The npm part is appended only when a non-empty npm
        /// version was detected, so a Node-only result reads just "Node.js (version) detected."
        /// </summary>
        public string NodeRuntimeInfoText
        {
            get
            {
                if (_envService?.EnvironmentInfo.IsNodeInstalled ?? false)
                {
                    var versionInfo = !string.IsNullOrEmpty(_envService.EnvironmentInfo.NpmVersion) ? $" (npm {_envService.EnvironmentInfo.NpmVersion})" : "";
                    return $"Node.js ({_envService.EnvironmentInfo.NodeVersion}){versionInfo} detected. Click to run 'npm run build'.";
                }
                return "Node.js runtime not detected on PATH. Install Node.js to enable in-app builds.";
            }
        }

        public ICommand OpenNodeJsDownloadCommand { get; }
        public ICommand RefreshEnvironmentCommand { get; }

        /// <summary>
        /// Read anew on every access from the project service, so it always reflects the project
        /// that is current now rather than the one present at construction.
        /// </summary>
        public ProjectConfiguration Project => _projectService.CurrentProject;

        /// <summary>
        /// Two-way bound text box for the site directory. Typing a path that exists triggers an
        /// immediate synchronous scan.
        /// </summary>
        public string LocalHtmlDirectoryInput
        {
            get => Project.LocalHtmlDirectory;
            set
            {
                // Equal values return early, which stops the re-notification below from looping
                // back into a second scan.
                if (Project.LocalHtmlDirectory != value)
                {
                    Project.LocalHtmlDirectory = value;
                    OnPropertyChanged(nameof(LocalHtmlDirectoryInput));

                    // The existence check uses the normalised form, but the raw text is what gets
                    // stored. A path that only exists after normalisation is still scanned.
                    var normalized = Website2ApkBuilder.Infrastructure.Import.WebsiteImportService.NormalizePath(value);
                    // Non-empty text that is not an existing directory (for example a path typed
                    // halfway) does nothing further, so the last import's display stays in place
                    // until the path resolves.
                    if (!string.IsNullOrWhiteSpace(normalized) && Directory.Exists(normalized))
                    {
                        ScanDirectory(normalized);
                    }
                    else if (string.IsNullOrWhiteSpace(value))
                    {
                        // Clearing the box goes through the failure branch of ApplyImportResult.
                        // That branch overwrites the status passed here with "Import Failed" and
                        // empties Project.LocalHtmlDirectory again.
                        ApplyImportResult(new WebsiteImportResult { Success = false, ErrorMessage = "No directory specified.", ImportValidationStatus = "Awaiting Import" }, false);
                    }
                }
            }
        }

        private string _scanSummary = "No website ZIP or folder selected yet. Choose an import option below.";
        public string ScanSummary
        {
            get => _scanSummary;
            set => SetProperty(ref _scanSummary, value);
        }

        private bool _hasIndexHtml = false;
        public bool HasIndexHtml
        {
            get => _hasIndexHtml;
            set => SetProperty(ref _hasIndexHtml, value);
        }

        private bool _isImported = false;
        public bool IsImported
        {
            get => _isImported;
            set
            {
                if (SetProperty(ref _isImported, value))
                {
                    OnPropertyChanged(nameof(DisplayEntryPoint));
                    OnPropertyChanged(nameof(DisplayProjectName));
                }
            }
        }

        private bool _isBuildReady = false;
        public bool IsBuildReady
        {
            get => _isBuildReady;
            set => SetProperty(ref _isBuildReady, value);
        }

        private string _importValidationStatus = "Awaiting Import";
        public string ImportValidationStatus
        {
            get => _importValidationStatus;
            set
            {
                if (SetProperty(ref _importValidationStatus, value))
                {
                    OnPropertyChanged(nameof(ValidationStatusColor));
                }
            }
        }

        /// <summary>
        /// Maps the three status strings that the import code produces onto fixed display values.
        /// Any other status, including "Awaiting Import", falls to the default arm, so a new status
        /// string needs its own arm here to be shown differently.
        /// </summary>
        public string ValidationStatusColor => ImportValidationStatus switch
        {
            "Production Build Ready" => "#10B981",
            "Production Build Required" => "#F59E0B",
            "Import Failed" => "#EF4444",
            _ => "#94A3B8"
        };

        /// <summary>
        /// The entry point is shown only after a successful import. Before that, a stale value left
        /// in the project still displays as missing.
        /// </summary>
        public string DisplayEntryPoint => IsImported && !string.IsNullOrWhiteSpace(Project.LocalHtmlEntryPoint)
            ? Project.LocalHtmlEntryPoint
            : "— (Missing)";

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this reads as IsImported or a name other than
        /// both default names. A project that was renamed before any import therefore shows its
        /// name, while one still holding a default name waits for import.
        /// </summary>
        public string DisplayProjectName => IsImported || Project.ProjectName != "MyWebProject" && Project.ProjectName != "New_Web2APK_App"
            ? Project.ProjectName
            : "— (Awaiting Import)";

        private string _totalFilesText = "0 files (0 MB)";
        public string TotalFilesText
        {
            get => _totalFilesText;
            set => SetProperty(ref _totalFilesText, value);
        }

        private string _detectedFrameworkName = "Awaiting Import";
        public string DetectedFrameworkName
        {
            get => _detectedFrameworkName;
            set => SetProperty(ref _detectedFrameworkName, value);
        }

        private string _buildRecommendation = string.Empty;
        public string BuildRecommendation
        {
            get => _buildRecommendation;
            set => SetProperty(ref _buildRecommendation, value);
        }

        /// <summary>
        /// Both collections are cleared and refilled by ApplyImportResult on each import.
        /// ApplySelectedCandidate only refills MissingRequirements and leaves the candidate list as
        /// it is.
        /// </summary>
        public ObservableCollection<WebsiteCandidateRoot> CandidateRoots { get; } = new();
        public ObservableCollection<string> MissingRequirements { get; } = new();

        private bool _hasMultipleCandidates = false;
        public bool HasMultipleCandidates
        {
            get => _hasMultipleCandidates;
            set => SetProperty(ref _hasMultipleCandidates, value);
        }

        private bool _hasMissingRequirements = false;
        public bool HasMissingRequirements
        {
            get => _hasMissingRequirements;
            set => SetProperty(ref _hasMissingRequirements, value);
        }

        /// <summary>
        /// Absolute path of the chosen entry HTML file. It is null whenever no single root has been
        /// resolved, which makes CanPreview false.
        /// </summary>
        private string? _entryPointFullPath;
        public string? EntryPointFullPath
        {
            get => _entryPointFullPath;
            set
            {
                if (SetProperty(ref _entryPointFullPath, value))
                {
                    OnPropertyChanged(nameof(CanPreview));
                }
            }
        }

        /// <summary>
        /// Set only inside ApplyImportResult. While it is true, writes to SelectedCandidate just
        /// store the value and do not start ApplySelectedCandidate.
        /// </summary>
        private bool _isUpdatingCandidate = false;
        private WebsiteCandidateRoot? _selectedCandidate;
        /// <summary>
        /// Checks the file on disk each time it is evaluated. That result is not pushed to the UI
        /// by itself, so RefreshPreviewState must be called after anything that could change it.
        /// </summary>
        public bool CanPreview => IsBuildReady && !string.IsNullOrEmpty(EntryPointFullPath) && File.Exists(EntryPointFullPath);

        /// <summary>
        /// The checks run in the order import, build readiness, entry file. For example, an
        /// imported Vite source project without a build reports the production-build message even
        /// if no entry file exists.
        /// </summary>
        public string PreviewUnavailableReason
        {
            get
            {
                if (!IsImported) return "Awaiting website package import.";
                if (!IsBuildReady) return "Preview unavailable: Production build required.";
                if (string.IsNullOrEmpty(EntryPointFullPath) || !File.Exists(EntryPointFullPath)) return "Preview unavailable: Entry point (index.html) not found.";
                return "Live website preview available.";
            }
        }

        public WebsiteCandidateRoot? SelectedCandidate
        {
            get => _selectedCandidate;
            set
            {
                // Null clears the selection without touching the import state, so the last applied
                // root stays in the project.
                if (value == null)
                {
                    _selectedCandidate = null;
                    OnPropertyChanged(nameof(SelectedCandidate));
                    return;
                }

                // Accepts only a candidate whose FullPath, compared ignoring case, appears in the
                // active import's candidate list. A candidate from an earlier import is logged and
                // dropped without any change notification.
                if (_lastImportResult != null && !_lastImportResult.CandidateRoots.Any(c => string.Equals(c.FullPath, value.FullPath, StringComparison.OrdinalIgnoreCase)))
                {
                    _logger.LogWarning($"[Candidate Selection] Rejected stale candidate '{value.FullPath}' that does not belong to active import '{_lastImportResult.SelectedSourcePath}'.");
                    return;
                }

                // Re-selecting the same candidate makes SetProperty return false, so the service
                // is not asked to re-resolve an unchanged root.
                if (SetProperty(ref _selectedCandidate, value) && !_isUpdatingCandidate)
                {
                    ApplySelectedCandidate(value);
                }
            }
        }

        private RelayCommand? _previewWebsiteCommand;
        public ICommand PreviewWebsiteCommand => _previewWebsiteCommand ??= new RelayCommand(ExecutePreviewWebsite, () => CanPreview);

        private bool _isImportGuideExpanded = false;
        public bool IsImportGuideExpanded
        {
            get => _isImportGuideExpanded;
            set
            {
                if (SetProperty(ref _isImportGuideExpanded, value))
                {
                    OnPropertyChanged(nameof(ToggleGuideButtonText));
                }
            }
        }

        public string ToggleGuideButtonText => IsImportGuideExpanded
            ? "Hide Import Guide ▲"
            : "How to Import Your Website (Guide & FAQ) ▼";

        public ICommand ToggleImportGuideCommand { get; }
        public ICommand ImportZipCommand { get; }
        public ICommand ImportFolderCommand { get; }
        public ICommand BrowseFolderCommand { get; }
        public ICommand SelectSourceCommand { get; }
        public ICommand NextStepCommand { get; }

        /// <summary>
        /// Raises change notifications for every computed property that depends on import state or
        /// environment state, and re-queries both commands. Call it after any change to
        /// _lastImportResult, EntryPointFullPath or the environment diagnostics.
        /// </summary>
        public void RefreshPreviewState()
        {
            OnPropertyChanged(nameof(CanPreview));
            OnPropertyChanged(nameof(PreviewUnavailableReason));
            OnPropertyChanged(nameof(DisplayEntryPoint));
            OnPropertyChanged(nameof(DisplayProjectName));
            OnPropertyChanged(nameof(ValidationStatusColor));
            OnPropertyChanged(nameof(RequiresProductionBuild));
            OnPropertyChanged(nameof(IsNodeReady));
            OnPropertyChanged(nameof(CanRunProductionBuild));
            OnPropertyChanged(nameof(ShowMissingNodeBuildGuidance));
            OnPropertyChanged(nameof(NodeRuntimeInfoText));
            _previewWebsiteCommand?.RaiseCanExecuteChanged();
            _buildProductionWebsiteCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The latest WebsiteImportResult applied or derived here. It starts as null, in which case
        /// candidate selection and the production build do nothing.
        /// </summary>
        private WebsiteImportResult? _lastImportResult;

        /// <summary>
        /// envService may be null; the null-forgiving assignment keeps it null, and the members
        /// that use it all check for null.
        /// </summary>
        public LocalHtmlViewModel(IProjectService projectService, IWebsiteImportService importService, INavigationService navigationService, ILoggerService logger, IEnvironmentDiagnosticService? envService = null)
        {
            _projectService = projectService;
            _importService = importService;
            _navigationService = navigationService;
            _logger = logger;
            _envService = envService!;
            Title = "Local HTML5 Package";

            // When another part of the app swaps the current project, the Project-based bindings
            // are re-raised and the new project's stored directory is rescanned. A project whose
            // directory no longer exists keeps the previous display values.
            _projectService.CurrentProjectChanged += (s, p) =>
            {
                OnPropertyChanged(nameof(Project));
                OnPropertyChanged(nameof(LocalHtmlDirectoryInput));
                OnPropertyChanged(nameof(DisplayEntryPoint));
                OnPropertyChanged(nameof(DisplayProjectName));
                if (!string.IsNullOrWhiteSpace(Project.LocalHtmlDirectory) && Directory.Exists(Project.LocalHtmlDirectory))
                {
                    ScanDirectory(Project.LocalHtmlDirectory);
                }
            };

            ToggleImportGuideCommand = new RelayCommand(() => IsImportGuideExpanded = !IsImportGuideExpanded);

            ImportZipCommand = new RelayCommand(async () => await ExecuteImportZipAsync());
            ImportFolderCommand = new RelayCommand(async () => await ExecuteImportFolderAsync());
            BrowseFolderCommand = new RelayCommand(ExecuteBrowseFolder);
            
            // Only marks the project as a local HTML source. ApplyImportResult sets the same value
            // on every import.
            SelectSourceCommand = new RelayCommand(() =>
            {
                Project.SourceType = WebsiteSourceType.LocalHtml;
            });

            NextStepCommand = new RelayCommand(() => _navigationService.NavigateTo("AppBranding"));

            OpenNodeJsDownloadCommand = new RelayCommand(() =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://nodejs.org/") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Failed to open browser: " + ex.Message);
                }
            });

            // Re-runs the environment scan and then re-raises the Node-dependent flags, so
            // installing Node and pressing refresh enables the build button without reopening the
            // page.
            RefreshEnvironmentCommand = new RelayCommand(async () =>
            {
                if (_envService != null)
                {
                    _logger.LogInfo("[Environment Diagnostics] Re-scanning system environment...");
                    await _envService.RefreshDiagnosticsAsync();
                    RefreshPreviewState();
                }
            });

            // A project that already holds an existing directory is analysed at once, so returning
            // to this page shows its import state.
            if (!string.IsNullOrWhiteSpace(Project.LocalHtmlDirectory) && Directory.Exists(Project.LocalHtmlDirectory))
            {
                ScanDirectory(Project.LocalHtmlDirectory);
            }
            else
            {
                // Written to the backing fields, so no change notification is raised during
                // construction.
                _detectedFrameworkName = "Awaiting Import";
                _buildRecommendation = "Select a website ZIP or folder to begin.";
            }
        }

        /// <summary>
        /// Each ZIP is extracted into a new workspace under the user's local application data, then
        /// handed to ApplyImportResult like a folder import.
        /// </summary>
        private async Task ExecuteImportZipAsync()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import Website ZIP Archive",
                Filter = "ZIP Archives (*.zip)|*.zip|All Files (*.*)|*.*",
                Multiselect = false
            };

            if (dialog.ShowDialog() == true)
            {
                var zipPath = dialog.FileName;
                _logger.LogInfo($"[ZIP Import Dialog] User selected archive: '{zipPath}'");

                // The dialog normally returns an existing file, but the path is checked anyway. A
                // missing file is reported through the normal failure display rather than passed
                // to the service.
                if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
                {
                    var err = $"Selected ZIP file does not exist: '{zipPath}'";
                    _logger.LogError($"[ZIP Import Dialog] ❌ {err}");
                    ApplyImportResult(new WebsiteImportResult { Success = false, ErrorMessage = err, ImportType = "ZIP", SelectedSourcePath = zipPath ?? string.Empty }, true);
                    return;
                }

                // The workspace folder is the archive name plus a yyyyMMdd_HHmmss stamp. For
                // example, "site.zip" gives "site_" followed by the stamp, so imports of the same
                // archive in different seconds do not share or overwrite a folder.
                var fileName = Path.GetFileNameWithoutExtension(zipPath);
                var timestamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var workspacePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Web2APKStudio",
                    "Workspaces",
                    $"{fileName}_{timestamp}"
                );

                try
                {
                    _logger.LogInfo($"[ZIP Import Dialog] Staging workspace: '{workspacePath}'");
                    var result = await _importService.ImportZipAsync(zipPath, workspacePath);
                    ApplyImportResult(result, true);
                }
                catch (Exception ex)
                {
                    _logger.LogError($"[ZIP Import Dialog] ❌ {ex.Message}");
                    // Any exception from extraction or analysis becomes a failed result, so the
                    // display falls into the same failure state as an unsuccessful import.
                    ApplyImportResult(new WebsiteImportResult
                    {
                        Success = false,
                        ErrorMessage = $"Import failed: {ex.Message}",
                        ImportType = "ZIP",
                        SelectedSourcePath = zipPath,
                        ImportValidationStatus = "Import Failed"
                    }, true);
                }
            }
        }

        /// <summary>
        /// Hands the chosen folder to the service's asynchronous folder import, which decides where
        /// the analysed files live, and applies its result.
        /// </summary>
        private async Task ExecuteImportFolderAsync()
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Import Website Folder"
            };

            if (dialog.ShowDialog() == true)
            {
                var sourcePath = dialog.FolderName;
                _logger.LogInfo($"[Folder Import Dialog] User selected directory: '{sourcePath}'");

                if (string.IsNullOrWhiteSpace(sourcePath) || !Directory.Exists(sourcePath))
                {
                    var err = $"Selected folder does not exist: '{sourcePath}'";
                    _logger.LogError($"[Folder Import Dialog] ❌ {err}");
                    ApplyImportResult(new WebsiteImportResult { Success = false, ErrorMessage = err, ImportType = "Folder", SelectedSourcePath = sourcePath ?? string.Empty }, false);
                    return;
                }

                var result = await _importService.ImportFolderAsync(sourcePath);
                ApplyImportResult(result, false);
            }
        }

        /// <summary>
        /// Unlike ExecuteImportFolderAsync, this analyses the chosen folder in place and
        /// synchronously, and passes the folder's own name as the project name.
        /// </summary>
        private void ExecuteBrowseFolder()
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Select Local HTML5 Directory"
            };

            if (dialog.ShowDialog() == true)
            {
                var sourcePath = dialog.FolderName;
                _logger.LogInfo($"[Browse Folder Dialog] User selected directory: '{sourcePath}'");

                if (string.IsNullOrWhiteSpace(sourcePath) || !Directory.Exists(sourcePath))
                {
                    var err = $"Selected folder does not exist: '{sourcePath}'";
                    _logger.LogError($"[Browse Folder Dialog] ❌ {err}");
                    ApplyImportResult(new WebsiteImportResult { Success = false, ErrorMessage = err, ImportType = "Folder", SelectedSourcePath = sourcePath ?? string.Empty }, false);
                    return;
                }

                // For example, choosing C:\Sites\my_shop passes "my_shop" as the name. That name
                // may come back as SuggestedProjectName and become the project name.
                var projectName = new DirectoryInfo(sourcePath).Name;
                var result = _importService.AnalyzeDirectory(sourcePath, projectName, sourcePath: sourcePath, importType: "Folder");
                ApplyImportResult(result, false);
            }
        }

        /// <summary>
        /// Used for typed paths, the constructor and project changes. It passes no project name,
        /// and a directory that does not exist after normalisation is skipped with no message.
        /// </summary>
        private void ScanDirectory(string dir)
        {
            var normalized = Website2ApkBuilder.Infrastructure.Import.WebsiteImportService.NormalizePath(dir);
            if (Directory.Exists(normalized))
            {
                var result = _importService.AnalyzeDirectory(normalized, importType: "Folder");
                ApplyImportResult(result, false);
            }
        }

        /// <summary>
        /// Applies a result in one of three ways: failure, success with several roots and none
        /// chosen, or success with one resolved root. In every branch the collections are cleared
        /// first so entries from an earlier import never mix with the new ones.
        /// </summary>
        private void ApplyImportResult(WebsiteImportResult result, bool isZip)
        {
            _lastImportResult = result;
            Project.SourceType = WebsiteSourceType.LocalHtml;

            // Raised for the whole rebuild and reset in finally even if a step throws, so a later
            // user selection is never left suppressed.
            _isUpdatingCandidate = true;
            try
            {
                CandidateRoots.Clear();
                MissingRequirements.Clear();

                // Failure resets every display flag and clears the project's directory and entry
                // point. Later steps never see the paths of an import that did not succeed.
                if (!result.Success)
                {
                    HasIndexHtml = false;
                    IsImported = false;
                    IsBuildReady = false;
                    ImportValidationStatus = "Import Failed";
                    ScanSummary = $"❌ {result.ErrorMessage}";
                    TotalFilesText = "0 files (0 MB)";
                    EntryPointFullPath = null;
                    HasMultipleCandidates = false;
                    Project.LocalHtmlDirectory = string.Empty;
                    Project.LocalHtmlEntryPoint = string.Empty;
                    Project.DetectedFramework = "None Detected";

                    // Even on failure, the framework name, advice and missing requirements from
                    // detection are shown when detection ran, for example a package.json project
                    // whose root could not be resolved.
                    DetectedFrameworkName = result.FrameworkInfo?.FrameworkName ?? "None Detected";
                    BuildRecommendation = result.FrameworkInfo?.BuildRecommendation ?? "No valid website assets found. Please select a directory or ZIP archive containing an index.html entry point.";
                    if (result.FrameworkInfo != null)
                    {
                        foreach (var req in result.FrameworkInfo.MissingRequirements)
                        {
                            MissingRequirements.Add(req);
                        }
                    }
                    HasMissingRequirements = MissingRequirements.Count > 0;

                    // Assigned to the field directly so the setter's membership check and
                    // ApplySelectedCandidate are bypassed, then announced.
                    _selectedCandidate = null;
                    OnPropertyChanged(nameof(SelectedCandidate));
                    OnPropertyChanged(nameof(LocalHtmlDirectoryInput));
                    RefreshPreviewState();
                    return;
                }

                // Success without a chosen root means several candidates were found. The import
                // counts as done, but the build is not ready and the directory stays empty until
                // the user picks one.
                if (result.SelectedCandidate == null)
                {
                    HasIndexHtml = false;
                    IsImported = true;
                    IsBuildReady = false;
                    ImportValidationStatus = result.ImportValidationStatus;
                    ScanSummary = result.StatusMessage;
                    TotalFilesText = "Selection required";
                    DetectedFrameworkName = result.FrameworkInfo?.FrameworkName ?? "Multiple Projects";
                    BuildRecommendation = "Multiple projects detected. Please select your target website root from the dropdown.";
                    EntryPointFullPath = null;

                    foreach (var c in result.CandidateRoots)
                    {
                        CandidateRoots.Add(c);
                    }
                    // The picker is shown only for two or more roots; a single candidate gives
                    // false.
                    HasMultipleCandidates = CandidateRoots.Count > 1;

                    Project.LocalHtmlDirectory = string.Empty;
                    Project.LocalHtmlEntryPoint = string.Empty;
                    _selectedCandidate = null;
                    OnPropertyChanged(nameof(SelectedCandidate));
                    OnPropertyChanged(nameof(LocalHtmlDirectoryInput));
                    RefreshPreviewState();
                    return;
                }

                // A resolved root: its directory and relative entry point go into the project, and
                // its absolute entry path feeds the preview.
                HasIndexHtml = true;
                IsImported = true;
                IsBuildReady = result.IsBuildReady;
                ImportValidationStatus = result.ImportValidationStatus;
                ScanSummary = result.StatusMessage;
                TotalFilesText = $"{result.TotalFiles} files ({result.FormattedSize})";
                DetectedFrameworkName = result.FrameworkInfo?.FrameworkName ?? "Static HTML5";
                BuildRecommendation = result.FrameworkInfo?.BuildRecommendation ?? "Static HTML assets ready for APK packaging.";
                EntryPointFullPath = result.EntryPointFullPath;

                if (result.FrameworkInfo != null)
                {
                    foreach (var req in result.FrameworkInfo.MissingRequirements)
                    {
                        MissingRequirements.Add(req);
                    }
                }
                HasMissingRequirements = MissingRequirements.Count > 0;

                foreach (var c in result.CandidateRoots)
                {
                    CandidateRoots.Add(c);
                }
                HasMultipleCandidates = CandidateRoots.Count > 1;

                Project.LocalHtmlDirectory = result.SelectedRootDirectory;
                Project.LocalHtmlEntryPoint = result.EntryPointRelativePath;
                Project.DetectedFramework = result.FrameworkInfo?.FrameworkName ?? "Static HTML5";

                // A suggested name overwrites both the project name and the app title, with
                // underscores turned into spaces. For example, "My_Site" gives the name "My_Site"
                // and the title "My Site".
                if (!string.IsNullOrWhiteSpace(result.SuggestedProjectName))
                {
                    Project.ProjectName = result.SuggestedProjectName;
                    Project.AppTitle = result.SuggestedProjectName.Replace('_', ' ');
                }

                // Set through the field so the dropdown shows the service's choice without running
                // ApplySelectedCandidate on a root that is already resolved.
                _selectedCandidate = result.SelectedCandidate;
                OnPropertyChanged(nameof(SelectedCandidate));
                OnPropertyChanged(nameof(LocalHtmlDirectoryInput));
                RefreshPreviewState();
                _logger.LogSuccess($"Imported website successfully: {Project.LocalHtmlDirectory} ({result.TotalFiles} files, entry point: {result.EntryPointRelativePath})");
            }
            finally
            {
                _isUpdatingCandidate = false;
            }
        }

        /// <summary>
        /// Reached only from the SelectedCandidate setter for a user choice. The service builds a
        /// new result for that root, which replaces _lastImportResult; later selections and the
        /// build are then checked against that new result.
        /// </summary>
        private void ApplySelectedCandidate(WebsiteCandidateRoot candidate)
        {
            // The membership test is repeated here because this method relies on it even if it is
            // reached by a route other than the setter.
            if (_lastImportResult == null || candidate == null) return;

            if (!_lastImportResult.CandidateRoots.Any(c => string.Equals(c.FullPath, candidate.FullPath, StringComparison.OrdinalIgnoreCase)))
            {
                _logger.LogWarning($"[Candidate Selection] Ignoring candidate '{candidate.FullPath}' not belonging to active project.");
                return;
            }

            // The service resolves paths, size and status for the chosen root. All displayed
            // values below come from the returned result, which becomes the active import.
            var updatedResult = _importService.SelectCandidateRoot(_lastImportResult, candidate);
            _lastImportResult = updatedResult;

            // IsImported and the candidate list are left as set by the import, so the dropdown
            // keeps every choice and the user can switch roots again.
            HasIndexHtml = true;
            Project.LocalHtmlDirectory = updatedResult.SelectedRootDirectory;
            Project.LocalHtmlEntryPoint = updatedResult.EntryPointRelativePath;
            Project.DetectedFramework = updatedResult.FrameworkInfo?.FrameworkName ?? "Static HTML5";
            EntryPointFullPath = updatedResult.EntryPointFullPath;
            TotalFilesText = $"{updatedResult.TotalFiles} files ({updatedResult.FormattedSize})";
            ScanSummary = updatedResult.StatusMessage;
            IsBuildReady = updatedResult.IsBuildReady;
            ImportValidationStatus = updatedResult.ImportValidationStatus;
            DetectedFrameworkName = updatedResult.FrameworkInfo?.FrameworkName ?? "Static HTML5";
            BuildRecommendation = updatedResult.FrameworkInfo?.BuildRecommendation ?? "Static HTML assets ready for APK packaging.";

            MissingRequirements.Clear();
            if (updatedResult.FrameworkInfo != null)
            {
                foreach (var req in updatedResult.FrameworkInfo.MissingRequirements)
                {
                    MissingRequirements.Add(req);
                }
            }
            HasMissingRequirements = MissingRequirements.Count > 0;

            OnPropertyChanged(nameof(LocalHtmlDirectoryInput));
            RefreshPreviewState();
        }

        /// <summary>
        /// Opens the entry HTML file with the shell's default handler for that file type, usually a
        /// browser.
        /// </summary>
        private void ExecutePreviewWebsite()
        {
            try
            {
                // The file is checked again because it can be deleted between the last CanPreview
                // evaluation and the click.
                if (string.IsNullOrEmpty(EntryPointFullPath) || !File.Exists(EntryPointFullPath))
                {
                    _logger.LogWarning("Cannot preview: index.html file not found.");
                    return;
                }

                _logger.LogInfo($"Launching live browser preview for: {EntryPointFullPath}");
                
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = EntryPointFullPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to open browser preview: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs npm install when needed and then npm run build in the project folder, logging each
        /// output line. After a zero exit code it re-analyses the folder so the generated output
        /// becomes the active import.
        /// </summary>
        private async Task ExecuteBuildProductionWebsiteAsync()
        {
            if (_lastImportResult?.FrameworkInfo == null) return;

            // The framework's own root is preferred because the website root chosen for packaging
            // can be a subfolder such as a build output. The project directory is the fallback.
            var projectDir = _lastImportResult.FrameworkInfo.ProjectRootDirectory ?? Project.LocalHtmlDirectory;
            if (string.IsNullOrWhiteSpace(projectDir) || !Directory.Exists(projectDir))
            {
                _logger.LogError("[Website Build] Project root directory not found.");
                return;
            }

            // A detected npm path is used when present; otherwise the bare name "npm.cmd" is
            // started and must be found on the PATH. If it cannot be found, Start throws and the
            // catch below logs it.
            var npmCmd = !string.IsNullOrEmpty(_envService?.EnvironmentInfo.NpmPath) 
                            ? _envService.EnvironmentInfo.NpmPath 
                            : "npm.cmd";

            // Set before the try so that the finally below always clears it, including after the
            // early returns on a non-zero exit code.
            IsBuildingWebsite = true;
            _logger.LogInfo($"=== Starting In-App Production Build for '{Path.GetFileName(projectDir)}' ===");

            try
            {
                // 1. Install dependencies if node_modules does not exist
                if (!Directory.Exists(Path.Combine(projectDir, "node_modules")))
                {
                    _logger.LogInfo("[Website Build] 'node_modules' not found. Running 'npm install'...");

                    var installInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = npmCmd,
                        Arguments = "install",
                        WorkingDirectory = projectDir,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                    // Output is redirected and read asynchronously so the child process never
                    // stalls on a full pipe. Lines arrive on background threads and go straight to
                    // the logger.
                    using var installProc = new System.Diagnostics.Process { StartInfo = installInfo };
                    installProc.OutputDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) _logger.LogInfo($"[npm install] {e.Data}"); };
                    // Standard error lines are logged at warning level. Only the exit code decides
                    // whether the step failed.
                    installProc.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) _logger.LogWarning($"[npm install] {e.Data}"); };

                    // BeginOutputReadLine and BeginErrorReadLine are only valid after Start, so
                    // this order must be kept.
                    installProc.Start();
                    installProc.BeginOutputReadLine();
                    installProc.BeginErrorReadLine();

                    await installProc.WaitForExitAsync();

                    // A failed install stops the build; node_modules may then exist only in part,
                    // and the next attempt skips the install because the folder is present.
                    if (installProc.ExitCode != 0)
                    {
                        _logger.LogError($"[Website Build] ❌ 'npm install' exited with code {installProc.ExitCode}.");
                        return;
                    }
                    _logger.LogSuccess("[Website Build] ✓ 'npm install' completed.");
                }

                // 2. Run production build. The detection reads only the script named "build"
                // (BuildScript holds its command text), so that script is run by its name.
                _logger.LogInfo("[Website Build] Running production build: 'npm run build'...");

                // ArgumentList passes "run" and "build" as separate arguments, so no quoting of a
                // single argument string is involved.
                var buildInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = npmCmd,
                    ArgumentList = { "run", "build" },
                    WorkingDirectory = projectDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using var buildProc = new System.Diagnostics.Process { StartInfo = buildInfo };
                buildProc.OutputDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) _logger.LogInfo($"[npm build] {e.Data}"); };
                buildProc.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) _logger.LogWarning($"[npm build] {e.Data}"); };

                buildProc.Start();
                buildProc.BeginOutputReadLine();
                buildProc.BeginErrorReadLine();

                // The continuation after this await runs ApplyImportResult, which refills the
                // bound collections. It relies on resuming in the context the command was started
                // from.
                await buildProc.WaitForExitAsync();

                if (buildProc.ExitCode != 0)
                {
                    _logger.LogError($"[Website Build] ❌ Production build failed with exit code {buildProc.ExitCode}.");
                    return;
                }

                _logger.LogSuccess("[Website Build] ✓ Production build finished! Re-scanning directory for generated output...");

                // The folder is analysed again as a fresh folder import named after itself.
                // RequiresProductionBuild then follows whatever the service now reports for
                // prebuilt output.
                var projectName = new System.IO.DirectoryInfo(projectDir).Name;
                var result = _importService.AnalyzeDirectory(projectDir, projectName, sourcePath: projectDir, importType: "Folder");
                ApplyImportResult(result, false);
            }
            catch (Exception ex)
            {
                // Exceptions are only logged. The display keeps the state it had before the build,
                // and the finally re-enables the build button.
                _logger.LogError($"[Website Build] ❌ Build process error: {ex.Message}");
            }
            finally
            {
                IsBuildingWebsite = false;
            }
        }
    }
}
