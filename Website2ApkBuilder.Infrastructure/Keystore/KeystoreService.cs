/*
 * Wraps the JDK keytool command-line program to create and inspect Java keystores for signing
 * Android packages. Each public method finds keytool through GetKeytoolPath and builds an argument
 * array. It then runs keytool as a hidden child process with redirected output. Success is judged
 * from the exit code or from whether the keystore file now exists. GetOrCreateDebugKeystore reuses
 * one fixed debug keystore under the user's local application data folder, while
 * GenerateKeystoreAsync checks the caller's options before producing a release keystore, and
 * problems are reported through the logger rather than thrown.
 */
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;

namespace Website2ApkBuilder.Infrastructure.Keystore;

public class KeystoreService : IKeystoreService
{
    private readonly IEnvironmentDiagnosticService _diagnosticService;
    private readonly ILoggerService _logger;

    public KeystoreService(IEnvironmentDiagnosticService diagnosticService, ILoggerService logger)
    {
        _diagnosticService = diagnosticService;
        _logger = logger;
    }

    /// <summary>
    /// Tries three places in order and the first hit wins: keytool.exe beside the java executable
    /// reported by the environment diagnostics, then a fixed JDK install location, then the bare
    /// file name. The bare name is resolved against the system search path when the process starts,
    /// and fails there if no such program exists.
    /// </summary>
    private string GetKeytoolPath()
    {
        var javaPath = _diagnosticService.EnvironmentInfo.JavaPath;
        if (!string.IsNullOrWhiteSpace(javaPath) && File.Exists(javaPath))
        {
            var binDir = Path.GetDirectoryName(javaPath);
            if (!string.IsNullOrEmpty(binDir))
            {
                var keytool = Path.Combine(binDir, "keytool.exe");
                if (File.Exists(keytool))
                {
                    return keytool;
                }
            }
        }

        var customKeytool = @"C:\Program Files\Eclipse Adoptium\jdk-17.0.20.101-hotspot\bin\keytool.exe";
        if (File.Exists(customKeytool))
        {
            return customKeytool;
        }

        return "keytool.exe";
    }

    /// <summary>
    /// Returns the path of the shared debug keystore and creates it with keytool on first use. An
    /// existing file is returned untouched, so its alias and passwords are whatever the first run
    /// wrote. The path is returned even when creation fails or times out, so callers cannot assume
    /// the file exists.
    /// </summary>
    public string GetOrCreateDebugKeystore()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var keystoreDir = Path.Combine(localAppData, "Web2APKStudio", "keystores");
        Directory.CreateDirectory(keystoreDir);
        var debugKeystorePath = Path.Combine(keystoreDir, "debug.keystore");

        if (File.Exists(debugKeystorePath))
        {
            return debugKeystorePath;
        }

        var keytoolPath = GetKeytoolPath();
        var dname = "CN=Android Debug,OU=Web2APK Studio,O=LANNOVAN,C=US";
        // The fixed alias and store and key passwords follow the usual Android debug signing
        // setup, and 10000 days of validity is roughly 27 years.
        var arguments = new[] { "-genkeypair", "-v", "-keystore", debugKeystorePath, "-alias", "androiddebugkey", "-storepass", "android", "-keypass", "android", "-keyalg", "RSA", "-keysize", "2048", "-validity", "10000", "-dname", dname };

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = keytoolPath,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            // ArgumentList passes each value as its own argument, so paths and distinguished names
            // that contain spaces or commas need no manual quoting.
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var proc = Process.Start(startInfo);
            // Waits at most 10 seconds, then moves on. The file existence check below decides the
            // outcome, whether or not keytool has finished.
            proc?.WaitForExit(10000);
            if (File.Exists(debugKeystorePath))
            {
                _logger.LogSuccess($"Created default Android debug keystore: {debugKeystorePath}");
                return debugKeystorePath;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError($"Failed to generate debug keystore: {ex.Message}");
        }

