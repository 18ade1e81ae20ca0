/*
 * Async string key-value store; callers treat null from GetAsync as an absent key.
 */
namespace ZenroRia.Core.Services.Storage;

public interface ISecureStorage
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
    Task RemoveAsync(string key);
    Task<bool> ContainsKeyAsync(string key);
    Task ClearAsync();
}
