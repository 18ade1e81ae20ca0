/*
 * Checks TrafficMonitor against a LoopbackServer acting as the Clash API. Streamed /traffic rates
 * become one TrafficStats per JSON object. When /traffic fails, the monitor polls running totals,
 * drops its first sample and reports the difference from the previous one.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using ZenroRia.Core.Models;
using ZenroRia.SingBox;

namespace ZenroRia.Tests;

public class TrafficMonitorTests
{
    /// <summary>
    /// Starts a monitor on the server's port and waits up to 10 s for each of count updates. The
    /// monitor is disposed on return.
    /// </summary>
    private static async Task<List<TrafficStats>> CollectAsync(LoopbackServer server, int count)
    {
        var config = new AppConfig { ClashApiPort = server.Port, ClashApiSecret = "s3cret" };
        using var monitor = new TrafficMonitor(new ClashApiClient(config), NullLogger<TrafficMonitor>.Instance);
        var stats = new BlockingCollection<TrafficStats>();
        monitor.StatsUpdated += (_, s) => stats.Add(s);
        monitor.Start();

        var result = new List<TrafficStats>();
        for (var i = 0; i < count; i++)
        {
            Assert.True(stats.TryTake(out var s, TimeSpan.FromSeconds(10)), "no traffic update arrived");
            result.Add(s);
        }
        return result;
    }

    [Fact]
    public async Task StreamedRatesArriveAsTrafficStats()
    {
        using var server = new LoopbackServer(async context =>
        {
            if (context.Request.Headers["Authorization"] != "Bearer s3cret" || context.Request.Url!.AbsolutePath != "/traffic")
            {
                context.Response.StatusCode = 401;
                return;
            }
            // The blank line between the two objects must be skipped. The 5 s delay keeps the
            // response open, so the monitor reads a live stream rather than a finished body.
            var body = Encoding.UTF8.GetBytes("{\"up\":120,\"down\":4096}\n\n{\"up\":5,\"down\":6}\n");
            await context.Response.OutputStream.WriteAsync(body);
            await Task.Delay(5000);
        });

        var stats = await CollectAsync(server, 2);

        Assert.Equal(new TrafficStats(120, 4096, 0, 0), stats[0]);
        Assert.Equal(new TrafficStats(5, 6, 0, 0), stats[1]);
    }

    [Fact]
    public async Task PollingSkipsFirstSampleReportsDeltasAndClampsDrops()
    {
        var totals = new Queue<string>(["{\"uploadTotal\":5000,\"downloadTotal\":900}", "{\"uploadTotal\":7000,\"downloadTotal\":400}"]);
        using var server = new LoopbackServer(async context =>
        {
            if (context.Request.Url!.AbsolutePath == "/traffic")
            {
                // Failing /traffic forces the polling path.
                context.Response.StatusCode = 500;
                return;
            }
            // The first request gets 5000/900, and every later one gets 7000/400.
            var body = totals.Count > 1 ? totals.Dequeue() : totals.Peek();
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
        });

        var stats = await CollectAsync(server, 1);

        // Up is 7000 − 5000 = 2000. Down is 400 − 900 = −500, which is clamped to 0. The totals
        // pass through as 7000 and 400.
        Assert.Equal(new TrafficStats(2000, 0, 7000, 400), stats[0]);
    }
}
