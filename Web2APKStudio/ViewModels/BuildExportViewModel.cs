/*
 * Drives the build-and-export page. It checks the license quota, runs the Android build through
 * the build service with progress and cancellation, and shows elapsed time and status. Afterwards
 * it can install the resulting APK on a device chosen from the connected-device list. Project, log
 * entries and license values are read through from their services, and events from the project and
 * license services raise change notifications. A build and an install both set IsBusy, and a
 * PropertyChanged handler re-queries command availability whenever it or CanInstallOnDevice
 * changes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;
using Website2ApkBuilder.Infrastructure.Configuration;

namespace Web2APKStudio.ViewModels;

public class BuildExportViewModel : ViewModelBase
{
    private readonly IProjectService _projectService;
    private readonly IEnvironmentDiagnosticService _diagnosticService;
    private readonly IAndroidBuildService _buildService;
    private readonly ILoggerService _logger;
    private readonly ILicenseService _licenseService;
    private readonly INavigationService _navigationService;

    /// <summary>
    /// Created at the start of each build, then disposed and set back to null in that build's
    /// finally block; cancel checks for null, so it does nothing outside a build.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cts;
    private int _buildProgress;
    private string _buildStatusText = "Ready to build";
    private string _elapsedTimeText = "00:00";

    private string? _lastGeneratedPackagePath;
    private string? _selectedDeviceId;

    public ProjectConfiguration Project => _projectService.CurrentProject;
    public ObservableCollection<BuildLogEntry> LogEntries => _logger.Entries;

    // ─── License Reactivity Properties ───
    public LicenseStatus LicenseStatus => _licenseService.Status;
    public bool IsPro => _licenseService.IsPro;
    /// <summary>
    /// Free example: with 3 remaining out of a maximum of 5, it reads "Free License: 3 of 5 APK
    /// builds remaining".
    /// </summary>
    public string LicenseBadgeText => _licenseService.IsPro
        ? "⭐ Pro License — Unlimited APK & AAB Builds"
        : $"Free License: {_licenseService.Status.RemainingFreeApkBuilds} of {_licenseService.Status.MaxFreeApkBuilds} APK builds remaining";
    /// <summary>
    /// Pro gets indigo; a free license shows green while builds remain and red once the remaining
    /// count is zero or below.
    /// </summary>
    public string LicenseBadgeColor => _licenseService.IsPro
        ? "#6366F1"
        : _licenseService.Status.RemainingFreeApkBuilds > 0 ? "#10B981" : "#EF4444";
    public bool IsQuotaExhausted => !_licenseService.IsPro && _licenseService.Status.RemainingFreeApkBuilds <= 0;

    public int BuildProgress
    {
        get => _buildProgress;
        set => SetProperty(ref _buildProgress, value);
    }

    public string BuildStatusText
    {
        get => _buildStatusText;
        set => SetProperty(ref _buildStatusText, value);
    }

    public string ElapsedTimeText
    {
        get => _elapsedTimeText;
        set => SetProperty(ref _elapsedTimeText, value);
    }

    public string? LastGeneratedPackagePath
    {
        get => _lastGeneratedPackagePath;
        set
        {
            // SetProperty reports whether the value changed. Only then is CanInstallOnDevice
            // announced, because it is computed from this path and has no setter of its own.
            if (SetProperty(ref _lastGeneratedPackagePath, value))
            {
                OnPropertyChanged(nameof(CanInstallOnDevice));
            }
        }
    }

    /// <summary>
    /// True only for a non-empty path that exists on disk at the moment of reading and ends in .apk
    /// in any letter case, so an output path ending otherwise never enables install.
    /// </summary>
    public bool CanInstallOnDevice => !string.IsNullOrEmpty(LastGeneratedPackagePath) && File.Exists(LastGeneratedPackagePath) && LastGeneratedPackagePath.EndsWith(".apk", StringComparison.OrdinalIgnoreCase);

    public string? SelectedDeviceId
    {
        get => _selectedDeviceId;
        set => SetProperty(ref _selectedDeviceId, value);
    }

    public ObservableCollection<string> ConnectedDevices { get; } = new();

    public ICommand BrowseOutputFolderCommand { get; }
    public ICommand StartBuildCommand { get; }
    public ICommand CancelBuildCommand { get; }
    public ICommand OpenOutputFolderCommand { get; }
    public ICommand InstallOnDeviceCommand { get; }
    public ICommand RefreshDevicesCommand { get; }
    public ICommand ClearLogsCommand { get; }
    public ICommand ActivateProCommand { get; }
    public ICommand OpenDeviceManagerCommand { get; }

    public BuildExportViewModel(
        IProjectService projectService,
        IEnvironmentDiagnosticService diagnosticService,
        IAndroidBuildService buildService,
        ILoggerService logger,
        ILicenseService licenseService,
        INavigationService navigationService,
        IConfigurationService configurationService)
    {
        _projectService = projectService;
        _diagnosticService = diagnosticService;
        _buildService = buildService;
        _logger = logger;
        _licenseService = licenseService;
        _navigationService = navigationService;

        Title = "Build & Export";

        // A newly current project receives the output-folder default before Project is announced,
        // so the page shows the default instead of a blank folder.
        _projectService.CurrentProjectChanged += (s, p) =>
        {
            FillBlankOutputDirectory(configurationService);
            OnPropertyChanged(nameof(Project));
        };
        // None of these license values are stored here, so each derived property is announced for
        // bindings to re-read from the license service.
        _licenseService.LicenseChanged += (s, st) =>
        {
            OnPropertyChanged(nameof(LicenseStatus));
            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(LicenseBadgeText));
            OnPropertyChanged(nameof(LicenseBadgeColor));
            OnPropertyChanged(nameof(IsQuotaExhausted));
        };

        BrowseOutputFolderCommand = new RelayCommand(ExecuteBrowseOutput);
        // Disabled while IsBusy, which both a build and an install set, so neither can start while
        // the other runs.
        StartBuildCommand = new RelayCommand(async () => await ExecuteBuildAsync(), () => !IsBusy);
        CancelBuildCommand = new RelayCommand(ExecuteCancelBuild, () => IsBusy);
        OpenOutputFolderCommand = new RelayCommand(ExecuteOpenOutputFolder);
        InstallOnDeviceCommand = new RelayCommand(async () => await ExecuteInstallOnDeviceAsync(), () => CanInstallOnDevice && !IsBusy);
        RefreshDevicesCommand = new RelayCommand(async () => await RefreshDevicesAsync());
        ClearLogsCommand = new RelayCommand(() => _logger.Clear());
        ActivateProCommand = new RelayCommand(() => _navigationService.NavigateTo("Settings"));
        OpenDeviceManagerCommand = new RelayCommand(() => _navigationService.NavigateTo("DeviceManager"));

        // The commands' CanExecute read IsBusy and CanInstallOnDevice, so the buttons are
        // re-queried whenever either changes.
        PropertyChanged += (s, e) =>
        {
            if (e.PropertyName is nameof(IsBusy) or nameof(CanInstallOnDevice))
            {
                ((RelayCommand)StartBuildCommand).RaiseCanExecuteChanged();
                ((RelayCommand)CancelBuildCommand).RaiseCanExecuteChanged();
                ((RelayCommand)InstallOnDeviceCommand).RaiseCanExecuteChanged();
            }
        };

        // Applies the same default to the project that is current when the page is created.
        FillBlankOutputDirectory(configurationService);

        // Started without awaiting, so construction does not wait for the device query.
        _ = RefreshDevicesAsync();
    }

    /// <summary>
    /// A blank output folder defaults to the one saved in Settings, else to a folder on the
    /// desktop, and that default is written into the project.
    /// </summary>
    private void FillBlankOutputDirectory(IConfigurationService configurationService)
    {
        // Whitespace-only counts as blank, and a non-blank folder is left untouched. With no saved
        // default, the result is Web2APK_Builds joined onto the user's desktop path.
        if (string.IsNullOrWhiteSpace(Project.OutputDirectory))
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var savedDefault = configurationService.Settings.DefaultOutputFolder;
            Project.OutputDirectory = !string.IsNullOrWhiteSpace(savedDefault) ? savedDefault : Path.Combine(desktop, "Web2APK_Builds");
        }
    }

    private void ExecuteBrowseOutput()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select Output Directory for Android Package"
        };

        if (dialog.ShowDialog() == true)
        {
            Project.OutputDirectory = dialog.FolderName;
            _logger.LogInfo($"Selected output directory: {dialog.FolderName}");
        }
    }

    private async Task ExecuteBuildAsync()
    {
        // Checked before any state changes. A refused build only sets the status text and logs a
        // warning, leaving IsBusy false and creating no cancellation source; a null message falls
        // back to a generic one.
        if (!_licenseService.CanBuild(Project.BuildFormat, out string? restrictionMsg))
        {
            BuildStatusText = restrictionMsg ?? "Build not permitted under current license.";
            _logger.LogWarning(BuildStatusText);
            return;
        }

        IsBusy = true;
        BuildProgress = 0;
        BuildStatusText = "Preparing build pipeline...";
        _cts = new System.Threading.CancellationTokenSource();

        if (Project.SourceType == WebsiteSourceType.LocalHtml)
        {
            _logger.LogInfo($"[Build Engine] Active project source: '{Project.LocalHtmlDirectory}' (Project: '{Project.ProjectName}', Title: '{Project.AppTitle}')");
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // DispatcherTimer ticks on the UI thread, so its handler can set the bound text directly.
        // Only the minutes and seconds components are shown, so 75 s reads 01:15.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (s, e) =>
        {
            ElapsedTimeText = $"{stopwatch.Elapsed.Minutes:D2}:{stopwatch.Elapsed.Seconds:D2}";
        };
        timer.Start();

        try
        {
            // Progress<T> posts each report to the synchronization context captured when it is
            // created, so percentage and status updates from the build service reach the bound
            // properties through that context.
            var progress = new Progress<BuildProgressReport>(report =>
            {
                BuildProgress = report.Percentage;
                BuildStatusText = string.IsNullOrEmpty(report.Details) 
                    ? report.CurrentTask 
                    : $"{report.CurrentTask} - {report.Details}";
            });

            var result = await _buildService.BuildAsync(Project, progress, _cts.Token);

            if (result.Success)
            {
                // The quota is used up only when the reported output file actually exists, not on
                // the success flag alone.
                if (!string.IsNullOrEmpty(result.OutputPath) && File.Exists(result.OutputPath))
                {
                    _licenseService.RecordSuccessfulBuild(result.Format);
                }

                LastGeneratedPackagePath = result.OutputPath;
                BuildProgress = 100;
                BuildStatusText = $"Build Succeeded! ({result.FormattedFileSize}) in {result.Duration.TotalSeconds:F1}s";

                // The device list is refreshed after a successful build so the install choices are
                // current.
                await RefreshDevicesAsync();
            }
            else
            {
                BuildStatusText = $"Build Failed: {result.ErrorMessage}";
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation through the token arrives as OperationCanceledException and is caught
            // ahead of the general handler, so it is shown as a cancel and not logged as an error.
            BuildStatusText = "Build was cancelled by user.";
        }
        catch (Exception ex)
        {
            BuildStatusText = $"Build Error: {ex.Message}";
            _logger.LogError($"Build failure: {ex.Message}");
        }
        finally
        {
            // Runs after success, failure, cancel or error alike. It stops the timer, writes the
            // final elapsed time, clears IsBusy so the commands re-enable, and disposes the source
            // so a later cancel finds null.
            timer.Stop();
            stopwatch.Stop();
            ElapsedTimeText = $"{stopwatch.Elapsed.Minutes:D2}:{stopwatch.Elapsed.Seconds:D2}";

            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void ExecuteCancelBuild()
    {
        // This guard makes repeated clicks, and calls made outside a build, do nothing.
        if (_cts != null && !_cts.IsCancellationRequested)
        {
            _logger.LogWarning("Requesting build cancellation...");
            BuildStatusText = "Cancelling build...";
            _cts.Cancel();
        }
    }

    private async Task ExecuteInstallOnDeviceAsync()
    {
        // The file is checked again here because it may have gone since CanInstallOnDevice was
        // last evaluated.
        if (string.IsNullOrEmpty(LastGeneratedPackagePath) || !File.Exists(LastGeneratedPackagePath))
        {
            _logger.LogError("No generated APK available to install.");
            return;
        }

        IsBusy = true;
        BuildStatusText = "Installing APK onto connected device via ADB...";

        try
        {
            // SelectedDeviceId is passed as it stands, including null when no device was ever
            // listed.
            var success = await _buildService.InstallOnDeviceAsync(LastGeneratedPackagePath, SelectedDeviceId);
            if (success)
            {
                BuildStatusText = "APK installed successfully on device!";
            }
            else
            {
                BuildStatusText = "Installation failed. Check ADB device authorization.";
            }
        }
        catch (Exception ex)
        {
            BuildStatusText = $"Installation error: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshDevicesAsync()
    {
        try
        {
            // The query runs before the collection is touched, so if it throws, the previous list
            // stays; the empty catch swallows every exception.
            var devices = await _buildService.GetConnectedDevicesAsync();
            ConnectedDevices.Clear();
            foreach (var device in devices)
            {
                ConnectedDevices.Add(device);
            }

            // Keeps the current selection while that device is still listed, otherwise picks the
            // first one; with no devices, the old selection is left in place.
            if (ConnectedDevices.Count > 0)
            {
                if (SelectedDeviceId == null || !ConnectedDevices.Contains(SelectedDeviceId))
                {
                    SelectedDeviceId = ConnectedDevices[0];
                }
            }
        }
        catch
        {
        }
    }

    private void ExecuteOpenOutputFolder()
    {
        string outputDir = Project.OutputDirectory;
        // Opens the output folder itself when it exists. Only otherwise does Explorer open with
        // the last package file selected, and if neither exists nothing happens.
        if (!string.IsNullOrEmpty(outputDir) && Directory.Exists(outputDir))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = outputDir,
                UseShellExecute = true
            });
        }
        else if (!string.IsNullOrEmpty(LastGeneratedPackagePath) && File.Exists(LastGeneratedPackagePath))
        {
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{LastGeneratedPackagePath}\"");
        }
    }
}
