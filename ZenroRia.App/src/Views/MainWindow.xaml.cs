/*
 * The signed-in main window: it may auto-connect when created, and it hides to the tray instead of
 * closing unless the stored setting says otherwise. On logout it disconnects, shows a login window
 * and closes for real. ForceClose is the only way past the hide in OnClosing, and _closed stops
 * the asynchronous close path from acting on a window that closed while the setting was being
 * read. Closing also disposes the view model.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using ZenroRia.App.ViewModels;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services;
using ZenroRia.Core.Services.Storage;

namespace ZenroRia.App.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly VpnConnectionManager _vpnConnectionManager;
    private readonly ISecureStorage _secureStorage;
    /// <summary>
    /// Set by ForceClose so that the next OnClosing lets the close go through.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Set on Closed; checked after the await in OnClosing.
    /// </summary>
    private bool _closed;

    public MainWindow(MainViewModel viewModel, VpnConnectionManager vpnConnectionManager, ISecureStorage secureStorage)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        _vpnConnectionManager = vpnConnectionManager;
        _secureStorage = secureStorage;

        _viewModel.LogoutRequested += OnLogoutRequested;
        // Only a change to visible notifies the view model; hiding does not.
        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue) _viewModel.NotifyWindowVisibilityChanged();
        };
        Closed += (_, _) =>
        {
            _closed = true;
            _viewModel.LogoutRequested -= OnLogoutRequested;
            _viewModel.Dispose();
        };

        // Not awaited, since a constructor cannot await; AutoConnectAsync catches its own errors.
        _ = AutoConnectAsync();
    }

    /// <summary>Closes the window for real, without hiding it to the tray.</summary>
    public void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_forceClose) return;

        // The setting is read asynchronously, so the close is held back and then either hidden
        // to the tray or done for real once this close has returned.
        e.Cancel = true;
        var minimizeToTray = await _secureStorage.GetAsync("minimize_to_tray");
        if (_closed) return;
        // A missing setting counts as true, so by default closing hides the window to the tray; an
        // unparsable value such as "yes" closes it for real.
        if (minimizeToTray == null || (bool.TryParse(minimizeToTray, out var minimize) && minimize))
            Hide();
        else
            _ = Dispatcher.InvokeAsync(ForceClose);
    }

    private async Task AutoConnectAsync()
    {
        try
        {
            // Only a stored "true" (in any letter case) turns this on, and only from Disconnected;
            // a connection that is running or being set up is left alone.
            if (bool.TryParse(await _secureStorage.GetAsync("auto_connect"), out var autoConnect) && autoConnect &&
                _vpnConnectionManager.CurrentState == ConnectionState.Disconnected)
            {
                Log.Information("Auto-connect on start");
                await _vpnConnectionManager.ConnectAsync(null, false, false);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Auto-connect failed");
        }
    }

    private async void OnLogoutRequested(object? sender, EventArgs e)
    {
        // A failed disconnect is only logged, so logout still continues.
        try
        {
            await _vpnConnectionManager.DisconnectAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to disconnect on logout");
        }
        // The login window is shown before ForceClose, so it is already up when this window goes
        // away.
        App.Services.GetRequiredService<LoginWindow>().Show();
        ForceClose();
    }
}
