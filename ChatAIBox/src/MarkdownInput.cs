/*
 * Turns a RichEditBox into a plain-text Markdown editor that restyles its content after each edit
 * and keeps its own undo and redo snapshots. User edits raise TextChanged, which stores the
 * previous text for undo and calls ScheduleFormatting. That method waits 120 ms, parses the text
 * with Markdig on a background thread, and then calls Apply to set colors, sizes, fonts and
 * emphasis. Apply only runs if no newer edit or IME composition has started in the meantime.
 * Paste, the context menu and Ctrl shortcuts all go through the same insert, undo and redo
 * methods.
 */
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Text.RegularExpressions;
using Windows.UI;

namespace ChatAIBox;

public sealed class MarkdownInput : RichEditBox
{
    /// <summary>
    /// Set around programmatic SetText calls, so that TextChanged updates last without recording an
    /// undo snapshot or clearing redo.
    /// </summary>
    private bool internalChange;
    /// <summary>
    /// True while Apply restyles the text, so that TextChanged ignores the change events caused by
    /// formatting.
    /// </summary>
    private bool formatting;
    /// <summary>
    /// Incremented on every ScheduleFormatting call; a pending pass continues only while its own
    /// number is still the latest.
    /// </summary>
    private long sequence;
    /// <summary>
    /// Text as of the last accepted change; it becomes the undo snapshot when the next user edit
    /// arrives.
    /// </summary>
    private string last = "";
    public bool IsComposing { get; private set; }
    /// <summary>
    /// Value of Environment.TickCount64 when the last IME composition ended.
    /// </summary>
    public long CompositionEndedAt { get; private set; }
    private readonly List<string> undo = [];
    private readonly List<string> redo = [];
    private readonly MarkdownPipeline pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
    public Func<Task>? PasteRequested;

