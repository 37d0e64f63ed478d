/*
 * Carries what inspection of a web project found: the framework type and display name,
 * package.json facts and dependency lists, whether node_modules or a prebuilt dist folder exists,
 * any missing requirements, and a build recommendation. The defaults describe a static HTML5 site
 * with empty lists.
 */
using System.Collections.Generic;

namespace Website2ApkBuilder.Core.Models
{
    public class FrameworkDetectionResult
    {
        public WebFrameworkType Framework { get; set; }
        public string FrameworkName { get; set; } = "Static HTML5";
        public string PackageName { get; set; }
        public List<string> Dependencies { get; set; } = new List<string>();
        public List<string> DevDependencies { get; set; } = new List<string>();
        public string ProjectRootDirectory { get; set; }
        public string PackageJsonPath { get; set; }
        public string BuildScript { get; set; }
        public bool HasPackageJson { get; set; }
        public bool HasNodeModules { get; set; }
        public bool HasPrebuiltDist { get; set; }
        public string PrebuiltDistPath { get; set; }
        public List<string> MissingRequirements { get; set; } = new List<string>();
        public string BuildRecommendation { get; set; } = "Static HTML assets ready for APK packaging.";
        /// <summary>
        /// True only when a package.json exists and no prebuilt dist exists; for example,
        /// HasPackageJson true and HasPrebuiltDist false.
        /// </summary>
        public bool RequiresBuild => HasPackageJson && !HasPrebuiltDist;
    }
}
