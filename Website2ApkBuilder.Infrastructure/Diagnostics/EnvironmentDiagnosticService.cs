/*
 * Checks the local machine for the tools needed to build Android packages: a Java JDK, Android SDK
 * build tools, Gradle, Node.js with npm, and adb. All findings are written onto one shared
 * BuildEnvironmentInfo object. RefreshDiagnosticsAsync runs the detectors in a fixed order and
 * then derives an overall readiness verdict from the Java and SDK results alone. Each detector
 * tries user-configured paths from the configuration service first where it has one, then
 * environment variables, then well-known Windows folders, and for node, npm and adb also the
 * system PATH. The adb step reads the SDK path written by the SDK step, so that order has to stay.
 * Tools are queried by launching them as hidden child processes and reading their output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Website2ApkBuilder.Core.Models;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Infrastructure.Configuration;

namespace Website2ApkBuilder.Infrastructure.Diagnostics
{
    public class EnvironmentDiagnosticService : IEnvironmentDiagnosticService
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILoggerService _logger;

        /// <summary>
        /// The same instance is returned from every refresh and its properties are overwritten in
        /// place, so anyone holding the reference sees the new values. A field that a detector does
        /// not set in a given branch keeps whatever an earlier run left there.
        /// </summary>
        public BuildEnvironmentInfo EnvironmentInfo { get; } = new BuildEnvironmentInfo();

        public EnvironmentDiagnosticService(IConfigurationService configurationService, ILoggerService logger)
        {
            _configurationService = configurationService;
            _logger = logger;
        }

        /// <summary>
        /// Runs each probe one after another rather than at the same time. UpdateReadinessStatus
        /// must come last because it reads the Java and SDK flags set by the first two steps, and
        /// DetectAdbAsync depends on AndroidSdkPath having been set by DetectAndroidSdk.
        /// </summary>
        public async Task<BuildEnvironmentInfo> RefreshDiagnosticsAsync()
        {
            _logger.LogInfo("Scanning system build environment...");
            
            // 1. Detect Java JDK
            await DetectJavaAsync();

            // 2. Detect Android SDK & Build Tools
            DetectAndroidSdk();

            // 3. Detect Gradle
            DetectGradle();

            // 4. Detect Node.js + npm (NON-BLOCKING, advisory only)
            await DetectNodeAndNpmAsync();

            // 5. Detect Android Debug Bridge (ADB)
            await DetectAdbAsync();

            UpdateReadinessStatus();
            _logger.LogInfo($"Diagnostics complete: {EnvironmentInfo.StatusTitle} - Java: {EnvironmentInfo.JavaVersion}, Android SDK: {EnvironmentInfo.AndroidBuildToolsVersion}");
            
            return EnvironmentInfo;
        }

        /// <summary>
        /// Finds java.exe through four fallbacks and stops at the first hit, then runs it with
        /// -version to get a display string.
        /// </summary>
        private async Task DetectJavaAsync()
        {
            string? javaExePath = null;

            // Priority 1: Custom user settings
            if (!string.IsNullOrWhiteSpace(_configurationService.Settings.CustomJavaHome))
            {
                // CustomJavaHome is treated as a JDK root, so a value of D:\jdk is checked as
                // D:\jdk\bin\java.exe. A setting that points at the bin folder itself will not
                // match.
                var customJava = Path.Combine(_configurationService.Settings.CustomJavaHome, "bin", "java.exe");
                if (File.Exists(customJava)) javaExePath = customJava;
            }

            // Priority 2: JAVA_HOME environment variable
            if (javaExePath == null)
            {
                var envJavaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
                if (!string.IsNullOrWhiteSpace(envJavaHome))
                {
                    var envJava = Path.Combine(envJavaHome, "bin", "java.exe");
                    if (File.Exists(envJava)) javaExePath = envJava;
                }
            }

            // Priority 3: Known Eclipse Adoptium path
            if (javaExePath == null)
            {
                // Only this one exact install folder is checked here; any other Adoptium folder is
                // left to the recursive scan below.
                string adoptiumPath = @"C:\Program Files\Eclipse Adoptium\jdk-17.0.20.101-hotspot\bin\java.exe";
                if (File.Exists(adoptiumPath)) javaExePath = adoptiumPath;
            }

            // Priority 4: Scan common Windows locations
            if (javaExePath == null)
            {
                var searchRoots = new[] { @"C:\Program Files\Eclipse Adoptium", @"C:\Program Files\Java", @"C:\Program Files\Microsoft", @"C:\Program Files\Android\Android Studio\jbr" };
                foreach (var root in searchRoots)
                {
                    if (Directory.Exists(root))
                    {
                        try
                        {
                            // The recursive search takes the first java.exe in enumeration order,
                            // whichever nested folder it sits in. IO or access errors under one
                            // root are caught so the next root is still tried.
                            var found = Directory.GetFiles(root, "java.exe", SearchOption.AllDirectories).FirstOrDefault();
                            if (found != null)
                            {
                                javaExePath = found;
                                break;
                            }
                        }
                        catch { }
                    }
                }
            }

            if (javaExePath != null)
            {
                EnvironmentInfo.IsJavaInstalled = true;
                EnvironmentInfo.JavaPath = javaExePath;
                // From here IsJavaInstalled is already true because the file exists; a failed
                // launch below only changes the version text.
                try
                {
                    ProcessStartInfo psi = new()
                    {
                        FileName = javaExePath,
                        Arguments = "-version",
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using var proc = Process.Start(psi);
                    if (proc != null)
                    {
                        string versionOutput = await proc.StandardError.ReadToEndAsync(); // java -version prints to stderr
                        await proc.WaitForExitAsync();
                        var lines = versionOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        // Takes the first line that mentions version; if none does, the first
                        // non-empty line; if stderr was empty, the fixed fallback text. For
                        // example, if stderr has three lines and only the first contains version,
                        // that trimmed line becomes JavaVersion.
                        var versionLine = lines.FirstOrDefault(l => l.Contains("version", StringComparison.OrdinalIgnoreCase)) ?? lines.FirstOrDefault();
                        EnvironmentInfo.JavaVersion = versionLine?.Trim() ?? "Java 17 (Detected)";
                    }
                    else
                    {
                        EnvironmentInfo.JavaVersion = "Java 17 (Detected)";
                    }
                }
                catch
                {
                    EnvironmentInfo.JavaVersion = "Java 17 (Installed)";
                }
            }
            else
            {
                EnvironmentInfo.IsJavaInstalled = false;
                EnvironmentInfo.JavaVersion = "Java 17 JDK Not Found";
                // When nothing is found, JavaPath holds guidance text for the user instead of a
                // path.
                EnvironmentInfo.JavaPath = "Missing - Configure in Settings";
            }
        }

        /// <summary>
        /// Picks an SDK root from settings, then environment variables, then the default per-user
        /// location. The SDK counts as found only when a build-tools version folder with a usable
        /// tool exists inside that root.
        /// </summary>
        private void DetectAndroidSdk()
        {
            string? sdkPath = null;

            // Priority 1: Custom user settings
            if (!string.IsNullOrWhiteSpace(_configurationService.Settings.CustomAndroidSdkPath) &&
                Directory.Exists(_configurationService.Settings.CustomAndroidSdkPath))
            {
                sdkPath = _configurationService.Settings.CustomAndroidSdkPath;
            }

            // Priority 2: ANDROID_HOME or ANDROID_SDK_ROOT
            if (sdkPath == null)
            {
                // ANDROID_SDK_ROOT is read only when ANDROID_HOME is unset (null). An ANDROID_HOME
                // that is set but empty, or that names a missing folder, does not fall back to it
                // and leaves sdkPath null.
                var androidHome = Environment.GetEnvironmentVariable("ANDROID_HOME") ?? 
                                   Environment.GetEnvironmentVariable("ANDROID_SDK_ROOT");
                if (!string.IsNullOrWhiteSpace(androidHome) && Directory.Exists(androidHome))
                {
                    sdkPath = androidHome;
                }
            }

            // Priority 3: Standard Windows locations
            if (sdkPath == null)
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string standardSdk = Path.Combine(localAppData, "Android", "Sdk");
                if (Directory.Exists(standardSdk)) sdkPath = standardSdk;
            }

            if (sdkPath != null)
            {
                // Find latest build-tools version
                var buildToolsDir = Path.Combine(sdkPath, "build-tools");
                string? latestTools = null;
                if (Directory.Exists(buildToolsDir))
                {
                    // Folder names are sorted as text in descending order, so 34.0.0 is tried
                    // before 33.0.2. The first folder holding aapt2.exe or zipalign.exe wins,
                    // which skips folders that have neither.
                    var dirs = Directory.GetDirectories(buildToolsDir)
                        .OrderByDescending(x => Path.GetFileName(x));
                    foreach (var dir in dirs)
                    {
                        if (File.Exists(Path.Combine(dir, "aapt2.exe")) || File.Exists(Path.Combine(dir, "zipalign.exe")))
                        {
                            latestTools = Path.GetFileName(dir);
                            break;
                        }
                    }
                }

                if (latestTools != null)
                {
                    EnvironmentInfo.IsAndroidSdkFound = true;
                    EnvironmentInfo.AndroidSdkPath = sdkPath;
                    EnvironmentInfo.AndroidBuildToolsVersion = "Build Tools " + latestTools;
                }
                else
                {
                    EnvironmentInfo.IsAndroidSdkFound = false;
                    // The root is still recorded even though the build-tools check failed, so the
                    // adb step can look under it for platform-tools.
                    EnvironmentInfo.AndroidSdkPath = sdkPath;
                    EnvironmentInfo.AndroidBuildToolsVersion = "Build Tools Not Found in SDK";
                }
            }
            else
            {
                EnvironmentInfo.IsAndroidSdkFound = false;
                // This placeholder text is not empty, so DetectAdbAsync combines it into a path
                // that fails its File.Exists check instead of skipping that step.
                EnvironmentInfo.AndroidSdkPath = "Not Found - Configure in Settings";
                EnvironmentInfo.AndroidBuildToolsVersion = "Missing";
            }
        }

        /// <summary>
        /// Only GRADLE_HOME is checked, and the result is shown for information only; it never
        /// enters the readiness verdict.
        /// </summary>
        private void DetectGradle()
        {
            // Without a system Gradle (GRADLE_HOME), the Gradle Wrapper is reported instead
            var gradleHome = Environment.GetEnvironmentVariable("GRADLE_HOME");
            bool hasGradle = !string.IsNullOrWhiteSpace(gradleHome) && Directory.Exists(gradleHome);
            EnvironmentInfo.IsGradleFound = hasGradle;
            EnvironmentInfo.GradleVersion = hasGradle ? "System Gradle Detected" : "Gradle Wrapper Ready";
        }

        /// <summary>
        /// Node and npm are optional. Any outcome here only sets their status fields and a warning
        /// message, never IsEnvironmentReady, and any exception becomes a not-installed state with
        /// a generic warning.
        /// </summary>
        private async Task DetectNodeAndNpmAsync()
        {
            try
            {
                // Turned into a list once because both the node search and the npm search walk the
                // same directories.
                var probeDirs = GetProbeDirectories().ToList();

                // Node detection
                string? nodePath = null;
                foreach (var dir in probeDirs)
                {
                    var nodeExe = Path.Combine(dir, "node.exe");
                    if (File.Exists(nodeExe))
                    {
                        nodePath = nodeExe;
                        break;
                    }
                }

                // A node.exe found on disk is run by its full path. Otherwise bare node is tried
                // through PATH resolution, but only when CanRunCommand could launch it.
                if (nodePath != null || CanRunCommand("node"))
                {
                    var (exitCode, stdout, stderr) = await RunProbeAsync(nodePath ?? "node", "-v");
                    // Counts as installed only with exit code 0 and trimmed stdout starting with
                    // v, for example v1.2.3. Anything else, including a failed launch with exit
                    // code -1, falls to the not-installed state.
                    if (exitCode == 0 && !string.IsNullOrWhiteSpace(stdout) && stdout.Trim().StartsWith("v", StringComparison.OrdinalIgnoreCase))
                    {
                        EnvironmentInfo.IsNodeInstalled = true;
                        EnvironmentInfo.NodeVersion = stdout.Trim();
                        EnvironmentInfo.NodePath = nodePath ?? "node (System PATH)";
                        EnvironmentInfo.NodeStatus = "Installed (" + EnvironmentInfo.NodeVersion + ")";
                    }
                    else
                    {
                        SetNodeNotInstalled();
                    }
                }
                else
                {
                    SetNodeNotInstalled();
                }

                // npm detection (on Windows npm is npm.cmd; node is node.exe)
                string? npmPath = null;
                foreach (var dir in probeDirs)
                {
                    var npmCmd = Path.Combine(dir, "npm.cmd");
                    if (File.Exists(npmCmd))
                    {
                        npmPath = npmCmd;
                        break;
                    }
                }

                if (npmPath != null || CanRunCommand("npm.cmd") || CanRunCommand("npm"))
                {
                    // When no npm.cmd turned up in a probe directory, npm.cmd is preferred over
                    // npm on PATH. CanRunCommand runs again here, so a process is launched a
                    // second time just to choose the name.
                    var runNpm = npmPath ?? (CanRunCommand("npm.cmd") ? "npm.cmd" : "npm");
                    var (exitCode, stdout, stderr) = await RunProbeAsync(runNpm, "--version");
                    if (exitCode == 0 && !string.IsNullOrWhiteSpace(stdout))
                    {
                        var rawVersion = stdout.Trim();
                        EnvironmentInfo.IsNpmInstalled = true;
                        // Adds a v prefix when npm prints a bare number, so 1.2.3 becomes v1.2.3
                        // to match node's format; a value that already starts with v is kept as
                        // is.
                        EnvironmentInfo.NpmVersion = rawVersion.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? rawVersion : "v" + rawVersion;
                        // Because + binds tighter than ??, the suffix is added only for the PATH
                        // name, giving for example npm.cmd (System PATH), while a found file path
                        // is stored unchanged.
                        EnvironmentInfo.NpmPath = npmPath ?? runNpm + " (System PATH)";
                        EnvironmentInfo.NpmStatus = "Installed (" + EnvironmentInfo.NpmVersion + ")";
                    }
                    else
                    {
                        SetNpmNotInstalled();
                    }
                }
                else
                {
                    SetNpmNotInstalled();
                }

                // Build warning
                if (!EnvironmentInfo.IsNodeInstalled || !EnvironmentInfo.IsNpmInstalled)
                {
                    EnvironmentInfo.HasNodeWarning = true;
                    // Picks the sentence subject from what is missing: both tools, node only, or
                    // npm only.
                    string missingWhat = !EnvironmentInfo.IsNodeInstalled && !EnvironmentInfo.IsNpmInstalled ? "Node.js and npm are" : 
                                         !EnvironmentInfo.IsNodeInstalled ? "Node.js is" : "npm is";
                    EnvironmentInfo.NodeWarningMessage = $"{missingWhat} not detected. Static HTML websites and pre-built apps work normally without them. To compile modern framework projects (Vite, React, Vue, Next.js) directly inside Web2APK Studio, please install Node.js LTS (which includes npm) from https://nodejs.org/.";
                    _logger.LogWarning("[Environment Diagnostics] ℹ " + EnvironmentInfo.NodeWarningMessage);
                }
                else
                {
                    EnvironmentInfo.HasNodeWarning = false;
                    EnvironmentInfo.NodeWarningMessage = string.Empty;
                    _logger.LogSuccess($"[Environment Diagnostics] ✓ Node.js ({EnvironmentInfo.NodeVersion}) and npm ({EnvironmentInfo.NpmVersion}) detected and ready for framework builds.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[Environment Diagnostics] Error inspecting Node/npm: " + ex.Message);
                SetNodeNotInstalled();
                SetNpmNotInstalled();
                EnvironmentInfo.HasNodeWarning = true;
                EnvironmentInfo.NodeWarningMessage = "Could not inspect Node.js/npm. If needed for modern framework builds, please install Node.js LTS from https://nodejs.org/.";
            }
        }

        /// <summary>
        /// Sets every node field to its not-installed display value; used by the failed-probe,
        /// not-found and exception paths alike.
        /// </summary>
        private void SetNodeNotInstalled()
        {
            EnvironmentInfo.IsNodeInstalled = false;
            EnvironmentInfo.NodeVersion = "Not Installed";
            EnvironmentInfo.NodePath = "Not Found";
            EnvironmentInfo.NodeStatus = "Not Installed (Optional)";
        }

        /// <summary>
        /// Does the same for the npm fields so a later successful refresh and a failed one always
        /// leave a complete set.
        /// </summary>
        private void SetNpmNotInstalled()
        {
            EnvironmentInfo.IsNpmInstalled = false;
            EnvironmentInfo.NpmVersion = "Not Installed";
            EnvironmentInfo.NpmPath = "Not Found";
            EnvironmentInfo.NpmStatus = "Not Installed (Optional)";
        }

        /// <summary>
        /// Looks for adb in this order: the custom SDK from settings, a bundled copy under the
        /// app's base directory, the same relative copy inside a Website2ApkBuilder.App folder four
        /// levels up, the detected SDK, and finally PATH. It then runs adb version for display.
        /// </summary>
        private async Task DetectAdbAsync()
        {
            try
            {
                // 1. Custom Android SDK from settings, then bundled ADB in the app folder
                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string bundledAdbPath = Path.Combine(appDir, "tools", "platform-tools", "adb.exe");
                // GetFullPath collapses the four .. segments into an absolute path, so AdbPath
                // stores a plain folder path instead of a relative one.
                string devAdbPath = Path.GetFullPath(Path.Combine(appDir, "..", "..", "..", "..", "Website2ApkBuilder.App", "tools", "platform-tools", "adb.exe"));
                
                string? foundPath = null;
                string status = "Not Available";

                if (!string.IsNullOrWhiteSpace(_configurationService.Settings.CustomAndroidSdkPath))
                {
                    var customAdb = Path.Combine(_configurationService.Settings.CustomAndroidSdkPath, "platform-tools", "adb.exe");
                    if (File.Exists(customAdb))
                    {
                        foundPath = customAdb;
                        status = "External Android SDK";
                    }
                }

                // Both bundled locations report the same status text; only AdbPath shows which one
                // was used.
                if (foundPath == null && File.Exists(bundledAdbPath))
                {
                    foundPath = bundledAdbPath;
                    status = "Bundled Platform Tools";
                }
                else if (foundPath == null && File.Exists(devAdbPath))
                {
                    foundPath = devAdbPath;
                    status = "Bundled Platform Tools";
                }

                // 2. Detected Android SDK path
                if (foundPath == null && !string.IsNullOrWhiteSpace(EnvironmentInfo.AndroidSdkPath))
                {
                    var sdkAdb = Path.Combine(EnvironmentInfo.AndroidSdkPath, "platform-tools", "adb.exe");
                    if (File.Exists(sdkAdb))
                    {
                        foundPath = sdkAdb;
                        status = "Android SDK Platform Tools";
                    }
                }

                // 3. System PATH (adb in PATH?)
                if (foundPath == null && CanRunCommand("adb"))
                {
                    // Here foundPath is the bare command name, so the version probe and later
                    // users of AdbPath rely on PATH resolution.
                    foundPath = "adb";
                    status = "System PATH";
                }

                if (foundPath != null)
                {
                    // adb is marked available whenever a path was found, even if this probe fails;
                    // in that case the version text stays Ready. Only the first stdout line
                    // containing version is kept.
                    var (exitCode, stdout, stderr) = await RunProbeAsync(foundPath, "version");
                    string adbVersionLine = "Ready";
                    if (exitCode == 0 && !string.IsNullOrWhiteSpace(stdout))
                    {
                        var versionLine = stdout.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                            .FirstOrDefault(l => l.Contains("version", StringComparison.OrdinalIgnoreCase));
                        if (versionLine != null)
                        {
                            adbVersionLine = versionLine.Trim();
                        }
                    }

                    EnvironmentInfo.IsAdbAvailable = true;
                    EnvironmentInfo.AdbPath = foundPath;
                    EnvironmentInfo.AdbVersion = adbVersionLine;
                    EnvironmentInfo.AdbStatus = status + " (Ready)";
                }
                else
                {
                    EnvironmentInfo.IsAdbAvailable = false;
                    EnvironmentInfo.AdbPath = "Not Found";
                    EnvironmentInfo.AdbVersion = "Not Installed";
                    EnvironmentInfo.AdbStatus = "Optional (Install Platform Tools for live testing)";
                }
            }
            catch (Exception ex)
            {
                // Only availability and status are reset in this branch; AdbPath and AdbVersion
                // keep their earlier values.
                _logger.LogWarning("ADB detection error: " + ex.Message);
                EnvironmentInfo.IsAdbAvailable = false;
                EnvironmentInfo.AdbStatus = "Detection Error";
            }
        }


        /// <summary>
        /// Returns the set of directories worth probing for node/npm: well-known install
        /// locations, then every existing PATH segment from the Process/Machine/User path.
        /// </summary>
        private static IEnumerable<string> GetProbeDirectories()
        {
            var probeDirs = new List<string>();

            // 1. Common Node.js install locations
            probeDirs.Add(@"C:\Program Files\nodejs");
            // Fixed install folders are added without checking that they exist, unlike PATH
            // segments below; a missing folder just makes the later File.Exists checks return
            // false.
            probeDirs.Add(@"C:\Program Files (x86)\nodejs");
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localAppData))
                probeDirs.Add(Path.Combine(localAppData, "Programs", "nodejs"));
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrEmpty(appData))
                probeDirs.Add(Path.Combine(appData, "npm"));

            // 2. Every existing segment of the PATH (Process + Machine + User scopes)
            var pathValues = new[]
            {
                Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process),
                Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine),
                Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User),
            };
            foreach (var value in pathValues)
            {
                if (string.IsNullOrWhiteSpace(value)) continue;
                // Segments are split on semicolons, trimmed, and empty pieces dropped, so a
                // trailing or doubled semicolon adds nothing.
                foreach (var segment in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // Duplicates are skipped case-insensitively and first-found order is kept, so
                    // C:\Tools in the Machine PATH and c:\tools in the User PATH add one entry,
                    // placed where the Machine scope put it.
                    if (probeDirs.Contains(segment, StringComparer.OrdinalIgnoreCase)) continue;
                    if (Directory.Exists(segment)) probeDirs.Add(segment);
                }
            }

            return probeDirs;
        }

        /// <summary>Try running `command --version` to see if it's on the PATH.</summary>
        private static bool CanRunCommand(string command)
        {
            try
            {
                ProcessStartInfo psi = new()
                {
                    FileName = command,
                    Arguments = "--version",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                // Success means only that the process started. Its exit code and output are not
                // checked, and it is not waited for.
                using var proc = Process.Start(psi);
                return proc != null;
            }
            catch { return false; }
        }

        /// <summary>Run a probe process, capturing stdout + exit code asynchronously (no blocking ReadToEnd on the UI thread).</summary>
        private static async Task<(int ExitCode, string Stdout, string Stderr)> RunProbeAsync(string fileName, string args)
        {
            try
            {
                ProcessStartInfo psi = new()
                {
                    FileName = fileName,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using var proc = Process.Start(psi);
                // Failures come back as exit code -1 with a message instead of an exception, so
                // callers only need to check the exit code.
                if (proc == null) return (-1, string.Empty, "Failed to start process");
                // stdout is read to the end before stderr is read; both streams are redirected, so
                // each must be drained for the result.
                string stdout = await proc.StandardOutput.ReadToEndAsync();
                string stderr = await proc.StandardError.ReadToEndAsync();
                await proc.WaitForExitAsync();
                return (proc.ExitCode, stdout, stderr);
            }
            catch (Exception ex)
            {
                return (-1, string.Empty, ex.Message);
            }
        }

        /// <summary>
        /// The environment is ready only when Java and a usable SDK are both present. A found SDK
        /// without Java still reports Java missing, because the last branch covers every case where
        /// Java is absent.
        /// </summary>
        private void UpdateReadinessStatus()
        {
            if (EnvironmentInfo.IsJavaInstalled && EnvironmentInfo.IsAndroidSdkFound)
            {
                EnvironmentInfo.IsEnvironmentReady = true;
                EnvironmentInfo.StatusTitle = "Environment Ready";
                EnvironmentInfo.StatusSummary = "JDK 17 & Android SDK Active";
                EnvironmentInfo.StatusColor = "#10B981"; // Green
            }
            else if (EnvironmentInfo.IsJavaInstalled && !EnvironmentInfo.IsAndroidSdkFound)
            {
                EnvironmentInfo.IsEnvironmentReady = false;
                EnvironmentInfo.StatusTitle = "Android SDK Missing";
                EnvironmentInfo.StatusSummary = "Java Detected · Set SDK in Settings";
                EnvironmentInfo.StatusColor = "#F59E0B"; // Warning Yellow
            }
            else
            {
                EnvironmentInfo.IsEnvironmentReady = false;
                EnvironmentInfo.StatusTitle = "Java 17 Missing";
                EnvironmentInfo.StatusSummary = "Install OpenJDK 17 LTS";
                EnvironmentInfo.StatusColor = "#EF4444"; // Red
            }
        }
    }
}
