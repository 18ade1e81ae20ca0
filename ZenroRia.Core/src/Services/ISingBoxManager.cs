using ZenroRia.Core.Models;

namespace ZenroRia.Core.Services;

public interface ISingBoxManager
{
    /// <summary>Writes the config and starts sing-box, restarting it when it runs.</summary>
    Task StartAsync(string configJson);

    /// <summary>Stops sing-box; does nothing when it is not running.</summary>
    Task StopAsync();

    /// <summary>Every line sing-box writes to stdout or stderr.</summary>
    event EventHandler<string>? LogLineReceived;

    /// <summary>sing-box ended by itself, with its exit code; not raised after StopAsync.</summary>
    event EventHandler<int>? Exited;

    event EventHandler<TrafficStats>? TrafficUpdated;
}
