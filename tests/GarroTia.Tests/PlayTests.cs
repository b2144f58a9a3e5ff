/*
 * Tests the launch path against a backend running in the same process. Jar builds a minimal mod
 * archive, and Backend serves a release public key, a signed manifest and that archive. The tests
 * drive runtime preparation, mod validation, process building and cleanup through that backend.
 * Each test runs inside a TestEnvironment, so release state and instance folders go to a throwaway
 * directory. The theory checks that each kind of refused release throws its message and leaves the
 * mods folder empty. The last test expects the launcher pipe to answer with a wrong-process error
 * even though the allowed id is the test's own process.
 */
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using CmlLib.Core.ModLoaders.FabricMC;
using GarroTia.Services;

namespace GarroTia.Tests;

public class PlayTests
{
    /// <summary>
    /// Builds an in-memory zip holding only a fabric.mod.json whose id is modId, which is all the
    /// runtime's mod-id check reads. The inner using block must dispose the archive before ToArray,
    /// because ZipArchive writes its central directory on dispose; without that the bytes would not
    /// be a readable zip.
    /// </summary>
    static byte[] Jar(string modId)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("fabric.mod.json").Open()))
            writer.Write("{\"schemaVersion\":1,\"id\":\"" + modId + "\"}");
        return buffer.ToArray();
    }

    /// <summary>
    /// A development backend that publishes its release key and serves a manifest for the jar,
    /// signed with that key or, when forged, with another one.
    /// </summary>
    static LocalServer Backend(byte[] jar, long counter = 2, string? sha256 = null, bool forged = false)
    {
        // The published key is always key. When forged is set, the manifest is signed by a second,
        // unrelated key, so verification against the published key fails.
        var key = Signing.NewKey();
        var signer = forged ? Signing.NewKey() : key;
        // server is declared before the handler so the lambda can read server.Url for
        // downloadPath. The handler only runs on incoming requests, after the constructor has
        // assigned it.
        LocalServer? server = null;
        server = new LocalServer((path, _) =>
        {
            // Timestamps are taken per request, so each manifest is valid for 600 seconds from the
            // moment it is served.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // clientSha256 defaults to the jar's real digest as uppercase hex: BitConverter gives
            // "AB-CD-…" and Replace strips the dashes. Passing sha256 swaps in a mismatching
            // value.
            return path switch
            {
                "/release/public-key" => LocalServer.Json(200, JsonSerializer.Serialize(new { ok = true, kid = "dev-1", publicKeyBase64 = Signing.PublicKeyBase64(key) })),
                "/release/manifest" => LocalServer.Json(200, Signing.Envelope("dev-1", ReleaseManifestVerifier.Domain, JsonSerializer.Serialize(new
                {
                    releaseId = "r" + counter, releaseCounter = counter, clientVersion = "1.0.0", fabricLoaderVersion = FabricInstaller.LoaderVersion,
                    clientSha256 = sha256 ?? BitConverter.ToString(SHA256.Create().ComputeHash(jar)).Replace("-", ""), clientSize = jar.Length,
                    downloadPath = server!.Url + "/client.jar", createdAt = now, expiresAt = now + 600,
                }), signer)),
                "/client.jar" => (200, jar),
                _ => LocalServer.Json(404, "{}"),
            };
        });
        return server;
    }

    [Fact]
    public async Task PlayInstallsTheSignedRuntimeChecksTheModsAndBuildsTheGameWithTheIpcEnvironment()
    {
        using var env = new TestEnvironment(development: true);
        var jar = Jar("tellaviaclient");
        using var server = Backend(jar);
        using var auth = new AuthClient();
        // The instance is prepared first because its ModsDirectory is where the runtime places the
        // signed jar.
        var prepared = await ManagedMinecraftService.PrepareAsync(RuntimeConfig.MinecraftVersion);
        var runtime = await ManagedClientRuntime.PrepareAsync(auth, server.Url, prepared.ModsDirectory);
        Assert.Equal(jar, File.ReadAllBytes(runtime.JarPath));
        // A successful install persists the manifest's counter 2 as the highest seen. The rollback
        // case in the theory depends on this stored counter.
        Assert.Contains("\"HighestCounter\":2", File.ReadAllText(Path.Combine(RuntimeConfig.AppRoot, "release-state.json")));

        var fabricApi = Path.Combine(prepared.ModsDirectory, "fabric-api-1.jar");
        File.WriteAllText(fabricApi, "api");
        await ManagedMinecraftService.ValidateManagedRuntimeAsync(prepared, runtime, fabricApi);
        // The pipe name and the runtime's SHA-256 must reach the child process environment, where
        // the game side reads them.
        using var process = await ManagedMinecraftService.BuildProcessAsync(prepared, "Steve", 2048, "pipe-1", "secret-1", runtime.Sha256);
        Assert.Equal("pipe-1", process.StartInfo.Environment["SOLDEVIK_IPC_PIPE"]);
        Assert.Equal(runtime.Sha256, process.StartInfo.Environment["TELLAVIA_BUILD_SHA256"]);

        // Validation refuses a loader other than the signed one and any jar it did not place.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ManagedMinecraftService.ValidateManagedRuntimeAsync(prepared, runtime with { FabricLoaderVersion = "0.14.0" }, fabricApi));
        // Any jar in the mods folder that the runtime did not place fails validation, and the
        // error names the file.
        File.WriteAllText(Path.Combine(prepared.ModsDirectory, "foreign.jar"), "x");
        var foreign = await Assert.ThrowsAsync<InvalidOperationException>(() => ManagedMinecraftService.ValidateManagedRuntimeAsync(prepared, runtime, fabricApi));
        Assert.Contains("foreign.jar", foreign.Message);

        // Cleanup must report success and remove the runtime jar from the mods folder.
        Assert.True(await ManagedClientRuntime.CleanupWithRetryAsync(prepared.ModsDirectory));
        Assert.False(File.Exists(runtime.JarPath));
    }

    /// <summary>
    /// Each row sets up one fault. signature signs with a forged key; sha256 advertises 64 'b'
    /// characters; mod-id serves a jar whose id is othermod; rollback pre-commits counter 5, so the
    /// served counter 2 is older.
    /// </summary>
    [Theory]
    [InlineData("signature", "Release manifesti imzası doğrulanamadı.")]
    [InlineData("sha256", "TellaviaClient SHA-256 doğrulaması başarısız.")]
    [InlineData("mod-id", "İndirilen mod kimliği yanlış: 'othermod'. TellaviaClient bekleniyordu.")]
    [InlineData("rollback", "TellaviaClient release rollback reddedildi.")]
    public async Task ARefusedReleaseLeavesNoJarInTheModsFolder(string fault, string message)
    {
        using var env = new TestEnvironment(development: true);
        if (fault == "rollback") ReleaseStateStore.Commit(5, "r5", new string('a', 64));
        using var server = Backend(Jar(fault == "mod-id" ? "othermod" : "tellaviaclient"), sha256: fault == "sha256" ? new string('b', 64) : null, forged: fault == "signature");
        using var auth = new AuthClient();
        var mods = Directory.CreateDirectory(Path.Combine(env.Root, "mods")).FullName;
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ManagedClientRuntime.PrepareAsync(auth, server.Url, mods));
        Assert.Equal(message, refused.Message);
        // After any refusal no file may remain in mods, including a jar that was downloaded and
        // then rejected.
        Assert.Empty(Directory.GetFiles(mods));
    }

    [Fact]
    public async Task TheJoinTicketPipeAnswersWrongProcessOffWindows()
    {
        using var auth = new AuthClient();
        await using var ipc = new LauncherIpcServer(auth, "http://127.0.0.1:1", "session", "Steve", new string('a', 64));
        // The allowed id is this test's own process, yet the expected reply is still
        // wrong-process.
        ipc.SetAllowedProcessId(System.Diagnostics.Process.GetCurrentProcess().Id);
        using var client = new NamedPipeClientStream(".", ipc.PipeName, PipeDirection.InOut);
        client.Connect(5000);
        Assert.Equal("ERR\twrong-process", new StreamReader(client).ReadLine());
    }
}
