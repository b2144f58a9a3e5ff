// Stand-in for the three servers GarroTia talks to and that can't be had here: the SoldeVik backend
// (accounts, sessions, join tickets, the signed TellaviaClient release), the launcher update host, and
// Modrinth's API and CDN (one Fabric API version). It makes its own keys, jars and certificates at start.
// http://127.0.0.1:8787 is the development backend; https://127.0.0.1:443 serves auth.soldevik.com,
// api.modrinth.com and cdn.modrinth.com with a certificate from a local CA written to <folder>/ca.crt.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

var folder = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("garrotia-servers").FullName;
const string Kid = "prod-release-2026-09";
// The Fabric loader that the CmlLib stand-in installs; the signed release must name the one installed.
const string LoaderVersion = "0.16.10";
const string GameVersion = "1.20.1";
const string ClientVersion = "1.0.0";
const string FabricApiVersion = "0.92.2";
const string UpdateVersion = "0.5.6";

var signingKey = new Ed25519PrivateKeyParameters(new Org.BouncyCastle.Security.SecureRandom());
var ticketKey = RandomNumberGenerator.GetBytes(32);
// Counters grow with the start time, so a restarted stand-in never looks like a rollback.
var releaseCounter = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
var clientJar = Jar("tellaviaclient", ClientVersion);
var fabricApiJar = Jar("fabric-api", FabricApiVersion);
var updateExe = Encoding.ASCII.GetBytes("MZ GarroTia " + UpdateVersion + " stand-in");
var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var sessions = new ConcurrentDictionary<string, Session>();

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, 8787);
    kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(Certificates(folder)));
});
var app = builder.Build();

app.MapGet("/health", (HttpContext context) => Results.Json(new { ok = true, productionMode = context.Request.IsHttps }));

app.MapPost("/account/register", (Credentials request) =>
{
    if (string.IsNullOrWhiteSpace(request.Account) || string.IsNullOrWhiteSpace(request.Password) || string.IsNullOrWhiteSpace(request.MinecraftUsername))
        return Refuse(400, "Hesap adı, şifre ve Minecraft adı boş olamaz.");
    var salt = RandomNumberGenerator.GetBytes(16);
    var account = new Account(salt, Hash(request.Password, salt), request.MinecraftUsername.Trim());
    return accounts.TryAdd(request.Account.Trim(), account) ? Results.Json(new { ok = true }) : Refuse(409, "Bu hesap adı zaten alınmış.");
});

app.MapPost("/account/login", (Credentials request) =>
{
    if (!accounts.TryGetValue(request.Account?.Trim() ?? "", out var account) ||
        !CryptographicOperations.FixedTimeEquals(account.PasswordHash, Hash(request.Password ?? "", account.Salt)))
        return Refuse(401, "Hesap adı veya şifre yanlış.");
    if (!string.Equals(account.MinecraftUsername, request.MinecraftUsername?.Trim(), StringComparison.OrdinalIgnoreCase))
        return Refuse(403, "Bu hesap başka bir Minecraft adına kayıtlı: " + account.MinecraftUsername);
    var token = Base64Url(RandomNumberGenerator.GetBytes(32));
    sessions[token] = new Session(account.MinecraftUsername, DateTimeOffset.UtcNow.AddHours(12));
    return Results.Json(new { ok = true, sessionToken = token });
});

app.MapPost("/join-ticket", (TicketRequest request) =>
{
    if (request.SessionToken is null || !sessions.TryGetValue(request.SessionToken, out var session) || session.ExpiresAt < DateTimeOffset.UtcNow)
        return Refuse(401, "session-expired");
    if (!string.Equals(session.Username, request.Username, StringComparison.Ordinal)) return Refuse(403, "username-mismatch");
    if (string.IsNullOrEmpty(request.ServerChallenge) || request.BuildSha256?.Length != 64) return Refuse(400, "bad-request");
    // The ticket binds the user, the client build and the game server's challenge.
    var ticket = HMACSHA256.HashData(ticketKey, Encoding.UTF8.GetBytes(session.Username + "\n" + request.BuildSha256.ToLowerInvariant() + "\n" + request.ServerChallenge));
    return Results.Json(new { ok = true, token = Base64Url(ticket) });
});

app.MapGet("/release/public-key", () => Results.Json(new { ok = true, kid = Kid, publicKeyBase64 = Convert.ToBase64String(signingKey.GeneratePublicKey().GetEncoded()) }));

app.MapGet("/release/manifest", (HttpContext context) =>
{
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    return Signed("SOLDEVIK-RELEASE-MANIFEST-V1\n", new
    {
        releaseId = "stand-in-" + releaseCounter, releaseCounter, clientVersion = ClientVersion, fabricLoaderVersion = LoaderVersion,
        clientSha256 = Convert.ToHexStringLower(SHA256.HashData(clientJar)), clientSize = clientJar.Length,
        // Absolute on the backend's own origin: Mono reads a bare "/path" as an absolute file URI.
        downloadPath = context.Request.Scheme + "://" + context.Request.Host + "/release/download/TellaviaClient-" + ClientVersion + ".jar", createdAt = now, expiresAt = now + 3600,
    });
});

