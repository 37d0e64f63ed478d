/*
 * Contract for working with Android devices through adb. It checks the adb environment, lists
 * connected devices, and then acts on one device picked by its serial string: installing an APK,
 * launching an app by package and activity, saving a screenshot to a PNG path, or reading filtered
 * logs. It also connects a device over the network and restarts the adb server. Every call is
 * async and takes a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Website2ApkBuilder.Core.Models;

namespace Website2ApkBuilder.Core.Interfaces
{
    public interface IAndroidDeviceService
    {
        Task<AdbEnvironmentStatus> GetAdbStatusAsync(CancellationToken cancellationToken = default);
        Task<IReadOnlyList<AndroidDeviceInfo>> GetConnectedDevicesAsync(CancellationToken cancellationToken = default);
        Task<AdbInstallResult> InstallApkAsync(string deviceSerial, string apkPath, CancellationToken cancellationToken = default);
        Task<AdbCommandResult> LaunchAppAsync(string deviceSerial, string packageName, string activityName = "MainActivity", CancellationToken cancellationToken = default);
        Task<AdbScreenshotResult> CaptureScreenshotAsync(string deviceSerial, string destinationPngPath, CancellationToken cancellationToken = default);
        Task<string> GetFilteredLogsAsync(string deviceSerial, int maxLines = 150, string filterTag = null, CancellationToken cancellationToken = default);
        Task<AdbCommandResult> ConnectWirelessAsync(string ipAndPort, CancellationToken cancellationToken = default);
        Task<AdbCommandResult> RestartAdbServerAsync(CancellationToken cancellationToken = default);
    }
}
