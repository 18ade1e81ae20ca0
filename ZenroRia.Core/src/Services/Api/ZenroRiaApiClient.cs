/*
 * Implements each backend call as a one-line wrapper over SendAsync, which builds the request,
 * adds a bearer token for authorized calls, and tries each domain in the list until one answers. A
 * transport failure or timeout moves on to the next domain. Any HTTP answer ends the loop: it is
 * either parsed into T or turned into a ZenroRiaApiException whose message is the body's error
 * field. An empty body gives default, which the non-nullable calls return with the null-forgiving
 * operator, while the server list turns it into an empty list.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services.Auth;

namespace ZenroRia.Core.Services.Api;

/// <summary>
/// The backend over HTTP. Each request goes to AuthDomain and, when that cannot be reached, to
/// each backup domain in turn; an HTTP error status is final and throws ZenroRiaApiException.
/// </summary>
public class ZenroRiaApiClient : IZenroRiaApi
{
    /// <summary>
    /// Web defaults, meaning camelCase names and case-insensitive matching, used for both request
    /// and response bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly AppConfig _config;
    private readonly TokenManager _tokenManager;
    /// <summary>
    /// One client serves every call, with 15 s allowed per attempt, so a dead network with three
    /// domains can take up to 45 s before failing.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public ZenroRiaApiClient(AppConfig config, TokenManager tokenManager)
    {
        _config = config;
        _tokenManager = tokenManager;
    }

    public Task<EmailCheckResponse?> CheckEmailAsync(string email) =>
        SendAsync<EmailCheckResponse>(HttpMethod.Post, "/api/auth/email/check", new { email });

    public Task RegisterEmailAsync(string email, string password) =>
        SendAsync<JsonElement>(HttpMethod.Post, "/api/auth/email/register", new { email, password });

    public Task<AuthTokens?> VerifyEmailAsync(string email, string code) =>
        SendAsync<AuthTokens>(HttpMethod.Post, "/api/auth/email/verify", new { email, code });

    public Task<AuthTokens?> LoginEmailAsync(string email, string password) =>
        SendAsync<AuthTokens>(HttpMethod.Post, "/api/auth/email/login", new { email, password });

    public Task ResendEmailCodeAsync(string email) =>
        SendAsync<JsonElement>(HttpMethod.Post, "/api/auth/email/resend", new { email });

    public Task<AuthTokens?> GoogleLoginAsync(string idToken) =>
        SendAsync<AuthTokens>(HttpMethod.Post, "/api/auth/google", new { idToken });

    public Task<AuthTokens?> GoogleLoginWithCodeAsync(string code, string codeVerifier, string redirectUri) =>
        SendAsync<AuthTokens>(HttpMethod.Post, "/api/auth/google/code", new { code, codeVerifier, redirectUri });

    public Task<TelegramNonceResponse?> CreateTelegramNonceAsync() =>
        SendAsync<TelegramNonceResponse>(HttpMethod.Post, "/api/auth/telegram/nonce");

    /// <summary>
    /// Uses only AuthDomain; the backup domains do not apply to this browser URL.
    /// </summary>
    public string GetTelegramOAuthPageUrl() => $"{_config.AuthDomain.TrimEnd('/')}/auth/telegram";

    public Task<TelegramNonceStatus?> GetTelegramNonceStatusAsync(string nonceId) =>
        SendAsync<TelegramNonceStatus>(HttpMethod.Get, $"/api/auth/telegram/nonce/{Uri.EscapeDataString(nonceId)}");

    public Task<AuthTokens?> ExchangeTelegramNonceAsync(string nonceId) =>
        SendAsync<AuthTokens>(HttpMethod.Post, $"/api/auth/telegram/nonce/{Uri.EscapeDataString(nonceId)}/exchange");

    public Task<AuthTokens?> RefreshTokenAsync(string refreshToken) =>
        SendAsync<AuthTokens>(HttpMethod.Post, "/api/auth/refresh", new { refreshToken });

    public Task<UserSession?> GetMeAsync() =>
        SendAsync<UserSession>(HttpMethod.Get, "/api/me", authorized: true);

    public async Task<List<ServerInfo>> GetServersAsync() =>
        await SendAsync<List<ServerInfo>>(HttpMethod.Get, "/api/servers", authorized: true) ?? [];

    public async Task<DevicesResponse> GetDevicesAsync() =>
        (await SendAsync<DevicesResponse>(HttpMethod.Get, "/api/devices", authorized: true))!;

    public async Task<UserStats> GetUserStatsAsync(long userId) =>
        (await SendAsync<UserStats>(HttpMethod.Get, $"/api/users/{userId}/stats", authorized: true))!;

    public async Task<WebTokenResponse> GetWebTokenAsync(string path) =>
        (await SendAsync<WebTokenResponse>(HttpMethod.Post, "/api/web-token", new { path }, authorized: true))!;

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body = null, bool authorized = false)
    {
        // The token is fetched once, before the loop, so every domain receives the same token.
        var accessToken = authorized ? await _tokenManager.GetAccessTokenAsync() : null;
        Exception? networkError = null;

        // AuthDomain comes first, then the backups in their configured order; with two backups,
        // that is up to three attempts.
        foreach (var domain in _config.AuthBackupDomains.Prepend(_config.AuthDomain))
        {
            // A new message is built on each pass, because HttpClient does not send the same
            // HttpRequestMessage twice.
            using var request = new HttpRequestMessage(method, domain.TrimEnd('/') + path);
            if (body != null) request.Content = JsonContent.Create(body, options: JsonOptions);
            if (accessToken != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                networkError = ex;
                continue;
            }

            using (response)
            {
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new ZenroRiaApiException((int)response.StatusCode, ErrorMessage(text) ?? $"HTTP {(int)response.StatusCode}");
                // An empty or whitespace-only body gives default(T) rather than a parse error.
                return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, JsonOptions);
            }
        }

        // Rethrows the transport error from the last domain tried.
        throw networkError ?? new HttpRequestException("No backend domain is configured.");
    }

    private static string? ErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A JSON body without an "error" property gives null, and so does a body that is not
            // JSON, through the catch.
            return doc.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// Carries the numeric HTTP status of the failed answer, such as 401, alongside the message.
/// </summary>
public class ZenroRiaApiException : Exception
{
    public ZenroRiaApiException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
