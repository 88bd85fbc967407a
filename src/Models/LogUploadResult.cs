/*
 * Log upload reply carrying the byte count the server stored.
 */
namespace ClashClient.Models;

/// <summary>日志上传回包：服务端存下的字节数。</summary>
public sealed class LogUploadResult
{
    public long SizeBytes { get; set; }
}
