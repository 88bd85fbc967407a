/*
 * Keeps one P-256 key pair and a device ID per data directory, and decrypts envelopes the panel
 * encrypts to this device. LoadOrCreate must run first: it fills the public properties and holds
 * the private key, and DecryptEnvelope throws until then. The private key is stored only as a
 * ProtectedFile blob inside device.json.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ClashClient.Services;

/// <summary>
/// 本机设备身份：设备号和一对 P-256 密钥，存在数据目录的 device.json 里，私钥经 DPAPI（CurrentUser）保护，
/// DPAPI 不可用时用 <see cref="ProtectedFile"/> 的本地加密。面板按公钥加密下发配置，只有本机能解开。
/// </summary>
public sealed class DeviceIdentity
{
    private const string FileName = "device.json";
    private ECDiffieHellman? _key;

    public string DeviceId { get; private set; } = string.Empty;

    /// <summary>公钥指纹：SubjectPublicKeyInfo 的 SHA-256 前 16 个十六进制字符。</summary>
    public string KeyId { get; private set; } = string.Empty;

    /// <summary>公钥（SubjectPublicKeyInfo DER 的 base64），注册设备时交给面板。</summary>
    public string PublicKey { get; private set; } = string.Empty;

    public bool DpapiProtected { get; private set; }

    private sealed record Stored(string DeviceId, string PrivateKey);

    /// <summary>读出已有身份；没有就新建并落盘。文件在却解不开时抛出（不悄悄换设备号）。</summary>
    public void LoadOrCreate(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, FileName);
        var key = ECDiffieHellman.Create();
        byte[] blob;
        // An existing file is never replaced. Bad JSON, bad base64 or an unreadable blob throws,
        // which keeps the device ID stable.
        if (File.Exists(path))
        {
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path))
                         ?? throw new InvalidDataException("设备身份文件为空：" + path);
            blob = Convert.FromBase64String(stored.PrivateKey);
            key.ImportPkcs8PrivateKey(ProtectedFile.Unprotect(blob), out _);
            DeviceId = stored.DeviceId;
        }
        else
        {
            key.GenerateKey(ECCurve.NamedCurves.nistP256);
            DeviceId = Guid.NewGuid().ToString("N");
            blob = ProtectedFile.Protect(key.ExportPkcs8PrivateKey());
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllText(path, JsonSerializer.Serialize(new Stored(DeviceId, Convert.ToBase64String(blob))));
        }
        DpapiProtected = ProtectedFile.IsDpapi(blob);
        // The old key is disposed only after the new one is ready, so a failed reload leaves the
        // previous identity usable.
        _key?.Dispose();
        _key = key;
        var spki = key.ExportSubjectPublicKeyInfo();
        PublicKey = Convert.ToBase64String(spki);
        // SHA-256 gives 32 bytes, or 64 hex characters; the first 16 characters, covering 8 bytes,
        // are lowercased into the ID.
        KeyId = Convert.ToHexString(SHA256.HashData(spki))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// 解开面板下发的配置：与临时公钥 ECDH，HKDF-SHA256(info) 得 32 字节密钥，AES-256-GCM 解密为 UTF-8 文本。
    /// 密钥不对或任何字节被改动都抛 CryptographicException。
    /// </summary>
    public string DecryptEnvelope(string ephPub, string iv, string tag, string ciphertext, string info)
    {
        if (_key == null) throw new InvalidOperationException("设备身份还没有载入。");
        try
        {
            using var peer = ECDiffieHellman.Create();
            peer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ephPub), out _);
            // The raw shared secret goes to HKDF with no salt and the caller's info string, so the
            // panel must derive the key the same way.
            var secret = _key.DeriveRawSecretAgreement(peer.PublicKey);
            var aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, info: Encoding.UTF8.GetBytes(info));
            var cipher = Convert.FromBase64String(ciphertext);
            var plain = new byte[cipher.Length];
            // The 16 is the tag size in bytes. GCM plaintext has the same length as the
            // ciphertext, and a wrong key or an altered byte fails inside Decrypt.
            using var aes = new AesGcm(aesKey, 16);
            aes.Decrypt(Convert.FromBase64String(iv), cipher, Convert.FromBase64String(tag), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (FormatException ex)
        {
            throw new CryptographicException("配置密文格式不对：" + ex.Message, ex);
        }
    }
}
