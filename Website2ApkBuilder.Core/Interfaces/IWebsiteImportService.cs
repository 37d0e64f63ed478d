/*
 * Contract for importing a website from a zip into a workspace directory or from a folder, both
 * cancellable, and for analyzing directories, detecting frameworks and switching to a chosen
 * candidate root.
 */
using Website2ApkBuilder.Core.Models;

namespace Website2ApkBuilder.Core.Interfaces;

public interface IWebsiteImportService
{
    Task<WebsiteImportResult> ImportZipAsync(string zipFilePath, string destinationWorkspaceDir, CancellationToken cancellationToken = default);
    Task<WebsiteImportResult> ImportFolderAsync(string folderPath, CancellationToken cancellationToken = default);
    WebsiteImportResult AnalyzeDirectory(string directoryPath, string? sourceName = null, string? sourcePath = null, string importType = "Folder");
    FrameworkDetectionResult DetectFramework(string projectDirectory);
    WebsiteImportResult SelectCandidateRoot(WebsiteImportResult currentResult, WebsiteCandidateRoot candidate);
}
