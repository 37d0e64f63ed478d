/*
 * Lets the user pick an icon and a splash image through file dialogs and apply one of six preset
 * color schemes, writing each choice straight into the current project held by the project
 * service. Project is not cached, and the CurrentProjectChanged handler announces it again so
 * bindings pick up a newly loaded or created project. The next-step command moves on to the web
 * view settings page.
 */
using System;
using System.Windows.Input;
using Microsoft.Win32;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.ViewModels;

public class AppBrandingViewModel : ViewModelBase
{
    private readonly IProjectService _projectService;
    private readonly INavigationService _navigationService;
    private readonly ILoggerService _logger;

    /// <summary>
    /// Read through on each access rather than stored, so the commands below always edit whichever
    /// project is current at that moment.
    /// </summary>
    public ProjectConfiguration Project => _projectService.CurrentProject;

    public ICommand BrowseIconCommand { get; }
    public ICommand BrowseSplashCommand { get; }
    public ICommand ApplyPaletteCommand { get; }
    public ICommand NextStepCommand { get; }

    public AppBrandingViewModel(
        IProjectService projectService,
        INavigationService navigationService,
        ILoggerService logger)
    {
        _projectService = projectService;
        _navigationService = navigationService;
        _logger = logger;

        Title = "Branding & Colors";

        _projectService.CurrentProjectChanged += (s, p) => OnPropertyChanged(nameof(Project));

        BrowseIconCommand = new RelayCommand(ExecuteBrowseIcon);
        BrowseSplashCommand = new RelayCommand(ExecuteBrowseSplash);
        // The palette name arrives as the command parameter, for example a button passing
        // "Emerald".
        ApplyPaletteCommand = new RelayCommand<string>(ExecuteApplyPalette);
        NextStepCommand = new RelayCommand(() => _navigationService.NavigateTo("WebViewSettings"));
    }

    private void ExecuteBrowseIcon()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image Files (*.png;*.jpg;*.jpeg;*.ico)|*.png;*.jpg;*.jpeg;*.ico|All Files (*.*)|*.*",
            Title = "Select Application Icon (Recommended 512x512 PNG)"
        };

        // ShowDialog returns a nullable bool, and the project changes only on an explicit true, so
        // cancelling keeps the previous icon path.
        if (dialog.ShowDialog() == true)
        {
            Project.AppIconPath = dialog.FileName;
            _logger.LogInfo($"Selected application icon: {dialog.FileName}");
        }
    }

    private void ExecuteBrowseSplash()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image Files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|All Files (*.*)|*.*",
            Title = "Select Splash Screen Graphic"
        };

        if (dialog.ShowDialog() == true)
        {
            Project.SplashImagePath = dialog.FileName;
            // Choosing an image also switches the splash type to Image, so the picked file takes
            // effect without a separate setting.
            Project.SplashType = SplashScreenType.Image;
            _logger.LogInfo($"Selected splash screen image: {dialog.FileName}");
        }
    }

    private void ExecuteApplyPalette(string? palette)
    {
        // Matching is case-insensitive, so "Rose" and "ROSE" both reach the rose case. A null
        // parameter or an unlisted name matches no case and leaves all five colors as they were.
        switch (palette?.ToLowerInvariant())
        {
            case "indigo":
                Project.PrimaryColor = "#6366F1";
                Project.DarkColor = "#4F46E5";
                Project.LightColor = "#818CF8";
                Project.ToolbarColor = "#6366F1";
                Project.StatusBarColor = "#1E1E24";
                break;
            case "emerald":
                Project.PrimaryColor = "#10B981";
                Project.DarkColor = "#059669";
                Project.LightColor = "#34D399";
                Project.ToolbarColor = "#10B981";
                Project.StatusBarColor = "#064E3B";
                break;
            case "amber":
                Project.PrimaryColor = "#F59E0B";
                Project.DarkColor = "#D97706";
                Project.LightColor = "#FBBF24";
                Project.ToolbarColor = "#F59E0B";
                Project.StatusBarColor = "#78350F";
                break;
            case "rose":
                Project.PrimaryColor = "#F43F5E";
                Project.DarkColor = "#E11D48";
                Project.LightColor = "#FB7185";
                Project.ToolbarColor = "#F43F5E";
                Project.StatusBarColor = "#881337";
                break;
            case "blue":
                Project.PrimaryColor = "#3B82F6";
                Project.DarkColor = "#2563EB";
                Project.LightColor = "#60A5FA";
                Project.ToolbarColor = "#3B82F6";
                Project.StatusBarColor = "#1E3A8A";
                break;
            // Unlike the other schemes, this one sets the toolbar to the darker shade rather than
            // to the primary color.
            case "dark":
                Project.PrimaryColor = "#27272A";
                Project.DarkColor = "#18181B";
                Project.LightColor = "#3F3F46";
                Project.ToolbarColor = "#18181B";
                Project.StatusBarColor = "#09090B";
                break;
        }

        // Runs whether or not a case matched, and logs the name exactly as it was passed.
        _logger.LogInfo($"Applied color palette: {palette}");
    }
}
