using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ClashClient.Plugins;

/// <summary>
/// 不让外部插件看到机密：配置里的服务器地址、密码、密钥之类换成占位符，插件改完再换回来。
/// 插件改动或自己编造了占位符，换回后仍会残留，这样的结果由调用方拒收。
/// </summary>
public static partial class PluginRedactor
{
    private const string Marker = "__PLUGIN_REDACTED_";

    /// <summary>
    /// A sensitive key in block ("  password: x") or flow ("{server: a, port: 1}") style, and its
    /// scalar value: double-quoted, single-quoted, or plain up to a comma, brace, " #" comment or line end.
    /// </summary>
    [GeneratedRegex("""(?<key>(?:^|[\s{,])(?:server|password|uuid|username|private-key|pre-shared-key|psk|token|auth|auth-str|auth_str|obfs-password|secret|short-id|public-key)[ \t]*:[ \t]+)(?<value>"(?:[^"\\\r\n]|\\.)*"|'(?:[^'\r\n]|'')*'|[^\s,{}\[\]#'"][^,{}\r\n]*?)(?=[ \t]*(?:[,}\]]|\r?$)|[ \t]+\#)""", RegexOptions.Multiline)]
    private static partial Regex SensitiveValue();

    /// <summary>A placeholder, with any quotes a plugin may have put around it.</summary>
    [GeneratedRegex("""(["']?)(__PLUGIN_REDACTED_\d+__)\1""")]
    private static partial Regex Token();

    /// <summary>选线只给节点名：服务器、端口、类型统统去掉。</summary>
    public static JsonObject NamesOnly(JsonObject selectParameters)
    {
        var names = new JsonArray();
        if (selectParameters["nodes"] is JsonArray nodes)
        {
            foreach (var node in nodes)
            {
                names.Add(new JsonObject { ["name"] = node?["name"]?.DeepClone() });
            }
        }
        return new JsonObject { ["nodes"] = names };
    }

    /// <summary>
    /// 把机密值换成占位符。同一个值总是同一个占位符；返回的表把占位符映射回原文（连引号一起）。
    /// </summary>
    public static (string Redacted, IReadOnlyDictionary<string, string> Map) Redact(string yaml)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal);
        var redacted = SensitiveValue().Replace(yaml, match =>
        {
            var value = match.Groups["value"].Value;
            if (!tokens.TryGetValue(value, out var token))
            {
                token = Marker + (map.Count + 1) + "__";
                tokens[value] = token;
                map[token] = value;
            }
            return match.Groups["key"].Value + token;
        });
        return (redacted, map);
    }

    /// <summary>
    /// 占位符换回原文。插件给占位符加的引号一并去掉，原文自带的引号原样回来。
    /// </summary>
    public static string Restore(string text, IReadOnlyDictionary<string, string> map)
        => Token().Replace(text, match => map.TryGetValue(match.Groups[2].Value, out var original) ? original : match.Value);

    /// <summary>换回之后还有占位符的痕迹（插件改过或编造的），就是 true。表里的占位符都带 Marker，查 Marker 就够了。</summary>
    public static bool HasLeftoverTokens(string text, IReadOnlyDictionary<string, string> map)
        => text.Contains(Marker, StringComparison.Ordinal);
}
