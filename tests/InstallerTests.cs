/*
 * Checks that the installer assembly embeds a Payload.zip resource whose root holds the studio
 * executable and main library. FullName carries any folder prefix, so copies nested in a folder
 * would not match.
 */
using System.IO.Compression;
using Web2APKStudio.Installer;

namespace Web2APKStudio.Tests;

public class InstallerTests
{
    [Fact]
    public void InstallerCarriesStudioPayload()
    {
        using var payload = typeof(InstallerEngine).Assembly.GetManifestResourceStream("Payload.zip");
        Assert.NotNull(payload);

        using var archive = new ZipArchive(payload, ZipArchiveMode.Read);
        var rootEntries = archive.Entries.Select(e => e.FullName).ToList();
        Assert.Contains("Web2APKStudio.exe", rootEntries);
        Assert.Contains("Web2APKStudio.dll", rootEntries);
    }
}
