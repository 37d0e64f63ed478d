/*
 * Holds every setting of one website-to-APK project as an observable model: the source (URL or
 * local HTML folder), app identity and version, SDK levels, splash screen and colors, WebView
 * behavior, native toolbar, link handling, signing, ads, push notifications, permissions and build
 * output. Each scalar setting pairs a private backing field with a property whose setter passes
 * the new value to SetProperty, inherited from ObservableObject. SelectedPermissions is the one
 * collection, and it is a plain auto-property. Defaults sit on the field initializers. Two setters
 * and one getter rewrite out-of-range or blank values, and each setter looks only at its own
 * value.
 */
using System.Collections.ObjectModel;

namespace Website2ApkBuilder.Core.Models
{
    public class ProjectConfiguration : ObservableObject
    {
        // --- General ---
        private string _projectName = "MyWebProject";
        public string ProjectName { get => _projectName; set => SetProperty(ref _projectName, value); }

        private string _projectFilePath = string.Empty;
        public string ProjectFilePath { get => _projectFilePath; set => SetProperty(ref _projectFilePath, value); }

        private WebsiteSourceType _sourceType;
        /// <summary>
        /// Starts at WebsiteSourceType's zero value because the field has no initializer. WebUrl
        /// and LocalHtmlDirectory are both kept whatever the type is, so switching the type does
        /// not clear the other source.
        /// </summary>
        public WebsiteSourceType SourceType { get => _sourceType; set => SetProperty(ref _sourceType, value); }

        private string _webUrl = "https://ustoreapp.example";
        /// <summary>
        /// The default is a placeholder URL. The setter does no scheme or format check, and
        /// HttpsOnly is a separate flag that this property does not consult.
        /// </summary>
        public string WebUrl { get => _webUrl; set => SetProperty(ref _webUrl, value); }

        private string _localHtmlDirectory = string.Empty;
        public string LocalHtmlDirectory { get => _localHtmlDirectory; set => SetProperty(ref _localHtmlDirectory, value); }

        private string _localHtmlEntryPoint = "index.html";
        /// <summary>
        /// The getter falls back to "index.html" when the stored value is null, empty or
        /// whitespace, while the setter stores what it is given. For example, setting "  " keeps "
        /// " in the field but reads back as "index.html", so readers never see a blank entry point.
        /// </summary>
        public string LocalHtmlEntryPoint { get => string.IsNullOrWhiteSpace(_localHtmlEntryPoint) ? "index.html" : _localHtmlEntryPoint; set => SetProperty(ref _localHtmlEntryPoint, value); }

        private bool _requireInternetAccess = true;
        /// <summary>
        /// Defaults to true, matching the INTERNET permission in the initial SelectedPermissions
        /// list. The two are not linked, so changing one leaves the other as it was.
        /// </summary>
        public bool RequireInternetAccess { get => _requireInternetAccess; set => SetProperty(ref _requireInternetAccess, value); }

        private string _detectedFramework = "Static HTML5";
        /// <summary>
        /// Its "Static HTML5" default is the same text as the default of
        /// FrameworkDetectionResult.FrameworkName. This property is a plain string, not the
        /// WebFrameworkType enum.
        /// </summary>
        public string DetectedFramework { get => _detectedFramework; set => SetProperty(ref _detectedFramework, value); }

        private string _appTitle = "Web2APK App";
        public string AppTitle { get => _appTitle; set => SetProperty(ref _appTitle, value); }

        private string _packageName = "com.lannovan.web2apk";
        /// <summary>
        /// Default reverse-domain package name; the setter does no format check.
        /// </summary>
        public string PackageName { get => _packageName; set => SetProperty(ref _packageName, value); }

        private string _versionName = "1.0.0";
        public string VersionName { get => _versionName; set => SetProperty(ref _versionName, value); }

        private int _versionCode = 1;
        /// <summary>
        /// Any int is stored as given, zero and negative included, unlike the two SDK levels below.
        /// </summary>
        public int VersionCode { get => _versionCode; set => SetProperty(ref _versionCode, value); }

        private int _minSdkVersion = 24;
        /// <summary>
        /// Non-positive input is replaced by 24 before SetProperty: setting 0 or -3 stores 24,
        /// while any positive number, such as 19 or 40, is stored as given. It is not compared with
        /// TargetSdkVersion here.
        /// </summary>
        public int MinSdkVersion { get => _minSdkVersion; set => SetProperty(ref _minSdkVersion, value <= 0 ? 24 : value); }

