/*
 * Tests for SingBoxLogParser. Classify maps one sing-box log line to a SingBoxLogEvent plus any
 * fields it can extract, such as address, transport source, geo, error reason and device counts.
 * The theories give lines that could match more than one pattern, fixing which check wins. The
 * extractor helpers are also tested directly on short lines.
 */
using ZenroRia.Core.Services;

namespace ZenroRia.Tests;

public class SingBoxLogParserTests
{
    [Fact]
    public void ConnectedLineGivesAddressAndTransportEvenWithAnsiAndError()
    {
        // The ANSI colour codes around INFO and the trailing "error=none" must not stop the line
        // from counting as a connection.
        var result = SingBoxLogParser.Classify(
            "\x1b[36mINFO\x1b[0m outbound/hysteria2-lb[hysteria2-lb-auto]: connected to backend (IP: 203.0.113.5) error=none");

        Assert.Equal(SingBoxLogEvent.Hysteria2Connected, result.Event);
        Assert.Equal("203.0.113.5", result.Address);
        // The transport comes from the outbound/<type>[...] prefix, not from the tag in brackets.
        Assert.Equal("hysteria2-lb", result.TransportSource);
    }

    [Theory]
    [InlineData("INFO connected GEO: de via vless-lb [source=vless-lb-auto]", SingBoxLogEvent.ConnectedGeo)]
    [InlineData("hysteria2 client disconnected", SingBoxLogEvent.Hysteria2Disconnected)]
    [InlineData("discovery success after retry", SingBoxLogEvent.DiscoverySuccess)]
    [InlineData("discovered backend: 198.51.100.7 port 443", SingBoxLogEvent.DiscoveryBackendFound)]
    [InlineData("initial discovery failed error: no allowed geos", SingBoxLogEvent.DiscoveryFailure)]
    [InlineData("ERROR hmac verification failed", SingBoxLogEvent.HmacError)]
    [InlineData("ERROR outbound/vless-lb[vless-lb-auto]: authentication failed", SingBoxLogEvent.RuntimeAuthSessionFailure)]
    [InlineData("ERROR authentication failed: status code: 421", SingBoxLogEvent.RuntimeAuthSessionFailure)]
    [InlineData("dialConn: authentication required", SingBoxLogEvent.DialAuthFailed)]
    [InlineData("run trigger_eager", SingBoxLogEvent.DiscoveryTrigger)]
    [InlineData("outbound/vless-lb[x]: pool ready", SingBoxLogEvent.Hysteria2LbInfo)]
    [InlineData("discovery round 2", SingBoxLogEvent.DiscoveryInfo)]
    [InlineData("inbound/tun[tun-in]: started", SingBoxLogEvent.None)]
    public void ChecksRunInPriorityOrder(string line, SingBoxLogEvent expected)
    {
        Assert.Equal(expected, SingBoxLogParser.Classify(line).Event);
    }

    [Fact]
    public void ConnectedGeoAndDiscoveryLinesCarryTheirValues()
    {
        var geo = SingBoxLogParser.Classify("INFO connected GEO: de via vless-lb [source=vless-lb-auto]");
        // The geo code is returned in upper case, so "de" becomes "DE".
        Assert.Equal("DE", geo.Geo);
        // The source is "vless-lb", not the "vless-lb-auto" tag from the brackets.
        Assert.Equal("vless-lb", geo.TransportSource);

        Assert.Equal("198.51.100.7", SingBoxLogParser.Classify("discovered backend: 198.51.100.7 port 443").Address);
        Assert.Equal("no allowed geos", SingBoxLogParser.Classify("initial discovery failed error: no allowed geos").ErrorReason);
    }

