/*
 * Runs a real SingBoxRunner against the SingBox program built from stubs/. It checks that log
 * lines and traffic reach the runner's events, that a stop from the caller ends the process
 * without raising Exited, that a stop racing a launch still ends the launched process, and that a
 * process ending on its own reports its exit code. A refused TCP connect to the Clash API port is
 * how the tests tell that the process is gone.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services;
using ZenroRia.SingBox;

namespace ZenroRia.Tests;

public class SingBoxRunnerTests
{
    /// <summary>
    /// VpnConnectionManagerTests uses this too. Each call makes a new temp data directory and takes
    /// a free loopback port, so tests share no files or ports.
    /// </summary>
    public static AppConfig StubConfig()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        return new AppConfig
        {
            SingBoxPath = StubProcess.BuiltFile("SingBox", "sing-box"),
            DataDirectory = dir,
            ConfigDirectory = Path.Combine(dir, "config"),
            ClashApiPort = LoopbackServer.FreePort(),
            ClashApiSecret = "clash-secret",
            LbDomains = ["lb1.test"],
            AuthBackupDomains = [],
        };
    }

    [Fact]
    public async Task RunsSingBoxRelaysLinesAndTrafficAndStopsWithoutExited()
    {
        var config = StubConfig();
        var runner = new SingBoxRunner(config, new ClashApiClient(config), NullLoggerFactory.Instance);
        var lines = new BlockingCollection<string>();
        var traffic = new TaskCompletionSource<TrafficStats>();
        var exited = false;
        runner.LogLineReceived += (_, line) => lines.Add(line);
        runner.TrafficUpdated += (_, stats) => traffic.TrySetResult(stats);
        runner.Exited += (_, _) => exited = true;

        await runner.StartAsync($$$"""
            {"experimental":{"clash_api":{"external_controller":"127.0.0.1:{{{config.ClashApiPort}}}","secret":"clash-secret"}},
             "outbounds":[{"type":"hysteria2-lb","tag":"hysteria2-lb-auto","servers":["lb1.test"],"geo":"de"}]}
            """);

        SingBoxLogResult? result = null;
        // Lines other than the connect line are skipped. Each wait is capped at 20 s, so a silent
        // process fails the test instead of hanging it.
        while (result?.Event != SingBoxLogEvent.Hysteria2Connected)
        {
            Assert.True(lines.TryTake(out var line, TimeSpan.FromSeconds(20)), "no connected line");
            result = SingBoxLogParser.Classify(line);
        }
        Assert.Equal("lb1.test", result.Address);
        Assert.True(File.Exists(Path.Combine(config.ConfigDirectory, "sing-box.json")));
        // The first traffic update must be all zeros.
        Assert.Equal(new TrafficStats(0, 0, 0, 0), await traffic.Task.WaitAsync(TimeSpan.FromSeconds(20)));

        await runner.StopAsync();
        // Gives a wrongly raised Exited time to arrive before checking that it stayed false.
        await Task.Delay(300);
        Assert.False(exited);
        using var probe = new TcpClient();
        await Assert.ThrowsAnyAsync<SocketException>(() => probe.ConnectAsync("127.0.0.1", config.ClashApiPort));
        // A second stop after the process is gone must not throw.
        await runner.StopAsync();
    }

    [Fact]
    public async Task StopDuringTheLaunchStopsTheLaunchedSingBox()
    {
        var config = StubConfig();
        var runner = new SingBoxRunner(config, new ClashApiClient(config), NullLoggerFactory.Instance);
        var configPath = Path.Combine(config.ConfigDirectory, "sing-box.json");
        var json = $$$"""{"experimental":{"clash_api":{"external_controller":"127.0.0.1:{{{config.ClashApiPort}}}","secret":"clash-secret"}},"outbounds":[]}""";

        for (var round = 0; round < 6; round++)
        {
            // Deleting the file makes its reappearance the sign that this round's StartAsync has
            // written the config and is launching.
            if (File.Exists(configPath)) File.Delete(configPath);
            var start = Task.Run(() => runner.StartAsync(json));
            while (!File.Exists(configPath)) Thread.SpinWait(10);
            var wait = System.Diagnostics.Stopwatch.StartNew();
            while (wait.Elapsed.TotalMicroseconds < 300 + 500 * round) Thread.SpinWait(10);
            await runner.StopAsync();
            await start;
            // A superseded connect in VpnConnectionManager stops again once StartAsync has returned.
            await runner.StopAsync();

            // Gives the launched process a second to exit before the port must refuse connections.
            await Task.Delay(1000);
            using var probe = new TcpClient();
            await Assert.ThrowsAnyAsync<SocketException>(() => probe.ConnectAsync("127.0.0.1", config.ClashApiPort));
        }
    }

    [Fact]
    public async Task SingBoxEndingByItselfRaisesExitedWithItsCode()
    {
        var config = StubConfig();
        var runner = new SingBoxRunner(config, new ClashApiClient(config), NullLoggerFactory.Instance);
        var exited = new TaskCompletionSource<int>();
        runner.Exited += (_, code) => exited.TrySetResult(code);

        // Invalid JSON makes the process end on its own with exit code 1.
        await runner.StartAsync("{ not json");

        Assert.Equal(1, await exited.Task.WaitAsync(TimeSpan.FromSeconds(20)));
    }
}
