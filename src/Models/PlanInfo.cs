/*
 * Describes one plan the account owns: expiry text, whether it may connect and why not, the
 * traffic limit, usage in bytes and percent, and days left. Usage fields are nullable, so a
 * missing value stays distinct from zero.
 */
namespace ClashClient.Models;

/// <summary>账号拥有的一个套餐：到期、能否连接及原因、流量、剩余天数。</summary>
public sealed class PlanInfo
{
    public string Id { get; set; } = string.Empty;
    public string? Title { get; set; }

    /// <summary>到期时间文本；空串表示长期有效。</summary>
    public string ExpiresAt { get; set; } = string.Empty;

    public bool CanConnect { get; set; }

    /// <summary>expired / quota_exceeded / stopped / maintenance / disabled / device_not_active / device_blocked。</summary>
    public string? DenyReason { get; set; }

    /// <summary>0 表示不限流量。</summary>
    public long TrafficLimitBytes { get; set; }

    public long? UsedBytes { get; set; }
    public long? RemainingBytes { get; set; }
    public double? UsedPercent { get; set; }

    /// <summary>为空表示不限期。</summary>
    public int? RemainingDays { get; set; }
}
