namespace ClashClient.Services;

/// <summary>
/// 版本检测：最新版本比本机新 → 可更新；本机低于最低版本，或服务端强制且有新版本 → 必须更新。
/// </summary>
public static class VersionCheck
{
    public sealed record Decision(
        string LatestVersion, bool UpdateAvailable, bool MustUpdate, string Notes, string DownloadUrl);

    public static Decision Evaluate(string currentVersion, string? latestVersion, string? minClientVersion,
        bool forceUpdate, string? downloadUrl, string? releaseNotes)
    {
        var current = Parse(currentVersion);
        var latest = Parse(latestVersion);
        var minimum = Parse(minClientVersion);
        var newer = current != null && latest != null && latest > current;
        var belowMinimum = current != null && minimum != null && current < minimum;
        var latestText = (latestVersion ?? string.Empty).Trim();
        // 只给了最低版本：拿它当“最新”展示。
        if (latestText.Length == 0 && belowMinimum) latestText = (minClientVersion ?? string.Empty).Trim();
        return new Decision(
            latestText,
            newer || belowMinimum,
            belowMinimum || (forceUpdate && newer),
            (releaseNotes ?? string.Empty).Trim(),
            (downloadUrl ?? string.Empty).Trim());
    }

    /// <summary>取 "v1.2.3-beta+abc" 的数字部分；取不到返回 null（不比较）。</summary>
    private static Version? Parse(string? text)
    {
        var value = (text ?? string.Empty).Trim().TrimStart('v', 'V');
        var end = value.IndexOfAny(['-', '+', ' ']);
        if (end >= 0) value = value[..end];
        if (!Version.TryParse(value.Contains('.') ? value : value + ".0", out var version)) return null;
        // 1.2 与 1.2.0 视为相同版本。
        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
    }
}
