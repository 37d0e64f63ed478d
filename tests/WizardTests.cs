/*
 * Drives the website wizard through its view models and the import service: URL normalization, ZIP
 * and folder import with root detection, a ZIP entry that escapes its target folder, a scripted
 * production build, colour palettes and permission rows. Sites are written as files or ZIP
 * archives inside a TestWorkspace. Several tests then set LocalHtmlDirectoryInput, whose setter
 * alone triggers the scan that fills the shared project. The permission test also checks that its
 * screen follows the project service when a new project replaces the current one.
 */
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using Web2APKStudio.ViewModels;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.Tests;

/// <summary>
/// Runs without parallelism because TestWorkspace and the production-build test change process
/// environment variables.
/// </summary>
[Collection("Environment")]
public class WizardTests
{
    /// <summary>
    /// References css/style.css and js/app.js, so a site that also holds those two files has no
    /// missing assets and can reach build-ready status.
    /// </summary>
    private const string SiteIndex = "<html><head><link rel=\"stylesheet\" href=\"css/style.css\"></head><body><script src=\"js/app.js\"></script></body></html>";

    /// <summary>
    /// Writes each entry name exactly as given, including "../" paths, into a new archive at the
    /// workspace path and returns that path.
    /// </summary>
    private static string Zip(TestWorkspace workspace, string name, params (string Entry, string Content)[] entries)
    {
        var path = workspace.PathOf(name);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, content) in entries)
        {
            // The writer is disposed before the next entry is created, because a ZipArchive in
            // Create mode allows only one open entry stream at a time.
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            writer.Write(content);
        }
        return path;
    }

    [Fact]
    public void WebsiteUrlGetsSchemeAndBlankUrlIsLeftWithWarning()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices();
        var screen = services.GetRequiredService<WebsiteUrlViewModel>();

        screen.Project.WebUrl = "example.org";
        screen.ValidateUrlCommand.Execute(null);
        Assert.Equal("https://example.org", screen.Project.WebUrl);

        screen.Project.WebUrl = "  ";
        screen.ValidateUrlCommand.Execute(null);
        // Whitespace-only input is left untouched, and only a warning is logged.
        Assert.Equal("  ", screen.Project.WebUrl);
        Assert.True(workspace.Logger.Has(LogLevel.Warning, "Please enter a valid website URL."));
    }

    [Fact]
    public async Task ZipWithSiteInOneFolderImportsThatFolderAsRoot()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices();
        var import = services.GetRequiredService<IWebsiteImportService>();
        // All three files sit under one top folder, so that folder becomes the root, ws/shop, with
        // index.html relative to it.
        var zip = Zip(workspace, "shop.zip", ("shop/index.html", SiteIndex), ("shop/js/app.js", "console.log(1);"), ("shop/css/style.css", "body{}"));

        var result = await import.ImportZipAsync(zip, workspace.PathOf("ws"));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(workspace.PathOf("ws", "shop"), result.SelectedRootDirectory);
        Assert.Equal("index.html", result.EntryPointRelativePath);
        Assert.True(result.IsBuildReady);
        Assert.Equal("Production Build Ready", result.ImportValidationStatus);
    }

    [Fact]
    public async Task ZipWithTwoSitesAsksForChoiceAndSelectedRootReachesProject()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices();
        var import = services.GetRequiredService<IWebsiteImportService>();
        var screen = services.GetRequiredService<LocalHtmlViewModel>();
        var zip = Zip(workspace, "two.zip", ("alpha/index.html", "<html>a</html>"), ("beta/index.html", "<html>b</html>"));

        var result = await import.ImportZipAsync(zip, workspace.PathOf("ws"));
        Assert.True(result.Success);
        // Two folders that each hold an index.html give two candidates and no automatic choice.
        Assert.Null(result.SelectedCandidate);
        Assert.Equal("Target Root Selection Required", result.ImportValidationStatus);
        Assert.Equal(2, result.CandidateRoots.Count);

        screen.LocalHtmlDirectoryInput = workspace.PathOf("ws");
        Assert.True(screen.HasMultipleCandidates);
        // Scanning the extracted folder finds both sites and leaves the project directory empty
        // until one is picked.
        Assert.Equal(string.Empty, screen.Project.LocalHtmlDirectory);

        var beta = screen.CandidateRoots.Single(c => c.FullPath.EndsWith("beta"));
        // Picking a candidate writes its folder, its entry point and the LocalHtml source type
        // into the project.
        screen.SelectedCandidate = beta;
        Assert.Equal(beta.FullPath, screen.Project.LocalHtmlDirectory);
        Assert.Equal("index.html", screen.Project.LocalHtmlEntryPoint);
        Assert.Equal(WebsiteSourceType.LocalHtml, screen.Project.SourceType);
        Assert.True(screen.HasIndexHtml);
    }

    [Fact]
    public async Task ZipEntryClimbingOutOfWorkspaceIsRefused()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices();
        // Extracted under ws, "../escaped.txt" would resolve to the workspace root, and the last
        // assertion checks that no such file appears there.
        var zip = Zip(workspace, "evil.zip", ("index.html", "<html></html>"), ("../escaped.txt", "x"));

        var result = await services.GetRequiredService<IWebsiteImportService>().ImportZipAsync(zip, workspace.PathOf("ws"));

        Assert.False(result.Success);
        Assert.Contains("path traversal", result.ErrorMessage);
        Assert.False(File.Exists(workspace.PathOf("escaped.txt")));
    }

    [Fact]
    public async Task FolderWithoutHtmlEntryFails()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices();
        // The folder holds only a text file, so it has no HTML entry point.
        workspace.WriteFile("notes/readme.txt", "no page here");

        var result = await services.GetRequiredService<IWebsiteImportService>().ImportFolderAsync(workspace.PathOf("notes"));

        Assert.False(result.Success);
        Assert.StartsWith("No valid website entry point found in folder", result.ErrorMessage);
        Assert.Equal("Import Failed", result.ImportValidationStatus);
    }

    [Fact]
    public void TypedFolderIsScannedIntoProject()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices();
        var screen = services.GetRequiredService<LocalHtmlViewModel>();
        workspace.WriteFile("site/index.html", SiteIndex);
        workspace.WriteFile("site/js/app.js", "console.log(1);");
        workspace.WriteFile("site/css/style.css", "body{}");

        // Setting the input property alone scans the folder; no command is executed.
        screen.LocalHtmlDirectoryInput = workspace.PathOf("site");

        Assert.Equal(workspace.PathOf("site"), screen.Project.LocalHtmlDirectory);
        Assert.Equal("index.html", screen.DisplayEntryPoint);
        Assert.Equal("Production Build Ready", screen.ImportValidationStatus);
        Assert.Equal("Static HTML5", screen.DetectedFrameworkName);
        Assert.True(screen.IsBuildReady);
    }

    [Fact]
    public async Task ProductionBuildRunsBuildScriptAndSelectsDist()
    {
        using var workspace = new TestWorkspace();
        var previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Redirects XDG_DATA_HOME into the workspace and restores it in the finally block so later
        // tests see the original value.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", workspace.PathOf("localappdata"));
        try
        {
            var nodeDir = Directory.CreateDirectory(workspace.PathOf("localappdata", "Programs", "nodejs")).FullName;
            // node.exe and npm.cmd link to the node and npm found on PATH, and both sit under
            // Programs/nodejs in the redirected data folder.
            File.CreateSymbolicLink(Path.Combine(nodeDir, "node.exe"), TestWorkspace.OnPath("node"));
            File.CreateSymbolicLink(Path.Combine(nodeDir, "npm.cmd"), TestWorkspace.OnPath("npm"));
            // The build script runs build.js, which creates dist/index.html, and the dependency
            // list names vite and react.
            workspace.WriteFile("app/package.json", "{\"scripts\":{\"build\":\"node build.js\"},\"dependencies\":{\"vite\":\"^5.0.0\",\"react\":\"^18.0.0\"}}");
            workspace.WriteFile("app/build.js", "require('fs').mkdirSync('dist',{recursive:true});require('fs').writeFileSync('dist/index.html','<html><body>built</body></html>');");
            Directory.CreateDirectory(workspace.PathOf("app", "node_modules"));
            using var services = workspace.BuildServices();
            await services.GetRequiredService<IEnvironmentDiagnosticService>().RefreshDiagnosticsAsync();
            var screen = services.GetRequiredService<LocalHtmlViewModel>();

            screen.LocalHtmlDirectoryInput = workspace.PathOf("app");
            Assert.True(screen.CanRunProductionBuild);
            screen.BuildProductionWebsiteCommand.Execute(null);
            // The command runs asynchronously, so this polls every 100 ms up to 600 times, about
            // 60 seconds, until IsBuildingWebsite turns false.
            for (var waited = 0; screen.IsBuildingWebsite && waited < 600; waited++) await Task.Delay(100);

            Assert.True(File.Exists(workspace.PathOf("app", "dist", "index.html")));
            // After the build, the project points at the dist output instead of the source folder.
            Assert.Equal(workspace.PathOf("app", "dist"), screen.Project.LocalHtmlDirectory);
            Assert.True(screen.IsBuildReady);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
        }
    }

    [Fact]
    public void PaletteSetsItsFiveColoursAndUnknownPaletteChangesNone()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices();
        var branding = services.GetRequiredService<AppBrandingViewModel>();
        var p = branding.Project;

        branding.ApplyPaletteCommand.Execute("Emerald");
        Assert.Equal(new[] { "#10B981", "#059669", "#34D399", "#10B981", "#064E3B" },
            new[] { p.PrimaryColor, p.DarkColor, p.LightColor, p.ToolbarColor, p.StatusBarColor });

        // An unknown palette name leaves all five colours at their Emerald values.
        branding.ApplyPaletteCommand.Execute("plaid");
        Assert.Equal(new[] { "#10B981", "#059669", "#34D399", "#10B981", "#064E3B" },
            new[] { p.PrimaryColor, p.DarkColor, p.LightColor, p.ToolbarColor, p.StatusBarColor });
    }

    [Fact]
    public void PermissionRowsSyncWithProjectAndFollowNewProject()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices();
        var screen = services.GetRequiredService<PermissionsViewModel>();
        // Rows are matched by full permission name, and Single throws if a name is missing or
        // repeated.
        var internet = screen.AllPermissions.Single(r => r.Name == "android.permission.INTERNET");
        var camera = screen.AllPermissions.Single(r => r.Name == "android.permission.CAMERA");

        // INTERNET starts out selected, so toggling it removes it, while toggling CAMERA adds it.
        screen.TogglePermissionCommand.Execute(internet);
        screen.TogglePermissionCommand.Execute(camera);
        Assert.DoesNotContain("android.permission.INTERNET", screen.Project.SelectedPermissions);
        Assert.Contains("android.permission.CAMERA", screen.Project.SelectedPermissions);

        // A new project resets the rows, so INTERNET is selected again and CAMERA is not.
        services.GetRequiredService<IProjectService>().CreateNewProject();
        Assert.True(screen.AllPermissions.Single(r => r.Name == "android.permission.INTERNET").IsSelected);
        Assert.False(screen.AllPermissions.Single(r => r.Name == "android.permission.CAMERA").IsSelected);
        // Toggling after the reset changes the new CurrentProject, which shows that the screen
        // rebinds to the replaced project.
        screen.TogglePermissionCommand.Execute(screen.AllPermissions.Single(r => r.Name == "android.permission.WAKE_LOCK"));
        Assert.Contains("android.permission.WAKE_LOCK", services.GetRequiredService<IProjectService>().CurrentProject.SelectedPermissions);
    }
}
