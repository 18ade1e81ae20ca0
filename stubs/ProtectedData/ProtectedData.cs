// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) on non-Windows builds.
// Data is sealed with AES-GCM under a key derived from a random per-user secret kept in the
// user's profile and the caller's entropy; a wrong entropy or a damaged blob throws
// CryptographicException, as DPAPI does.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var blob = new byte[NonceSize + TagSize + userData.Length];
        nonce.CopyTo(blob, 0);
        using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not a protected blob.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    private static byte[] DeriveKey(byte[]? entropy, DataProtectionScope scope)
    {
        byte[] label = [(byte)scope, .. entropy ?? []];
        return HMACSHA256.HashData(UserSecret(), label);
    }

    /// <summary>
    /// 32 random bytes made on first use; written to a temporary file and moved into place, so
    /// two processes starting together end up with the same secret.
    /// </summary>
    private static byte[] UserSecret()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".protected-data", "user.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(temp, RandomNumberGenerator.GetBytes(32));
        try { File.Move(temp, path); }
        catch (IOException) { File.Delete(temp); }
        return File.ReadAllBytes(path);
    }
}
