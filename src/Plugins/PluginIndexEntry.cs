/*
 * A record, so FetchIndexAsync can copy an entry with a rewritten Url through a with expression.
 */
namespace ClashClient.Plugins;

/// <summary>仓库索引里的一个插件。</summary>
public sealed record PluginIndexEntry
{
    public string Id { get; init; } = "";

    public string? Name { get; init; }

    public string Version { get; init; } = "";

    public string? Description { get; init; }

    /// <summary>安装包（插件目录打的 zip）的地址；读索引时已按索引地址换成绝对地址。</summary>
    public string Url { get; init; } = "";
}
