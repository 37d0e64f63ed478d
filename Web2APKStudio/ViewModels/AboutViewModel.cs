namespace Web2APKStudio.ViewModels;

/// <summary>
/// About page: the product name, its version and what it does.
/// </summary>
public class AboutViewModel : ViewModelBase
{
    public string Version => typeof(AboutViewModel).Assembly.GetName().Version?.ToString(3) ?? string.Empty;
    public string Description => "Turns a website URL or a local HTML/ZIP site into a signed Android APK or AAB through the Android SDK and a JDK, and tests it on devices through ADB.";

    public AboutViewModel()
    {
        Title = "About Web2APK Studio";
    }
}
