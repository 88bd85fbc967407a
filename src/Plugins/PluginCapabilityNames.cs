/*
 * Translates capability names between manifests, the wire and the UI. TryResolve normalises a
 * manifest name and looks it up in Aliases, which holds two spellings per capability, then falls
 * back to the enum's member names. ToWire yields one canonical spelling, and each it returns for
 * the ten listed capabilities is also an alias key, so its output resolves back to the same
 * capability. Label and Describe give UI text, falling back to the enum name and an empty string
 * for unlisted values. IsImplemented is true only for the ten listed.
 */
namespace ClashClient.Plugins;

/// <summary>能力在清单和线上传输里的名字，以及界面上的文字。</summary>
public static class PluginCapabilityNames
{
    /// <summary>清单里认得的写法，去掉连字符和下划线、转成小写后比对。</summary>
    private static readonly Dictionary<string, PluginCapability> Aliases = new(StringComparer.Ordinal)
    {
        ["noderoute"] = PluginCapability.NodeSource,
        ["nodesource"] = PluginCapability.NodeSource,
        ["selector"] = PluginCapability.NodeSelector,
        ["nodeselector"] = PluginCapability.NodeSelector,
        ["speedtester"] = PluginCapability.SpeedTester,
        ["speedtest"] = PluginCapability.SpeedTester,
        ["transformer"] = PluginCapability.ConfigTransformer,
        ["configtransformer"] = PluginCapability.ConfigTransformer,
        ["rules"] = PluginCapability.RuleProvider,
        ["ruleprovider"] = PluginCapability.RuleProvider,
        ["notify"] = PluginCapability.Notification,
        ["notification"] = PluginCapability.Notification,
        ["subsource"] = PluginCapability.SubscriptionSource,
        ["subscriptionsource"] = PluginCapability.SubscriptionSource,
        ["actions"] = PluginCapability.Actions,
        ["action"] = PluginCapability.Actions,
        ["hooks"] = PluginCapability.Hooks,
        ["hook"] = PluginCapability.Hooks,
        ["tasks"] = PluginCapability.Tasks,
        ["task"] = PluginCapability.Tasks
    };

    /// <summary>把清单里的一个名字翻成能力。数字写法不认。</summary>
    public static bool TryResolve(string raw, out PluginCapability capability)
    {
        // This is a placeholder on failure, so callers must check the return value.
        capability = PluginCapability.NodeSource;
        var trimmed = (raw ?? string.Empty).Trim();
        // Null, empty and whitespace-only input all end here.
        if (trimmed.Length == 0)
        {
            return false;
        }

        // Example: "Speed_Test" becomes "speedtest" and "config-transformer" becomes
        // "configtransformer", both alias keys.
        var key = trimmed.Replace("-", string.Empty).Replace("_", string.Empty).ToLowerInvariant();
        if (Aliases.TryGetValue(key, out var alias))
        {
            capability = alias;
            return true;
        }

        // Enum.TryParse accepts numeric strings such as "3" even when no member has that value, so
        // names starting with a digit are refused first.
        if (char.IsDigit(trimmed[0]))
        {
            return false;
        }

        // Reached only for names outside Aliases; it matches enum member names ignoring case,
        // using the trimmed text rather than the key with hyphens and underscores removed.
        return Enum.TryParse(trimmed, true, out capability);
    }

    /// <summary>翻回线上的名字。</summary>
    public static string ToWire(PluginCapability capability) => capability switch
    {
        PluginCapability.NodeSource => "nodesource",
        PluginCapability.NodeSelector => "nodeselector",
        PluginCapability.SpeedTester => "speedtester",
        PluginCapability.ConfigTransformer => "configtransformer",
        PluginCapability.RuleProvider => "ruleprovider",
        PluginCapability.Notification => "notification",
        PluginCapability.SubscriptionSource => "subscriptionsource",
        PluginCapability.Actions => "actions",
        PluginCapability.Hooks => "hooks",
        PluginCapability.Tasks => "tasks",
        _ => capability.ToString().ToLowerInvariant()
    };

    /// <summary>界面上显示的短名。</summary>
    public static string Label(PluginCapability capability) => capability switch
    {
        PluginCapability.NodeSource => "节点来源",
        PluginCapability.NodeSelector => "选节点",
        PluginCapability.SpeedTester => "测速",
        PluginCapability.ConfigTransformer => "配置改写",
        PluginCapability.RuleProvider => "规则",
        PluginCapability.Notification => "通知",
        PluginCapability.SubscriptionSource => "订阅",
        PluginCapability.Actions => "功能",
        PluginCapability.Hooks => "钩子",
        PluginCapability.Tasks => "定时任务",
        _ => capability.ToString()
    };

    /// <summary>界面上显示的一句说明。</summary>
    public static string Describe(PluginCapability capability) => capability switch
    {
        PluginCapability.NodeSource => "由插件提供节点列表，并进配置",
        PluginCapability.NodeSelector => "由插件决定连哪个节点",
        PluginCapability.SpeedTester => "由插件负责测速",
        PluginCapability.ConfigTransformer => "连接前改写配置",
        PluginCapability.RuleProvider => "由插件提供分流规则",
        PluginCapability.Notification => "连接成功、断开时发通知",
        PluginCapability.SubscriptionSource => "由插件提供订阅地址",
        PluginCapability.Actions => "在插件窗口里长出自己的按钮",
        PluginCapability.Hooks => "在连接前、连接后、断开时被调用",
        PluginCapability.Tasks => "按插件声明的间隔定时执行",
        _ => string.Empty
    };

    /// <summary>宿主是否已经支持这项能力。</summary>
    public static bool IsImplemented(PluginCapability capability) => capability is
        PluginCapability.NodeSource
        or PluginCapability.NodeSelector
        or PluginCapability.SpeedTester
        or PluginCapability.ConfigTransformer
        or PluginCapability.RuleProvider
        or PluginCapability.Notification
        or PluginCapability.SubscriptionSource
        or PluginCapability.Actions
        or PluginCapability.Hooks
        or PluginCapability.Tasks;
}
