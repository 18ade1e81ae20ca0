/*
 * Backs a settings screen where each preference is an observable property, loaded from and saved
 * to an ISecureStorage key-value store under fixed string keys. LoadSettingsAsync reads every key
 * and substitutes a default when the key is absent. SaveSettingsAsync writes every value back as a
 * string, then syncs the Windows per-user startup entry with LaunchAtStartup. ResetSettingsAsync
 * restores the defaults and goes through the same save path. Defaults are written in three places
 * (field initializers, load calls, reset method), and all three must agree.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ZenroRia.Core.Services.Storage;

namespace ZenroRia.App.ViewModels;

/// <summary>
/// Settings ViewModel for app preferences and configuration.
/// </summary>
public partial class AppSettingsViewModel : ObservableObject
{
    private readonly ISecureStorage _secureStorage;

    /// <summary>
    /// The generator turns each such field into a public property, here LaunchAtStartup, that
    /// raises change notifications the view binds to.
    /// </summary>
    [ObservableProperty]
    private bool _launchAtStartup;

    [ObservableProperty]
    private bool _minimizeToTray = true;

    [ObservableProperty]
    private bool _autoConnect;

    [ObservableProperty]
    private string _selectedProtocol = "auto";

    [ObservableProperty]
    private string _selectedTunMode = "tun";

    [ObservableProperty]
    private bool _enableKillSwitch;

    [ObservableProperty]
    private bool _allowLan;

    [ObservableProperty]
    private string _dnsServer = "1.1.1.1";

    [ObservableProperty]
    private bool _enableSplitTunnel;

    [ObservableProperty]
    private string _splitTunnelApps = "";

    [ObservableProperty]
    private string _splitTunnelMode = "exclude";

    [ObservableProperty]
    private int _clashApiPort = 9090;

    [ObservableProperty]
    private bool _enableLogging = true;

    [ObservableProperty]
    private string _logLevel = "info";

    [ObservableProperty]
    private string _appVersion = "";

    [ObservableProperty]
    private string _singBoxVersion = "";

    [ObservableProperty]
    private string _statusMessage = "";

    public AppSettingsViewModel(ISecureStorage secureStorage)
    {
        _secureStorage = secureStorage;
    }

    [RelayCommand]
    private async Task LoadSettingsAsync()
    {
        // Keys are read one at a time in this order, and each setter notifies as it lands, so a
        // bound view updates field by field.
        LaunchAtStartup = await GetBoolSettingAsync("launch_at_startup", false);
        MinimizeToTray = await GetBoolSettingAsync("minimize_to_tray", true);
        AutoConnect = await GetBoolSettingAsync("auto_connect", false);
        SelectedProtocol = await GetStringSettingAsync("protocol", "auto");
        SelectedTunMode = await GetStringSettingAsync("tun_mode", "tun");
        EnableKillSwitch = await GetBoolSettingAsync("kill_switch", false);
        AllowLan = await GetBoolSettingAsync("allow_lan", false);
        DnsServer = await GetStringSettingAsync("dns_server", "1.1.1.1");
        EnableSplitTunnel = await GetBoolSettingAsync("split_tunnel", false);
        SplitTunnelApps = await GetStringSettingAsync("split_tunnel_apps", "");
        SplitTunnelMode = await GetStringSettingAsync("split_tunnel_mode", "exclude");

        // The port is stored as text; an absent key gives "9090", and an unparsable value such as
        // "abc" also falls back to 9090.
        var port = await GetStringSettingAsync("clash_api_port", "9090");
        ClashApiPort = int.TryParse(port, out var p) ? p : 9090;

        EnableLogging = await GetBoolSettingAsync("enable_logging", true);
        LogLevel = await GetStringSettingAsync("log_level", "info");

        const string buildVersion = "0.4.6-rc.1";
        AppVersion = string.IsNullOrEmpty(buildVersion)
            ? typeof(AppSettingsViewModel).Assembly.GetName().Version?.ToString() ?? "0.3.6"
            : buildVersion;
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        // Booleans are saved through ToString as "True" or "False", which bool.TryParse reads back
        // case-insensitively on load.
        await _secureStorage.SetAsync("launch_at_startup", LaunchAtStartup.ToString());
        await _secureStorage.SetAsync("minimize_to_tray", MinimizeToTray.ToString());
        await _secureStorage.SetAsync("auto_connect", AutoConnect.ToString());
        await _secureStorage.SetAsync("protocol", SelectedProtocol);
        await _secureStorage.SetAsync("tun_mode", SelectedTunMode);
        await _secureStorage.SetAsync("kill_switch", EnableKillSwitch.ToString());
        await _secureStorage.SetAsync("allow_lan", AllowLan.ToString());
        await _secureStorage.SetAsync("dns_server", DnsServer);
        await _secureStorage.SetAsync("split_tunnel", EnableSplitTunnel.ToString());
        await _secureStorage.SetAsync("split_tunnel_apps", SplitTunnelApps);
        await _secureStorage.SetAsync("split_tunnel_mode", SplitTunnelMode);
        await _secureStorage.SetAsync("clash_api_port", ClashApiPort.ToString());
        await _secureStorage.SetAsync("enable_logging", EnableLogging.ToString());
        await _secureStorage.SetAsync("log_level", LogLevel);

        // This runs after the storage writes, so the startup entry follows the value just saved;
        // registry failures are swallowed and do not stop the success message.
        UpdateStartupRegistration(LaunchAtStartup);

        StatusMessage = "Settings saved";
    }

    [RelayCommand]
    private void OpenLogsFolder()
    {
        var logsPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenroRia", "logs");

        // Creates the folder if missing so the shell has something to open; it does nothing when
        // the folder exists.
        System.IO.Directory.CreateDirectory(logsPath);

        // UseShellExecute hands the directory path to the shell, which opens it in the default
        // file browser instead of trying to run it.
        Process.Start(new ProcessStartInfo
        {
            FileName = logsPath,
            UseShellExecute = true
        });
    }

    [RelayCommand]
    private async Task ResetSettingsAsync()
    {
        LaunchAtStartup = false;
        MinimizeToTray = true;
        AutoConnect = false;
        SelectedProtocol = "auto";
        SelectedTunMode = "tun";
        EnableKillSwitch = false;
        AllowLan = false;
        DnsServer = "1.1.1.1";
        EnableSplitTunnel = false;
        SplitTunnelApps = "";
        SplitTunnelMode = "exclude";
        ClashApiPort = 9090;
        EnableLogging = true;
        LogLevel = "info";

        // Saving also deletes the startup entry because LaunchAtStartup is now false; the
        // "Settings saved" message it sets is replaced on the next line.
        await SaveSettingsAsync();
        StatusMessage = "Settings reset to defaults";
    }

    private async Task<bool> GetBoolSettingAsync(string key, bool defaultValue)
    {
        var value = await _secureStorage.GetAsync(key);
        // A missing key yields the default, but a stored value that does not parse yields false:
        // "yes" under minimize_to_tray loads as false despite its true default.
        return value != null ? bool.TryParse(value, out var result) && result : defaultValue;
    }

    private async Task<string> GetStringSettingAsync(string key, string defaultValue)
    {
        // Only an absent (null) value falls back; a stored empty string is returned as is.
        return await _secureStorage.GetAsync(key) ?? defaultValue;
    }

    private static void UpdateStartupRegistration(bool enable)
    {
        try
        {
            // Opens the per-user Run key for writing; Windows starts each value there at login. A
            // null key leaves everything unchanged.
            using var key = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);

            if (key is null)
                return;

            if (enable)
            {
                // The path is quoted so spaces survive; with no known process path, nothing is
                // written.
                var exePath = Environment.ProcessPath ?? "";
                if (!string.IsNullOrEmpty(exePath))
                {
                    // Autostart launches minimized instead of opening a window right after login.
                    key.SetValue("ZenroRia", $"\"{exePath}\" --minimized");
                }
            }
            else
            {
                // Passing false makes a missing value a no-op instead of an exception.
                key.DeleteValue("ZenroRia", false);
            }
        }
        catch
        {
            // ignore registry errors
        }
    }
}
