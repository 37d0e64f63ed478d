/*
 * Backs the settings page, tying together app settings, theme choice, build-environment
 * diagnostics and license activation. The folder pickers write paths into the shared AppSettings
 * and save them straight away; the Java and SDK pickers also start a diagnostics refresh. Theme
 * and license state are read live from their services, and property changes are re-raised whenever
 * those services report a change, so derived text such as the tier line and the masked key stays
 * current. Activation checks the input locally before handing the key to the license service, then
 * reports the outcome through ActivationMessage and IsActivationSuccess.
 */
using System.Windows.Input;
using Microsoft.Win32;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;
using Website2ApkBuilder.Infrastructure.Configuration;

namespace Web2APKStudio.ViewModels;

public class SettingsViewModel : ViewModelBase
{
    private readonly IConfigurationService _configService;
    private readonly IThemeService _themeService;
    private readonly IEnvironmentDiagnosticService _diagnosticService;
    private readonly ILoggerService _logger;
    private readonly ILicenseService _licenseService;

    /// <summary>
    /// Holds the text typed into the activation box; it is cleared after a successful activation.
    /// </summary>
    private string _serialKeyInput = string.Empty;
    private string _activationMessage = string.Empty;
    private bool _isActivationSuccess;

    public AppSettings Settings => _configService.Settings;
    public BuildEnvironmentInfo EnvironmentInfo => _diagnosticService.EnvironmentInfo;
    
    public ICommand RefreshDiagnosticsCommand { get; }
    public ICommand OpenNodeJsDownloadCommand { get; }

    /// <summary>
    /// IsDarkTheme and IsLightTheme work as a radio pair. Setting either to false does nothing, and
    /// setting one to true switches only when the theme differs, then raises both so the other
    /// button updates.
    /// </summary>
    public bool IsDarkTheme
    {
        get => _themeService.CurrentTheme == ApplicationTheme.Dark;
        set
        {
            if (value && _themeService.CurrentTheme != ApplicationTheme.Dark)
            {
                _themeService.SetTheme(ApplicationTheme.Dark);
                OnPropertyChanged(nameof(IsDarkTheme));
                OnPropertyChanged(nameof(IsLightTheme));
            }
        }
    }

    public bool IsLightTheme
    {
        get => _themeService.CurrentTheme == ApplicationTheme.Light;
        set
        {
            if (value && _themeService.CurrentTheme != ApplicationTheme.Light)
            {
                _themeService.SetTheme(ApplicationTheme.Light);
                OnPropertyChanged(nameof(IsLightTheme));
                OnPropertyChanged(nameof(IsDarkTheme));
            }
        }
    }

    // License Management Properties
    public LicenseStatus LicenseStatus => _licenseService.Status;
    public bool IsPro => _licenseService.IsPro;
    
    /// <summary>
    /// For example, a free status with 2 remaining out of 3 reads "Free Edition (2 of 3 APK builds
    /// remaining)"; Pro gets a fixed line.
    /// </summary>
    public string LicenseTierText
    {
        get
        {
            if (!_licenseService.IsPro)
            {
                return $"Free Edition ({_licenseService.Status.RemainingFreeApkBuilds} of {_licenseService.Status.MaxFreeApkBuilds} APK builds remaining)";
            }
            return "Pro Edition — Unlimited APK & AAB Builds";
        }
    }

    /// <summary>
    /// Three cases each pick a color string: free with no builds left (remaining at or below zero),
    /// free with builds left, and Pro.
    /// </summary>
    public string LicenseStatusColor
    {
        get
        {
            if (!_licenseService.IsPro)
            {
                return _licenseService.Status.RemainingFreeApkBuilds <= 0 ? "#EF4444" : "#10B981";
            }
            return "#6366F1";
        }
    }

    /// <summary>
    /// Empty when the edition is not Pro or no key is stored. The trimmed key is shown whole up to
    /// 28 characters; a longer key keeps its first 14 and last 8 characters with twelve mask
    /// characters between, so a 40-character key displays as 34 characters.
    /// </summary>
    public string MaskedLicenseKey
    {
        get
        {
            if (!_licenseService.IsPro || string.IsNullOrEmpty(_licenseService.Status.LicenseKey)) return string.Empty;
            string key = _licenseService.Status.LicenseKey.Trim();
            if (key.Length > 28)
            {
                return key.Substring(0, 14) + "••••••••••••" + key.Substring(key.Length - 8);
            }
            return key;
        }
    }

    /// <summary>
    /// The stored date is in UTC and is converted to local time before being formatted as month
    /// name, day and year; with no date, a fixed text is shown instead.
    /// </summary>
    public string ActivationDateText
    {
        get
        {
            if (_licenseService.Status.ActivatedDateUtc.HasValue)
            {
                return _licenseService.Status.ActivatedDateUtc.Value.ToLocalTime().ToString("MMMM dd, yyyy");
            }
            return "Lifetime Local License";
        }
    }

    public string SerialKeyInput
    {
        get => _serialKeyInput;
        set => SetProperty(ref _serialKeyInput, value);
    }

    public string ActivationMessage
    {
        get => _activationMessage;
        set => SetProperty(ref _activationMessage, value);
    }

    public bool IsActivationSuccess
    {
        get => _isActivationSuccess;
        set => SetProperty(ref _isActivationSuccess, value);
    }

    public ICommand BrowseJavaHomeCommand { get; }
    public ICommand BrowseAndroidSdkCommand { get; }
    public ICommand BrowseDefaultOutputCommand { get; }
    public ICommand SaveSettingsCommand { get; }
    public ICommand ClearCacheCommand { get; }
    public ICommand ActivateKeyCommand { get; }

