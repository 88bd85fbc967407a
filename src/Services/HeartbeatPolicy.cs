/*
 * Decides whether a device heartbeat is due. One is sent only while connected and logged in, and
 * at least 60 seconds after the last one.
 */
using System;

namespace ClashClient.Services;

/// <summary>
/// 设备心跳：已连接且已登录时每 60 秒发一次。
/// </summary>
public static class HeartbeatPolicy
{
    /// <summary>设备心跳间隔（秒）。</summary>
    public const int IntervalSeconds = 60;

    public static bool ShouldSend(
        bool connected,
        bool loggedIn,
        DateTimeOffset lastSentAt,
        DateTimeOffset now)
    {
        if (!connected || !loggedIn)
        {
            return false;
        }

        // MinValue means never sent, and a negative elapsed time sends at once. For example, 59
        // seconds gives false and 60 gives true.
        if (lastSentAt == DateTimeOffset.MinValue)
        {
            return true;
        }

        TimeSpan elapsed = now - lastSentAt;
        if (elapsed < TimeSpan.Zero)
        {
            return true;
        }

        return elapsed >= TimeSpan.FromSeconds(IntervalSeconds);
    }
}
