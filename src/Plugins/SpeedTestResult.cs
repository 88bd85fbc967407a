namespace ClashClient.Plugins;

/// <summary>一个节点的测速结果。</summary>
/// <param name="NodeName">节点名。</param>
/// <param name="DelayMs">时延，毫秒。</param>
/// <param name="Error">失败时的原因。</param>
public sealed record SpeedTestResult(string NodeName, int DelayMs, string? Error);
