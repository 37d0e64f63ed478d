/*
 * Backs the website URL page, which binds to the current project's WebUrl. Next goes to
 * AppBranding. The validate command normalises the URL in place and reports the result through the
 * logger, and the Project re-raise keeps bindings on the current project.
 */
using System;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.ViewModels
{
    public class WebsiteUrlViewModel : ViewModelBase
    {
        private readonly IProjectService _projectService;
        private readonly INavigationService _navigationService;
        private readonly ILoggerService _logger;

        public ProjectConfiguration Project => _projectService.CurrentProject;

        public System.Windows.Input.ICommand ValidateUrlCommand { get; }
        public System.Windows.Input.ICommand NextStepCommand { get; }

        public WebsiteUrlViewModel(IProjectService projectService, INavigationService navigationService, ILoggerService logger)
        {
            _projectService = projectService;
            _navigationService = navigationService;
            _logger = logger;

            Title = "Website URL Configuration";

            _projectService.CurrentProjectChanged += (s, p) =>
            {
                OnPropertyChanged(nameof(Project));
            };

            ValidateUrlCommand = new RelayCommand(ExecuteValidateUrl);
            NextStepCommand = new RelayCommand(() => _navigationService.NavigateTo("AppBranding"));
        }

        private void ExecuteValidateUrl()
        {
            string url = Project.WebUrl?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(url))
            {
                _logger.LogWarning("Please enter a valid website URL.");
                return;
            }

            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }
            Project.WebUrl = url;

            _logger.LogSuccess($"URL validated: {Project.WebUrl}");
        }
    }
}
