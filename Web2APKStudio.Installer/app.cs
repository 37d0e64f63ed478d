/*
 * Chooses the startup mode from the command-line switches: an uninstall switch runs the
 * uninstaller, with or without dialogs; a silent switch on its own installs without any window;
 * otherwise the setup window opens. Both non-window paths shut the application down once their
 * work returns, and InstallerEngine does the actual file and registry work.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;

namespace Web2APKStudio.Installer;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // Lowercasing makes switch matching case-insensitive, and it also lowercases the path
        // given with /dir=.
        var args = e.Args.Select(a => a.ToLowerInvariant()).ToArray();
        
        // Uninstall mode
        if (args.Contains("/uninstall") || args.Contains("-uninstall") || args.Contains("/u"))
        {
            bool silent = args.Contains("/silent") || args.Contains("/s");
            HandleUninstall(silent);
            Shutdown();
            return;
        }
        
        // Silent install mode
        if (args.Contains("/silent") || args.Contains("/s"))
        {
            HandleSilentInstall(args);
            Shutdown();
            return;
        }
        
        // GUI mode
        var window = new MainWindow();
        window.Show();
    }

    private static void HandleSilentInstall(string[] args)
    {
        string? targetDir = null;
        foreach (var arg in args)
        {
            // Substring(5) fits both prefixes because each is five characters; the last matching
            // argument wins and surrounding quotes are trimmed.
            if (arg.StartsWith("/dir=") || arg.StartsWith("-dir="))
            {
                targetDir = arg.Substring(5).Trim('"');
            }
        }

        if (!string.IsNullOrEmpty(targetDir))
        {
            // With an explicit folder there is no fallback, so any exception propagates out of
            // startup.
            InstallerEngine.PerformInstall(targetDir, true, true);
            return;
        }

        // If installing to Program Files throws for any reason, it retries under
        // LocalAppData\Programs; a failure there propagates.
        try
        {
            // Default installation directory in Program Files
            InstallerEngine.PerformInstall(
                System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    InstallerEngine.AppName),
                true, true);
        }
        catch
        {
            // Fallback to local appdata if Program Files is not writable
            InstallerEngine.PerformInstall(
                System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs",
                    InstallerEngine.AppName),
                true, true);
        }
    }

    /// <summary>
    /// Unless silent, the user must answer Yes, and errors are shown only then; in silent mode they
    /// are swallowed. The folder itself is removed only after this process exits, so the success
    /// message appears while the files still exist.
    /// </summary>
    private static void HandleUninstall(bool silent)
    {
        if (!silent)
        {
            var result = MessageBox.Show(
                "Are you sure you want to completely uninstall Web2APK Studio?\n\nNote: Your saved projects and custom keystores in LocalAppData will NOT be deleted.",
                "Uninstall Web2APK Studio - LANNOVAN",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            
            if (result != MessageBoxResult.Yes)
                return;
        }

        try
        {
            InstallerEngine.PerformUninstall();
            if (!silent)
            {
                MessageBox.Show(
                    "Web2APK Studio was successfully removed from your computer.",
                    "Uninstall Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            if (!silent)
            {
                MessageBox.Show(
                    $"Error during uninstallation: {ex.Message}",
                    "Uninstall Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
