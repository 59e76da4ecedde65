/*
 * Turns a Markdown string into WinUI content and keeps it current as the string changes. Setting
 * Markdown bumps a sequence number and starts Render. Render waits briefly, parses and
 * math-normalizes the text on a worker thread, then drops any result whose sequence number has
 * gone stale. Documents with HTML, tables, footnotes or definition lists go to one cached
 * HtmlMarkdownView, which receives the callback fields. Everything else is built as a
 * RichTextBlock tree by AppendBlock and Inline. While the user has text selected, rendering pauses
 * so the rebuild does not wipe the selection, and it resumes when the selection clears or focus
 * leaves.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Markdig;
using Markdig.Extensions.Mathematics;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using System.Linq;
using MenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;

namespace ChatAIBox;

/// <summary>
/// Control whose Content is replaced by each render; callers set Markdown and the public callbacks.
/// </summary>
public sealed class MarkdownView : ContentControl {
    /// <summary>
    /// One shared pipeline; Markdig's advanced extensions supply tables, footnotes, definition
    /// lists and task lists, and UseMathematics adds the $ and $$ math nodes that AppendBlock and
    /// Inline handle.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().UseMathematics().Build();
    /// <summary>
    /// working lets only one Render loop run at a time. selectionActive pauses rendering while the
    /// user has text selected.
    /// </summary>
    private bool working, selectionActive;
    /// <summary>
    /// Incremented on every Markdown change so a parse that finishes after a newer change can be
    /// thrown away.
    /// </summary>
    private long sequence;
    /// <summary>
    /// pending is the latest requested source and rendered is the raw source last shown. Both start
    /// empty, so empty Markdown never triggers a render.
    /// </summary>
    private string pending = "", rendered = "";
    /// <summary>
    /// Created on the first complex document and then reused, together with its host grid and
    /// plain-text fallback.
    /// </summary>
    private HtmlMarkdownView? complexView;
    private Grid? complexHost;
    private TextBlock? complexFallback;
    public Action<string>? Error;
    /// <summary>
    /// Called with an image URL and expected to return the bytes; also handed to every
    /// HtmlMarkdownView created here.
    /// </summary>
    public Func<string, Task<(byte[] Bytes, string ContentType)>>? FetchImage;
    public Action? SelectionStarted;
    public Action<double>? ScrollRequested;
    public Func<IReadOnlyList<StorageFile>, Task>? FilesDropped;
    public Action<bool>? FileDragChanged;
    /// <summary>
    /// Assigning an identical string does nothing; otherwise the sequence advances before Render so
    /// any parse already in flight becomes stale.
    /// </summary>
    public string Markdown { get => pending; set { if (pending == value) return; pending = value; sequence++; Render(); } }
    /// <summary>
    /// Colours are resolved when elements are built, so a theme change clears rendered to force a
    /// rebuild. Unloaded clears selectionActive so a selection left behind cannot block later
    /// renders.
    /// </summary>
    public MarkdownView() { HorizontalContentAlignment = HorizontalAlignment.Stretch; ActualThemeChanged += (_, _) => { rendered = ""; Render(); }; Unloaded += (_, _) => selectionActive = false; }
    /// <summary>
    /// Loops until the shown source matches pending, so changes that arrive while a pass is running
    /// are picked up by the same loop. Any exception shows the raw text, reports through Error and
    /// marks the text as rendered.
    /// </summary>
    private async void Render()
    {
        if (working || selectionActive || rendered == pending) return;
        working = true;
        try
        {
            while (rendered != pending)
            {
                // Debounce: if Markdown is set five times within these 100 ms, only the last value
                // is parsed.
                await Task.Delay(100);
                if (selectionActive) break;
                var markdown = pending; var own = sequence;
                // If MarkdownMath.Normalize changes the text, the normalized text is parsed again
                // so the syntax tree matches the source that BuildDocument receives.
                var prepared = await Task.Run(() =>
                {
                    var parsed = Markdig.Markdown.Parse(markdown, Pipeline);
                    var normalized = MarkdownMath.Normalize(markdown, parsed);
                    return (Parsed: normalized == markdown ? parsed : Markdig.Markdown.Parse(normalized, Pipeline), Source: normalized);
                });
                // Stale result: loop again, which waits once more and parses the newer pending
                // text.
                if (own != sequence) continue;
                // The loop exits with rendered still different from pending; the selection
                // handlers call Render again once the selection clears.
                if (selectionActive) break;
                var document = BuildDocument(prepared.Parsed, prepared.Source);
                // The complex host is returned again on every complex render, so Content is only
                // reassigned when the element actually changes.
                if (!ReferenceEquals(Content, document)) Content = document;
                // Stores the raw captured text, not the normalized one, because the loop compares
                // it with pending.
                rendered = markdown;
            }
        }
        catch (Exception ex) { Content = new TextBlock { Text = pending, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true }; Error?.Invoke("Markdown 渲染失败：" + ex.Message); rendered = pending; }
        finally { working = false; }
    }
    /// <summary>
    /// Builds either the cached web-based host or a fresh RichTextBlock from the parsed tree.
    /// </summary>
    private FrameworkElement BuildDocument(MarkdownDocument ast, string source)
    {
        // Footnote and definition-list nodes are recognised by their Markdig extension namespace
        // rather than by type.
        if (ast.Descendants().Any(n => n is HtmlBlock || n is HtmlInline || n is Table || (n.GetType().Namespace?.Contains("Footnotes", StringComparison.Ordinal) ?? false) || (n.GetType().Namespace?.Contains("DefinitionLists", StringComparison.Ordinal) ?? false))) {
            if (complexView is null) {
                complexFallback = new TextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, FontSize = FontSize };
                // The web view starts invisible and ignores input, so the plain-text fallback
                // shows until the view reports it can render.
                complexView = new HtmlMarkdownView(source, ActualTheme == ElementTheme.Dark, FontSize, Error, FetchImage) { Opacity = 0, IsHitTestVisible = false };
                complexHost = new Grid { Children = { complexFallback, complexView } };
                // When rendering is unavailable the view is shrunk to 1 pixel high, so the hidden
                // view takes almost no space behind the fallback.
                complexView.RenderAvailabilityChanged = available => { complexFallback.Visibility = available ? Visibility.Collapsed : Visibility.Visible; complexView.Opacity = available ? 1 : 0; complexView.IsHitTestVisible = available; if (!available) complexView.Height = 1; };
            }
            complexFallback.Text = source; complexFallback.FontSize = FontSize; complexFallback.FontFamily = FontFamily;
            // Callbacks are copied again on every render so changes to the public fields reach the
            // cached view.
            complexView.SelectionStarted = SelectionStarted; complexView.ScrollRequested = ScrollRequested; complexView.FilesDropped = FilesDropped; complexView.FileDragChanged = FileDragChanged;
            complexView.Update(source, ActualTheme == ElementTheme.Dark, FontSize);
            return complexHost;
        }
        // Line height scales with the font; for example, FontSize 14 gives 25.9.
        var text = new RichTextBlock { FontSize = FontSize, FontFamily = FontFamily, IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap, LineHeight = FontSize * 1.85 };
        // A non-empty selection pauses rendering and notifies SelectionStarted. A cleared
        // selection calls Render to catch up on deferred changes.
        text.SelectionChanged += (_, _) => { selectionActive = text.SelectedText.Length > 0; if (selectionActive) SelectionStarted?.Invoke(); else Render(); };
        text.LostFocus += (_, _) => { selectionActive = false; Render(); };
        // Replaces the context menu only when text is selected; otherwise the default menu is left
        // alone.
        text.ContextRequested += (_, args) =>
        {
            var selected = text.SelectedText;
            if (selected.Length == 0) return;
            args.Handled = true;
            var menu = new MenuFlyout();
            var copy = new MenuFlyoutItem { Text = "复制所选文字" };
            copy.Click += (_, _) => { try { NativeActions.Copy(selected); } catch (Exception ex) { Error?.Invoke(ex.Message); } };
            menu.Items.Add(copy);
            // Opens at the pointer when a position is available, for example on right-click, and
            // at the control otherwise.
            if (args.TryGetPosition(text, out var position)) menu.ShowAt(text, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Position = position });
            else menu.ShowAt(text);
        };
        foreach (var block in ast) AppendBlock(text, block);
        return text;
    }
    /// <summary>
    /// Flattens nested blocks into one paragraph per leaf. indent adds 20 px per list level, prefix
    /// carries a list marker for the first block of an item, and quoted marks blockquote content.
    /// </summary>
    private void AppendBlock(RichTextBlock target, Markdig.Syntax.Block block, int indent = 0, string prefix = "", bool quoted = false)
    {
        if (block is MathBlock math)
        {
            var p = new Paragraph { Margin = new Thickness(indent * 20, 8, 0, 12) };
            // The formula scrolls sideways inside a viewer bound to this control's width, so wide
            // formulas do not stretch the text.
            var formula = new ScrollViewer { Content = BuildMath(math.Lines.ToString()), HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollMode = ScrollMode.Disabled, ZoomMode = ZoomMode.Disabled };
            formula.SetBinding(WidthProperty, new Microsoft.UI.Xaml.Data.Binding { Source = this, Path = new PropertyPath("ActualWidth") });
            p.Inlines.Add(new InlineUIContainer { Child = formula });
            target.Blocks.Add(p); return;
        }
        if (block is CodeBlock code)
        {
            var p = new Paragraph { Margin = new Thickness(indent * 20, 10, 0, 12) };
            p.Inlines.Add(new InlineUIContainer { Child = BuildCodeBlock(code) });
            target.Blocks.Add(p); return;
        }
        // Ordered lists count from OrderedStart: "3" gives "3. ", "4. ", and a missing or
        // non-numeric start gives 1. Only each item's first child block gets the marker; later
        // children are indented without it.
        if (block is ListBlock list) { var order = int.TryParse(list.OrderedStart, out var start) ? start : 1; foreach (var item in list.OfType<ListItemBlock>()) { var first = true; foreach (var child in item) { AppendBlock(target, child, indent + 1, first ? list.IsOrdered ? $"{order++}. " : "• " : "", quoted); first = false; } } return; }
        // Quotes keep the current indent and prefix and only set quoted, so nested quotes look the
        // same as a single level.
        if (block is QuoteBlock quote) { foreach (var child in quote) AppendBlock(target, child, indent, prefix, true); return; }
        if (block is ContainerBlock container) { foreach (var child in container) AppendBlock(target, child, indent, prefix, quoted); return; }
        // Quoted paragraphs get 12 extra pixels and a leading accent bar.
        var paragraph = new Paragraph { Margin = new Thickness(indent * 20 + (quoted ? 12 : 0), 0, 0, 10) };
        if (quoted) paragraph.Inlines.Add(new Run { Text = "│ ", Foreground = Brush("AppAccentBrush") });
        if (prefix.Length > 0) paragraph.Inlines.Add(new Run { Text = prefix });
        // Level 1 is 1.7 times the base size and level 2 is 1.4 times; deeper levels use 1.2. At
        // FontSize 14, an H1 is 23.8.
        if (block is HeadingBlock heading) { paragraph.FontSize = FontSize * (heading.Level == 1 ? 1.7 : heading.Level == 2 ? 1.4 : 1.2); paragraph.FontWeight = FontWeights.SemiBold; paragraph.Margin = new Thickness(paragraph.Margin.Left, 8, 0, 8); }
        if (block is ThematicBreakBlock) paragraph.Inlines.Add(new Run { Text = "────────", Foreground = Brush("SurfaceStrokeColorDefaultBrush") });
        else if (block is LeafBlock leaf && leaf.Inline is not null) foreach (var inline in leaf.Inline) paragraph.Inlines.Add(Inline(inline));
        target.Blocks.Add(paragraph);
    }
    private FrameworkElement BuildCodeBlock(CodeBlock code)
    {
        var content = code.Lines.ToString();
        // The label is the first word of a fence's info string, so "python title=x" gives
        // "python". Indented blocks and fences with no info string get "text".
        var language = (code as FencedCodeBlock)?.Info?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "text";
        var outer = new Border { Background = Brush("AppCodeBrush"), BorderBrush = Brush("SurfaceStrokeColorDefaultBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11) };
        // Width follows this control, so long lines scroll inside the block instead of widening
        // the text.
        outer.SetBinding(WidthProperty, new Microsoft.UI.Xaml.Data.Binding { Source = this, Path = new PropertyPath("ActualWidth"), Mode = Microsoft.UI.Xaml.Data.BindingMode.OneWay });
        var panel = new StackPanel(); outer.Child = panel;
        var header = new Grid { Padding = new Thickness(11, 7, 11, 7), ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock { Text = language, FontSize = 12, Foreground = Brush("AppSubtleBrush"), VerticalAlignment = VerticalAlignment.Center });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }; Grid.SetColumn(actions, 1); header.Children.Add(actions);
        var copy = new Button { Content = "复制", FontSize = 11, Padding = new Thickness(7, 3, 7, 3) };
        copy.Click += (_, _) => { try { NativeActions.Copy(content); } catch (Exception ex) { Error?.Invoke(ex.Message); } };
        actions.Children.Add(copy);
        var download = new Button { Content = "下载", FontSize = 11, Padding = new Thickness(7, 3, 7, 3) };
        // The label maps case-insensitively to a file suffix, so "TS" saves as "code.ts" and an
        // unknown label saves as "code.txt".
        download.Click += async (_, _) => { try { var suffix = language.ToLowerInvariant() switch { "javascript" or "js" => "js", "typescript" or "ts" => "ts", "python" or "py" => "py", "csharp" or "cs" => "cs", "cpp" => "cpp", "json" => "json", "html" => "html", "css" => "css", "java" => "java", "go" => "go", "rust" or "rs" => "rs", "bash" or "sh" => "sh", _ => "txt" }; await NativeActions.SaveTextAsync("code." + suffix, content); } catch (Exception ex) { Error?.Invoke(ex.Message); } };
        actions.Children.Add(download);
        panel.Children.Add(header);
        // Lines never wrap, so the surrounding ScrollViewer provides horizontal scrolling.
        var text = new RichTextBlock { FontFamily = new FontFamily(OperatingSystem.IsAndroid() ? "monospace" : "Consolas"), FontSize = 13, LineHeight = 22.75, TextWrapping = TextWrapping.NoWrap, IsTextSelectionEnabled = true };
        text.Blocks.Add(new Paragraph { Inlines = { new Run { Text = content } } });
        // Selecting inside a code block pauses and resumes rendering the same way the main text
        // does.
        text.SelectionChanged += (_, _) => { selectionActive = text.SelectedText.Length > 0; if (selectionActive) SelectionStarted?.Invoke(); else Render(); };
        text.LostFocus += (_, _) => { selectionActive = false; Render(); };
        panel.Children.Add(new ScrollViewer { Content = text, Padding = new Thickness(12), HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Enabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollMode = ScrollMode.Disabled, ZoomMode = ZoomMode.Disabled });
        return outer;
    }
    /// <summary>
    /// Returns at once with a grid showing the raw LaTeX. The rendering below swaps in the result
    /// when it finishes.
    /// </summary>
    private FrameworkElement BuildMath(string latex)
    {
        var host = new Grid(); var fallback = new TextBlock { Text = latex, FontSize = FontSize, TextWrapping = TextWrapping.Wrap }; host.Children.Add(fallback);
        RenderMathAsync();
        return host;
        async void RenderMathAsync()
        {
            // On success the fallback is replaced by a PNG shown at the pixel size that NativeMath
            // reports.
            try { var rendered = await NativeMath.RenderAsync(latex, FontSize, ActualTheme == ElementTheme.Dark); var source = await ImageSourceAsync(rendered.Png); host.Children.Clear(); host.Children.Add(new Image { Source = source, Width = rendered.Width, Height = rendered.Height, Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Left }); }
            catch { var html = new HtmlMarkdownView("$$\n" + latex + "\n$$", ActualTheme == ElementTheme.Dark, FontSize, Error, FetchImage) { Opacity = 0, IsHitTestVisible = false }; html.SetBinding(WidthProperty, new Microsoft.UI.Xaml.Data.Binding { Source = this, Path = new PropertyPath("ActualWidth") });
            html.SelectionStarted = SelectionStarted;
            html.ScrollRequested = ScrollRequested;
            html.FilesDropped = FilesDropped;
            html.FileDragChanged = FileDragChanged;
            html.RenderAvailabilityChanged = available => { fallback.Visibility = available ? Visibility.Collapsed : Visibility.Visible; html.Opacity = available ? 1 : 0; html.IsHitTestVisible = available; }; host.Children.Add(html); ToolTipService.SetToolTip(host, "使用兼容公式排版"); }
        }
    }
    /// <summary>
    /// Maps one Markdig inline node to a XAML inline, recursing into child nodes.
    /// </summary>
    private Microsoft.UI.Xaml.Documents.Inline Inline(Markdig.Syntax.Inlines.Inline inline)
    {
        // Hard line breaks become LineBreak elements; soft breaks become a newline run.
        switch (inline)
        { case MathInline math: return new InlineUIContainer { Child = BuildMath(math.Content.ToString()) }; case LiteralInline literal: return new Run { Text = literal.Content.ToString() }; case HtmlEntityInline entity: return new Run { Text = entity.Transcoded.ToString() }; case LineBreakInline lineBreak when lineBreak.IsHard: return new LineBreak(); case LineBreakInline: return new Run { Text = "\n" }; case CodeInline code: return new Run { Text = code.Content, FontFamily = new FontFamily(OperatingSystem.IsAndroid() ? "monospace" : "Consolas"), Foreground = Brush("AppAccentBrush") };
          // "~" delimiters always strike through; otherwise two or more delimiters give bold and
          // one gives italic. So "**x**" is bold and "*x*" is italic.
          case EmphasisInline emphasis: { var span = new Span(); if (emphasis.DelimiterChar == '~') span.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough; else if (emphasis.DelimiterCount >= 2) span.FontWeight = FontWeights.Bold; else span.FontStyle = Windows.UI.Text.FontStyle.Italic; foreach (var child in emphasis) span.Inlines.Add(Inline(child)); return span; }
          // E-mail autolinks get a "mailto:" prefix before they are opened.
          case AutolinkInline auto: { var link = new Hyperlink(); link.Inlines.Add(new Run { Text = auto.Url }); link.Click += async (_, _) => { try { await NativeActions.OpenLinkAsync(auto.IsEmail ? "mailto:" + auto.Url : auto.Url); } catch (Exception ex) { Error?.Invoke(ex.Message); } }; return link; }
          case LinkInline linkInline when linkInline.IsImage:
          { var image = new StackPanel { Spacing = 6 }; var load = new Button { Content = "加载图片：" + (linkInline.Title ?? linkInline.Url ?? "图片") }; load.Click += async (_, _) => { try { if (FetchImage is null) throw new InvalidOperationException("图片加载不可用"); var fetched = await FetchImage(linkInline.Url ?? ""); image.Children.Clear(); image.Children.Add(new Image { Source = await ImageSourceAsync(fetched.Bytes), MaxHeight = 400, MaxWidth = 560, Stretch = Stretch.Uniform }); } catch (Exception ex) { Error?.Invoke(ex.Message); } }; image.Children.Add(load); return new InlineUIContainer { Child = image }; }
          // Link text keeps its inline formatting through recursion; a missing URL is passed on as
          // an empty string.
          case LinkInline link: { Hyperlink label = new() { Foreground = Brush("AppAccentBrush") }; foreach (var child in link) label.Inlines.Add(Inline(child)); label.Click += async (_, _) => { try { await NativeActions.OpenLinkAsync(link.Url ?? ""); } catch (Exception ex) { Error?.Invoke(ex.Message); } }; return label; }
          case TaskList task: return new Run { Text = task.Checked ? "☑ " : "☐ " };
          case ContainerInline children: { Span span = new(); foreach (var child in children) span.Inlines.Add(Inline(child)); return span; }
          // Unmatched node types fall back to their ToString text.
          default: return new Run { Text = inline.ToString() ?? "" };
        }
    }
    /// <summary>
    /// Builds a new brush for the current theme each time, which is why a theme change needs a full
    /// rebuild. Unknown keys get a translucent stroke colour with alpha 36.
    /// </summary>
    private Brush Brush(string key)
    {
        var dark = ActualTheme == ElementTheme.Dark;
        var color = key switch { "AppAccentBrush" => dark ? Color.FromArgb(255, 241, 177, 133) : Color.FromArgb(255, 155, 71, 31), "AppSubtleBrush" => dark ? Color.FromArgb(255, 181, 170, 160) : Color.FromArgb(255, 83, 91, 100), "AppCodeBrush" => dark ? Color.FromArgb(255, 33, 31, 29) : Color.FromArgb(255, 240, 241, 240), _ => dark ? Color.FromArgb(36, 231, 209, 187) : Color.FromArgb(36, 40, 48, 58) };
        return new SolidColorBrush(color);
    }
    /// <summary>
    /// Copies the bytes into an in-memory stream and decodes them into a BitmapImage.
    /// </summary>
    public static async Task<BitmapImage> ImageSourceAsync(byte[] bytes)
    {
        using var stream = new InMemoryRandomAccessStream();
        using var writer = new DataWriter(stream);
        writer.WriteBytes(bytes);
        await writer.StoreAsync();
        // Rewinds the stream after writing, so decoding reads from the first byte instead of from
        // the end.
        stream.Seek(0);
        var image = new BitmapImage();
        await image.SetSourceAsync(stream);
        return image;
    }
}
