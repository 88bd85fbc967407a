/*
 * Holds the signed-in account as deserialized: contact fields, notice, device quota and count, log
 * switches, the local device, invite details and owned plans; strings and the plan list default
 * non-null.
 */
namespace ClashClient.Models;

/// <summary>已登录账号：套餐与用量、邀请、设备配额与本机设备、面板公告、日志开关（logPersist / logUploadRequested）。</summary>
public sealed class AccountInfo
{
    public string Email { get; set; } = string.Empty;
    public string Qq { get; set; } = string.Empty;
    public string? Status { get; set; }
    public string Notice { get; set; } = string.Empty;
    public int DeviceLimit { get; set; }
    public int ActiveDevices { get; set; }

    /// <summary>为空表示老面板没给，日志落盘保持原状。</summary>
    public bool? LogPersist { get; set; }

    public bool? LogUploadRequested { get; set; }
    public DeviceInfo? Device { get; set; }
    public InviteInfo? Invite { get; set; }
    public List<PlanInfo> Plans { get; set; } = new();
}
