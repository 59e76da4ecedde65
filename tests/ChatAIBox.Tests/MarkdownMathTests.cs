/*
 * Checks that MarkdownMath.Normalize, given source text and its Markdig parse, rewrites \( \) and
 * \[ \] math as $ and $$ math. Code spans, escaped backslashes and brackets with nothing inside
 * are left as they are.
 */
using Markdig;

namespace ChatAIBox.Tests;

public class MarkdownMathTests
{
    private static string Normalize(string source) =>
        MarkdownMath.Normalize(source, Markdown.Parse(source, new MarkdownPipelineBuilder().UseAdvancedExtensions().UseMathematics().Build()));

    [Fact]
    public void BracketMathBecomesDollarMathOutsideCodeAndEscapes()
    {
        Assert.Equal("Area $\\pi r^2$ and\n$$\nE=mc^2\n$$\n", Normalize("Area \\( \\pi r^2 \\) and\\[E=mc^2\\]"));
        Assert.Equal("`\\(x\\)` stays", Normalize("`\\(x\\)` stays"));
        Assert.Equal("\\\\(x\\) stays", Normalize("\\\\(x\\) stays"));
        Assert.Equal("empty \\(  \\)", Normalize("empty \\(  \\)"));
    }
}
