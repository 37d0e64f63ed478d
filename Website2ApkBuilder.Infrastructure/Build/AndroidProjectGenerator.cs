/*
 * Writes a buildable Android project tree for a website wrapper app from a ProjectConfiguration: a
 * manifest, string, color and style resources, one activity layout, launcher PNGs at five
 * densities, web assets and the Java source of a single WebView activity. GenerateProject creates
 * the directory skeleton first, then calls one private writer per output; each writer reads the
 * same project object and saves its text as UTF-8 without a byte-order mark. The files refer to
 * each other by name: the manifest uses @mipmap/ic_launcher, @style/AppTheme and @string/app_name,
 * the layout uses the colors and strings, and the Java looks up layout ids and
 * R.string.exit_prompt. A rename in one writer must therefore be repeated in the others. Blank or
 * malformed configuration values are replaced by defaults rather than rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Website2ApkBuilder.Core.Models;
using Website2ApkBuilder.Core.Interfaces;

namespace Website2ApkBuilder.Infrastructure.Build;

/// <summary>
/// Holds no per-project state, only the logger, so every GenerateProject call rebuilds its outputs
/// from its arguments and one instance can stage several projects in turn.
/// </summary>
public class AndroidProjectGenerator
{
    /// <summary>
    /// Receives the progress messages and the warning logged when a custom icon can't be decoded.
    /// </summary>
    private readonly ILoggerService _logger;
    /// <summary>
    /// Passing false stops the encoder from writing a byte-order mark, so each generated file
    /// starts directly with its XML declaration, doctype or Java package line.
    /// </summary>
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    /// <summary>
    /// Folder names checked case-insensitively against the directory parts of each local HTML
    /// file's relative path. A file under any of them, at any depth, is left out of the asset copy,
    /// but a file that merely has one of these names is still copied.
    /// </summary>
    private static readonly HashSet<string> IgnoredAssetDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", ".svn", ".vs", ".idea", ".vscode", "obj", "bin", ".cache", ".temp", ".next", ".nuxt"
    };

    public AndroidProjectGenerator(ILoggerService logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Stages the whole project under targetDir. Files with the same names are overwritten, and
    /// nothing here deletes other content already in the folder.
    /// </summary>
    public void GenerateProject(ProjectConfiguration project, string targetDir)
    {
        Directory.CreateDirectory(targetDir);

        // Resulting layout: AndroidManifest.xml at the root next to res, assets, src, gen,
        // bin/classes and bin/dex. Nothing in this class writes into gen or bin; they are only
        // created.
        var resDir = Path.Combine(targetDir, "res");
        var valuesDir = Path.Combine(resDir, "values");
        var layoutDir = Path.Combine(resDir, "layout");
        var assetsDir = Path.Combine(targetDir, "assets");
        var genDir = Path.Combine(targetDir, "gen");
        var binClassesDir = Path.Combine(targetDir, "bin", "classes");
        var binDexDir = Path.Combine(targetDir, "bin", "dex");

        // The values, layout and assets folders must exist before the writers run, because those
        // writers call File.WriteAllText straight into them. The mipmap and src folders are
        // created by their own generators instead.
        Directory.CreateDirectory(valuesDir);
        Directory.CreateDirectory(layoutDir);
        Directory.CreateDirectory(assetsDir);
        Directory.CreateDirectory(genDir);
        Directory.CreateDirectory(binClassesDir);
        Directory.CreateDirectory(binDexDir);

        // The order of these calls doesn't change the output. Each call writes separate files, and
        // the links between them are plain names in text that nothing here checks.
        GenerateManifest(project, targetDir);
        GenerateStringsXml(project, valuesDir);
        GenerateColorsXml(project, valuesDir);
        GenerateStylesXml(project, valuesDir);
        GenerateMainLayout(project, layoutDir);
        GenerateLauncherIcons(project, resDir);
        GenerateAssets(project, assetsDir);
        GenerateJavaSources(project, targetDir);

        _logger.LogInfo($"Android project staged successfully at: {targetDir}");
    }

    /// <summary>
    /// Builds the manifest as text, one line at a time. Project values such as the package name and
    /// version name go into attributes exactly as given, without XML escaping.
    /// </summary>
    private void GenerateManifest(ProjectConfiguration project, string targetDir)
    {
        // Zero or negative SDK levels fall back to 24 and 35. For example, MinSdkVersion 0 with
        // TargetSdkVersion 33 gives minSdkVersion 24 and targetSdkVersion 33.
        var minSdk = project.MinSdkVersion > 0 ? project.MinSdkVersion : 24;
        var targetSdk = project.TargetSdkVersion > 0 ? project.TargetSdkVersion : 35;

        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        sb.AppendLine("<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\"");
        sb.AppendLine($"    package=\"{project.PackageName}\"");
        sb.AppendLine($"    android:versionCode=\"{project.VersionCode}\"");
        sb.AppendLine($"    android:versionName=\"{project.VersionName}\">");
        sb.AppendLine();
        sb.AppendLine("    <uses-sdk");
        sb.AppendLine($"        android:minSdkVersion=\"{minSdk}\"");
        sb.AppendLine($"        android:targetSdkVersion=\"{targetSdk}\" />");
        sb.AppendLine();

        // Permissions
        var permissions = new HashSet<string>(project.SelectedPermissions, StringComparer.OrdinalIgnoreCase);
        // The selected permissions were collapsed case-insensitively, so duplicates that differ
        // only in case are written once, keeping the first spelling met. A web URL source, or
        // RequireInternetAccess, adds the two network permissions the WebView needs to fetch
        // pages.
        if (project.SourceType == WebsiteSourceType.WebUrl || project.RequireInternetAccess)
        {
            permissions.Add("android.permission.INTERNET");
            permissions.Add("android.permission.ACCESS_NETWORK_STATE");
        }

        // The lines follow the set's enumeration order; nothing sorts them.
        foreach (var perm in permissions)
        {
            sb.AppendLine($"    <uses-permission android:name=\"{perm}\" />");
        }
        sb.AppendLine();

        // Any orientation other than Portrait or Landscape maps to unspecified, which leaves
        // rotation to the device.
        string orientationAttr = project.Orientation switch
        {
            AppOrientation.Portrait => "android:screenOrientation=\"portrait\"",
            AppOrientation.Landscape => "android:screenOrientation=\"landscape\"",
            _ => "android:screenOrientation=\"unspecified\""
        };

        // HttpsOnly turns plain-HTTP traffic off for the app; when HttpsOnly is false, cleartext
        // is allowed explicitly rather than left to the platform default.
        string cleartextAttr = project.HttpsOnly ? "android:usesCleartextTraffic=\"false\"" : "android:usesCleartextTraffic=\"true\"";

        // Both icon attributes point at the single ic_launcher PNG that GenerateLauncherIcons
        // writes into each density folder.
        sb.AppendLine("    <application");
        sb.AppendLine("        android:allowBackup=\"true\"");
        sb.AppendLine("        android:icon=\"@mipmap/ic_launcher\"");
        sb.AppendLine("        android:roundIcon=\"@mipmap/ic_launcher\"");
        sb.AppendLine("        android:label=\"@string/app_name\"");
        sb.AppendLine("        android:theme=\"@style/AppTheme\"");
        sb.AppendLine("        android:hardwareAccelerated=\"true\"");
        sb.AppendLine($"        {cleartextAttr}>");
        sb.AppendLine();

        // .MainActivity resolves against the package attribute, which matches the class
        // GenerateJavaSources writes into that package. The configChanges list makes the activity
        // handle rotation and resizing itself instead of being recreated, so the WebView and its
        // loaded page survive a rotation.
        sb.AppendLine("        <activity");
        sb.AppendLine("            android:name=\".MainActivity\"");
        sb.AppendLine("            android:exported=\"true\"");
        sb.AppendLine($"            {orientationAttr}");
        sb.AppendLine("            android:configChanges=\"orientation|screenSize|keyboardHidden|smallestScreenSize|screenLayout\">");
        sb.AppendLine("            <intent-filter>");
        sb.AppendLine("                <action android:name=\"android.intent.action.MAIN\" />");
        sb.AppendLine("                <category android:name=\"android.intent.category.LAUNCHER\" />");
        sb.AppendLine("            </intent-filter>");
        sb.AppendLine("        </activity>");
        sb.AppendLine("    </application>");
        sb.AppendLine("</manifest>");

        File.WriteAllText(Path.Combine(targetDir, "AndroidManifest.xml"), sb.ToString(), Utf8NoBom);
    }

    /// <summary>
    /// Writes five string resources. The title and exit prompt come from the project; the offline
    /// title, offline message and retry label are fixed English text used by the layout.
    /// </summary>
    private void GenerateStringsXml(ProjectConfiguration project, string valuesDir)
    {
        // A blank title or exit prompt is replaced by a default before escaping, so the inserted
        // value is never empty.
        var escapedTitle = EscapeXml(string.IsNullOrWhiteSpace(project.AppTitle) ? "Web2APK App" : project.AppTitle);
        var escapedExitPrompt = EscapeXml(string.IsNullOrWhiteSpace(project.ExitPromptMessage) ? "Press back again to exit" : project.ExitPromptMessage);

        string content = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<resources>
    <string name=""app_name"">{escapedTitle}</string>
    <string name=""exit_prompt"">{escapedExitPrompt}</string>
    <string name=""btn_retry"">Retry Connection</string>
    <string name=""offline_title"">No Internet Connection</string>
    <string name=""offline_message"">Unable to reach the web page. Please verify your connection and tap retry.</string>
</resources>";
        File.WriteAllText(Path.Combine(valuesDir, "strings.xml"), content, Utf8NoBom);
    }

    /// <summary>
    /// Every color goes through NormalizeColor, so a missing or malformed value falls back to its
    /// own default instead of producing an invalid resource. For example, 'abc' becomes '#abc',
    /// while 'red' becomes '#6366F1'.
    /// </summary>
    private void GenerateColorsXml(ProjectConfiguration project, string valuesDir)
    {
        var primary = NormalizeColor(project.PrimaryColor, "#6366F1");
        var dark = NormalizeColor(project.DarkColor, "#4F46E5");
        var light = NormalizeColor(project.LightColor, "#818CF8");
        var statusBar = NormalizeColor(project.StatusBarColor, "#1E1E24");
        var navBar = NormalizeColor(project.NavigationBarColor, "#18181B");
        var toolbarColor = NormalizeColor(project.ToolbarColor, "#6366F1");

        // colorWhite and colorBackground are fixed values; the layout and the offline screen
        // depend on both names.
        string content = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<resources>
    <color name=""colorPrimary"">{primary}</color>
    <color name=""colorPrimaryDark"">{dark}</color>
    <color name=""colorAccent"">{light}</color>
    <color name=""statusBarColor"">{statusBar}</color>
    <color name=""navigationBarColor"">{navBar}</color>
    <color name=""toolbarColor"">{toolbarColor}</color>
    <color name=""colorWhite"">#FFFFFF</color>
    <color name=""colorBackground"">#111217</color>
</resources>";
        File.WriteAllText(Path.Combine(valuesDir, "colors.xml"), content, Utf8NoBom);
    }

    /// <summary>
    /// The theme ignores the project and only maps theme attributes to the color names in
    /// colors.xml, so those names must stay in step. The parent has no action bar because the
    /// layout draws its own toolbar.
    /// </summary>
    private void GenerateStylesXml(ProjectConfiguration project, string valuesDir)
    {
        string content = @"<?xml version=""1.0"" encoding=""utf-8""?>
<resources>
    <style name=""AppTheme"" parent=""@android:style/Theme.Material.Light.NoActionBar"">
        <item name=""android:colorPrimary"">@color/colorPrimary</item>
        <item name=""android:colorPrimaryDark"">@color/colorPrimaryDark</item>
        <item name=""android:colorAccent"">@color/colorAccent</item>
        <item name=""android:statusBarColor"">@color/statusBarColor</item>
        <item name=""android:navigationBarColor"">@color/navigationBarColor</item>
        <item name=""android:windowBackground"">@color/colorBackground</item>
    </style>
</resources>";
        File.WriteAllText(Path.Combine(valuesDir, "styles.xml"), content, Utf8NoBom);
    }

    /// <summary>
    /// Two project flags set the starting visibility of the toolbar and the floating home button. A
    /// value of gone removes the view from layout rather than just hiding it.
    /// </summary>
    private void GenerateMainLayout(ProjectConfiguration project, string layoutDir)
    {
        var toolbarVis = project.ShowNativeToolbar ? "visible" : "gone";
        var homeBtnVis = project.ShowHomeButton ? "visible" : "gone";

        // These view ids are the ones MainActivity looks up: main_webview, loading_progress,
        // offline_layout, btn_retry and btn_floating_home. The spinner and the offline screen
        // start gone and are toggled from Java. The offline screen comes after the WebView in the
        // FrameLayout, so it draws on top of it.
        string content = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<RelativeLayout xmlns:android=""http://schemas.android.com/apk/res/android""
    android:layout_width=""match_parent""
    android:layout_height=""match_parent""
    android:background=""@color/colorBackground"">

    <!-- Native App Toolbar -->
    <LinearLayout
        android:id=""@+id/toolbar_container""
        android:layout_width=""match_parent""
        android:layout_height=""52dp""
        android:layout_alignParentTop=""true""
        android:background=""@color/toolbarColor""
        android:orientation=""horizontal""
        android:gravity=""center_vertical""
        android:paddingLeft=""16dp""
        android:paddingRight=""16dp""
        android:visibility=""{toolbarVis}"">

        <TextView
            android:id=""@+id/toolbar_title""
            android:layout_width=""0dp""
            android:layout_height=""wrap_content""
            android:layout_weight=""1""
            android:text=""@string/app_name""
            android:textColor=""@color/colorWhite""
            android:textSize=""17sp""
            android:textStyle=""bold""
            android:singleLine=""true"" />
    </LinearLayout>

    <!-- Main Content Container -->
    <FrameLayout
        android:id=""@+id/content_frame""
        android:layout_width=""match_parent""
        android:layout_height=""match_parent""
        android:layout_below=""@+id/toolbar_container"">

        <!-- Android WebView -->
        <WebView
            android:id=""@+id/main_webview""
            android:layout_width=""match_parent""
            android:layout_height=""match_parent"" />

        <!-- Centered Page Loading Spinner -->
        <ProgressBar
            android:id=""@+id/loading_progress""
            style=""?android:attr/progressBarStyleLarge""
            android:layout_width=""48dp""
            android:layout_height=""48dp""
            android:layout_gravity=""center""
            android:visibility=""gone"" />

        <!-- Offline Fallback Screen -->
        <LinearLayout
            android:id=""@+id/offline_layout""
            android:layout_width=""match_parent""
            android:layout_height=""match_parent""
            android:gravity=""center""
            android:orientation=""vertical""
            android:padding=""32dp""
            android:background=""@color/colorBackground""
            android:visibility=""gone"">

            <TextView
                android:layout_width=""wrap_content""
                android:layout_height=""wrap_content""
                android:text=""@string/offline_title""
                android:textColor=""@color/colorWhite""
                android:textSize=""20sp""
                android:textStyle=""bold""
                android:layout_marginBottom=""10dp"" />

            <TextView
                android:layout_width=""wrap_content""
                android:layout_height=""wrap_content""
                android:text=""@string/offline_message""
                android:textColor=""#9CA3AF""
                android:textSize=""13sp""
                android:gravity=""center""
                android:layout_marginBottom=""24dp"" />

            <Button
                android:id=""@+id/btn_retry""
                android:layout_width=""wrap_content""
                android:layout_height=""wrap_content""
                android:text=""@string/btn_retry""
                android:textColor=""@color/colorWhite""
                android:background=""@color/colorPrimary""
                android:paddingLeft=""24dp""
                android:paddingRight=""24dp"" />
        </LinearLayout>

        <!-- Floating Home Button -->
        <Button
            android:id=""@+id/btn_floating_home""
            android:layout_width=""46dp""
            android:layout_height=""46dp""
            android:layout_gravity=""bottom|end""
            android:layout_margin=""18dp""
            android:background=""@color/colorPrimary""
            android:text=""H""
            android:textColor=""@color/colorWhite""
            android:textStyle=""bold""
            android:visibility=""{homeBtnVis}"" />
    </FrameLayout>
</RelativeLayout>";
        File.WriteAllText(Path.Combine(layoutDir, "activity_main.xml"), content, Utf8NoBom);
    }

    /// <summary>
    /// Writes ic_launcher.png into five mipmap folders, either scaled from the user's image or
    /// drawn as a default tile in the primary color.
    /// </summary>
    private void GenerateLauncherIcons(ProjectConfiguration project, string resDir)
    {
        // The sizes are the 1x, 1.5x, 2x, 3x and 4x multiples of the 48-pixel base: 48, 72, 96,
        // 144 and 192.
        var densities = new[]
        {
            ("mipmap-mdpi", 48),
            ("mipmap-hdpi", 72),
            ("mipmap-xhdpi", 96),
            ("mipmap-xxhdpi", 144),
            ("mipmap-xxxhdpi", 192)
        };

        // The custom icon is decoded once and reused for every density. A blank or missing path
        // skips decoding without a message, and a file that exists but won't decode logs a
        // warning; both cases end in the default icon.
        BitmapSource? sourceIcon = null;
        if (!string.IsNullOrWhiteSpace(project.AppIconPath) && File.Exists(project.AppIconPath))
        {
            try
            {
                using var stream = File.OpenRead(project.AppIconPath);
                // OnLoad makes the decoder read the whole image while the stream is open, so the
                // frame stays usable after the using declaration disposes the stream. Only the
                // first frame is taken, which matters for multi-image formats such as ICO.
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                sourceIcon = decoder.Frames[0];
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Could not decode custom icon ({ex.Message}). Generating default branding icon.");
            }
        }

        // Each density folder is created here on demand, because GenerateProject doesn't create
        // it.
        foreach (var (folder, size) in densities)
        {
            var mipmapDir = Path.Combine(resDir, folder);
            Directory.CreateDirectory(mipmapDir);
            var iconPath = Path.Combine(mipmapDir, "ic_launcher.png");

            if (sourceIcon != null)
            {
                ResizeAndSaveIcon(sourceIcon, size, iconPath);
            }
            else
            {
                GenerateDefaultIcon(project.PrimaryColor, size, iconPath);
            }
        }
    }

    /// <summary>
    /// Scales the source to a square of targetSize pixels and saves it as a PNG.
    /// </summary>
    private static void ResizeAndSaveIcon(BitmapSource source, int targetSize, string outputPath)
    {
        // Width and height are scaled separately, so a non-square image is stretched to a square
        // rather than cropped. For example, a 512x256 source scaled to 96 uses factors 0.1875 and
        // 0.375.
        var scaleX = (double)targetSize / source.PixelWidth;
        var scaleY = (double)targetSize / source.PixelHeight;
        var transformed = new TransformedBitmap(source, new ScaleTransform(scaleX, scaleY));

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(transformed));

        // File.Create truncates any icon already at the path before the new PNG is written.
        using var fs = File.Create(outputPath);
        encoder.Save(fs);
    }

    /// <summary>
    /// Draws the fallback launcher icon: a rounded square filled with the normalized color, with a
    /// white circle centered on it.
    /// </summary>
    private static void GenerateDefaultIcon(string hexColor, int size, string outputPath)
    {
        // NormalizeColor accepts only the #RGB, #ARGB, #RRGGBB and #AARRGGBB forms, which
        // ColorConverter also parses, so the conversion receives a valid string. A null or bad
        // color yields the default.
        var normalized = NormalizeColor(hexColor, "#6366F1");
        var color = (Color)ColorConverter.ConvertFromString(normalized);
        var drawingVisual = new DrawingVisual();

        using (var dc = drawingVisual.RenderOpen())
        {
            var brush = new SolidColorBrush(color);
            var rect = new Rect(0, 0, size, size);
            // Corner and circle radii scale with size, so the proportions match at every density.
            // At 48 pixels, the corners use radius 10.56 and the circle has radius 12.48 around
            // (24, 24).
            dc.DrawRoundedRectangle(brush, null, rect, size * 0.22, size * 0.22);

            // Draw stylized tech core circle
            var inner = new SolidColorBrush(Colors.White);
            dc.DrawEllipse(inner, null, new Point(size / 2.0, size / 2.0), size * 0.26, size * 0.26);
        }

        // At 96 DPI one device-independent unit equals one pixel, so the drawing coordinates above
        // map straight onto a size-by-size bitmap.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawingVisual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        using var fs = File.Create(outputPath);
        encoder.Save(fs);
    }

    /// <summary>
    /// Tells whether any directory part of a relative path names an ignored folder.
    /// </summary>
    private static bool IsInIgnoredDirectory(string relPath)
    {
        // Both slash styles are split on, and empty parts from doubled separators are dropped.
        var parts = relPath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        // The loop stops before the last part, which is the file name. 'node_modules/lib/a.js' is
        // skipped because of its first part, while a root-level file named 'bin' has no directory
        // parts and is kept.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (IgnoredAssetDirs.Contains(parts[i]))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Fills the assets folder from the local HTML directory when the source is local and that
    /// directory exists. In every other case, including a local source whose directory is blank or
    /// missing, it writes only offline.html.
    /// </summary>
    private void GenerateAssets(ProjectConfiguration project, string assetsDir)
    {
        if (project.SourceType == WebsiteSourceType.LocalHtml &&
            !string.IsNullOrWhiteSpace(project.LocalHtmlDirectory) &&
            Directory.Exists(project.LocalHtmlDirectory))
        {
            _logger.LogInfo($"Copying local HTML5 package from: {project.LocalHtmlDirectory}");

            // The whole tree is listed recursively up front, ignored folders included; they are
            // filtered out per file below.
            var sourceFiles = Directory.GetFiles(project.LocalHtmlDirectory, "*.*", SearchOption.AllDirectories);
            foreach (var srcFile in sourceFiles)
            {
                // Relative paths keep the source folder structure, so 'css/site.css' lands at
                // assets/css/site.css. The Java asset handler then finds it under the same path.
                var relPath = Path.GetRelativePath(project.LocalHtmlDirectory, srcFile);
                if (IsInIgnoredDirectory(relPath))
                {
                    continue;
                }

                var destFile = Path.Combine(assetsDir, relPath);
                var destDir = Path.GetDirectoryName(destFile);
                // The destination folder is created per file, because subfolders under assets
                // don't exist yet.
                if (!string.IsNullOrEmpty(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // Overwrite is on, so a rerun into the same target replaces matching files. Files
                // from earlier runs that are no longer in the source stay in place.
                File.Copy(srcFile, destFile, true);
            }
        }
        else
        {
            // Write fallback offline document
            var fallbackHtml = @"<!DOCTYPE html>
<html>
<head>
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <style>
        body { font-family: sans-serif; background: #111217; color: #F3F4F6; display: flex; flex-direction: column; align-items: center; justify-content: center; height: 90vh; margin: 0; padding: 20px; text-align: center; }
        h1 { font-size: 22px; margin-bottom: 8px; }
        p { color: #9CA3AF; font-size: 14px; max-width: 320px; line-height: 1.5; }
        button { background: #6366F1; color: #FFF; border: none; padding: 12px 24px; border-radius: 8px; font-weight: bold; margin-top: 20px; cursor: pointer; }
    </style>
</head>
<body>
    <h1>Offline</h1>
    <p>Please check your connection and try again.</p>
    <button onclick=""window.location.reload();"">Reload Page</button>
</body>
</html>";
            // The page is standalone HTML with inline styles; its button reloads the current page
            // through window.location.reload().
            File.WriteAllText(Path.Combine(assetsDir, "offline.html"), fallbackHtml, Utf8NoBom);
        }
    }

    /// <summary>
    /// Emits MainActivity.java under src, in folders that match the package name. The activity
    /// loads one start URL in a WebView, serves bundled assets itself, and handles load errors,
    /// links, file uploads and the back button.
    /// </summary>
    private void GenerateJavaSources(ProjectConfiguration project, string targetDir)
    {
        // Package 'com.example.app' becomes src/com/example/app, the folder layout that matches
        // the generated package declaration.
        var packagePath = project.PackageName.Replace('.', Path.DirectorySeparatorChar);
        var javaDir = Path.Combine(targetDir, "src", packagePath);
        Directory.CreateDirectory(javaDir);

        // The entry point is kept relative to the assets folder, so '/web/index.html' becomes
        // 'web/index.html'. The same value is embedded in the Java as the file served for an empty
        // or folder path, and for extensionless routes such as '/about' that have no matching
        // asset.
        var localEntry = string.IsNullOrWhiteSpace(project.LocalHtmlEntryPoint)
            ? "index.html"
            : project.LocalHtmlEntryPoint.TrimStart('/', '\\');

        // Local content is loaded through the appassets.androidplatform.net host over HTTPS. The
        // generated handleAssetRequest intercepts that host and answers from the APK's assets, so
        // pages run under an https origin rather than file:. A web source uses the trimmed URL, or
        // a fixed default when it is blank.
        var resolvedLoadUrl = project.SourceType == WebsiteSourceType.LocalHtml
            ? $"https://appassets.androidplatform.net/{localEntry}"
            : (string.IsNullOrWhiteSpace(project.WebUrl) ? "https://www.default-site.example" : project.WebUrl.Trim());

        // ZoomEnabled drives both setSupportZoom and setBuiltInZoomControls, while ZoomButtons
        // only decides whether the on-screen zoom buttons are shown.
        var zoomStr = project.ZoomEnabled ? "true" : "false";
        var zoomBtnsStr = project.ZoomButtons ? "true" : "false";
        // Inlined as a literal into onBackPressed. When true, pressing back at the start of
        // history shows the exit prompt and exits only if back is pressed again within 2000 ms.
        // Presses at 0 and 1500 ms exit; presses at 0 and 2500 ms show the prompt twice.
        var confirmExitStr = project.ConfirmOnExit ? "true" : "false";
        // Inlined into handleUrl. When true, a link whose host differs from the start URL's host
        // opens in an external app through ACTION_VIEW, and the WebView stays on its page. Hosts
        // are compared case-insensitively and exactly, so a subdomain counts as a different host.
        var externalLinksStr = project.OpenExternalLinksInBrowser ? "true" : "false";

        // Any value other than the two named modes maps to LOAD_DEFAULT.
        string cacheModeStr = project.CacheMode switch
        {
            WebViewCacheMode.CachedLoadElseNetwork => "WebSettings.LOAD_CACHE_ELSE_NETWORK",
            WebViewCacheMode.NoCache => "WebSettings.LOAD_NO_CACHE",
            _ => "WebSettings.LOAD_DEFAULT"
        };

        // Desktop mode takes precedence over a custom user agent. When neither is set, the block
        // stays empty and the WebView keeps its own user agent string. The custom value is escaped
        // because it lands inside a Java string literal.
        var uaBlock = "";
        if (project.DesktopMode)
        {
            uaBlock = @"settings.setUserAgentString(""Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36"");";
        }
        else if (!string.IsNullOrWhiteSpace(project.CustomUserAgent))
        {
            uaBlock = $@"settings.setUserAgentString(""{EscapeJavaString(project.CustomUserAgent)}"");";
        }

        // The Java text is a C# interpolated verbatim string, so every Java brace is written
        // doubled and every double quote twice; a single brace is a C# placeholder. In the
        // generated activity, each request passes through handleAssetRequest first, and tel,
        // mailto, sms and intent-style links go to other apps. Main-frame failures on remote URLs
        // replace the WebView with the offline screen. A pending file-chooser callback is answered
        // with null before a new one is stored, so each callback gets exactly one result.
        var javaSource = $@"package {project.PackageName};

import android.app.Activity;
import android.content.Intent;
import android.graphics.Bitmap;
import android.net.Uri;
import android.os.Build;
import android.os.Bundle;
import android.util.Log;
import android.view.View;
import android.webkit.ConsoleMessage;
import android.webkit.GeolocationPermissions;
import android.webkit.ValueCallback;
import android.webkit.WebChromeClient;
import android.webkit.WebResourceError;
import android.webkit.WebResourceRequest;
import android.webkit.WebResourceResponse;
import android.webkit.WebSettings;
import android.webkit.WebView;
import android.webkit.WebViewClient;
import android.widget.Button;
import android.widget.ProgressBar;
import android.widget.Toast;
import java.io.InputStream;
import java.io.IOException;
import java.util.HashMap;
import java.util.Map;

public class MainActivity extends Activity {{

    private WebView webView;
    private ProgressBar progressBar;
    private View offlineLayout;
    private long lastBackPressedTime = 0;
    private ValueCallback<Uri[]> fileUploadCallback;
    private static final int FILE_CHOOSER_REQUEST_CODE = 1001;
    private final String initialUrl = ""{EscapeJavaString(resolvedLoadUrl)}"";

    @Override
    protected void onCreate(Bundle savedInstanceState) {{
        super.onCreate(savedInstanceState);
        setContentView(R.layout.activity_main);

        webView = findViewById(R.id.main_webview);
        progressBar = findViewById(R.id.loading_progress);
        offlineLayout = findViewById(R.id.offline_layout);

        Button btnRetry = findViewById(R.id.btn_retry);
        if (btnRetry != null) {{
            btnRetry.setOnClickListener(new View.OnClickListener() {{
                @Override
                public void onClick(View v) {{
                    offlineLayout.setVisibility(View.GONE);
                    webView.setVisibility(View.VISIBLE);
                    webView.reload();
                }}
            }});
        }}

        Button btnHome = findViewById(R.id.btn_floating_home);
        if (btnHome != null) {{
            btnHome.setOnClickListener(new View.OnClickListener() {{
                @Override
                public void onClick(View v) {{
                    offlineLayout.setVisibility(View.GONE);
                    webView.setVisibility(View.VISIBLE);
                    webView.loadUrl(initialUrl);
                }}
            }});
        }}

        configureWebView();
        webView.loadUrl(initialUrl);
    }}

    private void configureWebView() {{
        WebSettings settings = webView.getSettings();
        settings.setJavaScriptEnabled(true);
        settings.setDomStorageEnabled(true);
        settings.setDatabaseEnabled(true);
        settings.setAllowFileAccess(true);
        settings.setAllowContentAccess(true);
        settings.setAllowFileAccessFromFileURLs(false);
        settings.setAllowUniversalAccessFromFileURLs(false);
        settings.setSupportZoom({zoomStr});
        settings.setBuiltInZoomControls({zoomStr});
        settings.setDisplayZoomControls({zoomBtnsStr});
        settings.setCacheMode({cacheModeStr});
        settings.setUseWideViewPort(true);
        settings.setLoadWithOverviewMode(true);

        if (Build.VERSION.SDK_INT >= Build.VERSION_CODES.LOLLIPOP) {{
            settings.setMixedContentMode(WebSettings.MIXED_CONTENT_ALWAYS_ALLOW);
        }}

        {uaBlock}

        webView.setWebViewClient(new WebViewClient() {{
            @Override
            public boolean shouldOverrideUrlLoading(WebView view, String url) {{
                return handleUrl(view, url);
            }}

            @Override
            public boolean shouldOverrideUrlLoading(WebView view, WebResourceRequest request) {{
                if (Build.VERSION.SDK_INT >= Build.VERSION_CODES.LOLLIPOP && request != null && request.getUrl() != null) {{
                    return handleUrl(view, request.getUrl().toString());
                }}
                return false;
            }}

            @Override
            public WebResourceResponse shouldInterceptRequest(WebView view, WebResourceRequest request) {{
                if (request != null && request.getUrl() != null) {{
                    WebResourceResponse response = handleAssetRequest(request.getUrl());
                    if (response != null) return response;
                }}
                return super.shouldInterceptRequest(view, request);
            }}

            @Override
            public WebResourceResponse shouldInterceptRequest(WebView view, String url) {{
                if (url != null) {{
                    try {{
                        WebResourceResponse response = handleAssetRequest(Uri.parse(url));
                        if (response != null) return response;
                    }} catch (Exception ignored) {{}}
                }}
                return super.shouldInterceptRequest(view, url);
            }}

            @Override
            public void onPageStarted(WebView view, String url, Bitmap favicon) {{
                if (progressBar != null) progressBar.setVisibility(View.VISIBLE);
                if (offlineLayout != null) offlineLayout.setVisibility(View.GONE);
                webView.setVisibility(View.VISIBLE);
            }}

            @Override
            public void onPageFinished(WebView view, String url) {{
                if (progressBar != null) progressBar.setVisibility(View.GONE);
            }}

            @Override
            public void onReceivedError(WebView view, WebResourceRequest request, WebResourceError error) {{
                super.onReceivedError(view, request, error);
                if (Build.VERSION.SDK_INT >= Build.VERSION_CODES.M) {{
                    if (request != null && request.isForMainFrame()) {{
                        handleMainFrameError(request.getUrl() != null ? request.getUrl().toString() : null);
                    }}
                    if (request != null && request.getUrl() != null && error != null) {{
                        Log.e(""Web2APK"", ""Resource error: "" + request.getUrl() + "" | Code: "" + error.getErrorCode() + "" | "" + error.getDescription());
                    }}
                }}
            }}

            @Override
            public void onReceivedError(WebView view, int errorCode, String description, String failingUrl) {{
                super.onReceivedError(view, errorCode, description, failingUrl);
                Log.e(""Web2APK"", ""WebView error: "" + failingUrl + "" | Code: "" + errorCode + "" | "" + description);
                handleMainFrameError(failingUrl);
            }}
        }});

        webView.setWebChromeClient(new WebChromeClient() {{
            @Override
            public boolean onConsoleMessage(ConsoleMessage consoleMessage) {{
                if (consoleMessage != null) {{
                    Log.d(""Web2APK"", ""JS Console ["" + consoleMessage.messageLevel() + ""]: "" + consoleMessage.message() + "" (at "" + consoleMessage.sourceId() + "":"" + consoleMessage.lineNumber() + "")"");
                }}
                return super.onConsoleMessage(consoleMessage);
            }}

            @Override
            public void onProgressChanged(WebView view, int newProgress) {{
                if (newProgress >= 100 && progressBar != null) {{
                    progressBar.setVisibility(View.GONE);
                }}
            }}

            @Override
            public boolean onShowFileChooser(WebView view, ValueCallback<Uri[]> filePathCallback, FileChooserParams fileChooserParams) {{
                if (fileUploadCallback != null) {{
                    fileUploadCallback.onReceiveValue(null);
                }}
                fileUploadCallback = filePathCallback;

                Intent intent = new Intent(Intent.ACTION_GET_CONTENT);
                intent.addCategory(Intent.CATEGORY_OPENABLE);
                intent.setType(""*/*"");
                try {{
                    startActivityForResult(Intent.createChooser(intent, ""Choose File""), FILE_CHOOSER_REQUEST_CODE);
                    return true;
                }} catch (Exception e) {{
                    fileUploadCallback = null;
                    return false;
                }}
            }}

            @Override
            public void onGeolocationPermissionsShowPrompt(String origin, GeolocationPermissions.Callback callback) {{
                callback.invoke(origin, true, false);
            }}
        }});
    }}

    private void handleMainFrameError(String failingUrl) {{
        if (failingUrl != null && (failingUrl.contains(""appassets.androidplatform.net"") || failingUrl.startsWith(""file:""))) {{
            return;
        }}
        if (offlineLayout != null) {{
            offlineLayout.setVisibility(View.VISIBLE);
            webView.setVisibility(View.GONE);
        }}
        if (progressBar != null) progressBar.setVisibility(View.GONE);
    }}

    private WebResourceResponse handleAssetRequest(Uri uri) {{
        if (uri == null) return null;
        String host = uri.getHost();
        String scheme = uri.getScheme();
        String path = uri.getPath();
        if (path == null) return null;

        boolean isLocalAsset = false;
        String assetPath = path;

        if (""appassets.androidplatform.net"".equalsIgnoreCase(host) || ""localhost"".equalsIgnoreCase(host) || ""appassets.local"".equalsIgnoreCase(host)) {{
            isLocalAsset = true;
        }} else if (""file"".equalsIgnoreCase(scheme)) {{
            if (path.startsWith(""/android_asset/"")) {{
                assetPath = path.substring(""/android_asset/"".length());
                isLocalAsset = true;
            }} else if (path.startsWith(""/assets/"")) {{
                assetPath = path.substring(1);
                isLocalAsset = true;
            }}
        }}

        if (isLocalAsset) {{
            try {{
                assetPath = Uri.decode(assetPath);
            }} catch (Exception ignored) {{}}

            int qIdx = assetPath.indexOf('?');
            if (qIdx >= 0) assetPath = assetPath.substring(0, qIdx);
            int hIdx = assetPath.indexOf('#');
            if (hIdx >= 0) assetPath = assetPath.substring(0, hIdx);

            while (assetPath.startsWith(""/"")) {{
                assetPath = assetPath.substring(1);
            }}
            if (assetPath.isEmpty() || assetPath.endsWith(""/"")) {{
                assetPath += ""{EscapeJavaString(localEntry)}"";
            }}

            try {{
                InputStream is = getAssets().open(assetPath);
                String mimeType = getMimeType(assetPath);
                String encoding = isBinaryMime(mimeType) ? null : ""UTF-8"";
                Map<String, String> headers = new HashMap<String, String>();
                headers.put(""Access-Control-Allow-Origin"", ""*"");
                headers.put(""Access-Control-Allow-Methods"", ""GET, HEAD, OPTIONS"");
                headers.put(""Access-Control-Allow-Headers"", ""*"");
                return new WebResourceResponse(mimeType, encoding, 200, ""OK"", headers, is);
            }} catch (IOException e) {{
                int lastSlash = assetPath.lastIndexOf('/');
                String filename = lastSlash >= 0 ? assetPath.substring(lastSlash + 1) : assetPath;
                if (!filename.contains(""."")) {{
                    try {{
                        InputStream is = getAssets().open(""{EscapeJavaString(localEntry)}"");
                        Map<String, String> headers = new HashMap<String, String>();
                        headers.put(""Access-Control-Allow-Origin"", ""*"");
                        headers.put(""Access-Control-Allow-Methods"", ""GET, HEAD, OPTIONS"");
                        headers.put(""Access-Control-Allow-Headers"", ""*"");
                        return new WebResourceResponse(""text/html"", ""UTF-8"", 200, ""OK"", headers, is);
                    }} catch (IOException ignored) {{}}
                }}
            }}
        }}
        return null;
    }}

    private boolean isBinaryMime(String mimeType) {{
        if (mimeType == null) return true;
        if (mimeType.startsWith(""text/"")) return false;
        if (mimeType.equals(""application/javascript"") ||
            mimeType.equals(""application/json"") ||
            mimeType.equals(""application/xml"") ||
            mimeType.equals(""application/manifest+json"") ||
            mimeType.equals(""image/svg+xml"")) {{
            return false;
        }}
        return true;
    }}

    private String getMimeType(String path) {{
        String lower = path.toLowerCase();
        if (lower.endsWith("".html"") || lower.endsWith("".htm"")) return ""text/html"";
        if (lower.endsWith("".js"") || lower.endsWith("".mjs"") || lower.endsWith("".cjs"")) return ""application/javascript"";
        if (lower.endsWith("".css"")) return ""text/css"";
        if (lower.endsWith("".json"") || lower.endsWith("".map"")) return ""application/json"";
        if (lower.endsWith("".webmanifest"") || lower.endsWith("".manifest"")) return ""application/manifest+json"";
        if (lower.endsWith("".png"")) return ""image/png"";
        if (lower.endsWith("".jpg"") || lower.endsWith("".jpeg"")) return ""image/jpeg"";
        if (lower.endsWith("".gif"")) return ""image/gif"";
        if (lower.endsWith("".svg"")) return ""image/svg+xml"";
        if (lower.endsWith("".webp"")) return ""image/webp"";
        if (lower.endsWith("".avif"")) return ""image/avif"";
        if (lower.endsWith("".ico"")) return ""image/x-icon"";
        if (lower.endsWith("".woff"")) return ""font/woff"";
        if (lower.endsWith("".woff2"")) return ""font/woff2"";
        if (lower.endsWith("".ttf"")) return ""font/ttf"";
        if (lower.endsWith("".otf"")) return ""font/otf"";
        if (lower.endsWith("".eot"")) return ""application/vnd.ms-fontobject"";
        if (lower.endsWith("".mp4"")) return ""video/mp4"";
        if (lower.endsWith("".webm"")) return ""video/webm"";
        if (lower.endsWith("".mp3"")) return ""audio/mpeg"";
        if (lower.endsWith("".ogg"")) return ""audio/ogg"";
        if (lower.endsWith("".wav"")) return ""audio/wav"";
        if (lower.endsWith("".wasm"")) return ""application/wasm"";
        if (lower.endsWith("".xml"")) return ""application/xml"";
        if (lower.endsWith("".txt"")) return ""text/plain"";
        return ""application/octet-stream"";
    }}

    private boolean handleUrl(WebView view, String url) {{
        if (url == null) return false;

        if (url.startsWith(""tel:"") || url.startsWith(""mailto:"") || url.startsWith(""sms:"") || url.startsWith(""whatsapp:"") || url.startsWith(""intent:"")) {{
            try {{
                Intent intent = url.startsWith(""intent:"") ? Intent.parseUri(url, Intent.URI_INTENT_SCHEME) : new Intent(Intent.ACTION_VIEW, Uri.parse(url));
                startActivity(intent);
                return true;
            }} catch (Exception e) {{
                return true;
            }}
        }}

        if (url.contains(""appassets.androidplatform.net"") || url.startsWith(""file:"")) {{
            return false;
        }}

        if ({externalLinksStr}) {{
            try {{
                Uri targetUri = Uri.parse(url);
                Uri currentUri = Uri.parse(initialUrl);
                if (targetUri.getHost() != null && currentUri.getHost() != null && !targetUri.getHost().equalsIgnoreCase(currentUri.getHost())) {{
                    Intent intent = new Intent(Intent.ACTION_VIEW, targetUri);
                    startActivity(intent);
                    return true;
                }}
            }} catch (Exception ignored) {{}}
        }}

        return false;
    }}

    @Override
    protected void onActivityResult(int requestCode, int resultCode, Intent data) {{
        super.onActivityResult(requestCode, resultCode, data);
        if (requestCode == FILE_CHOOSER_REQUEST_CODE) {{
            if (fileUploadCallback == null) return;
            Uri[] results = null;
            if (resultCode == Activity.RESULT_OK && data != null) {{
                if (data.getData() != null) {{
                    results = new Uri[] {{ data.getData() }};
                }} else if (data.getClipData() != null) {{
                    int count = data.getClipData().getItemCount();
                    results = new Uri[count];
                    for (int i = 0; i < count; i++) {{
                        results[i] = data.getClipData().getItemAt(i).getUri();
                    }}
                }}
            }}
            fileUploadCallback.onReceiveValue(results);
            fileUploadCallback = null;
        }}
    }}

    @Override
    public void onBackPressed() {{
        if (webView != null && webView.canGoBack()) {{
            webView.goBack();
            return;
        }}

        if ({confirmExitStr}) {{
            if (System.currentTimeMillis() - lastBackPressedTime < 2000) {{
                super.onBackPressed();
            }} else {{
                lastBackPressedTime = System.currentTimeMillis();
                Toast.makeText(this, getString(R.string.exit_prompt), Toast.LENGTH_SHORT).show();
            }}
        }} else {{
            super.onBackPressed();
        }}
    }}
}}";
        // The file name must match the public class MainActivity for the Java compiler to accept
        // it.
        File.WriteAllText(Path.Combine(javaDir, "MainActivity.java"), javaSource, Utf8NoBom);
    }

    /// <summary>
    /// Escapes text for an Android string resource. The ampersand is replaced first so the entities
    /// added afterwards aren't escaped again: 'A&amp;B &lt;x&gt;' gives 'A&amp;amp;B
    /// &amp;lt;x&amp;gt;'. Quotes and apostrophes get a backslash, which Android's resource
    /// compiler reads as a literal quote.
    /// </summary>
    private static string EscapeXml(string val)
        => val.Replace("&", "&amp;")
               .Replace("<", "&lt;")
               .Replace(">", "&gt;")
               .Replace("\"", "\\\"")
               .Replace("'", "\\'");

    /// <summary>
    /// Escapes text for a Java string literal. Backslashes are doubled first so the backslashes
    /// added before quotes aren't doubled too: C:\x "y" becomes C:\\x \"y\". Carriage returns are
    /// dropped and line feeds become \n, keeping the literal on one line.
    /// </summary>
    private static string EscapeJavaString(string val)
        => val.Replace("\\", "\\\\")
               .Replace("\"", "\\\"")
               .Replace("\r", "")
               .Replace("\n", "\\n");

    /// <summary>
    /// Returns hex in '#' form when it has 3, 4, 6 or 8 hex digits, otherwise defaultHex.
    /// Surrounding spaces are trimmed and a missing '#' is added, with letter case kept: ' 6366f1 '
    /// gives '#6366f1', while '#12345' has five digits and gives the default.
    /// </summary>
    private static string NormalizeColor(string hex, string defaultHex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return defaultHex;
        hex = hex.Trim();
        if (!hex.StartsWith("#")) hex = "#" + hex;
        return System.Text.RegularExpressions.Regex.IsMatch(hex, "^#([0-9A-Fa-f]{3,4}|[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$") ? hex : defaultHex;
    }
}
