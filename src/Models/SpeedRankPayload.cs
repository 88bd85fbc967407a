namespace ClashClient.Models;

/// <summary>
/// 面板 meta 里的「速率榜」：按时段给出实测最快的节点和速率。
/// {"expiresAt":1765800000,"utcOffsetMinutes":480,"ceilingMbps":100,
///  "slots":[{"name":"晚高峰","startHour":19,"endHour":23,"nodes":[{"name":"香港 01","mbps":230.5}]}]}
/// </summary>
public sealed class SpeedRankPayload
{
    /// <summary>过期时刻（Unix 秒）；0 表示不过期。</summary>
    public long ExpiresAt { get; set; }

    /// <summary>时段按哪个时区划分（相对 UTC 的分钟数）。</summary>
    public int UtcOffsetMinutes { get; set; }

    /// <summary>套餐速率上限；超过它的速率对用户没有区别。0 表示不限。</summary>
    public double CeilingMbps { get; set; }

    public List<SpeedRankSlot> Slots { get; set; } = new();
}

/// <summary>一个时段：[startHour, endHour)，endHour 小于 startHour 时跨零点。</summary>
public sealed class SpeedRankSlot
{
    public string? Name { get; set; }

    public int StartHour { get; set; }

    public int EndHour { get; set; }

    public List<SpeedRankNode> Nodes { get; set; } = new();
}

public sealed class SpeedRankNode
{
    public string Name { get; set; } = string.Empty;

    public double Mbps { get; set; }
}
