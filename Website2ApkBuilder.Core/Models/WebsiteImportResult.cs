/*
 * Describes the outcome of a website import. WebsiteCandidateRoot is one possible site root with
 * its entry point, size and asset check. WebsiteImportResult gathers the candidates, the selected
 * one, framework detection and overall status. WebsiteAssetValidationResult turns found and
 * missing asset counts into readiness flags and a summary line.
 */
using System.Collections.Generic;

namespace Website2ApkBuilder.Core.Models
{
    public class WebsiteCandidateRoot
    {
        public string RelativePath { get; set; } = ".";
        public string FullPath { get; set; } = string.Empty;
        public string EntryPointRelativePath { get; set; } = "index.html";
        public string EntryPointFullPath { get; set; } = string.Empty;
        public int TotalFiles { get; set; }
        public long TotalSizeBytes { get; set; }
        public bool IsProductionRoot { get; set; } = true;
        public bool IsRecommended { get; set; }
        public bool HasMissingAssets { get; set; }
        public int MissingAssetCount { get; set; }
        public WebsiteAssetValidationResult? AssetValidation { get; set; }
        /// <summary>
        /// Picks units by byte count: under 1024 shows whole bytes, under 1048576 shows KB with one
        /// decimal, and anything larger shows MB with two. For example, 1023 gives "1023 B", 1536
        /// gives "1.5 KB" and 5242880 gives "5.00 MB". The decimal separator follows the current
        /// culture.
        /// </summary>
        public string FormattedSize
        {
            get
            {
                if (TotalSizeBytes < 1024) return $"{TotalSizeBytes} B";
                if (TotalSizeBytes < 1024 * 1024) return $"{TotalSizeBytes / 1024.0:F1} KB";
                return $"{TotalSizeBytes / (1024.0 * 1024.0):F2} MB";
            }
        }
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Returns DisplayName, which starts empty, so a candidate formatted as text shows blank
        /// until DisplayName is set.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    public class WebsiteImportResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string ImportType { get; set; } = "Folder";
        public string SelectedSourcePath { get; set; } = string.Empty;
        public string ExtractedOrSourceDirectory { get; set; } = string.Empty;
        public string SelectedRootDirectory { get; set; } = string.Empty;
        public string EntryPointRelativePath { get; set; } = "index.html";
        public string EntryPointFullPath { get; set; } = string.Empty;
        public int TotalFiles { get; set; }
        public long TotalSizeBytes { get; set; }
        /// <summary>
        /// Same thresholds and formatting as WebsiteCandidateRoot.FormattedSize, applied to the
        /// whole import's total.
        /// </summary>
        public string FormattedSize
        {
            get
            {
                if (TotalSizeBytes < 1024) return $"{TotalSizeBytes} B";
                if (TotalSizeBytes < 1024 * 1024) return $"{TotalSizeBytes / 1024.0:F1} KB";
                return $"{TotalSizeBytes / (1024.0 * 1024.0):F2} MB";
            }
        }
        public FrameworkDetectionResult FrameworkInfo { get; set; } = new FrameworkDetectionResult();
        public List<WebsiteCandidateRoot> CandidateRoots { get; set; } = new List<WebsiteCandidateRoot>();
        public string ImportValidationStatus { get; set; } = "Production Build Ready";
        public string StatusMessage { get; set; } = string.Empty;
        public string SuggestedProjectName { get; set; } = string.Empty;
        public WebsiteCandidateRoot? SelectedCandidate { get; set; }
        public WebsiteAssetValidationResult? AssetValidation { get; set; }
        /// <summary>
        /// Set directly, not computed from AssetValidation.IsBuildReady, so the two can differ if
        /// only one is updated.
        /// </summary>
        public bool IsBuildReady { get; set; }
    }

    public class WebsiteAssetValidationResult
    {
        public int CriticalFound { get; set; }
        public int CriticalMissing { get; set; }
        public int OptionalFound { get; set; }
        public int OptionalMissing { get; set; }
        public List<string> MissingCriticalAssets { get; set; } = new List<string>();
        public List<string> MissingOptionalAssets { get; set; } = new List<string>();

        /// <summary>
        /// Both flags read only the CriticalMissing count, not the MissingCriticalAssets list, and
        /// optional gaps never affect readiness.
        /// </summary>
        public bool HasCriticalMissing => CriticalMissing > 0;
        public bool IsBuildReady => CriticalMissing == 0;
        /// <summary>
        /// Takes the first matching case: critical gaps first, listing at most three names
        /// (CriticalMissing 5 with five names shows the count 5 and three names), then optional
        /// gaps, then a total. For example, CriticalFound 4 and OptionalFound 2 with nothing
        /// missing gives "All 6 assets validated."
        /// </summary>
        public string SummaryText
        {
            get
            {
                if (HasCriticalMissing)
                {
                    return $"Missing {CriticalMissing} critical asset(s): {string.Join(", ", System.Linq.Enumerable.Take(MissingCriticalAssets, 3))}";
                }
                if (OptionalMissing > 0)
                {
                    return $"All critical assets found ({CriticalFound}). Missing {OptionalMissing} optional asset(s).";
                }
                return $"All {CriticalFound + OptionalFound} assets validated.";
            }
        }
    }
}
