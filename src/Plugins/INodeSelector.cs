/*
 * Plugin contract that picks one node name from the given entries.
 */
namespace ClashClient.Plugins;

/// <summary>选节点；返回节点名，null 表示不做选择。</summary>
public interface INodeSelector : IPlugin
{
    Task<string?> SelectAsync(IReadOnlyList<NodeEntry> nodes, CancellationToken cancellationToken);
}
