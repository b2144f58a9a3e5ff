/*
 * Keeps the highest committed update counter and its executable hash in a JSON file under the app
 * root. Update checks read this anti-rollback baseline through Load, and the worker advances it
 * through Commit after a confirmed start.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using GarroTia.Models;

namespace GarroTia.Services;

/// <summary>
/// A counter of 0 with an empty hash stands for no committed update yet.
/// </summary>
internal sealed class LauncherUpdateState
{
    public long HighestCounter { get; set; }
    public string Sha256 { get; set; } = "";
}

internal static class LauncherUpdateStateStore
{
    private static string Filename => Path.Combine(RuntimeConfig.AppRoot, "launcher-update-state.json");
    /// <summary>
    /// A missing file gives the default state, but an unreadable, empty or malformed file throws,
    /// so a broken file never resets the baseline to zero. Other exception types are wrapped, so
    /// callers see only InvalidOperationException.
    /// </summary>
    public static LauncherUpdateState Load()
    {
        if (!File.Exists(Filename)) return new LauncherUpdateState();
        try
        {
            var state = JsonSerializer.Deserialize<LauncherUpdateState>(File.ReadAllText(Filename))
                        ?? throw new InvalidOperationException("Launcher güncelleme durumu boş.");
            if (state.HighestCounter < 0 || (state.HighestCounter > 0 && !Regex.IsMatch(state.Sha256, "^[a-fA-F0-9]{64}$")))
                throw new InvalidOperationException("Launcher güncelleme durumu bozuk.");
            return state;
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            throw new InvalidOperationException("Launcher anti-rollback durumu okunamadı.", ex);
        }
    }

    /// <summary>
    /// Applies the rollback rule again against freshly loaded state; the same counter with the same
    /// hash is accepted again.
    /// </summary>
    public static void Commit(LauncherUpdatePayload manifest)
    {
        Directory.CreateDirectory(RuntimeConfig.AppRoot);
        var current = Load();
        if (manifest.UpdateCounter < current.HighestCounter) throw new InvalidOperationException("Launcher update rollback reddedildi.");
        if (manifest.UpdateCounter == current.HighestCounter && !manifest.Sha256.Equals(current.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Launcher update rollback reddedildi.");
        var next = new LauncherUpdateState { HighestCounter = manifest.UpdateCounter, Sha256 = manifest.Sha256 };
        // Writing a uniquely named temp file and then moving it over the old one means a failed
        // write leaves the previous state file intact.
        var temp = Filename + ".tmp." + Guid.NewGuid().ToString("N");
        File.WriteAllText(temp, JsonSerializer.Serialize(next));
        File.Move(temp, Filename, overwrite: true);
    }
}
