/*
 * Device-manager tests against an SDK folder built by TestWorkspace, with or without adb, through
 * the program's own container. StartServices runs diagnostics first, because AndroidDeviceService
 * takes adb's path from them; OpenDeviceScreen also initialises DeviceManagerViewModel as
 * DeviceManagerView does when it loads. The expected results follow the service's parsing: one
 * online emulator-5554 running Android 14, install success or a not-APK failure, launch, a PNG
 * screenshot and chromium-tagged logs, plus the same adb reached through the build service.
 */
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using Web2APKStudio.ViewModels;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.Tests;

/// <summary>
/// Shares the serialised collection because diagnostics read process-wide environment state.
/// </summary>
[Collection("Environment")]
public class DeviceTests
{
    /// <summary>The program's container on an SDK folder, after its diagnostics have run.</summary>
    private static async Task<ServiceProvider> StartServices(TestWorkspace workspace, bool withAdb = true)
    {
        // withAdb decides whether the SDK folder contains adb; diagnostics must run before
        // anything reads EnvironmentInfo.
        var services = workspace.BuildServices(sdkPath: workspace.CreateSdk(withAdb));
        await services.GetRequiredService<IEnvironmentDiagnosticService>().RefreshDiagnosticsAsync();
        return services;
    }

    private static string WriteApk(TestWorkspace workspace, string name)
    {
        var apk = workspace.PathOf(name);
        // A zip holding an empty classes.dex is the valid package here, in contrast to the
        // plain-text files used for failures.
        using (var archive = ZipFile.Open(apk, ZipArchiveMode.Create)) archive.CreateEntry("classes.dex");
        return apk;
    }

    private static async Task<(ServiceProvider Services, DeviceManagerViewModel Screen)> OpenDeviceScreen(TestWorkspace workspace, bool withAdb = true)
    {
        var services = await StartServices(workspace, withAdb);
        var screen = services.GetRequiredService<DeviceManagerViewModel>();
        // Mirrors what DeviceManagerView does on Loaded.
        await screen.InitializeAsync();
        return (services, screen);
    }

    [Fact]
    public async Task RefreshListsEmulatorOnlineAndBannerSaysReady()
    {
        using var workspace = new TestWorkspace();
        var (services, screen) = await OpenDeviceScreen(workspace);
        // The provider came back in a tuple, so this discard-named variable disposes it.
        using var _ = services;

        // The SDK folder's adb is expected to carry neither the Bundled nor the System PATH
        // prefix, landing in ExternalSdkReady.
        Assert.Equal(AdbAvailabilityStatus.ExternalSdkReady, screen.AdbStatus.Availability);
        var device = Assert.Single(screen.Devices);
        Assert.Equal("emulator-5554", device.Serial);
        Assert.Equal(AndroidDeviceState.Online, device.State);
        Assert.Equal(AndroidDeviceType.Emulator, device.DeviceType);
        Assert.Equal("sdk_gphone64", device.Model);
        // The version comes from the extra getprop call made only for online devices.
        Assert.Equal("14", device.AndroidVersion);
        // With a single device listed, the screen is expected to select it.
        Assert.Same(device, screen.SelectedDevice);
        Assert.StartsWith("Device Ready: sdk_gphone64 (emulator-5554) (14)", screen.StatusBannerText);
    }

    [Fact]
    public async Task WithoutAdbBannerSaysNotAvailable()
    {
        using var workspace = new TestWorkspace();
        var (services, screen) = await OpenDeviceScreen(workspace, withAdb: false);
        using var _ = services;

        Assert.False(screen.AdbStatus.IsAdbAvailable);
        Assert.Empty(screen.Devices);
        Assert.StartsWith("ADB Not Available", screen.StatusBannerText);
    }

