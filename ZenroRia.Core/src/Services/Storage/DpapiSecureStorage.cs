/*
 * Stores string key-value pairs in an in-memory dictionary backed by one file encrypted with
 * Windows DPAPI for the current user. The file is read lazily on first access and rewritten in
 * full after every change. A single semaphore guards the dictionary and file writes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenroRia.Core.Services.Storage;

public class DpapiSecureStorage : ISecureStorage
{
    private readonly string _filePath;
    /// <summary>
    /// Used as an async mutex; it is not reentrant, so every method loads before taking it rather
    /// than while holding it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private Dictionary<string, string> _cache = new();
    /// <summary>
    /// Set once after the first load attempt and never reset.
    /// </summary>
    private bool _loaded;

    public DpapiSecureStorage(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenroRia", "secure_store.dat");

        // Does nothing if the folder exists, and keeps later file writes from failing on a missing
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
    }

    public async Task<string?> GetAsync(string key)
    {
        // Must run before WaitAsync, because EnsureLoadedAsync takes the same semaphore and would
        // otherwise wait on itself.
        await EnsureLoadedAsync();
        await _lock.WaitAsync();
        try
        {
            return _cache.TryGetValue(key, out var value) ? value : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SetAsync(string key, string value)
    {
        await EnsureLoadedAsync();
        await _lock.WaitAsync();
        try
        {
            _cache[key] = value;
            // Written while holding the lock so that concurrent writers never interleave file
            // writes; if this throws, the new value stays in memory only.
            await PersistAsync();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task RemoveAsync(string key)
    {
        await EnsureLoadedAsync();
        await _lock.WaitAsync();
        try
        {
            // Remove returns false for a missing key, so nothing is rewritten in that case.
            if (_cache.Remove(key))
                await PersistAsync();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> ContainsKeyAsync(string key)
    {
        await EnsureLoadedAsync();
        await _lock.WaitAsync();
        try
        {
            return _cache.ContainsKey(key);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task ClearAsync()
    {
        // Skips loading; an empty store written here is what a later first load reads back.
        await _lock.WaitAsync();
        try
        {
            _cache.Clear();
            await PersistAsync();
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task EnsureLoadedAsync()
    {
        // Double-checked: the fast path skips the lock, and the check is repeated inside it in
        // case another caller finished loading meanwhile.
        if (_loaded) return;

        await _lock.WaitAsync();
        try
        {
            if (_loaded) return;

            if (File.Exists(_filePath))
            {
                try
                {
                    var encrypted = await File.ReadAllBytesAsync(_filePath);
                    // The entropy bytes must match those in PersistAsync, or Unprotect fails and
                    // the store resets.
                    var decrypted = ProtectedData.Unprotect(encrypted, Encoding.UTF8.GetBytes("ZenroRia.SecureStorage.v1"), DataProtectionScope.CurrentUser);
                    var json = Encoding.UTF8.GetString(decrypted);
                    _cache = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
                }
                catch (CryptographicException)
                {
                    // File corrupted or from different user — start fresh
                    _cache = new();
                }
                catch (JsonException)
                {
                    _cache = new();
                }
            }

            // Set even after a failed read, so a bad file is not reread; the next save overwrites
            // it.
            _loaded = true;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task PersistAsync()
    {
        var json = JsonSerializer.Serialize(_cache);
        var data = Encoding.UTF8.GetBytes(json);
        var encrypted = ProtectedData.Protect(data, Encoding.UTF8.GetBytes("ZenroRia.SecureStorage.v1"), DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(_filePath, encrypted);
    }
}
