/*
 * Renders a markdown string to HTML in one forward pass. ToHtml walks the normalized lines with an
 * index, tests each trimmed line against block forms in a fixed order (fence, blank, rule,
 * heading, table, quote, list item, paragraph), and moves the index past however many lines that
 * block used. An open list is tracked in one local flag and closed by a blank line or any other
 * block. Text inside blocks goes through Inline, which escapes first and then applies the inline
 * markers with Wrap.
 */
namespace HFTTrader.Core.Services;

using System.Text;

/// <summary>
/// Zero-dependency GitHub-flavored markdown renderer: headings, blockquotes, ordered/unordered lists, pipe tables,
/// fenced code, inline code/bold/italic, horizontal rules. Every text run is HTML-escaped; inline markers may only
/// match on the same line.
/// </summary>
public static class MarkdownLite
{
    public static string ToHtml(string markdown)
    {
        var sb = new StringBuilder();
        // Null, empty or whitespace-only input yields an empty string rather than an empty
        // paragraph.
        if (string.IsNullOrWhiteSpace(markdown)) return string.Empty;
        // CRLF and lone CR are both turned into LF so every line-ending style splits the same way.
        var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var i = 0;
        // '\0' means no list is open, 'u' an open ul and 'o' an open ol; CloseList emits the
        // matching end tag and resets it.
        var listKind = '\0';
        void CloseList()
        {
            if (listKind == 'u') sb.Append("</ul>");
            else if (listKind == 'o') sb.Append("</ol>");
            listKind = '\0';
        }
        while (i < lines.Length)
        {
            var line = lines[i].Trim();

            if (line.StartsWith("```", StringComparison.Ordinal))
            {
                CloseList();
                var lang = line[3..].Trim();
                var code = new StringBuilder();
                i++;
                // Code lines are escaped but not trimmed, so indentation survives; a missing
                // closing fence makes the block run to the end of the input.
                while (i < lines.Length && !lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal))
                    code.Append(Esc(lines[i++])).Append('\n');
                if (i < lines.Length) i++; // consume closing fence
                sb.Append("<pre class=\"md-code\"");
                if (lang.Length > 0) sb.Append(" data-lang=\"").Append(Esc(lang)).Append('"');
                sb.Append("><code>").Append(code).Append("</code></pre>");
                continue;
            }

            if (line.Length == 0) { CloseList(); i++; continue; }

            // Any run of three or more dashes counts as a rule; this test runs before the list
            // check, but "---" would not match a "- " bullet anyway.
            if (line == "---" || line == "***" || line == "___" || (line.Length >= 3 && line.All(c => c == '-')))
            {
                CloseList();
                sb.Append("<hr class=\"md-hr\" />");
                i++;
                continue;
            }

            if (line.StartsWith('#'))
            {
                var level = 0;
                while (level < line.Length && line[level] == '#') level++;
                // A heading needs one to six hashes followed by a space; "#Title" or seven hashes
                // fall through and end up as paragraph text.
                if (level is >= 1 and <= 6 && level < line.Length && line[level] == ' ')
                {
                    CloseList();
                    var lvl = Math.Min(level, 6);
                    sb.Append("<h").Append(lvl).Append(" class=\"md-h").Append(lvl).Append("\">")
                      .Append(Inline(line[(level + 1)..].Trim()))
                      .Append("</h").Append(lvl).Append('>');
                    i++;
                    continue;
                }
            }

            // Pipe table: header row, divider row, body rows.
            if (line.Contains('|') && i + 1 < lines.Length && IsTableDivider(lines[i + 1]))
            {
                CloseList();
                sb.Append("<table class=\"md-table\"><thead><tr>");
                foreach (var c in SplitRow(line)) sb.Append("<th>").Append(Inline(c)).Append("</th>");
                sb.Append("</tr></thead><tbody>");
                i += 2;
                // Body rows continue until a blank line or a line without a pipe; each row's cells
                // are emitted as split, without padding to the header's column count.
                while (i < lines.Length && lines[i].Contains('|') && lines[i].Trim().Length > 0)
                {
                    sb.Append("<tr>");
                    foreach (var c in SplitRow(lines[i].Trim())) sb.Append("<td>").Append(Inline(c)).Append("</td>");
                    sb.Append("</tr>");
                    i++;
                }
                sb.Append("</tbody></table>");
                continue;
            }

            if (line.StartsWith("> ", StringComparison.Ordinal) || line == ">")
            {
                CloseList();
                sb.Append("<blockquote class=\"md-quote\">");
                // Every following line that starts with '>' joins the same blockquote, with the
                // marker stripped and lines joined by spaces.
                while (i < lines.Length && lines[i].TrimStart().StartsWith('>'))
                {
                    var q = lines[i].TrimStart()[1..].TrimStart();
                    sb.Append(Inline(q)).Append(' ');
                    i++;
                }
                sb.Append("</blockquote>");
                continue;
            }

            var bullet = line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal)
                         || line.StartsWith("+ ", StringComparison.Ordinal);
            var numbered = !bullet && OrderedPrefix(line) > 0;
            if (bullet || numbered)
            {
                var kind = bullet ? 'u' : 'o';
                // Switching between bullet and numbered items closes the current list and opens
                // the other kind; each item line becomes one li.
                if (listKind != kind)
                {
                    CloseList();
                    sb.Append(kind == 'u' ? "<ul class=\"md-ul\">" : "<ol class=\"md-ol\">");
                    listKind = kind;
                }
                var item = bullet ? line[2..] : line[OrderedPrefix(line)..];
                sb.Append("<li>").Append(Inline(item.Trim())).Append("</li>");
                i++;
                continue;
            }

