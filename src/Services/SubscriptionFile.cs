namespace ClashClient.Services
{
using System.Collections.Generic;

/// <summary>
/// 订阅仓库的持久化文件结构:记录全部订阅与当前订阅 ID。这是本地订阅文件的结构,订阅内容
/// 与下载流程绝不混进来;下载与解析仍由上层编排唯一入口负责,这份结构只服务订阅管理。
/// </summary>
public sealed class SubscriptionFile
{
    /// <summary>文件格式版本,用于将来兼容演进,当前固定写 1。</summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// 当前使用的订阅 ID;为空值代表本地仓库里没有指定当前订阅。
    /// </summary>
    public string CurrentId { get; set; } = string.Empty;

    /// <summary>全部订阅记录,按排序顺序写入。</summary>
    public List<SubscriptionEntry> Subscriptions { get; set; } = new();
}
}
