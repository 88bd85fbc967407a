/*
 * Formats a storefront plan's subtitle and price for display, using the invariant culture.
 */
using System.Globalization;
using ClashClient.Models;

namespace ClashClient.Services;

/// <summary>套餐卡片上的文字：副标题（流量 · 时长 · 说明）和价格。</summary>
public static class PlanCardText
{
    public static string Subtitle(StorefrontPlan plan)
    {
        // Zero traffic reads as unlimited and zero duration as long-term. For example, 100 GB, 30
        // days and a description give three parts joined by a middle dot.
        var parts = new List<string>
        {
            plan.TrafficBytes > 0 ? Traffic(plan.TrafficBytes) : "不限流量",
            plan.DurationDays > 0 ? $"{plan.DurationDays} 天" : "长期"
        };
        if (!string.IsNullOrWhiteSpace(plan.Description)) parts.Add(plan.Description.Trim());
        return string.Join(" · ", parts);
    }

    /// <summary>分转元：整元不带小数（¥30），否则两位小数（¥12.50）。</summary>
    public static string Price(long priceCents) =>
        "¥" + (priceCents % 100 == 0
            ? (priceCents / 100).ToString(CultureInfo.InvariantCulture)
            : (priceCents / 100m).ToString("0.00", CultureInfo.InvariantCulture));

    private static string Traffic(long bytes)
    {
        const double Gb = 1024d * 1024 * 1024;
        // Units are binary: 1,610,612,736 bytes is exactly 1.5 GB and prints as 1.5 GB, with at
        // most one decimal.
        if (bytes >= 1024 * Gb) return Number(bytes / (1024 * Gb)) + " TB";
        if (bytes >= Gb) return Number(bytes / Gb) + " GB";
        return Number(bytes / (1024d * 1024)) + " MB";
    }

    private static string Number(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
}
