/*
 * Imports a website from a folder or a ZIP archive, finds which directory inside it should be
 * packaged, and reports whether that directory is ready to ship. ZIP imports are first extracted
 * into a freshly emptied workspace directory. Both import paths then meet in AnalyzeDirectory. It
 * reads package.json to classify the framework, walks subdirectories for folders that hold an
 * index-style HTML entry file, and checks each one by parsing its entry HTML and linked CSS for
 * local references that must exist on disk. One candidate is then chosen, and UpdateResultStatus
 * copies its figures into the result and sets the readiness flag and status text;
 * SelectCandidateRoot reruns only that last step when another candidate is picked. Missing input,
 * extraction errors and empty scans come back as results with Success false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;
using Microsoft.Win32;

namespace Website2ApkBuilder.Infrastructure.Import
{
    /// <summary>
    /// Production-grade website import service supporting directories and ZIP archives.
    /// Performs robust framework detection, candidate root detection, and build-readiness validation.
    /// </summary>
    public class WebsiteImportService : IWebsiteImportService
    {
        /// <summary>
        /// Sink for the progress, warning and error messages written by the instance methods; the
        /// static helpers (entry detection, asset validation, directory statistics) have no access
        /// to it and log nothing.
        /// </summary>
        private readonly ILoggerService _logger;

        public WebsiteImportService(ILoggerService logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Trims surrounding whitespace, then strips any mix of double quotes, single quotes,
        /// spaces and tabs left at the ends, then resolves the path to an absolute one. A pasted
        /// value such as "C:\Sites\demo" with its quotes becomes C:\Sites\demo, and relative input
        /// resolves against the process's current directory. Null, empty or whitespace input
        /// returns an empty string, which the import entry points reject as not found.
        /// </summary>
        public static string NormalizePath(string rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath)) return string.Empty;
            return Path.GetFullPath(rawPath.Trim().Trim('"', '\'', ' ', '\t'));
        }

        /// <summary>
        /// Extracts the archive into destinationWorkspaceDir, which is deleted and recreated first,
        /// and then runs AnalyzeDirectory on the extracted tree. The ZIP's existence is checked on
        /// the calling thread; the extraction and analysis run on a thread-pool thread. Exceptions,
        /// including cancellation, are not rethrown and come back as a failed result.
        /// </summary>
        public async Task<WebsiteImportResult> ImportZipAsync(string zipFilePath, string destinationWorkspaceDir, CancellationToken cancellationToken = default)
        {
            string normalizedZip = NormalizePath(zipFilePath);
            _logger.LogInfo($"[ZIP Import] User selected ZIP file: '{normalizedZip}' (Raw: '{zipFilePath}')");

            // This check runs before the workspace is touched, so a bad ZIP path leaves the
            // destination directory as it was; the failed result echoes the raw, unnormalized
            // argument.
            if (string.IsNullOrWhiteSpace(normalizedZip) || !File.Exists(normalizedZip))
            {
                string err = "Selected ZIP file not found: " + zipFilePath;
                _logger.LogError($"[ZIP Import] ❌ {err}");
                return new WebsiteImportResult
                {
                    Success = false,
                    ErrorMessage = err,
                    ImportType = "ZIP",
                    SelectedSourcePath = zipFilePath,
                    ImportValidationStatus = "Import Failed"
                };
            }

            try
            {
                // The token is checked before the work starts, once per entry, and by Task.Run
                // itself. The resulting OperationCanceledException reaches the general catch
                // below, so a cancelled import returns a failed result instead of a cancelled
                // task.
                return await Task.Run(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The destination is wiped recursively before extraction so that files from an
                    // earlier import cannot mix into this scan. Whatever was in that directory is
                    // lost even if the extraction later fails.
                    string normalizedDestDir = NormalizePath(destinationWorkspaceDir);
                    if (Directory.Exists(normalizedDestDir))
                    {
                        Directory.Delete(normalizedDestDir, recursive: true);
                    }
                    Directory.CreateDirectory(normalizedDestDir);

                    _logger.LogInfo($"[ZIP Import] Extracting archive: '{Path.GetFileName(normalizedZip)}' ({new FileInfo(normalizedZip).Length} bytes)");
                    _logger.LogInfo($"[ZIP Import] Extraction destination workspace: '{normalizedDestDir}'");

                    // Counts file entries only. Directory entries are created but not counted, so
                    // an archive that holds only folders ends in the empty-archive result below.
                    int extractedCount = 0;
                    using (var archive = ZipFile.OpenRead(normalizedZip))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            if (string.IsNullOrEmpty(entry.FullName)) continue;

                            // Prevent Zip Slip / Path Traversal vulnerability
                            string destinationPath = Path.GetFullPath(Path.Combine(normalizedDestDir, entry.FullName));
                            // Appending the separator makes the prefix test match whole directory
                            // names. With destination C:\ws, an entry that resolves to
                            // C:\ws2\a.txt fails against the prefix C:\ws\, even though the raw
                            // strings share C:\ws.
                            string normalizedDest = normalizedDestDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? normalizedDestDir : normalizedDestDir + Path.DirectorySeparatorChar;

                            // An entry such as ../x.txt resolves to the parent of the destination,
                            // matches neither the prefix nor the destination itself, and aborts
                            // the whole extraction. Files written by earlier entries stay on disk.
                            if (!destinationPath.StartsWith(normalizedDest, StringComparison.OrdinalIgnoreCase) &&
                                !destinationPath.Equals(normalizedDestDir, StringComparison.OrdinalIgnoreCase))
                            {
                                string securityMsg = $"Security Violation: Malicious ZIP path traversal attempt detected in entry '{entry.FullName}'. Extraction aborted.";
                                _logger.LogError($"[ZIP Import] ❌ {securityMsg}");
                                throw new SecurityException(securityMsg);
                            }

                            // Entries whose names end in a forward slash or a backslash are
                            // treated as directories and only created; every other entry is
                            // extracted as a file.
                            if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                            {
                                Directory.CreateDirectory(destinationPath);
                            }
                            else
                            {
                                // Parents are created here because an archive does not have to
                                // contain a separate directory entry for each folder its files
                                // live in.
                                string? destDir = Path.GetDirectoryName(destinationPath);
                                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                                {
                                    Directory.CreateDirectory(destDir);
                                }
                                // With overwrite on, an archive that lists the same path twice
                                // keeps the last copy instead of throwing.
                                entry.ExtractToFile(destinationPath, overwrite: true);
                                extractedCount++;
                            }
                        }
                    }

                    // On this path the emptied destination and any folders created from directory
                    // entries are left in place.
                    if (extractedCount == 0)
                    {
                        string emptyMsg = $"ZIP extraction completed, but the archive '{Path.GetFileName(normalizedZip)}' contains no usable files.";
                        _logger.LogWarning($"[ZIP Import] ⚠ {emptyMsg}");
                        return new WebsiteImportResult
                        {
                            Success = false,
                            ErrorMessage = emptyMsg,
                            ImportType = "ZIP",
                            SelectedSourcePath = normalizedZip,
                            ExtractedOrSourceDirectory = normalizedDestDir,
                            ImportValidationStatus = "Import Failed"
                        };
                    }

                    _logger.LogSuccess($"[ZIP Import] Extraction successful ({extractedCount} files). Beginning directory analysis...");
                    // The ZIP's base file name becomes the fallback for the project name, and the
                    // ZIP path itself is recorded as the selected source path.
                    string zipName = Path.GetFileNameWithoutExtension(normalizedZip);
                    return AnalyzeDirectory(normalizedDestDir, zipName, normalizedZip, "ZIP");

                }, cancellationToken);
            }
            catch (SecurityException secEx)
            {
                // The path violation was already logged inside the loop and is logged again here.
                // The result reports the destination argument as it was passed, not its normalized
                // form.
                _logger.LogError($"[ZIP Import] ❌ {secEx.Message}");
                return new WebsiteImportResult
                {
                    Success = false,
                    ErrorMessage = secEx.Message,
                    ImportType = "ZIP",
                    SelectedSourcePath = normalizedZip,
                    ExtractedOrSourceDirectory = destinationWorkspaceDir,
                    ImportValidationStatus = "Import Failed"
                };
            }
            catch (Exception ex)
            {
                // Any other failure, such as an unreadable archive, an I/O error or cancellation,
                // becomes a failed result that carries the exception text. Partially extracted
                // files are not removed.
                _logger.LogError($"[ZIP Import] ❌ Failed to extract website ZIP: {ex.Message}");
                return new WebsiteImportResult
                {
                    Success = false,
                    ErrorMessage = "Failed to extract ZIP archive: " + ex.Message,
                    ImportType = "ZIP",
                    SelectedSourcePath = normalizedZip,
                    ExtractedOrSourceDirectory = destinationWorkspaceDir,
                    ImportValidationStatus = "Import Failed"
                };
            }
        }

        /// <summary>
        /// Analyzes the folder in place without copying it. The full scan runs synchronously on the
        /// calling thread, and the finished result is wrapped in an already-completed task. The
        /// folder's own name is the fallback project name, and the normalized folder path serves as
        /// both the analyzed directory and the reported source path.
        /// </summary>
        public Task<WebsiteImportResult> ImportFolderAsync(string folderPath, CancellationToken cancellationToken = default)
        {
            string normalizedPath = NormalizePath(folderPath);
            _logger.LogInfo($"[Folder Import] User selected folder: '{normalizedPath}' (Raw: '{folderPath}')");

            if (string.IsNullOrWhiteSpace(normalizedPath) || !Directory.Exists(normalizedPath))
            {
                string err = "Folder not found: " + folderPath;
                _logger.LogError($"[Folder Import] ❌ {err}");
                return Task.FromResult(new WebsiteImportResult
                {
                    Success = false,
                    ErrorMessage = err,
                    ImportType = "Folder",
                    SelectedSourcePath = folderPath,
                    ImportValidationStatus = "Import Failed"
                });
            }

            string folderName = new DirectoryInfo(normalizedPath).Name;
            return Task.FromResult(AnalyzeDirectory(normalizedPath, folderName, normalizedPath, "Folder"));
        }

        /// <summary>
        /// Analyzes a directory to detect frameworks, identify entry points, and score candidate roots.
        /// </summary>
        public WebsiteImportResult AnalyzeDirectory(string directoryPath, string? sourceName = null, string? sourcePath = null, string importType = "Folder")
        {
            string normalizedDir = NormalizePath(directoryPath);
            // When no separate source path is given, the analyzed directory also serves as the
            // source path reported in the result.
            string normalizedSource = !string.IsNullOrWhiteSpace(sourcePath) ? NormalizePath(sourcePath) : normalizedDir;

            _logger.LogInfo($"[Website Scan] Analyzing directory: '{normalizedDir}' (Source: '{normalizedSource}', Method: {importType})");

            if (!Directory.Exists(normalizedDir))
            {
                string err = "Directory does not exist: " + normalizedDir;
                _logger.LogError($"[Website Scan] ❌ {err}");
                return new WebsiteImportResult
                {
                    Success = false,
                    ErrorMessage = err,
                    ImportType = importType,
                    SelectedSourcePath = normalizedSource,
                    ExtractedOrSourceDirectory = normalizedDir,
                    ImportValidationStatus = "Import Failed"
                };
            }

            // Framework detection runs first because FindCandidateRoots uses its prebuilt-folder
            // findings when it decides which candidates count as production roots.
            var frameworkInfo = DetectFramework(normalizedDir);
            var candidates = FindCandidateRoots(normalizedDir, frameworkInfo);

            _logger.LogInfo($"[Website Scan] Discovered {candidates.Count} candidate root(s) in '{normalizedDir}'");
            foreach (var c in candidates)
            {
                _logger.LogInfo($"[Website Scan]   • Candidate: '{c.RelativePath}' (Entry: '{c.EntryPointRelativePath}', Files: {c.TotalFiles}, Size: {c.FormattedSize}, Production: {c.IsProductionRoot}, MissingAssets: {c.MissingAssetCount})");
            }

            // Name priority is the package.json name, then the caller's source name, then the
            // directory's own name, each passed through CleanProjectName. For example, a ZIP named
            // my site.zip with no package.json gives my_site.
            string suggestedProjectName = !string.IsNullOrWhiteSpace(frameworkInfo.PackageName)
                ? CleanProjectName(frameworkInfo.PackageName)
                : (!string.IsNullOrWhiteSpace(sourceName)
                    ? CleanProjectName(sourceName)
                    : CleanProjectName(new DirectoryInfo(normalizedDir).Name));

            // Only the top level of the analyzed directory is checked here. If an entry file is
            // found, the ambiguity check below is skipped and normal selection runs.
            string? rootEntry = DetectEntryPointInDirectory(normalizedDir);

            // AMBIGUOUS MULTI-PROJECT PARENT DIRECTORY CHECK
            var firstSegments = candidates
                .Select(c => {
                    string rp = c.RelativePath.Replace('\\', '/').TrimStart('/');
                    int slashIdx = rp.IndexOf('/');
                    return slashIdx > 0 ? rp.Substring(0, slashIdx) : rp;
                })
                .Where(d => !string.IsNullOrEmpty(d) && d != ".")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no root entry file and two or more groups, no candidate is chosen. All
            // recommendations are cleared, and the result is Success true but not build-ready,
            // with an empty root, so selection is left to SelectCandidateRoot.
            if (rootEntry == null && firstSegments.Count > 1)
            {
                foreach (var c in candidates) c.IsRecommended = false;
                var ambiguousResult = new WebsiteImportResult
                {
                    Success = true,
                    ImportType = importType,
                    SelectedSourcePath = normalizedSource,
                    ExtractedOrSourceDirectory = normalizedDir,
                    FrameworkInfo = frameworkInfo,
                    CandidateRoots = candidates,
                    SuggestedProjectName = suggestedProjectName,
                    SelectedCandidate = null,
                    SelectedRootDirectory = string.Empty,
                    EntryPointFullPath = string.Empty,
                    EntryPointRelativePath = string.Empty,
                    TotalFiles = 0,
                    TotalSizeBytes = 0,
                    IsBuildReady = false,
                    ImportValidationStatus = "Target Root Selection Required",
                    StatusMessage = $"Multiple website projects detected in '{sourceName}'. Please select your intended website root from the dropdown."
                };
                _logger.LogWarning($"[Website Scan] Ambiguous parent directory detected with {candidates.Count} candidate roots across {firstSegments.Count} subprojects. Explicit selection required.");
                return ambiguousResult;
            }

            // Reached only when the scan found no folder with an entry file. A package.json
            // project is still accepted as a source candidate so that it can be reported as
            // needing a build; anything else fails the import.
            if (candidates.Count == 0)
            {
                if (frameworkInfo.HasPackageJson)
                {
                    // ProjectRootDirectory is the folder that holds the package.json found by
                    // DetectFramework: either the analyzed directory or its only non-ignored
                    // subfolder.
                    string projectDir = frameworkInfo.ProjectRootDirectory ?? normalizedDir;
                    var (srcFiles, srcSize) = CalculateDirectoryStats(projectDir, recursive: true);
                    // Falls back to the name index.html even when no such file exists, so
                    // EntryPointFullPath can name a missing file. This candidate is not a
                    // production root, so UpdateResultStatus marks it as needing a build.
                    string srcEntry = DetectEntryPointInDirectory(projectDir) ?? "index.html";
                    // Gives . when package.json sits in the analyzed directory, and the
                    // subfolder's name otherwise.
                    string relPath = Path.GetRelativePath(normalizedDir, projectDir).Replace('\\', '/');
                    if (string.IsNullOrEmpty(relPath) || relPath == ".") relPath = ".";

                    var srcCandidate = new WebsiteCandidateRoot
                    {
                        RelativePath = relPath,
                        FullPath = projectDir,
                        EntryPointRelativePath = srcEntry,
                        EntryPointFullPath = Path.Combine(projectDir, srcEntry),
                        TotalFiles = srcFiles,
                        TotalSizeBytes = srcSize,
                        DisplayName = $"★ Source Project ({new DirectoryInfo(projectDir).Name}) [Build Required] - {srcFiles} files",
                        IsRecommended = true,
                        IsProductionRoot = false
                    };
                    candidates.Add(srcCandidate);
                    _logger.LogInfo($"[Website Scan] Framework source project detected without prebuilt dist. Added source root: '{projectDir}' ({srcFiles} files)");
                }
                else
                {
                    string noEntryMsg;
                    if (importType.Equals("ZIP", StringComparison.OrdinalIgnoreCase))
                    {
                        noEntryMsg = $"No valid website entry point found in ZIP archive '{Path.GetFileName(normalizedSource)}'. The extracted files in '{normalizedDir}' do not contain an 'index.html' or 'index.htm' file in the root or nested production folders (dist, build, out, public, website, www).";
                    }
                    else
                    {
                        noEntryMsg = $"No valid website entry point found in folder '{normalizedSource}'. Neither the root directory nor nested production directories (dist, build, out, public, website, www) contain an 'index.html' or 'index.htm' file.";
                    }
                    _logger.LogWarning($"[Website Scan] ⚠ {noEntryMsg}");
                    // The failure result carries a fresh Unknown detection object in place of the
                    // one from DetectFramework, so the static-HTML classification is not reported
                    // here.
                    return new WebsiteImportResult
                    {
                        Success = false,
                        ErrorMessage = noEntryMsg,
                        ImportType = importType,
                        SelectedSourcePath = normalizedSource,
                        ExtractedOrSourceDirectory = normalizedDir,
                        SelectedRootDirectory = string.Empty,
                        EntryPointFullPath = string.Empty,
                        EntryPointRelativePath = string.Empty,
                        TotalFiles = 0,
                        TotalSizeBytes = 0,
                        FrameworkInfo = new FrameworkDetectionResult
                        {
                            Framework = WebFrameworkType.Unknown,
                            FrameworkName = "None Detected",
                            BuildRecommendation = "No valid website assets found. Please select a directory or ZIP archive containing an index.html entry point."
                        },
                        CandidateRoots = candidates,
                        IsBuildReady = false,
                        ImportValidationStatus = "Import Failed",
                        SuggestedProjectName = string.Empty,
                        StatusMessage = noEntryMsg
                    };
                }
            }

            // Priority 1: Valid complete production root
            var selectedCandidate = candidates.FirstOrDefault(c => c.IsRecommended && c.IsProductionRoot)
                                  ?? candidates.FirstOrDefault(c => c.IsProductionRoot)
                                  ?? candidates[0];

            // The selection above takes the recommended production root, then the first production
            // root, then the first candidate. The list cannot be empty at that point, because the
            // empty case either returned or added the source candidate. The root-specific fields
            // and the status are filled in by UpdateResultStatus.
            var result = new WebsiteImportResult
            {
                Success = true,
                ImportType = importType,
                SelectedSourcePath = normalizedSource,
                ExtractedOrSourceDirectory = normalizedDir,
                FrameworkInfo = frameworkInfo,
                CandidateRoots = candidates,
                SuggestedProjectName = suggestedProjectName
            };

            UpdateResultStatus(result, selectedCandidate, frameworkInfo);

            _logger.LogSuccess($"[Website Scan] Final selected root: '{result.SelectedRootDirectory}' | Entry Point: '{result.EntryPointFullPath}' | Files: {result.TotalFiles} ({result.FormattedSize}) | Build Ready: {result.IsBuildReady}");
            return result;
        }

        /// <summary>
        /// Allows the user to select a specific candidate root from the active result without re-triggering full analysis.
        /// </summary>
        public WebsiteImportResult SelectCandidateRoot(WebsiteImportResult currentResult, WebsiteCandidateRoot candidate)
        {
            // Returns the same instance after changing it in place, so any caller that holds the
            // earlier reference sees the new selection. A null candidate, or one whose folder no
            // longer exists, leaves the result unchanged and logs nothing.
            if (candidate == null || !Directory.Exists(candidate.FullPath))
            {
                return currentResult;
            }

            // Membership is matched by full path, ignoring case. When the result has no candidate
            // list at all, any existing directory is accepted. IsRecommended flags are not changed
            // by a selection.
            if (currentResult.CandidateRoots != null && !currentResult.CandidateRoots.Any(c => string.Equals(c.FullPath, candidate.FullPath, StringComparison.OrdinalIgnoreCase)))
            {
                _logger.LogWarning($"[Website Scan] Candidate '{candidate.FullPath}' is not part of active project '{currentResult.SelectedSourcePath}'. Selection ignored.");
                return currentResult;
            }

            UpdateResultStatus(currentResult, candidate, currentResult.FrameworkInfo);
            _logger.LogInfo($"[Website Scan] Switched target root to: '{currentResult.SelectedRootDirectory}' | Status: {currentResult.ImportValidationStatus}");
            return currentResult;
        }

        /// <summary>
        /// Copies the candidate's location, entry point, file count, size and asset report into the
        /// result, then sets exactly one of three states: needs a production build, production root
        /// with missing critical assets, or ready. Both callers pass the same object that
        /// result.FrameworkInfo holds. The MissingRequirements and BuildRecommendation edits here
        /// therefore change the shared detection result that later selections see.
        /// </summary>
        private void UpdateResultStatus(WebsiteImportResult result, WebsiteCandidateRoot selectedCandidate, FrameworkDetectionResult frameworkInfo)
        {
            result.SelectedCandidate = selectedCandidate;
            result.SelectedRootDirectory = selectedCandidate.FullPath;
            result.EntryPointRelativePath = selectedCandidate.EntryPointRelativePath;
            result.EntryPointFullPath = selectedCandidate.EntryPointFullPath;
            result.TotalFiles = selectedCandidate.TotalFiles;
            result.TotalSizeBytes = selectedCandidate.TotalSizeBytes;
            result.AssetValidation = selectedCandidate.AssetValidation;

            // CheckIfProduction returns false whenever the candidate's asset validation is not
            // build-ready. A dist folder that fails validation is therefore routed to this branch
            // as well.
            if (!selectedCandidate.IsProductionRoot)
            {
                result.IsBuildReady = false;
                result.ImportValidationStatus = "Production Build Required";

                result.StatusMessage = "Source project imported successfully. Production build required before APK export. Run 'npm run build' or your build script to generate production assets.";
                result.FrameworkInfo.BuildRecommendation = $"Framework source project detected ({frameworkInfo.FrameworkName}). A production build must be generated before APK export.";
                result.FrameworkInfo.MissingRequirements.Clear();
                // The list is cleared and rebuilt rather than appended to, so switching between
                // source candidates does not repeat entries. When package.json has no build
                // script, the text build is used instead.
                result.FrameworkInfo.MissingRequirements.Add($"Production build required (Run 'npm run build' or '{frameworkInfo.BuildScript ?? "build"}')");

                if (!frameworkInfo.HasNodeModules)
                {
                    result.FrameworkInfo.MissingRequirements.Add("node_modules missing (Run 'npm install' before building)");
                }
            }
            else if (selectedCandidate.HasMissingAssets)
            {
                result.IsBuildReady = false;
                result.ImportValidationStatus = "Missing Critical Assets";
                result.StatusMessage = "Selected website root is missing critical assets: " + (selectedCandidate.AssetValidation?.SummaryText ?? $"{selectedCandidate.MissingAssetCount} missing asset(s)");
            }
            else
            {
                result.IsBuildReady = true;
                result.ImportValidationStatus = "Production Build Ready";
                result.FrameworkInfo.MissingRequirements.Clear();

                                // Framework None is set only when no package.json was found. Any
                                // package.json project, including Unknown, gets the framework
                                // wording.
                                if (frameworkInfo.Framework != WebFrameworkType.None)
                {
                    result.StatusMessage = $"✓ Production build detected in '{selectedCandidate.RelativePath}' ({selectedCandidate.TotalFiles} files). Ready for APK export.";
                    result.FrameworkInfo.BuildRecommendation = $"Production build detected in '{selectedCandidate.RelativePath}'. Ready for direct APK export without requiring node_modules.";
                }
                else
                {
                    result.StatusMessage = $"✓ Production build detected ({selectedCandidate.TotalFiles} files, {selectedCandidate.FormattedSize}). Entry point: {selectedCandidate.EntryPointRelativePath}. Ready for APK export.";
                    result.FrameworkInfo.BuildRecommendation = "Static HTML assets ready for APK packaging.";
                }
            }
        }

        /// <summary>
        /// Classifies the project from the dependency names in package.json and checks for an
        /// output folder that is already built. A missing directory returns a default result, and
        /// no package.json within reach means a static site (Framework None). Otherwise the
        /// manifest is parsed, the first matching rule in a fixed order names the framework, and
        /// the production folders under the package directory are probed for a complete build.
        /// </summary>
        public FrameworkDetectionResult DetectFramework(string projectDirectory)
        {
            var result = new FrameworkDetectionResult();
            string normalizedProjectDir = NormalizePath(projectDirectory);

            if (!Directory.Exists(normalizedProjectDir))
            {
                return result;
            }

            // Looks in the directory itself and, only if it has exactly one non-ignored subfolder,
            // in that subfolder as well. A single wrapper folder, such as the top folder of an
            // extracted archive, is looked through this way.
            string? packageJsonPath = FindPackageJson(normalizedProjectDir, 1);

            if (packageJsonPath == null || !File.Exists(packageJsonPath))
            {
                result.Framework = WebFrameworkType.None;
                result.FrameworkName = "Static HTML5";
                result.HasPackageJson = false;
                result.BuildRecommendation = "Standard static website. No compilation required.";
                return result;
            }

            result.HasPackageJson = true;
            result.PackageJsonPath = packageJsonPath;
            string? pkgDir = Path.GetDirectoryName(packageJsonPath);
            result.ProjectRootDirectory = pkgDir;

            if (pkgDir != null)
            {
                // Only the presence of the folder is checked, not its contents.
                result.HasNodeModules = Directory.Exists(Path.Combine(pkgDir, "node_modules"));
            }

            try
            {
                string jsonContent = File.ReadAllText(packageJsonPath);
                using JsonDocument doc = JsonDocument.Parse(jsonContent);
                JsonElement root = doc.RootElement;

                if (root.TryGetProperty("name", out JsonElement nameElement))
                {
                    result.PackageName = nameElement.GetString();
                }

                var dependencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var devDependencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                if (root.TryGetProperty("dependencies", out JsonElement depsElement) && depsElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in depsElement.EnumerateObject())
                    {
                        dependencies.Add(prop.Name);
                        // Each version is read with GetString, which throws for non-string values.
                        // A manifest like that falls into the catch below, keeping whatever fields
                        // were already set.
                        result.Dependencies.Add($"{prop.Name}@{prop.Value.GetString()}");
                    }
                }

                if (root.TryGetProperty("devDependencies", out JsonElement devDepsElement) && devDepsElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in devDepsElement.EnumerateObject())
                    {
                        devDependencies.Add(prop.Name);
                        result.DevDependencies.Add($"{prop.Name}@{prop.Value.GetString()}");
                    }
                }

                if (root.TryGetProperty("scripts", out JsonElement scriptsElement) && scriptsElement.ValueKind == JsonValueKind.Object)
                {
                    if (scriptsElement.TryGetProperty("build", out JsonElement buildScript))
                    {
                        result.BuildScript = buildScript.GetString();
                    }
                }

                // Runtime and dev dependencies are pooled, so a framework listed only under
                // devDependencies still counts.
                var allDeps = new HashSet<string>(dependencies.Concat(devDependencies), StringComparer.OrdinalIgnoreCase);

                // Rules are tested in order and the first match wins: vite with react, vue or
                // svelte, then Angular, React, Vue, Next and Nuxt. A manifest listing both next
                // and react is classified as React, and one with vite and react as Vite + React.
                if (allDeps.Contains("vite"))
                {
                    if (allDeps.Contains("react") || allDeps.Contains("react-dom"))
                    {
                        result.Framework = WebFrameworkType.ViteReact;
                        result.FrameworkName = "Vite + React";
                    }
                    else if (allDeps.Contains("vue"))
                    {
                        result.Framework = WebFrameworkType.ViteVue;
                        result.FrameworkName = "Vite + Vue";
                    }
                    else if (allDeps.Contains("svelte"))
                    {
                        result.Framework = WebFrameworkType.ViteSvelte;
                        result.FrameworkName = "Vite + Svelte";
                    }
                    else
                    {
                        result.Framework = WebFrameworkType.ViteGeneric;
                        result.FrameworkName = "Vite Project";
                    }
                }
                else if (allDeps.Contains("@angular/core"))
                {
                    result.Framework = WebFrameworkType.Angular;
                    result.FrameworkName = "Angular";
                }
                else if (allDeps.Contains("react") || allDeps.Contains("react-scripts"))
                {
                    result.Framework = WebFrameworkType.React;
                    result.FrameworkName = "React";
                }
                else if (allDeps.Contains("vue"))
                {
                    result.Framework = WebFrameworkType.Vue;
                    result.FrameworkName = "Vue.js";
                }
                else if (allDeps.Contains("next"))
                {
                    result.Framework = WebFrameworkType.NextExport;
                    result.FrameworkName = "Next.js (Export)";
                }
                else if (allDeps.Contains("nuxt"))
                {
                    result.Framework = WebFrameworkType.Nuxt;
                    result.FrameworkName = "Nuxt";
                }
                else
                {
                    result.Framework = WebFrameworkType.Unknown;
                    result.FrameworkName = "Node/Web Project";
                }

                // Folders are tried in CommonProductionFolders order. The first one with an entry
                // file whose assets pass validation is recorded, and PrebuiltDistPath holds just
                // the folder name, relative to the package.json folder.
                if (pkgDir != null)
                {
                    foreach (string folder in CommonProductionFolders)
                    {
                        string candidatePath = Path.Combine(pkgDir, folder);
                        string? entry = DetectEntryPointInDirectory(candidatePath);
                        if (Directory.Exists(candidatePath) && entry != null)
                        {
                            var validation = ValidateLocalAssets(candidatePath, entry);
                            if (validation.IsBuildReady)
                            {
                                result.HasPrebuiltDist = true;
                                result.PrebuiltDistPath = folder;
                                break;
                            }
                        }
                    }
                }

                if (result.HasPrebuiltDist)
                {
                    result.BuildRecommendation = $"Prebuilt production directory '{result.PrebuiltDistPath}' detected. Production files can be imported directly.";
                }
                else
                {
                    // Without a usable prebuilt folder, node_modules (when absent) and a
                    // production build are listed as missing. UpdateResultStatus later clears or
                    // rewrites this list for a source or fully ready candidate.
                    if (!result.HasNodeModules)
                    {
                        result.MissingRequirements.Add("node_modules (Run 'npm install')");
                    }
                    result.MissingRequirements.Add($"Prebuilt production build (Run 'npm run build' or '{result.BuildScript ?? "build"}')");
                    result.BuildRecommendation = $"Framework detected ({result.FrameworkName}), but no prebuilt production build (dist/build) exists. Execute your build script to generate output files.";
                }
            }
            catch (Exception ex)
            {
                // A read or parse error turns the classification into Unknown but keeps
                // HasPackageJson true, so AnalyzeDirectory still offers the folder as a source
                // project when no candidate is found.
                _logger.LogWarning($"Failed to parse package.json: {ex.Message}");
                result.Framework = WebFrameworkType.Unknown;
                result.FrameworkName = "Web Project (package.json)";
            }

            return result;
        }

        /// <summary>
        /// Returns the first of six entry names found at the directory's top level, checked in the
        /// order index.html, index.htm, default.html, default.htm, main.html, home.html, ignoring
        /// case. The name comes back with its on-disk casing, for example INDEX.HTML, so combined
        /// paths match the real file. A missing directory or a listing error gives null.
        /// </summary>
        public static string? DetectEntryPointInDirectory(string dirPath)
        {
            if (!Directory.Exists(dirPath)) return null;
            try
            {
                var allFiles = Directory.GetFiles(dirPath);
                string[] candidates = { "index.html", "index.htm", "default.html", "default.htm", "main.html", "home.html" };
                foreach (var name in candidates)
                {
                    var match = allFiles.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        return Path.GetFileName(match);
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Parses only the entry HTML file, using regular expressions, and counts local references
        /// as found or missing in two tiers. Critical references are scripts, stylesheets, style or
        /// script preloads and CSS imports; optional ones are other links, media and CSS url()
        /// targets. Linked stylesheets that exist and inline style blocks are followed through
        /// InspectCssContent. Other HTML pages are not opened.
        /// </summary>
        public static WebsiteAssetValidationResult ValidateLocalAssets(string dirPath, string entryPoint)
        {
            var result = new WebsiteAssetValidationResult();
            if (string.IsNullOrWhiteSpace(dirPath) || !Directory.Exists(dirPath))
            {
                // A missing directory or entry file reports a single critical miss and skips
                // parsing altogether.
                result.CriticalMissing = 1;
                result.MissingCriticalAssets.Add("Directory does not exist");
                return result;
            }

            string entryPath = Path.Combine(dirPath, entryPoint);
            if (!File.Exists(entryPath))
            {
                result.CriticalMissing = 1;
                result.MissingCriticalAssets.Add($"{entryPoint} not found");
                return result;
            }

            // visited holds the files already parsed (the entry page and CSS files), so
            // stylesheets that import each other are read once. checkedAssets holds tier-prefixed
            // paths, so each reference is counted once per tier.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { entryPath };
            var checkedAssets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                string html = File.ReadAllText(entryPath);

                // Only quoted src values are captured; inline scripts without src and unquoted
                // attributes are not counted.
                var scriptSrcRegex = new Regex(@"<script\b[^>]*\bsrc=[""']([^""']+)[""'][^>]*>", RegexOptions.IgnoreCase);
                foreach (Match match in scriptSrcRegex.Matches(html))
                {
                    if (IsValidLocalUrl(match.Groups[1].Value, out string cleanUrl))
                    {
                                                // .tsx, .jsx and .ts references are flagged as
                                                // uncompiled sources with no disk check and no
                                                // deduplication. A page that loads src/main.tsx
                                                // reports a critical miss even when the file exists,
                                                // once per tag.
                                                if (cleanUrl.EndsWith(".tsx", StringComparison.OrdinalIgnoreCase) ||
                            cleanUrl.EndsWith(".jsx", StringComparison.OrdinalIgnoreCase) ||
                            cleanUrl.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
                        {
                            result.CriticalMissing++;
                            result.MissingCriticalAssets.Add($"{cleanUrl} (uncompiled source file)");
                        }
                        else
                        {
                            string absPath = ResolveAssetPath(dirPath, entryPath, cleanUrl);
                            // Script paths share the critical key space with stylesheets and CSS
                            // imports, so the same file referenced twice is counted once.
                            string assetKey = $"critical:{absPath}";
                            if (checkedAssets.Add(assetKey))
                            {
                                if (File.Exists(absPath))
                                {
                                    result.CriticalFound++;
                                                                    }
                                else
                                {
                                    result.CriticalMissing++;
                                    result.MissingCriticalAssets.Add(cleanUrl);

                                }
                            }
                        }
                    }
                }

                // Attributes are pulled out of the tag body separately, so href, rel and as may
                // appear in any order.
                var linkRegex = new Regex(@"<link\b([^>]+)>", RegexOptions.IgnoreCase);
                var hrefRegex = new Regex(@"\bhref=[""']([^""']+)[""']", RegexOptions.IgnoreCase);
                var relRegex = new Regex(@"\brel=[""']([^""']+)[""']", RegexOptions.IgnoreCase);
                var asRegex = new Regex(@"\bas=[""']([^""']+)[""']", RegexOptions.IgnoreCase);

                foreach (Match linkMatch in linkRegex.Matches(html))
                {
                    string attrs = linkMatch.Groups[1].Value;
                    var hrefMatch = hrefRegex.Match(attrs);
                    if (!hrefMatch.Success) continue;

                    if (IsValidLocalUrl(hrefMatch.Groups[1].Value, out string cleanUrl))
                    {
                        var relMatch = relRegex.Match(attrs);
                        string rel = relMatch.Success ? relMatch.Groups[1].Value : string.Empty;

                        var asMatch = asRegex.Match(attrs);
                        string asVal = asMatch.Success ? asMatch.Groups[1].Value : string.Empty;

                        // A link is critical if its rel contains stylesheet, or if it is a preload
                        // whose as is style or script. Links such as rel=icon, or rel=preload with
                        // as=font, stay optional.
                        bool isCritical = rel.Contains("stylesheet", StringComparison.OrdinalIgnoreCase) ||
                                         (rel.Contains("preload", StringComparison.OrdinalIgnoreCase) &&
                                         (asVal.Equals("style", StringComparison.OrdinalIgnoreCase) || asVal.Equals("script", StringComparison.OrdinalIgnoreCase)));

                        string absPath = ResolveAssetPath(dirPath, entryPath, cleanUrl);
                        // Because of the tier prefix, one file linked both as a stylesheet and as
                        // an icon is counted once in each tier.
                        string assetKey = $"{(isCritical ? "critical" : "optional")}:{absPath}";

                        if (checkedAssets.Add(assetKey))
                        {
                            if (File.Exists(absPath))
                            {
                                if (isCritical)
                                {
                                    result.CriticalFound++;
                                    // Each existing critical link is read once and scanned as CSS;
                                    // read failures are ignored, and the found count stands.
                                    if (visited.Add(absPath))
                                    {
                                        try { InspectCssContent(File.ReadAllText(absPath), absPath, dirPath, result, visited, checkedAssets); } catch { }
                                    }
                                }
                                else
                                {
                                    result.OptionalFound++;
                                }
                            }
                            else
                            {
                                if (isCritical)
                                {
                                    result.CriticalMissing++;
                                    result.MissingCriticalAssets.Add(cleanUrl);
                                }
                                else
                                {
                                    result.OptionalMissing++;
                                    result.MissingOptionalAssets.Add(cleanUrl);
                                }
                            }
                        }
                    }
                }

                // Media sources are always optional; srcset and poster attributes are not
                // examined.
                var mediaRegex = new Regex(@"<(?:img|video|audio|source)\b[^>]*\bsrc=[""']([^""']+)[""'][^>]*>", RegexOptions.IgnoreCase);
                foreach (Match mMatch in mediaRegex.Matches(html))
                {
                    if (IsValidLocalUrl(mMatch.Groups[1].Value, out string cleanUrl))
                    {
                        string absPath = ResolveAssetPath(dirPath, entryPath, cleanUrl);
                        string assetKey = $"optional:{absPath}";
                        if (checkedAssets.Add(assetKey))
                        {
                            if (File.Exists(absPath))
                            {
                                result.OptionalFound++;
                            }
                            else
                            {
                                result.OptionalMissing++;
                                result.MissingOptionalAssets.Add(cleanUrl);
                            }
                        }
                    }
                }

                // Inline style blocks use the entry file as their referencing path, so relative
                // url() values in them resolve from the entry file's folder.
                var styleBlockRegex = new Regex(@"<style\b[^>]*>([\s\S]*?)<\/style>", RegexOptions.IgnoreCase);
                foreach (Match sMatch in styleBlockRegex.Matches(html))
                {
                    InspectCssContent(sMatch.Groups[1].Value, entryPath, dirPath, result, visited, checkedAssets);
                }
            }
            catch { }

            // Any failure while reading or matching the HTML is swallowed, and the counts gathered
            // up to that point are returned.
            return result;
        }

              /// <summary>
              /// Accepts only references that can name a file in the site. Absolute http and https,
              /// protocol-relative, data, blob, javascript, mailto, tel and in-page # links are
              /// rejected. The query is cut first, then the fragment, then percent escapes are
              /// decoded, so css/site%20main.css?v=3#top becomes css/site main.css. A value that is
              /// empty after trimming is rejected.
              /// </summary>
              private static bool IsValidLocalUrl(string rawUrl, out string cleanedUrl)
        {
            cleanedUrl = string.Empty;
            if (string.IsNullOrWhiteSpace(rawUrl)) return false;

            string url = rawUrl.Trim();
            if (url.StartsWith("http:", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("//", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("#") ||
                url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            int qIdx = url.IndexOf('?');
            if (qIdx >= 0) url = url.Substring(0, qIdx);

            int hIdx = url.IndexOf('#');
            if (hIdx >= 0) url = url.Substring(0, hIdx);

            url = url.Trim();
            if (string.IsNullOrEmpty(url)) return false;

            try
            {
                url = Uri.UnescapeDataString(url);
            }
            catch { }

            cleanedUrl = url;
            return true;
        }

        /// <summary>
        /// URLs that start with / or \ resolve against the website root; all others resolve against
        /// the folder of the file holding the reference. With root C:\site and referencing file
        /// C:\site\css\main.css, ../img/bg.png gives C:\site\img\bg.png, and /img/bg.png gives the
        /// same path.
        /// </summary>
        private static string ResolveAssetPath(string websiteRoot, string referencingFilePath, string cleanUrl)
        {
            string relPath;
            if (cleanUrl.StartsWith('/') || cleanUrl.StartsWith('\\'))
            {
                relPath = cleanUrl.TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar);
                return Path.Combine(websiteRoot, relPath);
            }
            else
            {
                // The website-root fallback applies only when the referencing path has no
                // directory part.
                string? parentDir = Path.GetDirectoryName(referencingFilePath) ?? websiteRoot;
                string combinedRel = cleanUrl.Replace('/', Path.DirectorySeparatorChar);
                return Path.GetFullPath(Path.Combine(parentDir, combinedRel));
            }
        }

        private static void InspectCssContent(string cssContent, string cssFilePath, string websiteRoot, WebsiteAssetValidationResult result, HashSet<string> visitedFiles, HashSet<string> checkedAssetPaths)
        {
            // Matches both @import url(x.css) and @import "x.css"; group 1 holds the url() form
            // and group 2 the quoted form.
            var importRegex = new Regex(@"@import\s+(?:url\(['""]?([^'"")]+)['""]?\)|\s*['""]([^'""]+)['""])", RegexOptions.IgnoreCase);
            foreach (Match match in importRegex.Matches(cssContent))
            {
                string? rawUrl = match.Groups[1].Success ? match.Groups[1].Value : (match.Groups[2].Success ? match.Groups[2].Value : null);
                if (rawUrl != null && IsValidLocalUrl(rawUrl, out string cleanUrl))
                {
                    string absPath = ResolveAssetPath(websiteRoot, cssFilePath, cleanUrl);
                    string assetKey = $"critical:{absPath}";
                    if (checkedAssetPaths.Add(assetKey))
                    {
                        if (File.Exists(absPath))
                        {
                            result.CriticalFound++;
                            if (visitedFiles.Add(absPath))
                            {
                                try { InspectCssContent(File.ReadAllText(absPath), absPath, websiteRoot, result, visitedFiles, checkedAssetPaths); } catch { }
                            }
                        }
                        else
                        {
                            result.CriticalMissing++;
                            result.MissingCriticalAssets.Add(cleanUrl);
                        }
                    }
                }
            }

            // This pass also matches the url(...) inside @import url(...) statements, so such a
            // file is also recorded under its optional key.
            var urlRegex = new Regex(@"url\(\s*['""]?([^'"")]+)['""]?\s*\)", RegexOptions.IgnoreCase);
            foreach (Match match in urlRegex.Matches(cssContent))
            {
                string rawUrl = match.Groups[1].Value;
                if (IsValidLocalUrl(rawUrl, out string cleanUrl))
                {
                    string absPath = ResolveAssetPath(websiteRoot, cssFilePath, cleanUrl);
                    string assetKey = $"optional:{absPath}";
                    if (checkedAssetPaths.Add(assetKey))
                    {
                        if (File.Exists(absPath))
                        {
                            result.OptionalFound++;
                        }
                        else
                        {
                            result.OptionalMissing++;
                            result.MissingOptionalAssets.Add(cleanUrl);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a candidate that has an entry file is a built site rather than source,
        /// testing rules in order. Assets not build-ready gives false, and a production-style
        /// folder name gives true. A folder holding package.json gives true, unless a prebuilt
        /// folder was detected and this candidate is not that folder. A folder whose parent holds
        /// package.json, such as src next to package.json, gives false; anything else gives true.
        /// </summary>
        private static bool CheckIfProduction(string baseDir, string candidateDir, FrameworkDetectionResult frameworkInfo, bool assetsValid)
        {
            if (!assetsValid) return false;

            if (IsProductionDirectoryName(Path.GetFileName(candidateDir)))
            {
                return true;
            }

            if (File.Exists(Path.Combine(candidateDir, "package.json")))
            {
                if (frameworkInfo.HasPrebuiltDist)
                {
                    // The comparison path is the scan base joined with PrebuiltDistPath. With base
                    // C:\w and PrebuiltDistPath dist, the candidate C:\w itself is compared
                    // against C:\w\dist and rejected.
                    if (!candidateDir.Equals(Path.Combine(baseDir, frameworkInfo.PrebuiltDistPath ?? ""), StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                return true;
            }

            string? parentDir = Path.GetDirectoryName(candidateDir);
            if (!string.IsNullOrEmpty(parentDir) && File.Exists(Path.Combine(parentDir, "package.json")))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matches the same nine names as CommonProductionFolders, ignoring case. Only the folder's
        /// own name is tested, so src/dist matches but dist/src does not.
        /// </summary>
        private static bool IsProductionDirectoryName(string name)
        {
            return name.Equals("dist", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("build", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("out", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("public", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("website", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("www", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("web", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("app", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("release", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the candidate list: the scan base itself if it has an entry file, then every
        /// qualifying subfolder found depth-first. Each candidate carries recursive file
        /// statistics, asset validation and a production verdict. Afterwards exactly one candidate
        /// is marked as recommended, and complete production roots are preferred by folder name.
        /// </summary>
        private List<WebsiteCandidateRoot> FindCandidateRoots(string baseDirectory, FrameworkDetectionResult frameworkInfo)
        {
            var candidates = new List<WebsiteCandidateRoot>();
            string normalizedBase = NormalizePath(baseDirectory);

            // 1. Root directory check
            string? rootEntry = DetectEntryPointInDirectory(normalizedBase);
            if (rootEntry != null)
            {
                // Statistics are recursive, so the base candidate's file count and size include
                // the files of every nested candidate, apart from those in ignored folders.
                var (files, size) = CalculateDirectoryStats(normalizedBase, recursive: true);
                var validation = ValidateLocalAssets(normalizedBase, rootEntry);
                bool isProd = CheckIfProduction(normalizedBase, normalizedBase, frameworkInfo, validation.IsBuildReady);
                // Label precedence: missing critical assets first, then production, then source.
                string displayName;
                if (validation.HasCriticalMissing)
                {
                    displayName = $"Root Directory ({rootEntry}) [Missing {validation.CriticalMissing} critical asset(s)] - {files} files";
                }
                else if (isProd)
                {
                    displayName = $"Root Directory ({rootEntry}) - {files} files";
                }
                else
                {
                    displayName = $"Source Directory (.) [Build Required] - {files} files";
                }

                candidates.Add(new WebsiteCandidateRoot
                {
                    RelativePath = ".",
                    FullPath = normalizedBase,
                    EntryPointRelativePath = rootEntry,
                    EntryPointFullPath = Path.Combine(normalizedBase, rootEntry),
                    TotalFiles = files,
                    TotalSizeBytes = size,
                    DisplayName = displayName,
                    IsRecommended = false,
                    IsProductionRoot = isProd,
                    HasMissingAssets = validation.HasCriticalMissing,
                    MissingAssetCount = validation.CriticalMissing,
                    AssetValidation = validation
                });
            }

            // 2. Recursive scan of subdirectories
            ScanSubdirectories(normalizedBase, normalizedBase, 1, candidates, frameworkInfo);

            if (candidates.Count > 0)
            {
                // Only production roots with no critical misses compete for the recommendation.
                var productionRootsWithAllAssets = candidates.Where(c => c.IsProductionRoot && !c.HasMissingAssets).ToList();

                var distCandidate = productionRootsWithAllAssets.FirstOrDefault(c => IsNamedFolder(c.RelativePath, "dist"));
                var buildCandidate = productionRootsWithAllAssets.FirstOrDefault(c => IsNamedFolder(c.RelativePath, "build"));
                var outCandidate = productionRootsWithAllAssets.FirstOrDefault(c => IsNamedFolder(c.RelativePath, "out"));
                var wwwCandidate = productionRootsWithAllAssets.FirstOrDefault(c => IsNamedFolder(c.RelativePath, "www"));
                var publicCandidate = productionRootsWithAllAssets.FirstOrDefault(c => IsNamedFolder(c.RelativePath, "public"));
                var websiteCandidate = productionRootsWithAllAssets.FirstOrDefault(c => IsNamedFolder(c.RelativePath, "website") ||
                                                                                  IsNamedFolder(c.RelativePath, "web") ||
                                                                                  IsNamedFolder(c.RelativePath, "app") ||
                                                                                  IsNamedFolder(c.RelativePath, "release"));
                var rootCandidate = productionRootsWithAllAssets.FirstOrDefault(c => c.RelativePath == ".");
                var firstAny = productionRootsWithAllAssets.FirstOrDefault();

                // Name priority is dist, build, out, www, public, then website, web, app or
                // release, then the base folder, then any remaining root. Ties within a name go to
                // the earliest in scan order. Names are compared on the last path segment, so
                // a/b/dist still counts as dist.
                var bestRecommended = distCandidate ?? buildCandidate ?? outCandidate ?? wwwCandidate ?? publicCandidate ?? websiteCandidate ?? rootCandidate ?? firstAny;

                if (bestRecommended != null)
                {
                    bestRecommended.IsRecommended = true;
                    bestRecommended.DisplayName = $"★ Production Build ({bestRecommended.RelativePath}) [Recommended] - {bestRecommended.TotalFiles} files";
                }
                else
                {
                    // With no complete production root, the first candidate without critical
                    // misses is recommended, or else the first candidate of all. Its label keeps
                    // its Source or Incomplete wording, with a star and a suffix added.
                    var fallback = candidates.FirstOrDefault(c => !c.HasMissingAssets) ?? candidates[0];
                    fallback.IsRecommended = true;
                    fallback.DisplayName = "★ " + fallback.DisplayName + " [Recommended]";
                }
            }

            return candidates;
        }

        /// <summary>
        /// Compares only the last segment of the relative path. For the base candidate that segment
        /// is ., which matches no folder name.
        /// </summary>
        private static bool IsNamedFolder(string relativePath, string folderName)
        {
            var segments = relativePath.Replace('\\', '/').Trim('/').Split('/');
            return segments[segments.Length - 1].Equals(folderName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks depth-first. Each non-ignored subfolder with an entry file is added, and the walk
        /// continues into it either way, so dist and dist/nested can both be candidates. Depth is 1
        /// for the base's direct children, and calls beyond 5 return at once, so folders up to five
        /// levels below the base are examined. Ignored folders are neither examined nor entered,
        /// and the order follows what Directory.GetDirectories returns.
        /// </summary>
        private void ScanSubdirectories(string rootBaseDir, string currentDir, int depth, List<WebsiteCandidateRoot> candidates, FrameworkDetectionResult frameworkInfo)
        {
            if (depth > 5) return;

            // A failure while listing or walking this level ends this level's loop silently;
            // candidates already added stay in the list.
            try
            {
                var subdirs = Directory.GetDirectories(currentDir);
                foreach (var sub in subdirs)
                {
                    string name = Path.GetFileName(sub);
                    if (IgnoredDirectories.Contains(name)) continue;

                    string? entry = DetectEntryPointInDirectory(sub);
                    if (entry != null)
                    {
                        // Relative paths are stored with forward slashes, for example site/dist.
                        string relPath = Path.GetRelativePath(rootBaseDir, sub).Replace('\\', '/');
                        var (files, size) = CalculateDirectoryStats(sub, recursive: true);
                        var validation = ValidateLocalAssets(sub, entry);
                        bool isProd = CheckIfProduction(rootBaseDir, sub, frameworkInfo, validation.IsBuildReady);

                        string status;
                        if (validation.HasCriticalMissing)
                        {
                            status = $"Incomplete ({relPath}) [Missing {validation.CriticalMissing} critical asset(s)] - {files} files";
                        }
                        else if (isProd)
                        {
                            status = $"Production Build ({relPath}) - {files} files";
                        }
                        else
                        {
                            status = $"Source Directory ({relPath}) [Build Required] - {files} files";
                        }

                        candidates.Add(new WebsiteCandidateRoot
                        {
                            RelativePath = relPath,
                            FullPath = sub,
                            EntryPointRelativePath = entry,
                            EntryPointFullPath = Path.Combine(sub, entry),
                            TotalFiles = files,
                            TotalSizeBytes = size,
                            DisplayName = status,
                            IsRecommended = false,
                            IsProductionRoot = isProd,
                            HasMissingAssets = validation.HasCriticalMissing,
                            MissingAssetCount = validation.CriticalMissing,
                            AssetValidation = validation
                        });
                    }

                    ScanSubdirectories(rootBaseDir, sub, depth + 1, candidates, frameworkInfo);
                }
            }
            catch { }
        }

        /// <summary>
        /// Counts files and total bytes under a directory, skipping files whose path relative to
        /// dirPath passes through an ignored folder. The filter runs after enumeration, so ignored
        /// folders are still walked. An exception during enumeration returns (0, 0) for the whole
        /// directory. A file whose length cannot be read is still counted but adds no bytes.
        /// </summary>
        private static (int files, long size) CalculateDirectoryStats(string dirPath, bool recursive)
        {
            try
            {
                if (!Directory.Exists(dirPath)) return (0, 0);

                var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                var dirInfo = new DirectoryInfo(dirPath);

                var validFiles = dirInfo.EnumerateFiles("*.*", searchOption)
                    .Where(f => !IsFileInIgnoredDirectory(f.FullName, dirPath))
                    .ToList();

                long totalBytes = 0;
                foreach (var f in validFiles)
                {
                    try { totalBytes += f.Length; } catch { }
                }

                return (validFiles.Count, totalBytes);
            }
            catch { return (0, 0); }
        }

        /// <summary>
        /// Checks every segment except the last one, which is the file name. src/node_modules/x.js
        /// is excluded, while a top-level file named bin or node_modules.txt is not.
        /// </summary>
        private static bool IsFileInIgnoredDirectory(string fullFilePath, string baseDirPath)
        {
            string relative = Path.GetRelativePath(baseDirPath, fullFilePath);
            string[] segments = relative.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < segments.Length - 1; i++)
            {
                if (IgnoredDirectories.Contains(segments[i])) return true;
            }
            return false;
        }

        /// <summary>
        /// Looks for package.json in dir. Only when dir has exactly one subfolder, and that
        /// subfolder is not ignored, does it look there too. Calls at depth 3 or more return null,
        /// so at most one wrapper level is looked through. A folder with package.json files in two
        /// sibling subfolders gives null.
        /// </summary>
        private static string? FindPackageJson(string dir, int depth = 1)
        {
            if (depth > 2) return null;
            try
            {
                string pkg = Path.Combine(dir, "package.json");
                if (File.Exists(pkg)) return pkg;

                var subdirs = Directory.GetDirectories(dir);
                if (subdirs.Length == 1)
                {
                    string name = Path.GetFileName(subdirs[0]);
                    if (!IgnoredDirectories.Contains(name))
                    {
                        return FindPackageJson(subdirs[0], depth + 1);
                    }
                }
            }
            catch { }
            return null;
        }

        private static string? TryReadPackageName(string projectDir)
        {
            try
            {
                string? pkg = FindPackageJson(projectDir, 1);
                if (pkg != null && File.Exists(pkg))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(pkg));
                    if (doc.RootElement.TryGetProperty("name", out var nameEl))
                    {
                        return nameEl.GetString();
                    }
                }
            }
            catch { }
            return null;
        }

        private static string CleanProjectName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "MyWebProject";
            string filtered = new string(raw.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
            while (filtered.Contains("__")) filtered = filtered.Replace("__", "_");
            return !string.IsNullOrWhiteSpace(filtered) ? filtered : "MyWebProject";
        }

        /// <summary>
        /// Folder names that are skipped when walking candidates, counting file statistics and
        /// searching for a package.json wrapper; matching ignores case.
        /// </summary>
        private static readonly HashSet<string> IgnoredDirectories = new(StringComparer.OrdinalIgnoreCase)
        {
            "node_modules", ".git", ".svn", ".vs", ".idea", ".vscode", "obj", "bin", ".cache", ".temp", ".next", ".nuxt"
        };

        /// <summary>
        /// Order matters: DetectFramework records the first folder in this list that holds a
        /// complete, validated build.
        /// </summary>
        private static readonly string[] CommonProductionFolders = { "dist", "build", "out", "public", "website", "www", "web", "app", "release" };
    }
}
