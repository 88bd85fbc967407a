/*
 * Plugin contract that supplies the node list, in the DomainContracts namespace.
 */
using ClashClient.Plugins;

namespace ClashClient.DomainContracts;

/// <summary>节点来源：节点从哪来可以被替换（比如换成别的面板）。</summary>
public interface INodeSource : IPlugin
{
    Task<IReadOnlyList<NodeEntry>> GetNodesAsync(CancellationToken cancellationToken);
}
