/*
 * Tests for release and package verification. DownloadClient calls UpdateTrust.Latest and Download
 * against the live endpoints, while the other checks sign manifests and releases in memory with
 * the private key copied beside the tests. Each check feeds one altered field and expects
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using IxteTix.Setup;
using Xunit;

public class UpdateTrustTests
{
    // The build and version that .ci/run gives the stand-in update server, and the app files it packs.
    const long StandInBuild = 20261126005400;
    const string StandInVersion = "0.1.0";
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Small byte strings whose lengths and hashes become the archive and uninstaller fields of the
    /// test manifest.
    /// </summary>
    static readonly byte[] Archive = Encoding.UTF8.GetBytes("archive"), Uninstaller = Encoding.UTF8.GetBytes("uninstaller");

    static string Sha(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
    /// <summary>
    /// The signature always covers the original payload. alter changes only the Base64 payload that
    /// is stored, and keyId changes only the named key, so each can break verification on its own.
    /// </summary>
    static byte[] Sign(object value, string keyId = UpdateTrust.KeyId, Func<byte[], byte[]> alter = null)
    {
        byte[] payload = Encoding.UTF8.GetBytes(Package.Json.Serialize(value));
        using (var key = new RSACryptoServiceProvider { PersistKeyInCsp = false })
        {
            key.FromXmlString(File.ReadAllText(Path.Combine(Here, "updates.private.xml")));
            byte[] signature = key.SignData(payload, "SHA256");
            return Encoding.UTF8.GetBytes(Package.Json.Serialize(new SignedEnvelope
            {
                schema = 1, key_id = keyId, payload = Convert.ToBase64String(alter == null ? payload : alter(payload)), signature = Convert.ToBase64String(signature)
            }));
        }
    }
    static PackageManifest Manifest(string channel = "website", string platform = "windows-x64")
    {
        return new PackageManifest
        {
            Schema = 1, Build = 5, Channel = channel, Platform = platform, Product = "IxteTix", Version = "0.1.0",
            ArchiveBytes = Archive.Length, ArchiveSha256 = Sha(Archive), UninstallerBytes = Uninstaller.Length, UninstallerSha256 = Sha(Uninstaller),
            Files = new[] { new PackageFile { Path = "IxteTix.exe", Bytes = 1, Sha256 = new string('0', 64) } }
        };
    }
    static ReleaseInfo Release(long expires)
    {
        return new ReleaseInfo
        {
            Schema = 1, Product = "IxteTix", Channel = "website", Platform = "windows-x64", Version = "0.1.0", Build = 5, MinUpdater = 1,
            Published = 1000, Expires = expires, PackageEnvelope = Convert.ToBase64String(Sign(Manifest())),
            Artifacts = new[] { "installer", "client", "portable", "online" }.ToDictionary(n => n, n => Artifact("https://download.vendor.example/releases/5/" + n))
        };
    }
    static UpdateArtifact Artifact(string url) { return new UpdateArtifact { Url = url, Bytes = 1, Sha256 = new string('a', 64) }; }

    // The stand-in's latest release, and a file to download into, in a new folder that is removed afterwards.
    static void DownloadClient(Action<ReleaseInfo, string> test)
    {
        // The download folder is fresh for each test and deleted even when the test throws.
        ReleaseInfo release = UpdateTrust.Latest();
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try { test(release, Path.Combine(folder, "client.zip")); }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void LatestReleaseDownloadsAVerifiedClientPackage()
    {
        DownloadClient((release, file) =>
        {
            var progress = new List<int>();
            UpdateTrust.Download(release.Artifacts["client"], release.Build, file, progress.Add, () => false);
            // Progress must end at 100.
            Assert.Equal(100, progress.Last());
            using (var package = new ClientPackage(file))
            {
                Assert.Equal(new object[] { StandInBuild, StandInVersion }, new object[] { package.Manifest.Build, package.Manifest.Version });
                string app = Path.Combine(Here, "stand-in-app");
                // Substring drops the folder and its separator. Both sides become "path size hash"
                // lines and are compared after sorting.
                var expected = Directory.GetFiles(app, "*", SearchOption.AllDirectories).Select(f => InstallEngine.Relative(f.Substring(app.Length + 1)) + " " + new FileInfo(f).Length + " " + Package.Hash(f));
                Assert.Equal(expected.OrderBy(f => f), package.Manifest.Files.Select(f => InstallEngine.Relative(f.Path) + " " + f.Bytes + " " + f.Sha256).OrderBy(f => f));
            }
        });
    }

    [Fact]
    public void CancelledDownloadLeavesNoFile()
    {
        DownloadClient((release, file) =>
        {
            int calls = 0;
            // The cancel callback returns false on its first call and true after that, so the
            // download stops after it has started.
            Assert.Throws<OperationCanceledException>(() => UpdateTrust.Download(release.Artifacts["client"], release.Build, file, p => { }, () => ++calls > 1));
            // Cancellation must leave the folder empty, with no partial file behind.
            Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(file)));
        });
    }

    [Fact]
    public void SignaturesAndMetadataAreChecked()
    {
        Assert.Equal("0.1.0", UpdateTrust.PackageMetadata(Sign(Manifest())).Version);
        // The version is changed after signing, so verification must fail.
        Assert.Throws<InvalidDataException>(() => UpdateTrust.PackageMetadata(Sign(Manifest(), alter: p => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(p).Replace("0.1.0", "0.1.1")))));
        Assert.Throws<InvalidDataException>(() => UpdateTrust.PackageMetadata(Sign(Manifest(), "ixtetix-updates-other")));
        // A foreign platform or channel must be refused even when correctly signed.
        Assert.Throws<InvalidDataException>(() => UpdateTrust.PackageMetadata(Sign(Manifest(platform: "windows-arm64"))));
        Assert.Throws<InvalidDataException>(() => UpdateTrust.PackageMetadata(Sign(Manifest(channel: "nightly"))));
    }

    [Fact]
    public void ReleasesAndAddressesAreChecked()
    {
        // Only an https address on the expected host, under the release's own build, and without a
        // query is accepted.
        Assert.Equal("/releases/5/client", UpdateTrust.ArtifactUrl(Artifact("https://download.vendor.example/releases/5/client"), 5).AbsolutePath);
        foreach (string url in new[] { "http://download.vendor.example/releases/5/client", "https://elsewhere.example/releases/5/client",
                                       "https://download.vendor.example/releases/4/client", "https://download.vendor.example/releases/5/client?x=1" })
            Assert.Throws<InvalidDataException>(() => UpdateTrust.ArtifactUrl(Artifact(url), 5));
        UpdateTrust.ValidateRelease(Release(2000), 1500);
        // A release is invalid at the moment it expires.
        Assert.Throws<InvalidDataException>(() => UpdateTrust.ValidateRelease(Release(2000), 2000));
        ReleaseInfo incomplete = Release(2000);
        // Every one of the four artifacts is required.
        incomplete.Artifacts.Remove("portable");
        Assert.Throws<InvalidDataException>(() => UpdateTrust.ValidateRelease(incomplete, 1500));
    }

    [Fact]
    public void CheckHashNeedsTheSizeAndTheHash()
    {
        // The hash comparison ignores case, but the length must match exactly.
        UpdateTrust.CheckHash(new MemoryStream(Archive), Archive.Length, Sha(Archive).ToLowerInvariant());
        Assert.Throws<InvalidDataException>(() => UpdateTrust.CheckHash(new MemoryStream(Archive), Archive.Length - 1, Sha(Archive)));
        Assert.Throws<InvalidDataException>(() => UpdateTrust.CheckHash(new MemoryStream(Archive), Archive.Length, Sha(Uninstaller)));
    }

    [Fact]
    public void ClientPackageRefusesAnythingButTheSignedWebsitePackage()
    {
        // Builds a zip with the three expected entries, optionally adding a fourth, and opens it
        // as a ClientPackage.
        Action<PackageManifest, byte[], bool> open = (manifest, archive, extra) =>
        {
            string file = Path.GetTempFileName();
            try
            {
                using (var zip = ZipFile.Open(file, ZipArchiveMode.Update))
                {
                    var entries = new Dictionary<string, byte[]> { { "package.signature.json", Sign(manifest) }, { "payload.zip", archive }, { "Uninstall.exe", Uninstaller } };
                    if (extra) entries.Add("extra.txt", Archive);
                    foreach (var entry in entries) using (var stream = zip.CreateEntry(entry.Key).Open()) stream.Write(entry.Value, 0, entry.Value.Length);
                }
                new ClientPackage(file).Dispose();
            }
            finally { File.Delete(file); }
        };
        open(Manifest(), Archive, false);
        // An extra entry, a channel other than website, or a payload whose hash no longer matches
        // the signed manifest makes opening fail.
        Assert.Throws<InvalidDataException>(() => open(Manifest(), Archive, true));
        Assert.Throws<InvalidDataException>(() => open(Manifest("steam"), Archive, false));
        Assert.Throws<InvalidDataException>(() => open(Manifest(), Encoding.UTF8.GetBytes("altered"), false));
    }
}
