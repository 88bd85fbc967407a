/*
 * Gates log uploads: the caller must ask, uploading must be enabled, and 300 seconds must have
 * passed since the last upload.
 */
using System;

namespace ClashClient.Services;

/// <summary>
/// 日志上传策略：必须三者同时满足才真上传：
/// 1. 调用方显式请求；
/// 2. 已启用上传；
/// 3. 距离上次真上传已满 <see cref="IntervalSeconds"/> 秒。
/// </summary>
public static class LogUploadPolicy
{
    public const int IntervalSeconds = 300;

    public static bool ShouldUpload(
        bool requested,
        bool enabled,
        DateTimeOffset lastUploadAt,
        DateTimeOffset now)
    {
        if (!requested)
        {
            return false;
        }

        if (!enabled)
        {
            return false;
        }

        // MinValue means never uploaded, and a negative elapsed time uploads at once. For example,
        // 299 seconds gives false and 300 gives true.
        if (lastUploadAt == DateTimeOffset.MinValue)
        {
            return true;
        }

        TimeSpan elapsed = now - lastUploadAt;
        if (elapsed < TimeSpan.Zero)
        {
            return true;
        }

        return elapsed >= TimeSpan.FromSeconds(IntervalSeconds);
    }
}
