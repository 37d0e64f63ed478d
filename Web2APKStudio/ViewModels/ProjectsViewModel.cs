/*
 * Backs the projects page: it creates new projects, opens them from a file dialog or the recent
 * list, and saves the current one, all through the project service. After a project is created, or
 * after an open reports success, it moves to the Website URL page; a cancelled or failed open
 * leaves the user on the current page. RecentProjects hands out the service's own collection, so
 * the view sees the service's additions and removals directly.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Win32;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.ViewModels;

public class ProjectsViewModel : ViewModelBase
{
    private readonly IProjectService _projectService;
    private readonly INavigationService _navigationService;
    private readonly ILoggerService _logger;

    public ObservableCollection<RecentProjectItem> RecentProjects => _projectService.RecentProjects;
    public ProjectConfiguration CurrentProject => _projectService.CurrentProject;

    public ICommand CreateNewProjectCommand { get; }
    public ICommand OpenProjectCommand { get; }
    public ICommand SaveProjectCommand { get; }
    public ICommand OpenItemCommand { get; }

    public ProjectsViewModel(IProjectService projectService, INavigationService navigationService, ILoggerService logger)
    {
        _projectService = projectService;
        _navigationService = navigationService;
        _logger = logger;
        Title = "Projects & Workspaces";

        _projectService.CurrentProjectChanged += (s, p) => OnPropertyChanged(nameof(CurrentProject));

        CreateNewProjectCommand = new RelayCommand(ExecuteCreateNew);
        OpenProjectCommand = new RelayCommand(async () => await ExecuteOpenAsync());
        SaveProjectCommand = new RelayCommand(async () => await _projectService.SaveProjectAsync());
        // Opens a recent project, then goes to the Website URL step when it opened.
        OpenItemCommand = new RelayCommand<RecentProjectItem>(async item =>
        {
            if (item != null && await _projectService.OpenProjectAsync(item.FilePath))
            {
                _navigationService.NavigateTo("WebsiteUrl");
            }
        });
    }

    private void ExecuteCreateNew()
    {
        // Creates first and then navigates, so the Website URL page binds to the fresh project.
        _projectService.CreateNewProject();
        _navigationService.NavigateTo("WebsiteUrl");
    }

    private async Task ExecuteOpenAsync()
    {
        // The filter offers .w2a and .json project files, with all files as the second choice.
        var dialog = new OpenFileDialog
        {
            Filter = "Web2APK Project (*.w2a;*.json)|*.w2a;*.json|All Files (*.*)|*.*",
            Title = "Open Web2APK Project"
        };

        // ShowDialog returns false or null on cancel, and only true goes on to open the file.
        if (dialog.ShowDialog() == true)
        {
            bool success = await _projectService.OpenProjectAsync(dialog.FileName);
            if (success)
            {
                _navigationService.NavigateTo("WebsiteUrl");
            }
        }
    }
}
