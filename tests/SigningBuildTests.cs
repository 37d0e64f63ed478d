/*
 * Exercises keystore generation and validation, the Android build service's early refusals, quote
 * escaping in the generated strings.xml, and the build screen's output-folder default. Each test
 * builds the program's own service container over a temporary TestWorkspace, which sets the custom
 * JDK and SDK paths on the settings. The tests that need tools then call RefreshDiagnosticsAsync
 * before using the keystore or build service, so diagnostics run against those paths.
 */
using Microsoft.Extensions.DependencyInjection;
using Web2APKStudio.ViewModels;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;
using Website2ApkBuilder.Infrastructure.Build;
using Website2ApkBuilder.Infrastructure.Configuration;

namespace Web2APKStudio.Tests;

/// <summary>
/// Joins the non-parallel Environment collection because each TestWorkspace changes the
/// process-wide WEB2APK_USER_DATA_DIR variable.
/// </summary>
[Collection("Environment")]
public class SigningBuildTests
{
    [Fact]
    public async Task GeneratedKeystoreValidatesOnlyWithItsPassword()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices(workspace.CreateJdk());
        await services.GetRequiredService<IEnvironmentDiagnosticService>().RefreshDiagnosticsAsync();
        var keystores = services.GetRequiredService<IKeystoreService>();
        var path = workspace.PathOf("keys", "release.jks");

        Assert.True(await keystores.GenerateKeystoreAsync(new KeystoreGenerationOptions { OutputPath = path, Alias = "upload", KeystorePassword = "s3cret-pass" }));
        Assert.True(await keystores.ValidateKeystoreAsync(path, "s3cret-pass", "upload", "s3cret-pass"));
        // The same file must fail when a wrong password is given for both the store and the key.
        Assert.False(await keystores.ValidateKeystoreAsync(path, "wrong-pass", "upload", "wrong-pass"));

        var commaPath = workspace.PathOf("keys", "comma.jks");
        // Commas, plus signs and equals signs carry meaning inside a distinguished name, yet
        // generation must still succeed with them in the organization fields.
        Assert.True(await keystores.GenerateKeystoreAsync(new KeystoreGenerationOptions { OutputPath = commaPath, Alias = "upload", KeystorePassword = "s3cret-pass", Organization = "Acme, Inc.", OrganizationalUnit = "R+D=1" }));

        var shortPath = workspace.PathOf("keys", "short.jks");
        // "12345" is five characters, one short of the six that the logged error requires, so
        // generation fails and no file is written.
        Assert.False(await keystores.GenerateKeystoreAsync(new KeystoreGenerationOptions { OutputPath = shortPath, Alias = "upload", KeystorePassword = "12345" }));
        Assert.True(workspace.Logger.Has(LogLevel.Error, "Keystore password must be at least 6 characters."));
        Assert.False(File.Exists(shortPath));
    }

    [Fact]
    public async Task BuildStopsWhenSdkToolsAreMissing()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices(workspace.CreateJdk());
        await services.GetRequiredService<IEnvironmentDiagnosticService>().RefreshDiagnosticsAsync();

        // No SDK path is set and the project keeps its defaults, and the expected failure names
        // AAPT2 rather than any project field.
        var result = await services.GetRequiredService<IAndroidBuildService>().BuildAsync(new ProjectConfiguration());

        Assert.False(result.Success);
        Assert.Equal("AAPT2 build tool not found.", result.ErrorMessage);
    }

    [Fact]
    public async Task BuildChecksWebsiteFolderAndCriticalAssetsBeforeWorkspace()
    {
        using var workspace = new TestWorkspace();
        // This SDK has the placeholder build tools and platform jar but no adb, so the failures
        // below come from the website checks.
        using var services = workspace.BuildServices(workspace.CreateJdk(), workspace.CreateSdk(withAdb: false, withBuildTools: true));
        await services.GetRequiredService<IEnvironmentDiagnosticService>().RefreshDiagnosticsAsync();
        var build = services.GetRequiredService<IAndroidBuildService>();
        var project = new ProjectConfiguration { SourceType = WebsiteSourceType.LocalHtml, LocalHtmlDirectory = workspace.PathOf("no-such-site") };

        var missingFolder = await build.BuildAsync(project);
        Assert.False(missingFolder.Success);
        Assert.StartsWith("Website directory does not exist or is empty.", missingFolder.ErrorMessage);

        workspace.WriteFile("site/index.html", "<html><body><script src=\"js/missing-bundle.js\"></script></body></html>");
        project.LocalHtmlDirectory = workspace.PathOf("site");
        // Counts the temp Web2APK_Build_* folders so that an equal count at the end shows the
        // failed asset check left no new build folder behind.
        var workspacesBefore = Directory.GetDirectories(Path.GetTempPath(), "Web2APK_Build_*").Length;

        var missingScript = await build.BuildAsync(project);
        Assert.False(missingScript.Success);
        Assert.StartsWith("Cannot build APK", missingScript.ErrorMessage);
        // The index page references js/missing-bundle.js, which was never written, and the error
        // must name it.
        Assert.Contains("js/missing-bundle.js", missingScript.ErrorMessage);
        Assert.Equal(workspacesBefore, Directory.GetDirectories(Path.GetTempPath(), "Web2APK_Build_*").Length);
    }

    [Fact]
    public void GeneratedStringsEscapeQuotesForTheResourceCompiler()
    {
        using var workspace = new TestWorkspace();
        // The apostrophes and double quotes are the characters that strings.xml must escape.
        var project = new ProjectConfiguration { AppTitle = "Bob's \"Best\" App", ExitPromptMessage = "Don't go" };

        // strings.xml is written before the launcher icons, which need WPF imaging.
        Record.Exception(() => new AndroidProjectGenerator(workspace.Logger).GenerateProject(project, workspace.PathOf("gen")));

        var strings = File.ReadAllText(workspace.PathOf("gen", "res", "values", "strings.xml"));
        // In a verbatim string a doubled quote stands for one quote, so the file must read Bob\'s
        // \"Best\" App: each ' becomes \' and each " becomes \".
        Assert.Contains(@">Bob\'s \""Best\"" App</string>", strings);
        Assert.Contains(@">Don\'t go</string>", strings);
    }

    [Fact]
    public void BuildScreenFillsBlankOutputFolderFromSavedDefault()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices();
        // The default is saved before the project is created and before the screen is resolved.
        services.GetRequiredService<IConfigurationService>().Settings.DefaultOutputFolder = workspace.PathOf("builds");
        services.GetRequiredService<IProjectService>().CreateNewProject();

        var screen = services.GetRequiredService<BuildExportViewModel>();

        Assert.Equal(workspace.PathOf("builds"), screen.Project.OutputDirectory);

        // A second new project replaces the current one, and the screen's project still receives
        // the saved folder.
        services.GetRequiredService<IProjectService>().CreateNewProject();
        Assert.Equal(workspace.PathOf("builds"), screen.Project.OutputDirectory);
    }
}
