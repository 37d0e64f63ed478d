/*
 * Builds a signed Android package from a project configuration by running SDK and JDK command-line
 * tools inside a fresh temporary workspace. BuildAsync resolves the tool paths and checks them,
 * and for local HTML sources it checks the website folder. It then generates the project and
 * compiles and links resources with AAPT2. Java is compiled with javac and the classes are turned
 * into dex with D8, after which the APK or AAB packaging method assembles and signs the container
 * and the result is copied to an output folder. Every external tool runs through RunProcessAsync,
 * and user-supplied text placed on those command lines goes through QuoteArgument. The same tool
 * discovery also backs the ADB device listing and APK install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Website2ApkBuilder.Infrastructure.Build
{
    /// <summary>
    /// Production-grade build engine to assemble a native Android WebView application,
    /// compile Java classes, produce Dex bytecode, align resources, and sign APK/AAB artifacts.
    /// </summary>
    public class AndroidBuildService : IAndroidBuildService
    {
        /// <summary>
        /// Supplies the Android SDK path and the Java path that ResolveBuildTools reads on every
        /// call, so changes in the diagnostic environment are seen by the next build without
        /// rebuilding this service.
        /// </summary>
        private readonly IEnvironmentDiagnosticService _diagnosticService;
        /// <summary>
        /// Used only when the signing mode is neither CustomRelease nor PlayReleaseAab, to obtain
        /// the path of a local debug keystore.
        /// </summary>
        private readonly IKeystoreService _keystoreService;
        private readonly ILoggerService _logger;
        /// <summary>
        /// Created once in the constructor and reused for every build. After its GenerateProject
        /// call, later steps expect res, AndroidManifest.xml, assets and .java files under the
        /// build directory, which they read by those fixed relative names.
        /// </summary>
        private readonly AndroidProjectGenerator _generator;

        /// <summary>
        /// Holds the absolute paths found by ResolveBuildTools for one call. An empty string means
        /// the tool was not found; a fresh instance is built per call, so nothing carries over
        /// between builds.
        /// </summary>
        private class ResolvedTools
        {
            public string Java { get; set; } = string.Empty;
            public string Aapt2 { get; set; } = string.Empty;
            public string Javac { get; set; } = string.Empty;
            public string D8 { get; set; } = string.Empty;
            public string D8Jar { get; set; } = string.Empty;
            public string ZipAlign { get; set; } = string.Empty;
            public string ApkSigner { get; set; } = string.Empty;
            public string ApkSignerJar { get; set; } = string.Empty;
            public string AndroidJar { get; set; } = string.Empty;
            public string Jarsigner { get; set; } = string.Empty;
            public string Adb { get; set; } = string.Empty;

            /// <summary>
            /// Checks seven paths in a fixed order and reports only the first one that is empty or
            /// missing on disk. D8, ApkSigner, Jarsigner and Adb are not checked here; the two
            /// batch files are never run by this class, and the device methods test Adb themselves.
            /// </summary>
            public bool IsValid(out string error)
            {
                if (string.IsNullOrEmpty(Aapt2) || !File.Exists(Aapt2)) { error = "AAPT2 build tool not found."; return false; }
                if (string.IsNullOrEmpty(Javac) || !File.Exists(Javac)) { error = "Java compiler (javac.exe) not found."; return false; }
                if (string.IsNullOrEmpty(Java) || !File.Exists(Java)) { error = "Java runtime (java.exe) not found."; return false; }
                if (string.IsNullOrEmpty(D8Jar) || !File.Exists(D8Jar)) { error = "D8 dex compiler jar (d8.jar) not found."; return false; }
                if (string.IsNullOrEmpty(ZipAlign) || !File.Exists(ZipAlign)) { error = "ZipAlign tool not found."; return false; }
                if (string.IsNullOrEmpty(ApkSignerJar) || !File.Exists(ApkSignerJar)) { error = "apksigner jar (apksigner.jar) not found."; return false; }
                if (string.IsNullOrEmpty(AndroidJar) || !File.Exists(AndroidJar)) { error = "Android platform framework (android.jar) not found."; return false; }
                error = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// The project generator receives the same logger, so its messages go to the same log as
        /// the build engine's.
        /// </summary>
        public AndroidBuildService(IEnvironmentDiagnosticService diagnosticService, IKeystoreService keystoreService, ILoggerService logger)
        {
            _diagnosticService = diagnosticService;
            _keystoreService = keystoreService;
            _logger = logger;
            _generator = new AndroidProjectGenerator(logger);
        }

        /// <summary>
        /// Returns a BuildResult for every failure raised inside the pipeline instead of throwing,
        /// and sets Success to true only after the artifact has been copied out. The passed project
        /// can be changed: LocalHtmlEntryPoint is overwritten when an entry point is
        /// auto-discovered. Progress reports climb from 5 to 100 in fixed steps.
        /// </summary>
        public async Task<BuildResult> BuildAsync(ProjectConfiguration project, IProgress<BuildProgressReport>? progress = null, CancellationToken cancellationToken = default)
        {
            // Local wall-clock start time; on success, Duration is the difference between this
            // value and the time just after the artifact copy.
            var startTime = DateTime.Now;
            // Identity fields are filled in up front, so even a failed result tells the caller
            // which package, version and format was attempted.
            var result = new BuildResult
            {
                PackageName = project.PackageName,
                VersionName = project.VersionName,
                VersionCode = project.VersionCode,
                Format = project.BuildFormat
            };

            _logger.LogInfo("=== Web2APK Studio Real Build Engine Started ===");
            _logger.LogInfo($"Target: {project.BuildFormat} ({project.BuildVariant}) | Package: {project.PackageName} v{project.VersionName}");

            // 1. Resolve true Windows SDK/JDK build tool paths
            var tools = ResolveBuildTools();
            // Tools are checked before any workspace exists, so this early return and the website
            // checks below leave no temporary folder behind. They also run outside the try block
            // whose handler deletes the workspace.
            if (!tools.IsValid(out string validationError))
            {
                result.Success = false;
                result.ErrorMessage = validationError;
                _logger.LogError(validationError);
                return result;
            }

            // ---------------------------------------------------------
            // Strict web asset pipeline: pre-build validation and
            // fail-fast artifact copy phase.
            // ---------------------------------------------------------
            if (project.SourceType == WebsiteSourceType.LocalHtml)
            {
                // The checks below apply only to local HTML sources; other source types go
                // straight to the workspace steps.
                _logger.LogInfo($"[Build Engine] Packaging website source: '{project.LocalHtmlDirectory}' (Entry: '{project.LocalHtmlEntryPoint}')");

                // A blank path or a folder that does not exist stops the build with a failed
                // result before any tool runs.
                if (string.IsNullOrWhiteSpace(project.LocalHtmlDirectory) || !Directory.Exists(project.LocalHtmlDirectory))
                {
                    result.Success = false;
                    result.ErrorMessage = "Website directory does not exist or is empty. Please import a valid website or production build.";
                    _logger.LogError(result.ErrorMessage);
                    return result;
                }

                // A blank entry point defaults to index.html; for example, an empty
                // LocalHtmlEntryPoint makes the next check look for <directory>\index.html.
                var entry = string.IsNullOrWhiteSpace(project.LocalHtmlEntryPoint) ? "index.html" : project.LocalHtmlEntryPoint;
                if (!File.Exists(Path.Combine(project.LocalHtmlDirectory, entry)))
                {
                    // Try auto-discovery
                    var discovered = Import.WebsiteImportService.DetectEntryPointInDirectory(project.LocalHtmlDirectory);
                    // When the chosen entry file is missing, the detected file name is written
                    // back onto the project, so the asset validation below and the caller both see
                    // the discovered entry point. When nothing is found, the build stops.
                    if (discovered != null)
                    {
                        project.LocalHtmlEntryPoint = discovered;
                    }
                    else
                    {
                        result.Success = false;
                        result.ErrorMessage = $"Production build required before APK export. No valid entry point ('index.html') found in '{project.LocalHtmlDirectory}'. Please run your build script (e.g. 'npm run build') and select the production output folder.";
                        _logger.LogError(result.ErrorMessage);
                        return result;
                    }
                }

                // Validation splits missing references into critical and optional ones. Only
                // critical gaps abort the build; optional gaps are logged as a warning and the
                // build goes on.
                var validationResult = Import.WebsiteImportService.ValidateLocalAssets(project.LocalHtmlDirectory, project.LocalHtmlEntryPoint);
                if (validationResult.HasCriticalMissing)
                {
                    result.Success = false;
                    // The user message lists at most the first ten missing critical assets, joined
                    // by a newline and dash, while the loop below logs every one of them.
                    result.ErrorMessage = $"Cannot build APK: The selected website source '{project.LocalHtmlDirectory}' is missing critical assets required for the app to function:\n" +
                        string.Join("\n - ", validationResult.MissingCriticalAssets.Take(10)) +
                        "\n\nPlease ensure your website is fully built (e.g. run 'npm run build' for web framework projects) or that all referenced local scripts and stylesheets are present before building.";
                    _logger.LogError($"[Build Engine] ❌ Pre-build asset validation failed: {validationResult.SummaryText}");
                    foreach (var m in validationResult.MissingCriticalAssets)
                    {
                        _logger.LogError($"[Build Engine]   Missing critical asset: {m}");
                    }
                    return result;
                }

                // OptionalMissing is a count; when it is above zero, up to three example names are
                // shown in the warning. Otherwise the success line reports how many critical
                // assets were found.
                if (validationResult.OptionalMissing > 0)
                {
                    _logger.LogWarning($"[Build Engine] ⚠ Pre-build asset validation warning: {validationResult.OptionalMissing} optional asset(s) not found (e.g. {string.Join(", ", validationResult.MissingOptionalAssets.Take(3))}). Continuing build.");
                }
                else
                {
                    _logger.LogSuccess($"[Build Engine] ✓ Pre-build asset validation passed: All {validationResult.CriticalFound} critical assets verified.");
                }
            }

            // Allocate isolated workspace
            string buildDir = Path.Combine(Path.GetTempPath(), "Web2APK_Build_" + Guid.NewGuid().ToString("N"));

            // The workspace is a temp folder named with a GUID in "N" format, 32 hex digits
            // without hyphens, so parallel builds never share files. Everything from here on is
            // wrapped so that cancellation and any exception become a failed result. The finally
            // block deletes the workspace recursively and swallows cleanup errors, so cleanup
            // cannot replace the result being returned.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new BuildProgressReport(5, "Initializing build environment...", "Allocating isolated workspace"));

                // ---------------------------------------------------------
                // 2. Generate Android Project Source
                // ---------------------------------------------------------
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new BuildProgressReport(15, "Generating Android project...", "Creating Manifest, resources, and Java sources"));
                // Generation runs on a thread-pool thread. The token only prevents the work from
                // starting if it is already cancelled; it does not interrupt GenerateProject once
                // it has begun.
                await Task.Run(() => _generator.GenerateProject(project, buildDir), cancellationToken);

                // ---------------------------------------------------------
                // 3. Compile resources via AAPT2 (compile e.g. compiled_res.zip)
                // ---------------------------------------------------------
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new BuildProgressReport(30, "Compiling resources with AAPT2...", "Generating binary resource archives"));
                string resZip = Path.Combine(buildDir, "compiled_res.zip");
                string resDir = Path.Combine(buildDir, "res");
                // aapt2 compile with --dir compiles every resource under res into one zip of
                // intermediate files that the link steps below take as input.
                string compileArgs = $"compile --dir \"{resDir}\" -o \"{resZip}\"";
                var (code, stdout, stderr) = await RunProcessAsync(tools.Aapt2, compileArgs, buildDir, cancellationToken);
                // A non-zero exit turns into an exception carrying stderr and then stdout. The
                // general catch below places that text in ErrorMessage.
                if (code != 0) throw new InvalidOperationException("AAPT2 resource compile failed: " + stderr + " " + stdout);
                _logger.LogInfo("AAPT2 resources compiled successfully.");

                // ---------------------------------------------------------
                // 4. Link resources via AAPT2 (link to generate R.java and unaligned APK)
                // ---------------------------------------------------------
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new BuildProgressReport(45, "Linking application resources...", "Producing R.java and unaligned package"));
                string unalignedApk = Path.Combine(buildDir, "unaligned.apk");
                string protoZip = Path.Combine(buildDir, "proto_res.zip");
                string genDir = Path.Combine(buildDir, "gen");
                string manifestPath = Path.Combine(buildDir, "AndroidManifest.xml");

                // Zero or negative SDK levels fall back to defaults. For example, MinSdkVersion 0
                // gives 24 and MinSdkVersion 21 stays 21; TargetSdkVersion 0 gives 35.
                int minSdk = project.MinSdkVersion > 0 ? project.MinSdkVersion : 24;
                int targetSdk = project.TargetSdkVersion > 0 ? project.TargetSdkVersion : 35;

                // Links against android.jar as the framework base and writes R.java into gen.
                // Because gen lies under the build directory, the recursive *.java search below
                // compiles it. The version name goes through QuoteArgument because it is free user
                // text; the version code is a number and is passed as is.
                string linkArgs = $"link -I \"{tools.AndroidJar}\" \"{resZip}\" " +
                                  $"--manifest \"{manifestPath}\" " +
                                  $"--min-sdk-version {minSdk} " +
                                  $"--target-sdk-version {targetSdk} " +
                                  $"--version-code {project.VersionCode} " +
                                  $"--version-name {QuoteArgument(project.VersionName)} " +
                                  $"--java \"{genDir}\" -o \"{unalignedApk}\" --auto-add-overlay";

                (code, stdout, stderr) = await RunProcessAsync(tools.Aapt2, linkArgs, buildDir, cancellationToken);
                // unaligned.apk is produced for both formats, but only the APK path uses it; the
                // AAB path uses the protobuf output of the second link instead.
                if (code != 0) throw new InvalidOperationException("AAPT2 resource link failed: " + stderr + " " + stdout);

                // App bundles need resources in protobuf form, so a second link with the same
                // settings, minus the R.java output, writes proto_res.zip. The APK path never
                // creates that file.
                if (project.BuildFormat == BuildFormat.Aab)
                {
                    string protoLinkArgs = $"link -I \"{tools.AndroidJar}\" \"{resZip}\" " +
                                           $"--manifest \"{manifestPath}\" " +
                                           $"--min-sdk-version {minSdk} " +
                                           $"--target-sdk-version {targetSdk} " +
                                           $"--version-code {project.VersionCode} " +
                                           $"--version-name {QuoteArgument(project.VersionName)} " +
                                           $"--proto-format -o \"{protoZip}\" --auto-add-overlay";
                    (code, stdout, stderr) = await RunProcessAsync(tools.Aapt2, protoLinkArgs, buildDir, cancellationToken);
                    if (code != 0) throw new InvalidOperationException("AAPT2 proto link failed: " + stderr + " " + stdout);
                }

                // ---------------------------------------------------------
                // 5. Compile Java sources via javac (compile .java -> .class)
                // ---------------------------------------------------------
                cancellationToken.ThrowIfCancellationRequested();
                // Progress is reported before the output folder is created; javac's -d option
                // writes packages as subfolders of bin\classes.
                progress?.Report(new BuildProgressReport(60, "Compiling Java sources...", "Invoking OpenJDK javac against android.jar"));
                string classesDir = Path.Combine(buildDir, "bin", "classes");
                // The class output folder is created beforehand, so javac has a folder to write
                // into.
                Directory.CreateDirectory(classesDir);

                // The search covers the whole build directory recursively, so generated sources
                // and R.java under gen are all compiled together.
                var javaFiles = Directory.GetFiles(buildDir, "*.java", SearchOption.AllDirectories);
                // An empty search result aborts the build before javac is started.
                if (javaFiles.Length == 0) throw new InvalidOperationException("No Java sources found to compile.");

                string sourceListFile = Path.Combine(buildDir, "sources.txt");
                // Source paths go into an argument file, one quoted path per line, which keeps
                // long source lists off the command line. Forward slashes keep backslashes from
                // being read as escape characters inside the quoted entries.
                File.WriteAllLines(sourceListFile, javaFiles.Select(f => "\"" + f.Replace('\\', '/') + "\""));

                // android.jar is on the classpath only, for compiling against framework types. The
                // -source and -target values of 8 make javac emit Java 8 class files for D8 to
                // read.
                string javacArgs = $"-cp \"{tools.AndroidJar}\" -d \"{classesDir}\" -source 8 -target 8 @\"{sourceListFile}\"";
                (code, stdout, stderr) = await RunProcessAsync(tools.Javac, javacArgs, buildDir, cancellationToken);
                if (code != 0) throw new InvalidOperationException("Java compilation failed: " + stderr + " " + stdout);
                _logger.LogInfo($"Compiled {javaFiles.Length} Java sources to bytecode.");

                // ---------------------------------------------------------
                // 6. Generate DEX bytecode via D8 (classes -> classes.dex)
                // ---------------------------------------------------------
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new BuildProgressReport(75, "Translating bytecode with D8...", "Generating Dalvik Executable (classes.dex)"));
                string dexDir = Path.Combine(buildDir, "bin", "dex");
                Directory.CreateDirectory(dexDir);

                // Every .class file is collected after compilation, including the separate files
                // javac writes for inner and anonymous classes.
                var classFiles = Directory.GetFiles(classesDir, "*.class", SearchOption.AllDirectories);
                string classListFile = Path.Combine(buildDir, "classes.txt");
                // D8 gets its inputs through an argument file too, one forward-slash path per
                // line.
                File.WriteAllLines(classListFile, classFiles.Select(f => f.Replace('\\', '/')));

                // D8 is started as a Java main class from d8.jar rather than through d8.bat, with
                // the heap capped at 512 MB and the serial collector. --lib marks android.jar as a
                // library that is referenced but not packaged.
                string d8Args = $"-Xmx512m -XX:+UseSerialGC -cp \"{tools.D8Jar}\" com.android.tools.r8.D8 --lib \"{tools.AndroidJar}\" --output \"{dexDir}\" @\"{classListFile}\"";
                (code, stdout, stderr) = await RunProcessAsync(tools.Java, d8Args, buildDir, cancellationToken);
                if (code != 0) throw new InvalidOperationException("D8 Dex compilation failed: " + stderr + " " + stdout);

                // The code assumes D8 writes a single classes.dex. A zero exit without that file
                // is still treated as a failure and throws FileNotFoundException.
                string classesDex = Path.Combine(dexDir, "classes.dex");
                if (!File.Exists(classesDex)) throw new FileNotFoundException("D8 completed without error but classes.dex was not created.", classesDex);
                _logger.LogInfo($"classes.dex generated successfully.");

                // ---------------------------------------------------------
                // 7. Build final containers (APK assemble & zipalign/AAB signing)
                // ---------------------------------------------------------
                string finalArtifactSource = string.Empty;
                // Each packaging method returns a path inside the build directory to its final
                // signed artifact, or throws, which lands in the catch blocks below.
                if (project.BuildFormat == BuildFormat.Apk)
                {
                    finalArtifactSource = await BuildApkPackageAsync(project, buildDir, unalignedApk, classesDex, tools, progress, cancellationToken);
                }
                else
                {
                    finalArtifactSource = await BuildAabPackageAsync(project, buildDir, protoZip, classesDex, tools, progress, cancellationToken);
                }

                // ---------------------------------------------------------
                // 8. Export to output directory
                // ---------------------------------------------------------
                cancellationToken.ThrowIfCancellationRequested();
                // Cancellation is checked once more before the copy, so a cancelled build never
                // writes into the output folder.
                progress?.Report(new BuildProgressReport(95, "Validating and exporting artifact...", "Moving package to destination folder"));

                // A blank output directory falls back to a Web2APK_Builds folder on the current
                // user's desktop, which is created if missing.
                string outDir = project.OutputDirectory;
                if (string.IsNullOrWhiteSpace(outDir))
                {
                    outDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        "Web2APK_Builds");
                }
                Directory.CreateDirectory(outDir);

                string ext = project.BuildFormat == BuildFormat.Apk ? "apk" : "aab";
                // Splitting on invalid file-name characters and joining the pieces drops those
                // characters, and then spaces become underscores. For example, "My App: Beta"
                // becomes "My_App_Beta".
                string safeTitle = string.Concat(project.AppTitle.Split(Path.GetInvalidFileNameChars())).Replace(" ", "_");
                // For the title above, VersionName 1.2 and a variant named Release, the file name
                // is My_App_Beta_v1.2_release.apk.
                string fileName = $"{safeTitle}_v{project.VersionName}_{project.BuildVariant.ToString().ToLower()}.{ext}";
                string destPath = Path.Combine(outDir, fileName);

                // The artifact is copied because the workspace copy is deleted in the finally
                // block. overwrite replaces an earlier build that has the same name.
                File.Copy(finalArtifactSource, destPath, overwrite: true);

                var finfo = new FileInfo(destPath);
                result.Success = true;
                result.OutputPath = destPath;
                result.FileSizeBytes = finfo.Length;
                result.Duration = DateTime.Now - startTime;
                // Both packaging paths either sign the artifact or throw, so any result that
                // reaches this point is marked signed.
                result.IsSigned = true;

                _logger.LogSuccess($"=== BUILD COMPLETE: {fileName} ({result.FormattedFileSize}) ===");
                _logger.LogSuccess($"Destination: {destPath}");

                progress?.Report(new BuildProgressReport(100, "Build completed successfully!", "Package created: " + result.FormattedFileSize));
                return result;
            }
            catch (OperationCanceledException)
            {
                // Catches any OperationCanceledException, including those thrown by the process
                // runner after it has killed a running tool.
                _logger.LogWarning("Build operation was cancelled by user.");
                result.Success = false;
                result.ErrorMessage = "Build was cancelled by user.";
                return result;
            }
            catch (Exception ex)
            {
                // Only the exception message is kept. For tool failures this message already holds
                // the tool's stderr and stdout.
                _logger.LogError("Build pipeline error: " + ex.Message);
                result.Success = false;
                result.ErrorMessage = ex.Message;
                return result;
            }
            finally
            {
                // Clean up isolated workspace
                try { if (Directory.Exists(buildDir)) Directory.Delete(buildDir, true); } catch { }
            }
        }

        /// <summary>
        /// Adds the dex file and web assets into the AAPT2-linked APK, aligns it into aligned.apk,
        /// signs that into final_signed.apk, and then verifies the signature. Returns the signed
        /// file's path.
        /// </summary>
        private async Task<string> BuildApkPackageAsync(ProjectConfiguration project, string buildDir, string unalignedApk, string classesDex, ResolvedTools tools, IProgress<BuildProgressReport>? progress, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The archive edit runs on a thread-pool thread; as with project generation, the token
            // only keeps it from starting.
            progress?.Report(new BuildProgressReport(80, "Packaging APK archive...", "Injecting classes.dex and web assets"));

            await Task.Run(() =>
            {
                // Update mode rewrites the linked APK in place. Disposing the archive at the end
                // of this block writes the zip directory, which must happen before zipalign reads
                // the file. Classes.dex is stored compressed, while the asset entries that follow
                // are stored uncompressed.
                using (var apkZip = ZipFile.Open(unalignedApk, ZipArchiveMode.Update))
                {
                    // Inject classes.dex
                    apkZip.CreateEntryFromFile(classesDex, "classes.dex", CompressionLevel.Optimal);

                    // Inject web assets
                    string assetsDir = Path.Combine(buildDir, "assets");
                    // When no assets folder exists, the APK carries only the dex file and the
                    // linked resources.
                    if (Directory.Exists(assetsDir))
                    {
                        // On Windows, "*.*" also matches file names without an extension, so every
                        // file under the folder is taken.
                        foreach (var file in Directory.GetFiles(assetsDir, "*.*", SearchOption.AllDirectories))
                        {
                            string relPath = Path.GetRelativePath(assetsDir, file).Replace('\\', '/');
                            // Store web assets uncompressed so they can be streamed natively
                            apkZip.CreateEntryFromFile(file, "assets/" + relPath, CompressionLevel.NoCompression);
                        }
                    }
                }
            }, cancellationToken);

            // Run zipalign to optimize 4-byte alignment of uncompressed files
            cancellationToken.ThrowIfCancellationRequested();
            // zipalign runs before apksigner because v2 and v3 signatures cover the whole file,
            // and aligning afterwards would break them.
            progress?.Report(new BuildProgressReport(85, "Optimizing alignment with ZipAlign...", "4-byte memory boundary alignment"));
            string alignedApk = Path.Combine(buildDir, "aligned.apk");
            // -p page-aligns uncompressed native libraries, -f lets the output overwrite an
            // existing file, and 4 is the byte alignment applied to uncompressed entries.
            string ziparg = $"-p -f 4 \"{unalignedApk}\" \"{alignedApk}\"";
            var (zc, zo, ze) = await RunProcessAsync(tools.ZipAlign, ziparg, buildDir, cancellationToken);
            if (zc != 0) throw new InvalidOperationException("ZipAlign failed: " + ze + " " + zo);

            // Run apksigner to sign APK (v1, v2, v3)
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new BuildProgressReport(90, "Applying cryptographic signatures...", "Signing with APK Signature Scheme v1, v2, v3"));

            string finalApk = Path.Combine(buildDir, "final_signed.apk");
            string keyPath;
            string ksPass;
            string keyAlias;
            string keyPass;

            // Both release modes sign with the configured keystore, and a missing keystore file
            // throws before apksigner is started.
            if (project.SigningMode == SigningMode.CustomRelease || project.SigningMode == SigningMode.PlayReleaseAab)
            {
                if (string.IsNullOrWhiteSpace(project.CustomKeystorePath) || !File.Exists(project.CustomKeystorePath))
                    throw new FileNotFoundException("Configured custom release keystore file was not found: " + project.CustomKeystorePath);
                keyPath = project.CustomKeystorePath;
                ksPass = project.KeystorePassword;
                keyAlias = project.KeyAlias;
                // A blank key password falls back to the keystore password.
                keyPass = string.IsNullOrWhiteSpace(project.KeyPassword) ? project.KeystorePassword : project.KeyPassword;
            }
            else
            {
                // Ensure local debug keystore exists
                keyPath = _keystoreService.GetOrCreateDebugKeystore();
                // Non-release modes use the local debug keystore with the standard Android debug
                // alias and passwords.
                ksPass = "android";
                keyAlias = "androiddebugkey";
                keyPass = "android";
            }

            // Passwords use apksigner's "pass:" prefix and are quoted as a single argument. For
            // example, the password a"b is passed as "pass:a\"b".
            string signArgs = $"-jar \"{tools.ApkSignerJar}\" sign --ks \"{keyPath}\" --ks-pass {QuoteArgument("pass:" + ksPass)} --ks-key-alias {QuoteArgument(keyAlias)} --key-pass {QuoteArgument("pass:" + keyPass)} --out \"{finalApk}\" \"{alignedApk}\"";
            var (sc, so, se) = await RunProcessAsync(tools.Java, signArgs, buildDir, cancellationToken);
            if (sc != 0) throw new InvalidOperationException("apksigner signing failed: " + se + " " + so);

            // A failed verification only logs a warning; the signed file is still returned and
            // exported.
            string verifyArgs = $"-jar \"{tools.ApkSignerJar}\" verify -v \"{finalApk}\"";
            var (vc, vo, ve) = await RunProcessAsync(tools.Java, verifyArgs, buildDir, cancellationToken);
            if (vc != 0) _logger.LogWarning("apksigner verify warning: " + ve + " " + vo);
            else _logger.LogSuccess("apksigner verified: APK cryptographic signatures valid (v1, v2, v3).");

            return finalApk;
        }

        /// <summary>
        /// Stages an app bundle's base module from the protobuf link output, the dex file and the
        /// web assets, zips it into unsigned.aab, and signs a copy with jarsigner. Returns the path
        /// of final_bundle.aab.
        /// </summary>
        private async Task<string> BuildAabPackageAsync(ProjectConfiguration project, string buildDir, string protoZip, string classesDex, ResolvedTools tools, IProgress<BuildProgressReport>? progress, CancellationToken cancellationToken)
        {
            progress?.Report(new BuildProgressReport(82, "Packaging Android App Bundle (AAB)...", "Assembling protobuf base module"));

            // Stage AAB contents inside build directory: base/ manifest/, base/ dex/, base/ res/, base/ assets/
            string aabDir = Path.Combine(buildDir, "aab_staging");
            // Layout under aab_staging: base holds manifest, dex, res, assets and resources.pb,
            // and BundleConfig.pb sits at the root of the staging folder.
            string baseDir = Path.Combine(aabDir, "base");
            string baseManifestDir = Path.Combine(baseDir, "manifest");
            string baseDexDir = Path.Combine(baseDir, "dex");
            string baseResDir = Path.Combine(baseDir, "res");
            string baseAssetsDir = Path.Combine(baseDir, "assets");

            Directory.CreateDirectory(baseManifestDir);
            Directory.CreateDirectory(baseDexDir);
            Directory.CreateDirectory(baseResDir);
            Directory.CreateDirectory(baseAssetsDir);

            // Extract proto_res.zip (contains AndroidManifest.xml, resources.pb, res/, etc.)
            using (var pZip = ZipFile.OpenRead(protoZip))
            {
                // AndroidManifest.xml goes to base/manifest, resources.pb goes to base, and
                // entries under res/ go to base/res. Any other entry in the protobuf zip is
                // ignored.
                foreach (var entry in pZip.Entries)
                {
                    if (entry.FullName.Equals("AndroidManifest.xml", StringComparison.OrdinalIgnoreCase))
                        entry.ExtractToFile(Path.Combine(baseManifestDir, "AndroidManifest.xml"), overwrite: true);
                    else if (entry.FullName.Equals("resources.pb", StringComparison.OrdinalIgnoreCase))
                        entry.ExtractToFile(Path.Combine(baseDir, "resources.pb"), overwrite: true);
                    else if (entry.FullName.StartsWith("res/", StringComparison.OrdinalIgnoreCase))
                    {
                        // Substring(4) strips the "res/" prefix; for example,
                        // res/drawable/icon.png becomes base/res/drawable/icon.png.
                        string rel = entry.FullName.Substring(4);
                        string outPath = Path.Combine(baseResDir, rel);
                        string? dir = Path.GetDirectoryName(outPath);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        // An entry whose Name is empty is a folder entry ending in '/', so only
                        // its folder is created and nothing is extracted.
                        if (!string.IsNullOrEmpty(entry.Name))
                            entry.ExtractToFile(outPath, overwrite: true);
                    }
                }
            }

            // Copy classes.dex
            File.Copy(classesDex, Path.Combine(baseDexDir, "classes.dex"), overwrite: true);

            // Copy assets
            string sourceAssetsDir = Path.Combine(buildDir, "assets");
            // Assets are copied with their folder structure, and a bundle without an assets folder
            // keeps an empty base/assets.
            if (Directory.Exists(sourceAssetsDir))
            {
                foreach (var file in Directory.GetFiles(sourceAssetsDir, "*.*", SearchOption.AllDirectories))
                {
                    string rel = Path.GetRelativePath(sourceAssetsDir, file);
                    string destPath = Path.Combine(baseAssetsDir, rel);
                    string? dir = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.Copy(file, destPath, overwrite: true);
                }
            }

            // Create minimal BundleConfig.pb
            byte[] bundleConfigBytes = new byte[] {
                0x0a, 0x08, 0x12, 0x06, 0x31, 0x2e, 0x31, 0x37, 0x2e, 0x32 // Minimal BundleConfig v1.17.2
            };
            // These fixed bytes are written unchanged as BundleConfig.pb at the bundle root.
            File.WriteAllBytes(Path.Combine(aabDir, "BundleConfig.pb"), bundleConfigBytes);

            // Zip aab_staging directory into unsigned.aab
            string unsignedAab = Path.Combine(buildDir, "unsigned.aab");
            // includeBaseDirectory false puts base/ and BundleConfig.pb at the root of the archive
            // rather than under an aab_staging folder.
            ZipFile.CreateFromDirectory(aabDir, unsignedAab, CompressionLevel.Optimal, includeBaseDirectory: false);

            // ---------------------------------------------------------
            // Sign AAB via jarsigner (v1 JAR signature)
            // ---------------------------------------------------------
            cancellationToken.ThrowIfCancellationRequested();
            // Only this step checks the token inside this method; the staging work above runs to
            // completion once it has started.
            progress?.Report(new BuildProgressReport(90, "Signing AAB with jarsigner...", "Applying bundle certificate"));

            string signedAab = Path.Combine(buildDir, "final_bundle.aab");
            // jarsigner signs the jar it is given in place, so the unsigned bundle is first copied
            // to the final name and that copy is signed.
            File.Copy(unsignedAab, signedAab, overwrite: true);

            string keyPath;
            string ksPass;
            string keyAlias;
            string keyPass;

            // Credential choice matches the APK path, including the fallback from a blank key
            // password to the keystore password.
            if (project.SigningMode == SigningMode.CustomRelease || project.SigningMode == SigningMode.PlayReleaseAab)
            {
                keyPath = project.CustomKeystorePath;
                ksPass = project.KeystorePassword;
                keyAlias = project.KeyAlias;
                keyPass = string.IsNullOrWhiteSpace(project.KeyPassword) ? project.KeystorePassword : project.KeyPassword;
            }
            else
            {
                keyPath = _keystoreService.GetOrCreateDebugKeystore();
                ksPass = "android";
                keyAlias = "androiddebugkey";
                keyPass = "android";
            }

            // The keystore path, both passwords, the bundle path, and finally the alias as the
            // trailing positional argument that jarsigner expects.
            string jarsigArgs = $"-keystore \"{keyPath}\" -storepass {QuoteArgument(ksPass)} -keypass {QuoteArgument(keyPass)} \"{signedAab}\" {QuoteArgument(keyAlias)}";
            var (jc, jo, je) = await RunProcessAsync(tools.Jarsigner, jarsigArgs, buildDir, cancellationToken);
            // Unlike the APK path, no verify step follows; the exit code is the only check.
            if (jc != 0) throw new InvalidOperationException("jarsigner signing failed: " + je + " " + jo);
            _logger.LogSuccess("AAB bundle signed with jarsigner successfully.");

            return signedAab;
        }

        /// <summary>
        /// Returns the serials of devices that adb reports in the "device" state. The list is empty
        /// when adb is missing, exits non-zero or throws.
        /// </summary>
        public async Task<List<string>> GetConnectedDevicesAsync()
        {
            var devices = new List<string>();
            var tools = ResolveBuildTools();
            if (string.IsNullOrEmpty(tools.Adb) || !File.Exists(tools.Adb))
                return devices;

            try
            {
                // Runs in the current directory with no cancellation token, so a hanging adb is
                // waited on until it exits.
                var (code, stdout, stderr) = await RunProcessAsync(tools.Adb, "devices", Environment.CurrentDirectory);
                // Output is parsed only on a zero exit; otherwise the empty list is returned
                // without a log entry.
                if (code == 0)
                {
                    var lines = stdout.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lines)
                    {
                        var trimmed = line.Trim();
                        // Matches a serial made of letters, digits, '_', '-', '.' or ':' followed
                        // by whitespace and exactly "device". For example, "emulator-5554\tdevice"
                        // yields emulator-5554; unauthorized or offline lines and the "List of
                        // devices attached" header do not match.
                        var match = System.Text.RegularExpressions.Regex.Match(trimmed, @"^([a-zA-Z0-9_\-.:]+)\s+device$");
                        if (match.Success)
                        {
                            devices.Add(match.Groups[1].Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to query ADB devices: " + ex.Message);
            }

            return devices;
        }

        /// <summary>
        /// Returns true only when adb exits with zero and its output contains "Success". A missing
        /// file or a missing adb returns false before adb is run.
        /// </summary>
        public async Task<bool> InstallOnDeviceAsync(string apkPath, string? deviceId = null)
        {
            if (!File.Exists(apkPath))
            {
                _logger.LogError($"APK file not found: {apkPath}");
                return false;
            }

            var tools = ResolveBuildTools();
            if (string.IsNullOrEmpty(tools.Adb) || !File.Exists(tools.Adb))
            {
                _logger.LogError("ADB tool not found. Cannot install APK.");
                return false;
            }

            // With a serial, the arguments start with -s and the quoted serial; for example,
            // emulator-5554 gives -s "emulator-5554" install -r "<apk path>". The -r flag
            // reinstalls over an existing app.
            string deviceArg = string.IsNullOrWhiteSpace(deviceId) ? "" : $"-s {QuoteArgument(deviceId)} ";
            string installArgs = $"{deviceArg}install -r \"{apkPath}\"";
            _logger.LogInfo($"Installing APK onto Android device via ADB: {installArgs}");

            // The APK's own folder is the working directory, or the current directory when no
            // folder can be taken from the path.
            var (code, stdout, stderr) = await RunProcessAsync(tools.Adb, installArgs, Path.GetDirectoryName(apkPath) ?? Environment.CurrentDirectory);
            if (code == 0 && stdout.Contains("Success", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogSuccess($"APK successfully installed on device: {stdout.Trim()}");
                return true;
            }

            _logger.LogError($"ADB install failed: {stderr} {stdout}");
            return false;
        }

        // ---------------------------------------------------------
        // Internal SDK/JDK Path Discovery Helper
        // ---------------------------------------------------------
        private ResolvedTools ResolveBuildTools()
        {
            // Builds tool paths from scratch on every call: the SDK root comes first, then build
            // tools, platform jar and adb under it, then adb fallbacks, then Java tools from the
            // configured Java path and a fixed JDK install path. Anything not found stays empty.
            var tools = new ResolvedTools();

            // A blank or missing SDK path from diagnostics falls back to
            // LocalApplicationData\Android\Sdk, when that folder exists.
            string sdk = _diagnosticService.EnvironmentInfo.AndroidSdkPath;
            if (string.IsNullOrWhiteSpace(sdk) || !Directory.Exists(sdk))
            {
                // Fallback to default local app data location
                string localAppDataSdk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk");
                if (Directory.Exists(localAppDataSdk)) sdk = localAppDataSdk;
            }

            // Without any SDK folder, the build tools and android.jar stay empty, and adb can only
            // come from the fallbacks below.
            if (!string.IsNullOrWhiteSpace(sdk) && Directory.Exists(sdk))
            {
                // 1. Find latest build-tools
                string buildToolsDir = Path.Combine(sdk, "build-tools");
                if (Directory.Exists(buildToolsDir))
                {
                    // Folders are tried in descending text order of their names. The first one
                    // holding aapt2, zipalign and the d8 and apksigner jars, which java runs,
                    // supplies all of them together.
                    var versions = Directory.GetDirectories(buildToolsDir).OrderByDescending(x => Path.GetFileName(x));
                    // Text order compares characters, not version numbers; for example, 34.0.0
                    // comes before 30.0.3.
                    foreach (var v in versions)
                    {
                        string aapt2 = Path.Combine(v, "aapt2.exe");
                        // The batch file paths are recorded but not required; only the jars are
                        // checked and used.
                        string d8 = Path.Combine(v, "d8.bat");
                        string d8Jar = Path.Combine(v, "lib", "d8.jar");
                        string zipAlign = Path.Combine(v, "zipalign.exe");
                        string sign = Path.Combine(v, "apksigner.bat");
                        string signJar = Path.Combine(v, "lib", "apksigner.jar");

                        // A folder is skipped unless it holds aapt2, zipalign, d8.jar and
                        // apksigner.jar together, so all of these come from the same build-tools
                        // folder.
                        if (File.Exists(aapt2) && File.Exists(zipAlign))
                        {
                            if (File.Exists(d8Jar))
                            {
                                if (File.Exists(signJar))
                                {
                                    tools.Aapt2 = aapt2;
                                    tools.D8 = d8;
                                    tools.D8Jar = d8Jar;
                                    tools.ZipAlign = zipAlign;
                                    tools.ApkSigner = sign;
                                    tools.ApkSignerJar = signJar;
                                    break;
                                }
                            }
                        }
                    }
                }

                // 2. Find android.jar framework
                string platformsDir = Path.Combine(sdk, "platforms");
                if (Directory.Exists(platformsDir))
                {
                    // Platform folders are also tried in descending text order, and the first one
                    // with android.jar wins; for example, android-35 comes before android-34. The
                    // choice does not depend on the project's target SDK.
                    var platformVersions = Directory.GetDirectories(platformsDir).OrderByDescending(x => Path.GetFileName(x));
                    foreach (var pv in platformVersions)
                    {
                        string jarPath = Path.Combine(pv, "android.jar");
                        if (File.Exists(jarPath))
                        {
                            tools.AndroidJar = jarPath;
                            break;
                        }
                    }
                }

                // 3. Find ADB in platform-tools
                string adbPath = Path.Combine(sdk, "platform-tools", "adb.exe");
                // adb is taken from the SDK's platform-tools folder when present.
                if (File.Exists(adbPath))
                {
                    tools.Adb = adbPath;
                }
            }

            // Fallback: Check app tools directory for local ADB
            if (string.IsNullOrEmpty(tools.Adb))
            {
                // The fallbacks are a tools\platform-tools\adb.exe next to the running
                // application, then a folder four levels above it inside Website2ApkBuilder.App.
                // GetFullPath resolves the ".." parts.
                string appBase = AppDomain.CurrentDomain.BaseDirectory;
                string localToolsAdb = Path.Combine(appBase, "tools", "platform-tools", "adb.exe");
                string devToolsAdb = Path.GetFullPath(Path.Combine(appBase, "..", "..", "..", "..", "Website2ApkBuilder.App", "tools", "platform-tools", "adb.exe"));
                if (File.Exists(localToolsAdb))
                {
                    tools.Adb = localToolsAdb;
                }
                else if (File.Exists(devToolsAdb))
                {
                    tools.Adb = devToolsAdb;
                }
            }

            // 4. Find JDK binaries
            string jdkPath = _diagnosticService.EnvironmentInfo.JavaPath;
            // The configured path is used as java itself, and javac and jarsigner are looked for
            // in that same folder.
            if (!string.IsNullOrWhiteSpace(jdkPath) && File.Exists(jdkPath))
            {
                tools.Java = jdkPath;
                string? jdkDir = Path.GetDirectoryName(jdkPath);
                if (!string.IsNullOrEmpty(jdkDir))
                {
                    string javac = Path.Combine(jdkDir, "javac.exe");
                    string jarsigner = Path.Combine(jdkDir, "jarsigner.exe");
                    if (File.Exists(javac)) tools.Javac = javac;
                    if (File.Exists(jarsigner)) tools.Jarsigner = jarsigner;
                }
            }

            // Fallback to a default Eclipse Adoptium JDK 17 install location
            if (string.IsNullOrEmpty(tools.Java))
            {
                // java, javac and jarsigner each fall back separately to a fixed JDK install path,
                // so they can come from different JDK folders when only some were found next to
                // the configured java.
                string fallbackJava = @"C:\Program Files\Eclipse Adoptium\jdk-17.0.20.101-hotspot\bin\java.exe";
                if (File.Exists(fallbackJava)) tools.Java = fallbackJava;
            }
            if (string.IsNullOrEmpty(tools.Javac))
            {
                string fallbackJavac = @"C:\Program Files\Eclipse Adoptium\jdk-17.0.20.101-hotspot\bin\javac.exe";
                if (File.Exists(fallbackJavac)) tools.Javac = fallbackJavac;
            }
            if (string.IsNullOrEmpty(tools.Jarsigner))
            {
                string fallbackJarsigner = @"C:\Program Files\Eclipse Adoptium\jdk-17.0.20.101-hotspot\bin\jarsigner.exe";
                if (File.Exists(fallbackJarsigner)) tools.Jarsigner = fallbackJarsigner;
            }

            return tools;
        }

        // ---------------------------------------------------------
        // Quotes a single command-line argument using Windows parsing rules
        // ---------------------------------------------------------
        private static string QuoteArgument(string? value)
        {
            // Produces one argument that Windows command-line parsing reads back as the original
            // text, and a null value becomes an empty quoted argument. Backslashes are counted and
            // only written out when the next character is known.
            value ??= string.Empty;
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                {
                    // Before a quote, each pending backslash is doubled and one more backslash
                    // escapes the quote itself; for example, a"b becomes "a\"b".
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    // Before any other character, backslashes are literal and are written
                    // unchanged, so C:\dir keeps its single backslash.
                    sb.Append('\\', backslashes);
                    sb.Append(ch);
                }
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote; for
            // example, C:\dir\ becomes "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        // ---------------------------------------------------------
        // Async native process runner helper
        // ---------------------------------------------------------
        private static async Task<(int ExitCode, string Stdout, string Stderr)> RunProcessAsync(string fileName, string arguments, string workingDir, CancellationToken cancellationToken = default)
        {
            // Starts a tool without a shell or window and returns its exit code together with all
            // of its stdout and stderr. On cancellation it kills the tool's process tree and
            // rethrows.
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = workingDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi);
            // When no process object is returned, the result is exit code -1 with the message in
            // stderr, so each caller's non-zero check treats it as a failure.
            if (proc == null) return (-1, string.Empty, "Could not start process: " + fileName);

            // Both streams start draining before the wait, so a tool that fills one pipe buffer
            // cannot stall while the other stream is still unread.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();

            try
            {
                await proc.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // A cancelled tool is stopped with its children, so none keeps workspace files open.
                proc.Kill(entireProcessTree: true);
                // Waiting after Kill makes sure the process has ended before the cancellation
                // propagates to BuildAsync, whose cleanup then deletes the workspace.
                proc.WaitForExit();
                throw;
            }
            // The reads finish after the process has exited, so the full output is returned.
            string stdout = await stdoutTask;
            string stderr = await stderrTask;

            // ExitCode is read only after the process has exited, which the wait above guarantees.
            return (proc.ExitCode, stdout, stderr);
        }
    }
}
