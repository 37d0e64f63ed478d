/*
 * Backs the monetization step of the project wizard: it exposes the current project for binding,
 * re-announces it when the project service swaps projects, and its next-step command moves on to
 * the push notifications page.
 */
using System.Windows.Input;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.ViewModels;

public class MonetizationViewModel : ViewModelBase
{
    private readonly IProjectService _projectService;
    private readonly INavigationService _navigationService;

    public ProjectConfiguration Project => _projectService.CurrentProject;
    public ICommand NextStepCommand { get; }

    public MonetizationViewModel(IProjectService projectService, INavigationService navigationService)
    {
        _projectService = projectService;
        _navigationService = navigationService;
        Title = "Monetization & Ads";

        _projectService.CurrentProjectChanged += (s, p) => OnPropertyChanged(nameof(Project));
        NextStepCommand = new RelayCommand(() => _navigationService.NavigateTo("PushNotifications"));
    }
}
