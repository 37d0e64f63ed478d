/*
 * Drives an Android device-testing screen. It asks a device service for ADB status and the
 * attached devices, keeps one device selected, and runs install, launch, screenshot and log-fetch
 * operations against that device's serial. Each operation sets IsBusy while it runs and writes its
 * result or exception message to its own status property, so failures appear in the UI instead of
 * propagating. A banner text and color are recomputed from ADB availability, the device list and
 * the selected device's state. Command availability hinges on CanTestDevice, and property-change
 * notifications re-query the command predicates.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.ViewModels
{
    /// <summary>
    /// ViewModel for real-time Android Device Manager and Live Preview console.
    /// </summary>
    public class DeviceManagerViewModel : ViewModelBase
    {
        private readonly IAndroidDeviceService _deviceService;
        private readonly IProjectService _projectService;
        private readonly ILoggerService _logger;

        /// <summary>
        /// Starts as a fresh instance so UpdateStatusBanner can read IsAdbAvailable before the
        /// first refresh assigns a real status.
        /// </summary>
        private AdbEnvironmentStatus _adbStatus = new();
        public AdbEnvironmentStatus AdbStatus
        {
            get => _adbStatus;
            set => SetProperty(ref _adbStatus, value);
        }

        /// <summary>
        /// Cleared and refilled on every refresh that finds ADB available, so the bound list
        /// mirrors the service's latest result in the order it was returned.
        /// </summary>
        public ObservableCollection<AndroidDeviceInfo> Devices { get; } = new();

        private AndroidDeviceInfo? _selectedDevice;
        public AndroidDeviceInfo? SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                // The derived flags and the banner are refreshed only when SetProperty reports a
                // change; assigning the same device again does nothing here.
                if (SetProperty(ref _selectedDevice, value))
                {
                    OnPropertyChanged(nameof(HasSelectedDevice));
                    OnPropertyChanged(nameof(CanTestDevice));
                    UpdateStatusBanner();
                }
            }
        }

        public bool HasSelectedDevice => SelectedDevice != null;
        /// <summary>
        /// Example: an online device selected while a screenshot is running gives false, so
        /// install, launch, screenshot and log fetching are disabled until IsBusy clears.
        /// </summary>
        public bool CanTestDevice => SelectedDevice != null && SelectedDevice.IsOnline && !IsBusy;

        private string _statusBannerText = "Scanning for connected Android devices...";
        public string StatusBannerText
        {
            get => _statusBannerText;
            set => SetProperty(ref _statusBannerText, value);
        }

        /// <summary>
        /// Hex color string paired with the banner text; each branch of UpdateStatusBanner and
        /// RefreshDevicesAsync sets both together so they stay consistent.
        /// </summary>
        private string _statusBannerColor = "#3B82F6";
        public string StatusBannerColor
        {
            get => _statusBannerColor;
            set => SetProperty(ref _statusBannerColor, value);
        }

        /// <summary>
        /// Default host:port text, passed unchanged to the device service when connecting.
        /// </summary>
        private string _wirelessEndpoint = "192.168.1.100:5555";
        public string WirelessEndpoint
        {
            get => _wirelessEndpoint;
            set => SetProperty(ref _wirelessEndpoint, value);
        }

        private string _wirelessStatusText = string.Empty;
        public string WirelessStatusText
        {
            get => _wirelessStatusText;
            set => SetProperty(ref _wirelessStatusText, value);
        }

        // Live APK Installation and launching
        private string _selectedApkPath = string.Empty;
        public string SelectedApkPath
        {
            get => _selectedApkPath;
            set
            {
                if (SetProperty(ref _selectedApkPath, value))
                {
                    OnPropertyChanged(nameof(HasSelectedApk));
                }
            }
        }
        /// <summary>
        /// Reads the disk on every evaluation, but a change is raised only when the path changes,
        /// so a file removed later is noticed only when the predicate is next re-queried.
        /// </summary>
        public bool HasSelectedApk => !string.IsNullOrWhiteSpace(SelectedApkPath) && File.Exists(SelectedApkPath);

        private string _installResultText = string.Empty;
        public string InstallResultText
        {
            get => _installResultText;
            set => SetProperty(ref _installResultText, value);
        }

        private bool _isInstallSuccess;
        public bool IsInstallSuccess
        {
            get => _isInstallSuccess;
            set => SetProperty(ref _isInstallSuccess, value);
        }

        private string _launchPackageName = string.Empty;
        public string LaunchPackageName
        {
            get => _launchPackageName;
            set => SetProperty(ref _launchPackageName, value);
        }

        /// <summary>
        /// Passed as-is to the launch call; unlike the package name it is not checked for blank
        /// before launching.
        /// </summary>
        private string _launchActivityName = "MainActivity";
        public string LaunchActivityName
        {
            get => _launchActivityName;
            set => SetProperty(ref _launchActivityName, value);
        }

        private string _launchResultText = string.Empty;
        public string LaunchResultText
        {
            get => _launchResultText;
            set => SetProperty(ref _launchResultText, value);
        }

        // Screenshots
        private string _lastScreenshotPath = string.Empty;
        public string LastScreenshotPath
        {
            get => _lastScreenshotPath;
            set
            {
                if (SetProperty(ref _lastScreenshotPath, value))
                {
                    OnPropertyChanged(nameof(HasScreenshot));
                }
            }
        }
        /// <summary>
        /// Like HasSelectedApk, checks file existence on each read and is only re-announced when
        /// the path changes.
        /// </summary>
        public bool HasScreenshot => !string.IsNullOrEmpty(LastScreenshotPath) && File.Exists(LastScreenshotPath);

        private string _screenshotStatusText = string.Empty;
        public string ScreenshotStatusText
        {
            get => _screenshotStatusText;
            set => SetProperty(ref _screenshotStatusText, value);
        }

        // Logcat Viewer
        private string _logFilterTag = "chromium";
        /// <summary>
        /// Forwarded as the filter tag to the log fetch; its value is read at fetch time, so
        /// editing it affects only the next fetch.
        /// </summary>
        public string LogFilterTag
        {
            get => _logFilterTag;
            set => SetProperty(ref _logFilterTag, value);
        }

        private string _deviceLogs = string.Empty;
        public string DeviceLogs
        {
            get => _deviceLogs;
            set => SetProperty(ref _deviceLogs, value);
        }

        // Commands
        public ICommand RefreshDevicesCommand { get; }
        public ICommand RestartAdbCommand { get; }
        public ICommand ConnectWirelessCommand { get; }
        public ICommand BrowseApkCommand { get; }
        public ICommand InstallApkCommand { get; }
        public ICommand LaunchAppCommand { get; }
        public ICommand CaptureScreenshotCommand { get; }
        public ICommand FetchLogsCommand { get; }
        public ICommand ClearLogsCommand { get; }

        public DeviceManagerViewModel(
            IAndroidDeviceService deviceService,
            IProjectService projectService,
            ILoggerService logger)
        {
            _deviceService = deviceService;
            _projectService = projectService;
            _logger = logger;
            Title = "Android Devices & Live Testing";

            // These three have no CanExecute predicate, so they stay enabled even while another
            // operation holds IsBusy.
            RefreshDevicesCommand = new RelayCommand(async () => await RefreshDevicesAsync());
            RestartAdbCommand = new RelayCommand(async () => await RestartAdbAsync());
            ConnectWirelessCommand = new RelayCommand(async () => await ConnectWirelessAsync());

            BrowseApkCommand = new RelayCommand(ExecuteBrowseApk);
            // Requires a selected online device, not busy, plus a path that exists on disk.
            InstallApkCommand = new RelayCommand(async () => await InstallApkAsync(), () => CanTestDevice && HasSelectedApk);
            LaunchAppCommand = new RelayCommand(async () => await LaunchAppAsync(), () => CanTestDevice && !string.IsNullOrWhiteSpace(LaunchPackageName));
            CaptureScreenshotCommand = new RelayCommand(async () => await CaptureScreenshotAsync(), () => CanTestDevice);
            
            FetchLogsCommand = new RelayCommand(async () => await FetchLogsAsync(), () => CanTestDevice);
            // Always enabled; it only empties the displayed text and does not touch the device.
            ClearLogsCommand = new RelayCommand(() => DeviceLogs = string.Empty);

            // The commands' CanExecute read these values, so the buttons are re-queried whenever
            // one of them changes.
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName is nameof(IsBusy) or nameof(CanTestDevice) or nameof(HasSelectedApk) or nameof(LaunchPackageName))
                {
                    ((RelayCommand)InstallApkCommand).RaiseCanExecuteChanged();
                    ((RelayCommand)LaunchAppCommand).RaiseCanExecuteChanged();
                    ((RelayCommand)CaptureScreenshotCommand).RaiseCanExecuteChanged();
                    ((RelayCommand)FetchLogsCommand).RaiseCanExecuteChanged();
                }
            };

            // Auto-populate package name from current project
            if (!string.IsNullOrWhiteSpace(_projectService.CurrentProject.PackageName))
            {
                // Seeds the launch target from the project already loaded when the view model is
                // built.
                LaunchPackageName = _projectService.CurrentProject.PackageName;
            }

            // A null project or a blank package name leaves the previous LaunchPackageName in
            // place instead of clearing it.
            _projectService.CurrentProjectChanged += (s, proj) =>
            {
                if (proj != null && !string.IsNullOrWhiteSpace(proj.PackageName))
                {
                    LaunchPackageName = proj.PackageName;
                }
            };
        }

        /// <summary>
        /// The constructor does not scan, so the first device list appears only after a caller
        /// awaits this.
        /// </summary>
        public async Task InitializeAsync()
        {
            await RefreshDevicesAsync();
        }

        public async Task RefreshDevicesAsync()
        {
            IsBusy = true;
            StatusBannerText = "Scanning ADB and connected devices...";
            StatusBannerColor = "#3B82F6";

            try
            {
                AdbStatus = await _deviceService.GetAdbStatusAsync();
                
                if (!AdbStatus.IsAdbAvailable)
                {
                    // Clearing the list and the selection keeps operations from targeting a device
                    // from an earlier scan.
                    Devices.Clear();
                    SelectedDevice = null;
                    // The SelectedDevice setter above already ran UpdateStatusBanner with the new
                    // AdbStatus; these lines set the same text and color explicitly before
                    // returning.
                    StatusBannerText = "ADB Not Available — Platform Tools missing. Configure Android SDK in Settings.";
                    StatusBannerColor = "#EF4444";
                    return;
                }

                // Store previous selected serial to maintain selection
                string? previousSerial = SelectedDevice?.Serial;
                
                // The previous serial is captured before this await because the list and selection
                // are rebuilt afterward.
                var connected = await _deviceService.GetConnectedDevicesAsync();
                
                Devices.Clear();
                foreach (var d in connected)
                {
                    Devices.Add(d);
                }

                if (Devices.Count > 0)
                {
                    // Selection follows the serial, not the object, because the list holds new
                    // instances. Example: if emulator-5554 was selected and is still listed, it is
                    // reselected; if it has gone, the first device becomes the selection.
                    SelectedDevice = Devices.FirstOrDefault(d => d.Serial == previousSerial) ?? Devices[0];
                }
                else
                {
                    SelectedDevice = null;
                }

                // Needed even though the setter calls it: when no devices are found and nothing
                // was selected before, the setter sees no change and the scanning text would
                // otherwise remain.
                UpdateStatusBanner();
            }
            catch (Exception ex)
            {
                _logger.LogError($"Device refresh error: {ex.Message}");
                StatusBannerText = $"Error scanning devices: {ex.Message}";
                StatusBannerColor = "#EF4444";
            }
            finally
            {
                IsBusy = false;
                // Raised explicitly so bindings to CanTestDevice see the final state after both
                // the device and IsBusy have settled.
                OnPropertyChanged(nameof(CanTestDevice));
            }
        }

        public void UpdateStatusBanner()
        {
            // Order matters: missing ADB overrides everything, then an empty list, then the
            // selected device's state.
            if (!AdbStatus.IsAdbAvailable)
            {
                StatusBannerText = "ADB Not Available — Platform Tools missing. Configure Android SDK in Settings.";
                StatusBannerColor = "#EF4444";
                return;
            }

            if (Devices.Count == 0)
            {
                StatusBannerText = "No Android device or emulator connected. Connect device via USB with USB Debugging enabled, or launch an emulator.";
                StatusBannerColor = "#64748B";
                return;
            }

            if (SelectedDevice != null)
            {
                // Unauthorized is tested before IsOnline so that state gets its own prompt instead
                // of falling into the offline message.
                if (SelectedDevice.State == AndroidDeviceState.Unauthorized)
                {
                    StatusBannerText = $"Device '{SelectedDevice.DisplayName}' is unauthorized. Action required: Unlock screen and tap 'Always allow from this computer'.";
                    StatusBannerColor = "#F59E0B";
                }
                else if (SelectedDevice.IsOnline)
                {
                    // An empty AndroidVersion leaves out the bracketed suffix instead of showing
                    // empty brackets.
                    string osInfo = !string.IsNullOrEmpty(SelectedDevice.AndroidVersion) ? $" ({SelectedDevice.AndroidVersion})" : "";
                    StatusBannerText = $"Device Ready: {SelectedDevice.DisplayName}{osInfo}. Live APK installation and runtime debugging enabled.";
                    StatusBannerColor = "#10B981";
                }
                else
                {
                    StatusBannerText = $"Device '{SelectedDevice.DisplayName}' is offline. Reconnect USB cable or restart device.";
                    StatusBannerColor = "#EF4444";
                }
            }
            else
            {
                // Reached only when devices exist but none is selected; a refresh always selects
                // one, so this follows the selection being cleared elsewhere.
                StatusBannerText = $"{Devices.Count} devices detected. Select a target device above.";
                StatusBannerColor = "#3B82F6";
            }
        }

        private async Task RestartAdbAsync()
        {
            IsBusy = true;
            // Only the text changes here; the color keeps its previous value until the refresh or
            // an error sets it.
            StatusBannerText = "Restarting ADB daemon...";
            try
            {
                await _deviceService.RestartAdbServerAsync();
                // The refresh clears IsBusy in its own finally before returning. The catch and
                // finally here cover a restart call that throws.
                await RefreshDevicesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError($"ADB restart error: {ex.Message}");
                StatusBannerText = $"Error restarting ADB: {ex.Message}";
                StatusBannerColor = "#EF4444";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ConnectWirelessAsync()
        {
            // A blank endpoint returns without setting IsBusy or changing the status text.
            if (string.IsNullOrWhiteSpace(WirelessEndpoint)) return;
            IsBusy = true;
            WirelessStatusText = "Connecting...";
            try
            {
                var result = await _deviceService.ConnectWirelessAsync(WirelessEndpoint);
                if (result.Success)
                {
                    WirelessStatusText = $"Connected to {WirelessEndpoint}!";
                    // A successful connect triggers a full rescan so the wireless device appears
                    // in the list; that refresh resets IsBusy before this finally runs again.
                    await RefreshDevicesAsync();
                }
                else
                {
                    // A failure reported by the service and a thrown exception both produce the
                    // same prefix, so the user sees one message format.
                    WirelessStatusText = $"Connection failed: {result.ErrorMessage}";
                }
            }
            catch (Exception ex)
            {
                WirelessStatusText = $"Connection failed: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ExecuteBrowseApk()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Android Package (APK)",
                Filter = "Android Application Package (*.apk)|*.apk|All Files (*.*)|*.*",
                InitialDirectory = System.IO.Directory.Exists(_projectService.CurrentProject.OutputDirectory) ? _projectService.CurrentProject.OutputDirectory : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            // Cancelling leaves both the previous path and the previous install result untouched.
            if (dialog.ShowDialog() == true)
            {
                SelectedApkPath = dialog.FileName;
                // Clears the old install result so it is not shown against a newly chosen file.
                InstallResultText = string.Empty;
            }
        }

        public async Task InstallApkAsync()
        {
            // Repeats the command's checks because this method is public and can be called without
            // going through the command.
            if (SelectedDevice == null || !SelectedDevice.IsOnline || !HasSelectedApk) return;

            IsBusy = true;
            InstallResultText = "Installing APK on target device...";
            // Reset before the call so an earlier success is not displayed while this install runs
            // or after it fails.
            IsInstallSuccess = false;

            try
            {
                var result = await _deviceService.InstallApkAsync(SelectedDevice.Serial, SelectedApkPath);
                IsInstallSuccess = result.Success;
                // On failure the service's message is shown without a prefix, unlike the launch
                // and screenshot messages.
                InstallResultText = result.Success 
                    ? "APK installed successfully!" 
                    : result.ErrorMessage;
            }
            catch (Exception ex)
            {
                IsInstallSuccess = false;
                InstallResultText = $"Installation error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task LaunchAppAsync()
        {
            // Same guard as the command predicate, without the IsBusy test, so direct callers
            // cannot launch on an offline or missing device.
            if (SelectedDevice == null || !SelectedDevice.IsOnline || string.IsNullOrWhiteSpace(LaunchPackageName)) return;

            IsBusy = true;
            LaunchResultText = "Launching application...";

            try
            {
                var result = await _deviceService.LaunchAppAsync(
                    SelectedDevice.Serial, 
                    LaunchPackageName,
                    LaunchActivityName);

                LaunchResultText = result.Success 
                    ? "Application launched on device!" 
                    : $"Launch error: {result.ErrorMessage}";
            }
            catch (Exception ex)
            {
                LaunchResultText = $"Error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task CaptureScreenshotAsync()
        {
            if (SelectedDevice == null || !SelectedDevice.IsOnline) return;

            IsBusy = true;
            ScreenshotStatusText = "Capturing device display...";

            try
            {
                // Screenshots go to a fixed folder under the system temp path; CreateDirectory
                // does nothing if it already exists.
                string tempDir = Path.Combine(Path.GetTempPath(), "Web2APKStudio", "Screenshots");
                Directory.CreateDirectory(tempDir);
                // The name carries local time to the second, so the folder lists captures in time
                // order.
                string outPath = Path.Combine(tempDir, $"screenshot_{DateTime.Now:yyyyMMdd_HHmmss}.png");

                var result = await _deviceService.CaptureScreenshotAsync(SelectedDevice.Serial, outPath);
                
                if (result.Success)
                {
                    // Stores the path the service reports, not the path that was requested, so
                    // HasScreenshot follows the file that actually exists.
                    LastScreenshotPath = result.ImagePath;
                    // Integer division by 1024 truncates: 1,536,000 bytes shows as 1500 KB, and a
                    // file under 1024 bytes shows as 0 KB.
                    ScreenshotStatusText = $"Captured ({new FileInfo(result.ImagePath).Length / 1024} KB)";
                }
                else
                {
                    ScreenshotStatusText = $"Screenshot failed: {result.ErrorMessage}";
                }
            }
            catch (Exception ex)
            {
                ScreenshotStatusText = $"Error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task FetchLogsAsync()
        {
            if (SelectedDevice == null || !SelectedDevice.IsOnline) return;

            IsBusy = true;
            try
            {
                // At most 150 lines filtered by the current tag are requested.
                string logs = await _deviceService.GetFilteredLogsAsync(
                    SelectedDevice.Serial, 
                    maxLines: 150, 
                    filterTag: LogFilterTag);
                
                // Replaces the log text instead of appending, so each fetch shows only the latest
                // snapshot.
                DeviceLogs = logs;
            }
            catch (Exception ex)
            {
                // An error also replaces any logs shown before, leaving only the message.
                DeviceLogs = $"Error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
