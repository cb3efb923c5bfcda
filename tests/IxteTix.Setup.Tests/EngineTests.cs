/*
 * Unit tests for the install engine's path checks, install record and byte counts, the Package
 * helpers, and the window scale. Each test calls static methods directly on values built in
 * memory. The only file touched is a temporary one used for hashing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using IxteTix.Setup;
using Xunit;

public class EngineTests
{
    /// <summary>
    /// A two-file manifest totalling 150 bytes, with a 30-byte uninstaller and 10 signed bytes,
    /// chosen so the byte sums below can be read off.
    /// </summary>
    static PackageManifest Manifest()
    {
        return new PackageManifest
        {
            Product = "IxteTix", Version = "1.2.0", Build = 7, Channel = "website", UninstallerBytes = 30, SignedBytes = new byte[10],
            Files = new[] { new PackageFile { Path = "IxteTix.exe", Bytes = 100 }, new PackageFile { Path = "data/a.bin", Bytes = 50 } }
        };
    }

    [Fact]
    public void RelativeRefusesUnsafePathsAndUsesBackslashes()
    {
        // Relative must reject empty, rooted, parent-walking, drive-relative, device-named (even
        // with an extension or in a subfolder), dot-ended and empty-segment paths.
        foreach (string bad in new[] { "", "/etc/passwd", @"a\..\b", "C:x", "CON", "com1.txt", @"a\NUL.log", "name.", @"a\\b" })
            Assert.Throws<InvalidDataException>(() => InstallEngine.Relative(bad));
        Assert.Equal(@"data\maps\console.txt", InstallEngine.Relative("data/maps/console.txt"));
        // COM10 is accepted, so only the single-digit COM names count as devices.
        Assert.Equal("COM10", InstallEngine.Relative("COM10"));
    }

    [Fact]
    public void SteamDirectoryNeedsSteamappsThenCommon()
    {
        // The match ignores case, and steamapps must come before common; either segment alone, or
        // the two reversed, is refused.
        Assert.True(InstallEngine.SteamDirectory("/games/SteamApps/Common/IxteTix"));
        Assert.False(InstallEngine.SteamDirectory("/games/steamapps/IxteTix"));
        Assert.False(InstallEngine.SteamDirectory("/games/common/steamapps"));
    }

    [Fact]
    public void RecordAndSizesFollowTheManifest()
    {
        PackageManifest manifest = Manifest();
        var installed = Package.Json.Deserialize<InstallRecord>(Encoding.UTF8.GetString(InstallEngine.RecordBytes(manifest, @"C:\IxteTix")));
        Assert.Equal(new[] { "installed", @"C:\IxteTix", "1.2.0" }, new[] { installed.Kind, installed.Directory, installed.Version });
        // The installed record lists manifest paths with backslashes, then Uninstall.exe, then the
        // marker.
        Assert.Equal(new[] { "IxteTix.exe", @"data\a.bin", "Uninstall.exe", InstallEngine.MarkerName }, installed.Files);
        var portable = Package.Json.Deserialize<InstallRecord>(Encoding.UTF8.GetString(InstallEngine.RecordBytes(manifest, @"C:\IxteTix", true)));
        // A portable record has an empty directory and no Uninstall.exe.
        Assert.Equal(new[] { "portable", "" }, new[] { portable.Kind, portable.Directory });
        Assert.Equal(new[] { "IxteTix.exe", @"data\a.bin", InstallEngine.MarkerName }, portable.Files);

        // Installed size is 150 + 30 + 10 plus the record's own length. The portable case leaves
        // out the 30 uninstaller bytes even though they are passed in.
        Assert.Equal(150 + 30 + 10 + InstallEngine.RecordBytes(manifest, @"C:\IxteTix").Length, InstallEngine.InstalledBytes(manifest, 30, @"C:\IxteTix"));
        Assert.Equal(150 + 10 + InstallEngine.RecordBytes(manifest, @"C:\IxteTix", true).Length, InstallEngine.InstalledBytes(manifest, 30, @"C:\IxteTix", true));
        // The test expects this manifest to need 300 bytes plus 16 MiB.
        Assert.Equal(300 + 16L * 1024 * 1024, InstallEngine.RequiredBytes(manifest));
    }

    [Fact]
    public void PackageHelpers()
    {
        Assert.True(Package.Chinese("zh") && Package.Chinese("ZH-Hans"));
        // A prefix like "zhx" is refused, and empty and null give false rather than throwing.
        Assert.False(Package.Chinese("zhx") || Package.Chinese("") || Package.Chinese(null));
        Assert.Equal(@"C:\Program Files\IxteTix 安装", Package.Decode(Package.Encode(@"C:\Program Files\IxteTix 安装")));
        // Encode must round-trip spaces and Chinese text, and Decode must throw FormatException on
        // text that is not Base64.
        Assert.Throws<FormatException>(() => Package.Decode("not base64!"));
        string file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "abc");
            // Hash returns the SHA-256 digest in uppercase hex.
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Package.Hash(file));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ScaleKeepsAFittingWindowAndShrinksOnASmallScreen()
    {
        // These cases fit a margin of 32 pixels per 96 dpi: 0.75 is (800 − 32) / 1024, smaller
        // than (500 − 32) / 600. A design that already fits stays at 1.0 and is not enlarged.
        Assert.Equal(1.0, DisplayLayout.Scale(640, 400, 1920, 1040, 96));
        Assert.Equal(0.75, DisplayLayout.Scale(1024, 600, 800, 500, 96), 6);
        Assert.Equal((600 - 48) / 600.0, DisplayLayout.Scale(640, 400, 1920, 600, 144), 6);
    }
}
