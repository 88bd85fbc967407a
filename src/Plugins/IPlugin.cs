/*
 * Contract for in-process plugins: metadata, plus asynchronous initialization with a context and
 * shutdown.
 */
using ClashClient.DomainContracts;

namespace ClashClient.Plugins;

/// <summary>进程内（内置）插件的基本约定：身份和生命周期。</summary>
public interface IPlugin
{
    PluginMetadata Metadata { get; }

    Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken);

    Task ShutdownAsync(CancellationToken cancellationToken);
}
