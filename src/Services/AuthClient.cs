/*
 * Wraps the launcher's HTTP calls to a backend: a health check, the signed release manifest, a
 * development release key, the client artifact download, account register and login, and
 * join-ticket requests. Every URL is built from Normalize, so only the scheme, host and port of
 * the configured backend are used. Every method except DownloadClientAsync catches all exceptions.
 * HealthAsync reports a failure as false, and the others return a response object with Ok false
 * and the message in Error. DownloadClientAsync throws instead. One HttpClient with a 20 second
 * timeout is shared by all calls and disposed with the instance.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GarroTia.Models;

namespace GarroTia.Services;

public sealed class AuthClient : IDisposable
{
    private readonly HttpClient _http;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public AuthClient()
    {
        // With redirects off, a 3xx reply comes back as the response itself. HealthAsync then
        // reports failure, and DownloadClientAsync rejects it by status code.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
    }

    public async Task<bool> HealthAsync(string backendUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.GetAsync(Normalize(backendUrl) + "/health", cancellationToken);
            if (!response.IsSuccessStatusCode) return false;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            // Healthy means a success status and a JSON body whose ok is literally true. Outside
            // development mode, productionMode must also be true. A parse error or network failure
            // lands in the catch and gives false.
            if (!doc.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) return false;
            return RuntimeConfig.DevelopmentMode || (doc.RootElement.TryGetProperty("productionMode", out var prod) && prod.ValueKind == JsonValueKind.True);
        }
        catch
        {
            return false;
        }
    }

    public async Task<SignedReleaseManifestResponse> GetSignedReleaseManifestAsync(string backendUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.GetAsync(Normalize(backendUrl) + "/release/manifest", cancellationToken);
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            return Parse<SignedReleaseManifestResponse>(response, json, "Geçersiz imzalı release manifesti");
        }
        catch (Exception ex)
        {
            return new SignedReleaseManifestResponse { Ok = false, Error = ex.Message };
        }
    }

    public async Task<ReleasePublicKeyResponse> GetDevelopmentReleasePublicKeyAsync(string backendUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            // The key is fetched only when the backend host is loopback. Any other host gets an
            // error response without a request being sent.
            if (!Uri.TryCreate(Normalize(backendUrl), UriKind.Absolute, out var u) || !u.IsLoopback)
            {
                return new ReleasePublicKeyResponse { Ok = false, Error = "DEV release key bootstrap sadece localhost için." };
            }
            using var response = await _http.GetAsync(Normalize(backendUrl) + "/release/public-key", cancellationToken);
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            return Parse<ReleasePublicKeyResponse>(response, json, "Geçersiz release public key yanıtı");
        }
        catch (Exception ex)
        {
            return new ReleasePublicKeyResponse { Ok = false, Error = ex.Message };
        }
    }

    public async Task DownloadClientAsync(string backendUrl, string downloadPath, string destination, long expectedSize, CancellationToken cancellationToken = default)
    {
        // The artifact URL is resolved against the backend root. An absolute path must share
        // scheme, host and port with it. A relative one such as /files/c.jar has its leading
        // slashes trimmed and becomes the backend root plus files/c.jar.
        var backend = new Uri(Normalize(backendUrl) + "/");
        Uri uri;
        if (Uri.TryCreate(downloadPath, UriKind.Absolute, out var absolute))
        {
            if (!SameOrigin(backend, absolute)) throw new InvalidOperationException("Artifact download host/scheme backend ile aynı değil.");
            uri = absolute;
        }
        else
        {
            // Relative paths containing .. anywhere, even inside a name, or any backslash are
            // refused.
            if (downloadPath.Contains("..", StringComparison.Ordinal) || downloadPath.Contains('\\'))
            {
                throw new InvalidOperationException("Geçersiz artifact download path.");
            }
            uri = new Uri(backend, downloadPath.TrimStart('/'));
        }

        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        var status = (int)response.StatusCode;
        if (status is >= 300 and < 400) throw new InvalidOperationException("Artifact redirect reddedildi.");
        response.EnsureSuccessStatusCode();
        // Size rules: expectedSize must lie between 1 byte and 64 MiB (67,108,864 bytes), and a
        // Content-Length header, when present, must match it. The copy loop aborts as soon as more
        // bytes arrive than expected, and the final count must equal expectedSize exactly.
        const long hardCap = 64L * 1024 * 1024;
        if (expectedSize <= 0 || expectedSize > hardCap) throw new InvalidOperationException("Artifact size policy dışında.");
        if (response.Content.Headers.ContentLength is { } announced && announced != expectedSize)
            throw new InvalidOperationException("HTTP Content-Length manifest boyutuyla uyuşmuyor.");
        using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, true);
        var buffer = new byte[128 * 1024];
        long total = 0;
        while (true) { int read = await input.ReadAsync(buffer, cancellationToken); if (read <= 0) break; total += read; if (total > expectedSize || total > hardCap) throw new InvalidOperationException("Artifact beklenen boyutu aştı."); await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken); }
        await output.FlushAsync(cancellationToken);
        if (total != expectedSize) throw new InvalidOperationException("Artifact eksik/uzun indirildi.");
    }

    /// <summary>
    /// Scheme and host are compared case-insensitively and the port exactly, so an implicit https
    /// port and an explicit :443 match because Uri reports both as 443.
    /// </summary>
    private static bool SameOrigin(Uri a, Uri b) => a.Scheme.Equals(b.Scheme, StringComparison.OrdinalIgnoreCase) && a.Host.Equals(b.Host, StringComparison.OrdinalIgnoreCase) && a.Port == b.Port;

    public async Task<BasicResponse> RegisterAsync(string backendUrl, string account, string password, string minecraftUsername, CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(Normalize(backendUrl) + "/account/register", new { account, password, minecraftUsername }, ct);
            var json = await response.Content.ReadAsStringAsync(ct);
            return Parse<BasicResponse>(response, json, "Geçersiz kayıt yanıtı");
        }
        catch (Exception ex)
        {
            return new BasicResponse { Ok = false, Error = ex.Message };
        }
    }

    public async Task<AccountLoginResponse> LoginAsync(string backendUrl, string account, string password, string minecraftUsername, CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(Normalize(backendUrl) + "/account/login", new { account, password, minecraftUsername }, ct);
            var json = await response.Content.ReadAsStringAsync(ct);
            return Parse<AccountLoginResponse>(response, json, "Geçersiz giriş yanıtı");
        }
        catch (Exception ex)
        {
            return new AccountLoginResponse { Ok = false, Error = ex.Message };
        }
    }

    public async Task<TokenResponse> RequestJoinTicketAsync(string backendUrl, string sessionToken, string username, string buildSha256, string serverChallenge, CancellationToken ct = default)
    {
        try
        {
            // Besides the session and challenge, the request carries the build hash and a fixed
            // launcher version string.
            using var response = await _http.PostAsJsonAsync(Normalize(backendUrl) + "/join-ticket", new { sessionToken, username, buildSha256, serverChallenge, launcherVersion = "0.5.5-M5.8-SEC3-PROD6" }, ct);
            var json = await response.Content.ReadAsStringAsync(ct);
            return Parse<TokenResponse>(response, json, "Geçersiz join-ticket yanıtı");
        }
        catch (Exception ex)
        {
            return new TokenResponse { Ok = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Deserializes with case-insensitive names. A non-null result is returned as is, except that
    /// on a non-success status an Error that is present but blank is set to HTTP plus the code; a
    /// null Error is left alone. Invalid JSON or a JSON null falls through to a new T whose Error
    /// is the fallback plus the code, for example the message followed by (HTTP 502).
    /// </summary>
    private static T Parse<T>(HttpResponseMessage response, string json, string fallback) where T : class, new()
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<T>(json, JsonOptions);
            if (parsed is not null)
            {
                var errorProp = typeof(T).GetProperty("Error");
                if (!response.IsSuccessStatusCode)
                {
                    var current = errorProp?.GetValue(parsed) as string;
                    if (current is not null && string.IsNullOrWhiteSpace(current))
                        errorProp!.SetValue(parsed, $"HTTP {(int)response.StatusCode}");
                }
                return parsed;
            }
        }
        catch
        {
        }

        var result = new T();
        typeof(T).GetProperty("Error")?.SetValue(result, fallback + $" (HTTP {(int)response.StatusCode})");
        return result;
    }

    private static string Normalize(string value)
    {
        // Validation is delegated to RuntimeConfig.ValidateBackendUri, then everything after the
        // authority is dropped. A backend given with a path such as /api/ is reduced to scheme,
        // host and port, and each endpoint path is appended to that.
        return RuntimeConfig.ValidateBackendUri(value).GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
