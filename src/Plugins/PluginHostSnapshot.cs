namespace ClashClient.Plugins;

/// <summary>宿主当前状态的一份快照，插件可以读，不能改。</summary>
public sealed class PluginHostSnapshot
{
    /// <summary>客户端是否已连接。</summary>
    public bool Connected { get; init; }

    /// <summary>客户端版本号。</summary>
    public string HostVersion { get; init; } = "";

    /// <summary>当前选中的节点名。</summary>
    public string SelectedNodeName { get; init; } = "";

    /// <summary>Clash 工作模式。</summary>
    public string Mode { get; init; } = "";

    /// <summary>节点选择方式。</summary>
    public string ConnectionMode { get; init; } = "";
}
