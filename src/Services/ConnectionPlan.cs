namespace ClashClient.Services;

/// <summary>一次连接实际采用的接管方式；<see cref="Warning"/> 非空时要提示用户（如 TUN 退回系统代理）。</summary>
public sealed record ConnectionPlan(bool UseTun, bool UseSystemProxy, string? Warning);
