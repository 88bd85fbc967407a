/*
 * Encrypts files and byte blobs for the current user and prefixes a kind byte that Unprotect uses
 * to choose DPAPI or the AES-GCM fallback. Protect tries DPAPI first and falls back to AES-GCM
 * only if DPAPI throws; the fallback key is derived each time rather than stored. ReadProtected
 * and WriteProtected wrap these calls with UTF-8 text and write crypto failures to the diagnostic
 * log instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;

namespace ClashClient.Services;

/// <summary>
/// 按当前用户加密的文件：优先 DPAPI（CurrentUser）；DPAPI 不可用（非 Windows 抛 PlatformNotSupportedException，或调用失败）时
/// 改用本地加密（AES-256-GCM，密钥由本机名与用户名派生）。文件首字节记下用的是哪一种，读时按它解。
/// DeviceIdentity 的私钥也走这里的 <see cref="Protect"/> / <see cref="Unprotect"/>。
/// </summary>
public static class ProtectedFile
{
    private const byte KindDpapi = (byte)'D';
    private const byte KindLocal = (byte)'L';

    /// <summary>读出明文；文件不存在或解不开时返回 null。读文件本身的 IO 错误照常抛出。</summary>
    public static string? ReadProtected(string path)
    {
        if (!File.Exists(path)) return null;
        var blob = File.ReadAllBytes(path);
        try
        {
            return Encoding.UTF8.GetString(Unprotect(blob));
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            DiagnosticLog.Current.Write("protect", $"解密失败 {Path.GetFileName(path)}：{ex.Message}");
            return null;
        }
    }

    /// <summary>加密写入；失败返回 false（记入诊断日志）。</summary>
    public static bool WriteProtected(string path, string content)
    {
        try
        {
            // Protect catches DPAPI failures itself, so any error reaching here comes from writing
            // the file or from the AES fallback.
            File.WriteAllBytes(path, Protect(Encoding.UTF8.GetBytes(content)));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            DiagnosticLog.Current.Write("protect", $"写入失败 {Path.GetFileName(path)}：{ex.Message}");
            return false;
        }
    }

    /// <summary>加密；用的是 DPAPI 还是本地加密见 <see cref="IsDpapi"/>。</summary>
    internal static byte[] Protect(byte[] plain)
    {
        try
        {
            return [KindDpapi, .. ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)];
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or CryptographicException)
        {
            // DPAPI 不可用：改用本地加密。
        }
        // Each call uses a fresh random 12-byte nonce, which is stored in the blob next to the
        // 16-byte tag.
        var iv = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(LocalKey(), 16)) aes.Encrypt(iv, plain, cipher, tag);
        // The layout is kind byte, nonce, tag, then ciphertext, so a 10-byte plaintext gives a
        // 39-byte blob.
        return [KindLocal, .. iv, .. tag, .. cipher];
    }

    /// <summary><see cref="Protect"/> 的结果是否由 DPAPI 加密。</summary>
    internal static bool IsDpapi(byte[] blob) => blob.Length > 0 && blob[0] == KindDpapi;

    /// <summary>解密 <see cref="Protect"/> 的结果；格式不对或被改动时抛 CryptographicException。</summary>
    internal static byte[] Unprotect(byte[] blob)
    {
        if (IsDpapi(blob))
            return ProtectedData.Unprotect(blob[1..], null, DataProtectionScope.CurrentUser);
        // 29 is the fixed header size (1 + 12 + 16), so an empty plaintext still yields a valid
        // 29-byte blob.
        if (blob.Length < 29 || blob[0] != KindLocal)
            throw new CryptographicException("不是受保护的数据。");
        var plain = new byte[blob.Length - 29];
        using var aes = new AesGcm(LocalKey(), 16);
        // A wrong key or an altered byte fails the tag check and throws a CryptographicException.
        aes.Decrypt(blob.AsSpan(1, 12), blob.AsSpan(29), blob.AsSpan(13, 16), plain);
        return plain;
    }

    // 本地加密的密钥：同一台机器同一个用户得到同一把，换机器或换用户就解不开。
    private static byte[] LocalKey() => HKDF.DeriveKey(HashAlgorithmName.SHA256,
        Encoding.UTF8.GetBytes(Environment.MachineName + "\n" + Environment.UserDomainName + "\n" + Environment.UserName),
        32, Encoding.UTF8.GetBytes("ClashClient.ProtectedFile"), Encoding.UTF8.GetBytes("local-v1"));
}
