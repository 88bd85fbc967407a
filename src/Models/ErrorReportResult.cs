namespace ClashClient.Models;

/// <summary>错误报告回包；Accepted 为 true 才清本地副本。</summary>
public sealed class ErrorReportResult
{
    public bool Accepted { get; set; }
}
