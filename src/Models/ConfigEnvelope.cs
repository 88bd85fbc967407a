namespace ClashClient.Models;

/// <summary>
/// 加密下发的内核配置：面板临时公钥 ephPub 与本机设备密钥做 ECDH，经 HKDF-SHA256(info) 得到 AES-256-GCM 密钥。
/// 二进制字段都是 base64；configHash 为明文 SHA-256 的小写十六进制，空串表示老面板没给。
/// </summary>
public sealed class ConfigEnvelope
{
    public string EphPub { get; set; } = string.Empty;
    public string Iv { get; set; } = string.Empty;
    public string Tag { get; set; } = string.Empty;
    public string Ciphertext { get; set; } = string.Empty;
    public string Info { get; set; } = string.Empty;
    public string ConfigHash { get; set; } = string.Empty;
    public int NodeCount { get; set; }
    public List<string> ProxyNames { get; set; } = new();

    /// <summary>面板实际用的节点；空串表示面板默认。</summary>
    public string? AppliedNode { get; set; }

    /// <summary>面板实际用的模式 rule / global。</summary>
    public string? AppliedMode { get; set; }
}
