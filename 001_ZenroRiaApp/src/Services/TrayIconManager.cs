using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using H.NotifyIcon;
using Serilog;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services;

namespace ZenroRia.App.Services;

/// <summary>
/// The notification-area icon: its tooltip shows the connection state, its menu opens the main
/// window, connects or disconnects, and exits. No icon art ships, so the icon is a plain square
/// drawn in code.
/// </summary>
public class TrayIconManager : IDisposable
{
    private readonly VpnConnectionManager _vpnConnectionManager;
    private TaskbarIcon? _taskbarIcon;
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
        _connectMenuItem.Click += async (_, _) => await ToggleConnectionAsync();
        var exitMenuItem = new MenuItem { Header = "Exit" };
        exitMenuItem.Click += (_, _) => Application.Current.Shutdown();

        var menu = new ContextMenu();
        menu.Items.Add(openMenuItem);
        menu.Items.Add(_connectMenuItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(exitMenuItem);

        _taskbarIcon = new TaskbarIcon { IconSource = CreatePlaceholderIcon(), ContextMenu = menu };
        _taskbarIcon.TrayMouseDoubleClick += (_, _) => OpenMainWindow();
        _taskbarIcon.ForceCreate(false);

        ShowState(_vpnConnectionManager.CurrentState);
        _vpnConnectionManager.StateChanged += OnStateChanged;
    }

    private static void OpenMainWindow() => ((App)Application.Current).ActivateMainWindow();

    private async Task ToggleConnectionAsync()
    {
        try
        {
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

    /// <summary>A 16×16 square in the app's accent colour.</summary>
    private static BitmapSource CreatePlaceholderIcon()
    {
        const int size = 16;
        var pixels = new byte[size * size * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = 0xF7;     // blue
            pixels[i + 1] = 0xC3; // green
            pixels[i + 2] = 0x4F; // red
            pixels[i + 3] = 0xFF; // alpha
        }
        var icon = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, pixels, size * 4);
        icon.Freeze();
        return icon;
    }

    public void Dispose()
    {
        _vpnConnectionManager.StateChanged -= OnStateChanged;
        _taskbarIcon?.Dispose();
        _taskbarIcon = null;
    }
}