    public SettingsViewModel(
        IConfigurationService configService,
        IThemeService themeService,
        IEnvironmentDiagnosticService diagnosticService,
        ILoggerService logger,
        ILicenseService licenseService)
    {
        _configService = configService;
        _themeService = themeService;
        _diagnosticService = diagnosticService;
        _logger = logger;
        _licenseService = licenseService;
        Title = "Settings & Preferences";

        // Every property derived from the license status is re-raised, because each one reads the
        // service directly and has no backing field.
        _licenseService.LicenseChanged += (s, st) => {
            OnPropertyChanged(nameof(LicenseStatus));
            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(LicenseTierText));
            OnPropertyChanged(nameof(LicenseStatusColor));
            OnPropertyChanged(nameof(MaskedLicenseKey));
            OnPropertyChanged(nameof(ActivationDateText));
        };

        // The header's theme toggle changes the theme too, so the radio buttons follow it.
        _themeService.ThemeChanged += (s, t) =>
        {
            OnPropertyChanged(nameof(IsDarkTheme));
            OnPropertyChanged(nameof(IsLightTheme));
        };

        // Presets the success message so a Pro install shows it on opening, without any activation
        // in this session.
        if (_licenseService.IsPro)
        {
            ActivationMessage = "Web2APK Studio Pro is permanently activated on this computer.";
            IsActivationSuccess = true;
        }

        BrowseJavaHomeCommand = new RelayCommand(ExecuteBrowseJavaHome);
        BrowseAndroidSdkCommand = new RelayCommand(ExecuteBrowseAndroidSdk);
        BrowseDefaultOutputCommand = new RelayCommand(ExecuteBrowseDefaultOutput);
        SaveSettingsCommand = new RelayCommand(ExecuteSaveSettings);
        ClearCacheCommand = new RelayCommand(ExecuteClearCache);
        ActivateKeyCommand = new RelayCommand(ExecuteActivateKey);

        // EnvironmentInfo is raised only after the await, so bindings re-read the refreshed
        // information.
        RefreshDiagnosticsCommand = new RelayCommand(async () =>
        {
            _logger.LogInfo("[Settings] Refreshing build environment diagnostics...");
            await _diagnosticService.RefreshDiagnosticsAsync();
            OnPropertyChanged(nameof(EnvironmentInfo));
        });

        // Opens the download page in the default browser through the shell; if the launch fails,
        // the error is logged as a warning instead of thrown.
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
    }

    private void ExecuteActivateKey()
    {
        // Blank or whitespace-only input is rejected here, without calling the license service.
        if (string.IsNullOrWhiteSpace(SerialKeyInput))
        {
            ActivationMessage = "Please enter a valid Web2APK Studio Pro serial key.";
            IsActivationSuccess = false;
            return;
        }

        if (_licenseService.ActivateSerialKey(SerialKeyInput, out string? errorMsg))
        {
            ActivationMessage = "Web2APK Studio Pro activated successfully! Unlimited builds unlocked.";
            IsActivationSuccess = true;
            // The box is cleared on success, and the key and date properties are raised here
            // directly, not only through LicenseChanged.
            SerialKeyInput = string.Empty;
            
            OnPropertyChanged(nameof(MaskedLicenseKey));
            OnPropertyChanged(nameof(ActivationDateText));
        }
        else
        {
            // Shows the service's message when it gives one, and a generic text otherwise.
            ActivationMessage = errorMsg ?? "Invalid or unrecognized serial key.";
            IsActivationSuccess = false;
        }
    }

    private void ExecuteBrowseJavaHome()
    {
        var dlg = new OpenFolderDialog { Title = "Select Java 17 JDK Home Directory" };
        if (dlg.ShowDialog() == true)
        {
            // Saved at once, so the value persists without pressing Save.
            Settings.CustomJavaHome = dlg.FolderName;
            _configService.Save();
            // Runs the diagnostics refresh as the Refresh button does, so the tool status panel
            // re-reads EnvironmentInfo once it completes.
            RefreshDiagnosticsCommand.Execute(null);
            // Raised so bindings on Settings re-read the changed path.
            OnPropertyChanged(nameof(Settings));
        }
    }

    private void ExecuteBrowseAndroidSdk()
    {
        var dlg = new OpenFolderDialog { Title = "Select Android SDK Directory" };
        if (dlg.ShowDialog() == true)
        {
            Settings.CustomAndroidSdkPath = dlg.FolderName;
            _configService.Save();
            RefreshDiagnosticsCommand.Execute(null);
            OnPropertyChanged(nameof(Settings));
        }
    }

    private void ExecuteBrowseDefaultOutput()
    {
        var dlg = new OpenFolderDialog { Title = "Select Default Build Output Directory" };
        if (dlg.ShowDialog() == true)
        {
            // Unlike the Java and SDK pickers, this one does not refresh the diagnostics.
            Settings.DefaultOutputFolder = dlg.FolderName;
            _configService.Save();
            OnPropertyChanged(nameof(Settings));
        }
    }

    private void ExecuteSaveSettings()
    {
        // Saves whatever edits the bindings have already written into Settings.
        _configService.Save();
        _logger.LogSuccess("Settings saved successfully.");
    }

    private void ExecuteClearCache()
    {
        try
        {
            // Only this app's subfolder of the user temp directory is removed, recursively; if the
            // folder is missing, the cache still counts as cleared.
            string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Web2APKStudio");
            if (System.IO.Directory.Exists(tempDir))
            {
                System.IO.Directory.Delete(tempDir, true);
            }
            _logger.LogSuccess("Build cache cleared.");
        }
        catch (Exception ex)
        {
            // Any exception from the delete is logged instead of thrown.
            _logger.LogError("Failed to clear cache: " + ex.Message);
        }
    }
}
