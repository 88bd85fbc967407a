/*
 * Decides whether a server-pushed forced popup should appear. It compares the popup's id and show
 * mode with the last id, app version and shown-ever flag recorded after a display.
 * ForcePopupDecision holds the rules and can read and write that record on AppSettings.
 * ForcePopupState keeps the same record in its own JSON file, loads it with AppSettings values as
 * the fallback, and saves it whenever Remember runs.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ClashClient.Models;

namespace ClashClient.Services;

/// <summary>强制弹窗展示策略（每次启动 / 仅首次或换版本 / 仅首次）。</summary>
public static class ForcePopupDecision
{
    public const string ModeEveryLaunch = "every_launch";
    public const string ModeOncePerVersion = "once_per_version";
    public const string ModeOnceEver = "once_ever";

    /// <summary>关闭可用等待的最长时间（秒），防止把按钮永久锁住。</summary>
    public const int MaxCloseDelaySeconds = 600;

    /// <summary>
    /// Null, blank or unknown modes count as once-per-version, and matching ignores case and
    /// surrounding spaces.
    /// </summary>
    public static string NormalizeShowMode(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        ModeEveryLaunch => ModeEveryLaunch,
        ModeOnceEver => ModeOnceEver,
        _ => ModeOncePerVersion
    };

    /// <summary>
    /// Zero or negative means no delay, and anything above 600 is capped at 600.
    /// </summary>
    public static int NormalizeCloseDelay(int seconds)
    {
        if (seconds <= 0)
        {
            return 0;
        }

        return seconds > MaxCloseDelaySeconds ? MaxCloseDelaySeconds : seconds;
    }

    public static bool ShouldShow(ForcePopupPayload? popup, AppSettings settings, string currentVersion) =>
        ShouldShow(popup, settings.PopupLastId, settings.PopupLastVersion, settings.PopupShownEver, currentVersion);

    public static bool ShouldShow(
        ForcePopupPayload? popup,
        string? lastId,
        string? lastVersion,
        bool shownEver,
        string currentVersion)
    {
        // Inactive popups and popups with a blank id never show.
        if (popup == null || !popup.Active)
        {
            return false;
        }

        string id = popup.Id?.Trim() ?? string.Empty;
        if (id.Length == 0)
        {
            return false;
        }

        bool sameId = id == (lastId ?? string.Empty).Trim();
        string prevVersion = lastVersion ?? string.Empty;

        // Every-launch always shows. Once-ever hides only when a popup was shown before and the id
        // matches, so a new id shows again. Once-per-version hides only when the recorded version
        // is non-empty, equals the current one, and the id matches. For example, last version 1.2,
        // current version 1.3 and the same id still shows.
        return NormalizeShowMode(popup.ShowMode) switch
        {
            ModeEveryLaunch => true,
            ModeOnceEver => !(shownEver && sameId),
            _ => !(prevVersion.Length > 0 && prevVersion == currentVersion && sameId)
        };
    }

    /// <summary>
    /// Only sets the three properties on the settings object; nothing is written to disk here.
    /// </summary>
    public static void Remember(ForcePopupPayload popup, AppSettings settings, string currentVersion)
    {
        settings.PopupLastId = popup.Id?.Trim() ?? string.Empty;
        settings.PopupLastVersion = currentVersion;
        settings.PopupShownEver = true;
    }
}

/// <summary>
/// 强制弹窗「已读记录」——单独文件保存，不放在 settings.json 里。
/// </summary>
public sealed class ForcePopupState
{
    private const string FileName = "popup-state.json";

    /// <summary>记录文件路径（不参与序列化）。</summary>
    [JsonIgnore]
    public string FilePath { get; private set; } = string.Empty;

    public string LastId { get; set; } = string.Empty;
    public string LastVersion { get; set; } = string.Empty;
    public bool ShownEver { get; set; }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public ForcePopupState()
    {
    }

    public ForcePopupState(string dataDirectory)
    {
        // A blank data directory leaves FilePath empty, which Save treats as nothing to persist.
        FilePath = string.IsNullOrEmpty(dataDirectory) ? string.Empty : Path.Combine(dataDirectory, FileName);
    }

    public static ForcePopupState Load(string dataDirectory, AppSettings? fallback = null)
    {
        var state = new ForcePopupState(dataDirectory);
        ForcePopupState fromSettings = FromSettings(fallback);
        // A missing, blank or unreadable file, or any parse error, yields the values copied from
        // the fallback settings.
        if (state.FilePath.Length == 0)
        {
            return fromSettings;
        }

        try
        {
            if (!File.Exists(state.FilePath))
            {
                return fromSettings;
            }

            string json = File.ReadAllText(state.FilePath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return fromSettings;
            }

            ForcePopupState? loaded = JsonSerializer.Deserialize<ForcePopupState>(json, JsonOptions);
            // Values the JSON sets to null, or a JSON document that is itself null, fall back to
            // the settings values.
            state.LastId = loaded?.LastId ?? fromSettings.LastId;
            state.LastVersion = loaded?.LastVersion ?? fromSettings.LastVersion;
            state.ShownEver = loaded?.ShownEver ?? fromSettings.ShownEver;
            return state;
        }
        catch
        {
            return fromSettings;
        }
    }

    /// <summary>把 settings.json 里记录的“已读弹窗”带过来，升级不因切换存储位置而重弹。</summary>
    public static ForcePopupState FromSettings(AppSettings? settings)
    {
        var state = new ForcePopupState();
        if (settings == null)
        {
            return state;
        }

        state.LastId = settings.PopupLastId ?? string.Empty;
        state.LastVersion = settings.PopupLastVersion ?? string.Empty;
        state.ShownEver = settings.PopupShownEver;
        return state;
    }

    /// <summary>
    /// Copies this record back into the settings; a null settings object is ignored.
    /// </summary>
    public void ApplyTo(AppSettings settings)
    {
        if (settings == null)
        {
            return;
        }

        settings.PopupLastId = LastId;
        settings.PopupLastVersion = LastVersion;
        settings.PopupShownEver = ShownEver;
    }

    public bool ShouldShow(ForcePopupPayload? popup, string currentVersion) =>
        ForcePopupDecision.ShouldShow(popup, LastId, LastVersion, ShownEver, currentVersion);

    public void Remember(ForcePopupPayload popup, string currentVersion)
    {
        // Updates the record and saves it at once. A failed save is only logged, so the popup may
        // show again on the next launch.
        LastId = popup.Id?.Trim() ?? string.Empty;
        LastVersion = currentVersion;
        ShownEver = true;
        Save();
    }

    /// <summary>落盘；失败（只读盘、杀软拦截）时返回 false 并记入诊断日志，
    /// 由调用方决定是否提示。</summary>
    public bool Save()
    {
        if (FilePath.Length == 0)
        {
            return true;
        }

        try
        {
            string? dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // FilePath is excluded by JsonIgnore, so only the three record fields are written.
            string json = JsonSerializer.Serialize(this, JsonOptions);
            // Writing to a .tmp file and then moving it over the target replaces the record in one
            // step, so an interrupted write leaves the previous file in place rather than a
            // half-written one.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
            File.Move(tmp, FilePath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            App.Log("保存强制弹窗记录失败（下次可能还会弹）：" + ex.Message);
            return false;
        }
    }
}
