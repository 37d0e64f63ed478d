/*
 * Shows the current project's website inside a phone-shaped WebBrowser, or an overlay card
 * explaining why it cannot. The control tracks one ProjectConfiguration at a time. It attaches to
 * that project's PropertyChanged when the data context changes or the control loads, and detaches
 * on unload. Every trigger funnels into UpdatePhonePreview. That method picks the local-file or
 * remote-URL path and either navigates the browser or calls ShowOverlay. _lastLoadedUrl is shared
 * between the two: it stops repeated updates from reloading the same page, and ShowOverlay clears
 * it so the next valid state navigates again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Website2ApkBuilder.Core.Models;

namespace Web2APKStudio.Controls
{
    public partial class DeviceMockupControl : UserControl
    {
        /// <summary>
        /// The project whose PropertyChanged this control is attached to, or null while unloaded or
        /// without a project data context.
        /// </summary>
        private ProjectConfiguration? _currentProject;
        /// <summary>
        /// Absolute URI last passed to Navigate, or null when the next valid update must navigate.
        /// </summary>
        private string? _lastLoadedUrl;

        public DeviceMockupControl()
        {
            InitializeComponent();
            // These three handlers keep the event subscription in step with the visual tree and
            // the data context.
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
            this.DataContextChanged += OnDataContextChanged;

            // Suppress JavaScript errors inside the phone's WebBrowser
            PhoneWebBrowser.Navigated += (s, e) =>
            {
                // Runs after every navigation, so each page loaded into the browser gets the
                // setting.
                SuppressScriptErrors(PhoneWebBrowser);
            };
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded again with the same data context, the control takes back the project that
            // unloading released.
            if (_currentProject == null && DataContext is ProjectConfiguration project)
            {
                _currentProject = project;
                _currentProject.PropertyChanged += OnProjectPropertyChanged;
            }
            UpdatePhonePreview();
        }

        /// <summary>
        /// Detaching here stops the project's events from calling into a control that has left the
        /// tree. _lastLoadedUrl is kept, so reloading with the same URL does not navigate again.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_currentProject != null)
            {
                _currentProject.PropertyChanged -= OnProjectPropertyChanged;
                _currentProject = null;
            }
        }

        private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // The old project is detached before the new one is attached, so only one project ever
            // drives the preview.
            if (_currentProject != null)
            {
                _currentProject.PropertyChanged -= OnProjectPropertyChanged;
            }

            _currentProject = e.NewValue as ProjectConfiguration;

            if (_currentProject != null)
            {
                _currentProject.PropertyChanged += OnProjectPropertyChanged;
            }

            // Cleared so the new project's page loads even when its URL matches the old one.
            _lastLoadedUrl = null;
            UpdatePhonePreview();
        }

        private void OnProjectPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only properties that change what the preview shows trigger an update; all other
            // changes are ignored.
            if (e.PropertyName == nameof(ProjectConfiguration.SourceType) ||
                e.PropertyName == nameof(ProjectConfiguration.WebUrl) ||
                e.PropertyName == nameof(ProjectConfiguration.LocalHtmlDirectory) ||
                e.PropertyName == nameof(ProjectConfiguration.LocalHtmlEntryPoint) ||
                e.PropertyName == nameof(ProjectConfiguration.DetectedFramework))
            {
                UpdatePhonePreview();
            }
        }

        private void UpdatePhonePreview()
        {
            // DataContextChanged can fire before the control is loaded; OnLoaded calls this method
            // again once it is.
            if (!this.IsLoaded) return;

            if (_currentProject == null)
            {
                ShowOverlay("Awaiting Website Package", "Import a website ZIP or folder to preview your mobile application.", "No Website Loaded", false);
                return;
            }

            if (_currentProject.SourceType == WebsiteSourceType.LocalHtml)
            {
                var directory = _currentProject.LocalHtmlDirectory;
                if (string.IsNullOrWhiteSpace(directory) || !System.IO.Directory.Exists(directory))
                {
                    ShowOverlay("No Local HTML Selected", "Select or import a local website package to preview.", "No Website Loaded", false);
                    return;
                }

                // A blank entry point falls back to index.html, so the directory C:\site\dist
                // gives C:\site\dist\index.html.
                var entryPoint = string.IsNullOrWhiteSpace(_currentProject.LocalHtmlEntryPoint) ? "index.html" : _currentProject.LocalHtmlEntryPoint;
                var fullEntryPath = System.IO.Path.Combine(directory, entryPoint);

                if (!System.IO.File.Exists(fullEntryPath))
                {
                    ShowOverlay("Missing Entry Point", $"Could not find '{entryPoint}' in the selected root directory.", "index.html Missing", true);
                    return;
                }

                // Check if source project (e.g. Vite, React dev project) requiring compilation
                bool hasPackageJson = System.IO.File.Exists(System.IO.Path.Combine(directory, "package.json"));
                var dirInfo = new System.IO.DirectoryInfo(directory);
                // Only the selected folder's own name is checked. A folder named my-app that holds
                // package.json shows the build overlay, while a folder named dist that holds
                // package.json is previewed.
                bool isProductionBuild = dirInfo.Name.Equals("dist", StringComparison.OrdinalIgnoreCase) ||
                                          dirInfo.Name.Equals("build", StringComparison.OrdinalIgnoreCase) ||
                                          dirInfo.Name.Equals("out", StringComparison.OrdinalIgnoreCase) ||
                                          dirInfo.Name.Equals("public", StringComparison.OrdinalIgnoreCase) ||
                                          dirInfo.Name.Equals("www", StringComparison.OrdinalIgnoreCase) ||
                                          dirInfo.Name.Equals("website", StringComparison.OrdinalIgnoreCase);

                if (hasPackageJson && !isProductionBuild)
                {
                    ShowOverlay("Production Build Required", "Framework source project detected. Run 'npm run build' to generate production files for live preview.", "Build Required", true);
                    return;
                }

                try
                {
                    var fileUri = new Uri(fullEntryPath).AbsoluteUri;
                    // Navigating only on a changed URI keeps unrelated property changes from
                    // reloading the page and losing its state.
                    if (_lastLoadedUrl != fileUri)
                    {
                        _lastLoadedUrl = fileUri;
                        PhoneWebBrowser.Navigate(fileUri);
                    }

                    PreviewOverlayCard.Visibility = Visibility.Collapsed;
                    PhoneWebBrowser.Visibility = Visibility.Visible;
                }
                catch (Exception ex)
                {
                    ShowOverlay("Preview Error", ex.Message, "Error", true);
                }
            }
            else // RemoteUrl
            {
                if (!string.IsNullOrWhiteSpace(_currentProject.WebUrl) &&
                    Uri.TryCreate(_currentProject.WebUrl, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    try
                    {
                        var pageUri = uri.AbsoluteUri;
                        if (_lastLoadedUrl != pageUri)
                        {
                            _lastLoadedUrl = pageUri;
                            PhoneWebBrowser.Navigate(pageUri);
                        }

                        PreviewOverlayCard.Visibility = Visibility.Collapsed;
                        PhoneWebBrowser.Visibility = Visibility.Visible;
                    }
                    catch (Exception ex)
                    {
                        ShowOverlay("Preview Error", ex.Message, "Error", true);
                    }
                }
                else
                {
                    ShowOverlay("URL Not Configured", "Enter a valid website URL (https://...) to preview.", "Invalid URL", false);
                }
            }
        }

        private void ShowOverlay(string title, string description, string badgeText, bool isWarning)
        {
            // Clearing the remembered URL means that once the settings become valid again, even
            // with the same URL as before, the hidden browser navigates afresh.
            _lastLoadedUrl = null;
            PhoneWebBrowser.Visibility = Visibility.Collapsed;
            PreviewOverlayCard.Visibility = Visibility.Visible;

            OverlayIconText.Text = isWarning ? "⚠" : "🌐";
            // FindResource throws when a key cannot be resolved, so WarningBrush,
            // PrimaryAccentBrush, DangerBrush and TextSecondaryBrush must exist in reachable
            // resources.
            OverlayIconText.Foreground = isWarning ? FindResource("WarningBrush") as System.Windows.Media.Brush : FindResource("PrimaryAccentBrush") as System.Windows.Media.Brush;
            OverlayTitleText.Text = title;
            OverlayDescText.Text = description;
            OverlayBadgeText.Text = badgeText;
            OverlayBadgeText.Foreground = isWarning ? FindResource("DangerBrush") as System.Windows.Media.Brush : FindResource("TextSecondaryBrush") as System.Windows.Media.Brush;
        }

        private static void SuppressScriptErrors(WebBrowser webBrowser)
        {
            try
            {
                // Reads the WebBrowser's non-public ActiveX field by reflection and sets its
                // Silent property to true. If the field is not found nothing happens, and any
                // exception is swallowed so that navigation never fails because of this step.
                var fi = typeof(WebBrowser).GetField("_axIWebBrowser2", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (fi != null)
                {
                    var obj = fi.GetValue(webBrowser);
                    obj?.GetType().InvokeMember("Silent", System.Reflection.BindingFlags.SetProperty, null, obj, new object[] { true });
                }
            }
            catch { /* ignore */ }
        }
    }
}
