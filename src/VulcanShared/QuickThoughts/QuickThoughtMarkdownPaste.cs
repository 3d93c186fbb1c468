using System.Text.RegularExpressions;

namespace VulcanShared.QuickThoughts;

/// <summary>Turns pasted Markdown into the quick window editor's delta: headings, lists, quotes, bold, italic, code and links.</summary>
public static partial class QuickThoughtMarkdownPaste
{
    public static Task<object> ConvertAsync(string? markdown)
    {
        var ops = new List<object>();
        foreach (var raw in (markdown ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw;
            Dictionary<string, object>? block = null;
            if (Heading().Match(line) is { Success: true } h)
                (line, block) = (h.Groups[2].Value, new() { ["header"] = h.Groups[1].Length });
            else if (Bullet().Match(line) is { Success: true } b)
                (line, block) = (b.Groups[1].Value, new() { ["list"] = "bullet" });
            else if (Ordered().Match(line) is { Success: true } o)
                (line, block) = (o.Groups[1].Value, new() { ["list"] = "ordered" });
            else if (line.StartsWith("> "))
                (line, block) = (line[2..], new() { ["blockquote"] = true });
            var at = 0;
            foreach (Match m in Inline().Matches(line))
            {
                if (m.Index > at)
                    ops.Add(new { insert = line[at..m.Index] });
                ops.Add(m.Groups["bold"].Success ? new { insert = m.Groups["bold"].Value, attributes = new Dictionary<string, object> { ["bold"] = true } }
                    : m.Groups["code"].Success ? new { insert = m.Groups["code"].Value, attributes = new Dictionary<string, object> { ["code"] = true } }
                    : m.Groups["link"].Success ? new { insert = m.Groups["link"].Value, attributes = new Dictionary<string, object> { ["link"] = m.Groups["url"].Value } }
                    : new { insert = m.Groups["italic"].Value, attributes = new Dictionary<string, object> { ["italic"] = true } });
                at = m.Index + m.Length;
            }
            if (at < line.Length)
                ops.Add(new { insert = line[at..] });
            ops.Add(block == null ? new { insert = "\n" } : new { insert = "\n", attributes = block });
        }
        return Task.FromResult<object>(new { ops });
    }

    [GeneratedRegex(@"^(#{1,3})\s+(.*)$")] private static partial Regex Heading();
    [GeneratedRegex(@"^\s*[-*+]\s+(.*)$")] private static partial Regex Bullet();
    [GeneratedRegex(@"^\s*\d+[.)]\s+(.*)$")] private static partial Regex Ordered();
    [GeneratedRegex(@"\*\*(?<bold>.+?)\*\*|`(?<code>[^`]+)`|\[(?<link>[^\]]+)\]\((?<url>[^)\s]+)\)|(?<![\w*])[*_](?<italic>[^*_]+)[*_](?![\w*])")] private static partial Regex Inline();
}