        return debugKeystorePath;
    }

    /// <summary>
    /// Checks the options, then runs keytool -genkeypair for a 2048-bit RSA key. Returns true only
    /// when keytool exits with code 0 and the output file exists. Every validation failure, keytool
    /// error or launch exception is logged and turned into false instead of propagating.
    /// </summary>
    public async Task<bool> GenerateKeystoreAsync(KeystoreGenerationOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.OutputPath))
        {
            _logger.LogError("Keystore generation failed: Output path is required.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(options.Alias))
        {
            _logger.LogError("Keystore generation failed: Key alias is required.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(options.KeystorePassword) || options.KeystorePassword.Length < 6)
        {
            _logger.LogError("Keystore generation failed: Keystore password must be at least 6 characters.");
            return false;
        }

        // A blank key password falls back to the keystore password, so one password protects both
        // the store and the key entry.
        var keyPassword = string.IsNullOrWhiteSpace(options.KeyPassword) ? options.KeystorePassword : options.KeyPassword;

        // A bare file name has no directory part, so nothing is created here and keytool writes
        // relative to the working directory.
        var outputDir = Path.GetDirectoryName(options.OutputPath);
        if (!string.IsNullOrEmpty(outputDir))
        {
            Directory.CreateDirectory(outputDir);
        }

        var keytoolPath = GetKeytoolPath();
        // Years are clamped to at least 1 and counted as 365 days each, ignoring leap days: 25
        // years gives 9125 days, and 0 or a negative value gives 365.
        var validityDays = Math.Max(1, options.ValidityYears) * 365;
        // Commas, plus and equals signs and the name's other special characters are escaped with a
        // backslash, so "Acme, Inc." stays one organization name.
        static string Dn(string? value) => System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, @"[,+=""\\<>;]", @"\$0");
        var dname = $"CN={Dn(options.CommonName)},OU={Dn(options.OrganizationalUnit)},O={Dn(options.Organization)},L={Dn(options.City)},ST={Dn(options.State)},C={Dn(options.CountryCode)}";

        _logger.LogInfo($"Generating production RSA 2048-bit keystore: {Path.GetFileName(options.OutputPath)} (alias: {options.Alias})");

        var arguments = new[] { "-genkeypair", "-v", "-keystore", options.OutputPath, "-alias", options.Alias, "-storepass", options.KeystorePassword, "-keypass", keyPassword, "-keyalg", "RSA", "-keysize", "2048", "-validity", validityDays.ToString(), "-dname", dname };

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = keytoolPath,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            foreach (var argument in arguments)
            {
                // A null option value becomes an empty argument, which keeps keytool's flag and
                // value pairs aligned.
                startInfo.ArgumentList.Add(argument ?? string.Empty);
            }

            using var proc = Process.Start(startInfo);
            if (proc == null) return false;

            // Both streams are collected so the error log can show keytool's own messages. The
            // exit code is read only after the process has ended.
            var stderr = await proc.StandardError.ReadToEndAsync();
            var stdout = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();

            if (proc.ExitCode == 0 && File.Exists(options.OutputPath))
            {
                _logger.LogSuccess($"Keystore generated successfully: {options.OutputPath}");
                return true;
            }

            _logger.LogError($"Keytool generation error: {stderr} {stdout}");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Keystore generation process failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Runs keytool -list and treats exit code 0 as proof that the store opens with the given
    /// password and holds the alias. A missing file is logged, while launch failures and other
    /// exceptions return false silently.
    /// </summary>
    public async Task<bool> ValidateKeystoreAsync(string keystorePath, string password, string alias, string keyPassword)
    {
        if (!File.Exists(keystorePath))
        {
            _logger.LogError($"Keystore file does not exist: {keystorePath}");
            return false;
        }

        var keytoolPath = GetKeytoolPath();
        var arguments = new[] { "-list", "-keystore", keystorePath, "-alias", alias, "-storepass", password };

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = keytoolPath,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument ?? string.Empty);
            }

            using var proc = Process.Start(startInfo);
            if (proc == null) return false;

            await proc.WaitForExitAsync();
            return proc.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
