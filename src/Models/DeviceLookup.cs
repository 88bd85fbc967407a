namespace ClashClient.Models;

/// <summary>回读本机设备：Found 为 true 才算注册生效。</summary>
public sealed class DeviceLookup
{
    public bool Found { get; set; }
    public string Status { get; set; } = string.Empty;
}
