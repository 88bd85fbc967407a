/*
 * Names the three connection lifecycle points at which a plugin hook can run.
 */
namespace ClashClient.Plugins;

/// <summary>生命周期事件；线上名字见 <see cref="PluginHookNames"/>。</summary>
public enum PluginHookEvent
{
    ConnectBefore,
    ConnectAfter,
    Disconnect
}
