namespace ZenroRia.Core.Services;

/// <summary>
/// Plain settings holder with no validation; string options such as Protocol, TunMode and
/// SplitTunnelMode are free text, so values outside their listed choices are accepted here.
/// </summary>
public class VpnSettings
{
    public bool EnableKillSwitch { get; set; }
    public bool AllowLan { get; set; }
    public bool EnableSplitTunnel { get; set; }
    public string DnsServer { get; set; } = "1.1.1.1";
    public string TunMode { get; set; } = "tun";
    /// <summary>auto | wireguard | tls</summary>
    public string Protocol { get; set; } = "auto";
    /// <summary>uTLS fingerprint for VLESS/Reality (chrome, firefox, safari, …)</summary>
    public string VlessFingerprint { get; set; } = "";
    /// <summary>
    /// Empty VLESS strings mean the option is unset.
    /// </summary>
    public string VlessFlow { get; set; } = "";
    public string VlessTransportType { get; set; } = "";
    public string VlessTransportPath { get; set; } = "";
    /// <summary>
    /// Empty string means no applications are listed.
    /// </summary>
    public string SplitTunnelApps { get; set; } = ""; // comma-separated process names
    public string SplitTunnelMode { get; set; } = "exclude"; // "exclude" or "include"
    public string LogLevel { get; set; } = "info"; // "none", "error", "info", "debug"
}
