/*
 * Lists the security permissions that a plugin manifest can ask the user for.
 */
namespace ClashClient.Plugins;

/// <summary>清单可以申请的安全权限；线上写法见 <see cref="PluginPermissions"/>。</summary>
public enum PluginPermission
{
    Files,
    Hook,
    Network
}
