/*
 * Invite data for the account: enabled flag, code, share link, notice text and count invited.
 */
namespace ClashClient.Models;

/// <summary>邀请好友信息。</summary>
public sealed class InviteInfo
{
    public bool Enabled { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Link { get; set; } = string.Empty;
    public string Notice { get; set; } = string.Empty;
    public int InvitedCount { get; set; }
}
