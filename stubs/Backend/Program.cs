// Stand-in for the ZenroRia backend (a sign-in and account service that is not rebuilt here).
// Users, codes, tokens and Telegram nonces live in memory; e-mail codes are "mailed" by printing
// them to the console; Google id tokens and codes are taken as proof of a Google user. Every
// account is on the unpaid "free" plan. Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var users = new ConcurrentDictionary<string, User>();
var sessions = new ConcurrentDictionary<string, Session>();
// A refresh token ends the access token issued with it when it is used.
var refreshTokens = new ConcurrentDictionary<string, (User User, string AccessToken)>();
var webTokens = new ConcurrentDictionary<string, User>();
var nonces = new ConcurrentDictionary<string, Nonce>();
var servers = JsonSerializer.Deserialize<List<Server>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "servers.json")), JsonSerializerOptions.Web)!;
var tokenLifetime = TimeSpan.FromHours(1);
long nextUserId = 0;

string RandomToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

User GetOrAddUser(string key, string provider, string name) =>
    users.GetOrAdd(key, _ => new User(Interlocked.Increment(ref nextUserId), provider) { DisplayName = name, Verified = true });

IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

object IssueTokens(User user)
{
    var access = RandomToken();
    var refresh = RandomToken();
    var session = new Session(user, DateTime.UtcNow + tokenLifetime);
    sessions[access] = session;
    refreshTokens[refresh] = (user, access);
    return new { accessToken = access, refreshToken = refresh, expiresAt = session.ExpiresAt, user = user.Info() };
}

User? Authorized(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && sessions.TryGetValue(header[7..], out var session) && session.ExpiresAt > DateTime.UtcNow
        ? session.User
        : null;
}

void MailCode(User user)
{
    user.Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    Console.WriteLine($"[mail] to {user.Email}: your verification code is {user.Code}");
}

app.MapPost("/api/auth/email/check", (EmailBody body) =>
    users.TryGetValue("email:" + body.Email.ToLowerInvariant(), out var user)
        ? Results.Ok(new { exists = true, verified = user.Verified })
        : Results.Ok(new { exists = false, verified = false }));

app.MapPost("/api/auth/email/register", (EmailBody body) =>
{
    if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrEmpty(body.Password))
        return Error(400, "E-mail and password are required");
    var key = "email:" + body.Email.ToLowerInvariant();
    if (users.TryGetValue(key, out var existing) && existing.Verified)
        return Error(409, "This e-mail is already registered");
    var user = users.GetOrAdd(key, _ => new User(Interlocked.Increment(ref nextUserId), "email"));
    user.Email = body.Email;
    user.DisplayName = body.Email.Split('@')[0];
    user.Password = body.Password;
    MailCode(user);
    return Results.Ok(new { });
});

app.MapPost("/api/auth/email/verify", (EmailBody body) =>
{
    if (!users.TryGetValue("email:" + body.Email.ToLowerInvariant(), out var user) || user.Code == null || user.Code != body.Code)
        return Error(400, "Invalid verification code");
    user.Verified = true;
    user.Code = null;
    return Results.Ok(IssueTokens(user));
});

app.MapPost("/api/auth/email/login", (EmailBody body) =>
{
    if (!users.TryGetValue("email:" + body.Email.ToLowerInvariant(), out var user) || user.Password != body.Password)
        return Error(401, "Invalid e-mail or password");
    if (!user.Verified)
        return Error(403, "E-mail is not verified");
    return Results.Ok(IssueTokens(user));
});

app.MapPost("/api/auth/email/resend", (EmailBody body) =>
{
    if (!users.TryGetValue("email:" + body.Email.ToLowerInvariant(), out var user) || user.Verified)
        return Error(404, "No pending registration for this e-mail");
    MailCode(user);
    return Results.Ok(new { });
});

app.MapPost("/api/auth/google", (GoogleBody body) =>
    string.IsNullOrEmpty(body.IdToken)
        ? Error(400, "idToken is required")
        : Results.Ok(IssueTokens(GetOrAddUser("google:" + body.IdToken, "google", "Google user"))));

app.MapPost("/api/auth/google/code", (GoogleBody body) =>
    string.IsNullOrEmpty(body.Code) || string.IsNullOrEmpty(body.CodeVerifier) || string.IsNullOrEmpty(body.RedirectUri)
        ? Error(400, "code, codeVerifier and redirectUri are required")
        : Results.Ok(IssueTokens(GetOrAddUser("google:" + body.Code, "google", "Google user"))));

app.MapPost("/api/auth/telegram/nonce", () =>
{
    var nonce = new Nonce(RandomToken(), DateTime.UtcNow.AddMinutes(5));
    nonces[nonce.Id] = nonce;
    return Results.Ok(new { nonceId = nonce.Id, expiresAt = nonce.ExpiresAt });
});