    [Theory]
    [InlineData("ERROR reject_reason: device_limit active=3 limit=3", SingBoxLogEvent.DeviceLimit, null)]
    [InlineData("error: device_blocked", SingBoxLogEvent.DeviceBlocked, null)]
    [InlineData("FATAL data limit reached", SingBoxLogEvent.QuotaExceeded, null)]
    [InlineData("error: subscription expired", SingBoxLogEvent.SubscriptionExpired, null)]
    [InlineData("reject_reason: force_replace", SingBoxLogEvent.SessionKicked, null)]
    [InlineData("error: account_banned", SingBoxLogEvent.AccountSuspended, null)]
    [InlineData("error: tls handshake: connection refused", SingBoxLogEvent.TlsError, "tls handshake: connection refused")]
    [InlineData("dial tcp 10.0.0.1:443: connection refused error", SingBoxLogEvent.ConnectionRefused, null)]
    [InlineData("error: timestamp mismatch", SingBoxLogEvent.TimestampError, null)]
    [InlineData("error: not_authenticated", SingBoxLogEvent.AuthFailed, "not_authenticated")]
    [InlineData("error: dns exchange authentication failed", SingBoxLogEvent.GenericError, "dns exchange authentication failed")]
    [InlineData("error: create tun: access denied", SingBoxLogEvent.GenericError, "TUN adapter creation failed")]
    [InlineData("error: something odd", SingBoxLogEvent.GenericError, "something odd")]
    public void ErrorLinesFallIntoTheirFamilies(string line, SingBoxLogEvent expected, string? reason)
    {
        var result = SingBoxLogParser.Classify(line);

        Assert.Equal(expected, result.Event);
        Assert.Equal(reason, result.ErrorReason);
    }

    [Fact]
    public void DeviceLimitCarriesCounts()
    {
        // Active and limit counts are read separately, so 3 and 2 come out as given even though
        // they differ.
        var result = SingBoxLogParser.Classify("ERROR reject_reason: device_limit active=3 limit=2");

        Assert.Equal(3, result.Active);
        Assert.Equal(2, result.Limit);
    }

    [Fact]
    public void Extractors()
    {
        // A "reject_reason:" after "error:" is stripped, leaving only "foo".
        Assert.Equal("foo", SingBoxLogParser.ExtractErrorReason("x error: reject_reason: foo"));
        // "reason=" yields only the word up to the next space.
        Assert.Equal("quota", SingBoxLogParser.ExtractErrorReason("closed reason=quota by server"));
        // Here the reason runs from "session" to the end of the line.
        Assert.Equal("session token expired now", SingBoxLogParser.ExtractErrorReason("the session token expired now"));
        Assert.Null(SingBoxLogParser.ExtractErrorReason("all good"));

        Assert.Equal("1.2.3.4", SingBoxLogParser.ExtractBackendAddress("using backend: 1.2.3.4 now"));
        Assert.Null(SingBoxLogParser.ExtractBackendAddress("no address"));

        Assert.Equal("hysteria2-lb", SingBoxLogParser.ExtractTransportSource("outbound/hysteria2-lb[x]: up"));
        Assert.Equal("direct", SingBoxLogParser.ExtractTransportSource("source=direct, ok"));
        Assert.Null(SingBoxLogParser.ExtractTransportSource("nothing"));

        // A geo that is only whitespace gives null.
        Assert.Null(SingBoxLogParser.ExtractConnectedGeo("connected GEO:   "));

        // The count stops at the first non-digit, so "3/5" gives 3.
        Assert.Equal(3, SingBoxLogParser.ExtractDeviceCount("active=3/5", "active"));
        Assert.Null(SingBoxLogParser.ExtractDeviceCount("active=x", "active"));
        Assert.Null(SingBoxLogParser.ExtractDeviceCount("none here", "active"));

        // IPv6 brackets and the port are removed.
        Assert.Equal("2001:db8::1", SingBoxLogParser.ExtractDialTargetAddress("dial tcp [2001:db8::1]:443: i/o timeout"));
        Assert.Equal("lb.example", SingBoxLogParser.ExtractDialTargetAddress("dial tcp lb.example:8443: no route to host"));
        // Only "dial tcp" lines are read; a UDP dial gives null.
        Assert.Null(SingBoxLogParser.ExtractDialTargetAddress("dial udp 1.1.1.1:53"));

        // Network failures are matched regardless of letter case.
        Assert.True(SingBoxLogParser.IsNetworkRelatedFailure("Dial: I/O TIMEOUT"));
        Assert.False(SingBoxLogParser.IsNetworkRelatedFailure("bad password"));
    }
}
