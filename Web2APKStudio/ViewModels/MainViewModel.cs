/*
 * Drives the main window shell: it builds the fixed sidebar list of navigation entries, exposes
 * commands for navigating, toggling the theme and the device preview, and creating or saving
 * projects, and relays state from shared services to bindings. Navigation requests go to the
 * navigation service, and its Navigated event marks the matching sidebar entry as selected, so the
 * selection follows navigation started from any view model. Replacing the project is relayed as a
 * change to CurrentProject, because that property only reads through to the project service. A
 * diagnostics refresh is started once during construction.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.ViewModels;

public class MainViewModel : ViewModelBase
{
    private readonly INavigationService _navigationService;
    private readonly IThemeService _themeService;
    private readonly IProjectService _projectService;
    private readonly IEnvironmentDiagnosticService _diagnosticService;

    /// <summary>
    /// Starts true, so the device preview shows until it is toggled.
    /// </summary>
    private bool _isDevicePreviewVisible = true;

    public INavigationService Navigation => _navigationService;
    public ProjectConfiguration CurrentProject => _projectService.CurrentProject;
    public BuildEnvironmentInfo EnvironmentInfo => _diagnosticService.EnvironmentInfo;
    
    /// <summary>
    /// Filled by InitializeNavItems; each Key is a page key passed to the navigation service, so
    /// keys here must match the ones used with NavigateTo elsewhere.
    /// </summary>
    public ObservableCollection<NavItem> NavigationItems { get; } = new();

    public bool IsDevicePreviewVisible
    {
        get => _isDevicePreviewVisible;
        set => SetProperty(ref _isDevicePreviewVisible, value);
    }

    public ICommand NavigateCommand { get; }
    public ICommand ToggleThemeCommand { get; }
    public ICommand ToggleDevicePreviewCommand { get; }
    public ICommand NewProjectCommand { get; }
    public ICommand SaveProjectCommand { get; }

    public MainViewModel(
        INavigationService navigationService,
        IThemeService themeService,
        IProjectService projectService,
        IEnvironmentDiagnosticService diagnosticService)
    {
        _navigationService = navigationService;
        _themeService = themeService;
        _projectService = projectService;
        _diagnosticService = diagnosticService;

        Title = "Web2APK Studio";

        NavigateCommand = new RelayCommand<string>(ExecuteNavigate);
        ToggleThemeCommand = new RelayCommand(() => _themeService.ToggleTheme());
        // Goes through the property setter so SetProperty raises the change for bindings.
        ToggleDevicePreviewCommand = new RelayCommand(() => IsDevicePreviewVisible = !IsDevicePreviewVisible);
        // The order matters: the new project replaces the current one before the Website URL page
        // opens, so that page binds to the fresh project.
        NewProjectCommand = new RelayCommand(() =>
        {
            _projectService.CreateNewProject();
            ExecuteNavigate("WebsiteUrl");
        });
        
        SaveProjectCommand = new RelayCommand(async () =>
        {
            await _projectService.SaveProjectAsync();
        });

        InitializeNavItems();

        _projectService.CurrentProjectChanged += (s, proj) =>
        {
            OnPropertyChanged(nameof(CurrentProject));
        };

        // Only the entry whose Key equals the navigated key ends up selected; a key with no
        // matching entry leaves every entry unselected.
        _navigationService.Navigated += (s, key) =>
        {
            foreach (var item in NavigationItems)
            {
                item.IsSelected = item.Key == key;
            }
        };

        // Started without being awaited, so construction returns before the diagnostics finish.
        _diagnosticService.RefreshDiagnosticsAsync();
    }

    private void InitializeNavItems()
    {
        var items = new[]
        {
            new NavItem { Key = "Dashboard", Title = "Dashboard", IconKey = "IconDashboard", Category = "General" },
            new NavItem { Key = "WebsiteUrl", Title = "Website URL", IconKey = "IconGlobe", Category = "Source" },
            new NavItem { Key = "LocalHtml", Title = "Local HTML", IconKey = "IconFolder", Category = "Source" },
            new NavItem { Key = "AppBranding", Title = "App Branding", IconKey = "IconPalette", Category = "Design" },
            new NavItem { Key = "WebViewSettings", Title = "WebView Settings", IconKey = "IconPhoneSettings", Category = "Engine" },
            new NavItem { Key = "Permissions", Title = "Permissions", IconKey = "IconShield", Category = "Engine" },
            new NavItem { Key = "Monetization", Title = "Monetization", IconKey = "IconMonetization", Category = "Services" },
            new NavItem { Key = "PushNotifications", Title = "Push Notifications", IconKey = "IconBell", Category = "Services" },
            new NavItem { Key = "SigningKeystore", Title = "Signing & Keystore", IconKey = "IconKey", Category = "Build" },
            new NavItem { Key = "BuildExport", Title = "Build & Export", IconKey = "IconBuild", Category = "Build" },
            new NavItem { Key = "DeviceManager", Title = "Android Devices", IconKey = "IconPhoneSettings", Category = "Test & Deploy" },
            new NavItem { Key = "Projects", Title = "Projects", IconKey = "IconProjects", Category = "Manage" },
            new NavItem { Key = "Settings", Title = "Settings", IconKey = "IconSettings", Category = "System" },
            new NavItem { Key = "About", Title = "About", IconKey = "IconAbout", Category = "System" }
        };

        // Clearing first keeps a repeated call from duplicating the entries.
        NavigationItems.Clear();
        foreach (var item in items)
        {
            NavigationItems.Add(item);
        }
        // Marks Dashboard selected by hand, because no Navigated event has fired yet to do it.
        NavigationItems[0].IsSelected = true;
    }

    private void ExecuteNavigate(string key)
    {
        // A null or empty key, for example from a command invoked without a parameter, is ignored
        // rather than passed to the navigation service.
        if (!string.IsNullOrEmpty(key))
        {
            _navigationService.NavigateTo(key);
        }
    }
}
