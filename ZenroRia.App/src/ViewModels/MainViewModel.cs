/*
 * Hosts the sidebar shell: a fixed list of navigation items, each pairing an icon glyph and title
 * with a child ViewModel, and a CurrentView property that follows the selected item. Selecting an
 * item swaps CurrentView and may trigger that child's load command. Child ViewModels can also
 * request navigation or logout through events, which this class relays. A VPN state event updates
 * the sidebar's status text and colour on the UI dispatcher, and Dispose detaches every handler
 * the constructor attached.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services;

namespace ZenroRia.App.ViewModels;

/// <summary>
/// Main shell ViewModel with sidebar navigation.
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The child ViewModels are kept so their events can be unsubscribed in Dispose and so
    /// navigation items can reference them.
    /// </summary>
    private readonly HomeViewModel _homeViewModel;
    private readonly ServersViewModel _serversViewModel;
    private readonly AccountViewModel _accountViewModel;
    private readonly AppSettingsViewModel _settingsViewModel;
    private readonly StatisticsViewModel _statisticsViewModel;
    private readonly VpnConnectionManager _vpnConnectionManager;

    /// <summary>
    /// Holds the child ViewModel instance itself, which the view presumably renders through
    /// templates; it changes only through the selection hook after construction.
    /// </summary>
    [ObservableProperty]
    private object _currentView;

    [ObservableProperty]
    private NavigationItem _selectedNavigationItem;

    // Connection status for sidebar header
    [ObservableProperty]
    private string _connectionStatusText = "Disconnected";

    [ObservableProperty]
    private System.Windows.Media.Brush _statusIndicatorColor = System.Windows.Media.Brushes.Gray;

    /// <summary>
    /// Translucent gray badge background; no code in this class updates it when the connection
    /// state changes.
    /// </summary>
    [ObservableProperty]
    private System.Windows.Media.Brush _statusBadgeBackground =
        new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(0x1E, 0x80, 0x80, 0x80));

    [ObservableProperty]
    private string _userDisplayName = "User";

    [ObservableProperty]
    private string _subscriptionText = "Free Plan";

    public MainViewModel(
        HomeViewModel homeViewModel,
        ServersViewModel serversViewModel,
        AccountViewModel accountViewModel,
        AppSettingsViewModel settingsViewModel,
        StatisticsViewModel statisticsViewModel,
        VpnConnectionManager vpnConnectionManager)
    {
        _homeViewModel = homeViewModel;
        _serversViewModel = serversViewModel;
        _accountViewModel = accountViewModel;
        _settingsViewModel = settingsViewModel;
        _statisticsViewModel = statisticsViewModel;
        _vpnConnectionManager = vpnConnectionManager;

        // Order matters: the navigation handlers select by index, with 0 for Home and 1 for
        // Servers, so reordering this list would break them.
        NavigationItems = new ObservableCollection<NavigationItem>
        {
            new("\uE80F", "Home", _homeViewModel),            // Home icon
            new("\uE774", "Servers", _serversViewModel),       // Globe/Server icon
            new("\uE9D2", "Statistics", _statisticsViewModel), // Chart icon
            new("\uE77B", "Account", _accountViewModel),       // Person icon
            new("\uE713", "Settings", _settingsViewModel)      // Settings gear icon
        };

        // Setting the backing fields directly skips the generated change hook, so construction
        // does not run OnSelectedNavigationItemChanged or any auto-load.
        _selectedNavigationItem = NavigationItems[0];
        _currentView = _homeViewModel;

        Log.Information("MainViewModel initialized. CurrentView={ViewType}, NavigationItems={Count}",
            _currentView?.GetType().Name ?? "null", NavigationItems.Count);

        // Subscribe to VPN state changes for sidebar header
        _vpnConnectionManager.StateChanged += OnVpnStateChanged;

        // Subscribe to navigation requests from child VMs
        _homeViewModel.NavigateToServersRequested += OnNavigateToServers;
        _serversViewModel.NavigateToHomeRequested += OnNavigateToHome;
        _accountViewModel.LogoutRequested += OnAccountLogout;

        // Load user info in sidebar
        LoadUserInfo();
    }

    /// <summary>
    /// Re-raised with this instance as sender whenever the account ViewModel requests logout.
    /// </summary>
    public event EventHandler LogoutRequested;

    private void OnNavigateToServers(object sender, EventArgs e)
    {
        SelectedNavigationItem = NavigationItems[1]; // Servers
    }

    private void OnNavigateToHome(object sender, EventArgs e)
    {
        SelectedNavigationItem = NavigationItems[0]; // Home
    }

    private void OnAccountLogout(object sender, EventArgs e)
    {
        LogoutRequested?.Invoke(this, EventArgs.Empty);
    }

    public ObservableCollection<NavigationItem> NavigationItems { get; }

    /// <summary>
    /// Runs only after SelectedNavigationItem actually changes, whether the change comes from
    /// sidebar selection or from the child navigation handlers.
    /// </summary>
    partial void OnSelectedNavigationItemChanged(NavigationItem value)
    {
        CurrentView = value.ViewModel;

        Log.Information("Navigation changed to '{Title}'. CurrentView={ViewType}",
            value.Title, value.ViewModel?.GetType().Name ?? "null");

        // Auto-load data when navigating to tabs that fetch from backend
        switch (value.ViewModel)
        {
            // Servers load only while the list is empty, and the profile loads only while
            // DisplayName is null or empty. Settings and statistics reload on every visit. Home
            // matches no case.
            case ServersViewModel serversVm when serversVm.Servers.Count == 0:
                serversVm.LoadServersCommand.Execute(null);
                break;
            case AccountViewModel accountVm when string.IsNullOrEmpty(accountVm.DisplayName):
                accountVm.LoadProfileCommand.Execute(null);
                break;
            case AppSettingsViewModel settingsVm:
                settingsVm.LoadSettingsCommand.Execute(null);
                break;
            case StatisticsViewModel statsVm:
                statsVm.LoadStatisticsCommand.Execute(null);
                break;
        }
    }

    public string VersionText => "v0.4.6-rc.1";

    /// <summary>
    /// Started by the constructor without awaiting, so the sidebar keeps its defaults "User" and
    /// "Free Plan" until the session arrives. The catch keeps failures inside this async void
    /// method, where nothing could otherwise observe them.
    /// </summary>
    private async void LoadUserInfo()
    {
        try
        {
            var session = await _vpnConnectionManager.GetSessionAsync();
            if (session?.User != null)
            {
                UserDisplayName = session.User.DisplayName ?? "User";
            }
            if (session?.Subscription != null)
            {
                // A plan of "Pro" gives "Pro Plan", and a null plan gives "Free Plan".
                SubscriptionText = (session.Subscription.Plan ?? "Free") + " Plan";
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to load user info for sidebar");
        }
    }

    private void OnVpnStateChanged(object sender, ConnectionState state)
    {
        // Marshals the property updates onto the UI dispatcher regardless of which thread raises
        // StateChanged. Invoke blocks the raising thread until the update finishes.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            ConnectionStatusText = state switch
            {
                ConnectionState.Disconnected => "Disconnected",
                ConnectionState.Connecting => "Connecting...",
                ConnectionState.Connected => "Connected",
                ConnectionState.Disconnecting => "Disconnecting...",
                ConnectionState.Switching => "Switching...",
                ConnectionState.Error => "Error",
                _ => "Unknown"
            };

            // Connecting, Disconnecting and Switching all show orange. Disconnected and any
            // unlisted state fall through to gray.
            StatusIndicatorColor = state switch
            {
                ConnectionState.Connected => System.Windows.Media.Brushes.LimeGreen,
                ConnectionState.Connecting or ConnectionState.Disconnecting => System.Windows.Media.Brushes.Orange,
                ConnectionState.Switching => System.Windows.Media.Brushes.Orange,
                ConnectionState.Error => System.Windows.Media.Brushes.Red,
                _ => System.Windows.Media.Brushes.Gray
            };
        });
    }

    /// <summary>
    /// Called when the main window's visibility changes.
    /// Forwards to HomeViewModel.
    /// </summary>
    public void NotifyWindowVisibilityChanged()
    {
        _homeViewModel.RaiseMainWindowVisibilityChanged();
    }

    /// <summary>
    /// Removes exactly the four handlers the constructor attached; the child ViewModels and the
    /// connection manager are not disposed here.
    /// </summary>
    public void Dispose()
    {
        _vpnConnectionManager.StateChanged -= OnVpnStateChanged;
        _homeViewModel.NavigateToServersRequested -= OnNavigateToServers;
        _serversViewModel.NavigateToHomeRequested -= OnNavigateToHome;
        _accountViewModel.LogoutRequested -= OnAccountLogout;
    }
}

/// <summary>
/// Represents a sidebar navigation item.
/// </summary>
public record NavigationItem(string Icon, string Title, object ViewModel);
