/*
 * Keeps a notification-area icon in step with the VPN connection. Initialize builds the context
 * menu and the icon once, shows the current state, and then subscribes to StateChanged so that
 * later changes update the tooltip and the connect item's header. The connect item reads
 * CurrentState again at click time, so its label and its action follow the same three active
 * states. Dispose unsubscribes and releases the icon. Nothing is shown until Initialize has run,
 * because ShowState does nothing while the icon or the item is null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using H.NotifyIcon;
using Serilog;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services;

namespace ZenroRia.App.Services;

/// <summary>
/// The notification-area icon: its tooltip shows the connection state, its menu opens the main
/// window, connects or disconnects, and exits.
/// </summary>
public class TrayIconManager : IDisposable
{
    private readonly VpnConnectionManager _vpnConnectionManager;
    private TaskbarIcon? _taskbarIcon;
    /// <summary>
    /// Kept as a field so ShowState can change its header; the header is never set when the item is
    /// created, only by ShowState.
    /// </summary>
    private MenuItem? _connectMenuItem;

    public TrayIconManager(VpnConnectionManager vpnConnectionManager)
    {
        _vpnConnectionManager = vpnConnectionManager;
    }

    public void Initialize()
    {
        // A second sign-in in the same run finds the icon already there.
        if (_taskbarIcon != null) return;

        var openMenuItem = new MenuItem { Header = "Open" };
        openMenuItem.Click += (_, _) => OpenMainWindow();
        _connectMenuItem = new MenuItem();
        // This handler is async void and has no caller to report to, so ToggleConnectionAsync
        // catches its own exceptions.
        _connectMenuItem.Click += async (_, _) => await ToggleConnectionAsync();
        var exitMenuItem = new MenuItem { Header = "Exit" };
        exitMenuItem.Click += (_, _) => Application.Current.Shutdown();

        var menu = new ContextMenu();
        menu.Items.Add(openMenuItem);
        menu.Items.Add(_connectMenuItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(exitMenuItem);

        _taskbarIcon = new TaskbarIcon { IconSource = new BitmapImage(new Uri("pack://application:,,,/src/Assets/tray.ico")), ContextMenu = menu };
        _taskbarIcon.TrayMouseDoubleClick += (_, _) => OpenMainWindow();
        // Creates the icon right away, because it is not part of any window's visual tree.
        _taskbarIcon.ForceCreate(false);

        // The state is shown before subscribing, so the header is set even if no change event ever
        // arrives.
        ShowState(_vpnConnectionManager.CurrentState);
        _vpnConnectionManager.StateChanged += OnStateChanged;
    }

    private static void OpenMainWindow() => ((App)Application.Current).ActivateMainWindow();

    private async Task ToggleConnectionAsync()
    {
        try
        {
            // Disconnecting falls into neither branch, so a click while disconnecting does
            // nothing.
            if (_vpnConnectionManager.CurrentState is ConnectionState.Connected or ConnectionState.Connecting or ConnectionState.Switching)
                await _vpnConnectionManager.DisconnectAsync();
            else if (_vpnConnectionManager.CurrentState is ConnectionState.Disconnected or ConnectionState.Error)
                await _vpnConnectionManager.ConnectAsync(null, false, false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Tray connect/disconnect failed");
        }
    }

    /// <summary>
    /// Invoke runs the update on the UI thread and blocks the thread that raised the event until
    /// the update is done.
    /// </summary>
    private void OnStateChanged(object? sender, ConnectionState state) =>
        Application.Current.Dispatcher.Invoke(() => ShowState(state));

    private void ShowState(ConnectionState state)
    {
        if (_taskbarIcon == null || _connectMenuItem == null) return;
        _taskbarIcon.ToolTipText = $"ZenroRia — {state}";
        _connectMenuItem.Header = state is ConnectionState.Connected or ConnectionState.Connecting or ConnectionState.Switching
            ? "Disconnect"
            : "Connect";
    }

    public void Dispose()
    {
        // Unsubscribing first stops a late state change from reaching a disposed icon; setting the
        // field to null lets Initialize build a new icon later.
        _vpnConnectionManager.StateChanged -= OnStateChanged;
        _taskbarIcon?.Dispose();
        _taskbarIcon = null;
    }
}
