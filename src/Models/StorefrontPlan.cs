/*
 * A plan offered for purchase: price in cents, traffic in bytes, duration in days and a
 * description.
 */
namespace ClashClient.Models;

/// <summary>商店里可购买的套餐（服务端配置）。</summary>
public sealed class StorefrontPlan
{
    public string Id { get; set; } = string.Empty;
    public string? Title { get; set; }

    /// <summary>
    /// A null, empty or whitespace title falls back to the id, e.g. id 3 displays as 套餐 3.
    /// </summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? "套餐 " + Id : Title;

    public long PriceCents { get; set; }

    /// <summary>0 表示不限流量。</summary>
    public long TrafficBytes { get; set; }

    /// <summary>0 表示长期。</summary>
    public int DurationDays { get; set; }

    public string? Description { get; set; }
}
