/*
 * PanelClient throws this exception for failed panel calls, and it keeps the parsed error fields
 * as read-only properties.
 */
namespace ClashClient.Services;

/// <summary>面板返回的错误（非 2xx）：{code, message}；queue_full 另带排队位置、排队人数和重试等待秒数。</summary>
public sealed class PanelException : Exception
{
    public PanelException(string message, string? code, int statusCode,
        int queuePosition = 0, int queueSize = 0, int retryAfterSeconds = 0) : base(message)
    {
        Code = code;
        StatusCode = statusCode;
        QueuePosition = queuePosition;
        QueueSize = queueSize;
        RetryAfterSeconds = retryAfterSeconds;
    }

    /// <summary>
    /// Code is null when the reply had no code or was not JSON, and StatusCode is 200 for a
    /// successful reply that could not be parsed.
    /// </summary>
    public string? Code { get; }

    /// <summary>HTTP 状态码；401 表示登录已失效。</summary>
    public int StatusCode { get; }

    /// <summary>排在第几位；0 表示未知。</summary>
    public int QueuePosition { get; }

    public int QueueSize { get; }

    public int RetryAfterSeconds { get; }
}