        private int _targetSdkVersion = 35;
        /// <summary>
        /// Same rule as MinSdkVersion, with 35 as the fallback: 0 becomes 35 and 34 stays 34.
        /// </summary>
        public int TargetSdkVersion { get => _targetSdkVersion; set => SetProperty(ref _targetSdkVersion, value <= 0 ? 35 : value); }

        private AppOrientation _orientation = AppOrientation.Portrait;
        public AppOrientation Orientation { get => _orientation; set => SetProperty(ref _orientation, value); }

        private string _appIconPath = string.Empty;
        public string AppIconPath { get => _appIconPath; set => SetProperty(ref _appIconPath, value); }

        private SplashScreenType _splashType;
        /// <summary>
        /// Starts at SplashScreenType's zero value. SplashImagePath and SplashDurationMs keep their
        /// values whatever splash type is chosen.
        /// </summary>
        public SplashScreenType SplashType { get => _splashType; set => SetProperty(ref _splashType, value); }

        private string _splashImagePath = string.Empty;
        public string SplashImagePath { get => _splashImagePath; set => SetProperty(ref _splashImagePath, value); }

        private int _splashDurationMs = 2000;
        /// <summary>
        /// Milliseconds, 2000 by default. The value is stored without a range check, so 0 or
        /// negative values pass through unchanged.
        /// </summary>
        public int SplashDurationMs { get => _splashDurationMs; set => SetProperty(ref _splashDurationMs, value); }

        private string _primaryColor = "#6366F1";
        /// <summary>
        /// The color defaults are "#RRGGBB" hex strings, but the setters do not parse them, so any
        /// string is kept as given.
        /// </summary>
        public string PrimaryColor { get => _primaryColor; set => SetProperty(ref _primaryColor, value); }

        private string _darkColor = "#4F46E5";
        public string DarkColor { get => _darkColor; set => SetProperty(ref _darkColor, value); }

        private string _lightColor = "#818CF8";
        public string LightColor { get => _lightColor; set => SetProperty(ref _lightColor, value); }

        private string _statusBarColor = "#1E1E24";
        public string StatusBarColor { get => _statusBarColor; set => SetProperty(ref _statusBarColor, value); }

        private string _toolbarColor = "#6366F1";
        public string ToolbarColor { get => _toolbarColor; set => SetProperty(ref _toolbarColor, value); }

        private string _navigationBarColor = "#18181B";
        public string NavigationBarColor { get => _navigationBarColor; set => SetProperty(ref _navigationBarColor, value); }

        // --- WebView Settings ---
        private bool _zoomEnabled = true;
        /// <summary>
        /// ZoomEnabled, ZoomButtons and PinchGestureZoom are independent flags; turning ZoomEnabled
        /// off does not reset the other two.
        /// </summary>
        public bool ZoomEnabled { get => _zoomEnabled; set => SetProperty(ref _zoomEnabled, value); }

        private bool _zoomButtons;
        public bool ZoomButtons { get => _zoomButtons; set => SetProperty(ref _zoomButtons, value); }

        private bool _pinchGestureZoom = true;
        public bool PinchGestureZoom { get => _pinchGestureZoom; set => SetProperty(ref _pinchGestureZoom, value); }

        private bool _scrollbarsEnabled = true;
        public bool ScrollbarsEnabled { get => _scrollbarsEnabled; set => SetProperty(ref _scrollbarsEnabled, value); }

        private bool _textSelectionEnabled = true;
        public bool TextSelectionEnabled { get => _textSelectionEnabled; set => SetProperty(ref _textSelectionEnabled, value); }

        private bool _longClickEnabled = true;
        public bool LongClickEnabled { get => _longClickEnabled; set => SetProperty(ref _longClickEnabled, value); }

        private bool _desktopMode;
        public bool DesktopMode { get => _desktopMode; set => SetProperty(ref _desktopMode, value); }

        private bool _pullToRefresh = true;
        public bool PullToRefresh { get => _pullToRefresh; set => SetProperty(ref _pullToRefresh, value); }

        private bool _showLoadingIndicator = true;
        public bool ShowLoadingIndicator { get => _showLoadingIndicator; set => SetProperty(ref _showLoadingIndicator, value); }

        private bool _crossOriginCors = true;
        public bool CrossOriginCors { get => _crossOriginCors; set => SetProperty(ref _crossOriginCors, value); }

        private bool _fileUploadEnabled = true;
        public bool FileUploadEnabled { get => _fileUploadEnabled; set => SetProperty(ref _fileUploadEnabled, value); }

        private bool _cameraAccessEnabled = true;
        public bool CameraAccessEnabled { get => _cameraAccessEnabled; set => SetProperty(ref _cameraAccessEnabled, value); }

