/*
 * Keeps the highest accepted TellaviaClient release counter, with its release id and hash, in
 * release-state.json under the app root. Load returns a zeroed state when the file is absent.
 * Commit reloads the state first, then refuses a lower counter, or the same counter with a
 * different hash, before replacing the file.
 */
using System.Text.Json;

namespace GarroTia.Services;

internal sealed class ReleaseState
{
    public long HighestCounter { get; set; }
    public string ReleaseId { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// Anti-rollback state of the TellaviaClient release, with the rules of LauncherUpdateStateStore.
/// </summary>
internal static class ReleaseStateStore
{
    private static string Filename => Path.Combine(RuntimeConfig.AppRoot, "release-state.json");

    public static ReleaseState Load()
    {
        if (!File.Exists(Filename)) return new ReleaseState();
        try
        {
            return JsonSerializer.Deserialize<ReleaseState>(File.ReadAllText(Filename)) ?? throw new InvalidOperationException("Release durumu boş.");
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            // Read and JSON errors are wrapped in one exception type, so a damaged file stops the
            // release rather than resetting the counter.
            throw new InvalidOperationException("Release anti-rollback durumu okunamadı.", ex);
        }
    }

    public static void Commit(long releaseCounter, string releaseId, string sha256)
    {
        Directory.CreateDirectory(RuntimeConfig.AppRoot);
        var current = Load();
        if (releaseCounter < current.HighestCounter) throw new InvalidOperationException("TellaviaClient release rollback reddedildi.");
        // For example, with counter 5 and hash abc stored: committing 4 throws, committing 5 with
        // ABC passes because case is ignored, committing 5 with another hash throws, and
        // committing 6 replaces the state.
        if (releaseCounter == current.HighestCounter && !sha256.Equals(current.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Aynı release sayacı farklı TellaviaClient hash'i içeriyor.");
        // A unique temp file moved over the target, so an interrupted write never leaves half a file.
        var temp = Filename + ".tmp." + Guid.NewGuid().ToString("N");
        File.WriteAllText(temp, JsonSerializer.Serialize(new ReleaseState { HighestCounter = releaseCounter, ReleaseId = releaseId, Sha256 = sha256 }));
        File.Move(temp, Filename, true);
    }
}
