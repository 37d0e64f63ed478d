/*
 * Backs the push notifications step: it lets the user pick a notification icon file, stores its
 * path on the current project and logs the choice, and its next-step command moves on to the
 * signing and keystore page. The project reference is re-announced whenever the project service
 * swaps projects.
 */
using System.Windows.Input;
using Microsoft.Win32;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.ViewModels;

public class PushNotificationsViewModel : ViewModelBase
{
    private readonly IProjectService _projectService;
    private readonly INavigationService _navigationService;
    private readonly ILoggerService _logger;

    public ProjectConfiguration Project => _projectService.CurrentProject;
    public ICommand BrowseNotificationIconCommand { get; }
    public ICommand NextStepCommand { get; }

    public PushNotificationsViewModel(
        IProjectService projectService,
        INavigationService navigationService,
        ILoggerService logger)
    {
        _projectService = projectService;
        _navigationService = navigationService;
        _logger = logger;
        Title = "Push Notifications";

        _projectService.CurrentProjectChanged += (s, p) => OnPropertyChanged(nameof(Project));

        BrowseNotificationIconCommand = new RelayCommand(ExecuteBrowseIcon);
        NextStepCommand = new RelayCommand(() => _navigationService.NavigateTo("SigningKeystore"));
    }

    private void ExecuteBrowseIcon()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "PNG Image (*.png)|*.png|All Files (*.*)|*.*",
            Title = "Select Notification Icon (White silhouette with transparent background)"
        };
        // Cancelling changes nothing; the chosen path is stored as given, and the file's content
        // is not checked.
        if (dlg.ShowDialog() == true)
        {
            // Written through Project, so it goes to whichever project is current when the button
            // is clicked.
            Project.NotificationIconPath = dlg.FileName;
            _logger.LogInfo($"Selected notification icon: {dlg.FileName}");
        }
    }
}
