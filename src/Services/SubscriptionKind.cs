namespace ClashClient.Services;

/// <summary>订阅类型;持久化时只存名称("clash"/"panel"/"file"),见 <see cref="SubscriptionEntry.KindName"/>。</summary>
public enum SubscriptionKind
{
    /// <summary>外源 Clash 配置订阅地址;未知或空白类型也回落到这里。</summary>
    Clash,

    /// <summary>本站面板订阅,节点随面板下发的配置而来,不走外源通道。</summary>
    Panel,

    /// <summary>本地 Clash 配置文件。</summary>
    File,
}
