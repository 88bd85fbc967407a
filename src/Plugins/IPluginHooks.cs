/*
 * Hook receivers get the event, a host snapshot and a cancellation token.
 */
namespace ClashClient.Plugins;

/// <summary>想收生命周期事件的内置插件实现它；同一事件的快照和外部插件共用一份。</summary>
public interface IPluginHooks
{
    Task OnHookAsync(PluginHookEvent hook, PluginHostSnapshot snapshot, CancellationToken cancellationToken);
}
