namespace ClashClient.Models;

/// <summary>设备注册回包；Created 为 true 表示这次新建。</summary>
public sealed class DeviceRegistration
{
    public bool Created { get; set; }
    public string Status { get; set; } = string.Empty;
}
