/*
 * Applies the server's log_persist value to the diagnostic log's authorization, but only when the
 * server returned a value.
 */
namespace ClashClient.Services;

/// <summary>
/// 日志授权决策：服务端取不到 <c>meta.log_persist</c> 时保持现状、不改动授权；
/// 只按服务端显式返回的值设置。
/// </summary>
public static class LogAuthorization
{
    /// <summary>原样采用服务端值；为空表示取不到。</summary>
    public static bool? Decide(bool? serverValue) => serverValue;

    /// <summary>用服务端值设置诊断日志授权；<paramref name="logPersist"/> 为空视为取不到 → 不改动并返回 false。</summary>
    public static bool Apply(DiagnosticLog log, bool? logPersist, string reason)
    {
        // Null leaves the authorization unchanged and returns false. True or false is passed to
        // SetAuthorized together with the reason.
        bool? persist = Decide(logPersist);
        if (persist == null)
        {
            return false;
        }

        log.SetAuthorized(persist.Value, reason);
        return true;
    }
}
