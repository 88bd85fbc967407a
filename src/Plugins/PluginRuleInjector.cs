using System.Text.RegularExpressions;

namespace ClashClient.Plugins;

/// <summary>
/// 把插件给的规则插进配置的 rules: 段。规则按顺序匹配，所以插在段首，插件规则才压得过面板的宽泛规则；
/// 插件给的 MATCH 丢掉，兜底的 MATCH 必须留在最后。
/// </summary>
public static partial class PluginRuleInjector
{
    /// <summary>The top-level "rules:" line (column 0), also in its empty form "rules: []".</summary>
    [GeneratedRegex(@"^rules:[ \t]*(?:\[[ \t]*\])?[ \t]*(?:#.*)?$")]
    private static partial Regex RulesHeader();

    public static string Inject(string yaml, IReadOnlyList<string> rules)
    {
        var kept = rules
            .Select(rule => rule.Trim())
            .Where(rule => rule.Length > 0 && !rule.Split(',')[0].Trim().Equals("MATCH", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (kept.Count == 0)
        {
            return yaml;
        }
        var newline = yaml.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lines = yaml.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
        var at = lines.FindIndex(line => RulesHeader().IsMatch(line));
        if (at < 0)
        {
            // No rules section: a new one at the end holds just the plugin rules.
            if (lines[^1].Length > 0)
            {
                lines.Add("");
            }
            at = lines.Count - 1;
            lines.Insert(at, "rules:");
        }
        else if (lines[at].Contains('['))
        {
            lines[at] = "rules:";
        }
        // Items keep the indent of the section's first item; an empty section gets two spaces.
        var first = lines.Skip(at + 1).FirstOrDefault(line => line.Trim().Length > 0 && !line.TrimStart().StartsWith('#'));
        var indent = first is not null && first.TrimStart().StartsWith("- ", StringComparison.Ordinal)
            ? first[..(first.Length - first.TrimStart().Length)]
            : "  ";
        lines.InsertRange(at + 1, kept.Select(rule => indent + "- " + Scalar(rule)));
        return string.Join(newline, lines);
    }

    /// <summary>普通规则原样写；会被 YAML 误读的（带 ": "、" #"，或以特殊字符开头）加单引号。</summary>
    private static string Scalar(string rule)
        => rule.Contains(": ", StringComparison.Ordinal) || rule.Contains(" #", StringComparison.Ordinal) || "[]{}&*!|>'\"%@`-?:,#".Contains(rule[0])
            ? "'" + rule.Replace("'", "''") + "'"
            : rule;
}
