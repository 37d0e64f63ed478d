/*
 * Hosts the WebView engine and behaviour settings page, which binds straight to the current
 * project. Its CurrentProjectChanged handler re-raises Project so bindings follow a newly opened
 * project. Next goes to Permissions.
 */
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.ViewModels
{
    public class WebViewSettingsViewModel : ViewModelBase
    {
        private readonly IProjectService _projectService;
        private readonly INavigationService _navigationService;

        public ProjectConfiguration Project => _projectService.CurrentProject;

        public System.Windows.Input.ICommand NextStepCommand { get; }

        public WebViewSettingsViewModel(IProjectService projectService, INavigationService navigationService)
        {
            _projectService = projectService;
            _navigationService = navigationService;

            Title = "WebView Engine & Behavior";

            _projectService.CurrentProjectChanged += (s, p) =>
            {
                OnPropertyChanged(nameof(Project));
            };

            NextStepCommand = new RelayCommand(() => _navigationService.NavigateTo("Permissions"));
        }
    }
}
