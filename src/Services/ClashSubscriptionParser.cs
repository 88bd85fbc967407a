/*
 * Turns a Clash YAML subscription into SubscriptionNode objects. Parse finds the top-level proxies
 * sequence, ToNode maps each entry's scalar fields onto a node, and Scalar decides whether a value
 * stays a string or becomes a bool or a long. Failures come back as a ParseResult with Success
 * false and a message instead of an exception.
 */
using System.Globalization;
using ClashClient.Models;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace ClashClient.Services;

/// <summary>把下载到的外源订阅(Clash YAML,取 proxies 列表)解析成节点。</summary>
public static class ClashSubscriptionParser
{
    private const string ClashFormat = "clash";

    public sealed record ParseResult(bool Success, string Format, string? Error, IReadOnlyList<SubscriptionNode> Nodes)
    {
        public int Count => Nodes.Count;

        public static ParseResult Fail(string error) => new(false, string.Empty, error, Array.Empty<SubscriptionNode>());
    }

    public static ParseResult Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return ParseResult.Fail("订阅内容为空");
        }
        var stream = new YamlStream();
        try
        {
            stream.Load(new StringReader(raw));
        }
        catch (Exception ex) when (ex is YamlException or InvalidOperationException)
        {
            return ParseResult.Fail("订阅内容不是有效的 Clash 配置：" + ex.Message);
        }
        if (stream.Documents.Count == 0
            || stream.Documents[0].RootNode is not YamlMappingNode root
            || !root.Children.TryGetValue(new YamlScalarNode("proxies"), out var proxies))
        {
            return ParseResult.Fail("订阅内容不是 Clash 配置（没有 proxies）");
        }

        var nodes = new List<SubscriptionNode>();
        // A proxies value that is not a sequence gives a successful result with zero nodes.
        // Entries that are not mappings are skipped.
        foreach (var item in (proxies as YamlSequenceNode)?.Children ?? new List<YamlNode>())
        {
            if (item is YamlMappingNode map && ToNode(map) is { } node)
            {
                nodes.Add(node);
            }
        }
        return new ParseResult(true, ClashFormat, null, nodes);
    }

    /// <summary>缺 type 或 server 的条目不是可用节点,跳过。</summary>
    private static SubscriptionNode? ToNode(YamlMappingNode map)
    {
        var node = new SubscriptionNode();
        foreach (var (keyNode, valueNode) in map.Children)
        {
            // Non-scalar values such as nested option maps are dropped entirely, not copied into
            // Extra.
            if (keyNode is not YamlScalarNode { Value: { } key } || valueNode is not YamlScalarNode scalar)
            {
                continue;
            }
            var value = Scalar(scalar);
            if (value is null)
            {
                continue;
            }
            // Typed values are turned back into invariant text for the named fields. For example,
            // port 7890 parsed as a long becomes "7890" and then int 7890; a non-numeric port
            // gives 0.
            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            switch (key)
            {
                case "name": node.Name = text; break;
                case "type": node.Type = text; break;
                case "server": node.Server = text; break;
                case "port": node.Port = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) ? port : 0; break;
                case "cipher": node.Cipher = text; break;
                case "password": node.Password = text; break;
                case "uuid": node.Uuid = text; break;
                case "network": node.Network = text; break;
                case "sni":
                // Both spellings fill Sni; when an entry has both, the later key wins.
                case "servername": node.Sni = text; break;
                // Unknown keys keep Scalar's typed value, so a plain true stays a bool and a
                // quoted "true" stays a string.
                default: node.Extra[key] = value; break;
            }
        }
        return node.Type.Length == 0 || node.Server.Length == 0 ? null : node;
    }

    /// <summary>不带引号的 true/false 与整数按 YAML 的意思保留类型,null 与 ~ 视为没写。</summary>
    private static object? Scalar(YamlScalarNode scalar)
    {
        var value = scalar.Value ?? string.Empty;
        if (scalar.Style != ScalarStyle.Plain)
        {
            return value;
        }
        if (value.Length == 0 || value is "~" or "null" or "Null" or "NULL")
        {
            return null;
        }
        // bool.TryParse ignores case, so TRUE becomes true, while yes stays a string. A value like
        // 1.5 fails both parses and is kept as text.
        if (bool.TryParse(value, out var flag))
        {
            return flag;
        }
        return long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number) ? number : value;
    }
}
