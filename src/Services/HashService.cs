/*
 * Computes a file's SHA-256 as 64 lowercase hex characters, reading it asynchronously with a 1 MiB
 * buffer while letting other readers open it.
 */
using System.Security.Cryptography;

namespace GarroTia.Services;

public static class HashService
{
    public static async Task<string> Sha256FileAsync(string path, CancellationToken cancellationToken = default)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
