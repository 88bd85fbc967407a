/*
 * Login reply: session token plus optional device status and account summary blocks.
 */
namespace ClashClient.Models;

/// <summary>登录回包：令牌、本机设备状态和账号摘要。</summary>
public sealed class LoginResult
{
    public string Token { get; set; } = string.Empty;
    public DeviceInfo? Device { get; set; }
    public LoginAccountSummary? Account { get; set; }
}
