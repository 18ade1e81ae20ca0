/*
 * Backs the account page. LoadProfileAsync first fills the name, email and plan properties from
 * the locally stored session. It then calls two server endpoints, and a failure in either one
 * leaves that part of the page unchanged without stopping the rest. LogoutAsync clears the session
 * before raising LogoutRequested. ManageSubscriptionAsync fetches a signed-in web address, or uses
 * a fixed fallback, and passes it to OpenUrlInBrowser, which tries three ways of launching it in
 * turn.
 */
using System.Diagnostics;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services.Api;
using ZenroRia.Core.Services.Auth;

namespace ZenroRia.App.ViewModels;

/// <summary>
/// Account page state: profile, plan, traffic usage, and session actions.
/// </summary>
public partial class AccountViewModel : ObservableObject
{
    private readonly SessionManager _sessionManager;
    private readonly IZenroRiaApi _api;

    /// <summary>
    /// Used when the web token call throws or does not finish within five seconds.
    /// </summary>
    private const string AccountFallbackUrl = "https://portal.example/dashboard/plans";

    /// <summary>
    /// These characters could end or extend the quoted cmd argument, so any URL that contains one
    /// is never handed to cmd.
    /// </summary>
    private static readonly char[] CmdMetaCharacters = { '"', '&', '|', '<', '>', '^', '%' };

    [ObservableProperty]
    private string _displayName = "";

    [ObservableProperty]
    private string _email = "";

    [ObservableProperty]
    private string _avatarUrl = "";

    [ObservableProperty]
    private string _authProvider = "";

    [ObservableProperty]
    private string _planName = "Free";

    [ObservableProperty]
    private string _planExpiry = "";

    [ObservableProperty]
    private string _dataUsed = "0 B";

    [ObservableProperty]
    private string _dataLimit = "Unlimited";

    [ObservableProperty]
    private double _dataUsagePercent;

    [ObservableProperty]
    private int _deviceCount;

    [ObservableProperty]
    private int _deviceLimit;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = "";

    public AccountViewModel(SessionManager sessionManager, IZenroRiaApi api)
    {
        _sessionManager = sessionManager;
        _api = api;
    }

    /// <summary>
    /// Hydrates the account view from the local session, then enriches it with server-side stats.
    /// </summary>
    [RelayCommand]
    private async Task LoadProfileAsync()
    {
        IsLoading = true;
        ErrorMessage = "";

        try
        {
            var session = await _sessionManager.GetCurrentSessionAsync();
            if (session == null)
            {
                ErrorMessage = "No active session. Please log in.";
                return;
            }

            // Tries the stored user's names first, then the token payload's user, then a fixed
            // label. An empty string is not null, so it stops the chain.
            DisplayName = session.User?.DisplayName
                ?? session.User?.FirstName
                ?? session.User?.Username
                ?? session.Tokens?.User?.FirstName
                ?? session.Tokens?.User?.Username
                ?? "User";

            Email = session.User?.Email ?? session.User?.Username ?? "";
            AuthProvider = session.User?.AuthProvider ?? "telegram";

            // Subscription data takes priority. Without it, the plan comes from the user records
            // and the expiry is cleared.
            if (session.Subscription != null)
            {
                PlanName = session.Subscription.Plan ?? "free";
                // Formats as day, full month name and four-digit year in the current culture.
                PlanExpiry = session.Subscription.ExpiresAt?.ToString("d MMMM yyyy") ?? "No expiry";
            }
            else
            {
                PlanName = session.User?.Plan ?? session.Tokens?.User?.Plan ?? "free";
                PlanExpiry = string.Empty;
            }

            // If this call throws, the previous device counts stay in place and the traffic lookup
            // still runs.
            try
            {
                var devices = await _api.GetDevicesAsync();
                DeviceCount = devices.DevicesUsed;
                DeviceLimit = devices.DeviceLimit;
            }
            catch
            {
            }

            try
            {
                // A missing id becomes 0, which skips the stats call and leaves the usage fields
                // as they were.
                var userId = session.User?.Id ?? session.Tokens?.User?.Id ?? 0;
                if (userId > 0)
                {
                    var stats = await _api.GetUserStatsAsync(userId);
                    // The cast to double comes before the division, so 536870912 used of
                    // 2147483648 gives 0.25 × 100 = 25. A limit of 0 counts as unlimited and gives
                    // 0 instead of dividing by zero.
                    DataUsagePercent = stats.TrafficLimitBytes > 0
                        ? (double)stats.TrafficUsedBytes / stats.TrafficLimitBytes * 100
                        : 0;
                    DataUsed = FormatBytes(stats.TrafficUsedBytes);
                    DataLimit = stats.TrafficLimitBytes > 0
                        ? FormatBytes(stats.TrafficLimitBytes)
                        : "Unlimited";
                }
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            // Only failures from reading the session reach this catch, because both API calls have
            // their own.
            ErrorMessage = $"Failed to load profile: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        try
        {
            await _sessionManager.ClearSessionAsync();
            // Listeners are notified only after the session has been cleared. If clearing throws,
            // no event fires.
            LogoutRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Logout failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Opens the plan management page, signed in via a web token when the server answers within five seconds.
    /// </summary>
    [RelayCommand]
    private async Task ManageSubscriptionAsync()
    {
        string url;
        try
        {
            var tokenTask = _api.GetWebTokenAsync("/dashboard/plans");
            // On timeout the token task is not cancelled. It keeps running and its result is
            // ignored.
            var completed = await Task.WhenAny(tokenTask, Task.Delay(5000));
            // Awaiting a token task that faulted rethrows its exception, which lands in the catch
            // below.
            url = completed == tokenTask ? (await tokenTask).Url : AccountFallbackUrl;
        }
        catch
        {
            url = AccountFallbackUrl;
        }

        OpenUrlInBrowser(url);
    }

    internal static void OpenUrlInBrowser(string url)
    {
        try
        {
            // Shell execution hands the URL to the system's default handler.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            try
            {
                if (url.IndexOfAny(CmdMetaCharacters) >= 0)
                    throw new ArgumentException("URL contains shell metacharacters.", nameof(url));

                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd",
                    Arguments = $"/c start \"\" \"{url}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch
            {
                try
                {
                    // Last attempt. Any failure here is silently ignored.
                    Process.Start("explorer.exe", url);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Fires when the user logs out from the account page.
    /// </summary>
    public event EventHandler? LogoutRequested;

    internal static string FormatBytes(long bytes)
    {
        // The thresholds are powers of 1024. For example, 1610612736 bytes gives "1.50 GB" and
        // 1536 bytes gives "1.5 KB".
        if (bytes >= 1073741824) return $"{bytes / 1073741824.0:F2} GB";
        if (bytes >= 1048576) return $"{bytes / 1048576.0:F1} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes} B";
    }
}
