using ZenroRia.Core.Models;

namespace ZenroRia.Core.Services.Api;

/// <summary>
/// The ZenroRia backend. A non-success answer throws ZenroRiaApiException.
/// </summary>
public interface IZenroRiaApi
{
    Task<EmailCheckResponse?> CheckEmailAsync(string email);
    Task RegisterEmailAsync(string email, string password);
    Task<AuthTokens?> VerifyEmailAsync(string email, string code);
    Task<AuthTokens?> LoginEmailAsync(string email, string password);
    Task ResendEmailCodeAsync(string email);

    Task<AuthTokens?> GoogleLoginAsync(string idToken);
    Task<AuthTokens?> GoogleLoginWithCodeAsync(string code, string codeVerifier, string redirectUri);

    Task<TelegramNonceResponse?> CreateTelegramNonceAsync();
    /// <summary>The Telegram sign-in page; callers add "?nonce=&lt;id&gt;".</summary>
    string GetTelegramOAuthPageUrl();
    Task<TelegramNonceStatus?> GetTelegramNonceStatusAsync(string nonceId);
    Task<AuthTokens?> ExchangeTelegramNonceAsync(string nonceId);

    Task<AuthTokens?> RefreshTokenAsync(string refreshToken);
    /// <summary>The signed-in user's profile and subscription, without tokens.</summary>
    Task<UserSession?> GetMeAsync();
    Task<List<ServerInfo>> GetServersAsync();
    Task<DevicesResponse> GetDevicesAsync();
    Task<UserStats> GetUserStatsAsync(long userId);
    /// <summary>A signed-in portal URL for the given path.</summary>
    Task<WebTokenResponse> GetWebTokenAsync(string path);
}
