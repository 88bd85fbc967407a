/*
 * Checks the node-choice logic in memory. Delay measurements are graded into a state and a tier.
 * NodeAutoSelect.Pick chooses among the first topN nodes using their delays, an optional speed
 * rank and a Mbps ceiling. ShouldSwitch leaves the current node only for a clearly faster one.
 * SpeedRank.FromMeta reads the time-slotted rank from the stub panel's seed.json, which is the
 * only input that comes from a file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ClashClient.Models;
using ClashClient.Services;
using Xunit;

namespace ClashClient.Tests;

/// <summary>延迟分档、自动选择（挑节点、防抖）和速率榜的时段。</summary>
public sealed class NodeSelectionTests
{
    private static readonly Dictionary<string, double> NoRank = new();

    /// <summary>
    /// Builds a name-to-delay map through the same factory the client uses; a negative millisecond
    /// value becomes a timeout entry, as the -1 row of the tier theory shows.
    /// </summary>
    private static Dictionary<string, NodeDelayResult> Delays(params (string Name, int Ms)[] items)
        => items.ToDictionary(i => i.Name, i => NodeDelayResult.FromMeasurement(i.Ms));

    [Theory]
    [InlineData(40, NodeDelayState.Ok, NodeDelayTier.Good)]
    [InlineData(300, NodeDelayState.Ok, NodeDelayTier.Fair)]
    [InlineData(800, NodeDelayState.Ok, NodeDelayTier.Bad)]
    [InlineData(-1, NodeDelayState.Timeout, NodeDelayTier.Bad)]
    public void MeasurementMapsToStateAndTier(int ms, NodeDelayState state, NodeDelayTier tier)
    {
        var delay = NodeDelayResult.FromMeasurement(ms);
        Assert.Equal((state, tier), (delay.State, delay.Tier));
    }

    [Fact]
    public void PickTakesTheFastestMeasuredNodeAmongTheFirstTopN()
    {
        // The two leading info-style entries must not use up the topN window. With 3, the window
        // is a, b and c, and b wins at 120 ms because c timed out. With 4, d at 10 ms joins the
        // window and wins.
        List<string> names = ["剩余流量：1 GB", "套餐到期：2027-01-01", "a", "b", "c", "d"];
        var delays = Delays(("a", 300), ("b", 120), ("c", -1), ("d", 10));
        Assert.Equal("b", NodeAutoSelect.Pick(names, delays, 3, [], NoRank, 0));
        Assert.Equal("d", NodeAutoSelect.Pick(names, delays, 4, [], NoRank, 0));
        // When no candidate in the window has a successful measurement, Pick returns an empty
        // string rather than a name.
        Assert.Equal("", NodeAutoSelect.Pick(names, Delays(("c", -1)), 4, [], NoRank, 0));
    }

    [Fact]
    public void PickPrefersTheSpeedRankUpToTheCeiling()
    {
        List<string> names = ["x", "y", "z", "slow"];
        var delays = Delays(("x", 250), ("y", 150), ("z", 50), ("slow", 900));
        var mbps = new Dictionary<string, double> { ["slow"] = 900, ["x"] = 500, ["y"] = 200 };
        List<string> rank = ["slow", "x", "y"];
        // 红档的榜首不要；不封顶时速率高者胜，封顶到 100 后 x、y 一样快，延迟低者胜。
        Assert.Equal("x", NodeAutoSelect.Pick(names, delays, 10, rank, mbps, 0));
        Assert.Equal("y", NodeAutoSelect.Pick(names, delays, 10, rank, mbps, 100));
        // With an empty rank, the ceiling has nothing to cap, so the lowest delay wins: z at 50
        // ms.
        Assert.Equal("z", NodeAutoSelect.Pick(names, delays, 10, [], NoRank, 100));
    }

    [Theory]
    [InlineData("", "a", 0, 100, true)]
    [InlineData("a", "a", 200, 200, false)]
    [InlineData("a", "b", 200, 150, false)]
    [InlineData("a", "b", 200, 120, true)]
    [InlineData("a", "b", 100, 60, false)]
    [InlineData("a", "b", -1, 900, true)]
    [InlineData("a", "b", 900, -1, false)]
    public void SwitchesOnlyWhenTheNewNodeIsEnoughFaster(string current, string candidate, int currentMs, int candidateMs, bool expected)
    {
        // The rows require the following. A candidate is taken when nothing is current. The same
        // node is never a switch. At a current 200 ms, 150 is too small a gain but 120 is enough.
        // At 100 ms, a 60 ms candidate still stays put. A timed-out current node yields even to a
        // 900 ms node, and a timed-out candidate is not taken.
        var delays = Delays(("a", currentMs), ("b", candidateMs));
        Assert.Equal(expected, NodeAutoSelect.ShouldSwitch(current, candidate, delays));
    }

    [Theory]
    [InlineData("2026-12-14T20:30:00+08:00", "晚高峰", "香港 01")]
    [InlineData("2026-12-15T01:00:00+08:00", "深夜", "日本 02")]
    [InlineData("2026-12-14T10:00:00+08:00", null, null)]
    [InlineData("2026-12-20T20:30:00+08:00", null, null)]
    public void SpeedRankUsesTheSlotOfNowUntilItExpires(string now, string? slot, string? top)
    {
        // 面板替身下发的 meta（seed.json），按 PanelClient 的方式读成 MetaData。
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "panel", "seed.json")))!;
        // The meta section is deserialized with the web defaults (camelCase names,
        // case-insensitive matching), as the client reads it.
        var payload = seed["meta"].Deserialize<MetaData>(JsonSerializerOptions.Web)!.SpeedRank;
        var rank = SpeedRank.FromMeta(payload, DateTimeOffset.Parse(now).ToUnixTimeSeconds());
        Assert.Equal(slot is not null, rank.Available);
        if (slot is null) return;
        Assert.Equal(slot, rank.Slot);
        Assert.Equal(top, rank.Nodes[0]);
        Assert.Equal(100, rank.CeilingMbps);
        // A null payload must give an unavailable rank whatever the time.
        Assert.False(SpeedRank.FromMeta(null, 0).Available);
    }
}
