/*
 * Tests for DpapiSecureStorage, each using its own file. A value written by one instance must be
 * readable by a new instance opened on the same path, and removals and clears must likewise
 * persist. The file must not hold values as plain text, and a damaged file must read as empty and
 * then be overwritten by the next write.
 */
using ZenroRia.Core.Services.Storage;

namespace ZenroRia.Tests;

public class DpapiSecureStorageTests
{
    /// <summary>
    /// The "store" subfolder does not exist yet, so the first write also has to create the folder.
    /// </summary>
    private static string NewPath() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "store", "secure_store.dat");

    [Fact]
    public async Task ValuesSurviveANewInstanceAndAreNotStoredInPlainText()
    {
        var path = NewPath();
        var storage = new DpapiSecureStorage(path);
        await storage.SetAsync("access_token", "tok-123");
        await storage.SetAsync("kill_switch", "True");

        var reopened = new DpapiSecureStorage(path);
        Assert.Equal("tok-123", await reopened.GetAsync("access_token"));
        Assert.True(await reopened.ContainsKeyAsync("kill_switch"));
        Assert.Null(await reopened.GetAsync("missing"));
        // The token string must not appear anywhere in the file's text.
        Assert.DoesNotContain("tok-123", File.ReadAllText(path));
    }

    [Fact]
    public async Task RemoveAndClearPersist()
    {
        var path = NewPath();
        var storage = new DpapiSecureStorage(path);
        await storage.SetAsync("a", "1");
        await storage.SetAsync("b", "2");
        await storage.RemoveAsync("a");

        Assert.False(await new DpapiSecureStorage(path).ContainsKeyAsync("a"));
        Assert.Equal("2", await new DpapiSecureStorage(path).GetAsync("b"));

        await new DpapiSecureStorage(path).ClearAsync();
        Assert.Null(await new DpapiSecureStorage(path).GetAsync("b"));
    }

    [Fact]
    public async Task DamagedFileStartsEmptyAndIsReplacedOnWrite()
    {
        var path = NewPath();
        var storage = new DpapiSecureStorage(path);
        await storage.SetAsync("a", "1");
        var bytes = File.ReadAllBytes(path);
        // Flips every bit of the file's last byte.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(path, bytes);

        var damaged = new DpapiSecureStorage(path);
        // A file that cannot be read is treated as empty rather than making the read throw.
        Assert.Null(await damaged.GetAsync("a"));
        await damaged.SetAsync("b", "2");
        // The new write replaces the damaged file with one that a fresh instance can read.
        Assert.Equal("2", await new DpapiSecureStorage(path).GetAsync("b"));
    }
}
