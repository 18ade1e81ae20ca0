/*
 * Loads the signed-in user's traffic and device figures into bindable text and numbers. It takes
 * the user id from the session, fetches the stats and then the devices, and formats byte counts
 * with AccountViewModel.FormatBytes. A failure keeps whatever was already set and shows a message,
 * and IsLoading is cleared in every case.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using ZenroRia.Core.Services.Api;
using ZenroRia.Core.Services.Auth;

namespace ZenroRia.App.ViewModels;

/// <summary>
/// The signed-in user's traffic usage and devices, from the backend.
/// </summary>
public partial class StatisticsViewModel : ObservableObject
{
    private readonly SessionManager _sessionManager;
    private readonly IZenroRiaApi _api;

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

    public StatisticsViewModel(SessionManager sessionManager, IZenroRiaApi api)
    {
        _sessionManager = sessionManager;
        _api = api;
    }

    [RelayCommand]
    private async Task LoadStatisticsAsync()
    {
        IsLoading = true;
        ErrorMessage = "";
        try
        {
            var session = await _sessionManager.GetCurrentSessionAsync();
            // The profile's user id is used first, then the one inside the tokens; 0 means none,
            // and the check below rejects it.
            var userId = session?.User?.Id ?? session?.Tokens?.User?.Id ?? 0;
            if (userId <= 0)
            {
                ErrorMessage = "No active session. Please log in.";
                return;
            }

            var stats = await _api.GetUserStatsAsync(userId);
            DataUsed = AccountViewModel.FormatBytes(stats.TrafficUsedBytes);
            DataLimit = stats.TrafficLimitBytes > 0 ? AccountViewModel.FormatBytes(stats.TrafficLimitBytes) : "Unlimited";
            // A limit of zero means unlimited and gives 0 %, which also avoids dividing by zero.
            // For example, 3 GiB used of 10 GiB gives 30, and usage above the limit gives more
            // than 100.
            DataUsagePercent = stats.TrafficLimitBytes > 0 ? (double)stats.TrafficUsedBytes / stats.TrafficLimitBytes * 100 : 0;

            // Fetched after the traffic values are set, so a failure here keeps the new traffic
            // figures next to the old device counts.
            var devices = await _api.GetDevicesAsync();
            DeviceCount = devices.DevicesUsed;
            DeviceLimit = devices.DeviceLimit;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load statistics");
            ErrorMessage = $"Failed to load statistics: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
