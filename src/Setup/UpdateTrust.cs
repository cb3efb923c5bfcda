/*
 * Fetches, authenticates and checks signed update metadata and release downloads. Every signed
 * document is a JSON envelope whose base64 payload is accepted only after an RSA-3072 SHA-256
 * signature check against a public key embedded as a resource; the payload is then deserialized
 * and checked field by field. Latest chains these steps for the release feed, ValidateRelease also
 * verifies the package manifest embedded in the release, and Download streams an artifact to a
 * temporary file, enforcing its declared size and hash before moving it into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Net;
namespace IxteTix.Setup
{
    /// <summary>
    /// VerifyWithKey requires schema 1, a key_id equal to the expected key, and both payload and
    /// signature present as base64 text.
    /// </summary>
    public sealed class SignedEnvelope
    {
        public int schema { get; set; }
        public string key_id { get; set; }
        public string payload { get; set; }
        public string signature { get; set; }
    }
    public sealed class UpdateArtifact
    {
        public string Url { get; set; }
        public long Bytes { get; set; }
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// Published and Expires are compared against Unix seconds in ValidateRelease, and Build must
    /// match the build segment of every artifact path.
    /// </summary>
    public sealed class ReleaseInfo
    {
        public int Schema { get; set; }
        public string Product { get; set; }
        public string Channel { get; set; }
        public string Platform { get; set; }
        public string Version { get; set; }
        public long Build { get; set; }
        public long Published { get; set; }
        public long Expires { get; set; }
        public int MinUpdater { get; set; }
        public string PackageEnvelope { get; set; }
        public Dictionary<string, UpdateArtifact> Artifacts { get; set; }
    }

    public static class UpdateTrust
    {
        /// <summary>
        /// Must equal key_id in every envelope checked through Verify; envelopes naming any other
        /// key are rejected before the signature is checked.
        /// </summary>
        public const string KeyId = "ixtetix-updates-20261106";
        public const string ManifestUrl = "https://updates.vendor.example/channels/stable/windows-x64.json";
        /// <summary>
        /// Caps metadata downloads and package manifests at 256 KiB; MaxArtifact below caps
        /// artifacts at 512 MiB.
        /// </summary>
        public const int MaxManifest = 256 * 1024;
        public const long MaxArtifact = 512L * 1024 * 1024;
        /// <summary>
        /// Reads a stream to the end in 8 KiB chunks, failing as soon as the total would pass
        /// limit, so at most limit bytes are ever buffered; an empty stream gives an empty array.
        /// </summary>
        public static byte[] ReadSmall(Stream stream, int limit)
        {
            using(var buffer = new MemoryStream())
            {
                var chunk = new byte[8192];
                int read;
                while((read = stream.Read(chunk, 0, chunk.Length)) != 0)
                {
                    if(buffer.Length + read > limit) throw new InvalidDataException("Package metadata is too large.");
                    buffer.Write(chunk, 0, read);
                }
                return buffer.ToArray();
            }
        }
        /// <summary>
        /// Loads the public key XML from the assembly's embedded resources; a missing resource
        /// throws instead of returning null.
        /// </summary>
        static string PublicXml(string resource = "updates.public.xml")
        {
            using(var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if(stream == null) throw new InvalidDataException("Missing package verification key.");
                using(var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }
        public static T Verify<T>(byte[] bytes)
        {
            return VerifyWithKey<T>(bytes, PublicXml());
        }
        /// <summary>
        /// Takes the key and key id explicitly; Verify passes the embedded key and KeyId.
        /// </summary>
        internal static T VerifyWithKey<T>(byte[] bytes, string publicXml, string keyId = KeyId)
        {
            if(bytes == null || bytes.Length > MaxManifest) throw new InvalidDataException("Invalid package signature.");
            SignedEnvelope envelope = Package.Json.Deserialize<SignedEnvelope>(Encoding.UTF8.GetString(bytes));
            if(envelope == null || envelope.schema != 1 || envelope.key_id != keyId ||
               envelope.payload == null || envelope.signature == null) throw new InvalidDataException("Invalid package signature.");
            // Malformed base64 throws FormatException here rather than InvalidDataException.
            byte[] payload = Convert.FromBase64String(envelope.payload);
            byte[] signature = Convert.FromBase64String(envelope.signature);
            // A 3072-bit key gives exactly 384-byte signatures, so any other length is refused
            // before the key is loaded.
            if(payload.Length > 128 * 1024 || signature.Length != 384) throw new InvalidDataException("Invalid package signature.");
            using(var key = new RSACryptoServiceProvider(new CspParameters(24)))
            {
                key.PersistKeyInCsp = false;
                key.FromXmlString(publicXml);
                // Checking KeySize also rejects a resource holding a key of another size; the
                // payload is deserialized only after this check passes.
                if(key.KeySize != 3072 || !key.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("Invalid package signature.");
            }
            return Package.Json.Deserialize<T>(Encoding.UTF8.GetString(payload));
        }
        public static bool IsHash(string value)
        {
            // Accepts exactly 64 hex digits in either case, the text length of a SHA-256 digest.
            return value != null && value.Length == 64 && value.All(Uri.IsHexDigit);
        }
        public static PackageManifest PackageMetadata(byte[] signed)
        {
            return ValidatePackage(Verify<PackageManifest>(signed), signed);
        }
        internal static PackageManifest InstalledMetadata(byte[] signed)
        {
            return PackageMetadata(signed);
        }
        /// <summary>
        /// Accepts four channel names here; ClientPackage and ValidateRelease further require
        /// website. Version is limited to 64 characters, the file list to 1 to 128 entries, and the
        /// uninstaller to 16 MiB.
        /// </summary>
        static PackageManifest ValidatePackage(PackageManifest manifest, byte[] signed)
        {
            if(manifest == null || manifest.Schema != 1 || manifest.Product != "IxteTix" ||
               manifest.Platform != "windows-x64" || manifest.Build <= 0 ||
               (manifest.Channel != "website" && manifest.Channel != "steam" &&
                manifest.Channel != "beta" && manifest.Channel != "public-beta") ||
               string.IsNullOrWhiteSpace(manifest.Version) || manifest.Version.Length > 64 ||
               manifest.Files == null || manifest.Files.Length == 0 || manifest.Files.Length > 128 ||
               manifest.ArchiveBytes <= 0 || manifest.ArchiveBytes > MaxArtifact ||
               manifest.UninstallerBytes <= 0 || manifest.UninstallerBytes > 16L * 1024 * 1024 ||
               !IsHash(manifest.ArchiveSha256) || !IsHash(manifest.UninstallerSha256))
                throw new InvalidDataException("Invalid package metadata.");
            // Keeps the exact signed bytes on the manifest alongside the parsed fields.
            manifest.SignedBytes = signed;
            return manifest;
        }
        /// <summary>
        /// Only an https address on the download host at port 443, with no user info, query,
        /// fragment or percent escapes, and a path of the form /releases/{build}/{name} passes. For
        /// build 42, /releases/42/setup.exe splits into four parts and is accepted, while
        /// /releases/42/x/setup.exe gives five and /releases/42/ ends with a slash.
        /// </summary>
        public static Uri ArtifactUrl(UpdateArtifact artifact, long build)
        {
            Uri url;
            if(artifact == null || artifact.Bytes <= 0 || artifact.Bytes > MaxArtifact || !IsHash(artifact.Sha256) ||
               !Uri.TryCreate(artifact.Url, UriKind.Absolute, out url) ||
               url.Scheme != "https" || url.Host != "download.vendor.example" ||
               url.Port != 443 || url.UserInfo.Length != 0 || url.Query.Length != 0 ||
               url.Fragment.Length != 0 || url.AbsolutePath.Contains("%") ||
               !url.AbsolutePath.StartsWith("/releases/" + build.ToString(CultureInfo.InvariantCulture) + "/", StringComparison.Ordinal) ||
               url.AbsolutePath.Split('/').Length != 4 || url.AbsolutePath.EndsWith("/"))
                throw new InvalidDataException("Invalid package download address.");
            return url;
        }
        public static void ValidateRelease(ReleaseInfo release, long now)
        {
            // MinUpdater must be exactly 1. Published may be at most 900 seconds after now, and
            // Expires must be in the future, after Published, and at most 366 days later.
            if(release == null || release.Schema != 1 || release.Product != "IxteTix" || release.Channel != "website" ||
               release.Platform != "windows-x64" || release.Build <= 0 || release.MinUpdater < 1 || release.MinUpdater > 1 ||
               release.Published <= 0 || release.Published > now + 900 ||
               release.Expires <= now || release.Expires <= release.Published || release.Expires - release.Published > 366L * 24 * 60 * 60 ||
               string.IsNullOrWhiteSpace(release.Version) || release.Version.Length > 64 || release.Artifacts == null)
                throw new InvalidDataException("Invalid or expired package release.");
            // All four artifacts must be present and each address must pass ArtifactUrl for this
            // build; extra keys are ignored.
            foreach(string name in new[] { "installer", "client", "portable", "online" })
            {
                UpdateArtifact artifact;
                if(!release.Artifacts.TryGetValue(name, out artifact)) throw new InvalidDataException("Incomplete package release.");
                ArtifactUrl(artifact, release.Build);
            }
            // The embedded package manifest is a separately signed envelope and must agree with
            // the release on build, version and website channel.
            var manifest = PackageMetadata(Convert.FromBase64String(release.PackageEnvelope));
            if(manifest.Build != release.Build || manifest.Version != release.Version || manifest.Channel != "website")
                throw new InvalidDataException("Package release metadata does not match.");
        }
        static HttpWebResponse Request(string url)
        {
            // This sets TLS 1.2 for every later connection in the process, not just this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Redirects are not followed, and only a 200 response is returned; any other status is
            // disposed and reported as a download failure.
            request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 30000;
            request.UserAgent = "IxteTix-Update/1";
            request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            var response = (HttpWebResponse)request.GetResponse();
            if(response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new IOException("Package download failed."); }
            return response;
        }
        /// <summary>
        /// Downloads the release feed under the metadata size cap, verifies its signature, then
        /// validates it against the current Unix time; any failure throws.
        /// </summary>
        public static ReleaseInfo Latest()
        {
            byte[] signed;
            using(var response = Request(ManifestUrl))
            using(var stream = response.GetResponseStream()) signed = ReadSmall(stream, MaxManifest);
            var release = Verify<ReleaseInfo>(signed);
            ValidateRelease(release, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            return release;
        }
        /// <summary>
        /// Hashes the stream in 128 KiB blocks, stopping as soon as it passes expectedBytes; both
        /// the exact length and the digest must match. BitConverter gives dash-separated uppercase
        /// hex, so the dashes are removed and the comparison ignores case.
        /// </summary>
        public static void CheckHash(Stream input, long expectedBytes, string expectedHash)
        {
            using(var hash = SHA256.Create())
            {
                var buffer = new byte[128 * 1024]; long total = 0; int read;
                while((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read; if(total > expectedBytes) throw new InvalidDataException("Package size mismatch.");
                    hash.TransformBlock(buffer, 0, read, buffer, 0);
                }
                hash.TransformFinalBlock(buffer, 0, 0);
                if(total != expectedBytes || !string.Equals(BitConverter.ToString(hash.Hash).Replace("-", ""),
                   expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package integrity check failed.");
            }
        }
        /// <summary>
        /// Checks the address, writes to a unique temporary file beside destination, and moves it
        /// into place only after size and hash match. cancelled is polled before the request and
        /// after each read. The finally block deletes the temporary file after any failure or
        /// cancellation; after a successful move there is nothing left to delete.
        /// </summary>
        public static void Download(UpdateArtifact artifact, long build, string destination, Action<int> progress, Func<bool> cancelled)
        {
            Uri url = ArtifactUrl(artifact, build);
            string temporary = destination + ".part-" + Guid.NewGuid().ToString("N");
            try
            {
                if(cancelled()) throw new OperationCanceledException();
                using(var response = Request(url.AbsoluteUri))
                using(var stream = response.GetResponseStream())
                using(var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using(var hash = SHA256.Create())
                {
                    // A declared Content-Length must equal the expected size; a response without
                    // one reports -1 and is checked by the running count instead.
                    if(response.ContentLength >= 0 && response.ContentLength != artifact.Bytes) throw new InvalidDataException("Package size mismatch.");
                    var buffer = new byte[128 * 1024]; long read = 0; int count;
                    // The 15-minute limit covers the whole body and is checked after each read, on
                    // top of the per-read timeout set in Request.
                    var deadline = DateTime.UtcNow.AddMinutes(15);
                    while((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if(cancelled()) throw new OperationCanceledException();
                        if(DateTime.UtcNow > deadline) throw new IOException("Package download timed out.");
                        read += count; if(read > artifact.Bytes) throw new InvalidDataException("Package size mismatch.");
                        output.Write(buffer, 0, count); hash.TransformBlock(buffer, 0, count, buffer, 0);
                        // Progress is capped at 99 until the move succeeds; 256 KiB of a 1 MiB
                        // artifact reports 25. Bytes is positive after ArtifactUrl, so this never
                        // divides by zero.
                        progress((int)Math.Min(99, read * 100 / artifact.Bytes));
                    }
                    hash.TransformFinalBlock(buffer, 0, 0); output.Flush(true);
                    if(read != artifact.Bytes || !string.Equals(BitConverter.ToString(hash.Hash).Replace("-", ""),
                       artifact.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package integrity check failed.");
                }
                // File.Move throws if destination already exists, leaving the verified temporary
                // file to be deleted by the finally block.
                File.Move(temporary, destination); progress(100);
            }
            finally { if(File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
