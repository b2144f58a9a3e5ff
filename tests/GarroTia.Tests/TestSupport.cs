/*
 * Shared test fixtures. TestEnvironment redirects the data folder and the development flag through
 * process environment variables. LocalServer runs a loopback HTTP listener driven by a handler
 * each test supplies. Signing makes Ed25519 keys and signed envelopes for the verifiers under
 * test. Because those variables are process-wide, the assembly attribute turns off parallel test
 * execution.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

// The tests switch process-wide environment variables (development mode, the data folder).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarroTia.Tests;

/// <summary>
/// Points AppRoot at a fresh temporary folder (Mono reads LocalApplicationData from XDG_DATA_HOME)
/// and sets development mode; both are restored on dispose.
/// </summary>
sealed class TestEnvironment : IDisposable
{
    /// <summary>
    /// A GUID in "N" format gives every instance a separate folder, so state never carries over
    /// between tests.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "garrotia-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The previous values are captured at construction so Dispose can restore them; null means the
    /// variable was unset.
    /// </summary>
    private readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _dev = Environment.GetEnvironmentVariable("GARROTIA_DEV");

    public TestEnvironment(bool development)
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        // Setting null removes the variable, which is how development mode is turned off.
        Environment.SetEnvironmentVariable("GARROTIA_DEV", development ? "1" : null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        Environment.SetEnvironmentVariable("GARROTIA_DEV", _dev);
        // Deletion errors are ignored so a locked file cannot fail the test at teardown.
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// <summary>
/// A loopback HTTP listener that answers each request from the path and the request body.
/// </summary>
sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }

    public LocalServer(Func<string, string, (int Status, byte[] Body)> handle)
    {
        // Binding a TcpListener to port 0 makes the OS pick a free port, which is read and then
        // released so HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        // HttpListener prefixes must end with '/', and this one matches every path on the port.
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The accept loop runs in the background, one request at a time, until the listener
        // closes.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and returning here ends
                // the loop.
                try { context = await _listener.GetContextAsync(); } catch { return; }
                // The whole request body is read as text before the handler runs, so a GET yields
                // an empty string.
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                var (status, bytes) = handle(context.Request.Url.AbsolutePath, body);
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // Close completes the response so the client's read finishes.
                context.Response.Close();
            }
        });
    }

    public static (int, byte[]) Json(int status, string json) => (status, Encoding.UTF8.GetBytes(json));

    public void Dispose() => _listener.Close();
}

static class Signing
{
    public static Ed25519PrivateKeyParameters NewKey() => new(new SecureRandom());

    /// <summary>
    /// The public key is encoded as its raw encoded bytes in standard Base64, unlike the URL-safe
    /// envelope fields.
    /// </summary>
    public static string PublicKeyBase64(Ed25519PrivateKeyParameters key) => Convert.ToBase64String(key.GeneratePublicKey().GetEncoded());

    /// <summary>
    /// An envelope whose signature covers the domain string plus the payload JSON.
    /// </summary>
    public static string Envelope(string kid, string domain, string payloadJson, Ed25519PrivateKeyParameters key)
    {
        var payload = Encoding.UTF8.GetBytes(payloadJson);
        // The signed message is the ASCII domain bytes followed directly by the payload bytes,
        // with no separator.
        var message = Encoding.ASCII.GetBytes(domain).Concat(payload).ToArray();
        var signer = new Ed25519Signer(); signer.Init(true, key); signer.BlockUpdate(message, 0, message.Length);
        // The payload travels as Base64Url of its exact bytes, so the verifier checks those same
        // bytes, not a re-serialized form.
        return System.Text.Json.JsonSerializer.Serialize(new { ok = true, kid, payloadBase64 = Base64Url(payload), signatureBase64 = Base64Url(signer.GenerateSignature()) });
    }

    /// <summary>
    /// Converts to Base64Url by dropping padding and mapping '+' to '-' and '/' to '_'; for example
    /// "ab+/==" becomes "ab-_".
    /// </summary>
    static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
