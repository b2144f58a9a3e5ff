/*
 * Tests the launcher self-update rules: envelope key and signature checks, version comparison,
 * counter and hash checks against committed state, and the acknowledgment file the update worker
 * writes. Payload builds a minimal update manifest whose hash is 64 copies of one character, so
 * tests vary only the counter, version and hash. Tests that read or write state run in a
 * TestEnvironment with development mode off.
 */
using System.Text.Json;
using GarroTia.Models;
using GarroTia.Services;

namespace GarroTia.Tests;

public class UpdateTests
{
    static LauncherUpdatePayload Payload(long counter, string version, char sha = 'a') => new()
    {
        ManifestVersion = 1, Kid = LauncherUpdateService.KeyId, LauncherVersion = version, UpdateCounter = counter,
        Sha256 = new string(sha, 64), Size = 10, DownloadPath = "/launcher/releases/SoldeVikLauncher-" + version + ".exe",
    };

    /// <summary>
    /// Both rows sign with a fresh random key. The first kid gets past the key check and fails on
    /// the signature, while an unknown kid is rejected as an invalid manifest.
    /// </summary>
    [Theory]
    [InlineData("prod-release-2026-09", "Launcher güncelleme imzası doğrulanamadı.")]
    [InlineData("other-kid", "İmzalı launcher güncelleme manifesti geçersiz.")]
    public void AnEnvelopeNotSignedByThePinnedKeyIsRefused(string kid, string message)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = Payload(6, "0.5.6");
        payload.CreatedAt = now; payload.ExpiresAt = now + 600;
        var json = Signing.Envelope(kid, LauncherUpdateService.Domain, JsonSerializer.Serialize(payload), Signing.NewKey());
        // Case-insensitive binding is needed because Envelope writes camelCase property names.
        var envelope = JsonSerializer.Deserialize<LauncherUpdateEnvelope>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => LauncherUpdateService.VerifyEnvelope(envelope)).Message);
    }

    [Fact]
    public void VersionsCompareByTheirNumericPartsOnly()
    {
        // Parts compare as numbers, so 0.10.0 beats 0.9.9, and text after the numeric parts is
        // ignored, so 0.5.5-z does not beat 0.5.5-a.
        Assert.True(LauncherUpdateService.IsGreaterVersion("0.10.0", "0.9.9"));
        Assert.True(LauncherUpdateService.IsGreaterVersion("0.5.6", "0.5.5-M5.8-SEC3-PROD6"));
        Assert.False(LauncherUpdateService.IsGreaterVersion("0.5.5-z", "0.5.5-a"));
        // The two-part 1.0 is not reported as greater than 0.5.5.
        Assert.False(LauncherUpdateService.IsGreaterVersion("1.0", "0.5.5"));
    }

    [Fact]
    public void UpdatesAreRefusedBelowTheCommittedCounterOrWithAnotherHashOrAtTheBaseline()
    {
        using var env = new TestEnvironment(development: false);
        // With nothing committed, counter 5 at version 0.5.5 is refused as the baseline.
        Assert.Throws<InvalidOperationException>(() => LauncherUpdateService.ValidateUpdateAllowed(Payload(5, "0.5.5")));
        LauncherUpdateStateStore.Commit(Payload(7, "0.5.7"));
        // After committing counter 7, a lower counter is refused, and so is the same counter with
        // a different hash.
        Assert.Throws<InvalidOperationException>(() => LauncherUpdateService.ValidateUpdateAllowed(Payload(6, "0.5.6")));
        Assert.Throws<InvalidOperationException>(() => LauncherUpdateService.ValidateUpdateAllowed(Payload(7, "0.5.7", 'b')));
        // A higher counter passes without throwing.
        LauncherUpdateService.ValidateUpdateAllowed(Payload(8, "0.5.8"));
    }

    [Fact]
    public void TheAckIsWrittenOnlyForAnAckFileInTheUpdateFolder()
    {
        using var env = new TestEnvironment(development: false);
        // Only valid is named ack-<GUID in N format> inside UpdateDirectory. misnamed has a
        // non-GUID suffix, and outside sits in the test root.
        var valid = Path.Combine(LauncherUpdateService.UpdateDirectory, "ack-" + Guid.NewGuid().ToString("N") + ".txt");
        var misnamed = Path.Combine(LauncherUpdateService.UpdateDirectory, "ack-1.txt");
        var outside = Path.Combine(env.Root, "ack-" + Guid.NewGuid().ToString("N") + ".txt");
        foreach (var path in new[] { valid, misnamed, outside }) LauncherUpdateWorker.AcknowledgeWhenShown(path);
        Assert.Equal("ready", File.ReadAllText(valid));
        Assert.False(File.Exists(misnamed) || File.Exists(outside));
    }
}
