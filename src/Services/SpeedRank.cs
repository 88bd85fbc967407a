using ClashClient.Models;

namespace ClashClient.Services;

/// <summary>当前时段的速率榜：节点按实测速率从快到慢，供自动选择参考。</summary>
public sealed class SpeedRank
{
    public static SpeedRank Empty { get; } = new(string.Empty, Array.Empty<string>(), new Dictionary<string, double>(), 0);

    private SpeedRank(string slot, IReadOnlyList<string> nodes, IReadOnlyDictionary<string, double> nodesMbps, double ceilingMbps)
    {
        Slot = slot;
        Nodes = nodes;
        NodesMbps = nodesMbps;
        CeilingMbps = ceilingMbps;
    }

    public bool Available => Nodes.Count > 0;

    public string Slot { get; }

    public IReadOnlyList<string> Nodes { get; }

    public IReadOnlyDictionary<string, double> NodesMbps { get; }

    public double CeilingMbps { get; }

    /// <summary>取 now 所在时段的榜单；没有下发、已过期或当前时段没有数据时为 Empty。</summary>
    public static SpeedRank FromMeta(SpeedRankPayload? payload, long nowUnixSeconds)
    {
        if (payload is null || (payload.ExpiresAt > 0 && nowUnixSeconds >= payload.ExpiresAt))
            return Empty;

        var hour = DateTimeOffset.FromUnixTimeSeconds(nowUnixSeconds)
            .ToOffset(TimeSpan.FromMinutes(payload.UtcOffsetMinutes)).Hour;
        var slot = payload.Slots.FirstOrDefault(s => s.StartHour <= s.EndHour
            ? hour >= s.StartHour && hour < s.EndHour
            : hour >= s.StartHour || hour < s.EndHour);
        var nodes = slot?.Nodes
            .Where(n => n.Name.Length > 0 && n.Mbps > 0)
            .GroupBy(n => n.Name)
            .Select(g => g.First())
            .OrderByDescending(n => n.Mbps)
            .ToList();
        if (slot is null || nodes is not { Count: > 0 })
            return Empty;

        var name = string.IsNullOrWhiteSpace(slot.Name) ? $"{slot.StartHour}-{slot.EndHour}时" : slot.Name;
        return new SpeedRank(name, nodes.Select(n => n.Name).ToList(),
            nodes.ToDictionary(n => n.Name, n => n.Mbps), Math.Max(0, payload.CeilingMbps));
    }
}
