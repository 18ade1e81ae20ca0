/*
 * The signed-in user as the backend describes it: profile, subscription and tokens. Nearly every
 * member may be null, so readers fall back from one to another; for example, the statistics page
 * takes the user id from User and then from Tokens.User.
 */
namespace ZenroRia.Core.Models;

public class UserInfo
{
    public long Id { get; set; }
    public string? Username { get; set; }
    public string? FirstName { get; set; }
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public string? AuthProvider { get; set; }
    public string? Plan { get; set; }
}

public class SubscriptionInfo
{
    public string? Plan { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

public class AuthTokens
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    /// <summary>UTC.</summary>
    public DateTime ExpiresAt { get; set; }
    public UserInfo? User { get; set; }
}

public class UserSession
{
    public UserInfo? User { get; set; }
    public SubscriptionInfo? Subscription { get; set; }
    public AuthTokens? Tokens { get; set; }
}
