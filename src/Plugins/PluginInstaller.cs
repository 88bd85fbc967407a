/*
 * Reads a repository index and resolves each package address against the index address. Installs a
 * package by extracting it into a dot-prefixed staging folder, checking its manifest and moving it
 * into place. Also removes installed plugin folders. The staging folder starts empty and is
 * deleted in a finally block however the install ends. FindFolder serves both install and
 * uninstall: it prefers the folder named after the id and otherwise searches for a hand-placed
 * folder whose manifest has that id. All network access goes through the PluginFetcher passed to
 * each call.
 */
using System.IO.Compression;
using System.Text.Json;

namespace ClashClient.Plugins;

/// <summary>
/// 从插件仓库读索引、装插件、卸插件。安装包是插件目录打的 zip（plugin.json 在包根，或在包里唯一的文件夹里），
/// 解到 插件目录/&lt;id&gt;；已装的同 id 插件原地替换。
/// </summary>
public sealed class PluginInstaller(string pluginRoot)
{
    /// <summary>
    /// Web defaults give case-insensitive, camelCase matching, so "plugins", "id" and "url" in the
    /// index fill the C# properties. Comments and trailing commas are accepted.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>读仓库索引（repoUrl 就是索引 JSON 的地址）；安装包地址按索引地址换成绝对地址。</summary>
    public async Task<PluginIndex> FetchIndexAsync(string repoUrl, PluginFetcher fetcher)
    {
        var bytes = await fetcher.GetBytesAsync(repoUrl).ConfigureAwait(false);
        PluginIndex? index;
        try
        {
            // A JSON literal null deserializes to null, which the loop below treats as an empty
            // index.
            index = JsonSerializer.Deserialize<PluginIndex>(bytes, JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new FormatException("插件仓库索引不是合法 JSON：" + ex.Message, ex);
        }
        // Throws UriFormatException if repoUrl is not an absolute URI; package addresses are
        // resolved against this base.
        var baseUri = new Uri(repoUrl);
        var entries = new List<PluginIndexEntry>();
        // OfType drops null array items. A relative Url such as pkg/a.zip resolves against the
        // folder of the index address, and an absolute Url stays as it is.
        foreach (var entry in index?.Plugins.OfType<PluginIndexEntry>() ?? [])
        {
            // An entry whose package address cannot be made absolute cannot be installed, so it is not listed.
            if (Uri.TryCreate(baseUri, entry.Url, out var url))
            {
                entries.Add(entry with { Url = url.AbsoluteUri });
            }
        }
        return new PluginIndex { Plugins = entries };
    }

    /// <summary>下载安装包，校验清单，装到插件目录；已经装了就原地换新。之后要重新扫描插件才生效。</summary>
    public async Task InstallAsync(PluginIndexEntry entry, PluginFetcher fetcher)
    {
        // The id becomes a folder name under pluginRoot, so it is checked before any download or
        // file work.
        if (!PluginManifest.IsValidId(entry.Id))
        {
            throw new FormatException("插件 id 不合法：" + entry.Id);
        }
        var bytes = await fetcher.GetBytesAsync(entry.Url).ConfigureAwait(false);
        Directory.CreateDirectory(pluginRoot);
        // Dot folders are skipped by the scan, so a half-extracted package is never loaded.
        var staging = Path.Combine(pluginRoot, ".staging-" + entry.Id);
        // Clears a staging folder left by an earlier run, because ExtractToDirectory without
        // overwrite throws on files that already exist.
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, true);
        }
        try
        {
            // The whole package is held in memory. A payload that is not a zip makes ZipArchive
            // throw, and the exception reaches the caller after the finally block has cleaned up.
            using (var zip = new ZipArchive(new MemoryStream(bytes)))
            {
                // ExtractToDirectory refuses entries that would land outside the folder.
                zip.ExtractToDirectory(staging);
            }
            var folder = staging;
            // Unwraps the single-folder layout. Only when the root has no plugin.json, no files
            // and exactly one subfolder does that subfolder become the plugin folder; for example,
            // a zip holding only myplugin/plugin.json installs from staging/myplugin.
            if (!File.Exists(Path.Combine(folder, "plugin.json")) && Directory.GetFiles(staging).Length == 0
                && Directory.GetDirectories(staging) is [var only])
            {
                folder = only;
            }
            var manifestPath = Path.Combine(folder, "plugin.json");
            if (!File.Exists(manifestPath))
            {
                throw new FormatException("安装包里没有 plugin.json");
            }
            var manifest = PluginManifest.Parse(await File.ReadAllTextAsync(manifestPath).ConfigureAwait(false));
            // The package's own id must match the index entry, so a package cannot install itself
            // into another plugin's folder.
            if (manifest.Id != entry.Id)
            {
                throw new FormatException($"安装包里的插件 id（{manifest.Id}）和仓库索引（{entry.Id}）对不上");
            }
            // Reuses an existing folder for this id, even a hand-placed one with another name, so
            // an update replaces the plugin instead of adding a second copy.
            var target = FindFolder(entry.Id) ?? Path.Combine(pluginRoot, entry.Id);
            if (Directory.Exists(target))
            {
                // Directory.Move needs a target that does not exist, so the old folder is removed
                // first.
                Directory.Delete(target, true);
            }
            Directory.Move(folder, target);
        }
        finally
        {
            // Also runs after success. If the move took staging itself, it no longer exists; if it
            // took a subfolder, the now-empty staging folder is removed here.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }
        }
    }

    /// <summary>删掉插件的目录；找不到就什么也不做。</summary>
    public void Uninstall(string pluginId)
    {
        // FindFolder returns null for an invalid id or a missing folder, so uninstalling is then a
        // no-op.
        if (FindFolder(pluginId) is { } folder)
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// 插件目录/&lt;id&gt;，或者（手工放进来的插件）plugin.json 里 id 相同的那个目录。
    /// </summary>
    private string? FindFolder(string pluginId)
    {
        // The id is checked before it is joined into a path under pluginRoot.
        if (!PluginManifest.IsValidId(pluginId) || !Directory.Exists(pluginRoot))
        {
            return null;
        }
        var direct = Path.Combine(pluginRoot, pluginId);
        if (Directory.Exists(direct))
        {
            return direct;
        }
        // The fallback search skips dot folders, like the host's scan, and returns the first match
        // in GetDirectories order.
        foreach (var folder in Directory.GetDirectories(pluginRoot))
        {
            var manifestPath = Path.Combine(folder, "plugin.json");
            try
            {
                // Only FormatException from Parse is caught, so a folder with a malformed manifest
                // is just skipped.
                if (!Path.GetFileName(folder).StartsWith('.') && File.Exists(manifestPath)
                    && PluginManifest.Parse(File.ReadAllText(manifestPath)).Id == pluginId)
                {
                    return folder;
                }
            }
            catch (FormatException)
            {
                // 清单坏了的目录不是要找的插件
            }
        }
        return null;
    }
}
