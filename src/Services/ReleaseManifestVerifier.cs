using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NSec.Cryptography;
using GarroTia.Models;

namespace GarroTia.Services;

/// <summary>
/// Checks the backend's signed TellaviaClient release manifest, in the manner of
/// LauncherUpdateService.VerifyEnvelope but under a domain string of its own, so an update
/// signature can never pass as a release signature or the other way round.
/// </summary>
public static class ReleaseManifestVerifier
{
    internal const string Domain = "SOLDEVIK-RELEASE-MANIFEST-V1\n";
    private const long MaxClientSize = 64L * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly Regex ShaPattern = new(@"^[a-fA-F0-9]{64}$", RegexOptions.Compiled);

    /// <summary>
    /// The key published by the backend is trusted only in development mode and only from a
    /// loopback backend; everything else gets the pinned production release key.
    /// </summary>
    public static ReleasePublicKeyResponse ResolveTrustedKey(string backendUrl, ReleasePublicKeyResponse? published)
    {
        if (RuntimeConfig.DevelopmentMode && published is { Ok: true } && Uri.TryCreate(backendUrl, UriKind.Absolute, out var uri) && uri.IsLoopback)
            return published;
        return new ReleasePublicKeyResponse { Ok = true, Kid = LauncherUpdateService.KeyId, PublicKeyBase64 = LauncherUpdateService.PublicKeyBase64 };
    }

    public static ReleaseManifestPayload Verify(SignedReleaseManifestResponse envelope, ReleasePublicKeyResponse trustedKey)
    {
        if (!envelope.Ok) throw new InvalidOperationException("İmzalı release manifesti alınamadı: " + envelope.Error);
        // Cheap length and key-id checks come before any decoding.
        if (envelope.Kid != trustedKey.Kid || envelope.PayloadBase64.Length > 12_000 || envelope.SignatureBase64.Length > 200)
            throw new InvalidOperationException("İmzalı release manifesti geçersiz.");
        var payload = LauncherUpdateService.Decode64(envelope.PayloadBase64);
        var signature = LauncherUpdateService.Decode64(envelope.SignatureBase64);
        if (payload.Length > 8192 || signature.Length != 64) throw new InvalidOperationException("Release manifestinin boyutu geçersiz.");
        var publicKey = PublicKey.Import(SignatureAlgorithm.Ed25519, Convert.FromBase64String(trustedKey.PublicKeyBase64), KeyBlobFormat.RawPublicKey);
        if (!SignatureAlgorithm.Ed25519.Verify(publicKey, LauncherUpdateService.Combine(Encoding.ASCII.GetBytes(Domain), payload), signature))
            throw new InvalidOperationException("Release manifesti imzası doğrulanamadı.");
        var manifest = JsonSerializer.Deserialize<ReleaseManifestPayload>(payload, JsonOptions) ?? throw new InvalidOperationException("Release manifesti içeriği geçersiz.");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The same clock skew tolerance as the update manifest; the size limits are those that
        // AuthClient.DownloadClientAsync enforces.
        if (!ShaPattern.IsMatch(manifest.ClientSha256) || manifest.ClientSize <= 0 || manifest.ClientSize > MaxClientSize ||
            manifest.ReleaseCounter <= 0 || string.IsNullOrWhiteSpace(manifest.ReleaseId) || string.IsNullOrWhiteSpace(manifest.ClientVersion) ||
            string.IsNullOrWhiteSpace(manifest.FabricLoaderVersion) || string.IsNullOrWhiteSpace(manifest.DownloadPath) ||
            manifest.CreatedAt > now + 60 || manifest.ExpiresAt <= manifest.CreatedAt || manifest.ExpiresAt < now - 30)
            throw new InvalidOperationException("İmzalı release manifesti güvenlik koşullarını geçmedi.");
        return manifest;
    }
}