            // Paragraph: soft-wrap consecutive lines until a blank line or a new block starts.
            CloseList();
            var para = new StringBuilder(Inline(line));
            i++;
            // A line that would start another block ends the paragraph, including any line
            // containing a pipe.
            while (i < lines.Length && lines[i].Trim().Length > 0 && !StartsBlock(lines[i]))
                para.Append(' ').Append(Inline(lines[i++].Trim()));
            sb.Append("<p class=\"md-p\">").Append(para).Append("</p>");
        }
        CloseList();
        return sb.ToString();
    }

    /// <summary>
    /// Mirrors the block tests in ToHtml so paragraph continuation stops where a new block would be
    /// recognized.
    /// </summary>
    static bool StartsBlock(string line)
    {
        var t = line.Trim();
        return t.StartsWith('#') || t.StartsWith("```", StringComparison.Ordinal)
            || t.StartsWith("> ", StringComparison.Ordinal)
            || t.StartsWith("- ", StringComparison.Ordinal) || t.StartsWith("* ", StringComparison.Ordinal)
            || t.StartsWith("+ ", StringComparison.Ordinal) || OrderedPrefix(t) > 0
            || t.Contains('|') || t == "---" || t == "***" || t == "___";
    }

    /// 1. / 12. → count of leading characters to drop (0 if not a list item).
    static int OrderedPrefix(string s)
    {
        var i = 0;
        while (i < s.Length && char.IsAsciiDigit(s[i])) i++;
        // Example: "12. x" gives i = 2, then '.' and ' ' match, so 4 characters are dropped; "3."
        // alone returns 0 because no space can follow.
        if (i == 0 || i + 1 >= s.Length) return 0;
        return s[i] == '.' && s[i + 1] == ' ' ? i + 2 : 0;
    }

    static bool IsTableDivider(string line)
    {
        var t = line.Trim();
        // Accepts dividers such as "|---|:--:|"; at least one dash is required so a line of only
        // pipes or spaces does not qualify.
        return t.Length > 0 && t.Contains('-') && t.All(c => c is ' ' or '-' or ':' or '|');
    }

    static IEnumerable<string> SplitRow(string row)
    {
        var t = row.Trim();
        if (t.StartsWith('|')) t = t[1..];
        if (t.EndsWith('|')) t = t[..^1];
        // Outer pipes are stripped first, so "| a | b |" yields the two cells "a" and "b" instead
        // of empty edge cells.
        return t.Split('|').Select(c => c.Trim());
    }

    internal static string Inline(string raw)
    {
        var html = Esc(raw);
        // Code spans are wrapped before bold, and bold before italic, so each "**" pair is taken
        // as bold before single "*" pairs are matched.
        html = Wrap(html, "`", "<code class=\"md-ic\">", "</code>");
        html = Wrap(html, "**", "<b>", "</b>");
        html = Wrap(html, "*", "<i>", "</i>");
        return html;
    }

    /// <summary>
    /// Replaces each pair of markers with open and close tags; an unpaired marker, as in "2 * 3",
    /// is left as literal text. Example: "a **b** c" becomes "a &lt;b&gt;b&lt;/b&gt; c".
    /// </summary>
    static string Wrap(string s, string marker, string open, string close)
    {
        var sb = new StringBuilder(s.Length);
        var pos = 0;
        while (true)
        {
            var start = s.IndexOf(marker, pos, StringComparison.Ordinal);
            if (start < 0) break;
            var end = s.IndexOf(marker, start + marker.Length, StringComparison.Ordinal);
            if (end < 0) break;
            sb.Append(s, pos, start - pos).Append(open).Append(s, start + marker.Length, end - start - marker.Length).Append(close);
            pos = end + marker.Length;
        }
        sb.Append(s, pos, s.Length - pos);
        return sb.ToString();
    }

    /// <summary>
    /// Ampersands are replaced first so the entities produced by the later replacements are not
    /// escaped a second time.
    /// </summary>
    static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
}
