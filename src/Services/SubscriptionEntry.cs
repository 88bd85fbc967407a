/*
 * Defines one saved subscription record: where to fetch it, its kind, whether it is enabled, its
 * display position and a summary of the last fetch. The kind is stored as a lowercase name, and
 * KindOf parses that name back into SubscriptionKind. KindName turns a kind into its stored name
 * again. SubscriptionStore runs kinds through KindName(KindOf) to normalize them, and it passes
 * records across its boundary only as Clone copies.
 */
namespace ClashClient.Services
{
using System;

/// <summary>
/// 持久化的订阅记录:用户输入的订阅地址与它的元数据。一条记录只描述"去哪下"以及最近一次拉取
/// 的结果摘要,不保存任何配置正文;正文的下载、解析由上层编排完成。
/// </summary>
public sealed class SubscriptionEntry
{
    /// <summary>
    /// 订阅的唯一标识。编辑(<see cref="SubscriptionStore.Update"/>)只改名称、类型与地址
    /// 等字段,订阅 ID 保持不变。
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>显示名称,由添加者自定义,可随时改。</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 订阅类型,见 <see cref="SubscriptionKind"/>;只保存它的名称,读回时按同样规则解析,
    /// 未知或空白值统一回落为 Clash 订阅。
    /// </summary>
    public string Kind { get; set; } = "clash";

    /// <summary>订阅地址。</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>是否启用;禁用只代表这条记录暂时不参与拉取,不会删除任何数据。</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>列表中的显示顺序,数值越小越靠前。</summary>
    public int SortOrder { get; set; }

    /// <summary>最近一次尝试拉取的时间;尚未拉取过时为空。</summary>
    public DateTimeOffset? LastFetchAt { get; set; }

    /// <summary>
    /// 最近一次拉取失败的原因;没有失败时为空串。
    /// </summary>
    public string LastError { get; set; } = string.Empty;

    /// <summary>最近一次拉取解析出的节点数量,0 表示从未拉取或拉到的是空配置。</summary>
    public int NodeCount { get; set; }

    /// <summary>最近一次更新拉取结果的时间。</summary>
    public DateTimeOffset? LastUpdatedAt { get; set; }

    /// <summary>是否面板订阅。</summary>
    public bool IsPanel => KindOf == SubscriptionKind.Panel;

    /// <summary>是否 Clash 订阅。</summary>
    public bool IsClash => KindOf == SubscriptionKind.Clash;

    /// <summary>是否本地配置文件。</summary>
    public bool IsFile => KindOf == SubscriptionKind.File;

    /// <summary>
    /// 订阅节点归属的机场订阅名(<c>provider</c>),未提供时为空。
    /// </summary>
    public string ProvidedBy { get; set; } = string.Empty;

    /// <summary>由 <see cref="Kind"/> 解析出的类型;未知或空白值按 Clash 订阅处理。</summary>
    public SubscriptionKind KindOf =>
        System.Enum.TryParse<SubscriptionKind>(Kind, ignoreCase: true, out var parsed)
            ? parsed
            : SubscriptionKind.Clash;

    /// <summary>返回类型对应的持久化名称,与 <see cref="Kind"/> 的取值一致。</summary>
    public static string KindName(SubscriptionKind kind)
    {
        // Panel and File get their own names, and every other value becomes "clash". Run together
        // with KindOf, this normalizes the text: "PANEL" parses to Panel and is stored back as
        // "panel", while "weird" falls back to Clash and becomes "clash".
        return kind switch
        {
            SubscriptionKind.Panel => "panel",
            SubscriptionKind.File => "file",
            _ => "clash",
        };
    }

    /// <summary>复制一份独立记录,修改副本不会影响原记录。</summary>
    public SubscriptionEntry Clone()
    {
        // Copies every stored property. SubscriptionStore hands out clones, and it serializes
        // clones when it saves, so a property left out here would be dropped from both copies and
        // the saved file.
        return new SubscriptionEntry
        {
            Id = Id,
            Name = Name,
            Kind = Kind,
            Url = Url,
            Enabled = Enabled,
            SortOrder = SortOrder,
            LastFetchAt = LastFetchAt,
            LastError = LastError,
            NodeCount = NodeCount,
            LastUpdatedAt = LastUpdatedAt,
            ProvidedBy = ProvidedBy,
        };
    }
}
}
