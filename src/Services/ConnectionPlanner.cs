/*
 * Turns the requested mode and TUN-component availability into flags for TUN and system proxy,
 * plus an optional warning.
 */
namespace ClashClient.Services;

/// <summary>把用户选的接管方式和提权组件是否可用，换成本次连接的实际方案。</summary>
public static class ConnectionPlanner
{
    public static ConnectionPlan Resolve(ConnectionMode requested, bool tunChannelAvailable) => requested switch
    {
        ConnectionMode.Tun when tunChannelAvailable => new ConnectionPlan(true, false, null),
        // 没装提权组件：TUN 退回系统代理，保证能连上。
        ConnectionMode.Tun => new ConnectionPlan(false, true,
            "这台机器还没装提权组件，TUN 模式用不了，本次先用系统代理连接。"),
        ConnectionMode.Direct => new ConnectionPlan(false, false, null),
        _ => new ConnectionPlan(false, true, null)
    };
}
