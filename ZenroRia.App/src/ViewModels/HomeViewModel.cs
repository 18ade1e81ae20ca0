/*
 * Drives the home screen's connection panel from a VpnConnectionManager. The manager raises events
 * for state, traffic, selected and connected server, and progress text; these arrive on other
 * threads and are marshalled through the WPF dispatcher into observable properties the view binds
 * to. OnStateChanged is the central switch: it recolours the power button, picks the pulse mode,
 * syncs the server card, and starts, stops or resumes the one-second duration timer, which
 * measures from the manager's session start when one is known. During a geo switch a polling
 * watchdog disconnects once the switch request is older than SwitchWatchdogSeconds. Flag images
 * come from the server id or flag text through FlagBitmapLoader, and the bitmaps for the server
 * list are requested at construction. Dispose stops the timer, cancels the watchdog and detaches
 * from the manager's events.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Timers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services;

namespace ZenroRia.App.ViewModels;

public partial class HomeViewModel : ObservableObject, IDisposable
{
    // Color palette
    private static readonly Color ConnectedGreen = (Color)ColorConverter.ConvertFromString("#3DDC84")!;
    private static readonly Color ConnectingCyan = (Color)ColorConverter.ConvertFromString("#4FC3F7")!;
    private static readonly Color WarningOrange = (Color)ColorConverter.ConvertFromString("#FFB74D")!;
    private static readonly Color ErrorRed = (Color)ColorConverter.ConvertFromString("#FF5252")!;
    private static readonly Color DisconnectedGray = (Color)ColorConverter.ConvertFromString("#55556B")!;
    private static readonly Color SurfaceDark = (Color)ColorConverter.ConvertFromString("#151530")!;

    /// <summary>
    /// Shared for the lifetime of this view model; its five events are attached in the constructor
    /// and detached in Dispose, so the manager stops calling into a disposed instance.
    /// </summary>
    private readonly VpnConnectionManager _vpnConnectionManager;
    /// <summary>
    /// Ticks every 1000 ms on a thread-pool thread, so UpdateDuration must dispatch to the UI
    /// thread itself.
    /// </summary>
    private readonly System.Timers.Timer _durationTimer;
    /// <summary>
    /// Holds a UTC instant, because UpdateDuration subtracts it from DateTime.UtcNow; it normally
    /// comes from the manager's CurrentSessionStartedAtUtc.
    /// </summary>
    private DateTime _connectedAt;
    /// <summary>
    /// Null when no switch watchdog is running; replaced with a fresh source each time a geo switch
    /// starts, and cancelled on Connected, Error, Disconnected and Dispose.
    /// </summary>
    private CancellationTokenSource? _switchWatchdogCts;
    /// <summary>
    /// Age in seconds of the last geo switch request after which the watchdog gives up and
    /// disconnects.
    /// </summary>
    private const int SwitchWatchdogSeconds = 40;

    [ObservableProperty]
    private string _connectionStatusText = "NOT CONNECTED";

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private string _connectionDuration = "00:00:00";

    /// <summary>
    /// Background brushes use the palette colour at low alpha: 15 of 255 for the idle gray, 25 of
    /// 255 for the active states.
    /// </summary>
    [ObservableProperty]
    private Brush _powerButtonBackground = new SolidColorBrush(Color.FromArgb(15, DisconnectedGray.R, DisconnectedGray.G, DisconnectedGray.B));

    [ObservableProperty]
    private Brush _powerButtonBorder = new SolidColorBrush(DisconnectedGray);

    [ObservableProperty]
    private Brush _powerButtonForeground = new SolidColorBrush(DisconnectedGray);

    [ObservableProperty]
    private Brush _statusTextColor = new SolidColorBrush(DisconnectedGray);

    [ObservableProperty]
    private Color _glowColor = DisconnectedGray;

    /// <summary>
    /// Connected uses Breathing, Connecting, Disconnecting and Switching use Active, and Error and
    /// Disconnected use None.
    /// </summary>
    [ObservableProperty]
    private PulseAnimation _pulseMode = PulseAnimation.None;

    [ObservableProperty]
    private Brush _ringBrush = new SolidColorBrush(DisconnectedGray);

    [ObservableProperty]
    private Brush _serverCardBorderBrush = Brushes.Transparent;

    /// <summary>
    /// Changing the flag also refreshes the three computed flag properties and, through
    /// OnServerFlagChanged, the bitmap.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ServerFlagDisplay))]
    [NotifyPropertyChangedFor(nameof(ServerFlagImageUrl))]
    [NotifyPropertyChangedFor(nameof(HasServerFlagImage))]
    private string _serverFlag = "⚡";

    /// <summary>
    /// Geo alpha-2 for flag rasters. Prefer <see cref="ServerId"/> — short codes (us, de) often use custom emoji, not regional pairs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ServerFlagImageUrl))]
    [NotifyPropertyChangedFor(nameof(HasServerFlagImage))]
    private string _serverId = "";

    /// <summary>
    /// ServerId takes priority whenever it is at least two characters and not "auto"; it is passed
    /// through GeoNormalizer.ToAlpha2Lower to form the image path, so ServerFlag is then ignored.
    /// </summary>
    public string? ServerFlagImageUrl
    {
        get
        {
            if (!string.IsNullOrEmpty(ServerId) && ServerId != "auto" && ServerId.Length >= 2)
            {
                var iso = ZenroRia.Core.Models.GeoNormalizer.ToAlpha2Lower(ServerId);
                return $"https://flagcdn.com/w40/{iso}.png";
            }

            // Fallback: a display value of exactly two letters becomes a lowercase code. With the
            // default "⚡" the length is 1, and with "🌍" the two chars are surrogates, not letters,
            // so both give null and no image.
            var emoji = ServerFlagDisplay;
            if (emoji.Length == 2 && char.IsLetter(emoji[0]) && char.IsLetter(emoji[1]))
                return $"https://flagcdn.com/w40/{emoji.ToLowerInvariant()}.png";
            return null;
        }
    }

    /// <summary>
    /// The view can switch between the flag bitmap and the text or emoji fallback; it re-evaluates
    /// through the notifications declared on ServerFlag and ServerId.
    /// </summary>
    public bool HasServerFlagImage => ServerFlagImageUrl != null;

    [ObservableProperty]
    private BitmapImage? _serverFlagBitmap;

    partial void OnServerFlagChanged(string value) => RefreshServerFlagBitmap();
    partial void OnServerIdChanged(string value) => RefreshServerFlagBitmap();

    /// <summary>
    /// Runs on each change of ServerFlag or ServerId, so setting both in a row resolves the URL
    /// twice.
    /// </summary>
    private void RefreshServerFlagBitmap()
    {
        // The setters can be reached from code that is not on the UI thread, so the call re-enters
        // itself synchronously on the dispatcher before touching the bound bitmap.
        if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
        {
            System.Windows.Application.Current.Dispatcher.Invoke(RefreshServerFlagBitmap);
            return;
        }

        ServerFlagBitmap = FlagBitmapLoader.GetOrCreate(ServerFlagImageUrl);
    }

    /// <summary>
    /// Converts a regional-indicator flag to its two ASCII letters so ServerFlagImageUrl can build
    /// an image path from it; any other text passes through unchanged, and null or empty becomes
    /// "?".
    /// </summary>
    public string ServerFlagDisplay
    {
        get
        {
            if (string.IsNullOrEmpty(ServerFlag))
                return "?";

            // If it's already a 2-letter emoji pair, convert to ASCII
            var runes = ServerFlag.EnumerateRunes().ToArray();
            // The regional indicators U+1F1E6 to U+1F1FF map to A to Z. For example, U+1F1E9 and
            // U+1F1EA give offsets 3 and 4, so the result is "DE".
            if (runes.Length == 2 &&
                runes[0].Value >= 0x1F1E6 && runes[0].Value <= 0x1F1FF &&
                runes[1].Value >= 0x1F1E6 && runes[1].Value <= 0x1F1FF)
            {
                char c1 = (char)('A' + (runes[0].Value - 0x1F1E6));
                char c2 = (char)('A' + (runes[1].Value - 0x1F1E6));
                return $"{c1}{c2}";
            }

            // Otherwise, return as is (text emoji or 2-letter code)
            return ServerFlag;
        }
    }

    [ObservableProperty]
    private string _serverName = "Auto (Fastest)";

    [ObservableProperty]
    private string _serverLocation = "Auto-select";

    [ObservableProperty]
    private string _serverLatency = "";

    [ObservableProperty]
    private string _serverSubtitle = "Tap to change";

    [ObservableProperty]
    private string _uploadSpeed = "0 B/s";

    [ObservableProperty]
    private string _downloadSpeed = "0 B/s";

    [ObservableProperty]
    private string _totalUpload = "0 B";

    [ObservableProperty]
    private string _totalDownload = "0 B";

    public event EventHandler? NavigateToServersRequested;
    /// <summary>Raised when the main window becomes visible (after tray show / restore). Used to sync UI with backend.</summary>
    public event EventHandler? MainWindowVisibilityChanged;

    /// <summary>
    /// Called by the window code after it becomes visible again; the constructor attaches
    /// RestoreConnectionDurationOnShow to this event.
    /// </summary>
    public void RaiseMainWindowVisibilityChanged()
    {
        MainWindowVisibilityChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Called when user opens the app (e.g. from tray) so connection time and state are restored from backend.</summary>
    private void RestoreConnectionDurationOnShow(object? sender, EventArgs e)
    {
        // Only a live session with a known start time resumes the counter. Otherwise the timer and
        // the displayed duration are left as they are.
        if (_vpnConnectionManager.CurrentState != Core.Models.ConnectionState.Connected)
            return;
        var started = _vpnConnectionManager.CurrentSessionStartedAtUtc;
        if (started == null)
            return;
        _connectedAt = started.Value;
        // Starting an already running timer is harmless; UpdateDuration then fills in the text at
        // once instead of after the first one-second tick.
        _durationTimer.Start();
        UpdateDuration();
    }

    public HomeViewModel(VpnConnectionManager vpnConnectionManager)
    {
        _vpnConnectionManager = vpnConnectionManager;
        _vpnConnectionManager.StateChanged += OnStateChanged;
        _vpnConnectionManager.TrafficUpdated += OnTrafficUpdated;
        _vpnConnectionManager.ConnectedServerChanged += OnConnectedServerChanged;
        _vpnConnectionManager.SelectedServerChanged += OnSelectedServerChanged;
        _vpnConnectionManager.ProgressChanged += OnProgressChanged;

        // The Elapsed handler ignores the timer's own time and recomputes from _connectedAt, so
        // missed or late ticks do not drift the display.
        _durationTimer = new System.Timers.Timer(1000);
        _durationTimer.Elapsed += (_, _) => UpdateDuration();

        // Pre-warm flag bitmaps for all known servers so switching is instant (no per-flag download on demand).
        _ = PreWarmFlagsAsync();

        // When user opens app from tray, restore connection message from backend
        MainWindowVisibilityChanged += RestoreConnectionDurationOnShow;
    }

    /// <summary>
    /// Fire-and-forget from the constructor, so any failure, including a failed server fetch, is
    /// swallowed rather than surfacing as an unobserved exception.
    /// </summary>
    private async Task PreWarmFlagsAsync()
    {
        try
        {
            var servers = await _vpnConnectionManager.GetAvailableServersAsync().ConfigureAwait(false);
            // ConfigureAwait(false) leaves the continuation off the UI thread, so the loads are
            // dispatched back, matching where RefreshServerFlagBitmap creates its bitmaps.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var s in servers)
                {
                    if (string.IsNullOrEmpty(s.Id) || s.Id == "auto") continue;
                    // Uses the first two characters of the id, lowercased; ids shorter than two
                    // characters and the "auto" entry are skipped.
                    var iso = s.Id.Length >= 2 ? s.Id.Substring(0, 2).ToLowerInvariant() : null;
                    if (iso != null)
                        FlagBitmapLoader.GetOrCreate($"https://flagcdn.com/w40/{iso}.png");
                }
            });
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Concurrent executions keep the button enabled while a connect is in flight, so a second tap
    /// during Connecting or Switching reaches the disconnect branch.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ToggleConnectionAsync()
    {
        // Reads the manager's state rather than IsConnected, since the bound property lags behind
        // by a dispatcher hop.
        var state = _vpnConnectionManager.CurrentState;

        if (state == ConnectionState.Connected ||
            state == ConnectionState.Connecting ||
            state == ConnectionState.Switching)
        {
            // Disconnect on: Connected, Connecting, or Switching (watchdog may have timed out)
            await _vpnConnectionManager.DisconnectAsync();
        }
        else if (state == ConnectionState.Disconnected || state == ConnectionState.Error)
        {
            // Disconnecting falls through both branches, so a tap in that state does nothing.
            await _vpnConnectionManager.ConnectAsync(null, false, false);
        }
    }

    [RelayCommand]
    private void NavigateToServers()
    {
        NavigateToServersRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Invoked synchronously on the dispatcher, so the manager's raising thread waits until every
    /// bound property for the new state is set.
    /// </summary>
    private void OnStateChanged(object? sender, ConnectionState state)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Captured before any property changes: true only if the duration timer was running
            // and the manager is not already Disconnected. The Connected branch uses it to keep
            // the existing start time across a switch.
            var wasActive = _durationTimer.Enabled && _vpnConnectionManager.CurrentState != ConnectionState.Disconnected;
            IsConnected = state == ConnectionState.Connected;

            ConnectionStatusText = state switch
            {
                ConnectionState.Disconnected => "NOT CONNECTED",
                ConnectionState.Connecting => "CONNECTING...",
                ConnectionState.Connected => "PROTECTED",
                ConnectionState.Disconnecting => "DISCONNECTING...",
                ConnectionState.Switching => "SWITCHING...",
                ConnectionState.Error => "CONNECTION FAILED",
                _ => "UNKNOWN"
            };

            switch (state)
            {
                case ConnectionState.Connected:
                    // Reaching Connected ends any pending geo switch, so the watchdog stops
                    // polling.
                    _switchWatchdogCts?.Cancel();
                    PowerButtonBackground = new SolidColorBrush(Color.FromArgb(25, ConnectedGreen.R, ConnectedGreen.G, ConnectedGreen.B));
                    PowerButtonBorder = new SolidColorBrush(ConnectedGreen);
                    PowerButtonForeground = new SolidColorBrush(ConnectedGreen);
                    StatusTextColor = new SolidColorBrush(ConnectedGreen);
                    GlowColor = ConnectedGreen;
                    RingBrush = new SolidColorBrush(ConnectedGreen);
                    PulseMode = PulseAnimation.Breathing;
                    ServerCardBorderBrush = new SolidColorBrush(ConnectedGreen);

                    // Resume timer — prefer backend session start (preserved across switches)
                    var sessionStart = _vpnConnectionManager.CurrentSessionStartedAtUtc;
                    // Priority: the backend session start, then the previous local start if the
                    // timer was already running, then now. For example, Switching to Connected
                    // with no backend start keeps the earlier _connectedAt instead of resetting
                    // the counter to zero.
                    if (sessionStart != null)
                        _connectedAt = sessionStart.Value;
                    else if (!wasActive)
                        _connectedAt = DateTime.UtcNow;
                    _durationTimer.Start();

                    // Always sync server info from manager
                    var server = _vpnConnectionManager.CurrentServer;
                    if (server != null)
                    {
                        ServerName = server.Name;
                        ServerId = server.Id;
                        ServerFlag = string.IsNullOrEmpty(server.Flag) ? "🌍" : server.Flag;
                        ServerLocation = string.IsNullOrEmpty(server.City) ? server.Country : $"{server.City}, {server.Country}";
                    }

                    // The subtitle shows the resolved backend IP when the manager has one,
                    // otherwise a plain "Connected".
                    var backendIp = _vpnConnectionManager.ConnectedBackendIp;
                    ServerSubtitle = string.IsNullOrEmpty(backendIp) ? "Connected" : backendIp;
                    break;

                case ConnectionState.Switching:
                    PowerButtonBackground = new SolidColorBrush(Color.FromArgb(25, WarningOrange.R, WarningOrange.G, WarningOrange.B));
                    PowerButtonBorder = new SolidColorBrush(WarningOrange);
                    PowerButtonForeground = new SolidColorBrush(WarningOrange);
                    StatusTextColor = new SolidColorBrush(WarningOrange);
                    GlowColor = WarningOrange;
                    RingBrush = new SolidColorBrush(WarningOrange);
                    PulseMode = PulseAnimation.Active;
                    // The timer is not stopped here, so the duration keeps counting through a
                    // server switch.
                    ServerCardBorderBrush = Brushes.Transparent;

                    var switchingServer = _vpnConnectionManager.CurrentServer;
                    if (switchingServer != null)
                    {
                        ServerName = switchingServer.Name;
                        ServerId = switchingServer.Id;
                        ServerFlag = string.IsNullOrEmpty(switchingServer.Flag) ? "🌍" : switchingServer.Flag;
                    }
                    // Only a ReconnectReason starting with "Switching" (case-insensitive) counts
                    // as a geo switch and arms the watchdog. Other reconnect reasons still show in
                    // the subtitle but get no timeout.
                    var reconnectReason = _vpnConnectionManager.ReconnectReason;
                    var switchingToGeo = !string.IsNullOrEmpty(reconnectReason) &&
                        reconnectReason.StartsWith("Switching", StringComparison.OrdinalIgnoreCase);
                    ServerSubtitle = !string.IsNullOrEmpty(reconnectReason) ? reconnectReason
                        : (!string.IsNullOrEmpty(switchingServer?.Host) ? $"Reconnecting… ({switchingServer.Host})" : "Reconnecting…");

                    // Any earlier watchdog is cancelled first, so at most one polls at a time.
                    _switchWatchdogCts?.Cancel();
                    if (switchingToGeo)
                    {
                        _switchWatchdogCts = new CancellationTokenSource();
                        _ = RunSwitchWatchdogAsync(_switchWatchdogCts.Token);
                    }
                    else
                        _switchWatchdogCts = null;
                    break;

                case ConnectionState.Connecting:
                    PowerButtonBackground = new SolidColorBrush(Color.FromArgb(25, ConnectingCyan.R, ConnectingCyan.G, ConnectingCyan.B));
                    PowerButtonBorder = new SolidColorBrush(ConnectingCyan);
                    PowerButtonForeground = new SolidColorBrush(ConnectingCyan);
                    StatusTextColor = new SolidColorBrush(ConnectingCyan);
                    GlowColor = ConnectingCyan;
                    RingBrush = new SolidColorBrush(ConnectingCyan);
                    PulseMode = PulseAnimation.Active;
                    ServerCardBorderBrush = Brushes.Transparent;

                    // Ensure selected server info is visible
                    var connectingServer = _vpnConnectionManager.CurrentServer;
                    if (connectingServer != null)
                    {
                        ServerName = connectingServer.Name;
                        ServerId = connectingServer.Id;
                        ServerFlag = string.IsNullOrEmpty(connectingServer.Flag) ? "🌍" : connectingServer.Flag;
                    }
                    ServerSubtitle = !string.IsNullOrEmpty(connectingServer?.Host) ? $"Connecting… ({connectingServer.Host})" : "Connecting…";
                    break;

                // Disconnecting shares the Connecting colours and pulse, and leaves the server
                // card and timer untouched until Disconnected arrives.
                case ConnectionState.Disconnecting:
                    PowerButtonBackground = new SolidColorBrush(Color.FromArgb(25, ConnectingCyan.R, ConnectingCyan.G, ConnectingCyan.B));
                    PowerButtonBorder = new SolidColorBrush(ConnectingCyan);
                    PowerButtonForeground = new SolidColorBrush(ConnectingCyan);
                    StatusTextColor = new SolidColorBrush(ConnectingCyan);
                    GlowColor = ConnectingCyan;
                    RingBrush = new SolidColorBrush(ConnectingCyan);
                    PulseMode = PulseAnimation.Active;
                    ServerCardBorderBrush = Brushes.Transparent;
                    ServerSubtitle = "Disconnecting…";
                    break;

                // Unlike the default branch, the elapsed text is kept and the timer only paused; a
                // later Connected restarts it from the session start or from the retained
                // _connectedAt.
                case ConnectionState.Error:
                    _switchWatchdogCts?.Cancel();
                    PowerButtonBackground = new SolidColorBrush(Color.FromArgb(25, ErrorRed.R, ErrorRed.G, ErrorRed.B));
                    PowerButtonBorder = new SolidColorBrush(ErrorRed);
                    PowerButtonForeground = new SolidColorBrush(ErrorRed);
                    StatusTextColor = new SolidColorBrush(ErrorRed);
                    GlowColor = ErrorRed;
                    RingBrush = new SolidColorBrush(ErrorRed);
                    PulseMode = PulseAnimation.None;
                    ServerCardBorderBrush = Brushes.Transparent;

                    // Pause timer on error instead of stopping (to preserve duration)
                    _durationTimer.Stop();
                    break;

                // Covers Disconnected and any unlisted state, and resets the card to either the
                // manager's current server or the auto-select placeholder.
                default:
                    _switchWatchdogCts?.Cancel();
                    PowerButtonBackground =
                        new SolidColorBrush(Color.FromArgb(15, DisconnectedGray.R, DisconnectedGray.G, DisconnectedGray.B));
                    PowerButtonBorder = new SolidColorBrush(DisconnectedGray);
                    PowerButtonForeground = new SolidColorBrush(DisconnectedGray);
                    StatusTextColor = new SolidColorBrush(DisconnectedGray);
                    GlowColor = DisconnectedGray;
                    RingBrush = new SolidColorBrush(DisconnectedGray);
                    PulseMode = PulseAnimation.None;
                    ServerCardBorderBrush = Brushes.Transparent;
                    _durationTimer.Stop();
                    ConnectionDuration = "00:00:00";

                    // Prefer manager's selected server so status card shows the server you just selected (e.g. US), not first in list (NL)
                    var selected = _vpnConnectionManager.CurrentServer;
                    // A server with an empty name counts as none, so the auto-select placeholder
                    // is shown instead.
                    if (selected != null && !string.IsNullOrEmpty(selected.Name))
                    {
                        ServerName = selected.Name;
                        ServerId = selected.Id;
                        ServerFlag = string.IsNullOrEmpty(selected.Flag) ? "🌍" : selected.Flag;
                        ServerLocation = string.IsNullOrEmpty(selected.Country) ? "" : selected.Country;
                    }
                    else
                    {
                        ServerName = "Auto (Fastest)";
                        ServerId = "";
                        ServerFlag = "⚡";
                        ServerLocation = "Auto-select";
                    }
                    ServerSubtitle = "Tap to change";
                    break;
            }
        });
    }

    /// <summary>
    /// Speeds and totals are formatted with binary (1024-based) units before being pushed to the UI
    /// thread.
    /// </summary>
    private void OnTrafficUpdated(object? sender, TrafficStats stats)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            UploadSpeed = FormatSpeed(stats.UploadSpeed);
            DownloadSpeed = FormatSpeed(stats.DownloadSpeed);
            TotalUpload = FormatBytes(stats.TotalUpload);
            TotalDownload = FormatBytes(stats.TotalDownload);
        });
    }

    /// <summary>
    /// Called from the timer thread, from the visibility handler on show, and from the dispatcher.
    /// Elapsed is computed before dispatching, so a blocked UI thread can delay the text but not
    /// skew the value.
    /// </summary>
    private void UpdateDuration()
    {
        // Calculate elapsed directly from _connectedAt for accuracy
        var elapsed = DateTime.UtcNow - _connectedAt;
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Format as HH:MM:SS explicitly to ensure the format matches user preference
            ConnectionDuration = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
        });
    }

    /// <summary>
    /// Polls every two seconds and returns as soon as the state leaves Switching. With a request at
    /// time T, the first tick at or after T+40 triggers, so the timeout fires between 40 and about
    /// 42 seconds.
    /// </summary>
    private async Task RunSwitchWatchdogAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                if (_vpnConnectionManager.CurrentState != ConnectionState.Switching)
                    return;
                var requestedAt = _vpnConnectionManager.LastGeoSwitchRequestedAtUtc;
                // Without a recorded request time the watchdog keeps waiting and never times out.
                if (requestedAt == null)
                    continue;
                if ((DateTime.UtcNow - requestedAt.Value).TotalSeconds < SwitchWatchdogSeconds)
                    continue;
                // The state and request time are checked again on the UI thread because they may
                // have changed since the poll. The outer await waits for the dispatcher operation,
                // and the inner await waits for the returned DisconnectAsync task.
                await await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (_vpnConnectionManager.CurrentState != ConnectionState.Switching)
                        return Task.CompletedTask;
                    var req = _vpnConnectionManager.LastGeoSwitchRequestedAtUtc;
                    if (req != null && (DateTime.UtcNow - req.Value).TotalSeconds < SwitchWatchdogSeconds)
                        return Task.CompletedTask;
                    ServerSubtitle = "Switch timed out — resetting…";
                    return _vpnConnectionManager.DisconnectAsync();
                });
                return;
            }
        }
        catch (OperationCanceledException) { /* expected when cancelled */ }
        catch (Exception) { }
    }

    /// <summary>
    /// Thresholds are 1024, 1024² and 1024³. For example, 1536 becomes 1536 / 1024.0 = 1.5, shown
    /// as "1.5 KB/s". Values below 1024, including negatives, print as raw bytes.
    /// </summary>
    private static string FormatSpeed(long bytesPerSecond)
    {
        if (bytesPerSecond < 1024) return $"{bytesPerSecond} B/s";
        if (bytesPerSecond < 1048576) return $"{bytesPerSecond / 1024.0:F1} KB/s";
        if (bytesPerSecond < 1073741824) return $"{bytesPerSecond / 1048576.0:F1} MB/s";
        return $"{bytesPerSecond / 1073741824.0:F1} GB/s";
    }

    /// <summary>
    /// Same thresholds as FormatSpeed, but gigabytes get two decimals. For example, 1610612736
    /// bytes shows as "1.50 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1073741824) return $"{bytes / 1048576.0:F1} MB";
        return $"{bytes / 1073741824.0:F2} GB";
    }

    /// <summary>
    /// Updates the card when the user picks a server; it does not touch the subtitle or colours,
    /// which stay owned by OnStateChanged.
    /// </summary>
    private void OnSelectedServerChanged(object? sender, ServerInfo serverInfo)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            ServerName = serverInfo.Name;
            ServerId = serverInfo.Id;
            ServerFlag = string.IsNullOrEmpty(serverInfo.Flag) ? "🌍" : serverInfo.Flag;
            ServerLocation = string.IsNullOrEmpty(serverInfo.City)
                ? serverInfo.Country
                : $"{serverInfo.City}, {serverInfo.Country}";
        });
    }

    /// <summary>
    /// Progress text replaces the subtitle only during Connecting or Switching, so a late message
    /// cannot overwrite the idle "Tap to change" or the connected IP.
    /// </summary>
    private void OnProgressChanged(object? sender, string message)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var state = _vpnConnectionManager.CurrentState;
            if (state == ConnectionState.Switching || state == ConnectionState.Connecting)
                ServerSubtitle = message;
        });
    }

    /// <summary>
    /// Same card fields as OnSelectedServerChanged, and additionally refreshes the IP subtitle if
    /// the connection is already up.
    /// </summary>
    private void OnConnectedServerChanged(object? sender, ServerInfo serverInfo)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            ServerName = serverInfo.Name;
            ServerId = serverInfo.Id;
            ServerFlag = string.IsNullOrEmpty(serverInfo.Flag) ? "🌍" : serverInfo.Flag;
            ServerLocation = string.IsNullOrEmpty(serverInfo.City)
                ? serverInfo.Country
                : $"{serverInfo.City}, {serverInfo.Country}";
            // Update resolved IP in subtitle
            if (_vpnConnectionManager.CurrentState == ConnectionState.Connected)
            {
                var backendIp = _vpnConnectionManager.ConnectedBackendIp;
                ServerSubtitle = string.IsNullOrEmpty(backendIp) ? "Connected" : backendIp;
            }
        });
    }

    /// <summary>
    /// The watchdog is cancelled before disposal so a running poll ends with
    /// OperationCanceledException. Unsubscribing stops the manager from dispatching into this
    /// instance after disposal.
    /// </summary>
    public void Dispose()
    {
        _durationTimer.Stop();
        _durationTimer.Dispose();
        _switchWatchdogCts?.Cancel();
        _switchWatchdogCts?.Dispose();
        _vpnConnectionManager.StateChanged -= OnStateChanged;
        _vpnConnectionManager.TrafficUpdated -= OnTrafficUpdated;
        _vpnConnectionManager.ConnectedServerChanged -= OnConnectedServerChanged;
        _vpnConnectionManager.SelectedServerChanged -= OnSelectedServerChanged;
        _vpnConnectionManager.ProgressChanged -= OnProgressChanged;
    }
}
