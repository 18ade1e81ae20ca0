namespace ZenroRia.Core.Models;

public static class GeoNormalizer
{
    /// <summary>
    /// The ISO alpha-2 code of a geo id in lower case: "DE" and "de-fra" give "de"; "uk", which is
    /// not an ISO code, gives "gb".
    /// </summary>
    public static string ToAlpha2Lower(string geo)
    {
        var code = geo.Trim().Split('-', '_')[0].ToLowerInvariant();
        return code == "uk" ? "gb" : code;
    }
}
