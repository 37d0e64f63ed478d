/*
 * Holds the data models shared by the builder's core and its UI. Classes derived from
 * ObservableObject raise change notifications through SetProperty, so bindings update when a value
 * really changes. State and Availability also re-announce the read-only properties computed from
 * them. The other classes are plain result and option holders with no notifications, filled in and
 * read by the build, ADB and licensing code. A few computed members derive display text or limits
 * from the stored values: LicenseStatus quotas, device labels and BuildResult file sizes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Website2ApkBuilder.Core.Models
{
    #region Observable Base

    /// <summary>
    /// Base for every bindable model here; derived setters call SetProperty instead of assigning
    /// fields directly.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters pass nothing; explicit
        /// names are passed only for computed properties, whose own code never calls this.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the value is equal, so callers can raise dependent
        /// notifications only on a real change; setting State to Online twice notifies once.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            // Uses the type's default comparer, so strings compare by value and enums by their
            // underlying number.
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            // The field is assigned before notifying so that handlers reading the property see the
            // new value.
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    #endregion

    #region Android Device Models

    public enum AndroidDeviceState
    {
        Unknown,
        Online,
        Offline,
        Unauthorized,
        NoPermissions
    }

    public enum AndroidDeviceType
    {
        Physical,
        Emulator
    }

    /// <summary>
    /// Bindable snapshot of one device as reported by ADB; only State has computed dependents.
    /// </summary>
    public class AndroidDeviceInfo : ObservableObject
    {
        private string _serial = string.Empty;
        private string _model = string.Empty;
        private string _product = string.Empty;
        /// <summary>
        /// A new device starts as Unknown, so StateDisplay reads "Unknown" and StateColorBrushKey
        /// is ErrorBrush until State is set.
        /// </summary>
        private AndroidDeviceState _state = AndroidDeviceState.Unknown;
        private AndroidDeviceType _deviceType = AndroidDeviceType.Physical;
        private string _androidVersion = string.Empty;

        public string Serial
        {
            get => _serial;
            set => SetProperty(ref _serial, value);
        }

        public string Model
        {
            get => _model;
            set => SetProperty(ref _model, value);
        }

        public string Product
        {
            get => _product;
            set => SetProperty(ref _product, value);
        }

        public AndroidDeviceState State
        {
            get => _state;
            set
            {
                // IsOnline, StateDisplay and StateColorBrushKey have no setters of their own, so a
                // bound view would keep stale values without these re-raises.
                if (SetProperty(ref _state, value))
                {
                    OnPropertyChanged(nameof(IsOnline));
                    OnPropertyChanged(nameof(StateDisplay));
                    OnPropertyChanged(nameof(StateColorBrushKey));
                }
            }
        }

        public AndroidDeviceType DeviceType
        {
            get => _deviceType;
            set => SetProperty(ref _deviceType, value);
        }

        public string AndroidVersion
        {
            get => _androidVersion;
            set => SetProperty(ref _androidVersion, value);
        }

        /// <summary>
        /// True only for Online; Unauthorized and the other states all count as not online.
        /// </summary>
        public bool IsOnline => State == AndroidDeviceState.Online;

        /// <summary>
        /// Any state without its own arm, including Unknown, falls through to the "Unknown" text.
        /// </summary>
        public string StateDisplay => State switch
        {
            AndroidDeviceState.Online => "Online & Ready",
            AndroidDeviceState.Unauthorized => "Unauthorized (Action Required on Device)",
            AndroidDeviceState.Offline => "Offline",
            AndroidDeviceState.NoPermissions => "No Permissions",
            _ => "Unknown"
        };

        /// <summary>
        /// Returns a key name rather than a brush: Online maps to SuccessBrush, Unauthorized to
        /// WarningBrush, and Offline, NoPermissions and Unknown all to ErrorBrush.
        /// </summary>
        public string StateColorBrushKey => State switch
        {
            AndroidDeviceState.Online => "SuccessBrush",
            AndroidDeviceState.Unauthorized => "WarningBrush",
            _ => "ErrorBrush"
        };

        /// <summary>
        /// Model "X1" with serial "S1" gives "X1 (S1)"; an empty or whitespace model gives just
        /// "S1".
        /// </summary>
        public string DisplayName => !string.IsNullOrWhiteSpace(Model) ? $"{Model} ({Serial})" : Serial;
    }

    /// <summary>
    /// NotAvailable is the only value that means ADB cannot be used; the other three name where a
    /// working ADB was found.
    /// </summary>
    public enum AdbAvailabilityStatus
    {
        NotAvailable,
        BundledReady,
        ExternalSdkReady,
        SystemPathReady
    }

    /// <summary>
    /// Starts as NotAvailable with a "Checking" description, so the UI shows a pending state until
    /// a probe sets the values.
    /// </summary>
    public class AdbEnvironmentStatus : ObservableObject
    {
        private AdbAvailabilityStatus _availability = AdbAvailabilityStatus.NotAvailable;
        private string _adbPath = string.Empty;
        private string _adbVersion = string.Empty;
        private string _statusDescription = "Checking Android Debug Bridge...";

        public AdbAvailabilityStatus Availability
        {
            get => _availability;
            set
            {
                // IsAdbAvailable and AvailabilityDisplay are computed from Availability and need
                // these re-raises to refresh.
                if (SetProperty(ref _availability, value))
                {
                    OnPropertyChanged(nameof(IsAdbAvailable));
                    OnPropertyChanged(nameof(AvailabilityDisplay));
                }
            }
        }

        public string AdbPath
        {
            get => _adbPath;
            set => SetProperty(ref _adbPath, value);
        }

        public string AdbVersion
        {
            get => _adbVersion;
            set => SetProperty(ref _adbVersion, value);
        }

        public string StatusDescription
        {
            get => _statusDescription;
            set => SetProperty(ref _statusDescription, value);
        }

        /// <summary>
        /// Any of the three ready values counts as available.
        /// </summary>
        public bool IsAdbAvailable => Availability != AdbAvailabilityStatus.NotAvailable;

        public string AvailabilityDisplay => Availability switch
        {
            AdbAvailabilityStatus.BundledReady => "Bundled Platform Tools (Ready)",
            AdbAvailabilityStatus.ExternalSdkReady => "External Android SDK (Ready)",
            AdbAvailabilityStatus.SystemPathReady => "System PATH (Ready)",
            _ => "Not Installed"
        };
    }

    /// <summary>
    /// Plain result holder with no notifications; ErrorMessage is a separate field from the tool's
    /// StandardError text.
    /// </summary>
    public class AdbCommandResult
    {
        public bool Success { get; set; }
        public int ExitCode { get; set; }
        public string StandardOutput { get; set; } = string.Empty;
        public string StandardError { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// Outcome of an install; PackageName and the messages default to empty strings rather than
    /// null.
    /// </summary>
    public class AdbInstallResult
    {
        public bool Success { get; set; }
        public string PackageName { get; set; } = string.Empty;
        public string OutputMessage { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// ImagePath stays empty unless the caller fills it in.
    /// </summary>
    public class AdbScreenshotResult
    {
        public bool Success { get; set; }
        public string ImagePath { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
    }

    #endregion

    #region Build Environment & Diagnostics Models

    /// <summary>
    /// Flat bag of environment-scan results. No property here is computed from another, so
    /// IsEnvironmentReady, StatusTitle, StatusSummary and StatusColor change only when a caller
    /// sets them, and setting IsJavaInstalled alone does not change readiness.
    /// </summary>
    public class BuildEnvironmentInfo : ObservableObject
    {
        private bool _isJavaInstalled = false;
        /// <summary>
        /// "Checking..." placeholders are display text shown before a scan runs, not real version
        /// values.
        /// </summary>
        private string _javaVersion = "Checking...";
        private string _javaPath = string.Empty;

        private bool _isAndroidSdkFound = false;
        private string _androidSdkPath = string.Empty;
        private string _androidBuildToolsVersion = "Not configured";

        private bool _isGradleFound = false;
        /// <summary>
        /// Gradle defaults to a ready-looking text while IsGradleFound is still false; the two are
        /// independent fields.
        /// </summary>
        private string _gradleVersion = "Embedded Wrapper Ready";

        private string _nodeVersion = string.Empty;
        private string _nodePath = string.Empty;
        private string _nodeStatus = "Checking...";
        private bool _isNodeInstalled = false;

        private string _npmVersion = string.Empty;
        private string _npmPath = string.Empty;
        private string _npmStatus = "Checking...";
        private bool _isNpmInstalled = false;

        private bool _hasNodeWarning = false;
        private string _nodeWarningMessage = string.Empty;

        private bool _isEnvironmentReady = false;

        // ADB Status
        private bool _isAdbAvailable = false;
        private string _adbVersion = string.Empty;
        private string _adbPath = string.Empty;
        private string _adbStatus = "Checking...";
        /// <summary>
        /// These ADB fields are separate copies from AdbEnvironmentStatus; nothing in this class
        /// links the two.
        /// </summary>
        private int _connectedDeviceCount = 0;

        private string _statusTitle = "Checking Environment...";
        private string _statusSummary = "Scanning JDK & Android SDK";
        /// <summary>
        /// The colour is stored as a hex string, not a brush, and starts at the amber shade used
        /// for the checking state.
        /// </summary>
        private string _statusColor = "#F59E0B";

        public bool IsNodeInstalled
        {
            get => _isNodeInstalled;
            set => SetProperty(ref _isNodeInstalled, value);
        }

        public string NodeVersion
        {
            get => _nodeVersion;
            set => SetProperty(ref _nodeVersion, value);
        }

        public string NodePath
        {
            get => _nodePath;
            set => SetProperty(ref _nodePath, value);
        }

        public string NodeStatus
        {
            get => _nodeStatus;
            set => SetProperty(ref _nodeStatus, value);
        }

        public bool IsNpmInstalled
        {
            get => _isNpmInstalled;
            set => SetProperty(ref _isNpmInstalled, value);
        }

        public string NpmVersion
        {
            get => _npmVersion;
            set => SetProperty(ref _npmVersion, value);
        }

        public string NpmPath
        {
            get => _npmPath;
            set => SetProperty(ref _npmPath, value);
        }

        public string NpmStatus
        {
            get => _npmStatus;
            set => SetProperty(ref _npmStatus, value);
        }

        public bool HasNodeWarning
        {
            get => _hasNodeWarning;
            set => SetProperty(ref _hasNodeWarning, value);
        }

        public string NodeWarningMessage
        {
            get => _nodeWarningMessage;
            set => SetProperty(ref _nodeWarningMessage, value);
        }

        /// <summary>
        /// Constant read-only text with no backing field, so it never raises a change notification.
        /// </summary>
        public string NodeInstallGuidanceUrl => "https://nodejs.org/";

        public bool IsJavaInstalled
        {
            get => _isJavaInstalled;
            set => SetProperty(ref _isJavaInstalled, value);
        }

        public string JavaVersion
        {
            get => _javaVersion;
            set => SetProperty(ref _javaVersion, value);
        }

        public string JavaPath
        {
            get => _javaPath;
            set => SetProperty(ref _javaPath, value);
        }

        public bool IsAndroidSdkFound
        {
            get => _isAndroidSdkFound;
            set => SetProperty(ref _isAndroidSdkFound, value);
        }

        public string AndroidSdkPath
        {
            get => _androidSdkPath;
            set => SetProperty(ref _androidSdkPath, value);
        }

        public string AndroidBuildToolsVersion
        {
            get => _androidBuildToolsVersion;
            set => SetProperty(ref _androidBuildToolsVersion, value);
        }

        public bool IsGradleFound
        {
            get => _isGradleFound;
            set => SetProperty(ref _isGradleFound, value);
        }

        public string GradleVersion
        {
            get => _gradleVersion;
            set => SetProperty(ref _gradleVersion, value);
        }

        public bool IsEnvironmentReady
        {
            get => _isEnvironmentReady;
            set => SetProperty(ref _isEnvironmentReady, value);
        }

        public bool IsAdbAvailable
        {
            get => _isAdbAvailable;
            set => SetProperty(ref _isAdbAvailable, value);
        }

        public string AdbVersion
        {
            get => _adbVersion;
            set => SetProperty(ref _adbVersion, value);
        }

        public string AdbPath
        {
            get => _adbPath;
            set => SetProperty(ref _adbPath, value);
        }

        public string AdbStatus
        {
            get => _adbStatus;
            set => SetProperty(ref _adbStatus, value);
        }

        public int ConnectedDeviceCount
        {
            get => _connectedDeviceCount;
            set => SetProperty(ref _connectedDeviceCount, value);
        }

        public string StatusTitle
        {
            get => _statusTitle;
            set => SetProperty(ref _statusTitle, value);
        }

        public string StatusSummary
        {
            get => _statusSummary;
            set => SetProperty(ref _statusSummary, value);
        }

        public string StatusColor
        {
            get => _statusColor;
            set => SetProperty(ref _statusColor, value);
        }
    }

    #endregion

    #region License & Monetization Models

    public enum LicenseTier
    {
        Free,
        Pro
    }

    /// <summary>
    /// Plain holder for the license tier and free-build quota; its limits are computed on each
    /// read.
    /// </summary>
    public class LicenseStatus
    {
        public LicenseTier Tier { get; set; } = LicenseTier.Free;
        public int MaxFreeApkBuilds { get; set; } = 2;
        public int LifetimeSuccessfulApkBuilds { get; set; } = 0;
        /// <summary>
        /// Clamped at zero: with a maximum of 2 and 3 builds used, the result is 0, not -1.
        /// </summary>
        public int RemainingFreeApkBuilds => Math.Max(0, MaxFreeApkBuilds - LifetimeSuccessfulApkBuilds);
        public bool IsPro => Tier == LicenseTier.Pro;
        /// <summary>
        /// Pro always passes regardless of the count; a Free license with 2 allowed and 1 used has
        /// 1 left and passes.
        /// </summary>
        public bool CanBuildApk => IsPro || RemainingFreeApkBuilds > 0;
        /// <summary>
        /// AAB output has no free quota; only Pro permits it.
        /// </summary>
        public bool CanBuildAab => IsPro;

        /// <summary>
        /// Key, user and activation time are nullable and are not checked here; the tier alone
        /// decides IsPro.
        /// </summary>
        public string? LicenseKey { get; set; }
        public string? RegisteredUser { get; set; }
        public DateTime? ActivatedDateUtc { get; set; }
    }

    #endregion

    #region Progress & Log Models

    /// <summary>
    /// Percentage is stored as given, with no clamping to a 0 to 100 range.
    /// </summary>
    public class BuildProgressReport
    {
        public int Percentage { get; set; }
        public string CurrentTask { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;

        public BuildProgressReport(int percentage, string currentTask, string details = "")
        {
            Percentage = percentage;
            CurrentTask = currentTask;
            Details = details;
        }
    }

    public class BuildLogEntry
    {
        /// <summary>
        /// Defaults to local time at construction, unlike ActivatedDateUtc, which is named as UTC.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        /// <summary>
        /// A 24-hour clock with milliseconds, such as 14:03:07.250; the date is dropped.
        /// </summary>
        public string FormattedTimestamp => Timestamp.ToString("HH:mm:ss.fff");
        public LogLevel Level { get; set; }
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Gives a line like "[14:03:07.250] [Level] message", with the level written by its enum
        /// name.
        /// </summary>
        public override string ToString() => $"[{FormattedTimestamp}] [{Level}] {Message}";
    }

    #endregion

    #region Build Results & Keystore Models

    /// <summary>
    /// Plain summary of one finished or failed build.
    /// </summary>
    public class BuildResult
    {
        public bool Success { get; set; }
        public string OutputPath { get; set; } = string.Empty;
        public string PackageName { get; set; } = string.Empty;
        public string VersionName { get; set; } = string.Empty;
        public int VersionCode { get; set; }
        public BuildFormat Format { get; set; }
        public bool IsSigned { get; set; }
        public long FileSizeBytes { get; set; }
        /// <summary>
        /// With binary steps of 1024: 512 gives "512 B", 1536 gives "1.5 KB", and 5,242,880 gives
        /// "5.00 MB". 1,048,575 stays below the MB limit and rounds to "1024.0 KB". The decimal
        /// separator follows the current culture.
        /// </summary>
        public string FormattedFileSize
        {
            get
            {
                if (FileSizeBytes < 1024) return $"{FileSizeBytes} B";
                if (FileSizeBytes < 1024 * 1024) return $"{FileSizeBytes / 1024.0:F1} KB";
                return $"{FileSizeBytes / (1024.0 * 1024.0):F2} MB";
            }
        }
        public TimeSpan Duration { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        /// <summary>
        /// Get-only and created with the object, so these lists are never null and can only be
        /// added to, not replaced.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();
        public List<string> LogOutput { get; } = new List<string>();
        public string SigningSchemeSummary { get; set; } = string.Empty;
    }

    /// <summary>
    /// Inputs for creating a signing keystore; the name fields hold filler defaults and both
    /// passwords start empty, so a caller must supply them.
    /// </summary>
    public class KeystoreGenerationOptions
    {
        public string OutputPath { get; set; } = string.Empty;
        public string Alias { get; set; } = "key0";
        public string KeystorePassword { get; set; } = string.Empty;
        public string KeyPassword { get; set; } = string.Empty;
        /// <summary>
        /// Measured in years, with a default of 25; no range check is made here.
        /// </summary>
        public int ValidityYears { get; set; } = 25;
        public string CommonName { get; set; } = "Android Developer";
        public string Organization { get; set; } = "Example Organization";
        public string OrganizationalUnit { get; set; } = "Development";
        public string City { get; set; } = "Austin";
        public string State { get; set; } = "TX";
        public string CountryCode { get; set; } = "US";
    }

    #endregion
}
