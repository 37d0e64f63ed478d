using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Web2APKStudio.Services;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;
using Website2ApkBuilder.Infrastructure.Configuration;

namespace Web2APKStudio.Tests;

/// <summary>Tests that set process environment variables run one after another.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection { }

/// <summary>Stands in for LoggerService, which reads Application.Current.</summary>
public sealed class TestLogger : ILoggerService
{
    public ObservableCollection<BuildLogEntry> Entries { get; } = new();
    public void Log(string message, LogLevel level = LogLevel.Info)
    {
        lock (Entries) Entries.Add(new BuildLogEntry { Message = message, Level = level });
    }
    public void LogInfo(string message) => Log(message, LogLevel.Info);
    public void LogSuccess(string message) => Log(message, LogLevel.Success);
    public void LogWarning(string message) => Log(message, LogLevel.Warning);
    public void LogError(string message) => Log(message, LogLevel.Error);
    public void LogDebug(string message) => Log(message, LogLevel.Debug);
    public void Clear() => Entries.Clear();
    public bool Has(LogLevel level, string text)
    {
        lock (Entries) return Entries.Any(e => e.Level == level && e.Message.Contains(text));
    }
}

/// <summary>
/// A temporary folder holding the user data folder, and on request a JDK home and an Android SDK
/// laid out under their Windows tool names.
/// </summary>
public sealed class TestWorkspace : IDisposable
{
    private readonly string? _previousUserDataDir = Environment.GetEnvironmentVariable("WEB2APK_USER_DATA_DIR");
    public string Root { get; } = Directory.CreateTempSubdirectory("w2a-test-").FullName;
    public TestLogger Logger { get; } = new();

    public TestWorkspace()
    {
        Environment.SetEnvironmentVariable("WEB2APK_USER_DATA_DIR", Path.Combine(Root, "userdata"));
    }

    public string PathOf(params string[] parts) => Path.Combine(new[] { Root }.Concat(parts).ToArray());

    public string WriteFile(string relativePath, string content)
    {
        var path = PathOf(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>bin/java.exe, javac.exe, keytool.exe and jarsigner.exe link to this machine's JDK 17.</summary>
    public string CreateJdk()
    {
        var javaOnPath = OnPath("java");
        var realBin = Path.GetDirectoryName(File.ResolveLinkTarget(javaOnPath, true)?.FullName ?? javaOnPath)!;
        var home = PathOf("jdk");
        Directory.CreateDirectory(Path.Combine(home, "bin"));
        foreach (var tool in new[] { "java", "javac", "keytool", "jarsigner" })
        {
            File.CreateSymbolicLink(Path.Combine(home, "bin", tool + ".exe"), Path.Combine(realBin, tool));
        }
        return home;
    }

    /// <summary>The first file of that name in a PATH folder.</summary>
    public static string OnPath(string tool) => (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(':')
        .Select(dir => Path.Combine(dir, tool)).First(File.Exists);

    /// <summary>
    /// An SDK folder whose platform-tools/adb.exe is the adb stand-in from stubs/. With build
    /// tools, build-tools/35.0.0 and platforms/android-35 hold placeholder files under the names
    /// the build looks for.
    /// </summary>
    public string CreateSdk(bool withAdb = true, bool withBuildTools = false)
    {
        var sdk = PathOf("sdk");
        Directory.CreateDirectory(sdk);
        if (withAdb)
        {
            var adb = Path.Combine(sdk, "platform-tools", "adb.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(adb)!);
            File.CreateSymbolicLink(adb, Path.Combine(RepositoryRoot, "stubs", "adb"));
        }
        if (withBuildTools)
        {
            foreach (var placeholder in new[] { "build-tools/35.0.0/aapt2.exe", "build-tools/35.0.0/zipalign.exe", "build-tools/35.0.0/lib/d8.jar", "build-tools/35.0.0/lib/apksigner.jar", "platforms/android-35/android.jar" })
            {
                var path = Path.Combine(sdk, placeholder);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, "placeholder");
            }
        }
        return sdk;
    }

    public static string RepositoryRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Web2APKStudio.sln"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    /// <summary>The program's own container with only the logger replaced.</summary>
    public ServiceProvider BuildServices(string? javaHome = null, string? sdkPath = null)
    {
        var provider = new ServiceCollection().AddWeb2ApkStudio().AddSingleton<ILoggerService>(Logger).BuildServiceProvider();
        var settings = provider.GetRequiredService<IConfigurationService>().Settings;
        settings.CustomJavaHome = javaHome ?? string.Empty;
        settings.CustomAndroidSdkPath = sdkPath ?? string.Empty;
        return provider;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WEB2APK_USER_DATA_DIR", _previousUserDataDir);
        try { Directory.Delete(Root, true); } catch { }
    }
}