        private bool _formDataAutoSave = true;
        public bool FormDataAutoSave { get => _formDataAutoSave; set => SetProperty(ref _formDataAutoSave, value); }

        private WebViewCacheMode _cacheMode;
        /// <summary>
        /// No initializer, so the cache mode starts at WebViewCacheMode's zero value.
        /// </summary>
        public WebViewCacheMode CacheMode { get => _cacheMode; set => SetProperty(ref _cacheMode, value); }

        private bool _geolocationPrompt = true;
        public bool GeolocationPrompt { get => _geolocationPrompt; set => SetProperty(ref _geolocationPrompt, value); }

        private bool _popupBlocker = true;
        public bool PopupBlocker { get => _popupBlocker; set => SetProperty(ref _popupBlocker, value); }

        private bool _httpsOnly;
        public bool HttpsOnly { get => _httpsOnly; set => SetProperty(ref _httpsOnly, value); }

        private string _customUserAgent = string.Empty;
        public string CustomUserAgent { get => _customUserAgent; set => SetProperty(ref _customUserAgent, value); }

        private bool _javaScriptBridgeEnabled = true;
        public bool JavaScriptBridgeEnabled { get => _javaScriptBridgeEnabled; set => SetProperty(ref _javaScriptBridgeEnabled, value); }

        // --- Native Toolbar ---
        private bool _showNativeToolbar = true;
        /// <summary>
        /// ShowNativeToolbar, LiveToolbarTitle and ShowHomeButton are separate flags; hiding the
        /// toolbar leaves the other two as they were.
        /// </summary>
        public bool ShowNativeToolbar { get => _showNativeToolbar; set => SetProperty(ref _showNativeToolbar, value); }

        private bool _liveToolbarTitle = true;
        public bool LiveToolbarTitle { get => _liveToolbarTitle; set => SetProperty(ref _liveToolbarTitle, value); }

        private bool _showHomeButton;
        public bool ShowHomeButton { get => _showHomeButton; set => SetProperty(ref _showHomeButton, value); }

        private bool _showAboutInNavigation = true;
        public bool ShowAboutInNavigation { get => _showAboutInNavigation; set => SetProperty(ref _showAboutInNavigation, value); }

        private bool _confirmOnExit = true;
        public bool ConfirmOnExit { get => _confirmOnExit; set => SetProperty(ref _confirmOnExit, value); }

        private string _exitPromptMessage = "Press back again to exit";
        /// <summary>
        /// Stored independently of ConfirmOnExit, so turning confirmation off keeps the message.
        /// </summary>
        public string ExitPromptMessage { get => _exitPromptMessage; set => SetProperty(ref _exitPromptMessage, value); }

        // --- Link Handling ---
        private bool _openExternalLinksInBrowser = true;
        public bool OpenExternalLinksInBrowser { get => _openExternalLinksInBrowser; set => SetProperty(ref _openExternalLinksInBrowser, value); }

        private string _allowedExternalUrlPatterns = string.Empty;
        /// <summary>
        /// One string, empty by default; the setter keeps it whole and does no splitting or pattern
        /// checking.
        /// </summary>
        public string AllowedExternalUrlPatterns { get => _allowedExternalUrlPatterns; set => SetProperty(ref _allowedExternalUrlPatterns, value); }

        private bool _deepLinkingEnabled;
        public bool DeepLinkingEnabled { get => _deepLinkingEnabled; set => SetProperty(ref _deepLinkingEnabled, value); }

        // --- Security / Signing ---
        private SigningMode _signingMode;
        /// <summary>
        /// Starts at SigningMode's zero value. The custom keystore fields below keep their values
        /// under any mode.
        /// </summary>
        public SigningMode SigningMode { get => _signingMode; set => SetProperty(ref _signingMode, value); }

        private string _customKeystorePath = string.Empty;
        public string CustomKeystorePath { get => _customKeystorePath; set => SetProperty(ref _customKeystorePath, value); }

        private string _keystorePassword = string.Empty;
        /// <summary>
        /// KeystorePassword and KeyPassword start empty and are held as ordinary strings; KeyAlias
        /// alone has a non-empty default, "key0".
        /// </summary>
        public string KeystorePassword { get => _keystorePassword; set => SetProperty(ref _keystorePassword, value); }

        private string _keyAlias = "key0";
        public string KeyAlias { get => _keyAlias; set => SetProperty(ref _keyAlias, value); }

        private string _keyPassword = string.Empty;
        public string KeyPassword { get => _keyPassword; set => SetProperty(ref _keyPassword, value); }

