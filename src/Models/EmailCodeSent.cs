namespace ClashClient.Models;

/// <summary>发验证码回包；ResendAfter 为面板要求的重发等待（秒），0 表示按 meta。</summary>
public sealed class EmailCodeSent
{
    public int ResendAfter { get; set; }
}
