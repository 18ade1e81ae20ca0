/*
 * Persists the signed-in user's AuthTokens as one JSON string under a single secure-storage key,
 * so SessionManager reads, replaces or drops them as a unit; nothing is cached, so every read goes
 * back to storage.
 */
using System.Text.Json;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services.Storage;

namespace ZenroRia.Core.Services.Auth;

/// <summary>
/// Keeps the signed-in user's tokens as JSON under one secure-storage key.
/// </summary>
public class TokenManager
{
    private const string TokensKey = "auth_tokens";
    private readonly ISecureStorage _storage;

    public TokenManager(ISecureStorage storage)
    {
        _storage = storage;
    }

    public async Task<AuthTokens?> GetTokensAsync()
    {
        var json = await _storage.GetAsync(TokensKey);
        // A missing stored value gives null, which SessionManager takes as signed out.
        return json == null ? null : JsonSerializer.Deserialize<AuthTokens>(json);
    }

    public Task SaveTokensAsync(AuthTokens tokens) =>
        _storage.SetAsync(TokensKey, JsonSerializer.Serialize(tokens));

    public async Task<string?> GetAccessTokenAsync() => (await GetTokensAsync())?.AccessToken;

    public Task ClearAsync() => _storage.RemoveAsync(TokensKey);
}
