/*
 * Integration tests that run the client's authentication and account code against the shared
 * BackendFixture. Connect wires a fresh client stack: encrypted storage in a temporary file, a
 * TokenManager over that storage, the API client over the tokens, and a SessionManager over both.
 * The tests cover e-mail, Telegram and Google sign-in, session restore, refresh and expiry, a
 * refresh that fails on the network, and falling back to a backup domain. Codes sent by e-mail are
 * read from the backend process's output rather than from a mailbox.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging.Abstractions;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services.Api;
using ZenroRia.Core.Services.Auth;
using ZenroRia.Core.Services.Storage;

namespace ZenroRia.Tests;

public class BackendTests : IClassFixture<BackendFixture>
{
    private readonly BackendFixture _backend;

    public BackendTests(BackendFixture backend)
    {
        _backend = backend;
    }

    /// <summary>
    /// Passing the same storePath to two calls makes the second stack see tokens saved by the
    /// first, as if the app had been started again.
    /// </summary>
    public static (ZenroRiaApiClient Api, SessionManager Session, TokenManager Tokens, DpapiSecureStorage Storage) Connect(
        AppConfig config, string? storePath = null)
    {
        var storage = new DpapiSecureStorage(storePath ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat"));
        var tokens = new TokenManager(storage);
        var api = new ZenroRiaApiClient(config, tokens);
        return (api, new SessionManager(tokens, api, NullLogger<SessionManager>.Instance), tokens, storage);
    }

    /// <summary>
    /// Points the client only at the fixture and gives it no backup domains, so a failing request
    /// cannot be answered by another server.
    /// </summary>
    private (ZenroRiaApiClient Api, SessionManager Session, TokenManager Tokens, DpapiSecureStorage Storage) Connect(string? storePath = null) =>
        Connect(new AppConfig { AuthDomain = _backend.Url, AuthBackupDomains = [] }, storePath);

    /// <summary>
    /// Waits for the backend output line that contains "to &lt;email&gt;:" and takes the six digits
    /// at the end of that line as the code.
    /// </summary>
    private string MailedCode(string email) =>
        Regex.Match(_backend.Process.WaitForLine(l => l.Contains($"to {email}:")), @"\d{6}$").Value;

    [Fact]
    public async Task EmailRegisterVerifyAndSignIn()
    {
        var email = $"{Guid.NewGuid():N}@example.com";
        var service = new EmailAuthService(Connect().Api);

        Assert.False((await service.CheckAsync(email))!.Exists);
        await service.RegisterAsync(email, "secret-pw");
        var first = MailedCode(email);
        await service.ResendCodeAsync(email);
        var code = MailedCode(email);
        Assert.False((await service.CheckAsync(email))!.Verified);

        // Sends "000000", or "000001" when the first mailed code happened to be "000000",
        // expecting it to be rejected.
        var wrong = await Assert.ThrowsAsync<ZenroRiaApiException>(() => service.VerifyCodeAsync(email, first == "000000" ? "000001" : "000000"));
        Assert.Equal("Invalid verification code", wrong.Message);
        var verified = await service.VerifyCodeAsync(email, code);
        Assert.Equal(email, verified!.User!.Email);

        var refused = await Assert.ThrowsAsync<ZenroRiaApiException>(() => service.LoginAsync(email, "wrong"));
        // A wrong password is refused with status 401 and this exact message.
        Assert.Equal((401, "Invalid e-mail or password"), (refused.StatusCode, refused.Message));
        var tokens = await service.LoginAsync(email, "secret-pw");
        // Signing in issues a different access token from the one returned by verification.
        Assert.NotEqual(verified.AccessToken, tokens!.AccessToken);
        Assert.True((await service.CheckAsync(email))!.Verified);
    }

    [Fact]
    public async Task TelegramNonceConfirmedOnItsPageIsExchangedForTokens()
    {
        var service = new TelegramAuthService(Connect().Api);
        var nonce = await service.CreateNonceAsync();
        // A nonce is still "pending" until its page is opened, and exchanging it before that
        // fails.
        Assert.Equal("pending", (await service.PollStatusAsync(nonce!.NonceId))!.Status);
        await Assert.ThrowsAsync<ZenroRiaApiException>(() => service.ExchangeNonceAsync(nonce.NonceId));

        using var browser = new HttpClient();
        (await browser.GetAsync($"{service.GetOAuthPageUrl()}?nonce={nonce.NonceId}")).EnsureSuccessStatusCode();

        Assert.Equal("confirmed", (await service.PollStatusAsync(nonce.NonceId))!.Status);
        var tokens = await service.ExchangeNonceAsync(nonce.NonceId);
        Assert.Equal("telegram", tokens!.User!.AuthProvider);
    }

    [Fact]
    public async Task GoogleCodeReachesTheLoopbackRedirectAndIsExchanged()
    {
        var helper = new GoogleOAuthHelper("client-1");
        var service = new GoogleAuthService(Connect().Api);
        // The authorization URL must carry the client id, an S256 PKCE challenge and the escaped
        // loopback redirect URI.
        var request = helper.CreateRequest();
        Assert.Contains("client_id=client-1", request.AuthorizationUrl);
        Assert.Contains("code_challenge_method=S256", request.AuthorizationUrl);
        Assert.Contains("redirect_uri=" + Uri.EscapeDataString(request.RedirectUri), request.AuthorizationUrl);

        // The wait for the code is started first, then the browser is sent to the redirect URI
        // with the request's own state.
        var waiting = helper.WaitForCodeAsync(request, CancellationToken.None);
        using var browser = new HttpClient();
        var page = await browser.GetStringAsync($"{request.RedirectUri}?code=abc123&state={request.State}");
        Assert.Contains("Signed in", page);
        Assert.Equal("abc123", await waiting);

        var tokens = await service.LoginWithCodeAsync("abc123", request.CodeVerifier, request.RedirectUri);
        Assert.Equal("google", tokens!.User!.AuthProvider);
        // The ID-token sign-in path is checked alongside the code exchange.
        Assert.NotNull(await service.LoginWithIdTokenAsync("id-token-1"));

        var other = helper.CreateRequest();
        var rejected = helper.WaitForCodeAsync(other, CancellationToken.None);
        // A state that does not match the request makes the pending wait fail with
        // InvalidOperationException.
        await browser.GetAsync($"{other.RedirectUri}?code=abc123&state=forged");
        await Assert.ThrowsAsync<InvalidOperationException>(() => rejected);
    }

    [Fact]
    public async Task SessionIsRestoredRefreshedAndEndedWhenRefreshIsRefused()
    {
        var store = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
        var first = Connect(store);
        // A random ID token signs in as a new Google user, so the device and plan checks below
        // start from a clean account.
        var signIn = await new GoogleAuthService(first.Api).LoginWithIdTokenAsync(Guid.NewGuid().ToString());
        await first.Session.StartSessionAsync(signIn!);

        // The second stack reads its tokens from the store file the first one wrote.
        var restored = Connect(store);
        Assert.True(await restored.Session.TryRestoreSessionAsync());
        var session = await restored.Session.GetCurrentSessionAsync();
        Assert.Equal(signIn!.User!.Id, session!.User!.Id);
        Assert.Equal("free", session.Subscription!.Plan);

        var stale = (await restored.Tokens.GetTokensAsync())!;
        // Setting expiry 30 seconds ahead is enough to make GetCurrentSessionAsync refresh the
        // tokens before it returns.
        stale.ExpiresAt = DateTime.UtcNow.AddSeconds(30);
        await restored.Tokens.SaveTokensAsync(stale);
        var refreshed = (await restored.Session.GetCurrentSessionAsync())!.Tokens;
        Assert.NotEqual(signIn.RefreshToken, refreshed!.RefreshToken);
        Assert.Equal(signIn.User.Id, refreshed.User!.Id);
        // The refresh ended the first access token, so this PC is still one device.
        Assert.Equal(1, (await restored.Api.GetDevicesAsync()).DevicesUsed);

        // The first refresh token was rotated out, so the server refuses it.
        signIn.ExpiresAt = DateTime.UtcNow.AddMinutes(-1);
        // The stale first tokens are saved with an expiry already in the past, forcing a refresh
        // with the rotated-out refresh token.
        await restored.Tokens.SaveTokensAsync(signIn);
        string? reason = null;
        restored.Session.SessionExpired += (_, e) => reason = e.Reason;

        // The refused refresh ends the session: the call returns null, SessionExpired is raised
        // with the server's reason, and the stored tokens are removed.
        Assert.Null(await restored.Session.GetCurrentSessionAsync());
        Assert.Contains("Invalid refresh token", reason);
        Assert.False(restored.Session.IsLoggedIn);
        Assert.Null(await restored.Tokens.GetTokensAsync());
    }

    [Fact]
    public async Task NetworkFailureOnRefreshKeepsTheSession()
    {
        // FreePort gives a port with no listener behind it, so every request fails to connect.
        var (_, session, tokens, _) = Connect(new AppConfig { AuthDomain = $"http://127.0.0.1:{LoopbackServer.FreePort()}", AuthBackupDomains = [] });
        await tokens.SaveTokensAsync(new AuthTokens { AccessToken = "a", RefreshToken = "r", ExpiresAt = DateTime.UtcNow });
        var expired = false;
        session.SessionExpired += (_, _) => expired = true;

        // Restoring from storage succeeds even though the server cannot be reached.
        Assert.True(await session.TryRestoreSessionAsync());
        // The token is already due, so a refresh is attempted; it fails on the network, yet the
        // session is not ended and the tokens stay stored.
        Assert.False(await session.EnsureFreshTokenAsync(TimeSpan.FromMinutes(5)));
        Assert.False(expired);
        Assert.NotNull(await tokens.GetTokensAsync());
    }

    [Fact]
    public async Task BackupDomainServesAccountDataOnlyToASignedInUser()
    {
        // The main domain and the first backup are ports with no listener behind them, so requests
        // only succeed once they reach the fixture, which is second in the backup list.
        var (api, session, _, _) = Connect(new AppConfig
        {
            AuthDomain = $"http://127.0.0.1:{LoopbackServer.FreePort()}",
            AuthBackupDomains = [$"http://127.0.0.1:{LoopbackServer.FreePort()}", _backend.Url],
        });
        // Without a session the fixture answers 401, which shows the request reached it through
        // the backups.
        var unauthorized = await Assert.ThrowsAsync<ZenroRiaApiException>(api.GetDevicesAsync);
        Assert.Equal(401, unauthorized.StatusCode);
        await Assert.ThrowsAsync<ZenroRiaApiException>(() => api.GetWebTokenAsync("/dashboard/plans"));

        var tokens = await api.GoogleLoginAsync(Guid.NewGuid().ToString());
        await session.StartSessionAsync(tokens!);

        var devices = await api.GetDevicesAsync();
        Assert.Equal((1, 3), (devices.DevicesUsed, devices.DeviceLimit));
        Assert.True((await api.GetUserStatsAsync(tokens!.User!.Id)).TrafficLimitBytes > 0);
        // Asking for another user's stats is refused with 403.
        Assert.Equal(403, (await Assert.ThrowsAsync<ZenroRiaApiException>(() => api.GetUserStatsAsync(tokens.User.Id + 1000))).StatusCode);
        var dashboard = (await api.GetWebTokenAsync("/dashboard/plans")).Url;
        // The web-token URL is built on the domain that actually answered, here the fixture.
        Assert.StartsWith(_backend.Url + "/dashboard/plans?web_token=", dashboard);
        using var browser = new HttpClient();
        Assert.Contains("free plan", await browser.GetStringAsync(dashboard));
        // Appending a character to the token makes the dashboard page refuse it with 401.
        Assert.Equal(401, (int)(await browser.GetAsync(dashboard + "0")).StatusCode);
        Assert.Contains((await api.GetServersAsync()), s => s.Id == "de" && s.City == "Frankfurt");
    }
}
