namespace GarroTia.Models;

// Backend and update-host messages. AuthClient.Parse needs a public parameterless constructor and
// sets Error by reflection, so these are classes with settable properties.
public class BasicResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

public sealed class AccountLoginResponse : BasicResponse
{
    public string SessionToken { get; set; } = "";
}

public sealed class TokenResponse : BasicResponse
{
    public string Token { get; set; } = "";
}

public sealed class ReleasePublicKeyResponse : BasicResponse
{
    public string Kid { get; set; } = "";
    public string PublicKeyBase64 { get; set; } = "";
}

/// <summary>
/// A signed payload: base64url JSON and an Ed25519 signature over a domain string plus that JSON.
/// </summary>
public class LauncherUpdateEnvelope
{
    public bool Ok { get; set; }
    public string Kid { get; set; } = "";
    public string PayloadBase64 { get; set; } = "";
    public string SignatureBase64 { get; set; } = "";
}

public sealed class SignedReleaseManifestResponse : LauncherUpdateEnvelope
{
    public string? Error { get; set; }
}

public sealed class LauncherUpdatePayload
{
    public int ManifestVersion { get; set; }
    public string Kid { get; set; } = "";
    public string LauncherVersion { get; set; } = "";
    public long UpdateCounter { get; set; }
    public long CreatedAt { get; set; }
    public long ExpiresAt { get; set; }
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string DownloadPath { get; set; } = "";
}

public sealed record AvailableLauncherUpdate(LauncherUpdateEnvelope Envelope, LauncherUpdatePayload Payload);

/// <summary>
/// The signed TellaviaClient release that ManagedClientRuntime downloads.
/// </summary>
public sealed class ReleaseManifestPayload
{
    public string ReleaseId { get; set; } = "";
    public long ReleaseCounter { get; set; }
    public string ClientVersion { get; set; } = "";
    public string FabricLoaderVersion { get; set; } = "";
    public string ClientSha256 { get; set; } = "";
    public long ClientSize { get; set; }
    public string DownloadPath { get; set; } = "";
    public long CreatedAt { get; set; }
    public long ExpiresAt { get; set; }
}
