/*
 * Decides whether a plugin repository index offers newer versions than the installed plugins.
 * Compare matches each index entry to an installed plugin by exact id and keeps the ones for which
 * IsNewer holds. IsNewer compares dot-separated numeric segments and falls back to plain string
 * inequality when a version cannot be read as numbers.
 */
namespace ClashClient.Plugins;

/// <summary>
/// 插件有可用更新时的记录。
/// </summary>
/// <param name="Id">插件唯一标识。</param>
/// <param name="Name">插件名称。</param>
/// <param name="InstalledVersion">已安装版本。</param>
/// <param name="RepoVersion">仓库最新版本。</param>
/// <param name="Entry">仓库中对应的索引条目。</param>
public sealed record PluginUpdate(
    /// <summary>插件唯一标识。</summary>
    string Id,
    /// <summary>插件名称。</summary>
    string Name,
    /// <summary>已安装版本。</summary>
    string InstalledVersion,
    /// <summary>仓库最新版本。</summary>
    string RepoVersion,
    /// <summary>仓库中对应的索引条目。</summary>
    PluginIndexEntry Entry);

/// <summary>
/// 比较已安装插件与仓库索引中最新版本的工具。
/// </summary>
public static class PluginUpdateChecker
{
    /// <summary>
    /// 判断仓库版本是否比已安装版本更新。
    /// </summary>
    /// <param name="repoVersion">仓库中的版本。</param>
    /// <param name="installedVersion">已安装的版本；为空视为更新。</param>
    public static bool IsNewer(string? repoVersion, string? installedVersion)
    {
        if (string.IsNullOrWhiteSpace(repoVersion))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(installedVersion))
        {
            return true;
        }

        // 相同版本不算更新。
        if (string.Equals(repoVersion, installedVersion, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        int[]? repoParts = Parse(repoVersion), installedParts = Parse(installedVersion);

        // Equal strings have already returned false, so any unparsable pair that reaches this
        // fallback counts as newer. For example, "v2" against "1.0" gives true.
        if (repoParts is null || installedParts is null)
        {
            // 无法按数字比较的版本号，退化为字符串是否不同。
            return !string.Equals(repoVersion, installedVersion, StringComparison.OrdinalIgnoreCase);
        }

        // The shorter version is padded with zeros, so "1.2" and "1.2.0" compare equal and return
        // false. Segments compare as numbers, so "1.10" is newer than "1.9".
        int length = Math.Max(repoParts.Length, installedParts.Length);
        for (int i = 0; i < length; i++)
        {
            int left = i < repoParts.Length ? repoParts[i] : 0;
            int right = i < installedParts.Length ? installedParts[i] : 0;
            if (left != right)
            {
                return left > right;
            }
        }

        return false;
    }

    /// <summary>
    /// 找出已安装插件在仓库中的可用更新。
    /// </summary>
    /// <param name="host">插件宿主。</param>
    /// <param name="index">仓库插件索引。</param>
    public static IReadOnlyList<PluginUpdate> Compare(PluginHost host, PluginIndex index)
    {
        List<PluginUpdate> updates = [];
        foreach (PluginIndexEntry entry in index.Plugins)
        {
            // If several installed plugins share the id, only the first one is compared.
            LoadedPlugin? installed = host.Plugins.FirstOrDefault(
                plugin => string.Equals(plugin.Manifest.Id, entry.Id, StringComparison.Ordinal));
            if (installed is not null && IsNewer(entry.Version, installed.Manifest.Version))
            {
                // The display name falls back to the id when the index entry has no name.
                updates.Add(new PluginUpdate(
                    entry.Id,
                    string.IsNullOrWhiteSpace(entry.Name) ? entry.Id : entry.Name,
                    installed.Manifest.Version,
                    entry.Version,
                    entry));
            }
        }

        return updates;
    }

    private static int[]? Parse(string version)
    {
        string[] parts = version.Trim().Split('.');
        int[] numbers = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            // Only the leading digits of each segment count, so "3-beta" reads as 3 and
            // "1.2.3-beta" equals "1.2.3". A segment with no leading digit, or with digits too
            // large for int, makes the whole version unparsable.
            string digits = new(parts[i].TakeWhile(char.IsDigit).ToArray());
            if (digits.Length == 0 || !int.TryParse(digits, out numbers[i]))
            {
                return null;
            }
        }

        return numbers;
    }
}
