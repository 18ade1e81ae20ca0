/*
 * Carries the classification of one sing-box log line: which event it is, plus whichever details
 * that line held.
 */
namespace ZenroRia.Core.Services;

/// <summary>
/// Members from DiscoveryFailure on are errors.
/// </summary>
public enum SingBoxLogEvent
{
    None,
    Hysteria2Connected,
    ConnectedGeo,
    Hysteria2Disconnected,
    DiscoverySuccess,
    DiscoveryBackendFound,
    DiscoveryTrigger,
    DiscoveryInfo,
    Hysteria2LbInfo,
    /// <summary>
    /// VpnConnectionManager compares Event &gt;= DiscoveryFailure, so a new error member must be
    /// added below this one and a non-error member above it.
    /// </summary>
    DiscoveryFailure,
    HmacError,
    RuntimeAuthSessionFailure,
    DialAuthFailed,
    AuthFailed,
    DeviceLimit,
    DeviceBlocked,
    QuotaExceeded,
    SubscriptionExpired,
    SessionKicked,
    AccountSuspended,
    TlsError,
    ConnectionRefused,
    TimestampError,
    GenericError,
}

public record SingBoxLogResult(
    SingBoxLogEvent Event,
    string? Address = null,
    string? Geo = null,
    string? ErrorReason = null,
    string? TransportSource = null,
    int? Active = null,
    int? Limit = null);
