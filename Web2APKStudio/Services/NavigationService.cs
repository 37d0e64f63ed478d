/*
 * Maps string view keys to view models resolved from the dependency-injection container, and
 * exposes the result as CurrentView for the shell to display. NavigateTo records the key, resolves
 * the view model, publishes it and then raises Navigated, so handlers see CurrentView already
 * updated. Whether a key yields a fresh or a shared view model depends on how each type is
 * registered in the container.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;
using Web2APKStudio.ViewModels;

namespace Web2APKStudio.Services
{
    public class NavigationService : ObservableObject, INavigationService
    {
        private readonly IServiceProvider _serviceProvider;
        private object? _currentView;
        public object? CurrentView
        {
            get => _currentView;
            private set => SetProperty(ref _currentView, value);
        }

        /// <summary>
        /// Starts as "Dashboard" before any navigation happens.
        /// </summary>
        private string _currentViewKey = "Dashboard";
        public string CurrentViewKey
        {
            get => _currentViewKey;
            private set => SetProperty(ref _currentViewKey, value);
        }

        public event EventHandler<string>? Navigated;

        public NavigationService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// The key is stored before resolution, so an unknown key such as "Foo" becomes
        /// CurrentViewKey while the Dashboard view model is what gets shown. GetRequiredService
        /// throws for an unregistered type, and in that case the key has already changed but
        /// CurrentView has not.
        /// </summary>
        public void NavigateTo(string viewKey, object? parameter = null)
        {
            CurrentViewKey = viewKey;
            var viewModel = ResolveViewModel(viewKey);
            if (viewModel != null)
            {
                CurrentView = viewModel;
                Navigated?.Invoke(this, viewKey);
            }
        }

        private object? ResolveViewModel(string key)
        {
            // Unmatched keys fall back to the Dashboard view model instead of failing.
            return key switch
            {
                "Dashboard" => _serviceProvider.GetRequiredService<DashboardViewModel>(),
                "WebsiteUrl" => _serviceProvider.GetRequiredService<WebsiteUrlViewModel>(),
                "LocalHtml" => _serviceProvider.GetRequiredService<LocalHtmlViewModel>(),
                "AppBranding" => _serviceProvider.GetRequiredService<AppBrandingViewModel>(),
                "WebViewSettings" => _serviceProvider.GetRequiredService<WebViewSettingsViewModel>(),
                "Permissions" => _serviceProvider.GetRequiredService<PermissionsViewModel>(),
                "Monetization" => _serviceProvider.GetRequiredService<MonetizationViewModel>(),
                "PushNotifications" => _serviceProvider.GetRequiredService<PushNotificationsViewModel>(),
                "SigningKeystore" => _serviceProvider.GetRequiredService<SigningKeystoreViewModel>(),
                "BuildExport" => _serviceProvider.GetRequiredService<BuildExportViewModel>(),
                "DeviceManager" => _serviceProvider.GetRequiredService<DeviceManagerViewModel>(),
                "Projects" => _serviceProvider.GetRequiredService<ProjectsViewModel>(),
                "Settings" => _serviceProvider.GetRequiredService<SettingsViewModel>(),
                "About" => _serviceProvider.GetRequiredService<AboutViewModel>(),
                _ => _serviceProvider.GetRequiredService<DashboardViewModel>(),
            };
        }
    }
}
