/*
 * xUnit tests that drive the real service container through view models and services: starting a
 * project from the dashboard, saving and reopening a project file, saving settings and clearing
 * the temp cache, refusing license keys, and environment diagnostics over JDK and SDK folders
 * built by TestWorkspace. Each test creates its own workspace and provider and disposes both, so
 * no state carries between tests. They share the "Environment" collection with other tests that
 * touch process-wide state such as JAVA_HOME and the temp folder.
 */
using Microsoft.Extensions.DependencyInjection;
using Web2APKStudio.ViewModels;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;
using Website2ApkBuilder.Infrastructure.Configuration;

namespace Web2APKStudio.Tests;

/// <summary>
/// xUnit never runs tests of one collection in parallel, which these need because they change
/// process-wide state.
/// </summary>
[Collection("Environment")]
public class DashboardProjectsSettingsTests
{
    [Fact]
    public void NewProjectFromDashboardShowsWebsiteUrlStep()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices();
        var dashboard = services.GetRequiredService<DashboardViewModel>();

        dashboard.CreateNewProjectCommand.Execute(null);

        // The dashboard and the project service are separate singletons, so these checks show both
        // hold the same new project with its default name and package.
        Assert.Equal("New_Web2APK_App", dashboard.Project.ProjectName);
        Assert.Equal("com.example.mywebapp", services.GetRequiredService<IProjectService>().CurrentProject.PackageName);
        // Starting a project must also move navigation to the website URL step, seen through the
        // shared navigation service.
        Assert.IsType<WebsiteUrlViewModel>(services.GetRequiredService<INavigationService>().CurrentView);
    }

    [Fact]
    public async Task SavedProjectOpensWithItsFieldsAndLeadsRecentList()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices();
        var projects = services.GetRequiredService<IProjectService>();
        var projectsScreen = services.GetRequiredService<ProjectsViewModel>();
        // Fields are edited on a fresh project, so the saved file holds exactly these values over
        // the defaults.
        projects.CreateNewProject();
        var project = projects.CurrentProject;
        project.AppTitle = "Field Notes";
        project.PackageName = "org.example.fieldnotes";
        project.WebUrl = "https://fieldnotes.example.org";
        project.SelectedPermissions.Add("android.permission.CAMERA");
        var path = workspace.PathOf("projects", "notes.w2a");

        Assert.True(await projects.SaveProjectAsAsync(path));
        // Replacing the current project first means the reopened values can only have come from
        // the file.
        projects.CreateNewProject();
        Assert.True(await projects.OpenProjectAsync(path));

        // Read through ProjectsViewModel rather than the service, checking that the screen follows
        // the reopened project.
        var opened = projectsScreen.CurrentProject;
        Assert.Equal("Field Notes", opened.AppTitle);
        Assert.Equal("org.example.fieldnotes", opened.PackageName);
        Assert.Equal("https://fieldnotes.example.org", opened.WebUrl);
        Assert.Contains("android.permission.CAMERA", opened.SelectedPermissions);
        // The file just opened must lead the recent list.
        Assert.Equal(path, projectsScreen.RecentProjects[0].FilePath);

        // A failed open returns false and keeps the same current project object, checked by
        // reference.
        Assert.False(await projects.OpenProjectAsync(workspace.PathOf("missing.w2a")));
        Assert.Same(opened, projects.CurrentProject);

        // Opening a missing recent entry from the dashboard must not navigate to the first editing
        // step.
        services.GetRequiredService<DashboardViewModel>().OpenRecentProjectCommand.Execute(new RecentProjectItem { FilePath = workspace.PathOf("missing.w2a") });
        Assert.IsNotType<WebsiteUrlViewModel>(services.GetRequiredService<INavigationService>().CurrentView);
    }

    [Fact]
    public void SettingsSaveWritesChosenPathsAndClearCacheRemovesTempFolder()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices();
        var settings = services.GetRequiredService<SettingsViewModel>();
        settings.Settings.CustomJavaHome = workspace.PathOf("jdk");
        settings.Settings.DefaultOutputFolder = workspace.PathOf("out");

        settings.SaveSettingsCommand.Execute(null);

        // The settings file must land under the workspace's userdata folder.
        Assert.True(File.Exists(workspace.PathOf("userdata", "settings.json")));
        // A new ConfigurationService reads the file back from disk, so this checks persistence
        // rather than the in-memory object.
        var reread = new ConfigurationService().Settings;
        Assert.Equal(workspace.PathOf("jdk"), reread.CustomJavaHome);
        Assert.Equal(workspace.PathOf("out"), reread.DefaultOutputFolder);

        // The cache is the Web2APKStudio folder in the system temp directory; a subfolder is
        // created so there is something to remove, and the whole folder must be gone afterwards.
        var cache = Path.Combine(Path.GetTempPath(), "Web2APKStudio");
        Directory.CreateDirectory(Path.Combine(cache, "Screenshots"));
        settings.ClearCacheCommand.Execute(null);
        Assert.False(Directory.Exists(cache));
    }

    [Fact]
    public void ActivationFromSettingsRefusesBlankAndInvalidKeys()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices();
        var settings = services.GetRequiredService<SettingsViewModel>();

        // Whitespace-only input must be refused with the prompt message.
        settings.SerialKeyInput = "   ";
        settings.ActivateKeyCommand.Execute(null);
        Assert.Equal("Please enter a valid Web2APK Studio Pro serial key.", settings.ActivationMessage);

        // A key starting with the W2AP-PRO- prefix that is still rejected must give the
        // unrecognised-key message, no success flag and an unchanged Free tier.
        settings.SerialKeyInput = "W2AP-PRO-bm90IGEgcmVhbCBzaWduYXR1cmU=";
        settings.ActivateKeyCommand.Execute(null);
        Assert.Equal("Invalid or unrecognized serial key. Please verify your license key and try again.", settings.ActivationMessage);
        Assert.False(settings.IsActivationSuccess);
        Assert.Equal(LicenseTier.Free, settings.LicenseStatus.Tier);
        Assert.StartsWith("Free Edition (2 of 2", settings.LicenseTierText);
    }

    [Fact]
    public async Task DiagnosticsReportReadyWithJdkAndSdkAndJavaMissingWithEmptyHome()
    {
        // JAVA_HOME is saved and cleared so diagnostics can only use the JDK path passed to
        // BuildServices; finally restores it even when an assertion fails.
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        Environment.SetEnvironmentVariable("JAVA_HOME", null);
        try
        {
            using var workspace = new TestWorkspace();
            using (var services = workspace.BuildServices(workspace.CreateJdk(), workspace.CreateSdk(withBuildTools: true)))
            {
                var dashboard = services.GetRequiredService<DashboardViewModel>();
                // The result is read from the dashboard's EnvironmentInfo, so the refreshed
                // diagnostics must reach the dashboard.
                await services.GetRequiredService<IEnvironmentDiagnosticService>().RefreshDiagnosticsAsync();
                Assert.Equal("Environment Ready", dashboard.EnvironmentInfo.StatusTitle);
                Assert.Contains("version \"17", dashboard.EnvironmentInfo.JavaVersion);
                // The workspace SDK is expected to report its build tools as 35.0.0 with the
                // "Build Tools" prefix.
                Assert.Equal("Build Tools 35.0.0", dashboard.EnvironmentInfo.AndroidBuildToolsVersion);
            }

            // An existing but empty folder as Java home, with JAVA_HOME unset, must be reported as
            // missing Java 17.
            Directory.CreateDirectory(workspace.PathOf("empty-jdk"));
            using (var services = workspace.BuildServices(workspace.PathOf("empty-jdk")))
            {
                var info = await services.GetRequiredService<IEnvironmentDiagnosticService>().RefreshDiagnosticsAsync();
                Assert.Equal("Java 17 Missing", info.StatusTitle);
                Assert.False(info.IsJavaInstalled);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("JAVA_HOME", javaHome);
        }
    }
}
