/*
 * Runs the desktop Google OAuth flow with PKCE in two steps. CreateRequest makes the verifier, its
 * S256 challenge and a random state, finds a free loopback port and builds the authorization URL.
 * WaitForCodeAsync then listens on that redirect URI for one browser request and checks it. The
 * request object carries the verifier and redirect URI to the backend exchange, so the same
 * instance must be passed to both steps.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ZenroRia.Core.Services.Auth;

public record GoogleAuthRequest(string AuthorizationUrl, string CodeVerifier, string State, string RedirectUri);

/// <summary>
/// Google sign-in for a desktop app: the browser opens AuthorizationUrl, and Google redirects
/// with the code to a loopback address this helper listens on (PKCE, S256).
/// </summary>
public class GoogleOAuthHelper
{
    private const string AuthorizationEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
    private readonly string _clientId;

    public GoogleOAuthHelper(string clientId)
    {
        _clientId = clientId;
    }

    public GoogleAuthRequest CreateRequest()
    {
        // 32 random bytes encode to a 43-character verifier, which is within PKCE's 43 to 128
        // character range.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The S256 challenge is the base64url form of the SHA-256 hash of the verifier's ASCII
        // text.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));

        // Port 0 asks the system for a free port; this socket is used only to learn the port
        // number and is released when the method returns.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        // HttpListener prefixes must end in '/', so the redirect URI keeps the trailing slash.
        var redirectUri = $"http://127.0.0.1:{((IPEndPoint)socket.LocalEndpoint).Port}/";

        var query = new Dictionary<string, string>
        {
            ["client_id"] = _clientId,
            ["redirect_uri"] = redirectUri,
            ["response_type"] = "code",
            ["scope"] = "openid email profile",
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
            ["state"] = state,
        };
        // Each value is percent-encoded; for example, the scope becomes openid%20email%20profile.
        var url = AuthorizationEndpoint + "?" + string.Join("&", query.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}"));
        return new GoogleAuthRequest(url, verifier, state, redirectUri);
    }

    /// <summary>
    /// Waits for the browser's redirect to RedirectUri and returns its code; an error parameter or
    /// a state other than the request's throws.
    /// </summary>
    public async Task<string> WaitForCodeAsync(GoogleAuthRequest request, CancellationToken cancellationToken)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(request.RedirectUri);
        listener.Start();
        // Stopping the listener on cancellation makes GetContextAsync fail, and the catch below
        // turns that into OperationCanceledException.
        using var registration = cancellationToken.Register(listener.Stop);

        HttpListenerContext context;
        try
        {
            // The first request on the port, at any path, is treated as the redirect.
            context = await listener.GetContextAsync();
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }

        var query = context.Request.QueryString;
        var error = query["error"];
        var code = query["code"];
        var ok = error == null && query["state"] == request.State && !string.IsNullOrEmpty(code);

        // The page is written before any throw, so the browser shows the outcome either way.
        var page = Encoding.UTF8.GetBytes(ok
            ? "<html><body>Signed in to ZenroRia. You can close this window.</body></html>"
            : "<html><body>ZenroRia sign-in failed. You can close this window.</body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page, cancellationToken);
        context.Response.Close();

        // A Google error is checked before the state check, so its code, such as access_denied,
        // appears in the message.
        if (error != null) throw new InvalidOperationException($"Google sign-in failed: {error}");
        if (!ok) throw new InvalidOperationException("Google sign-in answered with a wrong state or no code.");
        return code!;
    }

    /// <summary>
    /// Produces unpadded base64url, the form PKCE uses for the verifier and the challenge.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
