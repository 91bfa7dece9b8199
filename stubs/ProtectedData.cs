// Stand-in for the Windows data protection API (DPAPI), compiled only into the Linux test build.
// AES-GCM under a random per-user key kept in the user's application-data folder; the entropy is
// the associated data, so a changed byte or other entropy throws a CryptographicException.
using System.IO;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    static readonly byte[] Key = LoadKey();

    static byte[] LoadKey()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "rentatro-protected-data.key");
        if (!File.Exists(path)) File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
        return File.ReadAllBytes(path);
    }

    // Layout: nonce (12 bytes), tag (16 bytes), ciphertext.
    public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[28 + userData.Length];
        RandomNumberGenerator.Fill(result.AsSpan(0, 12));
        using var aes = new AesGcm(Key, 16);
        aes.Encrypt(result.AsSpan(0, 12), userData, result.AsSpan(28), result.AsSpan(12, 16), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("加密数据不完整");
        var clear = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key, 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), clear, optionalEntropy);
        return clear;
    }
}
