/*
 * Fetches and verifies a signed release manifest, downloads the client runtime jar into a mods
 * folder, checks its hash and Fabric mod id, then commits the release state. The download is
 * written under a .download name and moved into place only after both checks pass; the previous
 * jar is deleted first, and the temp file is deleted on every exit. The cleanup helpers delete the
 * same fixed file name from one mods folder or from every instance. RuntimeConfig supplies the app
 * paths, backend URL and development switch used here.
 */
namespace GarroTia.Services;

/// <summary>
/// Sha256 holds the hash computed from the downloaded file, and FabricLoaderVersion comes from the
/// verified manifest.
/// </summary>
public sealed record RuntimeClient(string JarPath, string Sha256, string Version, long ReleaseCounter, string ReleaseId, string FabricLoaderVersion);

public static class ManagedClientRuntime
{
    const string RuntimeName = "TellaviaClient-runtime.jar";

    public static async Task<RuntimeClient> PrepareAsync(AuthClient auth, string backendUrl, string modsDirectory, Action<string>? status = null, CancellationToken cancellationToken = default)
    {
        status?.Invoke("İmzalı release manifesti alınıyor");
        var envelope = await auth.GetSignedReleaseManifestAsync(backendUrl, cancellationToken);
        Models.ReleasePublicKeyResponse? published = null;
        // A published key is fetched only for an absolute loopback backend URL; otherwise null
        // goes to ResolveTrustedKey.
        if (Uri.TryCreate(backendUrl, UriKind.Absolute, out var backendUri) && backendUri.IsLoopback)
            published = await auth.GetDevelopmentReleasePublicKeyAsync(backendUrl, cancellationToken);
        var trustedKey = ReleaseManifestVerifier.ResolveTrustedKey(backendUrl, published);
        // The manifest is verified before any file is touched, so a bad signature leaves the mods
        // folder as it was.
        var manifest = ReleaseManifestVerifier.Verify(envelope, trustedKey);
        Directory.CreateDirectory(modsDirectory);
        var target = Path.Combine(modsDirectory, RuntimeName);
        var temp = target + ".download";
        TryDelete(target); TryDelete(temp);
        try
        {
            status?.Invoke("TellaviaClient " + manifest.ClientVersion + " indiriliyor");
            // The expected size from the manifest is passed to the download together with its
            // path.
            await auth.DownloadClientAsync(backendUrl, manifest.DownloadPath, temp, manifest.ClientSize, cancellationToken);
            status?.Invoke("Artifact SHA-256 doğrulanıyor");
            var actual = await HashService.Sha256FileAsync(temp, cancellationToken);
            if (!actual.Equals(manifest.ClientSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("TellaviaClient SHA-256 doğrulaması başarısız.");
            ValidateFabricClientJar(temp);
            // The move overwrites any file still at the target, which covers a jar whose earlier
            // deletion silently failed.
            File.Move(temp, target, true);
            // Clearing attributes is best effort, and a failure here is ignored.
            try { File.SetAttributes(target, FileAttributes.Normal); } catch { }
            // The release state is committed only after the jar is in place; a failure anywhere
            // above throws first and commits nothing, and a refused commit (rollback) takes the jar
            // back out.
            try { ReleaseStateStore.Commit(manifest.ReleaseCounter, manifest.ReleaseId, manifest.ClientSha256); }
            catch { TryDelete(target); throw; }
            return new RuntimeClient(target, actual, manifest.ClientVersion, manifest.ReleaseCounter, manifest.ReleaseId, manifest.FabricLoaderVersion);
        }
        finally { TryDelete(temp); }
    }
    public static void Cleanup(string modsDirectory) => TryDelete(Path.Combine(modsDirectory, RuntimeName));

    /// <summary>
    /// Attempts below 1 count as 1 and delays below 50 ms become 50. The defaults allow 24 tries
    /// 250 ms apart, about 6 seconds, and the method returns true as soon as the file is gone.
    /// </summary>
    public static async Task<bool> CleanupWithRetryAsync(string modsDirectory, int attempts = 24, int delayMs = 250)
    {
        var path = Path.Combine(modsDirectory, RuntimeName);
        for (int i = 0; i < Math.Max(1, attempts); i++)
        {
            TryDelete(path);
            if (!File.Exists(path)) return true;
            await Task.Delay(Math.Max(50, delayMs));
        }
        return !File.Exists(path);
    }

    /// <summary>
    /// Every folder under the instances root is searched recursively, and each file with the
    /// runtime name is deleted.
    /// </summary>
    public static void CleanupAllStale()
    {
        string instancesRoot = Path.Combine(RuntimeConfig.AppRoot, "instances");
        if (!Directory.Exists(instancesRoot)) return;
        foreach (var file in Directory.EnumerateFiles(instancesRoot, RuntimeName, SearchOption.AllDirectories))
            TryDelete(file);
    }

    /// <summary>
    /// Rejects a download that is not a zip, has no fabric.mod.json, or whose id is not
    /// tellaviaclient. A missing or null id is read as empty and fails the check.
    /// </summary>
    static void ValidateFabricClientJar(string jarPath)
    {
        try
        {
            // Only InvalidDataException, which a non-zip file raises, is rewrapped below; other
            // errors such as a JSON parse failure propagate unchanged.
            using var zip = System.IO.Compression.ZipFile.OpenRead(jarPath);
            var modJson = zip.GetEntry("fabric.mod.json") ?? throw new InvalidOperationException("İndirilen dosya Fabric TellaviaClient değil (fabric.mod.json yok).");
            using var stream = modJson.Open();
            using var doc = System.Text.Json.JsonDocument.Parse(stream);
            string id = doc.RootElement.TryGetProperty("id", out var v) ? (v.GetString() ?? "") : "";
            if (!id.Equals("tellaviaclient", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("İndirilen mod kimliği yanlış: '" + id + "'. TellaviaClient bekleniyordu.");
        }
        catch (InvalidDataException ex) { throw new InvalidOperationException("İndirilen TellaviaClient JAR bozuk veya geçersiz.", ex); }
    }

    static void TryDelete(string path)
    {
        // The read-only attribute is cleared before deleting. Every error is swallowed, so callers
        // check File.Exists when they need to know the result.
        try { if (!File.Exists(path)) return; File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
        catch { }
    }
}

public static class RuntimeConfig
{
    public const string MinecraftVersion = "1.20.1";

    /// <summary>
    /// Set by GARROTIA_DEV=1: the local backend, its published release key and no self-update.
    /// </summary>
    public static bool DevelopmentMode => Environment.GetEnvironmentVariable("GARROTIA_DEV") == "1";

    /// <summary>
    /// AppRoot is under the per-user local application data folder, and every instance folder and
    /// runtime jar lives below it.
    /// </summary>
    public static string AppRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarroTia");

    /// <summary>
    /// The development URL is plain http on loopback, which ValidateBackendUri accepts only in
    /// development mode and for which PrepareAsync fetches a published key.
    /// </summary>
    public static string BackendUrl => DevelopmentMode ? "http://127.0.0.1:8787" : "https://auth.soldevik.com";

    public static string InstanceRoot(string minecraftVersion) => Path.Combine(AppRoot, "instances", minecraftVersion);

    /// <summary>
    /// Only https is trusted; plain http is allowed for a loopback backend in development mode alone.
    /// </summary>
    public static Uri ValidateBackendUri(string value)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback && DevelopmentMode)))
            return uri;
        throw new InvalidOperationException("Backend adresi güvenli değil: " + value);
    }
}
