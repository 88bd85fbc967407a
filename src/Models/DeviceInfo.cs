namespace ClashClient.Models;

/// <summary>面板眼里的本机设备；Status 为 active / pending / blocked，只有 active 能连接。</summary>
public sealed class DeviceInfo
{
    public string Status { get; set; } = string.Empty;
}
