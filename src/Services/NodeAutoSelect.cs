/*
 * Chooses the node for automatic mode and decides whether to move to it. Pick ranks tested nodes
 * by capped speed, with delay as the tiebreak, and ShouldSwitch adds hysteresis against the
 * current choice.
 */
namespace ClashClient.Services;

/// <summary>
/// 「自动选择」：在列表前 ScanTopN 个真实节点里挑一个。速率榜上延迟不算慢的节点按有效速率（封顶到套餐上限）优先，
/// 榜上没有可用的就挑延迟最低的。已经选定的节点只有在新节点明显更快时才换掉，免得来回跳。
/// </summary>
public static class NodeAutoSelect
{
    public const int ScanTopN = 20;

    /// <summary>新节点延迟至多是当前的这个比例才换。</summary>
    private const double SwitchRatio = 0.7;

    /// <summary>并且至少快这么多毫秒。</summary>
    private const int SwitchMinGainMs = 50;

    /// <summary>返回选中的节点名；前 topN 个里没有测通的节点时返回空串。</summary>
    public static string Pick(
        IReadOnlyList<string> nodeNames,
        IReadOnlyDictionary<string, NodeDelayResult> delays,
        int topN,
        IReadOnlyList<string> rankNodes,
        IReadOnlyDictionary<string, double> rankNodesMbps,
        double ceilingMbps)
    {
        // Info entries are skipped before counting, so topN counts real nodes only. Nodes with no
        // result, or whose state is not Ok, are dropped.
        var usable = nodeNames
            .Where(name => !ConfigEngine.IsInfoNode(name))
            .Take(topN)
            .Select(name => (Name: name, Delay: delays.GetValueOrDefault(name) ?? NodeDelayResult.Unknown))
            .Where(c => c.Delay.State == NodeDelayState.Ok)
            .ToList();
        if (usable.Count == 0) return string.Empty;

        double Effective(string name)
        {
            var mbps = rankNodesMbps.GetValueOrDefault(name);
            // With a ceiling of 100, a 150 Mbps node counts as 100, so two nodes above the cap tie
            // and the lower delay wins.
            return ceilingMbps > 0 ? Math.Min(mbps, ceilingMbps) : mbps;
        }

        var ranked = usable
            .Where(c => c.Delay.Tier != NodeDelayTier.Bad && rankNodes.Contains(c.Name) && Effective(c.Name) > 0)
            .OrderByDescending(c => Effective(c.Name))
            .ThenBy(c => c.Delay.Ms)
            .ToList();
        return ranked.Count > 0 ? ranked[0].Name : usable.MinBy(c => c.Delay.Ms).Name;
    }

    /// <summary>当前还没有选定、或当前节点已测不通时直接换；否则候选必须明显更快。</summary>
    public static bool ShouldSwitch(string currentPick, string candidate, IReadOnlyDictionary<string, NodeDelayResult> delays)
    {
        if (candidate.Length == 0 || candidate == currentPick) return false;
        if (currentPick.Length == 0) return true;
        if (!delays.TryGetValue(currentPick, out var current) || current.State != NodeDelayState.Ok) return true;
        if (!delays.TryGetValue(candidate, out var next) || next.State != NodeDelayState.Ok) return false;
        // With the current node at 300 ms, a 200 ms candidate switches (200 ≤ 210, gain 100). With
        // the current node at 100 ms, a 60 ms candidate does not (gain 40 < 50).
        return next.Ms <= current.Ms * SwitchRatio && current.Ms - next.Ms >= SwitchMinGainMs;
    }
}
