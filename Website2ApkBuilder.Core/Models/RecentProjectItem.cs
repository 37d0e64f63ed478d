/*
 * Observable row for a recently opened project, holding its name, file path, app title, package
 * name, a source summary and when it was last opened.
 */
using System;

namespace Website2ApkBuilder.Core.Models
{
    public class RecentProjectItem : ObservableObject
    {
        private string _projectName = string.Empty;
        public string ProjectName { get => _projectName; set => SetProperty(ref _projectName, value); }

        private string _filePath = string.Empty;
        public string FilePath { get => _filePath; set => SetProperty(ref _filePath, value); }

        private string _appTitle = string.Empty;
        public string AppTitle { get => _appTitle; set => SetProperty(ref _appTitle, value); }

        private string _packageName = string.Empty;
        public string PackageName { get => _packageName; set => SetProperty(ref _packageName, value); }

        private string _sourceSummary = string.Empty;
        public string SourceSummary { get => _sourceSummary; set => SetProperty(ref _sourceSummary, value); }

        private DateTime _lastOpened;
        public DateTime LastOpened
        {
            get => _lastOpened;
            set => SetProperty(ref _lastOpened, value);
        }

        /// <summary>
        /// Converts LastOpened to local time, then formats it with the current culture's short
        /// date-and-time pattern "g". A value whose Kind is Utc or Unspecified is shifted from UTC,
        /// and one already Local is left as is.
        /// </summary>
        public string FormattedLastOpened => LastOpened.ToLocalTime().ToString("g");
    }
}
