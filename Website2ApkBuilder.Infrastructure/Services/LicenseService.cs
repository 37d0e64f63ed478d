/*
 * Decides whether the user may export builds. Free users get a limited number of APK builds and no
 * AAB builds, and a Pro license, proved by an RSA signature supplied as the serial key, lifts both
 * limits. State is kept in two copies, a file under the user's local data folder and a binary
 * value under a current-user registry key, each holding the same DPAPI-encrypted JSON payload.
 * Loading merges both copies, keeping the higher build count and granting Pro only when a stored
 * key verifies, and rewrites them when they disagree. Build checks, build recording and activation
 * all run under one lock and save through the same anchor writer.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Linq;
using System.Runtime.InteropServices;
using Website2ApkBuilder.Core.Interfaces;
using Website2ApkBuilder.Core.Models;

namespace Website2ApkBuilder.Infrastructure.Services;

public class LicenseService : ILicenseService
{
    // Embedded Official RSA 2048-bit Public Key (XML Format) for offline cryptographic verification
    private const string RsaPublicKeyXml = "<RSAKeyValue><Modulus>msVEwVW6dwfA4K8UZIVggI4rFmh/sjWnrN4FFl+eMqIfFB4hKbd4d6NJ75mbv4TdApVjxcEoq7WGcz6DRV31sEGYU3muL6ClR3VXUFysDg2/ILD2GeGsx5fI88mJ1jbburFXoWUPItuuj/t5WECIalYUM8aO8WBgRytf+zNMH0zh+laAJNjoVHymJSSKjCHhM8tC9cgyXA3NVFDKK3EomNd/P/RhDPeoG6cPfKRF27HCffuQuO2qUKJhptwYCbcvwqzwCG8WW8OEQnhQmndjIZnHbM/BT6nzNbUY9ZFaR09LhI/T9Sz+y05iPTrQUPo8HAH4McsuOf+3XWzWgm+o0Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    // The official signed ASCII string payload
    private const string OfficialPayloadToSign = "LANNOVAN-WEB2APK-STUDIO-PRO-LIFETIME-2026";

    private const string DefaultRegistrySubKey = @"Software\LANNOVAN\Web2APKStudio";
    private const string RegistryValueName = "LicenseTicket";

    private readonly ILoggerService _logger;
    private readonly string _fileAnchorPath;
    private readonly string _registrySubKey;
    /// <summary>
    /// Guards Status and the anchors. C# lock is reentrant, so ActivateSerialKey can call
    /// LoadAndSynchronizeAnchors while it already holds the lock.
    /// </summary>
    private readonly object _syncLock = new();

    /// <summary>
    /// Each load replaces this with a new object, and RecordSuccessfulBuild changes it in place, so
    /// a reference taken before a load goes stale.
    /// </summary>
    public LicenseStatus Status { get; private set; }
    public bool IsPro => Status.IsPro;

    public event EventHandler<LicenseStatus>? LicenseChanged;

    /// <summary>
    /// Storage locations follow a fixed order of precedence: an explicit argument, then a non-blank
    /// environment variable, then the default under local application data. Construction ends by
    /// loading and merging both anchors, so Status is meaningful as soon as the constructor
    /// returns.
    /// </summary>
    public LicenseService(ILoggerService logger, string? customStorageDir = null, string? customRegistrySubKey = null)
    {
        _logger = logger;
        
        var envReg = Environment.GetEnvironmentVariable("WEB2APK_REGISTRY_KEY");
        _registrySubKey = customRegistrySubKey ?? (!string.IsNullOrWhiteSpace(envReg) ? envReg : DefaultRegistrySubKey);
        
        var envDir = Environment.GetEnvironmentVariable("WEB2APK_USER_DATA_DIR");
        var appDataFolder = customStorageDir ?? (!string.IsNullOrWhiteSpace(envDir) ? envDir : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Web2APKStudio"));
            
        Directory.CreateDirectory(appDataFolder);
        _fileAnchorPath = Path.Combine(appDataFolder, "license.bin");

        Status = new LicenseStatus();
        LoadAndSynchronizeAnchors();
    }

    /// <summary>
    /// AAB exports need Pro whatever the quota. APK exports are allowed for Pro, or while the
    /// status reports free builds remaining. On refusal, reason quotes the used and maximum counts;
    /// on success it is null.
    /// </summary>
    public bool CanBuild(BuildFormat format, out string? reason)
    {
        lock (_syncLock)
        {
            if (format == BuildFormat.Aab)
            {
                if (!Status.IsPro)
                {
                    reason = "Google Play App Bundle (AAB) export requires Web2APK Studio Pro. Please activate a Pro license to build AAB packages.";
                    return false;
                }
                reason = null;
                return true;
            }

            if (Status.IsPro)
            {
                reason = null;
                return true;
            }

            if (Status.RemainingFreeApkBuilds > 0)
            {
                reason = null;
                return true;
            }

            reason = $"Free trial quota exhausted ({Status.LifetimeSuccessfulApkBuilds}/{Status.MaxFreeApkBuilds} APK builds used). Please activate Web2APK Studio Pro to continue exporting.";
            return false;
        }
    }

    /// <summary>
    /// Counts one free APK build and saves it at once, so the quota survives restarts. Pro users
    /// and AAB builds are not counted, and the counter stops at the maximum. LicenseChanged is
    /// raised while the lock is still held, so handlers run inside it.
    /// </summary>
    public void RecordSuccessfulBuild(BuildFormat format)
    {
        lock (_syncLock)
        {
            if (Status.IsPro)
            {
                return;
            }

            if (format == BuildFormat.Apk)
            {
                if (Status.LifetimeSuccessfulApkBuilds >= Status.MaxFreeApkBuilds)
                {
                    return;
                }

                Status.LifetimeSuccessfulApkBuilds++;
                _logger.LogInfo($"Free APK build consumed. Total used: {Status.LifetimeSuccessfulApkBuilds}/{Status.MaxFreeApkBuilds} (Remaining: {Status.RemainingFreeApkBuilds})");
                SaveAnchors();
                LicenseChanged?.Invoke(this, Status);
            }
        }
    }

    /// <summary>
    /// Activation runs four steps: verify the signature, save a Pro payload to both anchors, reload
    /// from storage, then confirm the reloaded status is Pro. LicenseChanged is raised only after
    /// all four succeed. Any failure sets errorMessage and returns false.
    /// </summary>
    public bool ActivateSerialKey(string serialKey, out string? errorMessage)
    {
        if (string.IsNullOrWhiteSpace(serialKey))
        {
            errorMessage = "Serial key cannot be empty.";
            return false;
        }

        var trimmedKey = serialKey.Trim();

        lock (_syncLock)
        {
            if (!VerifyRsaSignature(trimmedKey))
            {
                errorMessage = "Invalid or unrecognized serial key. Please verify your license key and try again.";
                _logger.LogWarning("Serial key activation failed: Signature verification failed.");
                return false;
            }

            // Activation successful, store Pro anchors
            var preserveLifetimeApkBuilds = Status.LifetimeSuccessfulApkBuilds;

            var payload = new LicensePayload
            {
                IsPro = true,
                LifetimeSuccessfulApkBuilds = preserveLifetimeApkBuilds,
                LicenseKey = trimmedKey,
                ActivatedDateUtc = DateTime.UtcNow,
                TimestampUtc = DateTime.UtcNow
            };

            // Immediate verification and durable save
            bool saved = SavePayloadAnchors(payload);
            if (!saved)
            {
                errorMessage = "Failed to securely save license to local storage. Please check disk/registry permissions.";
                _logger.LogError("Failed to persist Pro license anchors during activation.");
                return false;
            }

            // Re-verify by loading from storage to ensure permanent lock-in
            LoadAndSynchronizeAnchors();
            if (!Status.IsPro)
            {
                errorMessage = "Activation persistence verification failed. License could not be validated from storage.";
                _logger.LogError("License re-validation from storage failed after save.");
                return false;
            }

            _logger.LogSuccess("Web2APK Studio Pro activated and verified permanently!");
            LicenseChanged?.Invoke(this, Status);
            errorMessage = null;
            return true;
        }
    }

    /// <summary>
    /// Cleans up a pasted key, then checks it as an RSA SHA-256 signature with PKCS#1 v1.5 padding.
    /// The signature must cover the UTF-8 bytes of the fixed payload string and verify against the
    /// embedded public key. Every parse, decode or crypto failure is logged as a warning and
    /// returns false.
    /// </summary>
    private bool VerifyRsaSignature(string keyString)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(keyString))
            {
                return false;
            }

            // Clean brackets and noise
            var cleaned = keyString.Trim().Trim('"', '\'', '`', '<', '>', '[', ']', '{', '}');

            // Mixed prefix isolation: search for W2AP-PRO
            int prefixIdx = cleaned.IndexOf("W2AP-PRO", StringComparison.OrdinalIgnoreCase);
            // Drops everything up to and including the eight-character prefix, plus any separators
            // right after it. A key pasted as "W2AP-PRO: " followed by Base64 therefore keeps only
            // the Base64 part.
            if (prefixIdx >= 0)
            {
                cleaned = cleaned.Substring(prefixIdx + 8);
                cleaned = cleaned.TrimStart('-', ':', ' ', '=');
            }

            // Strip newlines and spaces
            cleaned = cleaned.Replace("\r", "").Replace("\n", "").Replace(" ", "").Replace("\t", "");
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                return false;
            }

            byte[] signatureBytes;
            // Standard Base64 is tried first. On failure the catch retries the text as URL-safe
            // Base64, mapping '-' and '_' back to '+' and '/'.
            try
            {
                signatureBytes = Convert.FromBase64String(cleaned);
            }
            catch
            {
                // URL-safe Base64 recovery
                string urlSafe = cleaned.Replace('-', '+').Replace('_', '/');
                // Restores padding from the length. A 22-character string has remainder 2 and
                // gains "==", and a 23-character one gains "=". A remainder of 1 cannot be valid,
                // so the decode throws into the outer handler.
                int mod4 = urlSafe.Length % 4;
                if (mod4 == 2) urlSafe += "==";
                else if (mod4 == 3) urlSafe += "=";
                signatureBytes = Convert.FromBase64String(urlSafe);
            }

            byte[] payloadBytes = Encoding.UTF8.GetBytes(OfficialPayloadToSign);

            using var rsa = RSA.Create();
            rsa.FromXmlString(RsaPublicKeyXml);

            return rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Serial key format validation error: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Rebuilds Status from both anchors. The build count is the higher of the two, so deleting or
    /// rolling back one copy cannot lower it. Pro requires a stored key that verifies again on
    /// every load. The file anchor's key and activation date take priority, with the registry copy
    /// filling any gaps, and an unreadable anchor counts as absent.
    /// </summary>
    private void LoadAndSynchronizeAnchors()
    {
        lock (_syncLock)
        {
            var fileAnchor = ReadFileAnchor();
            var regAnchor = ReadRegistryAnchor();

            int highestLifetimeBuilds = 0;
            bool isPro = false;
            string? foundLicenseKey = null;
            DateTime? foundActivatedDateUtc = null;

            if (fileAnchor != null)
            {
                highestLifetimeBuilds = Math.Max(highestLifetimeBuilds, fileAnchor.LifetimeSuccessfulApkBuilds);
                if (fileAnchor.IsPro && !string.IsNullOrWhiteSpace(fileAnchor.LicenseKey))
                {
                    if (VerifyRsaSignature(fileAnchor.LicenseKey))
                    {
                        isPro = true;
                        foundLicenseKey = fileAnchor.LicenseKey;
                        foundActivatedDateUtc = fileAnchor.ActivatedDateUtc;
                    }
                    else
                    {
                        _logger.LogWarning("File anchor contains an invalid or forged Pro signature.");
                    }
                }
            }

            if (regAnchor != null)
            {
                highestLifetimeBuilds = Math.Max(highestLifetimeBuilds, regAnchor.LifetimeSuccessfulApkBuilds);
                if (regAnchor.IsPro && !string.IsNullOrWhiteSpace(regAnchor.LicenseKey))
                {
                    if (VerifyRsaSignature(regAnchor.LicenseKey))
                    {
                        isPro = true;
                        if (foundLicenseKey == null)
                        {
                            foundLicenseKey = regAnchor.LicenseKey;
                        }
                        if (foundActivatedDateUtc == null)
                        {
                            foundActivatedDateUtc = regAnchor.ActivatedDateUtc;
                        }
                    }
                    else
                    {
                        _logger.LogWarning("Registry anchor contains an invalid or forged Pro signature.");
                    }
                }
            }

            // When Pro is found but neither anchor holds an activation date, the current time is
            // used instead.
            Status = new LicenseStatus
            {
                Tier = isPro ? LicenseTier.Pro : LicenseTier.Free,
                LifetimeSuccessfulApkBuilds = highestLifetimeBuilds,
                LicenseKey = isPro ? foundLicenseKey : null,
                ActivatedDateUtc = isPro ? (foundActivatedDateUtc ?? DateTime.UtcNow) : null
            };

            if (isPro)
            {
                _logger.LogInfo($"[License] Permanent Web2APK Studio Pro license restored and signature verified.");
            }
            else
            {
                _logger.LogInfo($"[License] Free Edition active ({Status.RemainingFreeApkBuilds}/{Status.MaxFreeApkBuilds} APK builds remaining).");
            }

            // Dual-anchor de-sync healing: rewrite both anchors when one is missing or their Pro flags differ
            bool needsHealing = (fileAnchor == null && regAnchor != null) ||
                                (fileAnchor != null && regAnchor != null && fileAnchor.IsPro != regAnchor.IsPro);

            bool needsSelfHealing = (regAnchor == null && fileAnchor != null) ||
                                    (fileAnchor != null && regAnchor != null && fileAnchor.IsPro != regAnchor.IsPro);

            // Together the two flags cover exactly one anchor missing, or both present with
            // different Pro flags. The rewrite uses the merged Status, so both copies get the
            // higher count and the verified tier. Nothing is written when neither anchor exists,
            // and anchors that differ only in build count stay as they are until the next save.
            if (needsHealing || needsSelfHealing)
            {
                SaveAnchors();
            }
        }
    }

    /// <summary>
    /// Snapshots the current Status, stamped with the save time, into both anchors. Callers get no
    /// result back, and write failures are only logged.
    /// </summary>
    private void SaveAnchors()
    {
        var payload = new LicensePayload
        {
            IsPro = Status.IsPro,
            LifetimeSuccessfulApkBuilds = Status.LifetimeSuccessfulApkBuilds,
            LicenseKey = Status.LicenseKey,
            ActivatedDateUtc = Status.ActivatedDateUtc,
            TimestampUtc = DateTime.UtcNow
        };

        SavePayloadAnchors(payload);
    }

    /// <summary>
    /// Serializes the payload to compact JSON and encrypts it once with DPAPI for the current
    /// Windows user. The same bytes are written to the file and the registry value, each in its own
    /// handler so one failure does not block the other. A failure in serialization or encryption
    /// skips both writes and returns false.
    /// </summary>
    private bool SavePayloadAnchors(LicensePayload payload)
    {
        bool fileSuccess = false;
        bool regSuccess = false;

        try
        {
            var jsonOptions = new JsonSerializerOptions { WriteIndented = false };
            var payloadJson = JsonSerializer.Serialize(payload, jsonOptions);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(payloadJson);

            // Encrypt with Windows DPAPI
            byte[] encryptedBytes = DpapiHelper.Protect(payloadBytes);

            // 1. Save to File Anchor (AppData)
            try
            {
                File.WriteAllBytes(_fileAnchorPath, encryptedBytes);
                fileSuccess = true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to write license file anchor: " + ex.Message);
            }

            // 2. Save to Registry Anchor (HKCU)
            try
            {
                // CreateSubKey opens the key, or creates it and any missing parent keys, under
                // HKEY_CURRENT_USER.
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_registrySubKey);
                if (key != null)
                {
                    key.SetValue(RegistryValueName, encryptedBytes, Microsoft.Win32.RegistryValueKind.Binary);
                    regSuccess = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to write license registry anchor: " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to persist license anchors: " + ex.Message);
            return false;
        }

        // Consider the license successfully persisted if at least one durable anchor succeeds
        return fileSuccess || regSuccess;
    }

    /// <summary>
    /// Returns null for a missing or empty file and for any read, decrypt or JSON failure.
    /// LoadAndSynchronizeAnchors treats that as no anchor, so a damaged file gets rewritten from
    /// the registry copy.
    /// </summary>
    private LicensePayload? ReadFileAnchor()
    {
        try
        {
            if (!File.Exists(_fileAnchorPath))
            {
                return null;
            }

            byte[] encryptedBytes = File.ReadAllBytes(_fileAnchorPath);
            if (encryptedBytes == null || encryptedBytes.Length == 0)
            {
                return null;
            }

            byte[] decryptedBytes = DpapiHelper.Unprotect(encryptedBytes);
            var jsonStr = Encoding.UTF8.GetString(decryptedBytes);
            return JsonSerializer.Deserialize<LicensePayload>(jsonStr);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not read license file anchor: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Mirrors ReadFileAnchor. A missing key, a missing or non-binary value, or a decrypt or parse
    /// failure all give null.
    /// </summary>
    private LicensePayload? ReadRegistryAnchor()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_registrySubKey);
            var val = key?.GetValue(RegistryValueName) as byte[];
            if (val != null && val.Length > 0)
            {
                byte[] decryptedBytes = DpapiHelper.Unprotect(val);
                var jsonStr = Encoding.UTF8.GetString(decryptedBytes);
                return JsonSerializer.Deserialize<LicensePayload>(jsonStr);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not read license registry anchor: " + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// The JSON shape stored in both anchors. Property names are the stored format, so renaming one
    /// makes existing anchors load with that property's default value.
    /// </summary>
    private class LicensePayload
    {
        public bool IsPro { get; set; }
        public int LifetimeSuccessfulApkBuilds { get; set; }
        public string? LicenseKey { get; set; }
        public DateTime? ActivatedDateUtc { get; set; }
        public DateTime TimestampUtc { get; set; }
    }

    // Minimal Win32 PInvoke helper for CryptProtectData / CryptUnprotectData
    private static class DpapiHelper
    {
        /// <summary>
        /// Forbids any DPAPI prompt, so the calls either complete or fail without user interaction.
        /// </summary>
        private const int CryptProtectUiForbidden = 0x1;

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CryptProtectData(
            ref DATA_BLOB pDataIn,
            string? szDataDescr,
            IntPtr pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            ref DATA_BLOB pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CryptUnprotectData(
            ref DATA_BLOB pDataIn,
            IntPtr szDataDescr,
            IntPtr pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            ref DATA_BLOB pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Matches the Win32 DATA_BLOB layout: a byte count followed by a pointer to the bytes.
        /// </summary>
        private struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Copies the managed bytes into unmanaged memory, has DPAPI encrypt them with no extra
        /// entropy, and copies the result back. The input buffer is freed with FreeHGlobal and the
        /// system-allocated output with LocalFree, both in finally. Empty input returns an empty
        /// array without calling DPAPI.
        /// </summary>
        public static byte[] Protect(byte[] data)
        {
            if (data == null || data.Length == 0) return Array.Empty<byte>();

            var dataIn = new DATA_BLOB
            {
                cbData = data.Length,
                pbData = Marshal.AllocHGlobal(data.Length)
            };
            Marshal.Copy(data, 0, dataIn.pbData, data.Length);

            var dataOut = new DATA_BLOB();
            try
            {
                if (!CryptProtectData(ref dataIn, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, ref dataOut))
                {
                    throw new Exception("CryptProtectData failed with error " + Marshal.GetLastWin32Error());
                }

                var result = new byte[dataOut.cbData];
                Marshal.Copy(dataOut.pbData, result, 0, dataOut.cbData);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(dataIn.pbData);
                if (dataOut.pbData != IntPtr.Zero)
                {
                    LocalFree(dataOut.pbData);
                }
            }
        }

        /// <summary>
        /// Reverses Protect, and only the same Windows user can decrypt. A failure throws with the
        /// Win32 error code, which both anchor readers catch and log.
        /// </summary>
        public static byte[] Unprotect(byte[] data)
        {
            if (data == null || data.Length == 0) return Array.Empty<byte>();

            var dataIn = new DATA_BLOB
            {
                cbData = data.Length,
                pbData = Marshal.AllocHGlobal(data.Length)
            };
            Marshal.Copy(data, 0, dataIn.pbData, data.Length);

            var dataOut = new DATA_BLOB();
            try
            {
                if (!CryptUnprotectData(ref dataIn, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, ref dataOut))
                {
                    throw new Exception("CryptUnprotectData failed with error " + Marshal.GetLastWin32Error());
                }

                var result = new byte[dataOut.cbData];
                Marshal.Copy(dataOut.pbData, result, 0, dataOut.cbData);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(dataIn.pbData);
                if (dataOut.pbData != IntPtr.Zero)
                {
                    LocalFree(dataOut.pbData);
                }
            }
        }
    }
}
