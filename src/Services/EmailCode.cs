/*
 * Turns the server's optional email-code block into bounded settings, and computes the resend
 * countdown and button text shown while a code cooldown runs. FromMeta supplies ResendSeconds to
 * Remaining, whose result feeds ButtonLabel.
 */
using System;
using ClashClient.Models;

namespace ClashClient.Services;

/// <summary>发码相关配置（服务端 meta.email_code）。</summary>
public sealed class EmailCodeSettings
{
    public bool Enabled { get; init; }
    public int ResendSeconds { get; init; } = DefaultResendSeconds;
    public int CodeLength { get; init; } = DefaultCodeLength;
    public string ResetUrl { get; init; } = string.Empty;
    public string LoginUrl { get; init; } = string.Empty;

    public const int DefaultResendSeconds = 60;
    public const int DefaultCodeLength = 6;
    public const int MinResendSeconds = 30;
    public const int MaxResendSeconds = 3600;
    public const int MinCodeLength = 4;
    public const int MaxCodeLength = 10;

    /// <summary>
    /// A missing meta or payload yields defaults with Enabled false. Resend seconds are clamped
    /// into 30..3600, except that zero or negative means 60. For example, 10 becomes 30, 5000
    /// becomes 3600 and -1 becomes 60.
    /// </summary>
    public static EmailCodeSettings FromMeta(MetaData? meta)
    {
        EmailCodePayload? p = meta?.EmailCode;
        if (p == null)
        {
            return new EmailCodeSettings();
        }

        int resend = Math.Clamp(p.ResendSeconds, MinResendSeconds, MaxResendSeconds);
        if (p.ResendSeconds <= 0)
        {
            resend = DefaultResendSeconds;
        }

        int len = p.CodeLength;
        // Code length is not clamped: anything outside 4..10 falls back to 6, so 12 becomes 6, not
        // 10.
        if (len is < MinCodeLength or > MaxCodeLength)
        {
            len = DefaultCodeLength;
        }

        return new EmailCodeSettings
        {
            Enabled = p.Enabled,
            ResendSeconds = resend,
            CodeLength = len,
            ResetUrl = (p.ResetUrl ?? string.Empty).Trim(),
            LoginUrl = (p.LoginUrl ?? string.Empty).Trim()
        };
    }
}

/// <summary>发码冷却计算（UI 倒计时用）。</summary>
public static class EmailCodeCountdown
{
    /// <summary>
    /// MinValue means nothing has been sent yet. A negative elapsed time, from a clock moved back,
    /// also ends the cooldown. Ceiling keeps a partial second: 60 seconds with 12.3 elapsed gives
    /// 48.
    /// </summary>
    public static int Remaining(DateTimeOffset lastSentAt, int resendSeconds, DateTimeOffset now)
    {
        if (lastSentAt == DateTimeOffset.MinValue || resendSeconds <= 0)
        {
            return 0;
        }

        double elapsed = (now - lastSentAt).TotalSeconds;
        if (elapsed >= resendSeconds || elapsed < 0)
        {
            return 0;
        }

        return (int)Math.Ceiling(resendSeconds - elapsed);
    }

    public static string ButtonLabel(int remaining) =>
        remaining <= 0 ? "获取验证码" : $"{remaining} 秒后可重发";
}
