/*
 * Drives one VPN connection through its states. ConnectAsync checks the token, turns the stored
 * settings into a sing-box JSON config and starts sing-box. From then on, state changes only
 * through sing-box output, which OnLogLineAsync maps to Connected, Switching, progress text, a
 * final FailAsync, or one token refresh and reconnect. A connect counter, bumped by every connect,
 * disconnect and failure, lets a slower connect see that it was superseded. Loading settings also
 * writes the Clash API port into the shared AppConfig that the sing-box side reads.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services.Api;
using ZenroRia.Core.Services.Auth;
using ZenroRia.Core.Services.Storage;

namespace ZenroRia.Core.Services;

/// <summary>
/// The VPN connection: builds the sing-box config from the stored settings, runs sing-box, and
/// turns its log lines into connection state, server and progress messages.
/// </summary>
public class VpnConnectionManager
{
    private readonly ISingBoxManager _singBox;
    private readonly IZenroRiaApi _api;
    private readonly SessionManager _sessionManager;
    private readonly ISecureStorage _storage;
    private readonly AppConfig _config;
    private readonly ILogger<VpnConnectionManager> _logger;
    /// <summary>
    /// Which sing-box lines reach the logger: "info" and "debug" pass all of them, "error" passes
    /// only error events, and any other value (such as "none" when logging is off) passes none.
    /// </summary>
    private string _logLevel = "info";
    /// <summary>
    /// Each ConnectAsync takes the next value; DisconnectAsync and FailAsync bump it, so an older
    /// connect that compares its copy knows it has lost.
    /// </summary>
    private int _connectAttempt;
    private readonly SemaphoreSlim _startGate = new(1, 1);
    /// <summary>
    /// Marks that a refused token was already refreshed, so a second refusal fails instead of
    /// looping. It is cleared by a fresh connect and by a successful connection.
    /// </summary>
    private bool _tokenRefreshed;
    /// <summary>
    /// Log lines are handled concurrently, so this stops the burst of auth errors from one refusal
    /// from starting more refreshes.
    /// </summary>
    private bool _refreshingToken;

    public event EventHandler<ConnectionState>? StateChanged;
    public event EventHandler<TrafficStats>? TrafficUpdated;
    public event EventHandler<ServerInfo>? ConnectedServerChanged;
    public event EventHandler<ServerInfo>? SelectedServerChanged;
    public event EventHandler<string>? ProgressChanged;

    public VpnConnectionManager(
        ISingBoxManager singBox,
        IZenroRiaApi api,
        SessionManager sessionManager,
        ISecureStorage storage,
        AppConfig config,
        ILogger<VpnConnectionManager> logger)
    {
        _singBox = singBox;
        _api = api;
        _sessionManager = sessionManager;
        _storage = storage;
        _config = config;
        _logger = logger;

        // An async handler returns at its first await, so the handling of successive lines can
        // overlap; nothing awaits this lambda, hence the catch.
        _singBox.LogLineReceived += async (_, line) =>
        {
            try { await OnLogLineAsync(line); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to handle sing-box line"); }
        };
        // Exited comes only for an end nobody asked for, so every such end is shown as an error.
        _singBox.Exited += (_, exitCode) =>
        {
            ProgressChanged?.Invoke(this, $"sing-box stopped (exit code {exitCode})");
            SetState(ConnectionState.Error);
        };
        _singBox.TrafficUpdated += (_, stats) => TrafficUpdated?.Invoke(this, stats);
    }

    public ConnectionState CurrentState { get; private set; } = ConnectionState.Disconnected;
    /// <summary>The selected server; null or an "auto" entry means automatic choice.</summary>
    public ServerInfo? CurrentServer { get; private set; }
    /// <summary>
    /// Kept through reconnects and switches so the session timer does not restart; cleared by a
    /// fresh connect and by disconnect.
    /// </summary>
    public DateTime? CurrentSessionStartedAtUtc { get; private set; }
    public string? ConnectedBackendIp { get; private set; }
    public string? ReconnectReason { get; private set; }
    public DateTime? LastGeoSwitchRequestedAtUtc { get; private set; }

    public async Task ConnectAsync(ServerInfo? server, bool isReconnect, bool isGeoSwitch)
    {
        // Example: two quick calls take 1 and 2; when the first reaches the gate the counter is
        // already 2, so it returns without starting sing-box.
        var attempt = ++_connectAttempt;
        // A null server keeps the previous choice, which the token retry relies on.
        if (server != null) CurrentServer = server;
        if (isReconnect || isGeoSwitch)
        {
            // Keeps a reason set beforehand, such as SelectServerAsync's switch text.
            ReconnectReason ??= "Reconnecting…";
            SetState(ConnectionState.Switching);
        }
        else
        {
            CurrentSessionStartedAtUtc = null;
            _tokenRefreshed = false;
            SetState(ConnectionState.Connecting);
        }

        try
        {
            Progress("Checking your session…");
            // Returns false when tokens are missing, when the server refused the refresh (which
            // has already signed out), and on a network error (which keeps the tokens).
            if (!await _sessionManager.EnsureFreshTokenAsync(TimeSpan.FromMinutes(5)))
            {
                Progress("Your session could not be refreshed.");
                SetState(ConnectionState.Error);
                return;
            }

            Progress("Loading settings…");
            var settings = await LoadSettingsAsync();
            var session = await _sessionManager.GetCurrentSessionAsync();
            // Starts run one at a time: each waits until the one before has returned and stopped its sing-box if superseded.
            await _startGate.WaitAsync();
            try
            {
                // A disconnect or newer connect while the session was checked or the gate awaited wins over this connect.
                if (attempt != _connectAttempt) return;

                Progress("Starting sing-box…");
                // Missing tokens give an empty auth_token rather than an exception.
                await _singBox.StartAsync(BuildSingBoxConfig(settings, session?.Tokens?.AccessToken ?? ""));
                // A disconnect before StartAsync launched sing-box stopped nothing and a newer connect waits, so a superseded one stops its own sing-box.
                if (attempt != _connectAttempt)
                {
                    await _singBox.StopAsync();
                    return;
                }
            }
            finally { _startGate.Release(); }
            // Reaching a server is reported later through log lines, so the state stays Connecting
            // or Switching here.
            Progress("Looking for a server…");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start the VPN");
            Progress(ex.Message);
            SetState(ConnectionState.Error);
        }
    }

    public async Task DisconnectAsync()
    {
        _connectAttempt++;
        SetState(ConnectionState.Disconnecting);
        await _singBox.StopAsync();
        ConnectedBackendIp = null;
        CurrentSessionStartedAtUtc = null;
        ReconnectReason = null;
        LastGeoSwitchRequestedAtUtc = null;
        SetState(ConnectionState.Disconnected);
    }

    public async Task SelectServerAsync(ServerInfo server)
    {
        CurrentServer = server;
        SelectedServerChanged?.Invoke(this, server);
        // When idle or in Error, only the selection changes, and the next connect uses it.
        if (CurrentState is ConnectionState.Connecting or ConnectionState.Connected or ConnectionState.Switching)
        {
            ReconnectReason = $"Switching to {server.Name}…";
            LastGeoSwitchRequestedAtUtc = DateTime.UtcNow;
            await ConnectAsync(server, false, true);
        }
    }

    public Task<UserSession?> GetSessionAsync() => _sessionManager.GetCurrentSessionAsync();

    public async Task<List<ServerInfo>> GetAvailableServersAsync()
    {
        // The refresh result is ignored, so the request is sent even when the refresh failed.
        await _sessionManager.EnsureFreshTokenAsync(TimeSpan.FromMinutes(1));
        return await _api.GetServersAsync();
    }

    private async Task OnLogLineAsync(string line)
    {
        var result = SingBoxLogParser.Classify(line);
        // Lines are logged with their ANSI codes removed.
        if (_logLevel is "info" or "debug" || (_logLevel == "error" && result.Event >= SingBoxLogEvent.DiscoveryFailure))
            _logger.LogInformation("sing-box: {Line}", SingBoxLogParser.StripAnsi(line));

        switch (result.Event)
        {
            case SingBoxLogEvent.Hysteria2Connected:
                // A Hysteria2 connection ends any reconnect: the reason, the switch time and the
                // token-retry mark are all cleared.
                ConnectedBackendIp = result.Address;
                CurrentSessionStartedAtUtc ??= DateTime.UtcNow;
                ReconnectReason = null;
                LastGeoSwitchRequestedAtUtc = null;
                _tokenRefreshed = false;
                SetState(ConnectionState.Connected);
                break;

            // Both sides are normalized to lower-case two-letter codes before matching; each such
            // line fetches the server list, and when nothing matches no event is raised.
            case SingBoxLogEvent.ConnectedGeo when result.Geo != null:
                var geo = GeoNormalizer.ToAlpha2Lower(result.Geo);
                var server = (await GetAvailableServersAsync()).FirstOrDefault(s => GeoNormalizer.ToAlpha2Lower(s.Id) == geo);
                if (server != null) ConnectedServerChanged?.Invoke(this, server);
                break;

            case SingBoxLogEvent.DiscoveryBackendFound:
                Progress($"Found server {result.Address}…");
                break;

            // Only a drop from Connected counts as a lost connection; during a connect or switch
            // this line is ignored.
            case SingBoxLogEvent.Hysteria2Disconnected when CurrentState == ConnectionState.Connected:
                ReconnectReason = "Connection lost — reconnecting…";
                SetState(ConnectionState.Switching);
                break;

            // Account refusals are final: FailAsync stops sing-box and leaves the state at Error
            // with the message.
            case SingBoxLogEvent.DeviceLimit:
                await FailAsync($"Device limit reached ({result.Active}/{result.Limit} devices). Disconnect another device and try again.");
                break;
            case SingBoxLogEvent.DeviceBlocked:
                await FailAsync("This device has been blocked.");
                break;
            case SingBoxLogEvent.QuotaExceeded:
                await FailAsync("Your data limit has been reached.");
                break;
            case SingBoxLogEvent.SubscriptionExpired:
                await FailAsync("Your subscription has expired.");
                break;
            case SingBoxLogEvent.AccountSuspended:
                await FailAsync("Your account has been suspended.");
                break;
            case SingBoxLogEvent.SessionKicked:
                await FailAsync("This session was taken over by another device.");
                break;

            case SingBoxLogEvent.RuntimeAuthSessionFailure or SingBoxLogEvent.AuthFailed
                or SingBoxLogEvent.DialAuthFailed or SingBoxLogEvent.HmacError:
                await RetryWithFreshTokenAsync();
                break;

            // During a connect or switch these only update the progress text and leave the state
            // unchanged; in other states they are ignored.
            case SingBoxLogEvent.DiscoveryFailure or SingBoxLogEvent.TlsError or SingBoxLogEvent.ConnectionRefused
                or SingBoxLogEvent.TimestampError or SingBoxLogEvent.GenericError
                when CurrentState is ConnectionState.Connecting or ConnectionState.Switching:
                var reason = result.ErrorReason ?? "Connection error";
                var target = SingBoxLogParser.IsNetworkRelatedFailure(line) ? SingBoxLogParser.ExtractDialTargetAddress(line) : null;
                Progress(target != null ? $"Cannot reach {target}: {reason}" : reason);
                break;
        }
    }

    /// <summary>
    /// sing-box refused the token: refresh it once and reconnect. Lines that arrive while that
    /// runs belong to the same refusal.
    /// </summary>
    private async Task RetryWithFreshTokenAsync()
    {
        if (_refreshingToken) return;
        // The token was already refreshed since the last connection, so the new token was refused
        // too.
        if (_tokenRefreshed)
        {
            await FailAsync("Authentication failed. Please sign in again.");
            return;
        }

        // Set before the first await so that concurrent lines see them; the reconnect passes
        // isReconnect, which does not clear _tokenRefreshed.
        _refreshingToken = _tokenRefreshed = true;
        try
        {
            // No token is valid for TimeSpan.MaxValue, so this always refreshes.
            if (!await _sessionManager.EnsureFreshTokenAsync(TimeSpan.MaxValue))
                await FailAsync("Authentication failed. Please sign in again.");
            else
                await ConnectAsync(null, true, false);
        }
        finally
        {
            _refreshingToken = false;
        }
    }

    private async Task FailAsync(string message)
    {
        // Bumped first so that a connect in flight does not restart sing-box after the failure.
        _connectAttempt++;
        // StopAsync raises no Exited, so the exit-code message cannot replace this one.
        await _singBox.StopAsync();
        Progress(message);
        SetState(ConnectionState.Error);
    }

    private void Progress(string message)
    {
        _logger.LogInformation("VPN: {Message}", message);
        ProgressChanged?.Invoke(this, message);
    }

    private void SetState(ConnectionState state)
    {
        CurrentState = state;
        // A failed connect or switch leaves nothing for a later reconnect to show or time.
        if (state == ConnectionState.Error) (ReconnectReason, LastGeoSwitchRequestedAtUtc) = (null, null);
        StateChanged?.Invoke(this, state);
    }

    /// <summary>
    /// The settings AppSettingsViewModel stores; an absent key keeps VpnSettings' default.
    /// </summary>
    private async Task<VpnSettings> LoadSettingsAsync()
    {
        // VLESS options are not read from storage here, so they keep VpnSettings' defaults.
        var settings = new VpnSettings();
        settings.Protocol = await _storage.GetAsync("protocol") ?? settings.Protocol;
        settings.TunMode = await _storage.GetAsync("tun_mode") ?? settings.TunMode;
        settings.EnableKillSwitch = await GetBoolAsync("kill_switch", settings.EnableKillSwitch);
        settings.AllowLan = await GetBoolAsync("allow_lan", settings.AllowLan);
        settings.DnsServer = await _storage.GetAsync("dns_server") ?? settings.DnsServer;
        settings.EnableSplitTunnel = await GetBoolAsync("split_tunnel", settings.EnableSplitTunnel);
        settings.SplitTunnelApps = await _storage.GetAsync("split_tunnel_apps") ?? settings.SplitTunnelApps;
        settings.SplitTunnelMode = await _storage.GetAsync("split_tunnel_mode") ?? settings.SplitTunnelMode;
        settings.LogLevel = await _storage.GetAsync("log_level") ?? settings.LogLevel;
        // Logging defaults to on; enable_logging set to "false" silences sing-box lines whatever
        // log_level says.
        _logLevel = await GetBoolAsync("enable_logging", true) ? settings.LogLevel : "none";

        // AppConfig is shared, so the config built next, the Clash API client and the runner's
        // port probe all use this port; a missing or non-numeric value keeps the current one.
        if (int.TryParse(await _storage.GetAsync("clash_api_port"), out var port))
            _config.ClashApiPort = port;
        return settings;
    }

    private async Task<bool> GetBoolAsync(string key, bool defaultValue)
    {
        var value = await _storage.GetAsync(key);
        // A value that does not parse counts as false, not as the default: "yes" gives false,
        // while an absent key gives defaultValue.
        return value != null ? bool.TryParse(value, out var result) && result : defaultValue;
    }

    private string BuildSingBoxConfig(VpnSettings settings, string accessToken)
    {
        // An empty or missing id means automatic choice, sent as geo "auto".
        var geo = string.IsNullOrEmpty(CurrentServer?.Id) ? "auto" : CurrentServer.Id;
        // Both load-balanced outbounds share the domains, discovery port, token and geo; only
        // their type and tag differ.
        JsonObject LbOutbound(string type, string tag) => new()
        {
            ["type"] = type,
            ["tag"] = tag,
            ["servers"] = new JsonArray([.. _config.LbDomains.Select(d => JsonValue.Create(d))]),
            ["discovery_port"] = _config.DiscoveryPort,
            ["auth_token"] = accessToken,
            ["geo"] = geo,
        };

        var vless = LbOutbound("vless-lb", "vless-lb-auto");
        // Empty VLESS options leave their keys out; a path is only written inside a transport.
        if (settings.VlessFlow != "") vless["flow"] = settings.VlessFlow;
        if (settings.VlessFingerprint != "")
            vless["tls"] = new JsonObject { ["enabled"] = true, ["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = settings.VlessFingerprint } };
        if (settings.VlessTransportType != "")
        {
            vless["transport"] = new JsonObject { ["type"] = settings.VlessTransportType };
            if (settings.VlessTransportPath != "") vless["transport"]!["path"] = settings.VlessTransportPath;
        }

        // These tags must match the LbOutbound tags: "tls" pins VLESS, "wireguard" pins Hysteria2,
        // and anything else lets urltest pick between both.
        var proxy = settings.Protocol switch
        {
            "tls" => new JsonObject { ["type"] = "selector", ["tag"] = "proxy", ["outbounds"] = new JsonArray("vless-lb-auto") },
            "wireguard" => new JsonObject { ["type"] = "selector", ["tag"] = "proxy", ["outbounds"] = new JsonArray("hysteria2-lb-auto") },
            _ => new JsonObject { ["type"] = "urltest", ["tag"] = "proxy", ["outbounds"] = new JsonArray("hysteria2-lb-auto", "vless-lb-auto") },
        };

        var inbound = settings.TunMode == "proxy"
            ? new JsonObject { ["type"] = "mixed", ["tag"] = "mixed-in", ["listen"] = "127.0.0.1", ["listen_port"] = 2080, ["set_system_proxy"] = true }
            : new JsonObject { ["type"] = "tun", ["tag"] = "tun-in", ["auto_route"] = true, ["strict_route"] = settings.EnableKillSwitch };

        var rules = new JsonArray();
        if (settings.AllowLan)
            rules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" });
        var final = "proxy";
        // For example, "a.exe, ,b.exe" gives ["a.exe", "b.exe"]; when no names are left, no split
        // rule is added even if split tunnelling is enabled.
        var apps = settings.SplitTunnelApps.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (settings.EnableSplitTunnel && apps.Length > 0)
        {
            // Include mode sends the listed apps to the proxy and everything else direct via
            // final; any other mode sends the listed apps direct and the rest to the proxy.
            var include = settings.SplitTunnelMode == "include";
            rules.Add(new JsonObject
            {
                ["process_name"] = new JsonArray([.. apps.Select(a => JsonValue.Create(a))]),
                ["outbound"] = include ? "proxy" : "direct",
            });
            if (include) final = "direct";
        }

        // Only "debug" reaches sing-box as is; other levels, "error" included, run sing-box at
        // info and OnLogLineAsync does the filtering. The Clash API listens on loopback with the
        // port and secret that ClashApiClient uses.
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = settings.LogLevel == "debug" ? "debug" : "info" },
            ["dns"] = new JsonObject { ["servers"] = new JsonArray(new JsonObject { ["type"] = "udp", ["tag"] = "dns", ["server"] = settings.DnsServer }) },
            ["inbounds"] = new JsonArray(inbound),
            ["outbounds"] = new JsonArray(
                LbOutbound("hysteria2-lb", "hysteria2-lb-auto"), vless, proxy,
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject { ["rules"] = rules, ["final"] = final },
            ["experimental"] = new JsonObject
            {
                ["clash_api"] = new JsonObject
                {
                    ["external_controller"] = $"127.0.0.1:{_config.ClashApiPort}",
                    ["secret"] = _config.ClashApiSecret,
                },
            },
        };
        return config.ToJsonString();
    }
}
