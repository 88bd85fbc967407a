/*
 * Trust levels ordered from Isolated 0 to Trusted 2.
 */
namespace ClashClient.Plugins;

/// <summary>三档信任滑块；数值就是滑块的停止量（<see cref="PluginAccessLevels.Stop"/>）。</summary>
public enum PluginAccessLevel
{
    Isolated = 0,
    Restricted = 1,
    Trusted = 2
}
