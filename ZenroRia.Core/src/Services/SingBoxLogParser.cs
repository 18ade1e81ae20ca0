/*
 * Sorts one line of sing-box output into a SingBoxLogResult event and pulls out fields such as
 * backend address, GEO code, transport source, error reason and device counts. Classify strips
 * ANSI color codes, lowercases the line once, then runs an ordered chain of substring predicates
 * where the first match wins, so the order settles lines that fit several events. Lines containing
 * error, fatal or reject_reason that no earlier predicate claims go to ClassifyErrorLine for finer
 * sorting. Predicates receive the lowercased text, while extractors receive the stripped
 * original-case line and search it case-insensitively.
 */
using System.Text.RegularExpressions;

namespace ZenroRia.Core.Services;

/// <summary>
/// Parses sing-box stdout/stderr lines for mesh/device/auth events.
/// </summary>
public static partial class SingBoxLogParser
{
    /// <summary>
    /// Matches only ANSI SGR sequences: ESC, '[', any digits or semicolons, then 'm'. Other escape
    /// sequences are left in the text.
    /// </summary>
    [GeneratedRegex(@"\x1b\[[0-9;]*m")]
    private static partial Regex AnsiRegex();

    [GeneratedRegex(@"dial tcp (?<host>\[[^\]]+\]|[^: ]+):\d+", RegexOptions.IgnoreCase)]
    private static partial Regex DialTcpTargetRegex();

    /// <summary>
    /// Removing color codes first keeps substring checks and the fixed offsets used by the
    /// extractors from landing on escape bytes.
    /// </summary>
    public static string StripAnsi(string text)
    {
        return AnsiRegex().Replace(text, string.Empty);
    }

    public static SingBoxLogResult Classify(string rawLine)
    {
        // The stripped line is kept alongside the lowercased copy so extracted values such as
        // addresses and reasons keep their original case.
        var line = StripAnsi(rawLine);
        var lower = line.ToLowerInvariant();

        // Checked first, so a "connected to backend" line is never reported as a disconnect or as
        // discovery success, even when it also says "successfully connected".
        if (IsHysteria2Connected(lower))
        {
            var addr = ExtractBackendAddress(line);
            return new SingBoxLogResult(
                SingBoxLogEvent.Hysteria2Connected, Address: addr,
                TransportSource: ExtractTransportSource(line));
        }

        if (IsConnectedGeo(lower))
        {
            var geo = ExtractConnectedGeo(line);
            return new SingBoxLogResult(
                SingBoxLogEvent.ConnectedGeo, Geo: geo,
                TransportSource: ExtractTransportSource(line));
        }

        // Must follow the connected checks, since a line such as "connection closed" is only
        // treated as a disconnect when no connect wording matched.
        if (IsHysteria2Disconnected(lower))
            return new SingBoxLogResult(SingBoxLogEvent.Hysteria2Disconnected);

        if (IsDiscoverySuccess(lower))
            return new SingBoxLogResult(SingBoxLogEvent.DiscoverySuccess);

        if (IsBackendFound(lower))
        {
            var addr = ExtractBackendAddress(line);
            return new SingBoxLogResult(SingBoxLogEvent.DiscoveryBackendFound, Address: addr);
        }

        // Sits before the generic error branch, so "discovery ... error" lines become
        // DiscoveryFailure instead of reaching ClassifyErrorLine; a bare "context canceled" line
        // also lands here.
        if (IsDiscoveryFailure(lower))
            return new SingBoxLogResult(SingBoxLogEvent.DiscoveryFailure, ErrorReason: ExtractErrorReason(line));

        if (IsHmacError(lower))
            return new SingBoxLogResult(SingBoxLogEvent.HmacError);

        // Placed ahead of the error branch so a qualifying auth failure that also contains "error"
        // keeps this specific event and its transport source.
        if (IsRuntimeAuthSessionFailure(lower))
            return new SingBoxLogResult(
                SingBoxLogEvent.RuntimeAuthSessionFailure,
                ErrorReason: ExtractErrorReason(line),
                TransportSource: ExtractTransportSource(line));

        if (IsDialAuthFailed(lower))
            return new SingBoxLogResult(SingBoxLogEvent.DialAuthFailed, ErrorReason: ExtractErrorReason(line));

        // Catch-all for error-like lines not claimed above; "reject_reason" lines always reach
        // here because IsRuntimeAuthSessionFailure rejects them.
        if (lower.Contains("error") || lower.Contains("fatal") || lower.Contains("reject_reason"))
            return ClassifyErrorLine(line, lower);

        // The informational checks below only run after every failure check has missed.
        if (lower.Contains("triggereagerconnection") || lower.Contains("trigger_eager"))
            return new SingBoxLogResult(SingBoxLogEvent.DiscoveryTrigger);

        if (lower.Contains("hysteria2-lb") ||
            lower.Contains("hysteria2_lb") ||
            lower.Contains("vless-lb") ||
            lower.Contains("vless_lb"))
            return new SingBoxLogResult(SingBoxLogEvent.Hysteria2LbInfo);

        if (lower.Contains("discovery"))
            return new SingBoxLogResult(SingBoxLogEvent.DiscoveryInfo);

        return new SingBoxLogResult(SingBoxLogEvent.None);
    }

