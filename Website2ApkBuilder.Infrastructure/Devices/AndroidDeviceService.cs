/*
 * Runs the adb executable for device tasks and turns its text output into typed results. Every
 * process-running method funnels through RunAdbAsync, which reads the adb path from the shared
 * diagnostics snapshot, starts one process per command, drains stdout (as text, or as raw bytes
 * into a file) and stderr, and maps the exit code to an AdbCommandResult. The public methods then
 * re-judge success from the output text, because several adb commands print an error yet exit 0.
 * Diagnostics must have found adb first; until then every command comes back as a failed result
 * without a process being started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Website2ApkBuilder.Infrastructure.Devices
{
    /// <summary>
    /// Talks to devices through the adb that the environment diagnostics found. Failures come back
    /// in the result objects rather than as exceptions.
    /// </summary>
    public class AndroidDeviceService : IAndroidDeviceService
    {
        /// <summary>
        /// Read afresh on every call rather than cached here, so a diagnostics refresh changes
        /// which adb is used without rebuilding this service.
        /// </summary>
        private readonly IEnvironmentDiagnosticService _diagnosticService;
        private readonly ILoggerService _logger;

        public AndroidDeviceService(IEnvironmentDiagnosticService diagnosticService, ILoggerService logger)
        {
            _diagnosticService = diagnosticService;
            _logger = logger;
        }

        /// <summary>
        /// No process runs here; the cached diagnostics are classified and wrapped in a completed
        /// task.
        /// </summary>
        public Task<AdbEnvironmentStatus> GetAdbStatusAsync(CancellationToken cancellationToken = default)
        {
            var info = _diagnosticService.EnvironmentInfo;
            // The diagnostics describe where adb was found in AdbStatus, e.g. "System PATH (Ready)".
            var availability = !info.IsAdbAvailable ? AdbAvailabilityStatus.NotAvailable
                : info.AdbStatus.StartsWith("Bundled", StringComparison.OrdinalIgnoreCase) ? AdbAvailabilityStatus.BundledReady
                : info.AdbStatus.StartsWith("System PATH", StringComparison.OrdinalIgnoreCase) ? AdbAvailabilityStatus.SystemPathReady
                : AdbAvailabilityStatus.ExternalSdkReady;

            // Any available adb whose status text starts with neither Bundled nor System PATH
            // counts as ExternalSdkReady; an unavailable adb is NotAvailable whatever its text.
            return Task.FromResult(new AdbEnvironmentStatus
            {
                Availability = availability,
                AdbPath = info.AdbPath,
                AdbVersion = info.AdbVersion,
                StatusDescription = info.AdbStatus
            });
        }

        /// <summary>
        /// Parses `adb devices -l`, e.g. "emulator-5554 device product:sdk model:Pixel_7 ...".
        /// Online devices are asked for their Android release.
        /// </summary>
        public async Task<IReadOnlyList<AndroidDeviceInfo>> GetConnectedDevicesAsync(CancellationToken cancellationToken = default)
        {
            // Returned empty rather than null when adb fails, so callers can bind or count it
            // directly.
            var devices = new List<AndroidDeviceInfo>();
            var result = await RunAdbAsync(new[] { "devices", "-l" }, cancellationToken);
            if (!result.Success) return devices;

            // Splitting on both CR and LF with RemoveEmptyEntries copes with Windows line endings
            // and blank trailing lines.
            foreach (var line in result.StandardOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Skips the "List of devices attached" header, daemon notices that begin with "*",
                // and any line without at least a serial and a state.
                if (parts.Length < 2 || line.StartsWith("List of devices", StringComparison.OrdinalIgnoreCase) || line.StartsWith("*")) continue;

                var device = new AndroidDeviceInfo
                {
                    Serial = parts[0],
                    State = parts[1] switch
                    {
                        "device" => AndroidDeviceState.Online,
                        "unauthorized" => AndroidDeviceState.Unauthorized,
                        "offline" => AndroidDeviceState.Offline,
                        "no" when parts.Length > 2 && parts[2].StartsWith("permissions") => AndroidDeviceState.NoPermissions,
                        _ => AndroidDeviceState.Unknown
                    },
                    Model = FieldValue(parts, "model:"),
                    Product = FieldValue(parts, "product:"),
                    DeviceType = parts[0].StartsWith("emulator-", StringComparison.OrdinalIgnoreCase) ? AndroidDeviceType.Emulator : AndroidDeviceType.Physical
                };

                // Only online devices accept shell commands, so only they are asked for their
                // release; each costs one more adb process, run one after another.
                if (device.IsOnline)
                {
                    var version = await RunAdbAsync(new[] { "-s", device.Serial, "shell", "getprop", "ro.build.version.release" }, cancellationToken);
                    // A failed getprop leaves the version at its default and still lists the
                    // device.
                    if (version.Success) device.AndroidVersion = version.StandardOutput.Trim();
                }
                devices.Add(device);
            }
            return devices;
        }

        public async Task<AdbInstallResult> InstallApkAsync(string deviceSerial, string apkPath, CancellationToken cancellationToken = default)
        {
            _logger.LogInfo($"[ADB] Installing '{apkPath}' on {deviceSerial}...");
            // -r replaces an app that is already installed instead of failing on it.
            var result = await RunAdbAsync(new[] { "-s", deviceSerial, "install", "-r", apkPath }, cancellationToken);
            // Both streams are joined so a Failure line is found whichever stream adb printed it
            // on.
            var output = (result.StandardOutput + "\n" + result.StandardError).Trim();

            // A zero exit is not trusted alone; success also needs "Success" in stdout.
            if (result.Success && result.StandardOutput.Contains("Success", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogSuccess($"[ADB] APK installed on {deviceSerial}.");
                return new AdbInstallResult { Success = true, OutputMessage = output };
            }

            // adb reports the reason as "Failure [INSTALL_FAILED_...: detail]".
            var failure = output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("Failure", StringComparison.OrdinalIgnoreCase));
            // Error text is chosen in order: the first line starting "Failure" from either stream,
            // else RunAdbAsync's message, else the whole combined output. E.g. a text file passed
            // as the APK yields "Failure [INSTALL_PARSE_FAILED_NOT_APK...".
            var error = failure ?? (string.IsNullOrEmpty(result.ErrorMessage) ? output : result.ErrorMessage);
            _logger.LogError($"[ADB] Install failed: {error}");
            return new AdbInstallResult { Success = false, OutputMessage = output, ErrorMessage = error };
        }

        public async Task<AdbCommandResult> LaunchAppAsync(string deviceSerial, string packageName, string activityName = "MainActivity", CancellationToken cancellationToken = default)
        {
            // A bare activity name is relative to the package; one holding a dot is passed as given.
            var activity = activityName.Contains('.') ? activityName : "." + activityName;
            // E.g. package com.example.mywebapp with the default activity gives
            // "com.example.mywebapp/.MainActivity", while "org.example.Main" would be passed
            // unchanged as a full class name.
            var result = await RunAdbAsync(new[] { "-s", deviceSerial, "shell", "am", "start", "-n", $"{packageName}/{activity}" }, cancellationToken);
            // am start exits 0 even when the activity is missing and says so with "Error:".
            if (result.Success && result.StandardOutput.Contains("Error", StringComparison.OrdinalIgnoreCase))
            {
                // The output text is copied into ErrorMessage so callers show am's own error.
                result.Success = false;
                result.ErrorMessage = result.StandardOutput.Trim();
            }
            return result;
        }

        public async Task<AdbScreenshotResult> CaptureScreenshotAsync(string deviceSerial, string destinationPngPath, CancellationToken cancellationToken = default)
        {
            var result = await RunAdbAsync(new[] { "-s", deviceSerial, "exec-out", "screencap", "-p" }, cancellationToken, destinationPngPath);
            // A zero exit is not enough: a missing or zero-length file also counts as no
            // screenshot.
            if (!result.Success || !File.Exists(destinationPngPath) || new FileInfo(destinationPngPath).Length == 0)
            {
                // Falls back to a fixed message when adb exited 0 but produced no image.
                return new AdbScreenshotResult { Success = false, ErrorMessage = string.IsNullOrEmpty(result.ErrorMessage) ? "The device returned no screenshot." : result.ErrorMessage };
            }
            return new AdbScreenshotResult { Success = true, ImagePath = destinationPngPath };
        }

        public async Task<string> GetFilteredLogsAsync(string deviceSerial, int maxLines = 150, string filterTag = null, CancellationToken cancellationToken = default)
        {
            // -d dumps the current buffer and exits instead of streaming, and -t limits it to the
            // last maxLines entries, e.g. 150 by default.
            var args = new List<string> { "-s", deviceSerial, "logcat", "-d", "-t", maxLines.ToString() };
            // With a tag, "TAG:V *:S" shows every priority for that tag and silences all others,
            // e.g. "chromium:V" then "*:S".
            if (!string.IsNullOrWhiteSpace(filterTag))
            {
                args.Add($"{filterTag.Trim()}:V");
                args.Add("*:S");
            }
            var result = await RunAdbAsync(args, cancellationToken);
            // On failure the error text itself is returned, so the display shows the reason where
            // the logs would be.
            return result.Success ? result.StandardOutput : result.ErrorMessage;
        }

        public async Task<AdbCommandResult> ConnectWirelessAsync(string ipAndPort, CancellationToken cancellationToken = default)
        {
            var result = await RunAdbAsync(new[] { "connect", ipAndPort.Trim() }, cancellationToken);
            // adb answers "connected to HOST:PORT" (or "already connected to"), else "failed to connect" / "cannot connect".
            if (!result.StandardOutput.Contains("connected to", StringComparison.OrdinalIgnoreCase))
            {
                // Success is judged from the text alone: without "connected to" the result fails
                // even after a zero exit; "already connected to" passes.
                result.Success = false;
                // RunAdbAsync's message is kept when it set one; otherwise one is built from both
                // streams.
                if (string.IsNullOrEmpty(result.ErrorMessage)) result.ErrorMessage = (result.StandardOutput + " " + result.StandardError).Trim();
            }
            return result;
        }

        public async Task<AdbCommandResult> RestartAdbServerAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogInfo("[ADB] Restarting the ADB server...");
            // The kill-server result is discarded; only start-server's result is returned.
            await RunAdbAsync(new[] { "kill-server" }, cancellationToken);
            return await RunAdbAsync(new[] { "start-server" }, cancellationToken);
        }

        /// <summary>
        /// Returns the text after a key: token, e.g. "model:sdk_gphone64" gives "sdk_gphone64";
        /// empty when no token matches. The prefix match ignores case and the first match wins.
        /// </summary>
        private static string FieldValue(string[] parts, string prefix) =>
            parts.FirstOrDefault(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?.Substring(prefix.Length) ?? string.Empty;

        /// <summary>
        /// Runs adb with the given arguments. With an output file, stdout is written there as raw
        /// bytes (screencap), otherwise it is read as text.
        /// </summary>
        private async Task<AdbCommandResult> RunAdbAsync(IEnumerable<string> arguments, CancellationToken cancellationToken, string? stdoutFile = null)
        {
            var info = _diagnosticService.EnvironmentInfo;
            // Checked before anything starts, so callers get a failed result with exit code -1
            // rather than an exception.
            if (!info.IsAdbAvailable || string.IsNullOrWhiteSpace(info.AdbPath))
            {
                return new AdbCommandResult { Success = false, ExitCode = -1, ErrorMessage = "ADB is not available. Configure the Android SDK platform tools in Settings." };
            }

            try
            {
                // ArgumentList passes each argument separately, so an APK path containing spaces
                // reaches adb as one argument.
                var psi = new ProcessStartInfo
                {
                    FileName = info.AdbPath,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                foreach (var argument in arguments) psi.ArgumentList.Add(argument);

                using var proc = Process.Start(psi);
                if (proc == null) return new AdbCommandResult { Success = false, ExitCode = -1, ErrorMessage = "Could not start adb." };

                // stderr is read concurrently while stdout is drained; reading one stream to its
                // end before the other could stall once the unread pipe's buffer fills.
                var stderrTask = proc.StandardError.ReadToEndAsync(cancellationToken);
                string stdout = string.Empty;
                if (stdoutFile != null)
                {
                    // File.Create overwrites an existing file; copying the base stream keeps
                    // screencap's PNG bytes intact, where a text reader would decode and alter
                    // them.
                    await using var file = File.Create(stdoutFile);
                    await proc.StandardOutput.BaseStream.CopyToAsync(file, cancellationToken);
                }
                else
                {
                    stdout = await proc.StandardOutput.ReadToEndAsync(cancellationToken);
                }
                string stderr = await stderrTask;
                // Waiting for exit comes after both streams have ended, so no output is lost.
                await proc.WaitForExitAsync(cancellationToken);

                // ErrorMessage is empty on exit 0; otherwise it is trimmed stderr, or stdout when
                // stderr is blank.
                return new AdbCommandResult
                {
                    Success = proc.ExitCode == 0,
                    ExitCode = proc.ExitCode,
                    StandardOutput = stdout,
                    StandardError = stderr,
                    ErrorMessage = proc.ExitCode == 0 ? string.Empty : (string.IsNullOrWhiteSpace(stderr) ? stdout : stderr).Trim()
                };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets cancellation propagate to the caller; any other failure, such as
                // a missing executable or an unwritable output file, becomes a -1 result.
                _logger.LogWarning("[ADB] Command failed: " + ex.Message);
                return new AdbCommandResult { Success = false, ExitCode = -1, ErrorMessage = ex.Message };
            }
        }
    }
}
