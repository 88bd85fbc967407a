/*
 * Holds the plugin list deserialized from a repository index file.
 */
namespace ClashClient.Plugins;

/// <summary>插件仓库的索引：<c>{"plugins":[…]}</c>。</summary>
public sealed class PluginIndex
{
    public IReadOnlyList<PluginIndexEntry> Plugins { get; init; } = [];
}