app.MapGet("/auth/telegram", (string? nonce) =>
{
    if (nonce == null || !nonces.TryGetValue(nonce, out var pending) || pending.ExpiresAt <= DateTime.UtcNow)
        return Results.Content("<html><body>This sign-in link has expired.</body></html>", "text/html", statusCode: 404);
    pending.User = GetOrAddUser("telegram:" + nonce, "telegram", "Telegram user");
    return Results.Content("<html><body>Signed in with Telegram. Return to the ZenroRia app.</body></html>", "text/html");
});

app.MapGet("/api/auth/telegram/nonce/{id}", (string id) =>
    !nonces.TryGetValue(id, out var nonce) ? Error(404, "Unknown nonce")
    : Results.Ok(new { status = nonce.User != null ? "confirmed" : nonce.ExpiresAt <= DateTime.UtcNow ? "expired" : "pending" }));

app.MapPost("/api/auth/telegram/nonce/{id}/exchange", (string id) =>
    nonces.TryGetValue(id, out var nonce) && nonce.User != null && nonces.TryRemove(id, out _)
        ? Results.Ok(IssueTokens(nonce.User))
        : Error(400, "The nonce is not confirmed"));

app.MapPost("/api/auth/refresh", (RefreshBody body) =>
{
    if (!refreshTokens.TryRemove(body.RefreshToken ?? "", out var issued)) return Error(401, "Invalid refresh token");
    sessions.TryRemove(issued.AccessToken, out _);
    return Results.Ok(IssueTokens(issued.User));
});

app.MapGet("/api/me", (HttpRequest request) =>
    Authorized(request) is { } user
        ? Results.Ok(new { user = user.Info(), subscription = new { plan = user.Plan, expiresAt = (DateTime?)null } })
        : Error(401, "Unauthorized"));

app.MapGet("/api/servers", (HttpRequest request) =>
    Authorized(request) != null ? Results.Ok(servers) : Error(401, "Unauthorized"));

app.MapGet("/api/devices", (HttpRequest request) =>
    Authorized(request) is { } user
        ? Results.Ok(new
        {
            devicesUsed = sessions.Values.Count(s => s.User == user && s.ExpiresAt > DateTime.UtcNow),
            deviceLimit = User.FreeDeviceLimit,
        })
        : Error(401, "Unauthorized"));

app.MapGet("/api/users/{id:long}/stats", (long id, HttpRequest request) =>
    Authorized(request) is not { } user ? Error(401, "Unauthorized")
    : user.Id != id ? Error(403, "Forbidden")
    : Results.Ok(new { trafficUsedBytes = user.TrafficUsedBytes, trafficLimitBytes = User.FreeTrafficLimitBytes }));

app.MapPost("/api/web-token", (WebTokenBody body, HttpRequest request) =>
{
    if (Authorized(request) is not { } user) return Error(401, "Unauthorized");
    var token = RandomToken();
    webTokens[token] = user;
    return Results.Ok(new { url = $"{request.Scheme}://{request.Host}{body.Path}?web_token={token}" });
});

app.MapGet("/dashboard/{**path}", (string? path, string? web_token) =>
    web_token != null && webTokens.TryGetValue(web_token, out var user)
        ? Results.Content($"<html><body>Dashboard /{WebUtility.HtmlEncode(path)}: {WebUtility.HtmlEncode(user.DisplayName)}, {user.Plan} plan.</body></html>", "text/html")
        : Results.Content("<html><body>This link is not valid.</body></html>", "text/html", statusCode: 401));

app.Run();

record EmailBody(string Email, string? Password, string? Code);
record GoogleBody(string? IdToken, string? Code, string? CodeVerifier, string? RedirectUri);
record RefreshBody(string? RefreshToken);
record WebTokenBody(string Path);
record Session(User User, DateTime ExpiresAt);
record Server(string Id, string Name, string Flag, string Country, string City, string Host);

class Nonce(string id, DateTime expiresAt)
{
    public string Id { get; } = id;
    public DateTime ExpiresAt { get; } = expiresAt;
    public User? User { get; set; }
}

class User(long id, string provider)
{
    public const int FreeDeviceLimit = 3;
    public const long FreeTrafficLimitBytes = 10L * 1024 * 1024 * 1024;

    public long Id { get; } = id;
    public string Provider { get; } = provider;
    public string? Email { get; set; }
    public string? Password { get; set; }
    public string? Code { get; set; }
    public bool Verified { get; set; }
    public string? DisplayName { get; set; }
    public string Plan => "free";
    public long TrafficUsedBytes => 0;

    public object Info() => new
    {
        id = Id, username = Email ?? $"{Provider}{Id}", firstName = DisplayName, displayName = DisplayName,
        email = Email, authProvider = Provider, plan = Plan,
    };
}