    [Fact]
    public async Task InstallLaunchScreenshotAndLogsRunOnSelectedDevice()
    {
        using var workspace = new TestWorkspace();
        var (services, screen) = await OpenDeviceScreen(workspace);
        using var _ = services;
        var apk = WriteApk(workspace, "app.apk");

        screen.SelectedApkPath = apk;
        await screen.InstallApkAsync();
        Assert.True(screen.IsInstallSuccess);
        Assert.Equal("APK installed successfully!", screen.InstallResultText);

        // A text file named .apk must fail with adb's Failure line shown as the result.
        screen.SelectedApkPath = workspace.WriteFile("notes.apk", "plain text");
        await screen.InstallApkAsync();
        Assert.False(screen.IsInstallSuccess);
        Assert.StartsWith("Failure [INSTALL_PARSE_FAILED_NOT_APK", screen.InstallResultText);

        screen.LaunchPackageName = "com.example.mywebapp";
        await screen.LaunchAppAsync();
        Assert.Equal("Application launched on device!", screen.LaunchResultText);

        await screen.CaptureScreenshotAsync();
        Assert.True(screen.HasScreenshot);
        // The first four bytes are the PNG signature, showing that exec-out's raw bytes reached
        // the file unchanged.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(screen.LastScreenshotPath).Take(4));

        // With tag chromium, every returned line must belong to that tag, as the TAG:V *:S filter
        // selects.
        screen.LogFilterTag = "chromium";
        await screen.FetchLogsAsync();
        var lines = screen.DeviceLogs.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.NotEmpty(lines);
        Assert.All(lines, line => Assert.Contains(" chromium: ", line));
    }

    [Fact]
    public async Task InstallButtonEnablesOnceDeviceIsFoundAndApkChosen()
    {
        using var workspace = new TestWorkspace();
        using var services = await StartServices(workspace);
        var screen = services.GetRequiredService<DeviceManagerViewModel>();
        var raised = 0;
        // Counts CanExecuteChanged to show the command re-queries once devices load.
        screen.InstallApkCommand.CanExecuteChanged += (s, e) => raised++;
        var apk = WriteApk(workspace, "app.apk");

        screen.SelectedApkPath = apk;
        // An APK alone is not enough: with no device listed yet the command stays disabled.
        Assert.False(screen.InstallApkCommand.CanExecute(null));

        await screen.InitializeAsync();
        Assert.True(raised > 0);
        Assert.True(screen.InstallApkCommand.CanExecute(null));
    }

    [Fact]
    public async Task WirelessConnectionIsListedOnNextRefresh()
    {
        using var workspace = new TestWorkspace();
        var (services, screen) = await OpenDeviceScreen(workspace);
        using var _ = services;

        // The connection goes through the service directly; the screen only sees it after
        // refreshing.
        var result = await services.GetRequiredService<IAndroidDeviceService>().ConnectWirelessAsync("127.0.0.1:5555");
        Assert.True(result.Success, result.ErrorMessage);

        await screen.RefreshDevicesAsync();
        var wireless = Assert.Single(screen.Devices, d => d.Serial == "127.0.0.1:5555");
        // Wireless serials are IP:port and do not start with "emulator-", so they are typed
        // Physical.
        Assert.Equal(AndroidDeviceType.Physical, wireless.DeviceType);
        Assert.True(wireless.IsOnline);
    }

    [Fact]
    public async Task BuildScreenDeviceListAndInstallUseSameAdb()
    {
        using var workspace = new TestWorkspace();
        using var services = await StartServices(workspace);
        // The build service keeps its own device list and install calls, which must reach the same
        // adb as the device manager.
        var build = services.GetRequiredService<IAndroidBuildService>();
        var apk = WriteApk(workspace, "built.apk");

        // The build service lists serial strings, not AndroidDeviceInfo objects.
        Assert.Equal(new[] { "emulator-5554" }, await build.GetConnectedDevicesAsync());
        Assert.True(await build.InstallOnDeviceAsync(apk, "emulator-5554"));
        Assert.False(await build.InstallOnDeviceAsync(workspace.WriteFile("bad.apk", "text"), "emulator-5554"));
    }
}
