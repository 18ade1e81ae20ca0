/*
 * Drives the sign-in screen for three providers, each ending in CompleteAsync, which starts the
 * session from the returned tokens and raises LoginSucceeded. Every command runs inside RunAsync,
 * which sets IsBusy, clears the previous error and turns any exception into ErrorMessage, so a
 * failed step leaves the form usable. E-mail sign-in has two stages: ContinueWithEmailAsync either
 * signs in a verified account or registers it and moves to the code step, and VerifyCodeAsync then
 * completes it. Telegram sign-in polls the nonce while a deep link may finish the same sign-in
 * first.
 */
using System.Web;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services.Auth;

namespace ZenroRia.App.ViewModels;

/// <summary>
/// Sign-in by e-mail (check, then sign in or register and verify the mailed code), Google
/// (browser and loopback redirect) or Telegram (nonce confirmed in the browser, or a
/// zenroria://auth?nonce= link).
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly SessionManager _sessionManager;
    private readonly EmailAuthService _emailAuthService;
    private readonly GoogleAuthService _googleAuthService;
    private readonly GoogleOAuthHelper _googleOAuthHelper;
    private readonly TelegramAuthService _telegramAuthService;

    [ObservableProperty]
    private string _email = "";

    [ObservableProperty]
    private string _password = "";

    [ObservableProperty]
    private string _verificationCode = "";

    /// <summary>True once a code has been mailed and is waited for.</summary>
    [ObservableProperty]
    private bool _isCodeStep;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private string _errorMessage = "";

    public LoginViewModel(
        SessionManager sessionManager,
        EmailAuthService emailAuthService,
        GoogleAuthService googleAuthService,
        GoogleOAuthHelper googleOAuthHelper,
        TelegramAuthService telegramAuthService)
    {
        _sessionManager = sessionManager;
        _emailAuthService = emailAuthService;
        _googleAuthService = googleAuthService;
        _googleOAuthHelper = googleOAuthHelper;
        _telegramAuthService = telegramAuthService;
    }

    public event EventHandler? LoginSucceeded;

    [RelayCommand]
    private Task ContinueWithEmailAsync() => RunAsync(async () =>
    {
        var check = await _emailAuthService.CheckAsync(Email);
        // An account that exists but is unverified also goes to RegisterAsync, so it is sent a new
        // code instead of a password sign-in.
        if (check is { Exists: true, Verified: true })
        {
            await CompleteAsync(await _emailAuthService.LoginAsync(Email, Password));
            return;
        }

        await _emailAuthService.RegisterAsync(Email, Password);
        // RegisterAsync throws on failure, so the code step appears only after the server has
        // accepted the registration.
        IsCodeStep = true;
        StatusMessage = $"We sent a code to {Email}.";
    });

    [RelayCommand]
    private Task VerifyCodeAsync() => RunAsync(async () =>
        await CompleteAsync(await _emailAuthService.VerifyCodeAsync(Email, VerificationCode)));

    [RelayCommand]
    private Task ResendCodeAsync() => RunAsync(async () =>
    {
        await _emailAuthService.ResendCodeAsync(Email);
        StatusMessage = $"A new code was sent to {Email}.";
    });

    [RelayCommand]
    private Task SignInWithGoogleAsync() => RunAsync(async () =>
    {
        var request = _googleOAuthHelper.CreateRequest();
        AccountViewModel.OpenUrlInBrowser(request.AuthorizationUrl);
        StatusMessage = "Continue in your browser…";
        // The loopback wait stops after five minutes; the resulting OperationCanceledException
        // reaches RunAsync and its message becomes the error text.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        var code = await _googleOAuthHelper.WaitForCodeAsync(request, timeout.Token);
        // The verifier and redirect URI must be the same ones used to build the authorization URL,
        // or the PKCE exchange would not match.
        await CompleteAsync(await _googleAuthService.LoginWithCodeAsync(code, request.CodeVerifier, request.RedirectUri));
    });

    [RelayCommand]
    private Task SignInWithTelegramAsync() => RunAsync(async () =>
    {
        // A null nonce is turned into an exception so that RunAsync shows the message.
        var nonce = await _telegramAuthService.CreateNonceAsync()
            ?? throw new InvalidOperationException("Telegram sign-in could not be started.");
        AccountViewModel.OpenUrlInBrowser($"{_telegramAuthService.GetOAuthPageUrl()}?nonce={Uri.EscapeDataString(nonce.NonceId)}");
        StatusMessage = "Confirm the sign-in in Telegram…";

        // The first poll comes after a two-second wait, so the five minutes allow about 150 polls;
        // a pending or null status keeps the loop going.
        var deadline = DateTime.UtcNow.AddMinutes(5);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            // A zenroria:// link may have finished the sign-in meanwhile.
            if (_sessionManager.IsLoggedIn) return;
            var status = await _telegramAuthService.PollStatusAsync(nonce.NonceId);
            if (status?.Status == "confirmed")
            {
                await CompleteAsync(await _telegramAuthService.ExchangeNonceAsync(nonce.NonceId));
                return;
            }
            // Breaking out leads to the same expired error as running past the deadline.
            if (status?.Status == "expired") break;
        }
        throw new InvalidOperationException("Telegram sign-in expired. Please try again.");
    });

    /// <summary>zenroria://auth?nonce=&lt;id&gt;: exchanges the confirmed Telegram nonce at once.</summary>
    public Task HandleDeepLinkAsync(string uri) => RunAsync(async () =>
    {
        // A malformed string makes the Uri constructor throw, and RunAsync shows that error.
        var link = new Uri(uri);
        var nonce = HttpUtility.ParseQueryString(link.Query)["nonce"];
        // Any other host, or a missing or empty nonce, is ignored without an error.
        if (link.Host != "auth" || string.IsNullOrEmpty(nonce)) return;
        await CompleteAsync(await _telegramAuthService.ExchangeNonceAsync(nonce));
    });

    private async Task CompleteAsync(AuthTokens? tokens)
    {
        // A null token response, such as an empty body from the API client, counts as a failed
        // sign-in.
        if (tokens == null) throw new InvalidOperationException("Sign-in failed. Please try again.");
        await _sessionManager.StartSessionAsync(tokens);
        Log.Information("Signed in as user {UserId}", tokens.User?.Id);
        // Raised only after the session has started, so handlers can open the main window with a
        // live session.
        LoginSucceeded?.Invoke(this, EventArgs.Empty);
    }

    private async Task RunAsync(Func<Task> step)
    {
        IsBusy = true;
        // Clearing the error first means a failure from an earlier attempt never stays on screen
        // during a new one; StatusMessage is left as it was.
        ErrorMessage = "";
        try
        {
            await step();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Sign-in step failed");
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
