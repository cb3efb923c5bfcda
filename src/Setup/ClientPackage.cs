/*
 * Opens a local installer package as a zip and checks it before anything reads from it. The
 * archive must hold exactly three named entries, its signed manifest must verify and name the
 * website channel, and the payload and uninstaller must match the manifest's sizes and SHA-256
 * hashes. The file and zip stay open for the object's lifetime, so Archive and Uninstaller can
 * open fresh entry streams until Dispose.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace IxteTix.Setup
{
    public sealed class ClientPackage : IDisposable
    {
        readonly FileStream file; readonly ZipArchive zip;
        public readonly string Path; public readonly PackageManifest Manifest;
        public ClientPackage(string path)
        {
            Path = System.IO.Path.GetFullPath(path);
            InstallEngine.NoLinks(Path);
            // Read sharing lets other readers in but keeps writers out while the package is open.
            file = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                if(file.Length > UpdateTrust.MaxArtifact) throw new InvalidDataException("Package is too large.");
                // leaveOpen is true, so the file stream is disposed separately, both in the catch
                // below and in Dispose.
                zip = new ZipArchive(file, ZipArchiveMode.Read, true);
                string[] expected = { "package.signature.json", "payload.zip", "Uninstall.exe" };
                // The total count plus a per-name count also rejects duplicate names, not only
                // extra or missing entries.
                if(zip.Entries.Count != 3 || expected.Any(n => zip.Entries.Count(e => e.FullName == n) != 1))
                    throw new InvalidDataException("Invalid package entries.");
                using(var stream = zip.GetEntry("package.signature.json").Open())
                    Manifest = UpdateTrust.PackageMetadata(UpdateTrust.ReadSmall(stream, UpdateTrust.MaxManifest));
                if(Manifest.Channel != "website") throw new InvalidDataException("This package is managed by Steam.");
                using(var archive = Archive()) UpdateTrust.CheckHash(archive, Manifest.ArchiveBytes, Manifest.ArchiveSha256);
                using(var uninstaller = Uninstaller()) UpdateTrust.CheckHash(uninstaller, Manifest.UninstallerBytes, Manifest.UninstallerSha256);
            }
            catch
            {
                if(zip != null) zip.Dispose();
                file.Dispose();
                throw;
            }
        }
        public Stream Archive() { return zip.GetEntry("payload.zip").Open(); }
        public Stream Uninstaller() { return zip.GetEntry("Uninstall.exe").Open(); }
        public void Dispose() { zip.Dispose(); file.Dispose(); }
    }
}
