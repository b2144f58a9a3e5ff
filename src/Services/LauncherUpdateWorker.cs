/*
 * Runs as a copy of the launcher to finish an update. It checks its arguments and rebuilds every
 * path from the id in the manifest file name, verifies the saved envelope and staged file, waits
 * for the old launcher to exit, verifies again and swaps the executable. It starts the new
 * executable with an acknowledgement path and commits state only once AcknowledgeWhenShown has
 * written that file and the process still runs a second later. Otherwise it kills the new process,
 * restores the backup and restarts the old executable.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GarroTia.Models;

namespace GarroTia.Services;

internal static class LauncherUpdateWorker
{
    private static readonly Regex IdPattern = new("^[0-9a-f]{32}$", RegexOptions.Compiled);

    internal static int Run(string[] args)
    {
        try
        {
            // Expects exactly seven arguments, in the order StageAndRestartAsync adds them.
            if (args.Length != 7 || args[0] != "--skulls-update-worker")
                throw new InvalidOperationException("Güncelleyici parametreleri geçersiz.");

            var executable = Path.GetFullPath(args[1]);
            var stage = Path.GetFullPath(args[2]);
            var backup = Path.GetFullPath(args[3]);
            var manifestPath = Path.GetFullPath(args[4]);
            var parentPid = int.Parse(args[5], CultureInfo.InvariantCulture);
            var parentTicks = long.Parse(args[6], CultureInfo.InvariantCulture);
            var installDir = Path.GetDirectoryName(executable);
            if (installDir is null || !File.Exists(executable))
                throw new InvalidOperationException("Mevcut launcher bulunamadı.");
            var exeName = Path.GetFileName(executable);
            // Only two fixed executable names are accepted as the target.
            if (!exeName.Equals("GarroTia.exe", StringComparison.OrdinalIgnoreCase) && !exeName.Equals("SoldeVikLauncher.exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Güncelleme hedef EXE adı tanınmıyor.");
            var id = Path.GetFileName(manifestPath).Replace("signed-", "", StringComparison.Ordinal).Replace(".json", "", StringComparison.Ordinal);
            // Every path, including this process's own, must equal the one rebuilt from the 32-hex
            // id, so the arguments cannot aim the swap at other files.
            if (!IdPattern.IsMatch(id) || !SameFile(manifestPath, Path.Combine(LauncherUpdateService.UpdateDirectory, "signed-" + id + ".json"))
                || !SameFile(stage, Path.Combine(installDir, $".{exeName}.updating.{id}.tmp"))
                || !SameFile(backup, Path.Combine(installDir, $".{exeName}.previous.{id}.bak"))
                || !SameFile(Environment.ProcessPath ?? "", Path.Combine(LauncherUpdateService.UpdateDirectory, "worker-" + id + ".exe")))
                throw new InvalidOperationException("Güncelleme hedef yolları doğrulanamadı.");

            var envelope = JsonSerializer.Deserialize<LauncherUpdateEnvelope>(File.ReadAllText(manifestPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidOperationException("İmzalı güncelleme kaydı okunamadı.");
            var manifest = LauncherUpdateService.VerifyEnvelope(envelope);
            LauncherUpdateService.ValidateUpdateAllowed(manifest);
            LauncherUpdateService.VerifyFile(manifest, stage);

            try
            {
                using var old = Process.GetProcessById(parentPid);
                // Waits only if the id still belongs to the process started at the given time; a
                // reused id is skipped. The wait lasts up to 90 seconds.
                if (!old.HasExited && old.StartTime.ToUniversalTime().Ticks == parentTicks && !old.WaitForExit(90_000))
                    throw new TimeoutException("Önceki launcher zamanında kapanmadı; güncelleme yapılmadı.");
            }
            catch (ArgumentException) { }

            // Checked again right before the swap, since the state and staged file could have
            // changed during the wait.
            LauncherUpdateService.ValidateUpdateAllowed(manifest);
            LauncherUpdateService.VerifyFile(manifest, stage);
            var replaced = false;
            Process? newProcess = null;
            var ack = Path.Combine(LauncherUpdateService.UpdateDirectory, "ack-" + id + ".txt");
            LauncherUpdateService.TryDelete(ack);
            try
            {
                // File.Replace moves the staged file over the executable and keeps the old one as
                // the backup. An IOException, such as a still-locked executable, is retried every
                // 600 ms for attempts 0 to 14, and the 16th failure propagates.
                for (var attempt = 0; ; attempt++)
                {
                    try { File.Replace(stage, executable, backup, true); replaced = true; break; }
                    catch (IOException) when (attempt < 15) { Thread.Sleep(600); }
                }
                var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = installDir };
                startInfo.ArgumentList.Add("--skulls-update-ack");
                startInfo.ArgumentList.Add(ack);
                newProcess = Process.Start(startInfo) ?? throw new InvalidOperationException("Yeni launcher açılamadı.");
                var confirmed = false;
                // 360 polls of 250 ms give the new launcher about 90 seconds to write the ack
                // file; if the process exits first, the start is not confirmed.
                for (var poll = 0; poll < 360; poll++)
                {
                    if (newProcess.HasExited) break;
                    // After the ack appears, the new process must still be running one second
                    // later.
                    if (File.Exists(ack)) { Thread.Sleep(1000); confirmed = !newProcess.HasExited; break; }
                    Thread.Sleep(250);
                }
                if (!confirmed) throw new InvalidOperationException("Yeni launcher açılış doğrulamasını tamamlamadı.");
                // State advances only after a confirmed start, so a failed launch leaves the
                // counter unchanged.
                LauncherUpdateStateStore.Commit(manifest);
                LauncherUpdateService.TryDelete(manifestPath);
                LauncherUpdateService.TryDelete(ack);
                return 0;
            }
            catch
            {
                // Rollback stops the new process, puts the backup back over the executable if the
                // swap happened, and starts the old launcher; the error is rethrown for the
                // message below.
                if (newProcess is not null) { try { if (!newProcess.HasExited) { newProcess.Kill(); newProcess.WaitForExit(10_000); } } catch { } }
                if (replaced && File.Exists(backup)) { File.Replace(backup, executable, null, true); try { Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = installDir }); } catch { } }
                throw;
            }
            finally { newProcess?.Dispose(); LauncherUpdateService.TryDelete(ack); }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Launcher güncellemesi tamamlanamadı. Eski EXE ve varsa yedeği korundu.\n\n" + ex.Message, "SoldeVik Güncelleme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
        finally
        {
            // The saved envelope is deleted on every exit path, but only when it sits directly in
            // the update directory with the signed-<id>.json name.
            if (args.Length >= 5)
            {
                var manifestPath = args[4];
                if (Path.GetDirectoryName(Path.GetFullPath(manifestPath)) is { } parent && parent.Equals(Path.GetFullPath(LauncherUpdateService.UpdateDirectory), StringComparison.OrdinalIgnoreCase)
                    && Regex.IsMatch(Path.GetFileName(manifestPath), "^signed-[0-9a-f]{32}\\.json$"))
                    LauncherUpdateService.TryDelete(manifestPath);
            }
        }
    }

    /// <summary>
    /// Called in the newly started launcher with the ack path; a path outside the update directory
    /// or not named ack-&lt;id&gt;.txt is ignored. The worker polls for the file written here. The
    /// background task then tries once a second, up to 80 times, to delete the worker copy, which
    /// stays locked until the worker exits.
    /// </summary>
    internal static void AcknowledgeWhenShown(string ackPath)
    {
        if (!TryGetId(ackPath, out var id)) return;
        Directory.CreateDirectory(LauncherUpdateService.UpdateDirectory);
        File.WriteAllText(ackPath, "ready");
        _ = Task.Run(async () =>
        {
            if (!TryGetId(ackPath, out var currentId)) return;
            var workerPath = Path.Combine(LauncherUpdateService.UpdateDirectory, "worker-" + currentId + ".exe");
            for (var attempt = 0; attempt < 80; attempt++)
            {
                await Task.Delay(1000);
                LauncherUpdateService.TryDelete(workerPath);
                if (!File.Exists(workerPath)) break;
            }
        });
    }

    /// <summary>
    /// Extracts the 32 lowercase hex digits of the id, and returns false on any path error.
    /// </summary>
    private static bool TryGetId(string path, out string id)
    {
        id = ""; try
        {
            var full = Path.GetFullPath(path);
            if (!Path.GetDirectoryName(full)!.Equals(Path.GetFullPath(LauncherUpdateService.UpdateDirectory), StringComparison.OrdinalIgnoreCase)) return false;
            var match = Regex.Match(Path.GetFileName(full), "^ack-([0-9a-f]{32})\\.txt$");
            if (!match.Success) return false;
            id = match.Groups[1].Value; return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Compares normalized full paths case-insensitively without looking at the files on disk; a
    /// path that cannot be normalized counts as different.
    /// </summary>
    private static bool SameFile(string actual, string expected)
    {
        try { return Path.GetFullPath(actual).Equals(Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase); } catch { return false; }
    }
}
