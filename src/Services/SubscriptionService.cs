/*
 * Fetches an external subscription from a local file or over HTTP, hands the text to
 * ClashSubscriptionParser, and on success stores the parsed nodes as JSON through ProtectedFile
 * under a per-id cache file that LoadCache reads back. MergeIntoConfig works on raw Clash YAML
 * text as a list of lines. It appends rendered node entries to the end of the top-level proxies
 * block, renaming any name that clashes with an existing one, then lists the new names in one
 * proxy group. Block bounds, groups and insertion points are all found by indentation: two spaces
 * for group items, four for group keys, six for group list entries. When the config can't be
 * handled, the merge returns the input text unchanged with zero nodes added.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.IO;
using ClashClient.Models;

namespace ClashClient.Services;

public sealed class SubscriptionService
{
    /// <summary>
    /// Used whenever the constructor gets no HttpClient; being static, every instance built that
    /// way shares this one client and its 20-second timeout.
    /// </summary>
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _cacheDirectory;
    private readonly HttpClient _http;

    public SubscriptionService(string cacheDirectory, HttpClient? http = null)
    {
        _cacheDirectory = cacheDirectory;
        _http = http ?? Shared;
    }

    /// <summary>拉取并解析一份外源订阅。</summary>
    public async Task<FetchResult> FetchAsync(SubscriptionEntry entry, CancellationToken cancellationToken = default)
    {
        // Panel entries are rejected before any file or network access.
        if (entry.IsPanel)
        {
            return FetchResult.Fail("本站订阅不走外源通道");
        }
        string raw;
        try
        {
            if (entry.IsFile)
            {
                // 文件类型：直接读取本地文件
                raw = await System.IO.File.ReadAllTextAsync(entry.Url, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Any exception here, including a timeout or cancellation, is caught below and
                // returned as a failure message rather than thrown.
                raw = await _http.GetStringAsync(entry.Url, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            return FetchResult.Fail("下载失败：" + ex.Message);
        }

        var parsed = ClashSubscriptionParser.Parse(raw);
        // A parse that succeeds but yields zero nodes is also a failure; the parser's own error is
        // used when it gave one.
        if (!parsed.Success || parsed.Count == 0)
        {
            return FetchResult.Fail(string.IsNullOrEmpty(parsed.Error) ? "订阅里没有可用的节点" : parsed.Error);
        }

        // A failed cache write is swallowed, so the fetch still succeeds and any earlier cache
        // file is left as it was.
        try
        {
            SaveCache(entry.Id, parsed.Nodes);
        }
        catch
        {
        }

        return new FetchResult(true, parsed.Count, parsed.Format, null, parsed.Nodes);
    }

    /// <summary>读取上次成功的缓存；没有就返回空表。</summary>
    public IReadOnlyList<SubscriptionNode> LoadCache(string id)
    {
        // A missing file, unreadable protected data and bad JSON all give an empty list, so
        // callers can't tell "no cache" from a broken one.
        try
        {
            var path = CachePath(id);
            if (!File.Exists(path))
            {
                return Array.Empty<SubscriptionNode>();
            }
            var json = ProtectedFile.ReadProtected(path);
            if (json is null)
            {
                return Array.Empty<SubscriptionNode>();
            }
            return JsonSerializer.Deserialize<List<SubscriptionNode>>(json) ?? new List<SubscriptionNode>();
        }
        catch
        {
            return Array.Empty<SubscriptionNode>();
        }
    }

    private void SaveCache(string id, IReadOnlyList<SubscriptionNode> nodes)
    {
        Directory.CreateDirectory(_cacheDirectory);
        ProtectedFile.WriteProtected(CachePath(id), JsonSerializer.Serialize(nodes));
    }

    /// <summary>
    /// Example: id "a/b c" maps to "sub-a_b_c.json" inside the cache directory.
    /// </summary>
    private string CachePath(string id) => Path.Combine(_cacheDirectory, "sub-" + SafeName(id) + ".json");

    /// <summary>
    /// Keeps letters, digits, '-' and '_' (Unicode letters included) and turns every other
    /// character into '_'. An empty id becomes "sub". Different ids can map to the same file, e.g.
    /// "a.b" and "a/b" both become "a_b".
    /// </summary>
    private static string SafeName(string id)
    {
        var builder = new StringBuilder(id.Length);
        foreach (var c in id)
        {
            builder.Append(char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_');
        }
        return builder.Length == 0 ? "sub" : builder.ToString();
    }


    /// <summary>
    /// 把外源节点合进一份 Clash 配置的线路表。
    ///
    /// 做法是字符串级编辑：在 proxies 块末尾插入节点条目、把同名条目追加到
    /// 一个代理组里，其余内容保持原样。这样合并不依赖 YAML 库来重写整份配置
    /// （那会丢掉注释和样式）。
    /// </summary>
    /// <param name="configYaml">目标配置的 YAML 文本。</param>
    /// <param name="nodes">解析出来的外源节点。</param>
    /// <param name="suffix">改名后缀，避免和已有节点撞名。</param>
    /// <param name="preferGroups">优先往哪个代理组里塞；找不到就退回到第一个 select 组。</param>
    public static MergeResult MergeIntoConfig(
        string configYaml,
        IReadOnlyList<SubscriptionNode> nodes,
        string suffix = " ·外源",
        IReadOnlyList<string>? preferGroups = null)
    {
        preferGroups ??= new[] { "节点选择", "PROXY", "Proxy", "手动切换", "select" };
        // An empty config or an empty node list returns the input untouched with nothing added.
        if (string.IsNullOrWhiteSpace(configYaml) || nodes.Count == 0)
        {
            return new MergeResult(configYaml, 0, Array.Empty<string>());
        }

        // CRLF is folded to LF, and the result is joined with '\n', so merged output always has LF
        // line endings.
        var lines = configYaml.Replace("\r\n", "\n").Split('\n').ToList();
        // Only a "proxies:" key at column 0 counts; the indented proxies: keys inside groups don't
        // match.
        var proxiesStart = lines.FindIndex(line => line.StartsWith("proxies:", StringComparison.Ordinal));
        if (proxiesStart < 0)
        {
            return new MergeResult(configYaml, 0, Array.Empty<string>());
        }

        // 行内写的空列表（proxies: []）改成块写法，节点条目才能接在下面；别的行内值接不上，原样返回。
        var inlineValue = lines[proxiesStart]["proxies:".Length..].Trim();
        if (inlineValue == "[]")
        {
            lines[proxiesStart] = "proxies:";
        }
        else if (inlineValue.Length > 0 && !inlineValue.StartsWith('#'))
        {
            // A value such as "[a, b]", or "[] # note", can't have block items appended, so the
            // config is returned unchanged. A value that is only a comment passes through.
            return new MergeResult(configYaml, 0, Array.Empty<string>());
        }

        // 顶层块的边界：从起始行往下找第一个非缩进、非注释的行。
        var proxiesEnd = BlockEnd(lines, proxiesStart);

        // 已有的节点名，用来避免重名。
        var existing = new HashSet<string>(StringComparer.Ordinal);
        // Only entries in the "  - name:" form are seen; entries written in flow style add no
        // names to the clash set.
        for (var i = proxiesStart + 1; i < proxiesEnd; i++)
        {
            var match = ProxyNameLine.Match(lines[i]);
            if (match.Success)
            {
                existing.Add(Unquote(match.Groups[1].Value));
            }
        }

        var finalNames = new List<string>();
        var proxyBlock = new List<string>();
        foreach (var node in nodes)
        {
            // Each chosen name joins the set at once, so two nodes with the same DisplayName still
            // get distinct names.
            var name = UniqueName(node.DisplayName, existing, suffix);
            existing.Add(name);
            finalNames.Add(name);
            proxyBlock.AddRange(RenderProxy(node, name));
        }

        if (proxyBlock.Count == 0)
        {
            return new MergeResult(configYaml, 0, Array.Empty<string>());
        }

        // proxiesEnd is the next top-level key. Trailing blank lines and column-0 comments
        // therefore stay above the new entries.
        lines.InsertRange(proxiesEnd, proxyBlock);
        var added = finalNames.Count;

        // 往一个代理组里追加，方便用户直接从现有代理组里选中它。
        var groupsStart = lines.FindIndex(line => line.StartsWith("proxy-groups:", StringComparison.Ordinal));
        if (groupsStart >= 0)
        {
            var groupsEnd = BlockEnd(lines, groupsStart);
            var target = FindGroupForNames(lines, groupsStart, groupsEnd, preferGroups);
            // 0 means no group was found. A real group line always sits after the proxy-groups
            // line, so it can never be at index 0.
            if (target > 0)
            {
                // May insert a "    proxies:" header itself; the index it returns already accounts
                // for that line.
                var insertAt = GroupProxiesInsertPoint(lines, target, groupsEnd);
                lines.InsertRange(insertAt, finalNames.Select(name => "      - " + Quote(name)));
            }
        }

        return new MergeResult(string.Join('\n', lines), added, finalNames);
    }

    /// <summary>
    /// Returns the index of the first line after start that is non-empty and starts with neither a
    /// space nor '#', or lines.Count if there is none. A tab-indented line also ends the block.
    /// </summary>
    private static int BlockEnd(List<string> lines, int start)
    {
        for (var i = start + 1; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line.Length == 0)
            {
                continue;
            }
            if (!line.StartsWith(" ", StringComparison.Ordinal) && !line.StartsWith("#", StringComparison.Ordinal))
            {
                return i;
            }
        }
        return lines.Count;
    }

    /// <summary>在 proxy-groups 里找一个最适合放外源节点的选择组。</summary>
    private static int FindGroupForNames(List<string> lines, int from, int to, IReadOnlyList<string> preferGroups)
    {
        // 顶层组：缩进两格的 - name:。
        var groups = new List<(int Index, string Name, string Type)>();
        for (var i = from + 1; i < to; i++)
        {
            // The '-' must sit at column 2, so list items nested deeper, such as a group's own
            // proxy entries, never match.
            var match = System.Text.RegularExpressions.Regex.Match(lines[i], @"^\s{2}-\s+name:\s*(.+?)\s*$");
            if (!match.Success)
            {
                continue;
            }
            var type = GroupType(lines, i, to);
            groups.Add((i, Unquote(match.Groups[1].Value), type));
        }

        // 先按名字匹配；再退到第一个 select 组。
        foreach (var prefer in preferGroups)
        {
            // The tuple default has Index 0, which is used as "not found". Preferred names are
            // tried in list order and compared case-insensitively, so "PROXY" and "Proxy" pick the
            // same group.
            var hit = groups.FirstOrDefault(g => string.Equals(g.Name, prefer, StringComparison.OrdinalIgnoreCase));
            if (hit.Index > 0)
            {
                return hit.Index;
            }
        }
        // Falls back to the first group whose type is select, or returns 0 when none is.
        var select = groups.FirstOrDefault(g => string.Equals(g.Type, "select", StringComparison.OrdinalIgnoreCase));
        return select.Index;
    }

    /// <summary>
    /// Looks between this group's name line and the next "  - name:" line for a type key at exactly
    /// four spaces. Returns an empty string when the group has none.
    /// </summary>
    private static string GroupType(List<string> lines, int nameIndex, int blockEnd)
    {
        for (var i = nameIndex + 1; i < blockEnd; i++)
        {
            if (lines[i].Length > 0 && lines[i].StartsWith("  - name:", StringComparison.Ordinal))
            {
                break;
            }
            var match = System.Text.RegularExpressions.Regex.Match(lines[i], @"^\s{4}type:\s*(\S+)\s*$");
            if (match.Success)
            {
                return Unquote(match.Groups[1].Value);
            }
        }
        return string.Empty;
    }

    /// <summary>插到组里 proxies 列表的末尾：找出那个缩进更深的 `proxies:` 块。</summary>
    private static int GroupProxiesInsertPoint(List<string> lines, int groupNameIndex, int blockEnd)
    {
        var proxyListStart = -1;
        for (var i = groupNameIndex + 1; i < blockEnd; i++)
        {
            if (lines[i].Length > 0 && lines[i].StartsWith("  - name:", StringComparison.Ordinal))
            {
                break;
            }
            if (System.Text.RegularExpressions.Regex.IsMatch(lines[i], @"^\s{4}proxies:\s*$"))
            {
                proxyListStart = i;
                continue;
            }
            // After the proxies header, the next four-space key (use:, url: and so on) ends the
            // list.
            if (proxyListStart >= 0 && System.Text.RegularExpressions.Regex.IsMatch(lines[i], @"^\s{4}\S"))
            {
                // 离开 proxies 列表进了下一个键（use:/url: 之类）。
                break;
            }
        }
        // Inserting at groupNameIndex + 1 shifts later lines down, so groupNameIndex + 2 is the
        // slot directly under the new header.
        if (proxyListStart < 0)
        {
            // 组里没有自己的 proxies 列表（比如只用 use:）：在组的开头补一个。
            lines.Insert(groupNameIndex + 1, "    proxies:");
            return groupNameIndex + 2;
        }
        // 跳过 proxies 下面已有的缩进项。
        var insertAt = proxyListStart + 1;
        // Example: header at 10 and items at 11 and 12 gives 13. A blank or comment line inside
        // the list stops the scan early.
        while (insertAt < blockEnd && System.Text.RegularExpressions.Regex.IsMatch(lines[insertAt], @"^\s{6}-\s"))
        {
            insertAt++;
        }
        return insertAt;
    }

    /// <summary>把一条节点序列化成 Mihomo 顶层 proxies 列表里的缩进条目。</summary>
    private static IEnumerable<string> RenderProxy(SubscriptionNode node, string name)
    {
        // Null values are skipped. Any "name" key from the map is dropped because the unique name
        // was already written on the first line.
        var map = node.ToClashProxy();
        yield return "  - name: " + Quote(name);
        foreach (var pair in map)
        {
            if (pair.Value is null || string.Equals(pair.Key, "name", StringComparison.Ordinal))
            {
                continue;
            }
            yield return "    " + pair.Key + ": " + Value(pair.Value);
        }
    }

    /// <summary>
    /// Booleans and integers are written bare. Anything else, doubles and collections included,
    /// becomes a quoted ToString() string.
    /// </summary>
    private static string Value(object value) => value switch
    {
        bool b => b ? "true" : "false",
        int i => i.ToString(),
        long l => l.ToString(),
        _ => Quote(value.ToString() ?? string.Empty),
    };

    /// <summary>
    /// Example: with "HK" and "HK ·外源" taken, the loop yields "HK ·外源2". An empty base name is
    /// replaced by a fixed default before the check.
    /// </summary>
    private static string UniqueName(string baseName, HashSet<string> existing, string suffix)
    {
        if (baseName.Length == 0)
        {
            baseName = "外源节点";
        }
        if (!existing.Contains(baseName))
        {
            return baseName;
        }
        var candidate = baseName + suffix;
        var index = 2;
        while (existing.Contains(candidate))
        {
            candidate = baseName + suffix + index;
            index++;
        }
        return candidate;
    }

    // YAML 单引号字符串：内部的 ' 写成 ''。
    internal static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// A single-quoted value has its doubled quotes restored. A double-quoted value only loses its
    /// outer quotes, and escape sequences are left as they are.
    /// </summary>
    internal static string Unquote(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Length >= 2 && trimmed[0] == '\'' && trimmed[^1] == '\'')
        {
            return trimmed[1..^1].Replace("''", "'");
        }
        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
        {
            return trimmed[1..^1];
        }
        return trimmed;
    }

    /// <summary>
    /// Same pattern as the group-name match in FindGroupForNames: a list item at exactly two spaces
    /// of indent.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ProxyNameLine =
        new(@"^\s{2}-\s+name:\s*(.+?)\s*$", System.Text.RegularExpressions.RegexOptions.Compiled);

    public readonly record struct FetchResult(
        bool Success,
        int NodeCount,
        string Format,
        string? Error,
        IReadOnlyList<SubscriptionNode> Nodes)
    {
        /// <summary>
        /// Failures carry an empty Format and an empty node list, so callers never get null here.
        /// </summary>
        public static FetchResult Fail(string error) => new(false, 0, "", error, Array.Empty<SubscriptionNode>());
    }

    /// <summary>
    /// Added equals AddedNames.Count on a successful merge and 0 when the text is returned
    /// unchanged.
    /// </summary>
    public readonly record struct MergeResult(string Yaml, int Added, IReadOnlyList<string> AddedNames);
}