    public static bool IsHysteria2Connected(string lower)
    {
        return lower.Contains("connected to backend") ||
               lower.Contains("client connected to backend") ||
               (lower.Contains("connected to ") && lower.Contains("backend"));
    }

    public static bool IsConnectedGeo(string lower) =>
        lower.Contains("connected geo:");

    public static bool IsHysteria2Disconnected(string lower)
    {
        return lower.Contains("client disconnected") ||
               lower.Contains("connection closed") ||
               lower.Contains("accepting stream failed") ||
               (lower.Contains("hysteria2") && lower.Contains("disconnected"));
    }

    /// <summary>
    /// "connection established" alone counts as success, but only if no connect or disconnect
    /// wording matched first in Classify.
    /// </summary>
    public static bool IsDiscoverySuccess(string lower)
    {
        return lower.Contains("successfully connected") ||
               lower.Contains("connection established") ||
               (lower.Contains("discovery") && lower.Contains("success"));
    }

    public static bool IsBackendFound(string lower)
    {
        return lower.Contains("discovered backend") ||
               lower.Contains("backend selected") ||
               lower.Contains("backend found");
    }

    /// <summary>
    /// Any line naming discovery together with failed or error matches, as do "no allowed geos" and
    /// "context canceled" without mentioning discovery.
    /// </summary>
    public static bool IsDiscoveryFailure(string lower)
    {
        return (lower.Contains("discovery") && (lower.Contains("failed") || lower.Contains("error"))) ||
               lower.Contains("no allowed geos") ||
               lower.Contains("initial discovery failed") ||
               lower.Contains("context canceled");
    }

    public static bool IsHmacError(string lower)
    {
        return lower.Contains("invalid_signature") ||
               lower.Contains("hmac failed") ||
               lower.Contains("hmac verification");
    }

    /// <summary>
    /// Needs both a call name (dialconn or listenpacket) and the word "authentication"; either
    /// alone is not enough.
    /// </summary>
    public static bool IsDialAuthFailed(string lower)
    {
        return (lower.Contains("dialconn") || lower.Contains("listenpacket")) &&
               lower.Contains("authentication");
    }

    /// <summary>
    /// True only for auth-failure wording that is neither a server reject nor an account condition,
    /// and that either comes from a transport selector outbound or carries HTTP status 234 or 421.
    /// Example: "outbound/urltest[proxy]: authentication failed" returns true; the same line with
    /// "quota_exceeded" returns false.
    /// </summary>
    public static bool IsRuntimeAuthSessionFailure(string lower)
    {
        if (lower.Contains("reject_reason:")) return false;
        if (!(lower.Contains("authentication failed") ||
              lower.Contains("auth/session error") ||
              lower.Contains("session token expired")))
            return false;

        if (lower.Contains("device_limit") ||
            lower.Contains("device limit") ||
            lower.Contains("quota_exceeded") ||
            lower.Contains("quota exceeded") ||
            lower.Contains("subscription_expired") ||
            lower.Contains("subscription expired") ||
            lower.Contains("session_kicked") ||
            lower.Contains("force_replace") ||
            lower.Contains("account_suspended") ||
            lower.Contains("account_banned"))
            return false;

        var inTransportSelector = lower.Contains("outbound/urltest[proxy]") ||
                                  lower.Contains("hysteria2-lb-auto") ||
                                  lower.Contains("vless-lb-auto");
        var httpAuthRejection = lower.Contains("status code: 234") ||
                                lower.Contains("status code 234") ||
                                lower.Contains("status code: 421") ||
                                lower.Contains("status code 421");
        return inTransportSelector || httpAuthRejection;
    }

    /// <summary>
    /// Unlike the predicates above, takes an unlowered message and lowercases it itself; Classify
    /// does not call it.
    /// </summary>
    public static bool IsNetworkRelatedFailure(string message)
    {
        var lower = message.ToLowerInvariant();
        return lower.Contains("i/o timeout") ||
               lower.Contains("connection refused") ||
               lower.Contains("no route to host") ||
               lower.Contains("network is unreachable") ||
               lower.Contains("connection reset") ||
               lower.Contains("tls handshake") ||
               lower.Contains("dns resolution") ||
               lower.Contains("context deadline exceeded");
    }

