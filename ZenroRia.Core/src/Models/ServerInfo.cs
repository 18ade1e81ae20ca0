namespace ZenroRia.Core.Models;

/// <summary>
/// A server location; Id is the geo code (e.g. "de") that the sing-box outbounds ask for.
/// </summary>
public class ServerInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Flag { get; set; } = "";
    public string Country { get; set; } = "";
    public string City { get; set; } = "";
    public string Host { get; set; } = "";
}
