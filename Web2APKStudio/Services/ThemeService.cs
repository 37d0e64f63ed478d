/*
 * Switches the application between dark and light resource dictionaries and stores the choice in
 * the configuration settings. The constructor only reads the saved theme. InitializeTheme must be
 * called to apply it at startup, and it neither saves nor raises ThemeChanged. SetTheme applies,
 * saves and then notifies, so ThemeChanged handlers run after the new resources are in place.
 */
using System;
using System.Linq;
using System.Windows;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Infrastructure.Configuration;

namespace Web2APKStudio.Services
{
    public class ThemeService : IThemeService
    {
        private readonly IConfigurationService _configurationService;

        public ApplicationTheme CurrentTheme { get; private set; }

        public event EventHandler<ApplicationTheme>? ThemeChanged;

        public ThemeService(IConfigurationService configurationService)
        {
            _configurationService = configurationService;
            CurrentTheme = _configurationService.Settings.Theme;
        }

        public void ToggleTheme()
        {
            // Any theme other than Dark switches to Dark.
            var nextTheme = CurrentTheme == ApplicationTheme.Dark ? ApplicationTheme.Light : ApplicationTheme.Dark;
            SetTheme(nextTheme);
        }

        public void SetTheme(ApplicationTheme theme)
        {
            CurrentTheme = theme;
            ApplyThemeResources(theme);

            // Persist configuration
            _configurationService.Settings.Theme = theme;
            _configurationService.Save();

            ThemeChanged?.Invoke(this, theme);
        }

        public void InitializeTheme()
        {
            ApplyThemeResources(CurrentTheme);
        }

        private void ApplyThemeResources(ApplicationTheme theme)
        {
            var app = System.Windows.Application.Current;
            if (app == null) return;

            var themeUri = theme == ApplicationTheme.Dark
                ? new Uri("pack://application:,,,/Web2APKStudio;component/Themes/DarkTheme.xaml", UriKind.Absolute)
                : new Uri("pack://application:,,,/Web2APKStudio;component/Themes/LightTheme.xaml", UriKind.Absolute);

            // Finds the currently merged theme dictionary by matching either file name in its
            // source URI.
            var existingDict = app.Resources.MergedDictionaries.FirstOrDefault(d =>
                d.Source != null && (d.Source.OriginalString.Contains("DarkTheme.xaml") ||
                                     d.Source.OriginalString.Contains("LightTheme.xaml")));

            var newDict = new ResourceDictionary { Source = themeUri };

            // Replacing at the same index keeps the theme's place among the merged dictionaries. A
            // dictionary merged later wins on duplicate keys, so moving the theme would change
            // which values apply. With no theme merged yet, inserting at index 0 lets every other
            // merged dictionary override it.
            if (existingDict != null)
            {
                int index = app.Resources.MergedDictionaries.IndexOf(existingDict);
                app.Resources.MergedDictionaries[index] = newDict;
            }
            else
            {
                app.Resources.MergedDictionaries.Insert(0, newDict);
            }
        }
    }
}