    /// <summary>
    /// A PasteRequested handler, when set, replaces the default paste, which inserts text from
    /// NativeActions.PasteAsync over the selection.
    /// </summary>
    private async Task PasteFromClipboardAsync()
    {
        if (PasteRequested is not null) await PasteRequested();
        else InsertText(await NativeActions.PasteAsync());
    }
    public string Text {
        // The document text carries one trailing '\r', which is dropped, so typing "ab" reads back
        // as "ab".
        get { Document.GetText(TextGetOptions.None, out var v); return v.EndsWith('\r') ? v[..^1] : v; }
        // Assigning a different value clears both histories, so undo cannot go back to text from
        // before the assignment.
        set { if (Text == value) return; internalChange = true; Document.SetText(TextSetOptions.None, value); internalChange = false; last = Text; undo.Clear(); redo.Clear(); ScheduleFormatting(); }
    }
    public MarkdownInput()
    {
        // The transparent brush overrides these theme resources, so background and border stay
        // invisible at rest, on hover and on focus.
        var clear = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused",
            "TextControlBorderBrush", "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused" }) Resources[key] = clear;
        TextChanged += (_, _) => {
            if (formatting) return;
            var current = Text;
            if (current == last) return;
            // The oldest snapshots are dropped while there are more than 100 or their total length
            // is over 16,000,000 characters.
            if (!internalChange) { undo.Add(last); while (undo.Count > 100 || undo.Sum(s => s.Length) > 16_000_000) undo.RemoveAt(0); redo.Clear(); }
            last = current; ScheduleFormatting();
        };
        TextCompositionStarted += (_, _) => IsComposing = true;
        // Formatting is skipped while composing, so it is scheduled again here.
        TextCompositionEnded += (_, _) => { IsComposing = false; CompositionEndedAt = Environment.TickCount64; ScheduleFormatting(); };
        KeyDown += OnKeyDown;
        Paste += async (_, args) => { args.Handled = true; await PasteFromClipboardAsync(); };
        var menu = new MenuFlyout();
        foreach (var (title, action) in new (string, Action)[] {
            ("撤销", UndoText), ("重做", RedoText), ("剪切", () => Document.Selection.Cut()), ("复制", () => Document.Selection.Copy()),
            ("粘贴", async () => await PasteFromClipboardAsync()), ("全选", () => Document.Selection.SetRange(0, Text.Length))
        }) { var item = new MenuFlyoutItem { Text = title }; item.Click += (_, _) => action(); menu.Items.Add(item); }
        ContextFlyout = menu;
        ActualThemeChanged += (_, _) => ScheduleFormatting();
    }
    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only Ctrl combinations are handled: Ctrl+Z undoes, and Ctrl+Shift+Z or Ctrl+Y redoes.
        // Marking the event handled keeps the control's built-in undo from also running.
        if ((InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) == 0) return;
        if (e.Key == Windows.System.VirtualKey.Z) { e.Handled = true; if ((InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0) RedoText(); else UndoText(); }
        if (e.Key == Windows.System.VirtualKey.Y) { e.Handled = true; RedoText(); }
    }
    public void InsertText(string text) { Document.Selection.SetText(TextSetOptions.None, text); Document.Selection.Collapse(false); Focus(FocusState.Programmatic); }
    public void UndoText() { if (undo.Count == 0) return; redo.Add(Text); var old = undo[^1]; undo.RemoveAt(undo.Count - 1); Restore(old); }
    public void RedoText() { if (redo.Count == 0) return; undo.Add(Text); var text = redo[^1]; redo.RemoveAt(redo.Count - 1); Restore(text); }
    /// <summary>
    /// The caret goes to the end of the restored text, and internalChange keeps the restore from
    /// being recorded as a new edit.
    /// </summary>
    private void Restore(string text) { internalChange = true; Document.SetText(TextSetOptions.None, text); Document.Selection.SetRange(text.Length, text.Length); internalChange = false; last = Text; ScheduleFormatting(); }
    private async void ScheduleFormatting()
    {
        // Typing "abc" quickly gives calls 1, 2 and 3, and only the third still matches sequence
        // after 120 ms.
        var own = ++sequence; await Task.Delay(120); if (own != sequence || IsComposing) return;
        var text = Text;
        try
        {
            var markdown = await Task.Run(() => Markdown.Parse(text, pipeline));
            // The text may have changed while parsing ran off the UI thread, so it is checked
            // again before styling.
            if (own != sequence || Text != text || IsComposing) return;
            Apply(text, markdown);
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }
    private void Apply(string text, MarkdownDocument markdown)
    {
        // Both ends are clamped to [0, text.Length], so on 10-character text Range(8, 5) covers 8
        // to 10.
        ITextRange Range(int start, int count) => Document.GetRange(Math.Clamp(start, 0, text.Length), Math.Clamp(start + count, 0, text.Length));
        formatting = true;
        try
        {
        bool dark = ActualTheme == ElementTheme.Dark;
        var normal = dark ? Color.FromArgb(255, 238, 232, 224) : Color.FromArgb(255, 37, 42, 48);
        var marker = dark ? Color.FromArgb(255, 88, 83, 78) : Color.FromArgb(255, 182, 184, 185);
        void Mark(int start, int count) { if (count > 0) Range(start, count).CharacterFormat.ForegroundColor = marker; }
        var link = dark ? Color.FromArgb(255, 241, 177, 133) : Color.FromArgb(255, 155, 71, 31);
        var all = Document.GetRange(0, text.Length);
        // Resetting all formatting first stops styles from the previous pass from lasting after
        // their markup is deleted.
        all.CharacterFormat = Document.GetDefaultCharacterFormat();
        all.CharacterFormat.ForegroundColor = normal;
        all.CharacterFormat.Size = (float)(FontSize * .75);
        all.CharacterFormat.Bold = FormatEffect.Off; all.CharacterFormat.Italic = FormatEffect.Off; all.CharacterFormat.Strikethrough = FormatEffect.Off;
        // With FontSize 16 the base size is 12, and a level 1 heading becomes 18.6; the leading "#
        // " marker is dimmed.
        foreach (var h in markdown.Descendants<HeadingBlock>()) { Range(h.Span.Start, h.Span.Length).CharacterFormat.Size = (float)(FontSize * .75 * (h.Level == 1 ? 1.55 : h.Level == 2 ? 1.3 : 1.12)); Range(h.Span.Start, h.Span.Length).CharacterFormat.Bold = FormatEffect.On; var m = Regex.Match(text[h.Span.Start..], @"^#{1,6}\s"); if (m.Success) Mark(h.Span.Start, m.Length); }
        foreach (var item in markdown.Descendants<EmphasisInline>())
        {
            var r = Range(item.Span.Start, item.Span.Length);
            if (item.DelimiterChar == '~') r.CharacterFormat.Strikethrough = FormatEffect.On; else if (item.DelimiterCount >= 2) r.CharacterFormat.Bold = FormatEffect.On; else r.CharacterFormat.Italic = FormatEffect.On;
            // Span.End is inclusive, so for "**ab**" (End 5, two delimiters) the closing marks
            // start at 5 - 2 + 1 = 4.
            Mark(item.Span.Start, item.DelimiterCount); Mark(item.Span.End - item.DelimiterCount + 1, item.DelimiterCount);
        }
        foreach (var inline in markdown.Descendants<CodeInline>()) { Range(inline.Span.Start, inline.Span.Length).CharacterFormat.Name = OperatingSystem.IsAndroid() ? "monospace" : "Consolas"; Mark(inline.Span.Start, inline.DelimiterCount); Mark(inline.Span.End - inline.DelimiterCount + 1, inline.DelimiterCount); }
        foreach (var block in markdown.Descendants<FencedCodeBlock>()) Range(block.Span.Start, block.Span.Length).CharacterFormat.Name = OperatingSystem.IsAndroid() ? "monospace" : "Consolas";
        // Line-start markers for headings, quotes, bullets, numbered items and fence lines are
        // dimmed from the raw text, whatever the parse tree says.
        foreach (Match m in Regex.Matches(text, @"(?<![^\r\n])\s*(?:#{1,6}\s|>+\s?|[-+*]\s+|\d+[.)]\s+|`{3,}[^\r\n]*|~{3,}[^\r\n]*)")) Mark(m.Index, m.Length);
        // For "[ab](x)" the whole link is colored, then "[" at 0 and "](x)" from 3 (length 7 - 1 -
        // 2 = 4) are dimmed, which leaves the label plain.
        foreach (Match m in Regex.Matches(text, @"\[([^\]\r\n]+)\]\(([^)\r\n]+)\)")) { Range(m.Index, m.Length).CharacterFormat.ForegroundColor = link; Mark(m.Index, 1); Mark(m.Index + 1 + m.Groups[1].Length, m.Length - 1 - m.Groups[1].Length); }
        }
        finally { formatting = false; }
    }
}