    /// <summary>
    /// 14 is the length of "connected GEO:". Only the first space-delimited token after it is kept
    /// and uppercased: "connected GEO: de via x" gives "DE"; nothing after the marker gives null.
    /// </summary>
    public static string? ExtractConnectedGeo(string line)
    {
        var idx = line.IndexOf("connected GEO:", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;
        var afterGeo = line[(idx + 14)..].Trim();
        var spaceIdx = afterGeo.IndexOf(' ');
        var geo = spaceIdx > 0 ? afterGeo[..spaceIdx] : afterGeo;
        return string.IsNullOrWhiteSpace(geo) ? null : geo.Trim().ToUpperInvariant();
    }

    public static string? ExtractBackendAddress(string line)
    {
        var openIdx = line.LastIndexOf('(');
        var closeIdx = line.LastIndexOf(')');
        if (openIdx >= 0 && closeIdx > openIdx)
        {
            var inner = line[(openIdx + 1)..closeIdx].Trim();
            if (inner.StartsWith("IP:", StringComparison.OrdinalIgnoreCase)) inner = inner[3..].Trim();
            if (!string.IsNullOrEmpty(inner)) return inner;
        }

        var backendIdx = line.IndexOf("backend:", StringComparison.OrdinalIgnoreCase);
        if (backendIdx >= 0)
        {
            var afterBackend = line[(backendIdx + 8)..].Trim();
            var spaceIdx = afterBackend.IndexOf(' ');
            return spaceIdx > 0 ? afterBackend[..spaceIdx] : afterBackend;
        }
        return null;
    }

    /// <summary>
    /// 7 is the length of "source="; the value ends at a space, tab, comma, semicolon or ']'.
    /// Example: "source=hysteria2-lb-auto]" yields "hysteria2-lb-auto", normalized to
    /// "hysteria2-lb". Without "source=", the outbound tag is used, with hysteria2 tags checked
    /// before vless.
    /// </summary>
    public static string? ExtractTransportSource(string line)
    {
        var sourceIdx = line.IndexOf("source=", StringComparison.OrdinalIgnoreCase);
        if (sourceIdx >= 0)
        {
            var afterSource = line[(sourceIdx + 7)..].Trim();
            var separator = afterSource.IndexOfAny(new[] { ' ', '\t', ',', ';', ']' });
            var source = separator >= 0 ? afterSource[..separator] : afterSource;
            return NormalizeTransportSource(source);
        }

        if (line.Contains("outbound/hysteria2-lb[", StringComparison.OrdinalIgnoreCase))
            return "hysteria2-lb";
        if (line.Contains("outbound/vless-lb[", StringComparison.OrdinalIgnoreCase))
            return "vless-lb";
        if (line.Contains("hysteria2-lb-auto", StringComparison.OrdinalIgnoreCase))
            return "hysteria2-lb";
        if (line.Contains("vless-lb-auto", StringComparison.OrdinalIgnoreCase))
            return "vless-lb";
        return null;
    }

    /// <summary>
    /// Collapses every name starting with either lb prefix into one canonical name; other non-blank
    /// values pass through unchanged.
    /// </summary>
    private static string? NormalizeTransportSource(string source)
    {
        if (string.IsNullOrWhiteSpace(source)) return null;
        if (source.StartsWith("hysteria2-lb", StringComparison.OrdinalIgnoreCase)) return "hysteria2-lb";
        if (source.StartsWith("vless-lb", StringComparison.OrdinalIgnoreCase)) return "vless-lb";
        return source;
    }

    /// <summary>
    /// Markers are tried in a fixed order: "reject_reason:" (14 chars) and "error:" (6) return the
    /// trimmed rest of the line, "reason=" returns only its next space-delimited token, and the
    /// auth or session phrases return themselves plus the rest. Example: "error: dial failed
    /// reason=x" gives "dial failed reason=x".
    /// </summary>
    public static string? ExtractErrorReason(string line)
    {
        var rejectIdx = line.IndexOf("reject_reason:", StringComparison.OrdinalIgnoreCase);
        if (rejectIdx >= 0) return line[(rejectIdx + 14)..].Trim();
        var errorIdx = line.IndexOf("error:", StringComparison.OrdinalIgnoreCase);
        if (errorIdx >= 0) return line[(errorIdx + 6)..].Trim();
        var reasonIdx = line.IndexOf("reason=", StringComparison.OrdinalIgnoreCase);
        if (reasonIdx >= 0)
        {
            var afterReason = line[(reasonIdx + 7)..];
            var spaceIdxR = afterReason.IndexOf(' ');
            return spaceIdxR > 0 ? afterReason[..spaceIdxR] : afterReason;
        }
        var authIdx = line.IndexOf("authentication failed", StringComparison.OrdinalIgnoreCase);
        if (authIdx >= 0) return line[authIdx..].Trim();
        var sessionIdx = line.IndexOf("session token expired", StringComparison.OrdinalIgnoreCase);
        if (sessionIdx >= 0) return line[sessionIdx..].Trim();
        return null;
    }

    /// <summary>
    /// Uses the first match only and strips IPv6 brackets: "dial tcp [::1]:443" gives "::1".
    /// </summary>
    public static string? ExtractDialTargetAddress(string line)
    {
        var match = DialTcpTargetRegex().Match(line);
        if (!match.Success) return null;
        var host = match.Groups["host"].Value.Trim();
        if (host.Length >= 2 && host[0] == '[' && host[^1] == ']')
            host = host[1..^1];
        return string.IsNullOrWhiteSpace(host) ? null : host;
    }

    /// <summary>
    /// Reads the digits right after the first case-insensitive "key="; "active=3 limit=2" gives 3
    /// for "active". No digits, or a value too large for int, makes TryParse fail and returns null.
    /// </summary>
    public static int? ExtractDeviceCount(string line, string key)
    {
        var idx = line.IndexOf(key + "=", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;
        var valueStr = new string(line[(idx + key.Length + 1)..].TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(valueStr, out var val) ? val : null;
    }

    /// <summary>
    /// Account-level conditions are checked before TLS, connection and auth wording, so a
    /// device-limit line that also mentions authentication is reported as DeviceLimit.
    /// </summary>
    private static SingBoxLogResult ClassifyErrorLine(string line, string lower)
    {
        if (lower.Contains("device_limit") || lower.Contains("device limit"))
        {
            var active = ExtractDeviceCount(line, "active");
            var limit = ExtractDeviceCount(line, "limit");
            return new SingBoxLogResult(SingBoxLogEvent.DeviceLimit, Active: active, Limit: limit);
        }
        if (lower.Contains("device_blocked") || lower.Contains("device blocked"))
            return new SingBoxLogResult(SingBoxLogEvent.DeviceBlocked);
        if (lower.Contains("quota_exceeded") || lower.Contains("quota exceeded") || lower.Contains("data limit"))
            return new SingBoxLogResult(SingBoxLogEvent.QuotaExceeded);
        if (lower.Contains("subscription_expired") || lower.Contains("subscription expired"))
            return new SingBoxLogResult(SingBoxLogEvent.SubscriptionExpired);
        if (lower.Contains("session_kicked") || lower.Contains("force_replace") || lower.Contains("force replace"))
            return new SingBoxLogResult(SingBoxLogEvent.SessionKicked);
        if (lower.Contains("account_suspended") || lower.Contains("account_banned") || lower.Contains("account suspended") || lower.Contains("account banned"))
            return new SingBoxLogResult(SingBoxLogEvent.AccountSuspended);
        // "tls" alone is not enough; handshake, certificate or x509 must also appear.
        if (lower.Contains("tls") && (lower.Contains("handshake") || lower.Contains("certificate") || lower.Contains("x509")))
            return new SingBoxLogResult(SingBoxLogEvent.TlsError, ErrorReason: ExtractErrorReason(line));
        if (lower.Contains("connection refused"))
            return new SingBoxLogResult(SingBoxLogEvent.ConnectionRefused);
        if (lower.Contains("timestamp") && (lower.Contains("error") || lower.Contains("mismatch") || lower.Contains("sync")))
            return new SingBoxLogResult(SingBoxLogEvent.TimestampError);
        // Auth wording inside DNS or exchange messages is reported as a generic error;
        // reject_reason lines fail the runtime check and so end as AuthFailed.
        if (lower.Contains("authentication failed") || lower.Contains("not_authenticated") || lower.Contains("auth_failed"))
        {
            if (lower.Contains("dns") || lower.Contains("exchange"))
                return new SingBoxLogResult(SingBoxLogEvent.GenericError, ErrorReason: ExtractErrorReason(line));
            if (IsRuntimeAuthSessionFailure(lower))
                return new SingBoxLogResult(SingBoxLogEvent.RuntimeAuthSessionFailure,
                    ErrorReason: ExtractErrorReason(line), TransportSource: ExtractTransportSource(line));
            return new SingBoxLogResult(SingBoxLogEvent.AuthFailed, ErrorReason: ExtractErrorReason(line));
        }
        // Reports a fixed reason for TUN adapter creation errors instead of extracting one from
        // the line.
        if (lower.Contains("cannot create a file") || lower.Contains("error_already_exists") || lower.Contains("create tun"))
            return new SingBoxLogResult(SingBoxLogEvent.GenericError, ErrorReason: "TUN adapter creation failed");
        return new SingBoxLogResult(SingBoxLogEvent.GenericError, ErrorReason: ExtractErrorReason(line));
    }
}
