/*
 * Forwards Google sign-in to IZenroRiaApi, either with an ID token or with an authorization code.
 * Each call returns the API's tokens, or null, unchanged.
 */
using ZenroRia.Core.Models;
using ZenroRia.Core.Services.Api;

namespace ZenroRia.Core.Services.Auth;

public class GoogleAuthService
{
    private readonly IZenroRiaApi _api;

    public GoogleAuthService(IZenroRiaApi api)
    {
        _api = api;
    }

    public async Task<AuthTokens?> LoginWithIdTokenAsync(string idToken)
    {
        return await _api.GoogleLoginAsync(idToken);
    }

    /// <summary>
    /// The code, verifier and redirect URI are passed through unchanged and unchecked.
    /// </summary>
    public async Task<AuthTokens?> LoginWithCodeAsync(string code, string codeVerifier, string redirectUri)
    {
        return await _api.GoogleLoginWithCodeAsync(code, codeVerifier, redirectUri);
    }
}
