/*
 * Starts the program: builds one provider from AddWeb2ApkStudio, applies the theme and navigates
 * to the Dashboard before any window exists, then shows MainWindow with the shared MainViewModel
 * as its DataContext. Disposing the provider on exit also disposes any IDisposable singletons it
 * created.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Web2APKStudio.Services;
using Web2APKStudio.ViewModels;
using Website2ApkBuilder.Core.Interfaces;

namespace Web2APKStudio
{
    public partial class App : Application
    {
        private ServiceProvider? _serviceProvider;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _serviceProvider = new ServiceCollection().AddWeb2ApkStudio().BuildServiceProvider();

            _serviceProvider.GetRequiredService<IThemeService>().InitializeTheme();
            _serviceProvider.GetRequiredService<INavigationService>().NavigateTo("Dashboard");

            var mainWindow = new MainWindow
            {
                DataContext = _serviceProvider.GetRequiredService<MainViewModel>()
            };
            MainWindow = mainWindow;
            mainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _serviceProvider?.Dispose();
            base.OnExit(e);
        }
    }
}
