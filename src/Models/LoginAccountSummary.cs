/*
 * Account part of a login reply: log-persist switch and plan count.
 */
namespace ClashClient.Models;

/// <summary>登录回包里的账号部分。</summary>
public sealed class LoginAccountSummary
{
    public bool? LogPersist { get; set; }
    public int PlanCount { get; set; }
}
