/*
 * Rewrites \( … \) math in a reply into $…$ form and \[ … \] math into $$…$$ form. It skips
 * matches that are escaped, and matches that overlap code, HTML or math nodes in the Markdig
 * document, which must have been parsed from this same source.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Markdig.Extensions.Mathematics;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace ChatAIBox;
internal static class MarkdownMath {
    private static readonly Regex Delimiters = new(@"\\\(([\s\S]*?)\\\)|\\\[([\s\S]*?)\\\]", RegexOptions.Compiled);
    public static string Normalize(string source, MarkdownDocument document) {
        if (!source.Contains(@"\(") && !source.Contains(@"\[")) return source;
        var ranges = document.Descendants().Where(n => n is CodeBlock or CodeInline or MathInline or HtmlBlock or HtmlInline)
            .Select(n => (Start: n.Span.Start, End: n.Span.End + 1)).ToArray();
        return Delimiters.Replace(source, match => {
            var slashes = 0;
            for (var i = match.Index - 1; i >= 0 && source[i] == '\\'; i--) slashes++;
            // An odd count of backslashes before the match means its opening backslash is itself
            // escaped, so the text stays literal.
            if (slashes % 2 != 0 || ranges.Any(r => match.Index < r.End && match.Index + match.Length > r.Start)) return match.Value;
            var display = !match.Groups[1].Success;
            var latex = match.Groups[display ? 2 : 1].Value.Trim();
            if (latex.Length == 0) return match.Value;
            return display ? $"\n$$\n{latex}\n$$\n" : $"${latex}$";
        });
    }
}
