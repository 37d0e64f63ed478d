/*
 * Installs the application by unpacking a zip resource embedded in the running executable into a
 * target folder, copying that executable there as the uninstaller, optionally creating shortcuts
 * through the WScript.Shell COM object, and writing a per-user uninstall registry entry.
 * Uninstalling reverses these steps: it reads the install location back from the same registry
 * key, removes the shortcuts and keys, then hands deletion of the folder to a detached cmd script
 * that waits for this process to exit. The shared UninstallRegistryKey ties the two paths
 * together, so the values RegisterUninstall writes are the ones PerformUninstall later reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;

namespace Web2APKStudio.Installer;

public static class InstallerEngine
{
    public const string AppName = "Web2APK Studio";
    public const string Publisher = "LANNOVAN";
    public const string Version = "2.0.0";
    public const string WebUrl = "https://ustoreapp.example";
    
    /// <summary>
    /// Relative subkey path, written only under HKCU but read and deleted under both HKCU and HKLM.
    /// </summary>
    private const string UninstallRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Web2APKStudio";

    /// <summary>
    /// The progress callback receives a message and a percent: extraction spans 0 to 90, then fixed
    /// steps 92, 95, 97, 99 and 100, with the shortcut steps reported only when their flag is set.
    /// Exceptions from extraction or registry writes reach the caller.
    /// </summary>
    public static void PerformInstall(string targetDir, bool createDesktopShortcut, bool createStartMenuShortcut, Action<string, int>? progress = null)
    {
        Directory.CreateDirectory(targetDir);

        // 1. Extract embedded payload
        progress?.Invoke("Extracting program files...", 0);
        var assembly = Assembly.GetExecutingAssembly();
        using (var stream = assembly.GetManifestResourceStream("Payload.zip"))
        {
            if (stream == null)
                throw new InvalidOperationException("Embedded installation payload (Payload.zip) was not found in the installer.");
            
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // Percent is scaled to 90 by entry count, e.g. entry 3 of 12 gives 3/12*90 = 22.
                // An empty archive never enters the loop, so the division never runs with a zero
                // count.
                int totalEntries = archive.Entries.Count;
                int current = 0;
                foreach (var entry in archive.Entries)
                {
                    current++;
                    int progressPercent = (int)((double)current / totalEntries * 90);
                    progress?.Invoke($"Extracting {entry.Name}...", progressPercent);

                    // A zip entry with an empty Name ends in a separator and stands for a folder,
                    // so it is created and skipped rather than extracted.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        // It's a directory
                        Directory.CreateDirectory(Path.Combine(targetDir, entry.FullName));
                        continue;
                    }

                    string destinationPath = Path.Combine(targetDir, entry.FullName);
                    // Parent folders are created first because an archive may list a file before
                    // its folder entry, or without one.
                    string? directoryName = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrEmpty(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    // Overwrite is true so installing over an existing copy replaces files instead
                    // of throwing.
                    entry.ExtractToFile(destinationPath, true);
                }
            }
        }

        progress?.Invoke("Configuring uninstaller...", 92);
        
        // 2. Copy setup executable (self) into installation directory to act as uninstaller
        string? currentPath = Process.GetCurrentProcess().MainModule?.FileName;
        string uninstallerPath = Path.Combine(targetDir, "Web2APKStudio-Setup.exe");
        if (!string.IsNullOrEmpty(currentPath) && File.Exists(currentPath))
        {
            try
            {
                if (!currentPath.Equals(uninstallerPath, StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(currentPath, uninstallerPath, true);
                }
            }
            catch { }
        }

        // Both shortcuts and the registry icon point to this file name inside the target folder.
        string mainExePath = Path.Combine(targetDir, "Web2APKStudio.exe");

        // 3. Create Start Menu Shortcut
        if (createStartMenuShortcut)
        {
            progress?.Invoke("Creating Start Menu shortcut...", 95);
            string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
            Directory.CreateDirectory(startMenuDir);
            string shortcutPath = Path.Combine(startMenuDir, "Web2APK Studio.lnk");
            // PerformUninstall finds shortcuts by the AppName folder and the desktop file name
            // "Web2APK Studio.lnk", so these names must stay in step with it.
            CreateShortcut(shortcutPath, mainExePath, targetDir, "Web2APK Studio - AI Made Simple");
        }

        // 4. Create Desktop Shortcut
        if (createDesktopShortcut)
        {
            progress?.Invoke("Creating Desktop shortcut...", 97);
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string shortcutPath = Path.Combine(desktopPath, "Web2APK Studio.lnk");
            CreateShortcut(shortcutPath, mainExePath, targetDir, "Web2APK Studio - AI Made Simple");
        }

        // 5. Register in Windows Add/Remove Programs Registry
        progress?.Invoke("Registering in Windows Settings...", 99);
        RegisterUninstall(targetDir, uninstallerPath, mainExePath);
        
        progress?.Invoke("Installation Complete!", 100);
    }

    /// <summary>
    /// Resolves the install folder from HKCU, then HKLM, then the running executable's folder; each
    /// fallback runs only when the previous lookup gave null or empty.
    /// </summary>
    public static void PerformUninstall()
    {
        // Find install directory
        string? installDir = null;
        using (var key = Registry.CurrentUser.OpenSubKey(UninstallRegistryKey))
        {
            installDir = key?.GetValue("InstallLocation") as string;
        }

        if (string.IsNullOrEmpty(installDir))
        {
            // Try to find in HKLM just in case
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallRegistryKey))
            {
                installDir = key?.GetValue("InstallLocation") as string;
            }
        }

        // If still not found, assume current execution path directory
        if (string.IsNullOrEmpty(installDir))
        {
            installDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName);
        }

        // 1. Remove Shortcuts
        string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
        if (Directory.Exists(startMenuDir))
        {
            try { Directory.Delete(startMenuDir, true); } catch { }
        }

        string desktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Web2APK Studio.lnk");
        if (File.Exists(desktopPath))
        {
            try { File.Delete(desktopPath); } catch { }
        }

        // 2. Remove Registry Keys
        try
        {
            // Passing false means a missing key is not an error; other failures, such as having no
            // write access to HKLM, are caught and ignored.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallRegistryKey, false);
        }
        catch { }

        try
        {
            Registry.LocalMachine.DeleteSubKeyTree(UninstallRegistryKey, false);
        }
        catch { }

        // 3. Create a temporary batch script to delete install directory after this process exits
        // Since we are uninstalling from within, we cannot delete our own directory while running.
        if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
        {
            string? currentExe = Process.GetCurrentProcess().MainModule?.FileName;
            // The script lives in the temp folder so that rd removing the install folder cannot
            // delete it mid-run; the fixed name means a later uninstall overwrites it.
            string batFile = Path.Combine(Path.GetTempPath(), "web2apk_uninstall.cmd");
            
            // The script waits, a second at a time, until this process has exited and released
            // its locked files, however long the closing message stays open, before rd runs.
            // Doubling % stops cmd from expanding variables inside the paths. The script deletes
            // itself last.
            string batContent = $@"@echo off
:wait
timeout /t 1 /nobreak >nul
tasklist /fi ""PID eq {Environment.ProcessId}"" | find ""{Environment.ProcessId}"" >nul
if not errorlevel 1 goto wait
rd /s /q ""{installDir.Replace("%", "%%")}""
del ""{batFile.Replace("%", "%%")}""
";
            File.WriteAllText(batFile, batContent);
            
            // cmd runs hidden and detached, and this method returns at once; only this process
            // exiting lets the script's wait loop end.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{batFile}\"",
                CreateNoWindow = true,
                UseShellExecute = false
            });
        }
    }

    /// <summary>
    /// Writes the values Windows shows for installed apps. UninstallString and QuietUninstallString
    /// pass /uninstall and /silent, which Application_Startup parses, and the ",0" suffix selects
    /// the first icon in the executable.
    /// </summary>
    private static void RegisterUninstall(string installDir, string uninstallerPath, string mainExePath)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallRegistryKey))
        {
            if (key != null)
            {
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", Version);
                key.SetValue("Publisher", Publisher);
                key.SetValue("InstallLocation", installDir);
                key.SetValue("DisplayIcon", $"{mainExePath},0");
                key.SetValue("UninstallString", $"\"{uninstallerPath}\" /uninstall");
                key.SetValue("QuietUninstallString", $"\"{uninstallerPath}\" /uninstall /silent");
                key.SetValue("HelpLink", WebUrl);
                key.SetValue("URLInfoAbout", WebUrl);
                // DWORD 1 for NoModify and NoRepair hides those options in the Windows uninstall
                // list.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                
                // Estimated size in KB (~145MB)
                key.SetValue("EstimatedSize", 148000, RegistryValueKind.DWord);
            }
        }
    }

    /// <summary>
    /// Uses late-bound COM through dynamic, so no interop assembly is referenced; if the ProgID is
    /// not registered or any call throws, the method returns without a shortcut and without an
    /// error.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetPath, string workingDir, string description)
    {
        try
        {
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            
            dynamic? shell = Activator.CreateInstance(shellType);
            if (shell == null) return;
            
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = workingDir;
            shortcut.Description = description;
            shortcut.IconLocation = $"{targetPath},0";
            shortcut.Save();
        }
        catch { }
    }
}
