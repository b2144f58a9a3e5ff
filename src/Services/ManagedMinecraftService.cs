/*
 * Installs a Minecraft version and the Fabric loader into a per-version instance folder, checks
 * that instance against the signed runtime just before launch, and builds the game process.
 * PrepareAsync returns a PreparedMinecraft holding the launcher, path, installed Fabric version
 * name and mods folder. ValidateManagedRuntimeAsync and BuildProcessAsync both take that record,
 * so PrepareAsync has to run first. Progress and status text go through optional callbacks that
 * may be null.
 */
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installers;
using CmlLib.Core.ModLoaders.FabricMC;
using CmlLib.Core.ProcessBuilder;
using System.Diagnostics;

namespace GarroTia.Services;

public sealed record PreparedMinecraft(MinecraftLauncher Launcher, MinecraftPath Path, string FabricVersionName, string ModsDirectory);

public static class ManagedMinecraftService
{
    public static async Task<PreparedMinecraft> PrepareAsync(string minecraftVersion, Action<string>? status = null, Action<int>? progressPercent = null, CancellationToken cancellationToken = default)
    {
        var instanceRoot = RuntimeConfig.InstanceRoot(minecraftVersion);
        Directory.CreateDirectory(instanceRoot);
        var path = new MinecraftPath(instanceRoot);
        var launcher = new MinecraftLauncher(path);
        // File and byte events feed the same percentage callback, so the value can switch between
        // a task-count and a byte-count basis; for example, 3 of 12 tasks reports 25.
        launcher.FileProgressChanged += (_, e) =>
        {
            // The TotalTasks check avoids dividing by zero, and the clamp keeps the reported value
            // within 0 to 100.
            if (e.TotalTasks > 0) progressPercent?.Invoke((int)Math.Clamp(e.ProgressedTasks * 100d / e.TotalTasks, 0, 100));
            if (!string.IsNullOrWhiteSpace(e.Name)) status?.Invoke("Oyun dosyaları: " + e.Name);
        };
        launcher.ByteProgressChanged += (_, e) =>
        {
            if (e.TotalBytes > 0) progressPercent?.Invoke((int)Math.Clamp(e.ProgressedBytes * 100d / e.TotalBytes, 0, 100));
        };

        status?.Invoke("Minecraft " + minecraftVersion + " hazırlanıyor");
        // The vanilla version is installed before Fabric, and the same launcher, with the progress
        // handlers above, is reused for the Fabric profile.
        await launcher.InstallAsync(minecraftVersion, cancellationToken);

        status?.Invoke("Fabric Loader hazırlanıyor");
        using var fabricHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        var fabricInstaller = new FabricInstaller(fabricHttp);
        // The installer returns the name of the version profile it wrote. That name is installed
        // again through the launcher below and is what validation and BuildProcessAsync use.
        string fabricVersionName = await fabricInstaller.Install(minecraftVersion, path);
        status?.Invoke("Fabric bağımlılıkları tamamlanıyor");
        await launcher.InstallAsync(fabricVersionName, cancellationToken);

        // The mods folder is created even when empty, so the file enumeration in
        // ValidateManagedRuntimeAsync has a folder to read.
        string modsDirectory = Path.Combine(instanceRoot, "mods");
        Directory.CreateDirectory(modsDirectory);
        return new PreparedMinecraft(launcher, path, fabricVersionName, modsDirectory);
    }

    /// <summary>
    /// Checks run just before launch. The installed loader name must name exactly the signed loader
    /// version, and an empty version is rejected. The mods folder may hold only the runtime jar and
    /// the Fabric API jar. The runtime jar's hash must still match what was verified at download.
    /// </summary>
    public static async Task ValidateManagedRuntimeAsync(PreparedMinecraft prepared, RuntimeClient runtime, string fabricApiPath, CancellationToken cancellationToken = default)
    {
        // For example, loader version 0.14.21 requires a name starting with
        // fabric-loader-0.14.21-; the trailing hyphen keeps 0.14.2 from matching it.
        if (string.IsNullOrWhiteSpace(runtime.FabricLoaderVersion) || !prepared.FabricVersionName.StartsWith("fabric-loader-" + runtime.FabricLoaderVersion + "-", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Fabric Loader sürümü signed manifest ile uyuşmuyor. Beklenen: " + runtime.FabricLoaderVersion + ", kurulu: " + prepared.FabricVersionName);

        // Both sides are compared as full paths, case-insensitively, so relative or differently
        // cased spellings of the same file match.
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.GetFullPath(runtime.JarPath),
            Path.GetFullPath(fabricApiPath),
        };
        // Only top-level .jar files are checked; any jar outside the two expected paths throws on
        // the first one found.
        foreach (var file in Directory.EnumerateFiles(prepared.ModsDirectory, "*.jar", SearchOption.TopDirectoryOnly))
        {
            if (!expected.Contains(Path.GetFullPath(file))) throw new InvalidOperationException("OKSGuard managed mods policy: yabancı mod reddedildi: " + Path.GetFileName(file));
        }

        // runtime.Sha256 is the hash ManagedClientRuntime.PrepareAsync computed from the
        // downloaded file.
        string actual = await HashService.Sha256FileAsync(runtime.JarPath, cancellationToken);
        if (!actual.Equals(runtime.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("TellaviaClient launch öncesi hash değişti.");
    }

    public static async Task<Process> BuildProcessAsync(PreparedMinecraft prepared, string username, int ramMb, string ipcPipeName, string ipcSecret, string buildSha256, CancellationToken cancellationToken = default)
    {
        // The session is offline. Minimum heap is 1024 MB or ramMb if smaller: 768 gives 768 and
        // 768, while 4096 gives 1024 and 4096.
        var option = new MLaunchOption
        {
            Session = MSession.CreateOfflineSession(username),
            MaximumRamMb = ramMb,
            MinimumRamMb = Math.Min(1024, ramMb),
            GameLauncherName = "GarroTia",
            GameLauncherVersion = "0.5.5-M5.8-SEC3-PROD6",
            ExtraJvmArguments = [new MArgument("-Dfabric.modsFolder=" + prepared.ModsDirectory)]
        };
        var process = await prepared.Launcher.BuildProcessAsync(prepared.FabricVersionName, option, cancellationToken);
        // StartInfo.Environment changes are only applied when UseShellExecute is false.
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
        process.StartInfo.WorkingDirectory = prepared.Path.BasePath;
        // The token variable is removed from the inherited environment so the game process does
        // not receive it, while the username, build hash, pipe name and secret are passed to it.
        process.StartInfo.Environment.Remove("GARROTIA_TOKEN");
        process.StartInfo.Environment["GARROTIA_USERNAME"] = username;
        process.StartInfo.Environment["TELLAVIA_BUILD_SHA256"] = buildSha256;
        process.StartInfo.Environment["SOLDEVIK_IPC_PIPE"] = ipcPipeName;
        process.StartInfo.Environment["SOLDEVIK_IPC_SECRET"] = ipcSecret;
        return process;
    }
}
