/*
 * Checks that each sidebar entry navigates to its own screen and leaves only itself selected. Also
 * checks that the license service refuses an unrecognized serial, refuses AAB builds on the free
 * tier, and stops APK builds once the free quota is used. The navigation test shares the
 * non-parallel Environment collection, while the license tests build their service directly over a
 * fresh temporary folder.
 */
using Microsoft.Extensions.DependencyInjection;
using Web2APKStudio.ViewModels;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;
using Website2ApkBuilder.Infrastructure.Services;

namespace Web2APKStudio.Tests;

[Collection("Environment")]
public class StartTests
{
    [Fact]
    public void EverySidebarKeyShowsItsScreen()
    {
        using var workspace = new TestWorkspace();
        using var services = workspace.BuildServices();
        var main = services.GetRequiredService<MainViewModel>();
        var navigation = services.GetRequiredService<INavigationService>();
        // Maps each sidebar key to its expected view model type; a key absent from this map makes
        // the lookup below throw.
        var expected = new Dictionary<string, Type>
        {
            ["Dashboard"] = typeof(DashboardViewModel), ["WebsiteUrl"] = typeof(WebsiteUrlViewModel),
            ["LocalHtml"] = typeof(LocalHtmlViewModel), ["AppBranding"] = typeof(AppBrandingViewModel),
            ["WebViewSettings"] = typeof(WebViewSettingsViewModel), ["Permissions"] = typeof(PermissionsViewModel),
            ["Monetization"] = typeof(MonetizationViewModel), ["PushNotifications"] = typeof(PushNotificationsViewModel),
            ["SigningKeystore"] = typeof(SigningKeystoreViewModel), ["BuildExport"] = typeof(BuildExportViewModel),
            ["DeviceManager"] = typeof(DeviceManagerViewModel),
            ["Projects"] = typeof(ProjectsViewModel), ["Settings"] = typeof(SettingsViewModel), ["About"] = typeof(AboutViewModel),
        };

        // The item count matches the fourteen entries in the map.
        Assert.Equal(14, main.NavigationItems.Count);
        foreach (var item in main.NavigationItems)
        {
            main.NavigateCommand.Execute(item.Key);
            Assert.IsType(expected[item.Key], navigation.CurrentView);
            // Single throws unless exactly one item is selected, and that item must be the one
            // just navigated to.
            Assert.Equal(item.Key, main.NavigationItems.Single(i => i.IsSelected).Key);
        }
    }
}

public class LicenseTests
{
    /// <summary>
    /// Each call passes a new temporary folder and the test-only Software\Web2APKStudioTests path
    /// to the service.
    /// </summary>
    private static LicenseService NewLicense(TestLogger logger) =>
        new(logger, Directory.CreateTempSubdirectory("w2a-licence-").FullName, @"Software\Web2APKStudioTests");

    [Fact]
    public void InvalidKeyIsRefusedAndTierStaysFree()
    {
        var license = NewLicense(new TestLogger());
        Assert.False(license.ActivateSerialKey("W2AP-PRO-AAAABBBBCCCCDDDD", out var error));
        Assert.Equal("Invalid or unrecognized serial key. Please verify your license key and try again.", error);
        Assert.Equal(LicenseTier.Free, license.Status.Tier);
    }

    [Fact]
    public void FreeApkQuotaRunsOutAndAabIsRefused()
    {
        var license = NewLicense(new TestLogger());
        Assert.False(license.CanBuild(BuildFormat.Aab, out var aabReason));
        Assert.Contains("requires Web2APK Studio Pro", aabReason);

        // Each allowed build is checked and then recorded. The message below reads "2/2", so the
        // limit here is two and the loop runs twice.
        for (int i = 0; i < license.Status.MaxFreeApkBuilds; i++)
        {
            Assert.True(license.CanBuild(BuildFormat.Apk, out _));
            license.RecordSuccessfulBuild(BuildFormat.Apk);
        }
        Assert.False(license.CanBuild(BuildFormat.Apk, out var apkReason));
        Assert.StartsWith("Free trial quota exhausted (2/2", apkReason);
        // The remaining count reaches zero once the recorded builds equal the limit.
        Assert.Equal(0, license.Status.RemainingFreeApkBuilds);
    }
}
