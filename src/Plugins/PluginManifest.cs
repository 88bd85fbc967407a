/*
 * Models plugin.json and the checks that decide whether a plugin may be installed, plus
 * wire-string mappings for access levels and permissions. Parse deserializes leniently (any name
 * casing, comments, trailing commas) and rewrites Permissions through
 * PluginPermissions.NormalizeDeclared. It then runs Validate, so a manifest returned by Parse
 * holds only canonical lower-case permission names. Validate checks id, version, entry and
 * capability count, then actions, then hooks and tasks, throwing FormatException at the first
 * failure. Every capability check goes through Requires, which rebuilds the resolved list from the
 * raw Capabilities strings on each call.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClashClient.Plugins;

/// <summary>
/// 插件目录里的 plugin.json—插件对宿主的自我描述。
/// </summary>
/// <remarks>
/// 一条插件的完整生命周期：<br/>
/// <list type="number">
/// <item><description>开发者写 plugin.json，声明身份、入口和它想使用的能力。</description></item>
/// <item><description>管理器安装时校验清单：<c>id</c> 必须稳定，<c>entry</c> 只能指向插件目录内部的文件，
///       <c>capabilities</c> 至少得声明一项。</description></item>
/// <item><description>宿主启动时按清单发现插件；<c>hooks</c> 声明要接收的事件，<c>actions</c> 声明功能入口。</description></item>
/// </list>
/// </remarks>
public sealed class PluginManifest
{
    /// <summary>
    /// Shared by every Parse call. Case-insensitive matching lets "Entry", "entry" or "ENTRY" bind
    /// to the same property.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        // 允许清单里写注释，解析时跳过
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// FromMetadata sets this to true. Parse keeps whatever the JSON supplied, false when absent.
    /// </summary>
    public bool BuiltIn { get; set; }

    /// <summary>
    /// Validate requires this to pass IsValidId.
    /// </summary>
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>
    /// Validate only requires this to be non-blank; no version format is enforced.
    /// </summary>
    public string Version { get; set; } = "";

    /// <summary>启动文件，相对于插件目录，不得越界（管理器校验）。</summary>
    public string Entry { get; set; } = "";

    public string Author { get; set; } = "";

    public string Description { get; set; } = "";

    public string Homepage { get; set; } = "";

    /// <summary>
    /// Holds raw names as written. Validate only counts them, so a list of unrecognised names still
    /// passes the "at least one" rule even though ResolveCapabilities ignores every entry.
    /// </summary>
    public List<string> Capabilities { get; set; } = [];

    /// <summary>显示在插件详情里的小按钮。插件自己声明自己能干什么，宿主不猜。</summary>
    public List<PluginActionSpec> Actions { get; set; } = [];

    /// <summary>插件想接收的生命周期事件。</summary>
    public List<string> Hooks { get; set; } = [];

    /// <summary>插件自己声明的定时任务。</summary>
    public List<PluginTaskSpec> Tasks { get; set; } = [];

    /// <summary>
    /// 安全权限（<c>files</c> / <c>hook</c> / <c>network</c>），与 v1 的 <c>capabilities</c> 分离。
    /// </summary>
    /// <remarks>
    /// 插件自己声明想要什么权限。解析后统一为 <c>PluginPermission</c> 的 wire 写法（大小写不敏感），
    /// 无法识别的项被丢弃。
    /// </remarks>
    [JsonConverter(typeof(LenientStringListConverter))]
    public List<string> Permissions { get; set; } = [];

    /// <summary>
    /// This default applies when the manifest omits the field.
    /// </summary>
    public string MinHostVersion { get; set; } = "1.0.0";

    /// <summary>
    /// 解析并校验清单。格式错误、缺字段、入口越界都在这里以 <see cref="FormatException"/> 拒绝——
    /// 管理器据此给出可读报错，而不是装上一条运行时才炸的插件。
    /// </summary>
    public static PluginManifest Parse(string json)
    {
        // Null, empty or whitespace-only text is rejected before the deserializer sees it.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new FormatException("plugin.json 为空");
        }

        PluginManifest? manifest;
        try
        {
            // Syntax errors surface as JsonException and are rewrapped so callers handle a single
            // exception type.
            manifest = System.Text.Json.JsonSerializer.Deserialize<PluginManifest>(json, Options);
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new FormatException("plugin.json 不是合法 JSON：" + ex.Message, ex);
        }

        // The JSON literal null deserializes to a null manifest instead of throwing.
        if (manifest is null)
        {
            throw new FormatException("plugin.json 解析结果为空");
        }

        // 权限统一收成 wire 写法，无法识别或重复的项丢弃。
        manifest.Permissions = PluginPermissions.NormalizeDeclared(manifest.Permissions);
        // Normalization runs before validation, so unknown permission strings are silently
        // dropped, not rejected.
        manifest.Validate();
        return manifest;
    }

    /// <summary>一条清单的合法性，防止之后有人把非法清单直接拼进 UI 或进程启动路径。</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Id))
        {
            throw new FormatException("plugin.json 缺少 id");
        }

        if (!IsValidId(Id))
        {
            throw new FormatException($"插件 id 不合法：{Id}（只允许小写字母、数字、点、短横线，6-64 字符）");
        }

        if (string.IsNullOrWhiteSpace(Version))
        {
            throw new FormatException("plugin.json 缺少 version");
        }

        if (string.IsNullOrWhiteSpace(Entry))
        {
            throw new FormatException("plugin.json 缺少 entry");
        }

        // Any ".." substring fails, even inside a name such as "a..b.py". Leading slashes and any
        // colon also fail, so "C:\x.exe" and "/bin/sh" are rejected while "bin/run.py" passes.
        if (Entry.Contains("..", StringComparison.Ordinal) || Entry.StartsWith('/') ||
            Entry.StartsWith('\\') || Entry.Contains(':', StringComparison.Ordinal))
        {
            throw new FormatException($"entry 必须是指向插件目录内的相对路径，当前为 {Entry}");
        }

        // This counts raw strings, not resolved capabilities.
        if (Capabilities.Count == 0)
        {
            throw new FormatException("plugin.json 至少声明一个 capability");
        }

        // Actions are checked before hooks and tasks, so an action error is reported first.
        ValidateActions();
        ValidateHooksAndTasks();
    }

    /// <summary>校验钩子和任务声明，宿主只运行插件自己声明的最小事件集。</summary>
    private void ValidateHooksAndTasks()
    {
        // Declaring hooks requires the hooks capability, but the reverse isn't enforced: the
        // capability with an empty hook list passes. Actions, by contrast, enforce both
        // directions.
        if (Hooks.Count > 0 && !Requires(PluginCapability.Hooks))
        {
            throw new FormatException("plugin.json 里有 hooks，但 capabilities 里没写 hooks");
        }

        // The count limit applies before each name is parsed, so nine valid hooks still fail.
        if (Hooks.Count > 8)
        {
            throw new FormatException("hooks 最多声明 8 个");
        }

        var seenHooks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in Hooks)
        {
            if (!PluginHookNames.TryParse(raw, out var hook))
            {
                throw new FormatException("不认识的钩子事件：" + raw);
            }

            // Duplicates are compared on the wire name of the parsed hook. Any two spellings that
            // TryParse maps to the same hook count as a repeat.
            if (!seenHooks.Add(PluginHookNames.ToWire(hook)))
            {
                throw new FormatException("钩子事件重复：" + raw);
            }
        }

        if (Tasks.Count > 0 && !Requires(PluginCapability.Tasks))
        {
            throw new FormatException("plugin.json 里有 tasks，但 capabilities 里没写 tasks");
        }

        if (Tasks.Count > 8)
        {
            throw new FormatException("tasks 最多声明 8 个");
        }

        var seenTasks = new HashSet<string>(StringComparer.Ordinal);
        foreach (var task in Tasks)
        {
            // A missing id becomes empty and fails the length check below. Trimming happens before
            // both the character check and the duplicate check.
            var taskId = task.Id?.Trim() ?? string.Empty;
            // Lengths 1 through 64 pass. An id with a space or a slash fails IsSafeId.
            if (taskId.Length is > 64 or 0 || !IsSafeId(taskId))
            {
                throw new FormatException("任务 id 只能是 1 到 64 个字母、数字、点、短横线或下划线：" + taskId);
            }

            if (!seenTasks.Add(taskId))
            {
                throw new FormatException("任务 id 重复：" + taskId);
            }

            // Both bounds are inclusive: 30 and 86400 pass, 29 and 86401 fail.
            if (task.EverySeconds is < 30 or > 86400)
            {
                throw new FormatException($"任务 {taskId} 的间隔应在 30 到 86400 秒之间");
            }
        }
    }

    /// <summary>任务的标识只允许固定安全字符集。</summary>
    private static bool IsSafeId(string value)
    {
        // An empty string returns true here, so the caller must rule out length zero first, as
        // ValidateHooksAndTasks does.
        foreach (var ch in value)
        {
            if (!(ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '.' or '-' or '_'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// 校验 <see cref="Actions"/>。单项畸形（空 id、重复 id、超长字段）直接拒绝安装。
    /// </summary>
    private void ValidateActions()
    {
        // The actions capability and a non-empty Actions list must appear together. Either one
        // without the other is rejected.
        if (Actions.Count == 0)
        {
            if (Requires(PluginCapability.Actions))
            {
                throw new FormatException("声明了 actions 能力，但 plugin.json 里没有 actions");
            }

            return;
        }

        if (!Requires(PluginCapability.Actions))
        {
            throw new FormatException("plugin.json 里有 actions，但 capabilities 里没写 actions");
        }

        if (Actions.Count > 32)
        {
            throw new FormatException("一个插件最多声明 32 个功能入口");
        }

        // Ordinal comparison treats "Run" and "run" as distinct ids.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var action in Actions)
        {
            var id = action.Id?.Trim() ?? string.Empty;
            if (id.Length == 0)
            {
                throw new FormatException("actions 里有一项缺少 id");
            }

            if (id.Length > 64)
            {
                throw new FormatException("功能 id 太长：" + id);
            }

            // This uses the same character set as IsSafeId, checked inline so the error message
            // names actions.
            foreach (var ch in id)
            {
                if (!(ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '.' or '-' or '_'))
                {
                    throw new FormatException("功能 id 只允许字母、数字、点、短横线、下划线：" + id);
                }
            }

            if (!seen.Add(id))
            {
                throw new FormatException("功能 id 重复：" + id);
            }

            // Length limits apply after trimming, so a 40-character title with surrounding spaces
            // still passes.
            var title = action.Title?.Trim() ?? string.Empty;
            if (title.Length == 0)
            {
                throw new FormatException($"功能 {id} 缺少 title");
            }

            if (title.Length > 40)
            {
                throw new FormatException($"功能 {id} 的 title 超过 40 字");
            }

            // A null description counts as length 0, and an empty description is allowed.
            if ((action.Description?.Trim().Length ?? 0) > 200)
            {
                throw new FormatException($"功能 {id} 的 description 超过 200 字");
            }
        }
    }

    /// <summary>插件 id 只允许一个稳定、无路径字符的小写名字。</summary>
    public static bool IsValidId(string id)
    {
        // Lengths 6 through 64 pass, so "abcde" fails and "abcdef" passes.
        if (string.IsNullOrWhiteSpace(id) || id.Length is < 6 or > 64)
        {
            return false;
        }

        foreach (var ch in id)
        {
            if (!(ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '.' or '-'))
            {
                return false;
            }
        }

        // A dot may appear inside but not at either end: "my.plugin" passes, ".myplugin" fails. A
        // dash at either end is allowed.
        return !id.StartsWith('.') && !id.EndsWith('.');
    }

    /// <summary>把内建插件的身份声明变成与普通安装插件同形的 <see cref="PluginManifest"/>。</summary>
    public static PluginManifest FromMetadata(PluginMetadata metadata, string entry) => new()
    {
        Id = metadata.Id,
        Name = metadata.Name,
        Version = metadata.Version,
        Entry = entry,
        Author = metadata.Author,
        Description = metadata.Description,
        Capabilities = metadata.Capabilities.Select(c => c.ToString()).ToList(),
        MinHostVersion = metadata.MinHostVersion,
        BuiltIn = true
    };

    /// <summary>把清单里可识别的能力名解析成宿主枚举。未知能力会被忽略，重复的只保留一次。</summary>
    public IReadOnlyList<PluginCapability> ResolveCapabilities()
    {
        // The list keeps first-seen order. Contains is a linear scan, which stays cheap because
        // the lists are small.
        var resolved = new List<PluginCapability>();
        foreach (var raw in Capabilities)
        {
            if (PluginCapabilityNames.TryResolve(raw, out var capability) && !resolved.Contains(capability))
            {
                resolved.Add(capability);
            }
        }

        return resolved;
    }

    /// <summary>
    /// This resolves the capability list afresh on every call, so edits to Capabilities take effect
    /// immediately.
    /// </summary>
    public bool Requires(PluginCapability capability) => ResolveCapabilities().Contains(capability);

    /// <summary>清单是否声明了某条安全权限。</summary>
    public bool DeclaresPermission(PluginPermission permission) =>
        Permissions.Contains(PluginPermissions.ToWire(permission), StringComparer.OrdinalIgnoreCase);
}

/// <summary>兼容"字符串列表 / 单个字符串"两种 JSON 形状的 <c>permissions</c> 读取器。</summary>
/// <remarks>
/// 空白项被跳过，非字符串项被忽略；无法识别的权限名由 <c>NormalizeDeclared</c> 丢弃。
/// </remarks>
internal sealed class LenientStringListConverter : JsonConverter<List<string>>
{
    /// <summary>
    /// The reader accepts a string array, a single string or null. Any other JSON value yields an
    /// empty list instead of an error.
    /// </summary>
    public override List<string> Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var result = new List<string>();
        switch (reader.TokenType)
        {
            // JSON null gives an empty list, so Permissions never becomes null through this path.
            case JsonTokenType.Null:
                break;
            case JsonTokenType.String:
                // 把一个裸字符串当成单项列表收住。
                var single = reader.GetString();
                if (!string.IsNullOrWhiteSpace(single))
                {
                    result.Add(single);
                }

                break;
            case JsonTokenType.StartArray:
                // The loop stops at the array's own EndArray. Nested arrays or objects are skipped
                // whole, so their inner strings are not collected. For example, ["files", 1,
                // ["hook"], "network"] reads as ["files", "network"].
                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.EndArray)
                    {
                        break;
                    }

                    if (reader.TokenType == JsonTokenType.String)
                    {
                        var value = reader.GetString();
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            result.Add(value);
                        }
                    }
                    else
                    {
                        reader.Skip();
                    }
                }

                break;
            default:
                // Numbers, booleans and objects are skipped entirely, leaving the reader at the
                // end of that value as the serializer expects.
                reader.Skip();
                break;
        }

        return result;
    }

    public override void Write(
        Utf8JsonWriter writer,
        List<string> value,
        JsonSerializerOptions options)
    {
        // The property is always written as an array, even when it was read from a single string.
        writer.WriteStartArray();
        foreach (var item in value)
        {
            writer.WriteStringValue(item);
        }

        writer.WriteEndArray();
    }
}

/// <summary>
/// <see cref="PluginAccessLevel"/> 与线上字符串之间的唯一映射。
/// </summary>
public static class PluginAccessLevels
{
    /// <summary>三档对应的线上字符串值。</summary>
    public static string ToWire(PluginAccessLevel level) => level switch
    {
        PluginAccessLevel.Isolated => "isolated",
        PluginAccessLevel.Restricted => "restricted",
        PluginAccessLevel.Trusted => "trusted",
        _ => "isolated"
    };

    /// <summary>三档的中文标签。</summary>
    public static string Label(PluginAccessLevel level) => level switch
    {
        PluginAccessLevel.Isolated => "隔离",
        PluginAccessLevel.Restricted => "受限",
        PluginAccessLevel.Trusted => "受信任",
        _ => "隔离"
    };

    /// <summary>三档的"停止量"（0/1/2），即枚举的数值。</summary>
    public static int Stop(PluginAccessLevel level) => (int)level;

    /// <summary>解析一条线上字符串为枚举；无法识别时回到默认的隔离并返回 <c>false</c>。</summary>
    public static bool TryParse(string? raw, out PluginAccessLevel level)
    {
        // Input is trimmed and lower-cased before comparison, so " Trusted " parses as Trusted.
        var normalized = (raw ?? string.Empty).Trim().ToLowerInvariant();

        // 用 wire 值做唯一闸门，避免另建一张查找表
        foreach (var candidate in Enum.GetValues<PluginAccessLevel>())
        {
            // The loop compares against ToWire output, so adding a ToWire arm is all a new level
            // needs to become parseable.
            if (string.Equals(ToWire(candidate), normalized, StringComparison.Ordinal))
            {
                level = candidate;
                return true;
            }
        }

        // On failure the out value is Isolated, the same result FromWireOrIsolated returns.
        level = PluginAccessLevel.Isolated;
        return false;
    }

    /// <summary>把一条线上字符串解析成枚举；无法识别时回到默认的隔离。</summary>
    public static PluginAccessLevel FromWireOrIsolated(string? raw) =>
        TryParse(raw, out var level) ? level : PluginAccessLevel.Isolated;

    /// <summary>把一个停止量（0/1/2）四舍五入成枚举；越出范围或非数字一律隔离。</summary>
    public static PluginAccessLevel FromStop(double stop)
    {
        // NaN and infinities map to Isolated before rounding.
        if (double.IsNaN(stop) || double.IsInfinity(stop))
        {
            return PluginAccessLevel.Isolated;
        }

        // AwayFromZero sends 0.5 to 1 (Restricted) and 1.5 to 2 (Trusted), while 1.49 gives 1.
        // Negative values and 2.5 or above fall to Isolated through the default arm.
        var rounded = (int)Math.Round(stop, MidpointRounding.AwayFromZero);
        return rounded switch
        {
            1 => PluginAccessLevel.Restricted,
            2 => PluginAccessLevel.Trusted,
            _ => PluginAccessLevel.Isolated
        };
    }
}

/// <summary>
/// 插件安全权限的线上字符串（<c>files</c> / <c>hook</c> / <c>network</c>）与界面标签之间的唯一映射。
/// </summary>
public static class PluginPermissions
{
    /// <summary>全部安全权限。</summary>
    public static IReadOnlyList<PluginPermission> All { get; } =
    [
        PluginPermission.Files,
        PluginPermission.Hook,
        PluginPermission.Network
    ];

    /// <summary>线上 wire 结构，插件清单固定用这一种写法。</summary>
    public static string ToWire(PluginPermission permission) => permission switch
    {
        PluginPermission.Files => "files",
        PluginPermission.Hook => "hook",
        PluginPermission.Network => "network",
        _ => string.Empty
    };

    /// <summary>授权弹窗标题行（"操纵文件" / "挂钩 / 改写应用" / "访问互联网"），与下面 <see cref="Describe"/> 分行展示。</summary>
    public static string Label(PluginPermission permission) => permission switch
    {
        PluginPermission.Files => "操纵文件",
        PluginPermission.Hook => "挂钩 / 改写应用",
        PluginPermission.Network => "访问互联网",
        _ => string.Empty
    };

    /// <summary>授权弹窗说明行，一句话即可完成"这条权限放开了什么"。</summary>
    public static string Describe(PluginPermission permission) => permission switch
    {
        PluginPermission.Files => "读写插件目录以外的文件",
        PluginPermission.Hook => "调用客户端本体：能改界面与连接流程",
        PluginPermission.Network => "打开网络连接（清单声明了才有这一项）",
        _ => string.Empty
    };

    /// <summary>
    /// 除 <see cref="PluginPermission.Hook"/> 以外的权限都返回 <c>true</c>。
    /// </summary>
    public static bool AppliesToWindows(PluginPermission permission) => permission != PluginPermission.Hook;

    /// <summary>把一条线上字符串（忽略大小写与两端空白）解析为枚举；无法识别时返回默认 <see cref="PluginPermission.Files"/> 并返回 <c>false</c>。</summary>
    public static bool TryParse(string? raw, out PluginPermission permission)
    {
        // Input is trimmed and lower-cased, so " NETWORK " matches "network".
        var normalized = (raw ?? string.Empty).Trim().ToLowerInvariant();
        foreach (var candidate in All)
        {
            if (string.Equals(ToWire(candidate), normalized, StringComparison.Ordinal))
            {
                permission = candidate;
                return true;
            }
        }

        // Files is only a placeholder for the out parameter. Callers must check the return value,
        // as Canonicalize does.
        permission = PluginPermission.Files;
        return false;
    }

    /// <summary>把一条清单里的权限字符串归一化为 wire 结构；无法识别返回 <c>null</c>。</summary>
    public static string? Canonicalize(string? raw) => TryParse(raw, out var permission) ? ToWire(permission) : null;

    /// <summary>
    /// 把清单里声明的权限整体归一化：空串、未知值、重复项一律丢弃，结果一律是 wire 结构且保持清单里首次出现的顺序。
    /// </summary>
    public static List<string> NormalizeDeclared(IEnumerable<string>? raw)
    {
        // A null list gives an empty list, not null.
        var result = new List<string>();
        if (raw is null)
        {
            return result;
        }

        foreach (var item in raw)
        {
            var canonical = Canonicalize(item);
            // Canonical names are already lower-case, so this is effectively an exact match. For
            // example, ["Network", "files", "NETWORK", "admin"] becomes ["network", "files"].
            if (canonical is not null && !result.Contains(canonical, StringComparer.OrdinalIgnoreCase))
            {
                result.Add(canonical);
            }
        }

        return result;
    }
}
