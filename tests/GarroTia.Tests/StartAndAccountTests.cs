/*
 * Covers backend URI rules, the health probe, startup removal of leftover runtime jars, and the
 * register and login results of the account client against a LocalServer. TestEnvironment switches
 * development mode around individual assertions, so the same URI or health body is checked under
 * both modes. The HTTP tests script each reply by path and check the error text the client
 * reports.
 */
using GarroTia.Services;

namespace GarroTia.Tests;

public class StartAndAccountTests
{
    [Fact]
    public void BackendUriAllowsPlainHttpOnlyForLoopbackInDevelopmentMode()
    {
        using (new TestEnvironment(development: true))
        {
            // In development mode HTTPS hosts pass, and plain HTTP passes only for the loopback
            // address.
            Assert.Equal("auth.soldevik.com", RuntimeConfig.ValidateBackendUri("https://auth.soldevik.com").Host);
            Assert.Equal(8787, RuntimeConfig.ValidateBackendUri("http://127.0.0.1:8787").Port);
            // Plain HTTP to a non-loopback host is refused even in development, and a value with
            // no scheme is refused.
            Assert.Throws<InvalidOperationException>(() => RuntimeConfig.ValidateBackendUri("http://auth.soldevik.com"));
            Assert.Throws<InvalidOperationException>(() => RuntimeConfig.ValidateBackendUri("auth.soldevik.com"));
        }
        // Outside development mode, plain HTTP is refused even on loopback.
        using (new TestEnvironment(development: false))
            Assert.Throws<InvalidOperationException>(() => RuntimeConfig.ValidateBackendUri("http://127.0.0.1:8787"));
    }

    [Fact]
    public async Task HealthNeedsLiteralOkTrueAndIsRefusedForAPlainBackendOutsideDevelopmentMode()
    {
        // The lambda captures body, so reassigning it changes the next response without starting a
        // new server.
        var body = "{\"ok\":true,\"productionMode\":false}";
        using var server = new LocalServer((path, _) => path == "/health" ? LocalServer.Json(200, body) : LocalServer.Json(404, "{}"));
        using var auth = new AuthClient();
        using (new TestEnvironment(development: true))
        {
            Assert.True(await auth.HealthAsync(server.Url));
            // ok must be the JSON literal true; the string "true" makes the probe fail.
            body = "{\"ok\":\"true\"}";
            Assert.False(await auth.HealthAsync(server.Url));
        }
        // Outside development the plain loopback URL is refused even though the body reports ok
        // and production mode.
        body = "{\"ok\":true,\"productionMode\":true}";
        using (new TestEnvironment(development: false))
            Assert.False(await auth.HealthAsync(server.Url));
    }

    [Fact]
    public void StartRemovesStaleRuntimeJarsFromEveryInstance()
    {
        using var env = new TestEnvironment(development: true);
        // Each instance has its own mods folder under InstanceRoot; the test seeds one with a
        // runtime jar and an unrelated jar.
        var mods = Path.Combine(RuntimeConfig.InstanceRoot("1.20.1"), "mods");
        Directory.CreateDirectory(mods);
        File.WriteAllText(Path.Combine(mods, "TellaviaClient-runtime.jar"), "stale");
        File.WriteAllText(Path.Combine(mods, "other.jar"), "kept");
        ManagedClientRuntime.CleanupAllStale();
        // Only the runtime jar is removed, and other mods stay in place.
        Assert.Equal(["other.jar"], Directory.GetFiles(mods).Select(Path.GetFileName));
    }

    [Fact]
    public async Task RegisterThenLoginReturnsTheSessionTokenAndAFailedLoginShowsTheServersError()
    {
        using var env = new TestEnvironment(development: true);
        var registered = "";
        // registered keeps the raw register body for later inspection. Login succeeds only when
        // the request body carries the expected password field, and anything else gets a 401 with
        // a server error text.
        using var server = new LocalServer((path, body) =>
        {
            if (path == "/account/register") { registered = body; return LocalServer.Json(200, "{\"ok\":true}"); }
            return path == "/account/login" && body.Contains("\"password\":\"gizli\"")
                ? LocalServer.Json(200, "{\"ok\":true,\"sessionToken\":\"tok-1\"}")
                : LocalServer.Json(401, "{\"ok\":false,\"error\":\"Hesap adı veya şifre yanlış.\"}");
        });
        using var auth = new AuthClient();
        Assert.True((await auth.RegisterAsync(server.Url, "ayse", "gizli", "Steve")).Ok);
        // The Minecraft user name given to RegisterAsync must be sent in the JSON body as
        // minecraftUsername.
        Assert.Contains("\"minecraftUsername\":\"Steve\"", registered);
        Assert.Equal("tok-1", (await auth.LoginAsync(server.Url, "ayse", "gizli", "Steve")).SessionToken);
        var refused = await auth.LoginAsync(server.Url, "ayse", "yanlis", "Steve");
        Assert.False(refused.Ok);
        // On failure the client surfaces the server's own error string unchanged.
        Assert.Equal("Hesap adı veya şifre yanlış.", refused.Error);
    }

    [Fact]
    public async Task ABlankErrorBecomesTheStatusAndABodyThatIsNotJsonGivesTheFallback()
    {
        using var env = new TestEnvironment(development: true);
        // Login gets a JSON error that is only whitespace, and every other path gets a non-JSON
        // HTML body with status 502.
        using var server = new LocalServer((path, _) => path == "/account/login"
            ? LocalServer.Json(500, "{\"ok\":false,\"error\":\" \"}")
            : LocalServer.Json(502, "<html>Bad Gateway</html>"));
        using var auth = new AuthClient();
        // A blank error is replaced by "HTTP " plus the status code. A body that is not JSON
        // yields the register fallback text with the status in parentheses.
        Assert.Equal("HTTP 500", (await auth.LoginAsync(server.Url, "a", "b", "c")).Error);
        Assert.Equal("Geçersiz kayıt yanıtı (HTTP 502)", (await auth.RegisterAsync(server.Url, "a", "b", "c")).Error);
    }
}
