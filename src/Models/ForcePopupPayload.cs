/*
 * Forced popup definition from meta: activation, identity and show mode, a title, a Markdown or
 * HTML body, and a close delay in seconds.
 */
namespace ClashClient.Models;

/// <summary>强制弹窗定义：ShowMode 为 every_launch / once_per_version / once_ever。</summary>
public sealed class ForcePopupPayload
{
    public bool Active { get; set; }
    public string? Id { get; set; }
    public string? ShowMode { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Markdown { get; set; }
    public string Html { get; set; } = string.Empty;
    public int CloseDelaySeconds { get; set; }
}
