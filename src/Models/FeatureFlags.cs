/*
 * Both flags default to false when the panel omits them.
 */
namespace ClashClient.Models;

/// <summary>面板功能开关：是否允许自选节点、自选模式。</summary>
public sealed class FeatureFlags
{
    public bool NodeSelection { get; set; }
    public bool ModeSelection { get; set; }
}
