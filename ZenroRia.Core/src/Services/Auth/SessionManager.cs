using Microsoft.Extensions.Logging;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services.Api;

namespace ZenroRia.Core.Services.Auth;

public class SessionExpiredEventArgs : EventArgs
{
    public SessionExpiredEventArgs(string reason)
    {
        Reason = reason;
    }

    public string Reason { get; }
}

/// <summary>
/// The signed-in state: stored tokens, their refresh, and the user's profile and subscription.
/// </summary>
public class SessionManager
{
    private readonly TokenManager _tokenManager;
    private readonly IZenroRiaApi _api;
    private readonly ILogger<SessionManager> _logger;
    // One refresh at a time: refresh tokens rotate, so a second refresh with the same token
    // would be refused and end the session.
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private UserInfo? _user;
    private SubscriptionInfo? _subscription;

    public SessionManager(TokenManager tokenManager, IZenroRiaApi api, ILogger<SessionManager> logger)
    {
        _tokenManager = tokenManager;
        _api = api;
        _logger = logger;
    }

    public bool IsLoggedIn { get; private set; }

    public event EventHandler<SessionExpiredEventArgs>? SessionExpired;

    /// <summary>
    /// Signs in from stored tokens; a network failure keeps them, a refused refresh signs out.
    /// </summary>
    public async Task<bool> TryRestoreSessionAsync()
    {
        var tokens = await _tokenManager.GetTokensAsync();
        if (tokens == null) return false;

        _user = tokens.User;
        IsLoggedIn = true;
        if (await EnsureFreshTokenAsync(TimeSpan.FromMinutes(5)))
            await LoadProfileAsync();
        _logger.LogInformation("Session restore finished. LoggedIn={LoggedIn}", IsLoggedIn);
        return IsLoggedIn;
    }

    public async Task StartSessionAsync(AuthTokens tokens)
    {
        await _tokenManager.SaveTokensAsync(tokens);
        _user = tokens.User;
        _subscription = null;
        IsLoggedIn = true;
        await LoadProfileAsync();
    }

    /// <summary>
    /// True when the access token stays valid for minValidity, refreshing it when it would not.
    /// </summary>
    public async Task<bool> EnsureFreshTokenAsync(TimeSpan minValidity)
    {
        await _refreshLock.WaitAsync();
        try
        {
            var tokens = await _tokenManager.GetTokensAsync();
            if (tokens == null) return false;
            if (tokens.ExpiresAt - DateTime.UtcNow >= minValidity) return true;

            var fresh = await _api.RefreshTokenAsync(tokens.RefreshToken);
            if (fresh == null) return false;
            fresh.User ??= tokens.User;
            await _tokenManager.SaveTokensAsync(fresh);
            _logger.LogInformation("Access token refreshed, valid until {ExpiresAt:O}", fresh.ExpiresAt);
            return true;
        }
        catch (ZenroRiaApiException ex) when (ex.StatusCode < 500)
        {
            _logger.LogWarning("Token refresh refused ({Status}): {Message}", ex.StatusCode, ex.Message);
            await ClearSessionAsync();
            SessionExpired?.Invoke(this, new SessionExpiredEventArgs($"Your session has expired. Please sign in again. ({ex.Message})"));
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Token refresh failed; the session is kept");
            return false;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    public async Task<UserSession?> GetCurrentSessionAsync()
    {
        if (!IsLoggedIn) return null;
        // A stale token is refreshed first; a refused refresh signs out.
        await EnsureFreshTokenAsync(TimeSpan.FromMinutes(1));
        if (!IsLoggedIn) return null;
        var tokens = await _tokenManager.GetTokensAsync();
        return new UserSession { User = _user ?? tokens?.User, Subscription = _subscription, Tokens = tokens };
    }

    public async Task ClearSessionAsync()
    {
        await _tokenManager.ClearAsync();
        _user = null;
        _subscription = null;
        IsLoggedIn = false;
    }

    private async Task LoadProfileAsync()
    {
        try
        {
            var me = await _api.GetMeAsync();
            _user = me?.User ?? _user;
            _subscription = me?.Subscription;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load the user's profile");
        }
    }
}
