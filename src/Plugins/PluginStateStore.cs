/*
 * Keeps per-plugin overrides (the enable flag, feature settings and permission grants) in one
 * in-memory string dictionary, keyed by a prefix plus the plugin id, and mirrors it to a JSON file
 * in the data directory. Load builds the store and fills the dictionary from the file's "entries"
 * object. Every mutating method updates the dictionary under _gate and calls Save only when
 * something actually changed. A missing key means the default, so enabling a plugin or restoring
 * default features or permissions deletes the key rather than writing the default. Save rewrites
 * the whole file from the dictionary.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClashClient.Plugins;

/// <summary>
/// 记录插件的启用 / 停用状态，在客户端重启后保留。
/// </summary>
public sealed class PluginStateStore
{
    /// <summary>
    /// The constructor joins this name onto the data directory, and Save first writes to this name
    /// plus ".tmp".
    /// </summary>
    private const string FileName = "plugin-state.json";
    /// <summary>
    /// Save writes this as "version" every time, but Load reads only "entries" and does not check
    /// it.
    /// </summary>
    private const int FormatVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly Action<string>? _log;
    private readonly object _gate = new();
    /// <summary>
    /// Keys look like "enabled.&lt;id&gt;", "features.&lt;id&gt;" or "permissions.&lt;id&gt;".
    /// Ordinal comparison means ids that differ only in case count as separate plugins. Every read
    /// or write of this dictionary happens inside lock (_gate).
    /// </summary>
    private readonly Dictionary<string, string> _entries = new(StringComparer.Ordinal);

    private PluginStateStore(string dataDirectory, Action<string>? log)
    {
        _path = Path.Combine(dataDirectory, FileName);
        _log = log;
    }

    /// <summary>配置文件实际存放位置。</summary>
    public string FilePath => _path;

    /// <summary>
    /// 从数据目录读取已保存的状态；读取失败时按「全部启用」处理。
    /// </summary>
    /// <param name="dataDirectory">插件数据目录。</param>
    /// <param name="log">写入应用日志的回调。</param>
    public static PluginStateStore Load(string dataDirectory, Action<string>? log = null)
    {
        // The store is returned from every branch, including after an exception, so callers always
        // get an instance; an empty dictionary means every plugin is enabled with default
        // settings.
        PluginStateStore store = new(dataDirectory, log);

        try
        {
            if (!File.Exists(store._path))
            {
                return store;
            }

            string json = File.ReadAllText(store._path);
            if (string.IsNullOrWhiteSpace(json))
            {
                return store;
            }

            // A root that is not a JSON object, or that has no "entries" object, is treated like a
            // missing file. Malformed JSON throws and is caught below.
            JsonObject? root = JsonNode.Parse(json) as JsonObject;
            if (root?["entries"] is not JsonObject entries)
            {
                return store;
            }

            foreach (KeyValuePair<string, JsonNode?> entry in entries)
            {
                string key = entry.Key;
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                // 开关写成 JSON 布尔值，规格参数写成字符串；两者统一转成文本保存。
                if (entry.Value is JsonValue scalar && scalar.TryGetValue(out bool flag))
                {
                    // Booleans come from "enabled." keys, which Save writes as JSON true/false.
                    // They are turned back into "true"/"false" so IsEnabled can parse them with
                    // bool.TryParse.
                    store._entries[key] = flag ? "true" : "false";
                }
                else if (entry.Value is JsonValue text && text.TryGetValue(out string? value))
                {
                    // String values, such as serialized feature or permission JSON, are kept
                    // verbatim. Nested objects or arrays are not JsonValue, so both checks skip
                    // them.
                    store._entries[key] = value;
                }
            }
        }
        catch (Exception ex)
        {
            // An exception partway through the loop keeps whatever entries were added before it
            // was thrown.
            log?.Invoke($"插件开关读取失败，已按默认（全部启用）处理：{ex.Message}");
        }

        return store;
    }

    /// <summary>查询指定插件当前是否启用；从未操作过则视为启用。</summary>
    /// <param name="pluginId">插件唯一标识。</param>
    public bool IsEnabled(string pluginId)
    {
        if (string.IsNullOrWhiteSpace(pluginId))
        {
            return true;
        }

        lock (_gate)
        {
            // Only a stored value that parses as false disables the plugin. No entry gives true,
            // "false" gives false, and an unparsable value such as "off" falls back to true.
            return !_entries.TryGetValue(EnabledKey(pluginId), out string? value)
                || !bool.TryParse(value, out bool enabled)
                || enabled;
        }
    }

    /// <summary>记录启停结果，并立即写入磁盘。</summary>
    /// <param name="pluginId">插件唯一标识。</param>
    /// <param name="enabled"><c>true</c> 表示启用，<c>false</c> 表示停用。</param>
    public void SetEnabled(string pluginId, bool enabled)
    {
        if (string.IsNullOrWhiteSpace(pluginId))
        {
            return;
        }

        bool changed;
        string key = EnabledKey(pluginId);
        lock (_gate)
        {
            bool existed = _entries.TryGetValue(key, out string? previous);
            if (enabled)
            {
                // 默认就是启用，不必为此落盘一份多余记录。
                changed = existed;
                if (changed)
                {
                    _entries.Remove(key);
                }
            }
            else
            {
                // Disabling writes only when there was no entry or the entry holds something other
                // than "false". Calling SetEnabled(id, false) twice therefore touches the disk
                // once.
                changed = !existed || previous != "false";
                if (changed)
                {
                    _entries[key] = "false";
                }
            }
        }

        if (changed)
        {
            // Save runs after the lock is released and takes the lock again itself to copy the
            // entries.
            Save();
        }
    }

    /// <summary>取出全部记录的快照。</summary>
    public IReadOnlyDictionary<string, string> Entries
    {
        get
        {
            lock (_gate)
            {
                // A copy is returned so callers can enumerate it without holding _gate while other
                // threads keep changing the store.
                return new Dictionary<string, string>(_entries, StringComparer.Ordinal);
            }
        }
    }

    /// <summary>把当前状态落到磁盘；先写临时文件再替换，半途失败不会留下损坏的配置文件。</summary>
    public void Save()
    {
        try
        {
            // Creating the directory lets the first save succeed in a fresh data directory. An
            // empty directory part, as when the data directory is empty, skips this step.
            string directory = Path.GetDirectoryName(_path)!;
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            JsonObject entries = new();
            lock (_gate)
            {
                foreach (KeyValuePair<string, string> item in _entries)
                {
                    // Enable flags are written as JSON booleans, which matches the two cases Load
                    // accepts. For example, "enabled.x" = "false" becomes false. A "features." or
                    // "permissions." value is written as a quoted string holding its JSON.
                    entries[item.Key] = item.Key.StartsWith("enabled.", StringComparison.Ordinal)
                        && bool.TryParse(item.Value, out bool flag)
                            ? JsonValue.Create(flag)
                            : JsonValue.Create(item.Value);
                }
            }

            JsonObject document = new()
            {
                ["version"] = FormatVersion,
                ["entries"] = entries
            };

            string json = document.ToJsonString(JsonOptions);
            // The temp file sits next to the target, so the move that replaces the file stays
            // within one directory.
            string tempPath = _path + ".tmp";
            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            File.Move(tempPath, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            // 状态落盘失败不影响当次启停结果，只记一条日志。
            _log?.Invoke($"插件开关保存失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Save uses this same "enabled." prefix with StartsWith to decide which values become JSON
    /// booleans. Changing one without the other breaks the round trip through Load.
    /// </summary>
    private static string EnabledKey(string pluginId) => "enabled." + pluginId;

    /// <summary>功能开关的存放键。</summary>
    /// <param name="pluginId">插件唯一标识。</param>
    private static string FeaturesKey(string pluginId) => "features." + pluginId;

    /// <summary>取插件的功能开关（从未保存过则使用默认值）。</summary>
    /// <param name="pluginId">插件唯一标识。</param>
    public PluginFeatureSettings Features(string pluginId)
    {
        if (string.IsNullOrWhiteSpace(pluginId))
        {
            return PluginFeatureSettings.Default;
        }

        string? json;
        lock (_gate)
        {
            // Only the lookup is locked, and parsing happens outside the lock. A missing key
            // passes null to FromJson.
            _entries.TryGetValue(FeaturesKey(pluginId), out json);
        }

        return PluginFeatureSettings.FromJson(json);
    }

    /// <summary>保存插件的功能开关。</summary>
    /// <param name="pluginId">插件唯一标识。</param>
    /// <param name="settings">功能开关。</param>
    public void SaveFeatures(string pluginId, PluginFeatureSettings settings)
    {
        if (string.IsNullOrWhiteSpace(pluginId) || settings is null)
        {
            return;
        }

        string key = FeaturesKey(pluginId);
        // Settings are serialized before the lock is taken, and the resulting text is what gets
        // compared. Settings that serialize to the stored text cause no write.
        string json = settings.ToJson();

        bool changed = false;
        lock (_gate)
        {
            if (json == "{}")
            {
                // 全部为默认值时不留记录。
                changed = _entries.Remove(key);
            }
            else if (!_entries.TryGetValue(key, out string? previous) || previous != json)
            {
                _entries[key] = json;
                changed = true;
            }
        }

        if (changed)
        {
            Save();
        }
    }

    /// <summary>打开或关闭一项功能，并立即写入磁盘。</summary>
    /// <param name="pluginId">插件唯一标识。</param>
    /// <param name="capability">功能类别。</param>
    /// <param name="enabled">是否启用。</param>
    public void SetFeatureEnabled(string pluginId, PluginCapability capability, bool enabled)
    {
        SetFeatureEnabled(pluginId, PluginCapabilityNames.ToWire(capability), enabled);
    }

    /// <summary>按协议名称打开或关闭一项功能，并立即写入磁盘。</summary>
    /// <param name="pluginId">插件唯一标识。</param>
    /// <param name="capabilityWireName">功能的协议名称。</param>
    /// <param name="enabled">是否启用。</param>
    public void SetFeatureEnabled(string pluginId, string capabilityWireName, bool enabled)
    {
        if (string.IsNullOrWhiteSpace(pluginId) || string.IsNullOrWhiteSpace(capabilityWireName))
        {
            return;
        }

        // The lock is held across the read and the write, so two concurrent calls for one plugin
        // keep both changes.
        lock (_gate)
        {
            // C# lock is reentrant for the thread that already holds it, so the nested locks taken
            // by Features, SaveFeatures and Save do not deadlock here.
            PluginFeatureSettings current = Features(pluginId);
            SaveFeatures(pluginId, current.WithFeature(capabilityWireName, enabled));
        }
    }

    /// <summary>打开或关闭插件清单声明的一个钩子订阅，并立即写入磁盘。</summary>
    /// <param name="pluginId">插件唯一标识。</param>
    /// <param name="hookWireName">钩子名称。</param>
    /// <param name="enabled">是否订阅。</param>
    /// <param name="manifest">插件清单。</param>
    public void SetHookEnabled(string pluginId, string hookWireName, bool enabled, PluginManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(pluginId) || manifest is null)
        {
            return;
        }

        // Held across the read and the write, as in SetFeatureEnabled.
        lock (_gate)
        {
            PluginFeatureSettings current = Features(pluginId);
            PluginFeatureSettings updated = current.WithHook(hookWireName, enabled, manifest);
            // SaveFeatures receives the result of Normalized(manifest), so that result decides
            // whether the entry is written, removed or left alone.
            SaveFeatures(pluginId, updated.Normalized(manifest));
        }
    }

    /// <summary>取插件已授权的权限。</summary>
    /// <param name="pluginId">插件唯一标识。</param>
    public PluginGrant PermissionsOf(string pluginId)
    {
        if (string.IsNullOrWhiteSpace(pluginId))
        {
            return PluginGrant.Default;
        }

        string? json;
        lock (_gate)
        {
            _entries.TryGetValue(PermissionsKey(pluginId), out json);
        }

        return PluginGrant.FromJson(json);
    }

    /// <summary>保存插件的权限授权；只保留插件清单实际声明的权限。</summary>
    /// <param name="pluginId">插件唯一标识。</param>
    /// <param name="grant">权限授权。</param>
    /// <param name="declared">插件清单声明过的权限。</param>
    public void SavePermissions(string pluginId, PluginGrant grant, IEnumerable<string> declared)
    {
        if (string.IsNullOrWhiteSpace(pluginId) || grant is null)
        {
            return;
        }

        string key = PermissionsKey(pluginId);
        // The grant is narrowed to the declared permissions before it is serialized, and that text
        // is compared with the stored entry.
        string json = grant.Normalized(declared).ToJson();

        bool changed = false;
        lock (_gate)
        {
            // A grant whose serialized form equals PluginGrant.Default's removes the key instead
            // of being stored, so only non-default grants reach the file.
            if (json == PluginGrant.Default.ToJson())
            {
                changed = _entries.Remove(key);
            }
            else if (!_entries.TryGetValue(key, out string? previous) || previous != json)
            {
                _entries[key] = json;
                changed = true;
            }
        }

        if (changed)
        {
            Save();
        }
    }

    private static string PermissionsKey(string pluginId) => "permissions." + pluginId;

    /// <summary>清除插件的全部覆盖记录（用于彻底删除插件）。</summary>
    /// <param name="pluginId">插件唯一标识。</param>
    public void Forget(string pluginId)
    {
        if (string.IsNullOrWhiteSpace(pluginId))
        {
            return;
        }

        bool changed = false;
        lock (_gate)
        {
            // The compound |= runs every Remove regardless of earlier results. All three keys are
            // cleared, and a single Save follows if any of them existed.
            changed |= _entries.Remove(EnabledKey(pluginId));
            changed |= _entries.Remove(FeaturesKey(pluginId));
            changed |= _entries.Remove(PermissionsKey(pluginId));
        }

        if (changed)
        {
            Save();
        }
    }
}
