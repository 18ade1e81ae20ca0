namespace ZenroRia.Core.Models;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Switching,
    Error,
}

/// <summary>
/// Speeds are bytes per second; totals are bytes since sing-box started.
/// </summary>
public record TrafficStats(long UploadSpeed, long DownloadSpeed, long TotalUpload, long TotalDownload);
