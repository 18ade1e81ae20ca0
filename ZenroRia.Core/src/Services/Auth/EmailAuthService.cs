/*
 * Thin wrapper that hands each email sign-in step (address check, registration, code verification,
 * password login, code resend) straight to IZenroRiaApi. It adds no validation, caching or error
 * handling, so null results and exceptions from the API reach callers unchanged.
 */
using ZenroRia.Core.Models;
using ZenroRia.Core.Services.Api;

namespace ZenroRia.Core.Services.Auth;

public class EmailAuthService
{
    private readonly IZenroRiaApi _api;

    public EmailAuthService(IZenroRiaApi api)
    {
        _api = api;
    }

    public async Task<EmailCheckResponse?> CheckAsync(string email)
    {
        return await _api.CheckEmailAsync(email);
    }

    public async Task RegisterAsync(string email, string password)
    {
        await _api.RegisterEmailAsync(email, password);
    }

    /// <summary>
    /// A null result is passed through as is, so callers must treat it as no tokens issued.
    /// </summary>
    public async Task<AuthTokens?> VerifyCodeAsync(string email, string code)
    {
        return await _api.VerifyEmailAsync(email, code);
    }

    public async Task<AuthTokens?> LoginAsync(string email, string password)
    {
        return await _api.LoginEmailAsync(email, password);
    }

    public async Task ResendCodeAsync(string email)
    {
        await _api.ResendEmailCodeAsync(email);
    }
}
