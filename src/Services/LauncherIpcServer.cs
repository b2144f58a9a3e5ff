/*
 * Runs a named-pipe server that hands a backend join ticket to one local process. The constructor
 * picks a random pipe name and secret and starts the accept loop at once. SetAllowedProcessId must
 * then be called with the client's process id; until then, every connection gets ERR
 * wrong-process. Each connection runs on its own task: it checks the process id, reads one AUTH
 * line, requests a ticket with the carried challenge, and writes one OK or ERR line.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace GarroTia.Services;

public sealed class LauncherIpcServer : IAsyncDisposable
{
    private readonly AuthClient _auth;
    private readonly string _backendUrl;
    private readonly string _sessionToken;
    private readonly string _username;
    private readonly string _buildSha256;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _loop;
    /// <summary>
    /// Written by the owner and read by handler tasks, hence volatile. Zero or below means no
    /// client is allowed.
    /// </summary>
    private volatile int _allowedProcessId;
    public string PipeName { get; }
    public string Secret { get; }

    public LauncherIpcServer(AuthClient auth, string backendUrl, string sessionToken, string username, string buildSha256)
    {
        _auth = auth; _backendUrl = backendUrl; _sessionToken = sessionToken; _username = username; _buildSha256 = buildSha256.ToLowerInvariant();
        // 12 random bytes give 16 base64url characters for the pipe name and 24 give 32 for the
        // secret, with no padding since both counts divide by 3.
        PipeName = $"SoldeVikLauncher-{Environment.ProcessId}-" + RandomUrlToken(12);
        Secret = RandomUrlToken(24);
        _loop = Task.Run(LoopAsync);
    }

    public void SetAllowedProcessId(int processId) => _allowedProcessId = processId;

    private async Task LoopAsync()
    {
        var handlers = new HashSet<Task>();
        var reaped = new Action<Task>(t => { lock (handlers) handlers.Remove(t); });
        while (!_cts.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                // With an instance limit of 1, creating a new pipe can fail while an earlier
                // connection is still open. Any creation failure waits 250 ms and retries.
                pipe = new NamedPipeServerStream(
                    PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }
            catch { await Task.Delay(250); continue; }
            try { await pipe.WaitForConnectionAsync(_cts.Token); }
            catch(OperationCanceledException) { await pipe.DisposeAsync(); break; }
            catch { await pipe.DisposeAsync(); continue; }
            // Removal is hooked on only after the handler is in the set, so even one that ends at
            // once is removed and the set holds only running connections for the shutdown wait.
            var handler = Task.Run(() => HandleClientAsync(pipe));
            lock (handlers) handlers.Add(handler);
            _ = handler.ContinueWith(reaped, TaskScheduler.Default);
        }
        List<Task> pending;
        lock (handlers) pending = handlers.ToList();
        // At shutdown, handlers still running get up to 2 seconds, and their faults or a timeout
        // are swallowed.
        try { await Task.WhenAll(pending).WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
    }

    private async Task HandleClientAsync(NamedPipeServerStream pipe)
    {
        using var _ = pipe;
        try
        {
            var allowed = _allowedProcessId;
            // The client's process id comes from the pipe handle and must equal the allowed id.
            // Off Windows, or before an id is set, every caller is refused.
            if (allowed <= 0 || !OperatingSystem.IsWindows() || !TryGetClientPid(pipe, out var clientPid) || clientPid != (uint)allowed) { await WriteWithTimeoutAsync(pipe, "ERR\twrong-process\n", _cts.Token); return; }
            var request = await ReadAsciiLineBoundedAsync(pipe, 12_000, TimeSpan.FromSeconds(5), _cts.Token);
            if (request is null) { await WriteWithTimeoutAsync(pipe, "ERR\tbad-request\n", _cts.Token); return; }
            var parts = request.Split('\t');
            // A request is AUTH, secret, username, build hash and a base64url challenge,
            // tab-separated on one line of at most 12,000 bytes read within 5 seconds. The secret
            // is compared in fixed time and the hash case-insensitively.
            if (parts.Length != 5 || parts[0] != "AUTH") { await WriteWithTimeoutAsync(pipe, "ERR\tbad-request\n", _cts.Token); return; }
            if (!FixedEquals(parts[1], Secret) || !string.Equals(parts[2], _username, StringComparison.Ordinal) || !string.Equals(parts[3], _buildSha256, StringComparison.OrdinalIgnoreCase)) { await WriteWithTimeoutAsync(pipe, "ERR\tidentity-mismatch\n", _cts.Token); return; }
            string challenge;
            try { challenge = Encoding.UTF8.GetString(Base64UrlDecode(parts[4])); } catch { await WriteWithTimeoutAsync(pipe, "ERR\tbad-challenge\n", _cts.Token); return; }
            // The decoded challenge must be 20 to 4096 characters long. The backend call then gets
            // at most 10 seconds and also ends at shutdown.
            if (challenge.Length is < 20 or > 4096) { await WriteWithTimeoutAsync(pipe, "ERR\tbad-challenge\n", _cts.Token); return; }
            using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            requestTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            var response = await _auth.RequestJoinTicketAsync(_backendUrl, _sessionToken, _username, _buildSha256, challenge, requestTimeout.Token);
            if (!response.Ok || string.IsNullOrWhiteSpace(response.Token)) { await WriteWithTimeoutAsync(pipe, "ERR\t" + SafeReason(response.Error) + "\n", _cts.Token); return; }
            await WriteWithTimeoutAsync(pipe, "OK\t" + response.Token + "\n", _cts.Token);
        }
        catch (OperationCanceledException) { return; }
        catch when (!_cts.IsCancellationRequested) { return; }
    }

    private static async Task<string?> ReadAsciiLineBoundedAsync(Stream stream, int maxBytes, TimeSpan timeout, CancellationToken outer)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(outer);
        linked.CancelAfter(timeout);
        var one = new byte[1];
        using var buffer = new MemoryStream(Math.Min(maxBytes, 4096));
        // A line may hold up to maxBytes bytes: with 12,000, a 12,000-byte line plus a newline is
        // accepted, and a 12,001st byte ends the loop with null. At end of stream, whatever was
        // read is returned without trimming a carriage return, or null if nothing was read.
        while (buffer.Length <= maxBytes)
        {
            if (await stream.ReadAsync(one.AsMemory(0, 1), linked.Token) == 0) return buffer.Length == 0 ? null : Encoding.ASCII.GetString(buffer.ToArray());
            if (one[0] == '\n') return Encoding.ASCII.GetString(buffer.ToArray()).TrimEnd('\r');
            buffer.WriteByte(one[0]);
        }
        return null;
    }

    private static async Task WriteWithTimeoutAsync(Stream stream, string value, CancellationToken outer)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(outer);
        linked.CancelAfter(TimeSpan.FromSeconds(5));
        var bytes = Encoding.ASCII.GetBytes(value);
        await stream.WriteAsync(bytes, linked.Token);
        await stream.FlushAsync(linked.Token);
    }

    private static bool FixedEquals(string a, string b)
    {
        var ab = Encoding.UTF8.GetBytes(a); var bb = Encoding.UTF8.GetBytes(b);
        return ab.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ab, bb);
    }

    private static string RandomUrlToken(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string value)
    {
        var s = value.Replace('-', '+').Replace('_', '/');
        int padding = s.Length % 4;
        // Base64url drops padding, so it is restored from the length mod 4: 2 gets ==, 3 gets =,
        // and 1 cannot come from whole bytes and throws.
        if (padding == 2) s += "=="; else if (padding == 3) s += "="; else if (padding == 1) throw new FormatException("Invalid Base64Url string length.");
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// Keeps only letters, digits, -, . and _, at most 80 of them, so rate limited: 5s becomes
    /// ratelimited5s and no tab or newline reaches the reply. A blank reason becomes
    /// join-ticket-failed.
    /// </summary>
    private static string SafeReason(string? reason) => new string((string.IsNullOrWhiteSpace(reason) ? "join-ticket-failed" : reason).Where(ch=>char.IsLetterOrDigit(ch)||ch=='-'||ch=='.'||ch=='_').Take(80).ToArray());

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint Pipe, out uint ClientProcessId);

    private static bool TryGetClientPid(NamedPipeServerStream pipe, out uint pid)
    { pid = 0; try { return GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out pid); } catch { return false; } }

    /// <summary>
    /// Cancelling ends the accept wait. The loop is awaited for up to 2 seconds before the token
    /// source is disposed.
    /// </summary>
    public async ValueTask DisposeAsync() { _cts.Cancel(); try { await _loop.WaitAsync(TimeSpan.FromSeconds(2)); } catch { } _cts.Dispose(); }
}
