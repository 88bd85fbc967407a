/*
 * Holds the user's settings as one JSON object in the data directory, with enums written as their
 * names. Load is the only place that records the path Save writes to, so instances must come from
 * Load. Passwords pass through SetPassword and GetPassword, which keep only the protected base64
 * form, and CanAutoLogin combines the account flags with a successful decrypt.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClashClient.Services;

/// <summary>
/// 用户设置（数据目录下的 settings.json）。密码只在 DPAPI（当前 Windows 用户）能保护时才保存，
/// 明文密码绝不落盘。
/// </summary>
public sealed class AppSettings
{
    private const string FileName = "settings.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private string _path = string.Empty;

    public bool RememberAccount { get; set; }
    public string RememberedEmail { get; set; } = string.Empty;
    /// <summary>DPAPI 加密后的密码（base64）；空 = 没保存。</summary>
    public string ProtectedPassword { get; set; } = string.Empty;
    public bool AutoLogin { get; set; }

    public ProxyMode Mode { get; set; } = ProxyMode.Rule;
    /// <summary>
    /// Connection is stored as a string rather than the enum; ConnectionModes.Parse turns an empty
    /// or unknown value back into SystemProxy.
    /// </summary>
    public string Connection { get; set; } = ConnectionModes.ToStorage(ConnectionMode.SystemProxy);
    /// <summary>空 = 自动选择。</summary>
    public string SelectedNode { get; set; } = string.Empty;
    public CloseBehavior CloseBehavior { get; set; } = CloseBehavior.Tray;
    public bool StartWithWindows { get; set; }
    public bool TrayHintShown { get; set; }

    public bool ExternalPluginsDisabled { get; set; }
    public bool PluginAutoCheckUpdates { get; set; } = true;
    public string? PluginRepoUrl { get; set; }

    // 宽高 ≤ 100 视为没保存；位置 int.MinValue 表示从没保存过。
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public int WindowLeft { get; set; } = int.MinValue;
    public int WindowTop { get; set; } = int.MinValue;
    public bool WindowMaximized { get; set; }

    // 旧版把强制弹窗的已读记录放在这里，ForcePopupState 迁移时读取。
    public string? PopupLastId { get; set; }
    public string? PopupLastVersion { get; set; }
    public bool PopupShownEver { get; set; }

    [JsonIgnore]
    public bool HasPassword => ProtectedPassword.Length > 0;

    /// <summary>读设置；文件不存在或损坏时用默认值，不抛异常。</summary>
    public static AppSettings Load(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, FileName);
        AppSettings? settings = null;
        try
        {
            if (File.Exists(path)) settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Current.Write("settings", "读取设置失败，使用默认值：" + ex.Message);
        }

        // A missing file, unreadable JSON or a literal null document all end up with default
        // settings.
        settings ??= new AppSettings();
        settings._path = path;
        // An explicit JSON null would override the initializers, so these strings are reset to
        // empty.
        settings.RememberedEmail ??= string.Empty;
        settings.ProtectedPassword ??= string.Empty;
        settings.SelectedNode ??= string.Empty;
        settings.Connection ??= string.Empty;
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing a sibling .tmp file and then moving it over the target replaces settings.json
        // only after the new content is fully written. Errors propagate to the caller.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions), new UTF8Encoding(false));
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>用 DPAPI 保存密码；空密码清掉已存的。不能受保护地保存时不存并返回 false。</summary>
    public bool SetPassword(string password)
    {
        // The field is cleared first, so a DPAPI failure leaves no password at all rather than the
        // previous one. An empty password just clears it and returns true.
        ProtectedPassword = string.Empty;
        if (string.IsNullOrEmpty(password)) return true;
        try
        {
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            ProtectedPassword = Convert.ToBase64String(data);
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Current.Write("settings", "DPAPI 不可用，不保存密码：" + ex.Message);
            return false;
        }
    }

    /// <summary>解出保存的密码；没有或解不开（换了 Windows 用户、重装系统）返回空串。</summary>
    public string GetPassword()
    {
        if (!HasPassword) return string.Empty;
        try
        {
            // Bad base64 or data protected by another user both land in the catch and yield an
            // empty string.
            var data = ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Current.Write("settings", "保存的密码解不开：" + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// This decrypts on every call, so a password that no longer decrypts disables auto-login even
    /// when both flags are set.
    /// </summary>
    public bool CanAutoLogin() =>
        AutoLogin && RememberAccount && RememberedEmail.Length > 0 && GetPassword().Length > 0;
}