        private bool _zipAlignEnabled = true;
        public bool ZipAlignEnabled { get => _zipAlignEnabled; set => SetProperty(ref _zipAlignEnabled, value); }

        private bool _v1Signature = true;
        public bool V1Signature { get => _v1Signature; set => SetProperty(ref _v1Signature, value); }

        private bool _v2Signature = true;
        public bool V2Signature { get => _v2Signature; set => SetProperty(ref _v2Signature, value); }

        private bool _v3Signature = true;
        /// <summary>
        /// The V1, V2 and V3 signature flags all default to true and are independent booleans.
        /// </summary>
        public bool V3Signature { get => _v3Signature; set => SetProperty(ref _v3Signature, value); }

        // --- Ads / Monetization ---
        private bool _adMobEnabled;
        /// <summary>
        /// Off by default. The ad IDs below start empty and keep their values when ads are turned
        /// off.
        /// </summary>
        public bool AdMobEnabled { get => _adMobEnabled; set => SetProperty(ref _adMobEnabled, value); }

        private string _adMobAppId = string.Empty;
        public string AdMobAppId { get => _adMobAppId; set => SetProperty(ref _adMobAppId, value); }

        private string _bannerAdUnitId = string.Empty;
        public string BannerAdUnitId { get => _bannerAdUnitId; set => SetProperty(ref _bannerAdUnitId, value); }

        private string _interstitialAdUnitId = string.Empty;
        public string InterstitialAdUnitId { get => _interstitialAdUnitId; set => SetProperty(ref _interstitialAdUnitId, value); }

        private int _interstitialIntervalSeconds = 60;
        /// <summary>
        /// Seconds, 60 by default; any int is stored, zero and negative included.
        /// </summary>
        public int InterstitialIntervalSeconds { get => _interstitialIntervalSeconds; set => SetProperty(ref _interstitialIntervalSeconds, value); }

        private bool _nonPersonalizedAdsGdpr = true;
        public bool NonPersonalizedAdsGdpr { get => _nonPersonalizedAdsGdpr; set => SetProperty(ref _nonPersonalizedAdsGdpr, value); }

        // --- Push Notifications ---
        private bool _pushEnabled;
        public bool PushEnabled { get => _pushEnabled; set => SetProperty(ref _pushEnabled, value); }

        private PushProvider _pushProvider;
        /// <summary>
        /// Starts at PushProvider's zero value. The OneSignal fields keep their values whichever
        /// provider is chosen.
        /// </summary>
        public PushProvider PushProvider { get => _pushProvider; set => SetProperty(ref _pushProvider, value); }

        private string _oneSignalAppId = string.Empty;
        public string OneSignalAppId { get => _oneSignalAppId; set => SetProperty(ref _oneSignalAppId, value); }

        private string _oneSignalRestApiKey = string.Empty;
        public string OneSignalRestApiKey { get => _oneSignalRestApiKey; set => SetProperty(ref _oneSignalRestApiKey, value); }

        private string _notificationIconPath = string.Empty;
        public string NotificationIconPath { get => _notificationIconPath; set => SetProperty(ref _notificationIconPath, value); }

        private bool _askPermissionOnStart = true;
        public bool AskPermissionOnStart { get => _askPermissionOnStart; set => SetProperty(ref _askPermissionOnStart, value); }

        /// <summary>
        /// Unlike the other settings, this is an auto-property, so assigning a new collection
        /// bypasses SetProperty; items change in place through the ObservableCollection itself. The
        /// initializer runs per instance, so each project gets its own list of three permissions:
        /// INTERNET, ACCESS_NETWORK_STATE and VIBRATE.
        /// </summary>
        public ObservableCollection<string> SelectedPermissions { get; set; } = new ObservableCollection<string>
        {
            "android.permission.INTERNET",
            "android.permission.ACCESS_NETWORK_STATE",
            "android.permission.VIBRATE"
        };

        // --- Build ---
        private BuildFormat _buildFormat;
        /// <summary>
        /// No initializer, so BuildFormat starts at its enum's zero value, while BuildVariant below
        /// is set explicitly to Release.
        /// </summary>
        public BuildFormat BuildFormat { get => _buildFormat; set => SetProperty(ref _buildFormat, value); }

        private BuildVariant _buildVariant = BuildVariant.Release;
        public BuildVariant BuildVariant { get => _buildVariant; set => SetProperty(ref _buildVariant, value); }

        private string _outputDirectory = string.Empty;
        public string OutputDirectory { get => _outputDirectory; set => SetProperty(ref _outputDirectory, value); }
    }
}
