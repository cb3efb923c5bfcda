// Stand-in for the IxteTix update server (updates.vendor.example) and download server
// (download.vendor.example), which cannot be reached here. On start it makes a real signed release
// from its inputs and serves it over HTTPS on 127.0.0.1:443 with a self-signed certificate for both
// host names, written out so that it can be trusted.
// Arguments: build version app-folder setup-exe private-key-xml output-folder
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

long build = long.Parse(args[0]);
string version = args[1], app = args[2], output = args[5];
byte[] setup = File.ReadAllBytes(args[3]);
using var signer = RSA.Create();
signer.FromXmlString(File.ReadAllText(args[4]));
Directory.CreateDirectory(output);

string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
byte[] Sign(object value)
{
    byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value);
    return JsonSerializer.SerializeToUtf8Bytes(new
    {
        schema = 1, key_id = "ixtetix-updates-20261106", payload = Convert.ToBase64String(payload),
        signature = Convert.ToBase64String(signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
    });
}
byte[] Zip(IEnumerable<(string Name, byte[] Bytes)> entries)
{
    using var memory = new MemoryStream();
    using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        foreach (var (name, bytes) in entries)
            using (var stream = zip.CreateEntry(name).Open()) stream.Write(bytes);
    return memory.ToArray();
}

var files = Directory.GetFiles(app, "*", SearchOption.AllDirectories)
    .Select(f => (Name: Path.GetRelativePath(app, f).Replace('\\', '/'), Bytes: File.ReadAllBytes(f)))
    .OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
byte[] payloadZip = Zip(files);
byte[] signature = Sign(new
{
    Schema = 1, Build = build, Channel = "website", Platform = "windows-x64",
    ArchiveBytes = payloadZip.LongLength, ArchiveSha256 = Sha(payloadZip),
    UninstallerBytes = setup.LongLength, UninstallerSha256 = Sha(setup),
    Product = "IxteTix", Version = version, SourceCommit = "stand-in",
    Files = files.Select(f => new { Path = f.Name, Bytes = f.Bytes.LongLength, Sha256 = Sha(f.Bytes) })
});
byte[] client = Zip([("package.signature.json", signature), ("payload.zip", payloadZip), ("Uninstall.exe", setup)]);
// The full and online installers are both this setup program here; the portable edition is the app's files.
var artifacts = new Dictionary<string, byte[]> { ["installer"] = setup, ["client"] = client, ["portable"] = payloadZip, ["online"] = setup };
long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
byte[] release = Sign(new
{
    Schema = 1, Product = "IxteTix", Channel = "website", Platform = "windows-x64", Version = version, Build = build,
    Published = now, Expires = now + 180L * 24 * 60 * 60, MinUpdater = 1, PackageEnvelope = Convert.ToBase64String(signature),
    Artifacts = artifacts.ToDictionary(a => a.Key, a => new
    {
        Url = $"https://download.vendor.example/releases/{build}/{a.Key}", Bytes = a.Value.LongLength, Sha256 = Sha(a.Value)
    })
});

using var certificateKey = RSA.Create(2048);
// A new subject each start: Mono finds a trusted certificate by its subject, so one left from an earlier start must not shadow this one.
var request = new CertificateRequest($"CN=IxteTix update stand-in {Guid.NewGuid():N}", certificateKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("updates.vendor.example");
names.AddDnsName("download.vendor.example");
request.CertificateExtensions.Add(names.Build());
using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(Path.Combine(output, "server.crt"), certificate.ExportCertificatePem());

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var server = builder.Build();
server.MapGet("/channels/stable/windows-x64.json", () => Results.Bytes(release, "application/json")).RequireHost("updates.vendor.example");
foreach (var (name, bytes) in artifacts)
    server.MapGet($"/releases/{build}/{name}", () => Results.Bytes(bytes, "application/octet-stream")).RequireHost("download.vendor.example");
server.Run();
