/*
 * Plain types for the backend's JSON answers, filled by the API client's web-default deserializer
 * (camelCase names, case-insensitive matching); their string members start empty rather than null.
 */
namespace ZenroRia.Core.Models;

public class EmailCheckResponse
{
    public bool Exists { get; set; }
    public bool Verified { get; set; }
}

public class TelegramNonceResponse
{
    public string NonceId { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
}

public class TelegramNonceStatus
{
    /// <summary>pending | confirmed | expired</summary>
    public string Status { get; set; } = "";
}

public class DevicesResponse
{
    public int DevicesUsed { get; set; }
    public int DeviceLimit { get; set; }
}

public class UserStats
{
    public long TrafficUsedBytes { get; set; }
    public long TrafficLimitBytes { get; set; }
}

public class WebTokenResponse
{
    public string Url { get; set; } = "";
}
