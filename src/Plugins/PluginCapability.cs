/*
 * Ten capabilities a manifest may declare, numbered implicitly from zero in declaration order.
 */
namespace ClashClient.Plugins;

/// <summary>插件能干的事（清单里的 capabilities）。名字要和清单写法对得上：解析兜底走 Enum.TryParse。</summary>
public enum PluginCapability
{
    NodeSource,
    NodeSelector,
    SpeedTester,
    ConfigTransformer,
    RuleProvider,
    Notification,
    SubscriptionSource,
    Actions,
    Hooks,
    Tasks
}
