/*
 * Runs the interactive install: the window proposes a folder under Program Files, and the Install
 * button hands the folder and shortcut choices to InstallerEngine.PerformInstall on a pool thread,
 * with engine progress routed back to the status text and bar. Success leaves the button disabled;
 * failure shows the message and re-enables it for another attempt.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace Web2APKStudio.Installer;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The same default folder as the silent install.
        TargetDirBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), InstallerEngine.AppName);
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        string targetDir = TargetDirBox.Text.Trim();
        bool desktop = DesktopShortcutBox.IsChecked == true;
        bool startMenu = StartMenuShortcutBox.IsChecked == true;
        InstallButton.IsEnabled = false;

        // Progress<T> posts each report back to the UI thread.
        var progress = new Progress<(string Text, int Percent)>(p =>
        {
            StatusText.Text = $"{p.Text} ({p.Percent}%)";
            InstallProgress.Value = p.Percent;
        });
        // Report is an explicit interface member of Progress<T>, hence this IProgress view.
        IProgress<(string, int)> reporter = progress;

        try
        {
            await Task.Run(() => InstallerEngine.PerformInstall(targetDir, desktop, startMenu, (text, percent) => reporter.Report((text, percent))));
            StatusText.Text = $"Web2APK Studio was installed to {targetDir}.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Installation failed: {ex.Message}";
            InstallButton.IsEnabled = true;
        }
    }
}
