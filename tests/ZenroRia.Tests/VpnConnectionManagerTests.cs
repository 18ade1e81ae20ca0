/*
 * Tests VpnConnectionManager signed in against the shared Backend program, with either a real
 * SingBoxRunner driving the SingBox program or FakeSingBox, whose log lines, exits and traffic the
 * tests raise by hand. State changes, each with the reconnect reason at that moment, and progress
 * messages are recorded in queues for assertions. The real-runner tests check the written
 * sing-box.json, geo switches and disconnects. The FakeSingBox tests check the reactions to server
 * verdicts, lost connections, refused tokens, self-exits and overlapping server picks.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services;
using ZenroRia.Core.Services.Auth;
using ZenroRia.Core.Services.Storage;
using ZenroRia.SingBox;

namespace ZenroRia.Tests;

/// <summary>
/// xUnit builds a new instance per test, so _config and the recorded queues are fresh each time,
/// while one BackendFixture serves every test in the class.
/// </summary>
public class VpnConnectionManagerTests : IClassFixture<BackendFixture>
{
    private readonly BackendFixture _backend;
    private readonly AppConfig _config = SingBoxRunnerTests.StubConfig();
    /// <summary>
    /// ReconnectReason is read as each state arrives, so a test can match a state with its reason.
    /// </summary>
    private readonly ConcurrentQueue<(ConnectionState State, string? Reason)> _states = new();
    private readonly ConcurrentQueue<string> _progress = new();
    /// <summary>
    /// Set by SignedInAsync and null until then.
    /// </summary>
    private TokenManager _tokens = null!;
    private DpapiSecureStorage _storage = null!;

    public VpnConnectionManagerTests(BackendFixture backend)
    {
        _backend = backend;
        // Points authentication at the shared Backend's URL.
        _config.AuthDomain = backend.Url;
    }

    private async Task<VpnConnectionManager> SignedInAsync(ISingBoxManager? singBox = null)
    {
        var (api, session, tokens, storage) = BackendTests.Connect(_config);
        (_tokens, _storage) = (tokens, storage);
        // Signs in with a new Guid string as the login argument before the manager is built.
        await session.StartSessionAsync((await api.GoogleLoginAsync(Guid.NewGuid().ToString()))!);
        // A singBox passed by the test replaces the real runner.
        var vpn = new VpnConnectionManager(singBox ?? new SingBoxRunner(_config, new ClashApiClient(_config), NullLoggerFactory.Instance),
            api, session, storage, _config, NullLogger<VpnConnectionManager>.Instance);
        vpn.StateChanged += (_, state) => _states.Enqueue((state, vpn.ReconnectReason));
        vpn.ProgressChanged += (_, message) => _progress.Enqueue(message);
        return vpn;
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Checks every 100 ms for up to 200 tries (about 20 s), then asserts once more, so a
        // timeout fails the test.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    private async Task<VpnConnectionManager> ConnectedAsync()
    {
        var vpn = await SignedInAsync();
        await vpn.ConnectAsync(null, false, false);
        await WaitUntil(() => vpn.CurrentState == ConnectionState.Connected);
        return vpn;
    }

    [Fact]
    public async Task ConnectWritesTheStoredSettingsAndReachesConnected()
    {
        var port = LoopbackServer.FreePort();
        var vpn = await SignedInAsync();
        // The assertions below expect these stored values in the written sing-box.json. The app
        // list must be trimmed, and the Clash API port must also be copied into _config.
        foreach (var (key, value) in new[] { ("kill_switch", "True"), ("dns_server", "9.9.9.9"), ("split_tunnel", "True"),
            ("split_tunnel_apps", " chrome.exe, steam.exe "), ("split_tunnel_mode", "exclude"), ("clash_api_port", port.ToString()), ("protocol", "tls") })
            await _storage.SetAsync(key, value);

        await vpn.ConnectAsync(null, false, false);
        await WaitUntil(() => vpn.CurrentState == ConnectionState.Connected);

        Assert.Equal(ConnectionState.Connecting, _states.First().State);
        Assert.Equal("lb1.test", vpn.ConnectedBackendIp);
        Assert.NotNull(vpn.CurrentSessionStartedAtUtc);
        Assert.Equal(port, _config.ClashApiPort);

        var written = JsonNode.Parse(File.ReadAllText(Path.Combine(_config.ConfigDirectory, "sing-box.json")))!;
        Assert.True((bool)written["inbounds"]![0]!["strict_route"]!);
        Assert.Equal("9.9.9.9", (string?)written["dns"]!["servers"]![0]!["server"]);
        var rule = written["route"]!["rules"]![0]!;
        Assert.Equal("""["chrome.exe","steam.exe"]""", rule["process_name"]!.ToJsonString());
        // With mode exclude, the listed apps' rule must go to direct while route.final stays
        // proxy.
        Assert.Equal(("direct", "proxy"), ((string?)rule["outbound"], (string?)written["route"]!["final"]));
        Assert.Equal($"127.0.0.1:{port}", (string?)written["experimental"]!["clash_api"]!["external_controller"]);
        var proxy = written["outbounds"]!.AsArray().Single(o => (string?)o!["tag"] == "proxy")!;
        Assert.Equal("selector", (string?)proxy["type"]);
        // Protocol tls must make the proxy selector point only at vless-lb-auto.
        Assert.Equal("""["vless-lb-auto"]""", proxy["outbounds"]!.ToJsonString());
        Assert.Equal(await _tokens.GetAccessTokenAsync(), (string?)written["outbounds"]![0]!["auth_token"]);
        await vpn.DisconnectAsync();
    }

    [Fact]
    public async Task SelectingAServerWhileConnectedSwitchesGeoAndKeepsTheSessionStart()
    {
        var vpn = await ConnectedAsync();
        var started = vpn.CurrentSessionStartedAtUtc;
        var connectedServer = new TaskCompletionSource<ServerInfo>();
        vpn.ConnectedServerChanged += (_, server) => connectedServer.TrySetResult(server);
        DateTime? switchRequestedAt = null;
        // Captures LastGeoSwitchRequestedAtUtc at the moment Switching is raised.
        vpn.StateChanged += (_, state) => { if (state == ConnectionState.Switching) switchRequestedAt = vpn.LastGeoSwitchRequestedAtUtc; };

        var germany = (await vpn.GetAvailableServersAsync()).Single(s => s.Id == "de");
        await vpn.SelectServerAsync(germany);

        Assert.Equal("de", (await connectedServer.Task.WaitAsync(TimeSpan.FromSeconds(20))).Id);
        await WaitUntil(() => vpn.CurrentState == ConnectionState.Connected);
        Assert.Contains((ConnectionState.Switching, "Switching to Germany…"), _states);
        Assert.NotNull(switchRequestedAt);
        // A geo switch must keep the session's start time.
        Assert.Equal(started, vpn.CurrentSessionStartedAtUtc);
        Assert.Equal("de", vpn.CurrentServer!.Id);
        Assert.Contains("\"geo\":\"de\"", File.ReadAllText(Path.Combine(_config.ConfigDirectory, "sing-box.json")));
        await vpn.DisconnectAsync();
    }

    [Fact]
    public async Task DisconnectStopsSingBox()
    {
        var vpn = await ConnectedAsync();

        await vpn.DisconnectAsync();

        Assert.Equal(ConnectionState.Disconnected, vpn.CurrentState);
        Assert.Null(vpn.ConnectedBackendIp);
        Assert.Null(vpn.CurrentSessionStartedAtUtc);
        using var probe = new TcpClient();
        // A refused connect to the Clash API port shows that the sing-box process has ended.
        await Assert.ThrowsAnyAsync<SocketException>(() => probe.ConnectAsync("127.0.0.1", _config.ClashApiPort));
    }

    /// <summary>
    /// Records every config it is started with and counts stops. StartAsync awaits Gate, so a test
    /// can hold a start pending. Print, Exit and Traffic raise the events on the calling thread.
    /// </summary>
    private sealed class FakeSingBox : ISingBoxManager
    {
        public ConcurrentQueue<string> Configs { get; } = new();
        public int Stops { get; private set; }
        public Task Gate { get; set; } = Task.CompletedTask;
        public event EventHandler<string>? LogLineReceived;
        public event EventHandler<int>? Exited;
        public event EventHandler<TrafficStats>? TrafficUpdated;

        public async Task StartAsync(string configJson)
        {
            Configs.Enqueue(configJson);
            await Gate;
        }

        public Task StopAsync()
        {
            Stops++;
            return Task.CompletedTask;
        }

        public void Print(string line) => LogLineReceived?.Invoke(this, line);
        public void Exit(int code) => Exited?.Invoke(this, code);
        public void Traffic(TrafficStats stats) => TrafficUpdated?.Invoke(this, stats);
    }

    private async Task<(VpnConnectionManager Vpn, FakeSingBox SingBox)> FakeConnectedAsync()
    {
        var singBox = new FakeSingBox();
        var vpn = await SignedInAsync(singBox);
        await vpn.ConnectAsync(null, false, false);
        // The assert follows directly, so the manager must reach Connected synchronously when this
        // line is printed.
        singBox.Print("INFO outbound/hysteria2-lb[hysteria2-lb-auto]: connected to backend (lb1.test)");
        Assert.Equal(ConnectionState.Connected, vpn.CurrentState);
        return (vpn, singBox);
    }

    [Fact]
    public async Task ServerVerdictsStopSingBoxWithAPlainMessage()
    {
        var (vpn, singBox) = await FakeConnectedAsync();

        // A device_limit verdict must end in Error with one stop, and the last progress message
        // must show active/limit as 3/3.
        singBox.Print("ERROR reject_reason: device_limit active=3 limit=3");

        Assert.Equal(ConnectionState.Error, vpn.CurrentState);
        Assert.Equal(1, singBox.Stops);
        Assert.Contains("3/3", _progress.Last());
    }

    [Fact]
    public async Task LostConnectionSwitchesAndTrafficIsRelayed()
    {
        var (vpn, singBox) = await FakeConnectedAsync();
        TrafficStats? relayed = null;
        vpn.TrafficUpdated += (_, stats) => relayed = stats;

        // The traffic update must be relayed unchanged, and the disconnect line must move the
        // state to Switching with a reconnect reason.
        singBox.Traffic(new TrafficStats(1, 2, 3, 4));
        singBox.Print("hysteria2 client disconnected");

        Assert.Equal(new TrafficStats(1, 2, 3, 4), relayed);
        Assert.Equal(ConnectionState.Switching, vpn.CurrentState);
        Assert.Equal("Connection lost — reconnecting…", vpn.ReconnectReason);
    }

    [Fact]
    public async Task RefusedTokenIsRefreshedOnceAndTheConnectionRetried()
    {
        var (vpn, singBox) = await FakeConnectedAsync();
        var firstToken = await _tokens.GetAccessTokenAsync();

        singBox.Print("ERROR outbound/hysteria2-lb[hysteria2-lb-auto]: authentication failed");
        // A first authentication failure must refresh the token and restart with a second config
        // carrying the new token.
        await WaitUntil(() => singBox.Configs.Count == 2);
        await Task.Delay(200); // the retry finishes after the restart

        var newToken = await _tokens.GetAccessTokenAsync();
        Assert.NotEqual(firstToken, newToken);
        Assert.Contains(newToken!, singBox.Configs.Last());
        Assert.Equal(ConnectionState.Switching, vpn.CurrentState);

        // A second failure after the refresh must go straight to Error with no third start.
        singBox.Print("ERROR outbound/hysteria2-lb[hysteria2-lb-auto]: authentication failed");
        Assert.Equal(ConnectionState.Error, vpn.CurrentState);
        Assert.Equal(2, singBox.Configs.Count);
    }

    [Fact]
    public async Task SingBoxExitingByItselfDuringASwitchIsAnErrorWithoutSwitchData()
    {
        var (vpn, singBox) = await FakeConnectedAsync();
        await vpn.SelectServerAsync(new ServerInfo { Id = "de", Name = "Germany" });
        Assert.NotNull(vpn.LastGeoSwitchRequestedAtUtc);

        // An exit the manager did not ask for during a switch must become Error and clear both the
        // reconnect reason and the switch time.
        singBox.Exit(3);

        Assert.Equal(ConnectionState.Error, vpn.CurrentState);
        Assert.Equal("sing-box stopped (exit code 3)", _progress.Last());
        Assert.Equal((null, null), (vpn.ReconnectReason, vpn.LastGeoSwitchRequestedAtUtc));
    }

    [Fact]
    public async Task DisconnectDuringASwitchStopsTheSingBoxItStarted()
    {
        var (vpn, singBox) = await FakeConnectedAsync();
        var gate = new TaskCompletionSource();
        singBox.Gate = gate.Task;
        var switching = vpn.SelectServerAsync(new ServerInfo { Id = "de", Name = "Germany" });
        // The second config shows that the switch's start is now held at Gate.
        await WaitUntil(() => singBox.Configs.Count == 2);

        await vpn.DisconnectAsync();
        gate.SetResult();
        await switching;

        // Two stops are expected: the disconnect's own, and one once the held start returns, so
        // nothing the switch started is left running.
        Assert.Equal(2, singBox.Stops);
        Assert.Equal(ConnectionState.Disconnected, vpn.CurrentState);
    }

    [Fact]
    public async Task QuickPicksStartOneAtATimeAndOnlyTheLastIsLeftStarted()
    {
        var (vpn, singBox) = await FakeConnectedAsync();
        var gate = new TaskCompletionSource();
        singBox.Gate = gate.Task;
        var germany = vpn.SelectServerAsync(new ServerInfo { Id = "de", Name = "Germany" });
        await WaitUntil(() => singBox.Configs.Count == 2);
        var netherlands = vpn.SelectServerAsync(new ServerInfo { Id = "nl", Name = "Netherlands" });
        var france = vpn.SelectServerAsync(new ServerInfo { Id = "fr", Name = "France" });
        // While the Germany start is held, the later picks must wait rather than start.
        await Task.Delay(300);
        Assert.Equal(2, singBox.Configs.Count);

        gate.SetResult();
        await Task.WhenAll(germany, netherlands, france);

        // After release, Netherlands is skipped and only France starts, giving three configs
        // (connect, Germany, France) and a single stop.
        Assert.Equal(3, singBox.Configs.Count);
        Assert.Contains("\"geo\":\"fr\"", singBox.Configs.Last());
        Assert.Equal(1, singBox.Stops);
    }

    [Fact]
    public async Task AutoChoiceOutlivesTheReportedGeoAndServersComeWithAFreshToken()
    {
        var (vpn, singBox) = await FakeConnectedAsync();
        ServerInfo? reported = null;
        vpn.ConnectedServerChanged += (_, server) => reported = server;

        singBox.Print("INFO[0001] outbound/hysteria2-lb[hysteria2-lb-auto]: connected GEO: de");
        await WaitUntil(() => reported != null);
        Assert.Equal("de", reported!.Id);
        // A geo reported in the log doesn't replace the auto choice, so CurrentServer stays null.
        Assert.Null(vpn.CurrentServer);

        var stale = (await _tokens.GetTokensAsync())!;
        // A token 30 s from expiry must be refreshed before the server list comes back.
        stale.ExpiresAt = DateTime.UtcNow.AddSeconds(30);
        await _tokens.SaveTokensAsync(stale);
        var servers = await vpn.GetAvailableServersAsync();
        Assert.NotEqual(stale.AccessToken, await _tokens.GetAccessTokenAsync());

        await vpn.SelectServerAsync(servers.Single(s => s.Id == "de"));
        await vpn.SelectServerAsync(servers.Single(s => s.Id == "auto"));
        Assert.Contains("\"geo\":\"auto\"", singBox.Configs.Last());
        // Choosing auto after de starts again, so there are three configs: connect, de and auto.
        Assert.Equal(3, singBox.Configs.Count);
    }
}
