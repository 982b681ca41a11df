using System.Security.Cryptography;
using System.Text;

namespace QuataLix.Services;

/// <summary>
/// Seals the stores' files with Windows DPAPI for the current user, the purpose as entropy.
/// Where DPAPI does not exist (not Windows) the stores are kept in plain text.
/// </summary>
public static class DpapiBlob
{
    public static bool PlaintextStores => !OperatingSystem.IsWindows();

    public static byte[] ProtectString(string text, string purpose)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        return OperatingSystem.IsWindows()
            ? ProtectedData.Protect(bytes, Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser)
            : bytes;
    }

    public static string UnprotectToString(byte[] blob, string purpose)
    {
        var bytes = OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(blob, Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser)
            : blob;
        return Encoding.UTF8.GetString(bytes);
    }
}

/// <summary>
/// Keeps a script's text out of plain memory between the bundle and the run: AES-GCM under a key
/// that lives only in this process.
/// </summary>
public static class ScriptProtection
{
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    public static byte[] Protect(string text)
    {
        var plain = Encoding.UTF8.GetBytes(text);
        var sealedBytes = new byte[12 + 16 + plain.Length];
        var nonce = sealedBytes.AsSpan(0, 12);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key, 16);
        aes.Encrypt(nonce, plain, sealedBytes.AsSpan(28), sealedBytes.AsSpan(12, 16));
        return sealedBytes;
    }

    public static string Reveal(byte[] sealedBytes)
    {
        if (sealedBytes.Length < 28) return string.Empty;
        var plain = new byte[sealedBytes.Length - 28];
        using var aes = new AesGcm(Key, 16);
        aes.Decrypt(sealedBytes.AsSpan(0, 12), sealedBytes.AsSpan(28), sealedBytes.AsSpan(12, 16), plain);
        return Encoding.UTF8.GetString(plain);
    }
}
