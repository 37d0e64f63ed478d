/*
 * Backs the start page: it creates a new project, opens one through a file dialog or from the
 * recent list, refreshes environment diagnostics, opens the Node.js download page in the default
 * browser, and navigates to a named page. Creating a project, or opening one successfully, leads
 * to the website URL page. Project is announced again whenever the project service reports a new
 * current project.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.ViewModels;

public class DashboardViewModel : ViewModelBase
{
    private readonly IProjectService _projectService;
    private readonly IEnvironmentDiagnosticService _diagnosticService;
    private readonly INavigationService _navigationService;
    private readonly ILoggerService _logger;

    public ProjectConfiguration Project => _projectService.CurrentProject;
    public BuildEnvironmentInfo EnvironmentInfo => _diagnosticService.EnvironmentInfo;
    public ObservableCollection<RecentProjectItem> RecentProjects => _projectService.RecentProjects;

    public ICommand CreateNewProjectCommand { get; }
    public ICommand OpenProjectCommand { get; }
    public ICommand OpenRecentProjectCommand { get; }
    public ICommand RefreshDiagnosticsCommand { get; }
    public ICommand OpenNodeJsDownloadCommand { get; }
    public ICommand NavigateToCommand { get; }

    public DashboardViewModel(
        IProjectService projectService,
        IEnvironmentDiagnosticService diagnosticService,
        INavigationService navigationService,
        ILoggerService logger)
    {
        _projectService = projectService;
        _diagnosticService = diagnosticService;
        _navigationService = navigationService;
        _logger = logger;

        Title = "Dashboard";

        _projectService.CurrentProjectChanged += (s, p) => OnPropertyChanged(nameof(Project));

        CreateNewProjectCommand = new RelayCommand(ExecuteCreateNewProject);
        OpenProjectCommand = new RelayCommand(async () => await ExecuteOpenProjectAsync());
        // A null item is ignored, and navigation follows only when the project opened.
        OpenRecentProjectCommand = new RelayCommand<RecentProjectItem>(async (item) =>
        {
            if (item != null && await _projectService.OpenProjectAsync(item.FilePath))
            {
                _navigationService.NavigateTo("WebsiteUrl");
            }
        });
        RefreshDiagnosticsCommand = new RelayCommand(async () => await _diagnosticService.RefreshDiagnosticsAsync());
        OpenNodeJsDownloadCommand = new RelayCommand(() =>
        {
            try
            {
                // UseShellExecute lets the shell open the address in the default browser; if that
                // fails, the failure is only logged as a warning.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://nodejs.org/") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Failed to open browser: {ex.Message}");
            }
        });
        // A null or empty destination is ignored rather than passed on to navigation.
        NavigateToCommand = new RelayCommand<string>(dest =>
        {
            if (!string.IsNullOrEmpty(dest))
            {
                _navigationService.NavigateTo(dest);
            }
        });
    }

    private void ExecuteCreateNewProject()
    {
        // The new project is made current first, so the next page shows it.
        _projectService.CreateNewProject();
        _navigationService.NavigateTo("WebsiteUrl");
    }

    private async Task ExecuteOpenProjectAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Web2APK Project (*.w2a;*.json)|*.w2a;*.json|All Files (*.*)|*.*",
            Title = "Open Web2APK Project"
        };

        if (dialog.ShowDialog() == true)
        {
            // Navigation follows only when the service reports success; a cancelled dialog or a
            // failed open leaves the user on this page.
            var success = await _projectService.OpenProjectAsync(dialog.FileName);
            if (success)
            {
                _navigationService.NavigateTo("WebsiteUrl");
            }
        }
    }
}
