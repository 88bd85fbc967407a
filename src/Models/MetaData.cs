/*
 * Carries the site information fetched from the panel before login: branding, register and
 * purchase links with a hint, QQ contacts and a nested contact block, email-code settings, the
 * delay-test URL and timeout in milliseconds, the speed ranking, version and update data,
 * announcements, feature flags and a forced popup. Each reference-typed member is nullable, so a
 * panel that omits a block leaves it null, and an omitted number or flag stays zero or false.
 */
using System.Text.Json.Serialization;

namespace ClashClient.Models;

/// <summary>面板 meta：登录前拉取的站点信息（品牌、注册/购买/客服、验证码、测速、速率榜、版本、公告、功能开关、强制弹窗）。</summary>
public sealed class MetaData
{
    public string? SiteName { get; set; }
    public string? ClientTitle { get; set; }
    public string? RegisterUrl { get; set; }
    public string? PurchaseUrl { get; set; }
    public string? PurchaseHint { get; set; }
    public string? QqNumber { get; set; }
    public string? QqGroup { get; set; }
    public ContactInfo? Contact { get; set; }

    [JsonPropertyName("email_code")]
    public EmailCodePayload? EmailCode { get; set; }

    public string? DelayTestUrl { get; set; }
    public int DelayTestTimeoutMs { get; set; }

    public SpeedRankPayload? SpeedRank { get; set; }

    public string? LatestVersion { get; set; }
    public string? MinClient { get; set; }
    public bool ForceUpdate { get; set; }
    public string? DownloadUrl { get; set; }
    public string? WindowsDownloadUrl { get; set; }
    public string? ReleaseNotes { get; set; }
    public string? Announcement { get; set; }

    /// <summary>早期面板的公告字段名。</summary>
    public string? SecurityNotice { get; set; }

    public FeatureFlags? Features { get; set; }
    public ForcePopupPayload? Popup { get; set; }
}
