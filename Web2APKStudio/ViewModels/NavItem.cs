/*
 * Describes one sidebar entry; only IsSelected raises change notifications, because the other
 * fields are set once when the list is built.
 */
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.ViewModels;

public class NavItem : ObservableObject
{
    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string IconKey { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
