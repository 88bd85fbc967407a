/*
 * Holds one node's delay result and maps a raw kernel measurement onto a state and a colour tier.
 */
namespace ClashClient.Services;

/// <summary>一个节点的延迟：状态、毫秒数和颜色档。</summary>
public sealed record NodeDelayResult(NodeDelayState State, int Ms, NodeDelayTier Tier)
{
    /// <summary>低于它算快（绿）。</summary>
    private const int GoodBelowMs = 300;

    /// <summary>低于它算一般（黄），再高算慢（红）。</summary>
    private const int FairBelowMs = 800;

    public static NodeDelayResult Unknown { get; } = new(NodeDelayState.Unknown, 0, NodeDelayTier.Muted);

    public static NodeDelayResult Testing { get; } = new(NodeDelayState.Testing, 0, NodeDelayTier.Muted);

    /// <summary>内核测得的毫秒数；负数表示超时或连不上。</summary>
    public static NodeDelayResult FromMeasurement(int ms) => ms < 0
        ? new(NodeDelayState.Timeout, 0, NodeDelayTier.Bad)
        : new(NodeDelayState.Ok, ms, ms < GoodBelowMs ? NodeDelayTier.Good : ms < FairBelowMs ? NodeDelayTier.Fair : NodeDelayTier.Bad);
}
