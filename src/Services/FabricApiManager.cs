/*
 * Makes sure the mods folder holds a Fabric API jar for a given game version. It asks the Modrinth
 * API for versions matching that game version and the fabric loader, then takes the first result
 * and its primary file. It downloads the jar only if no cached copy with the published SHA-512
 * exists, writing to a temporary file that is hashed before being moved into place. Other
 * fabric-api-*.jar files are then deleted, and the kept jar's path is returned; failures surface
 * as exceptions.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace GarroTia.Services;

public static class FabricApiManager
{
    private const long MaxFabricApiBytes = 64L * 1024 * 1024;

    public static async Task<string> EnsureAsync(string minecraftVersion, string modsDirectory, Action<string>? status = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(modsDirectory);

        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(3) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SoldeVikLauncher/0.5");

        // Filters are sent as URL-escaped JSON arrays, so version 1.21 becomes ["1.21"] and then
        // %5B%221.21%22%5D in the query.
        var gameVersion = Uri.EscapeDataString($"[\"{minecraftVersion}\"]");
        var loader = Uri.EscapeDataString("[\"fabric\"]");
        var url = $"https://api.modrinth.com/v2/project/fabric-api/version?game_versions={gameVersion}&loaders={loader}";

        var json = await http.GetStringAsync(url, cancellationToken);
        using var doc = JsonDocument.Parse(json);
        // The first listed version is used. An empty array yields an undefined element, and the
        // lookup fails with an error.
        var version = doc.RootElement.EnumerateArray().FirstOrDefault();
        if (version.ValueKind == JsonValueKind.Undefined)
        {
            throw new InvalidOperationException($"Minecraft {minecraftVersion} için Fabric API bulunamadı.");
        }

        var files = version.GetProperty("files");
        var file = files.EnumerateArray().FirstOrDefault(x => x.TryGetProperty("primary", out var primary) && primary.GetBoolean());
        if (file.ValueKind == JsonValueKind.Undefined)
        {
            // When no file is flagged primary, the first file is taken.
            file = files.EnumerateArray().First();
        }

        var releaseFileName = file.GetProperty("filename").GetString() ?? "fabric-api.jar";
        // The name must have no directory part and must end in .jar, so Path.Combine below keeps
        // the target directly inside modsDirectory.
        if (!releaseFileName.Equals(Path.GetFileName(releaseFileName), StringComparison.Ordinal) || !releaseFileName.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Fabric API dosya adı güvenli değil.");
        var downloadUrl = file.GetProperty("url").GetString() ?? throw new InvalidOperationException("Fabric API indirme adresi yok.");
        // Only https links to cdn.modrinth.com or another host ending in .modrinth.com are
        // accepted.
        if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var downloadUri) || downloadUri.Scheme != Uri.UriSchemeHttps || (!downloadUri.Host.Equals("cdn.modrinth.com", StringComparison.OrdinalIgnoreCase) && !downloadUri.Host.EndsWith(".modrinth.com", StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Fabric API indirme hostu policy dışında.");
        var expectedSha512 = "";
        if (file.TryGetProperty("hashes", out var hashes) && hashes.TryGetProperty("sha512", out var sha512)) expectedSha512 = sha512.GetString()?.Trim().ToLowerInvariant() ?? "";
        // A SHA-512 digest is 64 bytes, so the expected value must be exactly 128 hex characters
        // after trimming and lowercasing.
        if (expectedSha512.Length != 128 || !expectedSha512.All(Uri.IsHexDigit)) throw new InvalidOperationException("Fabric API SHA-512 metadata eksik/geçersiz.");

        var target = Path.Combine(modsDirectory, releaseFileName);
        // A cached jar whose hash differs is deleted. If it cannot be deleted, the method throws
        // rather than keep it.
        if (File.Exists(target) && !(await Sha512FileAsync(target, cancellationToken)).Equals(expectedSha512, StringComparison.OrdinalIgnoreCase)) { try { File.Delete(target); } catch { throw new InvalidOperationException("Bozuk Fabric API cache dosyası silinemedi."); } }
        if (!File.Exists(target))
        {
            status?.Invoke("Fabric API indiriliyor ve doğrulanıyor");
            var temp = target + ".tmp";
            try
            {
                using var response = await http.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if ((int)response.StatusCode is >= 300 and < 400) throw new InvalidOperationException("Fabric API redirect reddedildi.");
                response.EnsureSuccessStatusCode();
                // The Content-Length check only applies when the header is sent, so the loop also
                // counts the real bytes against the 64 MiB cap.
                if (response.Content.Headers.ContentLength is { } announced && (announced <= 0 || announced > MaxFabricApiBytes)) throw new InvalidOperationException("Fabric API boyutu policy dışında.");
                using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
                using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, true))
                {
                    var buffer = new byte[128 * 1024]; long total = 0;
                    while (true) { int read = await input.ReadAsync(buffer, cancellationToken); if (read <= 0) break; total += read; if (total > MaxFabricApiBytes) throw new InvalidOperationException("Fabric API indirme limiti aşıldı."); await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken); }
                    await output.FlushAsync(cancellationToken);
                }
                if (!(await Sha512FileAsync(temp, cancellationToken)).Equals(expectedSha512, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Fabric API SHA-512 doğrulaması başarısız.");
                // The verified temp file replaces the target with overwrite. After a successful
                // move the finally block finds no temp file; on any failure it deletes the partial
                // temp and ignores delete errors.
                File.Move(temp, target, true);
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        }

        // Every other top-level jar matching fabric-api-*.jar is deleted, and delete failures are
        // ignored.
        foreach (var oldJar in Directory.EnumerateFiles(modsDirectory, "fabric-api-*.jar", SearchOption.TopDirectoryOnly))
        {
            if (!oldJar.Equals(target, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(oldJar); } catch { }
            }
        }

        return target;
    }

    private static async Task<string> Sha512FileAsync(string path, CancellationToken ct)
    { using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true); using var sha = SHA512.Create(); var hash = await sha.ComputeHashAsync(stream, ct); return Convert.ToHexString(hash).ToLowerInvariant(); }
}
