/*
 * Stores application settings as indented JSON in a settings.json file inside a per-user data
 * folder, and the WEB2APK_USER_DATA_DIR environment variable can point that folder somewhere else.
 * The constructor works out that folder, creates it, and loads right away, so Settings is filled
 * in as soon as the service exists. Callers change Settings in place and call Save to write it
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Website2ApkBuilder.Infrastructure.Configuration
{
    public class AppSettings
    {
        public Website2ApkBuilder.Core.Interfaces.ApplicationTheme Theme { get; set; }
        public string DefaultOutputFolder { get; set; } = string.Empty;
        public string CustomJavaHome { get; set; } = string.Empty;
        public string CustomAndroidSdkPath { get; set; } = string.Empty;
        public List<string> RecentProjects { get; set; } = new List<string>();
    }

    public class ConfigurationService : IConfigurationService
    {
        private readonly string _configPath;
        public AppSettings Settings { get; private set; } = new AppSettings();

        public ConfigurationService()
        {
            var envUserDataDir = Environment.GetEnvironmentVariable("WEB2APK_USER_DATA_DIR");
            var userDataDir = !string.IsNullOrWhiteSpace(envUserDataDir)
                ? envUserDataDir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Web2APKStudio");
            Directory.CreateDirectory(userDataDir);
            _configPath = Path.Combine(userDataDir, "settings.json");
            Load();
        }

        public void Load()
        {
            try
            {
                // A missing file leaves the current Settings untouched. JSON that deserializes to
                // null is ignored too, while any read or parse exception resets Settings to
                // defaults.
                if (File.Exists(_configPath))
                {
                    var json = File.ReadAllText(_configPath);
                    var loaded = JsonSerializer.Deserialize<AppSettings>(json);
                    if (loaded != null) Settings = loaded;
                }
            }
            catch { Settings = new AppSettings(); }
        }

        public void Save()
        {
            try
            {
                // Write errors are ignored, so an unsaved change stays in memory only until the
                // process ends.
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(Settings, options);
                File.WriteAllText(_configPath, json);
            }
            catch { }
        }
    }
}
