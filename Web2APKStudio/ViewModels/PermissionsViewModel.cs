/*
 * Presents a fixed catalogue of Android permissions as selectable items and keeps the current
 * project's SelectedPermissions list in step with them. Each item's initial check state is read
 * from the project, and a handler on each item adds or removes its name as the user toggles it,
 * either directly or through TogglePermissionCommand. When the project service swaps projects, the
 * whole list is rebuilt so the check marks reflect the new project. Permission names in the
 * project that are not in the catalogue are neither shown nor changed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.ViewModels;

public class PermissionItem : ObservableObject
{
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

public class PermissionsViewModel : ViewModelBase
{
    private readonly IProjectService _projectService;
    private readonly INavigationService _navigationService;

    public ProjectConfiguration Project => _projectService.CurrentProject;
    public ICommand NextStepCommand { get; }
    public ICommand TogglePermissionCommand { get; }

    /// <summary>
    /// Rebuilt from scratch on each project change, so item objects do not carry over between
    /// projects.
    /// </summary>
    public ObservableCollection<PermissionItem> AllPermissions { get; } = new();

    public PermissionsViewModel(IProjectService projectService, INavigationService navigationService)
    {
        _projectService = projectService;
        _navigationService = navigationService;
        Title = "Android Permissions";

        _projectService.CurrentProjectChanged += (s, p) =>
        {
            OnPropertyChanged(nameof(Project));
            // Rebuilt after the property notice, so the new items read SelectedPermissions from
            // the newly current project.
            InitializePermissionsList();
        };

        NextStepCommand = new RelayCommand(() => _navigationService.NavigateTo("Monetization"));
        TogglePermissionCommand = new RelayCommand<PermissionItem>(ExecuteTogglePermission);

        InitializePermissionsList();
    }

    private void InitializePermissionsList()
    {
        var presets = new[]
        {
            ("android.permission.INTERNET", "Network", "Allows app to open network sockets (Required for all web applications)."),
            ("android.permission.ACCESS_NETWORK_STATE", "Network", "Allows app to check connectivity and offline states."),
            ("android.permission.ACCESS_WIFI_STATE", "Network", "Allows app to monitor Wi-Fi signal and network status."),
            ("android.permission.CAMERA", "Hardware", "Allows capturing photos and video directly from web input elements."),
            ("android.permission.RECORD_AUDIO", "Hardware", "Allows capturing microphone voice input for WebRTC and audio."),
            ("android.permission.ACCESS_FINE_LOCATION", "Location", "Allows access to precise GPS location for HTML5 maps and geolocation."),
            ("android.permission.ACCESS_COARSE_LOCATION", "Location", "Allows access to approximate network-based location."),
            ("android.permission.READ_EXTERNAL_STORAGE", "Storage", "Allows reading photos and documents selected in file uploaders."),
            ("android.permission.WRITE_EXTERNAL_STORAGE", "Storage", "Allows saving downloaded files to local device storage."),
            ("android.permission.POST_NOTIFICATIONS", "System", "Required on Android 13+ to deliver push notifications."),
            ("android.permission.VIBRATE", "System", "Allows haptic feedback and vibrations via the JavaScript Bridge."),
            ("android.permission.WAKE_LOCK", "System", "Prevents device from sleeping during long media playback.")
        };

        AllPermissions.Clear();
        // Each tuple holds the name, category and description, in that order.
        foreach (var (name, category, desc) in presets)
        {
            // Read through the Project property, so this reflects the project that is current at
            // the time of the rebuild.
            bool isSelected = Project.SelectedPermissions.Contains(name);
            // IsSelected is set in the initializer before the handler below is attached, so
            // loading the saved state never writes back into the project.
            var item = new PermissionItem
            {
                Name = name,
                Category = category,
                Description = desc,
                IsSelected = isSelected
            };

            // The Contains checks stop a name from being added twice or removed when it is absent.
            // Project is read when the event fires, so the change lands in whichever project is
            // current at that moment.
            item.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(PermissionItem.IsSelected))
                {
                    if (item.IsSelected && !Project.SelectedPermissions.Contains(item.Name))
                    {
                        Project.SelectedPermissions.Add(item.Name);
                    }
                    else if (!item.IsSelected && Project.SelectedPermissions.Contains(item.Name))
                    {
                        Project.SelectedPermissions.Remove(item.Name);
                    }
                }
            };

            AllPermissions.Add(item);
        }
    }

    private void ExecuteTogglePermission(PermissionItem? item)
    {
        // A null parameter does nothing; flipping IsSelected fires the item's handler, which
        // updates the project's list.
        if (item != null)
        {
            item.IsSelected = !item.IsSelected;
        }
    }
}
