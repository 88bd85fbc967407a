/*
 * Represents one proxy node from an external subscription or plugin, kept as JSON in a cache and
 * turned into a Clash proxies entry when configs are merged. ToClashProxy lays out the fixed
 * fields first, choosing servername or sni by type, then adds the Extra scalars, converting values
 * read back from the cache.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClashClient.Models;

/// <summary>
/// 外源订阅或插件给出的一个节点。按 JSON 缓存,合并时由 <see cref="ToClashProxy"/> 写成 proxies 条目。
/// </summary>
public sealed class SubscriptionNode
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; }
    public string? Cipher { get; set; }
    public string? Password { get; set; }
    public string? Uuid { get; set; }
    public string? Network { get; set; }

    /// <summary>TLS 服务器名;vmess/vless 写成 servername,其余写成 sni。</summary>
    public string? Sni { get; set; }

    /// <summary>订阅里其余的标量字段(bool、整数或文本),原样写回。嵌套的映射与列表不保留。</summary>
    public Dictionary<string, object?> Extra { get; set; } = new();

    [JsonIgnore]
    public string DisplayName => Name.Trim();

    /// <summary>Clash proxies 条目的键值;值为 null 的键不写。</summary>
    public IEnumerable<KeyValuePair<string, object?>> ToClashProxy()
    {
        var map = new Dictionary<string, object?>
        {
            ["name"] = Name,
            ["type"] = Type,
            ["server"] = Server,
            ["port"] = Port,
            ["cipher"] = Cipher,
            ["password"] = Password,
            ["uuid"] = Uuid,
            ["network"] = Network,
            [Type is "vmess" or "vless" ? "servername" : "sni"] = Sni,
        };
        foreach (var (key, value) in Extra)
        {
            // TryAdd keeps the fixed field when Extra repeats a key, so an Extra port never
            // replaces Port. Scalar turns a cached JsonElement back into bool, long or string; a
            // non-integer number such as 1.5 stays as its raw text, and an object, array or null
            // element becomes null.
            map.TryAdd(key, Scalar(value));
        }
        return map;
    }

    // 从 JSON 缓存读回的值是 JsonElement,还原成 bool/long/string,免得 true 被写成带引号的文本。
    private static object? Scalar(object? value) => value is not JsonElement e ? value : e.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetRawText(),
        JsonValueKind.String => e.GetString(),
        _ => null,
    };
}
