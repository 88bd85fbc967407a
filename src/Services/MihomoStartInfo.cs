namespace ClashClient.Services;

/// <summary>内核启动（或接管）成功后的信息。</summary>
public sealed record MihomoStartInfo(string Version);
