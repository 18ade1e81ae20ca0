/*
 * Fills the server list from the connection manager, marks the server that is currently chosen,
 * and lets the user pick another. Picking updates the marks locally before the manager is asked,
 * so the row shows as chosen while SelectServerAsync is running and also if it fails. Only a
 * successful selection raises NavigateToHomeRequested.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using ZenroRia.Core.Services;

namespace ZenroRia.App.ViewModels;

/// <summary>
/// The server list: picking a server selects it (a geo switch while connected) and returns Home.
/// </summary>
public partial class ServersViewModel : ObservableObject
{
    private readonly VpnConnectionManager _vpnConnectionManager;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = "";

    public ServersViewModel(VpnConnectionManager vpnConnectionManager)
    {
        _vpnConnectionManager = vpnConnectionManager;
    }

    public ObservableCollection<VpnServerListItem> Servers { get; } = new();

    public event EventHandler? NavigateToHomeRequested;

    [RelayCommand]
    private async Task LoadServersAsync()
    {
        IsLoading = true;
        ErrorMessage = "";
        try
        {
            var servers = await _vpnConnectionManager.GetAvailableServersAsync();
            // The list is cleared only after the fetch has succeeded, so a failed reload keeps the
            // old list.
            Servers.Clear();
            foreach (var server in servers)
                Servers.Add(new VpnServerListItem(server) { IsSelected = server.Id == _vpnConnectionManager.CurrentServer?.Id });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load servers");
            ErrorMessage = $"Failed to load servers: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SelectServerAsync(VpnServerListItem item)
    {
        // Compares rows by reference, so only the row that was clicked ends up marked.
        foreach (var server in Servers)
            server.IsSelected = server == item;
        try
        {
            await _vpnConnectionManager.SelectServerAsync(item.Server);
            NavigateToHomeRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to select server {ServerId}", item.Server.Id);
            ErrorMessage = $"Failed to select {item.Server.Name}: {ex.Message}";
        }
    }
}
