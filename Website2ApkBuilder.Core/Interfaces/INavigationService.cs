/*
 * Contract to select the current view by string key, optional parameter allowed.
 */
namespace Website2ApkBuilder.Core.Interfaces;

public interface INavigationService
{
    object? CurrentView { get; }
    string? CurrentViewKey { get; }
    void NavigateTo(string viewKey, object? parameter = null);
    event EventHandler<string>? Navigated;
}
