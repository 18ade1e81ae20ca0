/*
 * Wraps IZenroRiaApi for a Telegram sign-in built around a nonce: one is created, its status is
 * queried by id, and the same id is finally exchanged for tokens. This class keeps no state
 * between these calls.
 */
using ZenroRia.Core.Models;
using ZenroRia.Core.Services.Api;

namespace ZenroRia.Core.Services.Auth;

public class TelegramAuthService
{
    private readonly IZenroRiaApi _api;

    public TelegramAuthService(IZenroRiaApi api)
    {
        _api = api;
    }

    public async Task<TelegramNonceResponse?> CreateNonceAsync()
    {
        return await _api.CreateTelegramNonceAsync();
    }

    public string GetOAuthPageUrl() => _api.GetTelegramOAuthPageUrl();

    /// <summary>
    /// Makes a single status request with no loop or delay, so repeated polling is up to the
    /// caller.
    /// </summary>
    public async Task<TelegramNonceStatus?> PollStatusAsync(string nonceId)
    {
        return await _api.GetTelegramNonceStatusAsync(nonceId);
    }

    public async Task<AuthTokens?> ExchangeNonceAsync(string nonceId)
    {
        return await _api.ExchangeTelegramNonceAsync(nonceId);
    }
}
