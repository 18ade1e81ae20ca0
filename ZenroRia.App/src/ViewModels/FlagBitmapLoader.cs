namespace ZenroRia.App.ViewModels;

using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

/// <summary>
/// Memoizes decoded flag bitmaps so the flag images behind <see cref="VpnServerListItem.FlagUrl"/> are fetched at most once per URL for the app lifetime.
/// </summary>
public static class FlagBitmapLoader {
    /// <summary>
    /// Keys compare case-insensitively, so URLs differing only in letter case share one bitmap.
    /// Access is not synchronized, so calls are expected from a single thread.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets a cached bitmap for the given absolute URI; returns null when the URL is empty.
    /// </summary>
    public static BitmapImage? GetOrCreate(string? url) {
        if (string.IsNullOrEmpty(url))
            return null;
        if (_cache.TryGetValue(url, out var cached))
            return cached;

        var image = new BitmapImage();
        image.BeginInit();
        // A relative or malformed URL throws here, before anything is added to the cache.
        image.UriSource = new Uri(url, UriKind.Absolute);
        // OnLoad keeps the decoded pixels in memory once loading completes, so the cached image
        // does not re-read its source.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        image.EndInit();
        // The image is stored before its download finishes, so later calls reuse the same
        // in-flight bitmap.
        _cache[url] = image;
        return image;
    }

    /// <summary>
    /// Returns an existing cached bitmap or null without kicking off a decode, for synchronous reads from WPF converters.
    /// </summary>
    public static BitmapImage? GetCached(string? url) {
        if (string.IsNullOrEmpty(url))
            return null;
        _cache.TryGetValue(url, out var image);
        return image;
    }
}
