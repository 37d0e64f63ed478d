/*
 * Keeps one current project configuration in memory, reads and writes it as indented JSON files,
 * and tracks recently used project files in two lists: an observable list of display items and the
 * path list in the configuration settings. Opening or saving a file updates the current project or
 * its file path, then calls AddRecentProject, which moves the path to the top of both lists and
 * saves the settings. At construction the observable list is rebuilt from the saved paths that
 * still exist, using only file names and timestamps because the files are not read. Assigning
 * CurrentProject raises CurrentProjectChanged only when the new value differs.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;
using Website2ApkBuilder.Infrastructure.Configuration;

namespace Website2ApkBuilder.Infrastructure.Storage
{
    public class ProjectStorageService : IProjectService
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILoggerService _logger;
        /// <summary>
        /// The constructor assigns an empty configuration, so code that reads CurrentProject before
        /// any create or open gets an object rather than null.
        /// </summary>
        private ProjectConfiguration _currentProject;

        public event EventHandler<ProjectConfiguration> CurrentProjectChanged;

        public ProjectConfiguration CurrentProject
        {
            get => _currentProject;
            set
            {
                // Assigning the same instance again raises no event.
                if (_currentProject != value)
                {
                    _currentProject = value;
                    CurrentProjectChanged?.Invoke(this, _currentProject);
                }
            }
        }

        public ObservableCollection<RecentProjectItem> RecentProjects { get; } = new ObservableCollection<RecentProjectItem>();

        public ProjectStorageService(IConfigurationService configurationService, ILoggerService logger)
        {
            _configurationService = configurationService;
            _logger = logger;
            _currentProject = new ProjectConfiguration();
            LoadRecentProjects();
        }

        public void CreateNewProject()
        {
            // Replaces the whole object, so CurrentProjectChanged subscribers are notified. No
            // ProjectFilePath is set here, so a later SaveProjectAsync without a path depends on
            // that property's default.
            CurrentProject = new ProjectConfiguration
            {
                ProjectName = "New_Web2APK_App",
                AppTitle = "My Web App",
                PackageName = "com.example.mywebapp",
                WebUrl = "https://mywebapp.example",
                VersionName = "1.0.0",
                VersionCode = 1
            };
            _logger.LogInfo("Initialized new project template.");
        }

        public async Task<bool> OpenProjectAsync(string filePath)
        {
            try
            {
                // A missing file returns false without throwing.
                if (!File.Exists(filePath))
                {
                    _logger.LogError($"Project file not found: {filePath}");
                    return false;
                }

                string jsonContent = await File.ReadAllTextAsync(filePath);
                // Malformed JSON throws and is logged by the catch. A document holding only the
                // JSON literal null gives null, which falls through to return false with no log
                // entry.
                var project = JsonSerializer.Deserialize<ProjectConfiguration>(jsonContent);
                if (project != null)
                {
                    // The path comes from where the file was actually read. The project must
                    // become current before AddRecentProject, because that method builds its
                    // display item from CurrentProject.
                    project.ProjectFilePath = filePath;
                    CurrentProject = project;
                    AddRecentProject(filePath);
                    _logger.LogSuccess($"Opened project: {project.ProjectName} from {filePath}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to load project: {ex.Message}");
            }
            return false;
        }

        public async Task<bool> SaveProjectAsync(string filePath = null)
        {
            // An explicit path wins over the stored one. For example, with no path anywhere and
            // ProjectName "New_Web2APK_App", the target becomes
            // Documents\Web2APKStudio\Projects\New_Web2APK_App.w2a.
            string targetPath = filePath ?? CurrentProject.ProjectFilePath;
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                // Generate default projects directory path
                string projectsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Web2APKStudio", "Projects");
                Directory.CreateDirectory(projectsDir);
                targetPath = Path.Combine(projectsDir, $"{CurrentProject.ProjectName}.w2a");
            }
            return await SaveProjectAsAsync(targetPath);
        }

        public async Task<bool> SaveProjectAsAsync(string filePath)
        {
            try
            {
                // A bare file name has no directory part, so nothing is created and the file is
                // written relative to the current working directory.
                string? directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var options = new JsonSerializerOptions { WriteIndented = true };
                string jsonContent = JsonSerializer.Serialize(CurrentProject, options);
                await File.WriteAllTextAsync(filePath, jsonContent);

                // The path is stored only after the write has succeeded.
                CurrentProject.ProjectFilePath = filePath;
                // This must follow the write, because AddRecentProject ignores paths that do not
                // exist on disk.
                AddRecentProject(filePath);
                _logger.LogSuccess($"Saved project to: {filePath}");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to save project: {ex.Message}");
                return false;
            }
        }

        public void AddRecentProject(string filePath)
        {
            // Empty paths and paths not on disk are ignored silently.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;

            // Paths are matched case-insensitively, so the same file written with different casing
            // moves to the top instead of being listed twice.
            var existing = System.Linq.Enumerable.FirstOrDefault(RecentProjects, x => x.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                RecentProjects.Remove(existing);
            }
            // The item's details come from CurrentProject, not from the file at filePath, so
            // callers must make the matching project current first.
            RecentProjects.Insert(0, new RecentProjectItem
            {
                ProjectName = CurrentProject.ProjectName,
                AppTitle = CurrentProject.AppTitle,
                PackageName = CurrentProject.PackageName,
                FilePath = filePath,
                SourceSummary = CurrentProject.SourceType == WebsiteSourceType.WebUrl ? CurrentProject.WebUrl : "Local HTML5 Package",
                LastOpened = DateTime.Now
            });

            // Save to standard configuration list, moving an earlier entry for the path to the top
            _configurationService.Settings.RecentProjects.RemoveAll(x => x.Equals(filePath, StringComparison.OrdinalIgnoreCase));
            _configurationService.Settings.RecentProjects.Insert(0, filePath);
            // Each call inserts one path and removes at most one, which holds the settings list at
            // 10 once it reaches that size. The observable list has no such cap.
            if (_configurationService.Settings.RecentProjects.Count > 10)
            {
                _configurationService.Settings.RecentProjects.RemoveAt(_configurationService.Settings.RecentProjects.Count - 1);
            }
            // The settings are persisted on every call.
            _configurationService.Save();
        }

        private void LoadRecentProjects()
        {
            RecentProjects.Clear();
            foreach (var path in _configurationService.Settings.RecentProjects)
            {
                // Paths that no longer exist are skipped here but stay in the settings list.
                if (File.Exists(path))
                {
                    // An error on one entry skips only that entry.
                    try
                    {
                        // The file's contents are not read. The name comes from the file name, so
                        // "Shop.w2a" gives "Shop", and PackageName is a fixed label.
                        string name = Path.GetFileNameWithoutExtension(path);
                        RecentProjects.Add(new RecentProjectItem
                        {
                            ProjectName = name,
                            FilePath = path,
                            AppTitle = name,
                            PackageName = "Saved Project",
                            SourceSummary = path,
                            LastOpened = File.GetLastWriteTime(path)
                        });
                    }
                    catch { }
                }
            }
        }
    }
}
