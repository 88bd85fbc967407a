/*
 * Maps ConnectionMode to and from the lowercase strings kept in settings, and supplies the title
 * and hint text for each mode.
 */
namespace ClashClient.Services;

/// <summary>接管方式与设置里保存的字符串互转，以及界面上的说明文字。</summary>
public static class ConnectionModes
{
    /// <summary>
    /// The input is trimmed and lowercased, so " TUN " parses as Tun. Null, empty, "system" and any
    /// unknown text fall back to SystemProxy.
    /// </summary>
    public static ConnectionMode Parse(string? stored) => stored?.Trim().ToLowerInvariant() switch
    {
        "tun" => ConnectionMode.Tun,
        "direct" => ConnectionMode.Direct,
        _ => ConnectionMode.SystemProxy
    };

    public static string ToStorage(ConnectionMode mode) => mode switch
    {
        ConnectionMode.Tun => "tun",
        ConnectionMode.Direct => "direct",
        _ => "system"
    };

    public static string Title(ConnectionMode mode) => mode switch
    {
        ConnectionMode.Tun => "TUN 模式",
        ConnectionMode.Direct => "仅本地端口",
        _ => "系统代理"
    };

    public static string Hint(ConnectionMode mode) => mode switch
    {
        ConnectionMode.Tun => "TUN 模式：由提权组件接管本机全部流量，不认系统代理的程序也会走代理。",
        ConnectionMode.Direct => "仅本地端口：不改系统代理，只有手动把代理设成本机端口的程序才走代理。",
        _ => "系统代理：连接时把 Windows 系统代理指向本客户端，浏览器等程序会自动走代理。"
    };
}
