/*
 * Owns at most one sing-box process. StartAsync stops any previous process, writes the config to
 * sing-box.json and launches sing-box with stdout and stderr forwarded line by line. It then
 * probes the Clash API port in the background before starting the traffic monitor. _process is the
 * shared handle: StopAsync and the Exited handler each try to take it, and whichever clears it
 * first handles the end, so a stop that was asked for never raises Exited.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services;

namespace ZenroRia.SingBox;

/// <summary>
/// Runs sing-box with a written config, relays its output lines and its traffic, and reports when
/// it ends by itself.
/// </summary>
public class SingBoxRunner : ISingBoxManager
{
    private readonly AppConfig _config;
    private readonly ILogger<SingBoxRunner> _logger;
    private readonly TrafficMonitor _trafficMonitor;
    /// <summary>
    /// The running process, or null; swapped atomically so that a stop and an exit cannot both
    /// claim it.
    /// </summary>
    private Process? _process;
    private readonly object _launchLock = new();

    public event EventHandler<string>? LogLineReceived;
    public event EventHandler<int>? Exited;
    public event EventHandler<TrafficStats>? TrafficUpdated;

    public SingBoxRunner(AppConfig config, ClashApiClient clashApi, ILoggerFactory loggerFactory)
    {
        _config = config;
        _logger = loggerFactory.CreateLogger<SingBoxRunner>();
        _trafficMonitor = new TrafficMonitor(clashApi, loggerFactory.CreateLogger<TrafficMonitor>());
        _trafficMonitor.StatsUpdated += (_, stats) => TrafficUpdated?.Invoke(this, stats);
    }

    public async Task StartAsync(string configJson)
    {
        await StopAsync();

        Directory.CreateDirectory(_config.ConfigDirectory);
        Directory.CreateDirectory(_config.DataDirectory);
        var configPath = Path.Combine(_config.ConfigDirectory, "sing-box.json");
        await File.WriteAllTextAsync(configPath, configJson);

        var startInfo = new ProcessStartInfo(_config.SingBoxPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = _config.DataDirectory,
        };
        // ArgumentList passes each argument as is, so paths with spaces need no quoting.
        foreach (var arg in new[] { "run", "-c", configPath, "-D", _config.DataDirectory })
            startInfo.ArgumentList.Add(arg);

        // EnableRaisingEvents is needed for Exited to fire.
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.OutputDataReceived += OnOutputLine;
        process.ErrorDataReceived += OnOutputLine;
        process.Exited += (_, _) =>
        {
            // StopAsync clears _process first, so only an unasked end is reported.
            if (Interlocked.CompareExchange(ref _process, null, process) != process) return;
            _trafficMonitor.Stop();
            _logger.LogWarning("sing-box exited with code {ExitCode}", process.ExitCode);
            Exited?.Invoke(this, process.ExitCode);
        };

        // A StopAsync during the launch waits for it and then stops this process.
        lock (_launchLock)
        {
            // Assigned before Start so that an immediate exit already finds its own process in
            // _process and is reported.
            _process = process;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _logger.LogInformation("sing-box started (pid {Pid}) with {ConfigPath}", process.Id, configPath);
        }

        // Not awaited: StartAsync returns as soon as sing-box is launched.
        _ = StartTrafficMonitorAsync(process);
    }

    public async Task StopAsync()
    {
        Process? process;
        lock (_launchLock) process = Interlocked.Exchange(ref _process, null);
        // When nothing is running, for example on a second StopAsync, this returns at once.
        if (process == null) return;

        _trafficMonitor.Stop();
        try
        {
            // entireProcessTree also ends any child processes that sing-box started.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
        catch (InvalidOperationException)
        {
            // It had already ended.
        }
        process.Dispose();
        _logger.LogInformation("sing-box stopped");
    }

    private void OnOutputLine(object sender, DataReceivedEventArgs e)
    {
        // Null Data marks the end of a stream and is not forwarded.
        if (e.Data != null) LogLineReceived?.Invoke(this, e.Data);
    }

    /// <summary>
    /// The monitor streams first and only polls when the stream fails, so it is started once the
    /// Clash API accepts connections.
    /// </summary>
    private async Task StartTrafficMonitorAsync(Process process)
    {
        // Up to 100 tries 100 ms apart, about ten seconds; the loop also ends once this process is
        // no longer the current one.
        for (var attempt = 0; attempt < 100 && _process == process; attempt++)
        {
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, _config.ClashApiPort);
                // Checked again because the process may have been stopped or replaced while the
                // probe connected.
                if (_process == process) _trafficMonitor.Start();
                return;
            }
            catch (SocketException)
            {
                await Task.Delay(100);
            }
        }
    }
}
