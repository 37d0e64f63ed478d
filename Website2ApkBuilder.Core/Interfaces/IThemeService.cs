/*
 * Contract for reading, setting or toggling the ApplicationTheme, with a ThemeChanged event.
 */
namespace Website2ApkBuilder.Core.Interfaces;

public interface IThemeService
{
    ApplicationTheme CurrentTheme { get; }
    void ToggleTheme();
    void SetTheme(ApplicationTheme theme);
    void InitializeTheme();
    event EventHandler<ApplicationTheme>? ThemeChanged;
}
