// Stand-in for CmlLib.Core (no version is served here): the members ManagedMinecraftService calls.
// Minecraft is a host program and is not rebuilt: installing records the version under the
// MinecraftPath, and the built process runs GameStandIn.java, which only prints what it was given
// and asks the launcher's pipe for a join ticket.
using System.Diagnostics;
using System.Net.Http;
using CmlLib.Core.Auth;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core
{
    public sealed class MinecraftPath
    {
        public string BasePath { get; }
        public MinecraftPath(string basePath) => BasePath = Path.GetFullPath(basePath);
        public string VersionFile(string version) => Path.Combine(BasePath, "versions", version, version + ".json");
    }

    public sealed class MinecraftLauncher
    {
        private readonly MinecraftPath _path;
        public event EventHandler<InstallerProgressChangedEventArgs>? FileProgressChanged;
        public event EventHandler<ByteProgress>? ByteProgressChanged;
        public MinecraftLauncher(MinecraftPath path) => _path = path;

        /// <summary>
        /// The cancellation token is ignored and nothing is downloaded, whereas CmlLib's
        /// InstallAsync fetches the game files and honours cancellation.
        /// </summary>
        public async Task InstallAsync(string version, CancellationToken cancellationToken = default)
        {
            var file = _path.VersionFile(version);
            FileProgressChanged?.Invoke(this, new InstallerProgressChangedEventArgs(Path.GetFileName(file), 0, 1));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // A profile written by an installer (Fabric) is kept; a plain version gets its record.
            if (!File.Exists(file))
                using (var writer = new StreamWriter(file)) await writer.WriteAsync("{\"id\":\"" + version + "\"}");
            var size = new FileInfo(file).Length;
            ByteProgressChanged?.Invoke(this, new ByteProgress(size, size));
            FileProgressChanged?.Invoke(this, new InstallerProgressChangedEventArgs(Path.GetFileName(file), 1, 1));
        }

        public async Task<Process> BuildProcessAsync(string version, MLaunchOption option, CancellationToken cancellationToken = default)
        {
            if (!File.Exists(_path.VersionFile(version))) throw new InvalidOperationException("Version is not installed: " + version);
            var game = Path.Combine(_path.BasePath, "GameStandIn.java");
            using (var source = typeof(MinecraftLauncher).Assembly.GetManifestResourceStream("GameStandIn.java")!)
            using (var target = File.Create(game)) await source.CopyToAsync(target);
            // The stub runs whatever java is on PATH with no classpath, libraries or main class,
            // whereas CmlLib resolves the Java runtime and the game's libraries itself.
            var info = new ProcessStartInfo("java") { UseShellExecute = false };
            var arguments = new List<string> { "-Xmx" + option.MaximumRamMb + "m", "-Xms" + option.MinimumRamMb + "m" };
            arguments.AddRange(option.ExtraJvmArguments.Select(a => a.Value));
            arguments.AddRange([game, "--username", option.Session.Username, "--uuid", option.Session.UUID, "--version", version,
                "--gameDir", _path.BasePath, "--launcherName", option.GameLauncherName, "--launcherVersion", option.GameLauncherVersion]);
            info.Arguments = string.Join(" ", arguments.Select(Quote));
            return new Process { StartInfo = info };
        }

        private static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}

namespace CmlLib.Core.Auth
{
    public sealed class MSession
    {
        public string Username { get; private set; } = "";
        public string UUID { get; private set; } = "";
        public static MSession CreateOfflineSession(string username) => new() { Username = username, UUID = Guid.NewGuid().ToString("N") };
    }
}

namespace CmlLib.Core.Installers
{
    public sealed class InstallerProgressChangedEventArgs(string name, int progressedTasks, int totalTasks) : EventArgs
    {
        public string Name { get; } = name;
        public int ProgressedTasks { get; } = progressedTasks;
        public int TotalTasks { get; } = totalTasks;
    }

    public sealed class ByteProgress(long progressedBytes, long totalBytes) : EventArgs
    {
        public long ProgressedBytes { get; } = progressedBytes;
        public long TotalBytes { get; } = totalBytes;
    }
}

namespace CmlLib.Core.ModLoaders.FabricMC
{
    public sealed class FabricInstaller(HttpClient http)
    {
        // Fabric's metadata host can't be reached here, so the stand-in always installs this loader;
        // the stand-in backend's signed release manifest names the same version.
        public const string LoaderVersion = "0.16.10";

        /// <summary>
        /// The HttpClient is never used and the profile file is rewritten on every call, whereas
        /// CmlLib's FabricInstaller reads Fabric's metadata to build the profile.
        /// </summary>
        public async Task<string> Install(string minecraftVersion, MinecraftPath path)
        {
            var name = "fabric-loader-" + LoaderVersion + "-" + minecraftVersion;
            var file = path.VersionFile(name);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            using (var writer = new StreamWriter(file))
                await writer.WriteAsync("{\"id\":\"" + name + "\",\"inheritsFrom\":\"" + minecraftVersion + "\",\"mainClass\":\"net.fabricmc.loader.impl.launch.knot.KnotClient\"}");
            return name;
        }
    }
}

namespace CmlLib.Core.ProcessBuilder
{
    public sealed class MArgument(string value)
    {
        public string Value { get; } = value;
    }

    public sealed class MLaunchOption
    {
        public MSession Session { get; set; } = MSession.CreateOfflineSession("Player");
        public int MaximumRamMb { get; set; }
        public int MinimumRamMb { get; set; }
        public string GameLauncherName { get; set; } = "";
        public string GameLauncherVersion { get; set; } = "";
        public IEnumerable<MArgument> ExtraJvmArguments { get; set; } = [];
    }
}
