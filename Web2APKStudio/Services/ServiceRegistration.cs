/*
 * Registers the program's whole object graph in one extension call: eleven Core interfaces mapped
 * to their Infrastructure implementations, then fifteen view models registered under their own
 * concrete types. The provider creates each on first request and injects its constructor
 * dependencies then, so the order of the lines here does not matter. Because every registration is
 * a singleton, screens share state through the services, e.g. DashboardViewModel and
 * ProjectsViewModel see the same IProjectService and therefore the same current project.
 */
using Microsoft.Extensions.DependencyInjection;
using Web2APKStudio.ViewModels;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Infrastructure.Build;
using Website2ApkBuilder.Infrastructure.Configuration;
using Website2ApkBuilder.Infrastructure.Devices;
using Website2ApkBuilder.Infrastructure.Diagnostics;
using Website2ApkBuilder.Infrastructure.Import;
using Website2ApkBuilder.Infrastructure.Keystore;
using Website2ApkBuilder.Infrastructure.Logging;
using Website2ApkBuilder.Infrastructure.Services;
using Website2ApkBuilder.Infrastructure.Storage;

namespace Web2APKStudio.Services
{
    /// <summary>
    /// The program's service container: every service and view model is one instance for the whole
    /// session, so each screen keeps its state between visits.
    /// </summary>
    public static class ServiceRegistration
    {
        /// <summary>
        /// Returns the same collection so the call chains, as App does with BuildServiceProvider
        /// right after it.
        /// </summary>
        public static IServiceCollection AddWeb2ApkStudio(this IServiceCollection services)
        {
            services.AddSingleton<ILoggerService, LoggerService>();
            services.AddSingleton<IConfigurationService, ConfigurationService>();
            services.AddSingleton<IThemeService, ThemeService>();
            services.AddSingleton<INavigationService, NavigationService>();
            services.AddSingleton<IProjectService, ProjectStorageService>();
            services.AddSingleton<IEnvironmentDiagnosticService, EnvironmentDiagnosticService>();
            services.AddSingleton<IKeystoreService, KeystoreService>();
            services.AddSingleton<IAndroidBuildService, AndroidBuildService>();
            services.AddSingleton<IAndroidDeviceService, AndroidDeviceService>();
            services.AddSingleton<IWebsiteImportService, WebsiteImportService>();
            // Each interface has a single registration here; a second AddSingleton for the same
            // interface would make the later one win for GetRequiredService.
            services.AddSingleton<ILicenseService, LicenseService>();

            // View models have no interface, so consumers resolve the concrete class, e.g.
            // GetRequiredService<MainViewModel>().
            services.AddSingleton<MainViewModel>();
            services.AddSingleton<DashboardViewModel>();
            services.AddSingleton<WebsiteUrlViewModel>();
            services.AddSingleton<LocalHtmlViewModel>();
            services.AddSingleton<AppBrandingViewModel>();
            services.AddSingleton<WebViewSettingsViewModel>();
            services.AddSingleton<PermissionsViewModel>();
            services.AddSingleton<MonetizationViewModel>();
            services.AddSingleton<PushNotificationsViewModel>();
            services.AddSingleton<SigningKeystoreViewModel>();
            services.AddSingleton<BuildExportViewModel>();
            services.AddSingleton<DeviceManagerViewModel>();
            services.AddSingleton<ProjectsViewModel>();
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<AboutViewModel>();
            return services;
        }
    }
}
