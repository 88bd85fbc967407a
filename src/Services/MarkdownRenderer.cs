/*
 * Turns announcement Markdown into a flat list of block records that carry inline spans, then
 * outputs that list either as WPF inlines on a TextBlock or as a plain string. Parse walks the
 * lines once, and each text-bearing block runs its text through ParseSpans. Render and ToPlainText
 * both consume the Parse result. Tables in both outputs are padded by FormatTableLines using
 * DisplayWidth. Images are fetched as BitmapImage, links open through the shell, and load or open
 * failures go to App.Log instead of being thrown. Apart from the compiled regexes there is no
 * shared state, so calls need no particular order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ClashClient.Services;

/// <summary>
/// 公告正文的轻量 Markdown 渲染器。
///
/// 公告正文用一个自写的小解析器处理，只支持公告里真正会用到的那一部分：
/// 标题、段落、无序/有序列表、引用、代码块、表格、分割线，以及行内的
/// 加粗 / 斜体 / `代码` / 删除线 / 链接 / 图片。其余的语法会按原文退化成纯文本，而不会报错。
/// </summary>
public static class MarkdownRenderer
{
    // ---- 解析得到的结构 ----------------------------------------------------------
    //
    // 解析和渲染拆得很开：Parse() 只产出这套中间表示（下面的 record），
    // 真正把它变成控件或文本的是 Render() / ToPlainText()。这样两个输出共用一份解析逻辑。

    /// <summary>行内元素的种类。普通文本、加粗、斜体、`代码`、删除线、链接、图片几类。</summary>
    public enum SpanKind { Text, Bold, Italic, Code, Strike, Link, Image }

    // 行内样式的识别顺序就是正则里分支的顺序：更具体的（`代码`、**加粗**、~~删除线~~）
    // 必须排在更宽泛的（*斜体*）前面，否则像 **加粗** 会被当成两个斜体。
    private static readonly Regex InlinePattern = new(
        @"(?<code>`[^`]+`)" +
        @"|(?<bold>\*\*[^*]+\*\*)" +
        @"|(?<strike>~~[^~]+~~)" +
        @"|(?<italic>\*[^*]+\*)" +
        @"|(?<autolink><https?://[^<>\s]+>)" +
        @"|(?<image>!\[[^\]]*\]\(https?://[^\s)]+\))" +
        @"|(?<link>\[[^\]]+\]\(https?://[^\s)]+\))",
        RegexOptions.Compiled);

    private static readonly Regex AutoLinkPattern = new(@"^<(https?://[^<>\s]+)>$", RegexOptions.Compiled);

    // `\*` 这类反斜杠转义的字符。它们的含义是「按字面输出这个字符」，而不是它平常的
    // 标记意义。只对下面列出的这些标点生效，其它字符前的反斜杠原样保留。
    private static readonly Regex EscapePattern = new(@"\\([\\`*_{}\[\]()#+\-.!|~>])", RegexOptions.Compiled);

    // [文字](https://...) —— 公告里的链接只认 http/https 这两种协议（点链接得开得了浏览器），
    // 别的一律按纯文本留着。
    private static readonly Regex LinkPattern = new(@"^\[([^\]]+)\]\((https?://[^\s)]+)\)$", RegexOptions.Compiled);

    // ![图片说明](https://...) —— 同样只认 http/https：图片本质上是从网上直接下载的，
    // 没有离线文件可读，能认的协议只有这两种。
    private static readonly Regex ImagePattern = new(@"^!\[([^\]]*)\]\((https?://[^\s)]+)\)$", RegexOptions.Compiled);

    // 只认「数字 + 点（或右括号）」开头——这是公告里会真正用到的有序列表。
    // 不认字母或罗马数字之类的变体，省得把「攻略A 小视频」这种正文误当成列表项。
    private static readonly Regex OrderedPattern = new(@"^(\d{1,3})[.)]\s+(.*)$", RegexOptions.Compiled);

    /// <summary>行内的一段：种类、显示文字、链接地址（只有链接和图片才有）。</summary>
    public sealed record Span(SpanKind Kind, string Text, string? Url = null);

    /// <summary>块级元素的基类。每个块是下面其中一种。</summary>
    public abstract record Block;

    /// <summary>标题：Markdown 的 #、##、### …… 一级到六级。</summary>
    public sealed record Heading(int Level, IReadOnlyList<Span> Spans) : Block;

    /// <summary>普通段落。</summary>
    public sealed record Paragraph(IReadOnlyList<Span> Spans) : Block;

    /// <summary>列表项。无序列表的 Marker 是 •，有序列表是 "1." 这一类，任务列表是 ☐ / ☑。</summary>
    public sealed record ListItem(string Marker, IReadOnlyList<Span> Spans, int Depth = 0) : Block;

    /// <summary>引用块（以 &gt; 开头）。</summary>
    public sealed record Quote(IReadOnlyList<Span> Spans) : Block;

    /// <summary>围栏代码块 ```…``` 里的原文，保留换行和缩进，不做行内解析。</summary>
    public sealed record CodeBlock(string Text) : Block;

    /// <summary>分割线 ---、***、___（连续三个及以上同类符号）。</summary>
    public sealed record Divider : Block;

    /// <summary>表格：每行是一组已经展开成纯文本的单元格，第一行是表头。</summary>
    public sealed record TableBlock(IReadOnlyList<IReadOnlyList<string>> Rows) : Block;

    // ---- 解析 --------------------------------------------------------------------

    /// <summary>
    /// 把 Markdown 文本解析成一串块级元素。块之间的关系是线性的——没有标题层级嵌套
    /// 之类的结构，列表缩进只记成列表项的 Depth，对公告来说完全够用。
    /// 空白行只用来分隔段落，不会产出任何 Block。
    /// </summary>
    public static IReadOnlyList<Block> Parse(string markdown)
    {
        // The result is a fresh list for each call. Null, empty or all-whitespace input returns it
        // empty, so Render then only clears the target.
        var blocks = new List<Block>();
        if (string.IsNullOrWhiteSpace(markdown)) return blocks;

        // 公告文本里可能混着各种换行符（\r\n / \r / \n），统一规范化成 \n 再按行解析。
        var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        // i is the only cursor, and every branch below must advance it or the loop never ends. The
        // branch order sets precedence. For example, "* * *" is taken as a divider before the list
        // check sees it, and a line containing a pipe followed by "---" becomes a table before the
        // Setext check can make it a heading.
        int i = 0;
        while (i < lines.Length)
        {
            string line = lines[i];
            string trimmed = line.Trim();

            // Everything after the opening ``` on that line (such as a language name) is dropped
            // with the fence line itself.
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                i++;
                var code = new List<string>();
                while (i < lines.Length && !lines[i].Trim().StartsWith("```", StringComparison.Ordinal))
                {
                    // Code lines are stored untrimmed, so indentation survives, and they never
                    // reach ParseSpans, so markers stay literal.
                    code.Add(lines[i]);
                    i++;
                }
                // 裸闭合 ``` 也要消费掉，否则会变成内容。未闭合时循环自然在 i == Length 处结束。
                if (i < lines.Length) i++;
                // An unclosed fence takes every remaining line of the document into this one
                // block.
                blocks.Add(new CodeBlock(string.Join("\n", code)));
            }
            else if (trimmed.Length == 0)
            {
                // 空行：纯粹的段落分隔符，不占任何布局空间。
                i++;
            }
            else if (IsHorizontalRule(trimmed))
            {
                blocks.Add(new Divider());
                i++;
            }
            else if (ParseHeading(trimmed) is var (level, headingText) && level > 0)
            {
                // "#标题" without a space after the hashes, or seven or more hashes, yields level 0
                // here and falls through to the later checks.
                blocks.Add(new Heading(level, ParseSpans(headingText)));
                i++;
            }
            else if (IsTableStart(lines, i))
            {
                // The header row is kept as row 0, and the delimiter row is skipped without being
                // stored.
                var rows = new List<IReadOnlyList<string>> { ParseTableRow(lines[i]) };
                i += 2; // 跳过表头行和分隔行
                while (i < lines.Length)
                {
                    string tableLine = lines[i].Trim();
                    // A body row needs at least one pipe. A blank line, a pipe-less line, or a
                    // line that would open another block ends the table without being consumed.
                    if (tableLine.Length == 0 || !tableLine.Contains('|') || IsBlockStart(tableLine)) break;
                    rows.Add(ParseTableRow(lines[i]));
                    i++;
                }
                blocks.Add(new TableBlock(rows));
            }
            else if (trimmed.StartsWith(">", StringComparison.Ordinal))
            {
                // TrimStart removes every leading '>', so ">> x" and "> x" both become "x". Each
                // quoted line is its own Quote block, and lines are not merged.
                var quoted = trimmed.TrimStart('>').Trim();
                blocks.Add(new Quote(ParseSpans(quoted)));
                i++;
            }
            else if (TryParseListItem(lines[i], out ListItem? item))
            {
                // TryParseListItem sets item whenever it returns true, so the null-forgiving
                // operator holds here.
                blocks.Add(item!);
                i++;
            }
            else
            {
                // Setext 标题：下一行全是 = 为一级标题，全是 - 为二级标题。
                if (i + 1 < lines.Length)
                {
                    // A single "=" or "-" underline is enough. For "标题\n---", this makes a level-2
                    // heading and skips both lines.
                    int setextLevel = ParseSetext(lines[i + 1].Trim());
                    if (setextLevel > 0)
                    {
                        blocks.Add(new Heading(setextLevel, ParseSpans(trimmed)));
                        i += 2;
                        continue;
                    }
                }
                // Consecutive text lines are not joined, so every non-blank line becomes its own
                // Paragraph.
                blocks.Add(new Paragraph(ParseSpans(trimmed)));
                i++;
            }
        }

        return blocks;
    }

    /// <summary>
    /// A table starts only when this line contains a pipe and the next line is a delimiter row, so
    /// a lone pipe-containing line stays a paragraph.
    /// </summary>
    private static bool IsTableStart(string[] lines, int index)
    {
        if (index + 1 >= lines.Length || !lines[index].Contains('|')) return false;
        return IsTableDelimiter(lines[index + 1].Trim());
    }

    /// <summary>
    /// Every cell, once colons are stripped from both ends, must be one or more dashes. For
    /// example, "|:---|--:|" gives ":---" and "--:", which become "---" and "--", so it passes,
    /// while "| a |" fails.
    /// </summary>
    private static bool IsTableDelimiter(string line)
    {
        if (line.Length == 0 || !line.Contains('-')) return false;
        var cells = SplitTableRow(line);
        if (cells.Count == 0) return false;
        foreach (var cell in cells)
        {
            var body = cell.Trim(':');
            if (body.Length == 0 || body.Trim('-').Length != 0) return false;
        }
        return true;
    }

    /// <summary>
    /// All leading and trailing pipes are stripped before splitting, so "| a | b |" gives ["a",
    /// "b"]. A line made only of pipes gives an empty list. A pipe written as "\|" still splits
    /// here, because escapes are only handled later by ParseSpans on each cell.
    /// </summary>
    private static List<string> SplitTableRow(string line)
    {
        string t = line.Trim();
        t = t.Trim('|');
        var parts = new List<string>();
        if (t.Trim().Length == 0) return parts;
        foreach (var part in t.Split('|'))
            parts.Add(part.Trim());
        return parts;
    }

    /// <summary>
    /// Cells are flattened to plain text, so emphasis markers are dropped and a link cell reads
    /// "文字（地址）".
    /// </summary>
    private static IReadOnlyList<string> ParseTableRow(string line)
    {
        var cells = new List<string>();
        foreach (var cell in SplitTableRow(line))
            cells.Add(Flatten(ParseSpans(cell)));
        return cells;
    }

    /// <summary>
    /// 把表格格式化成普通文本行（等宽对齐），Render 和 ToPlainText 都用它输出表格。
    /// </summary>
    public static IReadOnlyList<string> FormatTableLines(TableBlock table)
    {
        // The column count is the longest row, and shorter rows are padded with empty cells. Each
        // cell except the last is padded to its column width plus a two-space gap. For example,
        // rows [名称, 值] and [a, 12345] give widths 4 and 5, so the header line is "名称  值", the body
        // line is "a" plus five spaces plus "12345", and the dash line is min(60, 6 + 7) = 13
        // long.
        var lines = new List<string>();
        if (table.Rows.Count == 0) return lines;

        int columns = 0;
        foreach (var row in table.Rows)
            columns = Math.Max(columns, row.Count);

        int[] widths = new int[columns];
        foreach (var row in table.Rows)
        {
            for (int c = 0; c < columns; c++)
            {
                string cell = c < row.Count ? row[c] : string.Empty;
                widths[c] = Math.Max(widths[c], DisplayWidth(cell));
            }
        }

        for (int r = 0; r < table.Rows.Count; r++)
        {
            var row = table.Rows[r];
            var sb = new StringBuilder();
            for (int c = 0; c < columns; c++)
            {
                string cell = c < row.Count ? row[c] : string.Empty;
                sb.Append(cell);
                if (c < columns - 1)
                    sb.Append(' ', widths[c] - DisplayWidth(cell) + 2);
            }
            lines.Add(sb.ToString());

            // The dash line follows only the first row, which is treated as the header, and is
            // capped at 60 characters.
            if (r == 0)
            {
                int totalWidth = 0;
                foreach (int w in widths)
                    totalWidth += w + 2;
                lines.Add(new string('-', Math.Min(60, totalWidth)));
            }
        }

        return lines;
    }

    /// <summary>
    /// 等宽字体下的字符显示宽度：中日韩/全角字符算 2，其余算 1。
    /// 用来对齐表格列。
    /// </summary>
    public static int DisplayWidth(string text)
    {
        // Counting is done per UTF-16 char, so a character outside the Basic Multilingual Plane
        // counts once for each surrogate half.
        int width = 0;
        foreach (char ch in text)
            width += IsWide(ch) ? 2 : 1;
        return width;
    }

    /// <summary>
    /// The ranges cover Hangul, the CJK ideograph and kana blocks, CJK compatibility forms, and
    /// fullwidth forms and signs. All of these are counted as two columns.
    /// </summary>
    private static bool IsWide(char c) =>
        c is >= '\u1100' and <= '\u115F'
          or >= '\u2E80' and <= '\uA4CF'
          or >= '\uAC00' and <= '\uD7A3'
          or >= '\uF900' and <= '\uFAFF'
          or >= '\uFE30' and <= '\uFE4F'
          or >= '\uFF00' and <= '\uFF60'
          or >= '\uFFE0' and <= '\uFFE6';

    private static bool TryParseListItem(string line, out ListItem? item)
    {
        item = null;
        // Indent is measured on the raw line before trimming, because it becomes the item's Depth.
        int indent = IndentWidth(line);
        string trimmed = line.Trim();
        if (trimmed.Length == 0) return false;

        // All three unordered markers are shown as the same bullet. A marker counts only when a
        // space follows it, so "**加粗**" and "-x" are not list items.
        const string bullet = "• ";
        foreach (var marker in new[] { "- ", "* ", "+ " })
        {
            if (trimmed.StartsWith(marker, StringComparison.Ordinal))
            {
                item = BuildListItem(bullet, trimmed[marker.Length..].Trim(), indent);
                return true;
            }
        }

        var ordered = OrderedPattern.Match(trimmed);
        if (ordered.Success)
        {
            // The number is kept as written and normalized to "N. ", so "3) x" gives the marker
            // "3. ", and nothing renumbers items.
            item = BuildListItem(ordered.Groups[1].Value + ". ", ordered.Groups[2].Value.Trim(), indent);
            return true;
        }

        return false;
    }

    /// <summary>
    /// A task box overrides the bullet or number. "[ ]" must match exactly, while "[x]" also
    /// accepts "[X]".
    /// </summary>
    private static ListItem BuildListItem(string marker, string text, int indent)
    {
        if (text.StartsWith("[ ]", StringComparison.Ordinal))
        {
            marker = "☐ ";
            text = text[3..].Trim();
        }
        else if (text.StartsWith("[x]", StringComparison.OrdinalIgnoreCase))
        {
            marker = "☑ ";
            text = text[3..].Trim();
        }

        // Two columns of indent make one level. For example, "    - a" has indent 4 and depth 2,
        // and it is output with eight leading spaces.
        int depth = indent / 2;
        return new ListItem(marker, ParseSpans(text), depth);
    }

    private static int IndentWidth(string line)
    {
        int width = 0;
        foreach (char ch in line)
        {
            // A tab counts as four columns, so a single tab gives depth 2.
            if (ch == ' ') width++;
            else if (ch == '\t') width += 4;
            else break;
        }
        return width;
    }

    /// <summary>
    /// The whole underline must repeat one character, and spaces are not allowed. "===" gives 1,
    /// "--" gives 2, and "- -" gives 0.
    /// </summary>
    private static int ParseSetext(string trimmed)
    {
        if (trimmed.Length == 0) return 0;
        char ch = trimmed[0];
        if (ch is not ('=' or '-')) return 0;
        foreach (char c in trimmed)
            if (c != ch) return 0;
        return ch == '=' ? 1 : 2;
    }

    /// <summary>用于表格切分时判断「下一行」是否已经是新块的起始行。</summary>
    private static bool IsBlockStart(string trimmed) =>
        trimmed.StartsWith("```", StringComparison.Ordinal) ||
        trimmed.StartsWith(">", StringComparison.Ordinal) ||
        IsHorizontalRule(trimmed) ||
        ParseHeading(trimmed) is var (level, _) && level > 0 ||
        TryParseListItem(trimmed, out _);

    /// <summary>
    /// 解析一行里的行内样式。
    ///
    /// 正则里的链接类命名分组（link / image / autolink）命中后，会再用对应的
    /// 专用正则二次校验并取出文字和地址。校验不通过的不会被静默吞掉——
    /// 会退回按原文保留显示。
    /// </summary>
    public static IReadOnlyList<Span> ParseSpans(string text)
    {
        // The work runs in three passes: escapes are swapped for placeholders, the inline pattern
        // is matched left to right with the gaps kept as Text spans, and then the placeholders are
        // restored. Span contents are not parsed again, so styles do not nest, and underscores are
        // never emphasis markers.
        var spans = new List<Span>();
        if (string.IsNullOrEmpty(text)) return spans;

        var escapes = new List<string>();
        string source = EscapePattern.Replace(text, match =>
        {
            escapes.Add(match.Groups[1].Value);
            return "\u0001" + (escapes.Count - 1) + "\u0001";
        });

        int cursor = 0;
        foreach (Match m in InlinePattern.Matches(source))
        {
            // Any text between the previous match and this one becomes a plain Text span.
            if (m.Index > cursor)
                spans.Add(new Span(SpanKind.Text, source[cursor..m.Index]));

            string token = m.Value;
            // Only one named group succeeds per match, and these checks follow the same order as
            // the alternation. The slices remove the markers, for example "**粗**" becomes "粗".
            if (m.Groups["code"].Success)
                spans.Add(new Span(SpanKind.Code, token[1..^1]));
            else if (m.Groups["bold"].Success)
                spans.Add(new Span(SpanKind.Bold, token[2..^2]));
            else if (m.Groups["strike"].Success)
                spans.Add(new Span(SpanKind.Strike, token[2..^2]));
            else if (m.Groups["italic"].Success)
                spans.Add(new Span(SpanKind.Italic, token[1..^1]));
            else if (m.Groups["autolink"].Success)
            {
                var autoMatch = AutoLinkPattern.Match(token);
                if (autoMatch.Success)
                    spans.Add(new Span(SpanKind.Link, autoMatch.Groups[1].Value, autoMatch.Groups[1].Value));
                else
                    spans.Add(new Span(SpanKind.Text, token));
            }
            else if (m.Groups["link"].Success)
            {
                // The link text cannot contain ']', and the address stops at the first whitespace
                // or ')'.
                var linkMatch = LinkPattern.Match(token);
                if (linkMatch.Success)
                    spans.Add(new Span(SpanKind.Link, linkMatch.Groups[1].Value, linkMatch.Groups[2].Value));
                else
                    spans.Add(new Span(SpanKind.Text, token));
            }
            else if (m.Groups["image"].Success)
            {
                // The image branch comes before the link branch in the pattern, so "![说明](地址)"
                // becomes one Image span rather than "!" followed by a link.
                var imageMatch = ImagePattern.Match(token);
                if (imageMatch.Success)
                    spans.Add(new Span(SpanKind.Image, imageMatch.Groups[1].Value, imageMatch.Groups[2].Value));
                else
                    spans.Add(new Span(SpanKind.Text, token));
            }

            // Matches never overlap, so moving the cursor to the end of the match keeps the gap
            // text exact.
            cursor = m.Index + m.Length;
        }

        if (cursor < source.Length)
            spans.Add(new Span(SpanKind.Text, source[cursor..]));

        // Placeholders are turned back into their literal characters in every span's text. With
        // the example above, the single Text span reads "*a*" again.
        if (escapes.Count > 0)
        {
            for (int j = 0; j < spans.Count; j++)
            {
                string t = spans[j].Text;
                if (!t.Contains('\u0001')) continue;

                // Every recorded escape is replaced in turn, and the span's Text gets the rebuilt
                // string.
                var sb = new StringBuilder(t);
                for (int k = 0; k < escapes.Count; k++)
                    sb.Replace("\u0001" + k + "\u0001", escapes[k]);
                // Span is an immutable record, so the list slot receives a copy with the new Text.
                spans[j] = spans[j] with { Text = sb.ToString() };
            }
        }

        return spans;
    }

    /// <summary>
    /// 把解析结果降级成等价的纯文本（把 [文字](地址) 展开成「文字（地址）」之类）。
    /// 无论内容展示成什么样子（加粗只是去掉标记、有序列表编号等），
    /// 链接文字和地址都会完整保留下来。
    /// </summary>
    public static string ToPlainText(IReadOnlyList<Block> blocks)
    {
        // Each block yields one line, or several lines for a table or a multi-line code block,
        // joined with a single \n. There are no blank lines between blocks.
        var lines = new List<string>();
        foreach (var block in blocks)
        {
            switch (block)
            {
                case Heading h:
                    lines.Add(Flatten(h.Spans));
                    break;
                case Paragraph p:
                    lines.Add(Flatten(p.Spans));
                    break;
                case ListItem li:
                    // Each depth level is indented by four spaces in front of the marker.
                    lines.Add(new string(' ', li.Depth * 4) + li.Marker + Flatten(li.Spans));
                    break;
                case TableBlock tb:
                    lines.AddRange(FormatTableLines(tb));
                    break;
                case Quote q:
                    lines.Add("▏" + Flatten(q.Spans));
                    break;
                case CodeBlock cb:
                    lines.Add(cb.Text);
                    break;
                case Divider:
                    lines.Add("────────────");
                    break;
            }
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Only Link and Image spans change shape. A link becomes "文字（地址）" with fullwidth parentheses,
    /// so an autolink shows its address twice, and an image becomes "[图片]" plus its caption, if
    /// any, plus "（地址）". All other kinds keep just their text, without markers.
    /// </summary>
    private static string Flatten(IReadOnlyList<Span> spans)
    {
        var sb = new StringBuilder();
        foreach (var s in spans)
        {
            switch (s.Kind)
            {
                case SpanKind.Link:
                    sb.Append(s.Text).Append('（').Append(s.Url).Append('）');
                    break;
                case SpanKind.Image:
                    sb.Append("[图片]");
                    if (!string.IsNullOrEmpty(s.Text))
                        sb.Append(s.Text);
                    sb.Append('（').Append(s.Url).Append('）');
                    break;
                default:
                    sb.Append(s.Text);
                    break;
            }
        }
        return sb.ToString();
    }

    // ---- 渲染 --------------------------------------------------------------------

    /// <summary>
    /// 把一段 Markdown 文本转换成 TextBlock 的 Inlines 集合（先清空旧内容）。
    /// 块与块之间额外添加一个 LineBreak 来模拟段落间距。
    /// </summary>
    public static void Render(TextBlock target, string markdown)
    {
        // Clearing first means that rendering again into the same TextBlock replaces the previous
        // content instead of appending to it.
        target.Inlines.Clear();
        var blocks = Parse(markdown);
        bool first = true;
        foreach (var block in blocks)
        {
            // Exactly one LineBreak goes before every block except the first, which only starts
            // that block on a new line.
            if (!first) target.Inlines.Add(new LineBreak());
            first = false;
            switch (block)
            {
                case Heading h:
                    foreach (var s in h.Spans) AppendSpan(target, s, h.Level);
                    break;
                case Paragraph p:
                    AppendSpans(target, p.Spans, 0);
                    break;
                case ListItem li:
                    if (li.Depth > 0)
                        target.Inlines.Add(new Run(new string(' ', li.Depth * 4)));
                    target.Inlines.Add(new Run(li.Marker) { Foreground = Brush("MutedBrush") });
                    AppendSpans(target, li.Spans, 0);
                    break;
                case TableBlock tb:
                    // Every table line is followed by its own LineBreak, including the last, so
                    // together with the separator above a blank line appears after a table.
                    foreach (var line in FormatTableLines(tb))
                    {
                        target.Inlines.Add(new Run(line)
                        {
                            FontFamily = new FontFamily("Consolas, Courier New"),
                            FontSize = 12
                        });
                        target.Inlines.Add(new LineBreak());
                    }
                    break;
                case Quote q:
                    target.Inlines.Add(new Run("▏") { Foreground = Brush("MutedBrush") });
                    // The italic flag makes Styled mute and slant the plain Runs in the quote.
                    AppendSpans(target, q.Spans, 0, italic: true);
                    break;
                case CodeBlock cb:
                    target.Inlines.Add(new Run(cb.Text)
                    {
                        FontFamily = new FontFamily("Consolas, Courier New"),
                        FontSize = 12,
                        Foreground = Brush("MutedBrush")
                    });
                    break;
                case Divider:
                    target.Inlines.Add(new Run("────────────") { Foreground = Brush("MutedBrush") });
                    break;
            }
        }
    }

    private static void AppendSpans(TextBlock target, IReadOnlyList<Span> spans, int headingLevel, bool italic = false)
    {
        foreach (var span in spans) AppendSpan(target, span, headingLevel, italic);
    }

    /// <summary>
    /// headingLevel 0 means body text, and the fontSize value of 0 is then never applied. Links and
    /// code spans bypass Styled, so links keep the default size and weight even inside headings.
    /// </summary>
    private static void AppendSpan(TextBlock target, Span span, int headingLevel, bool italic = false)
    {
        // 标题按级别覆盖默认字号。
        double fontSize = headingLevel switch
        {
            1 => 16,
            2 => 15,
            3 => 14.5,
            4 or 5 or 6 => 14,
            _ => 0
        };

        // 标题的加粗/字号和引用块的斜体/弱化颜色都收敛在这里统一加到行内元素上。
        Inline Styled(Inline inner)
        {
            // Only a bare Run or a Bold wrapping a Run is changed. An Italic wrapper matches
            // neither case, so italic text in a heading keeps the default size and weight, and in
            // quotes only plain Runs are muted.
            if (headingLevel > 0 && inner is Run r)
            {
                r.FontWeight = FontWeights.SemiBold;
                r.FontSize = fontSize;
            }
            else if (headingLevel > 0 && inner is Bold b && b.Inlines.FirstInline is Run boldRun)
            {
                // 标题里的加粗文字：里面的 Run 同样设成 SemiBold 并补上字号。
                boldRun.FontWeight = FontWeights.SemiBold;
                boldRun.FontSize = fontSize;
            }
            if (italic && inner is Run styled)
            {
                styled.FontStyle = FontStyles.Italic;
                styled.Foreground = Brush("MutedBrush");
            }
            return inner;
        }

        switch (span.Kind)
        {
            case SpanKind.Bold:
                target.Inlines.Add(Styled(new Bold(new Run(span.Text))));
                break;
            case SpanKind.Italic:
                target.Inlines.Add(Styled(new Italic(new Run(span.Text))));
                break;
            case SpanKind.Strike:
                target.Inlines.Add(Styled(new Run(span.Text) { TextDecorations = TextDecorations.Strikethrough }));
                break;
            case SpanKind.Code:
                // Code spans do not go through Styled, so they are never bold in headings or muted
                // in quotes. They only take the heading size.
                target.Inlines.Add(new Run(span.Text) { FontFamily = new FontFamily("Consolas, Courier New"), FontSize = headingLevel > 0 ? fontSize : 12.5 });
                break;
            case SpanKind.Link:
                // Url always comes from LinkPattern or AutoLinkPattern for Link spans, so it is a
                // non-null http or https address.
                var hyperlink = new Hyperlink(new Run(span.Text)) { NavigateUri = new Uri(span.Url!) };
                hyperlink.Foreground = Brush("AccentBrush");
                hyperlink.ToolTip = span.Url;
                hyperlink.RequestNavigate += (_, args) =>
                {
                    // The address is handed to the shell so the system's default handler opens it.
                    // Failures are logged instead of propagated, so a click can never crash the
                    // window.
                    try { Process.Start(new ProcessStartInfo { FileName = args.Uri.AbsoluteUri, UseShellExecute = true }); }
                    catch (Exception ex) { App.Log($"打开公告里的链接失败: {ex.Message}"); }
                };
                target.Inlines.Add(hyperlink);
                break;
            case SpanKind.Image:
                // Passing Styled lets the caption fallback get the same heading or quote styling
                // as ordinary text.
                AddImage(target, span, Styled);
                break;
            default:
                target.Inlines.Add(Styled(new Run(span.Text)));
                break;
        }
    }

    /// <summary>
    /// 把一张图片作为行内元素加进去（以 ![说明](地址) 写在正文里）。
    ///
    /// 只下载 http/https 图片；无法创建时退回显示原文本。
    /// </summary>
    private static void AddImage(TextBlock target, Span span, Func<Inline, Inline> build)
    {
        // The address must parse as an absolute http or https URI. Otherwise the caption is shown
        // as text, and an empty caption gives an empty Run.
        if (string.IsNullOrEmpty(span.Url) ||
            !Uri.TryCreate(span.Url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            target.Inlines.Add(build(new Run(span.Text)));
            return;
        }

        // The image is at most 440 units wide, scaled uniformly, left-aligned, and spaced 6 units
        // above and below. A non-empty caption becomes its tooltip.
        var image = new System.Windows.Controls.Image
        {
            MaxWidth = 440,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 6),
            ToolTip = string.IsNullOrEmpty(span.Text) ? null : span.Text,
        };

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = uri;
            bitmap.CacheOption = BitmapCacheOption.Default;
            // IgnoreImageCache makes the image load without reusing an entry in WPF's in-memory
            // image cache.
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache;
            bitmap.EndInit();
            // Download and decode failures are only logged, and the image then simply shows
            // nothing, because the Image element is already in the text.
            bitmap.DownloadFailed += (_, args) =>
                App.Log($"公告图片下载失败: {uri} —— {args.ErrorException?.Message}");
            bitmap.DecodeFailed += (_, args) =>
                App.Log($"公告图片解码失败: {uri} —— {args.ErrorException?.Message}");
            image.Source = bitmap;
        }
        catch (Exception ex)
        {
            // Only exceptions thrown while setting up the bitmap reach this point, and they
            // replace the picture with its caption.
            App.Log($"公告图片加载失败: {uri} —— {ex.Message}");
            target.Inlines.Add(build(new Run(span.Text)));
            return;
        }

        // InlineUIContainer is what lets an Image element sit inside the TextBlock's inline flow.
        target.Inlines.Add(new InlineUIContainer(image));
    }

    /// <summary>
    /// 取一个颜色画刷资源；取不到时（比如没有完整应用程序环境的场景调用）
    /// 退而求其次用一个固定灰色，保证渲染本身不会因为取不到资源而抛异常。
    /// </summary>
    private static Brush Brush(string resourceKey) =>
        Application.Current?.TryFindResource(resourceKey) as Brush ?? Brushes.Gray;

    // ---- 行级样式识别 ------------------------------------------------------------

    private static bool IsHorizontalRule(string trimmed)
    {
        // Each marker character is tried separately. The line may contain only that character plus
        // spaces or tabs, with at least three of it, so "- - -" counts as a rule while "-*-" and
        // "--" do not.
        if (trimmed.Length < 3) return false;
        foreach (var ch in new[] { '-', '*', '_' })
        {
            int count = 0;
            bool ok = true;
            foreach (var c in trimmed)
            {
                if (c == ch) count++;
                else if (c is not (' ' or '\t')) { ok = false; break; }
            }
            if (ok && count >= 3) return true;
        }
        return false;
    }

    /// <summary>识别 Markdown 标题，返回（级别，去掉 #/空格后的文字）；不是标题时级别为 0。</summary>
    private static (int level, string text) ParseHeading(string trimmed)
    {
        // Leading '#' characters are counted. For example, "### 标题" gives (3, "标题"), "##" alone
        // gives (2, "") as an empty heading, and "#标题" gives 0.
        int level = 0;
        while (level < trimmed.Length && trimmed[level] == '#') level++;
        if (level == 0 || level > 6) return (0, string.Empty);
        if (trimmed.Length > level && trimmed[level] is not (' ' or '\t')) return (0, string.Empty);
        return (level, trimmed[level..].Trim());
    }
}