app.MapGet("/release/download/TellaviaClient-" + ClientVersion + ".jar", () => Results.Bytes(clientJar, "application/java-archive"));

app.MapGet("/launcher/update-manifest.json", () =>
{
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    return Signed("SOLDEVIK-LAUNCHER-UPDATE-V1\n", new
    {
        manifestVersion = 1, kid = Kid, launcherVersion = UpdateVersion, updateCounter = 6, createdAt = now, expiresAt = now + 86400,
        sha256 = Convert.ToHexStringLower(SHA256.HashData(updateExe)), size = updateExe.Length,
        downloadPath = "/launcher/releases/SoldeVikLauncher-" + UpdateVersion + ".exe",
    });
});

app.MapGet("/launcher/releases/SoldeVikLauncher-" + UpdateVersion + ".exe", () => Results.Bytes(updateExe, "application/octet-stream"));

// Returns at most one version with a trimmed object: no ids, dates, file sizes or sha1 hash.
// Modrinth's endpoint lists every matching version of the project with those fields.
app.MapGet("/v2/project/fabric-api/version", (string? game_versions, string? loaders) =>
{
    // Modrinth's filters are JSON arrays; only a request that allows this version's game and loader gets it.
    bool Allows(string? filter, string value) => filter is null || (JsonSerializer.Deserialize<string[]>(filter) ?? []).Contains(value);
    if (!Allows(game_versions, GameVersion) || !Allows(loaders, "fabric")) return Results.Json(Array.Empty<object>());
    var filename = "fabric-api-" + FabricApiVersion + ".jar";
    return Results.Json(new[]
    {
        new
        {
            version_number = FabricApiVersion, game_versions = new[] { GameVersion }, loaders = new[] { "fabric" },
            files = new[] { new { url = "https://cdn.modrinth.com/data/fabric-api/versions/" + FabricApiVersion + "/" + filename, filename, primary = true,
                hashes = new { sha512 = Convert.ToHexStringLower(SHA512.HashData(fabricApiJar)) } } },
        },
    });
});

// This path uses the slug and version number, whereas real cdn.modrinth.com URLs carry the project
// and version ids.
app.MapGet("/data/fabric-api/versions/" + FabricApiVersion + "/fabric-api-" + FabricApiVersion + ".jar", () => Results.Bytes(fabricApiJar, "application/java-archive"));

await app.StartAsync();
Console.WriteLine("Stand-in servers ready; CA certificate: " + Path.Combine(folder, "ca.crt"));
await app.WaitForShutdownAsync();

IResult Refuse(int status, string error) => Results.Json(new { ok = false, error }, statusCode: status);

static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

// An envelope whose Ed25519 signature covers the domain string followed by the payload JSON.
IResult Signed(string domain, object payload)
{
    var json = JsonSerializer.SerializeToUtf8Bytes(payload);
    var message = Encoding.ASCII.GetBytes(domain).Concat(json).ToArray();
    var signer = new Ed25519Signer();
    signer.Init(true, signingKey);
    signer.BlockUpdate(message, 0, message.Length);
    return Results.Json(new { ok = true, kid = Kid, payloadBase64 = Base64Url(json), signatureBase64 = Base64Url(signer.GenerateSignature()) });
}

// A Fabric mod jar: a zip whose fabric.mod.json names the mod id.
static byte[] Jar(string id, string version)
{
    using var buffer = new MemoryStream();
    using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
    using (var writer = new StreamWriter(zip.CreateEntry("fabric.mod.json").Open()))
        writer.Write(JsonSerializer.Serialize(new { schemaVersion = 1, id, version, environment = "client" }));
    return buffer.ToArray();
}

// A local CA (written as ca.crt for the launcher's trust store) and a server certificate it signs.
static X509Certificate2 Certificates(string folder)
{
    var now = DateTimeOffset.UtcNow;
    using var caKey = RSA.Create(2048);
    var caRequest = new CertificateRequest("CN=GarroTia stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
    caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
    using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));
    Directory.CreateDirectory(folder);
    File.WriteAllText(Path.Combine(folder, "ca.crt"), ca.ExportCertificatePem());

    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=auth.soldevik.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    foreach (var host in new[] { "auth.soldevik.com", "api.modrinth.com", "cdn.modrinth.com" }) names.AddDnsName(host);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
    using var signed = request.Create(ca, now.AddDays(-1), now.AddDays(30), RandomNumberGenerator.GetBytes(12));
    return X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
}

record Credentials(string? Account, string? Password, string? MinecraftUsername);
record TicketRequest(string? SessionToken, string? Username, string? BuildSha256, string? ServerChallenge, string? LauncherVersion);
record Account(byte[] Salt, byte[] PasswordHash, string MinecraftUsername);
record Session(string Username, DateTimeOffset ExpiresAt);
