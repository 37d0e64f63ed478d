/*
 * Contract for one current ProjectConfiguration plus an observable recent-projects list; open and
 * save run asynchronously and return a bool, and SaveProjectAsync accepts a null path.
 */
using System.Collections.ObjectModel;
using Website2ApkBuilder.Core.Models;

namespace Website2ApkBuilder.Core.Interfaces;

public interface IProjectService
{
    ProjectConfiguration CurrentProject { get; set; }
    ObservableCollection<RecentProjectItem> RecentProjects { get; }

    void CreateNewProject();
    Task<bool> OpenProjectAsync(string filePath);
    Task<bool> SaveProjectAsync(string? filePath = null);
    Task<bool> SaveProjectAsAsync(string filePath);
    void AddRecentProject(string filePath);

    event EventHandler<ProjectConfiguration>? CurrentProjectChanged;
}
