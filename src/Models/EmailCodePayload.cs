/*
 * Raw meta email-code settings: enabled flag, resend wait seconds, code length, reset and login
 * links.
 */
namespace ClashClient.Models;

/// <summary>meta.email_code：邮箱验证码设置（由 EmailCodeSettings.FromMeta 归一）。</summary>
public sealed class EmailCodePayload
{
    public bool Enabled { get; set; }
    public int ResendSeconds { get; set; }
    public int CodeLength { get; set; }
    public string? ResetUrl { get; set; }
    public string? LoginUrl { get; set; }
}
