/*
 * Maps the three connection hooks between their dotted wire names and PluginHookEvent; TryParse
 * tolerates case and surrounding spaces, and ToWire reverses it.
 */
namespace ClashClient.Plugins;

/// <summary>钩子在清单和线上传输里的名字。</summary>
public static class PluginHookNames
{
    /// <summary>
    /// These constants double as the case labels in TryParse, so each wire name is written once.
    /// </summary>
    public const string ConnectBefore = "connect.before";
    public const string ConnectAfter = "connect.after";
    public const string Disconnect = "disconnect";

    /// <summary>所有钩子的名字，校验名字合不合法用。</summary>
    public static readonly IReadOnlyList<string> All = [ConnectBefore, ConnectAfter, Disconnect];

    /// <summary>小写 trim 后翻枚举，认不出来就返回 false。</summary>
    public static bool TryParse(string name, out PluginHookEvent hook)
    {
        switch ((name ?? string.Empty).Trim().ToLowerInvariant())
        {
            case ConnectBefore: hook = PluginHookEvent.ConnectBefore; return true;
            case ConnectAfter: hook = PluginHookEvent.ConnectAfter; return true;
            case Disconnect: hook = PluginHookEvent.Disconnect; return true;
            // The hook value is only a placeholder whenever false is returned.
            default: hook = PluginHookEvent.ConnectBefore; return false;
        }
    }

    /// <summary>翻回线上的名字。</summary>
    public static string ToWire(PluginHookEvent hook) => hook switch
    {
        PluginHookEvent.ConnectBefore => ConnectBefore,
        PluginHookEvent.ConnectAfter => ConnectAfter,
        _ => Disconnect
    };
}
