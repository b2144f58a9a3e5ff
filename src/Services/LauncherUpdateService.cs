/*
 * Checks for, downloads and hands off a signed launcher update. CheckAsync fetches a small
 * envelope. VerifyEnvelope checks its Ed25519 signature over a domain prefix plus the payload,
 * then checks the payload's fields. ValidateCandidate compares the signed counter with the stored
 * anti-rollback state. StageAndRestartAsync verifies the same envelope again and streams the
 * executable to a staging file through DownloadAndVerifyAsync. It then saves the envelope and
 * starts a copy of the running executable as the worker, passing the paths, process id and start
 * time; the worker reuses VerifyEnvelope, ValidateUpdateAllowed and VerifyFile before and after it
 * swaps the executable.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NSec.Cryptography;
using GarroTia.Models;

namespace GarroTia.Services;

public static class LauncherUpdateService
{
    /// <summary>
    /// Relative path appended to the fixed update host; CheckAsync fetches the envelope from it.
    /// </summary>
    internal const string ManifestPath = "/launcher/update-manifest.json";
    /// <summary>
    /// Must equal the kid of both the envelope and the signed payload, or VerifyEnvelope rejects
    /// them.
    /// </summary>
    internal const string KeyId = "prod-release-2026-09";
    /// <summary>
    /// Raw 32-byte Ed25519 public key that VerifyEnvelope imports to check the signature.
    /// </summary>
    internal const string PublicKeyBase64 = "8dQDzXtdt6MG+2lpYpq7IDV9ofYbxzxhjtc9aWLjFb4=";
    /// <summary>
    /// Prefixed to the payload bytes before verification, so a signature only verifies for a
    /// message that begins with this exact ASCII text, newline included.
    /// </summary>
    internal const string Domain = "SOLDEVIK-LAUNCHER-UPDATE-V1\n";
    /// <summary>
    /// Upper bound of 350 MiB on both the signed size and the bytes actually streamed.
    /// </summary>
    internal const long MaxExeSize = 350L * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Three dot-separated numbers of one to four digits each, with an optional hyphen suffix; the
    /// digit limit keeps int.Parse in IsGreaterVersion within range.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"^\d{1,4}\.\d{1,4}\.\d{1,4}(-[a-zA-Z0-9._-]{1,48})?$", RegexOptions.Compiled);
    /// <summary>
    /// 64 hex digits, the length of a SHA-256 digest written in hex.
    /// </summary>
    private static readonly Regex ShaPattern = new(@"^[a-fA-F0-9]{64}$", RegexOptions.Compiled);

    /// <summary>
    /// Holds the saved envelope, the worker copy and the acknowledgement file, all named with the
    /// same per-update id.
    /// </summary>
    internal static string UpdateDirectory => Path.Combine(RuntimeConfig.AppRoot, "updater");

    /// <summary>
    /// Returns null in development mode, or when the counter is 5 and the version is not above the
    /// fixed one; otherwise it returns the verified update or throws. Counter 5 never yields an
    /// update: if its version is higher, ValidateCandidate throws, and if not, this returns null.
    /// </summary>
    public static async Task<AvailableLauncherUpdate?> CheckAsync(CancellationToken ct)
    {
        if (RuntimeConfig.DevelopmentMode) return null;
        using var http = NewClient(download: false);
        // Linked so that either the caller's token or the 8 second limit cancels both the request
        // and the body read below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        var uri = new Uri("https://auth.soldevik.com" + ManifestPath);
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        // A 404 gets its own FileNotFoundException before EnsureSuccessStatusCode would turn it
        // into a generic HTTP error.
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new FileNotFoundException("Güncelleme sunucusu henüz yayımlanmamış (HTTP 404).");
        // The client does not follow redirects, so a 3xx arrives here and is refused with its own
        // message.
        RejectRedirect(response);
        response.EnsureSuccessStatusCode();
        // The body is capped at 16 KB before deserializing; a JSON null yields null and is turned
        // into an exception.
        var envelope = JsonSerializer.Deserialize<LauncherUpdateEnvelope>(await ReadLimitedAsync(response, 16 * 1024, timeout.Token), JsonOptions)
            ?? throw new InvalidOperationException("Launcher güncelleme manifesti boş.");
        var payload = VerifyEnvelope(envelope);
        // State is loaded on each check, so the comparison uses the last committed counter and
        // hash.
        var state = LauncherUpdateStateStore.Load();
        ValidateCandidate(payload, state);
        if (payload.UpdateCounter == 5 && !IsGreaterVersion(payload.LauncherVersion, "0.5.5-M5.8-SEC3-PROD6")) return null;
        return new AvailableLauncherUpdate(envelope, payload);
    }

    /// <summary>
    /// Requires a single-file published .exe; a sibling .dll with the same name marks an apphost
    /// build, which is refused. Every file created here shares one GUID id, and the worker later
    /// parses that id from the manifest name to rebuild and check each path. Once the worker
    /// starts, it owns the staged file, saved envelope and worker copy; before that, any failure
    /// deletes them.
    /// </summary>
    public static async Task StageAndRestartAsync(AvailableLauncherUpdate available, IProgress<int> progress, CancellationToken ct)
    {
        if (RuntimeConfig.DevelopmentMode) throw new InvalidOperationException("DEV modda otomatik güncelleme kapalı.");
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("EXE yolu bulunamadı.");
        executable = Path.GetFullPath(executable);
        if (!executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Tek EXE olarak yayımlanmış launcher çalıştırılmalı.");
        if (File.Exists(Path.ChangeExtension(executable, ".dll"))) throw new InvalidOperationException("Debug/apphost EXE güncellenemez; tek dosyalık publish sürümünü kullan.");
        var installDir = Path.GetDirectoryName(executable)!;
        var id = Guid.NewGuid().ToString("N");
        // Hidden per-update names sit next to the executable, so the worker's File.Replace works
        // within one directory.
        var stage = Path.Combine(installDir, $".{Path.GetFileName(executable)}.updating.{id}.tmp");
        var backup = Path.Combine(installDir, $".{Path.GetFileName(executable)}.previous.{id}.bak");
        Directory.CreateDirectory(UpdateDirectory);
        var manifestFile = Path.Combine(UpdateDirectory, "signed-" + id + ".json");
        var worker = Path.Combine(UpdateDirectory, "worker-" + id + ".exe");
        var spawned = false;
        try
        {
            // The envelope is verified again rather than trusting the payload from CheckAsync, and
            // its counter and hash must match that payload, so the download is exactly what was
            // offered.
            var manifest = VerifyEnvelope(available.Envelope);
            if (manifest.UpdateCounter != available.Payload.UpdateCounter || !manifest.Sha256.Equals(available.Payload.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Güncelleme manifesti değişmiş.");
            await DownloadAndVerifyAsync(manifest, stage, progress, ct);
            // The original envelope, not the parsed payload, is saved so the worker can check the
            // signature itself.
            await File.WriteAllTextAsync(manifestFile, JsonSerializer.Serialize(available.Envelope), ct);
            // The running executable is copied to act as the worker, because the executable cannot
            // be overwritten while it runs; overwrite false fails if the name already exists.
            File.Copy(executable, worker, overwrite: false);
            using var current = System.Diagnostics.Process.GetCurrentProcess();
            var workerInfo = new System.Diagnostics.ProcessStartInfo(worker)
            {
                UseShellExecute = false,
                WorkingDirectory = installDir,
            };
            workerInfo.ArgumentList.Add("--skulls-update-worker");
            workerInfo.ArgumentList.Add(executable);
            workerInfo.ArgumentList.Add(stage);
            workerInfo.ArgumentList.Add(backup);
            workerInfo.ArgumentList.Add(manifestFile);
            // The process id and start time together let the worker wait for this exact process
            // and not for another one that later reuses the id.
            workerInfo.ArgumentList.Add(current.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            workerInfo.ArgumentList.Add(current.StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            using var process = System.Diagnostics.Process.Start(workerInfo) ?? throw new InvalidOperationException("Güncelleyici başlatılamadı.");
            // From here the worker owns the files, so the finally block leaves them alone.
            spawned = true;
        }
        finally
        {
            if (!spawned) { TryDelete(stage); TryDelete(worker); TryDelete(manifestFile); }
        }
    }

    /// <summary>
    /// Checks the envelope, then the signature, then the payload, so the JSON is parsed only after
    /// the signature holds. Time limits allow a creation time up to 60 seconds ahead, an expiry up
    /// to 30 seconds past, and a validity span of at most 61 days. For example, an ExpiresAt
    /// exactly 61 days after CreatedAt passes, and one second more fails.
    /// </summary>
    internal static LauncherUpdatePayload VerifyEnvelope(LauncherUpdateEnvelope envelope)
    {
        // Length limits on the base64 text are checked before decoding, so oversized input is
        // never decoded.
        if (!envelope.Ok || envelope.Kid != KeyId || envelope.PayloadBase64.Length > 12_000 || envelope.SignatureBase64.Length > 200)
            throw new InvalidOperationException("İmzalı launcher güncelleme manifesti geçersiz.");
        var payload = Decode64(envelope.PayloadBase64);
        var signature = Decode64(envelope.SignatureBase64);
        // An Ed25519 signature is always 64 bytes.
        if (payload.Length > 8192 || signature.Length != 64) throw new InvalidOperationException("Launcher güncelleme manifestinin boyutu geçersiz.");
        var publicKey = PublicKey.Import(SignatureAlgorithm.Ed25519, Convert.FromBase64String(PublicKeyBase64), KeyBlobFormat.RawPublicKey);
        var message = Combine(Encoding.ASCII.GetBytes(Domain), payload);
        if (!SignatureAlgorithm.Ed25519.Verify(publicKey, message, signature)) throw new InvalidOperationException("Launcher güncelleme imzası doğrulanamadı.");
        var manifest = JsonSerializer.Deserialize<LauncherUpdatePayload>(payload, JsonOptions) ?? throw new InvalidOperationException("Launcher güncelleme içeriği geçersiz.");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (manifest.ManifestVersion != 1 || manifest.Kid != KeyId || !VersionPattern.IsMatch(manifest.LauncherVersion) ||
            manifest.UpdateCounter <= 0 || manifest.CreatedAt > now + 60 || manifest.ExpiresAt <= manifest.CreatedAt ||
            manifest.ExpiresAt < now - 30 || manifest.ExpiresAt - manifest.CreatedAt > 61L * 24 * 60 * 60 ||
            !ShaPattern.IsMatch(manifest.Sha256) || manifest.Size <= 0 || manifest.Size > MaxExeSize)
            throw new InvalidOperationException("İmzalı güncelleme manifesti güvenlik koşullarını geçmedi.");
        // Download path is fixed by the signed version, e.g. "1.2.3" gives
        // /launcher/releases/SoldeVikLauncher-1.2.3.exe.
        var expectedPath = "/launcher/releases/SoldeVikLauncher-" + manifest.LauncherVersion + ".exe";
        if (!manifest.DownloadPath.Equals(expectedPath, StringComparison.Ordinal)) throw new InvalidOperationException("İmzalı launcher indirme yolu geçersiz.");
        return manifest;
    }

    /// <summary>
    /// Used by the download and by the worker. Besides the rollback rules it refuses counter 5 and
    /// lower, so only counters above 5 are ever installed.
    /// </summary>
    internal static void ValidateUpdateAllowed(LauncherUpdatePayload manifest)
    {
        ValidateCandidate(manifest, LauncherUpdateStateStore.Load());
        if (manifest.UpdateCounter <= 5) throw new InvalidOperationException("Bu EXE'ye güncelleme yapılması gerekmiyor.");
    }

    /// <summary>
    /// The minimum counter is the larger of the stored counter and 5. With no state file the stored
    /// counter is 0, so counter 4 is a rollback and 5 passes. An equal counter must carry the
    /// stored hash. A counter above 5 needs a version above the fixed one, and counter 5 must not
    /// have one: with counter 6, 0.5.6 passes but 0.5.5-anything does not, because IsGreaterVersion
    /// ignores the suffix.
    /// </summary>
    private static void ValidateCandidate(LauncherUpdatePayload manifest, LauncherUpdateState state)
    {
        var minimum = Math.Max(state.HighestCounter, 5L);
        if (manifest.UpdateCounter < minimum) throw new InvalidOperationException("Launcher güncelleme manifestinde rollback tespit edildi.");
        if (state.HighestCounter == manifest.UpdateCounter && state.HighestCounter > 0 && !state.Sha256.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Aynı launcher update sayacı farklı EXE hash'i içeriyor.");
        if (manifest.UpdateCounter > 5 && !IsGreaterVersion(manifest.LauncherVersion, "0.5.5-M5.8-SEC3-PROD6"))
            throw new InvalidOperationException("Güncelleme sayacı artmış ancak sürüm numarası artmamış.");
        if (manifest.UpdateCounter == 5 && IsGreaterVersion(manifest.LauncherVersion, "0.5.5-M5.8-SEC3-PROD6"))
            throw new InvalidOperationException("Aynı sayaç altında farklı yeni launcher sürümü olamaz.");
    }

    internal static async Task DownloadAndVerifyAsync(LauncherUpdatePayload manifest, string destination, IProgress<int> progress, CancellationToken ct)
    {
        // Checked here as well, so a direct caller cannot download a counter that the stored state
        // would refuse.
        ValidateUpdateAllowed(manifest);
        using var http = NewClient(download: true); using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(15));
        var uri = new Uri("https://auth.soldevik.com" + manifest.DownloadPath);
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        RejectRedirect(response);
        response.EnsureSuccessStatusCode();
        // A declared length must equal the signed size; a missing one is allowed, and the byte
        // count below is checked instead.
        if (response.Content.Headers.ContentLength is { } length && length != manifest.Size) throw new InvalidOperationException("İndirilen EXE Content-Length değeri uyuşmuyor.");
        using var network = await response.Content.ReadAsStreamAsync(timeout.Token);
        // CreateNew fails if the staging file already exists, so no existing file is overwritten.
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0; var buffer = new byte[128 * 1024]; int count;
        while ((count = await network.ReadAsync(buffer, timeout.Token)) > 0)
        {
            // Stops as soon as the stream passes the signed size, before the extra bytes are
            // written.
            total += count; if (total > manifest.Size || total > MaxExeSize) throw new InvalidOperationException("Güncelleme dosyası beklenenden büyük.");
            await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token); hasher.AppendData(buffer.AsSpan(0, count));
            // Size is positive after VerifyEnvelope, so the division is defined; for example, 250
            // of 1000 bytes reports 25.
            progress?.Report((int)(100 * total / manifest.Size));
        }
        await output.FlushAsync(timeout.Token);
        // Both the exact length and the hash must match; a short stream fails here even though the
        // loop raised no size error.
        if (total != manifest.Size || !Convert.ToHexString(hasher.GetHashAndReset()).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Launcher güncellemesi SHA-256/boyut doğrulamasından geçmedi.");
    }

    /// <summary>
    /// Rechecks a staged file on disk by size, then SHA-256, then its first two bytes, which must
    /// be the MZ header of a Windows executable. The file is opened twice because hashing consumes
    /// the first stream.
    /// </summary>
    internal static void VerifyFile(LauncherUpdatePayload manifest, string filename)
    {
        var info = new FileInfo(filename);
        if (!info.Exists || info.Length != manifest.Size) throw new InvalidOperationException("Hazırlanmış güncelleme boyutu uyuşmuyor.");
        using var stream = info.OpenRead();
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Hazırlanmış güncelleme SHA-256 uyuşmuyor.");
        using var pe = info.OpenRead();
        if (pe.ReadByte() != 0x4D || pe.ReadByte() != 0x5A) throw new InvalidOperationException("Güncelleme bir Windows EXE değil.");
    }

    /// <summary>
    /// Compares only the three numbers before the first hyphen, in order, and the first differing
    /// number decides. Equal numbers, or either string failing the pattern, give false, so 1.2.3-b
    /// is not greater than 1.2.3-a.
    /// </summary>
    internal static bool IsGreaterVersion(string newer, string older)
    {
        int[] Numbers(string version) => version.Split('-')[0].Split('.').Select(int.Parse).ToArray();
        if (!VersionPattern.IsMatch(newer) || !VersionPattern.IsMatch(older)) return false;
        var a = Numbers(newer); var b = Numbers(older);
        for (var i = 0; i < 3; i++) if (a[i] != b[i]) return a[i] > b[i];
        return false;
    }

    /// <summary>
    /// Automatic redirects are off so a 3xx reaches RejectRedirect; the timeout matches the linked
    /// limit each caller sets.
    /// </summary>
    private static HttpClient NewClient(bool download) => new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = download ? TimeSpan.FromMinutes(15) : TimeSpan.FromSeconds(8),
    };

    private static void RejectRedirect(HttpResponseMessage response)
    {
        var code = (int)response.StatusCode;
        if (code is >= 300 and < 400) throw new InvalidOperationException("Launcher güncelleme yönlendirmesi reddedildi.");
    }

    /// <summary>
    /// Enforces the cap twice, against the declared Content-Length and against the bytes actually
    /// read, since the header may be missing. With a 16 KB cap, a 16385-byte body fails on the
    /// chunk that crosses the cap.
    /// </summary>
    private static async Task<byte[]> ReadLimitedAsync(HttpResponseMessage response, int cap, CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength is { } length && length > cap) throw new InvalidOperationException("Manifest çok büyük.");
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var target = new MemoryStream();
        var chunk = new byte[4096]; int count;
        while ((count = await stream.ReadAsync(chunk, ct)) > 0)
        {
            if (target.Length + count > cap) throw new InvalidOperationException("Manifest çok büyük.");
            target.Write(chunk, 0, count);
        }
        return target.ToArray();
    }

    /// <summary>
    /// Accepts base64url text by mapping its characters to standard base64 and restoring padding;
    /// an 86-character value has 86 % 4 = 2, so two '=' are added.
    /// </summary>
    internal static byte[] Decode64(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/'); text += new string('=', (4 - text.Length % 4) % 4);
        return Convert.FromBase64String(text);
    }
    /// <summary>
    /// Concatenates the two arrays into a new one; VerifyEnvelope uses it to build the signed
    /// message from the domain prefix and the payload.
    /// </summary>
    internal static byte[] Combine(byte[] first, byte[] second) { var result = new byte[first.Length + second.Length]; Buffer.BlockCopy(first, 0, result, 0, first.Length); Buffer.BlockCopy(second, 0, result, first.Length, second.Length); return result; }
    /// <summary>
    /// Best-effort delete that swallows any failure, so cleanup never replaces the error that led
    /// to it.
    /// </summary>
    internal static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}
