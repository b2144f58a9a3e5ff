/*
 * Extension methods that supply net48 with a comparison-aware string Replace, stream hashing and a
 * span AppendData, each built from older APIs.
 */
using System.Security.Cryptography;

namespace GarroTia;

/// <summary>
/// The newer framework members the code calls that net48 and Polyfill both lack.
/// </summary>
internal static class Net48Extensions
{
    public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
    {
        var result = new System.Text.StringBuilder();
        int start = 0, index;
        // Each search resumes after the previous match. For example, Replace("AbAb", "ab", "x",
        // OrdinalIgnoreCase) gives "xx".
        while ((index = value.IndexOf(oldValue, start, comparison)) >= 0)
        {
            result.Append(value, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }
        return result.Append(value, start, value.Length - start).ToString();
    }

    public static async Task<byte[]> ComputeHashAsync(this HashAlgorithm algorithm, Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[128 * 1024]; int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            algorithm.TransformBlock(buffer, 0, read, null, 0);
        // An empty final block completes the hash after all chunks are fed in; Hash is only valid
        // after this call.
        algorithm.TransformFinalBlock(buffer, 0, 0);
        return algorithm.Hash;
    }

    public static void AppendData(this IncrementalHash hash, ReadOnlySpan<byte> data) => hash.AppendData(data.ToArray());
}
