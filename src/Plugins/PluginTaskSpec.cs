namespace ClashClient.Plugins;

/// <summary>一个定时任务。</summary>
public sealed class PluginTaskSpec
{
    /// <summary>Id.</summary>
    public string Id { get; set; } = "";

    /// <summary>间隔秒数。默认一小时。</summary>
    public int EverySeconds { get; set; } = 3600;
}
