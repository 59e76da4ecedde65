/*
 * Builds the card for one chat message as a vertical stack: a header with the sender, a reasoning
 * expander, a search-trace expander, an image strip, the markdown body, a cut-off notice and the
 * action buttons. The constructor wires the callbacks into these parts and then calls Update,
 * which later calls reuse for new versions of the same message. Update swaps the stored record and
 * refreshes each part, rebuilding the search list and images only when their data changed. Images
 * decode asynchronously, and a generation counter lets a newer Update discard what an older load
 * produces.
 */
using ChatAIBox.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI;

namespace ChatAIBox;
public sealed class MessageCard : ContentControl
{
    private readonly StackPanel layout = new() { Spacing = 10 };
    private readonly MarkdownView body = new();
    /// <summary>
    /// Stays without content until first expanded, so reasoning markdown is only built if the user
    /// opens it.
    /// </summary>
    private readonly Expander thinking = new();
    private readonly Expander searches = new();
    private readonly TextBlock partial = new()
    {
        Text = "回复未完整生成，收到的内容已保留",
        FontSize = 11,
        Opacity = .7
    };
    private readonly Func<string, Task> speech;
    private readonly Action<string> error;
    /// <summary>
    /// Replaced by Update; the click handlers read this field when clicked, so they act on the
    /// latest content.
    /// </summary>
    private ChatRecord row;
    /// <summary>
    /// Incremented on each image rebuild; a running LoadImages compares its captured value with
    /// this to tell that it has become stale.
    /// </summary>
    private long imageGeneration;
    private readonly StackPanel images = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    /// <summary>
    /// The attachment set last rendered, kept as a separate array so the next Update can compare
    /// against it.
    /// </summary>
    private ImageAttachment[] renderedImages = Array.Empty<ImageAttachment>();
    private UIElementCollection Children => layout.Children;
    public string Id => row.Id;
    public MessageCard(ChatRecord row, double fontSize, Func<string, Task> speech,
        Action<string> error, Func<string, Task<(byte[], string)>> fetch,
        Func<Task> retry = null, Action selectionStarted = null,
        Func<IReadOnlyList<StorageFile>, Task> filesDropped = null,
        Action<bool> fileDragChanged = null,
        Action<double> scrollRequested = null)
    {
        this.row = row; this.speech = speech; this.error = error; Content = layout;
        Margin = new(0, 10, 0, 28); HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        StackPanel head = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
        head.Children.Add(new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new(8),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(25, 173, 83, 44)),
            Child = new TextBlock
            {
                Text = row.Role == "user" ? "你" : "AI",
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        head.Children.Add(new TextBlock
        {
            Text = row.Role == "user" ? "你" : row.Model ?? "助手",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        Children.Add(head);
        thinking.Header = "思考过程"; thinking.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The check keeps one view across repeated expansions; it takes the reasoning current at
        // that moment, and Update keeps it in sync afterwards.
        thinking.Expanding += (_, _) =>
        {
            if (thinking.Content is not MarkdownView)
                thinking.Content = new MarkdownView
                {
                    Markdown = this.row.Reasoning ?? "",
                    FontSize = fontSize,
                    Error = error,
                    FetchImage = fetch,
                    SelectionStarted = selectionStarted,
                    ScrollRequested = scrollRequested,
                    FilesDropped = filesDropped,
                    FileDragChanged = fileDragChanged
                };
        };
        Children.Add(thinking);
        searches.Header = "联网搜索"; searches.HorizontalAlignment = HorizontalAlignment.Stretch;
        Children.Add(searches);
        Children.Add(images);
        body.FontSize = fontSize; body.Error = error; body.FetchImage = fetch;
        body.SelectionStarted = selectionStarted; body.ScrollRequested = scrollRequested;
        body.FilesDropped = filesDropped; body.FileDragChanged = fileDragChanged;
        Children.Add(body);
        Children.Add(partial);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        Button copy = Button("复制");
        copy.Click += (_, _) =>
        {
            // A null content copies as an empty string, and failures go to the error callback
            // instead of escaping the click handler.
            try { NativeActions.Copy(this.row.Content ?? ""); }
            catch (Exception exception) { error(exception.Message); }
        };
        Button read = Button("朗读");
        read.Click += async (_, _) =>
        {
            try { await this.speech(this.row.Content ?? ""); }
            catch (Exception exception) { error(exception.Message); }
        };
        actions.Children.Add(copy); actions.Children.Add(read);
        // The retry button only appears when a retry callback is given.
        if (retry is not null)
        {
            Button again = Button("重新请求回复");
            again.Click += async (_, _) =>
            {
                try { await retry(); }
                catch (Exception exception) { error(exception.Message); }
            };
            actions.Children.Add(again);
        }
        Children.Add(actions);
        // Here old and new records are the same object, but the search panel still builds because
        // its content is null, and any attachments load because renderedImages starts empty.
        Update(row);
    }
    private static Button Button(string text) => new()
    {
        Content = text,
        FontSize = 11,
        Padding = new(5, 3, 5, 3),
        BorderThickness = new(0),
        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(0, 0, 0, 0))
    };
    public void Update(ChatRecord value)
    {
        // The previous record is held only to compare its Searches reference below.
        ChatRecord old = row; row = value;
        body.Markdown = row.Content ?? "";
        thinking.Visibility = string.IsNullOrEmpty(row.Reasoning) ? Visibility.Collapsed : Visibility.Visible;
        if (thinking.Content is MarkdownView open) open.Markdown = row.Reasoning ?? "";
        SearchTrace[] traces = row.Searches ?? Array.Empty<SearchTrace>();
        searches.Visibility = traces.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The comparison is by reference, so the panel rebuilds when a different array instance
        // arrives, not when the same instance is changed.
        if (searches.Content is null || !ReferenceEquals(old.Searches, row.Searches))
        {
            StackPanel panel = new() { Spacing = 8 };
            foreach (SearchTrace trace in traces)
            {
                // Queries ["a", "b"] show as "a · b"; with no queries the string is empty and no
                // text block is added.
                string queries = string.Join(" · ", trace.Queries);
                if (queries.Length > 0) panel.Children.Add(new TextBlock { Text = queries, TextWrapping = TextWrapping.Wrap });
                if (trace.Url is not null)
                {
                    HyperlinkButton link = new() { Content = trace.Url, Padding = new(0) };
                    link.Click += async (_, _) =>
                    {
                        try { await NativeActions.OpenLinkAsync(trace.Url); }
                        catch (Exception exception) { error(exception.Message); }
                    };
                    panel.Children.Add(link);
                }
            }
            searches.Content = panel;
        }
        // Interrupted is nullable, and only an explicit true shows the notice.
        partial.Visibility = row.Interrupted == true ? Visibility.Visible : Visibility.Collapsed;
        ImageAttachment[] attachments = row.Images ?? Array.Empty<ImageAttachment>();
        // Element-wise comparison, so two empty sets or identical attachments skip reloading
        // entirely.
        if (!renderedImages.SequenceEqual(attachments))
        {
            renderedImages = attachments.ToArray();
            // The counter is bumped before clearing, so any load still awaiting an image stops
            // before adding to the new strip.
            long generation = ++imageGeneration;
            images.Children.Clear();
            LoadImages(renderedImages, generation);
        }
    }
    /// <summary>
    /// Runs fire-and-forget from Update; each attachment has its own try, so one bad image does not
    /// stop the rest.
    /// </summary>
    private async void LoadImages(ImageAttachment[] source, long generation)
    {
        foreach (ImageAttachment attachment in source)
        {
            try
            {
                // For "data:image/png;base64,QUJD" only "QUJD" is decoded; without a comma IndexOf
                // gives -1, so the slice starts at 0 and the whole string is decoded.
                int comma = attachment.DataUrl.IndexOf(',');
                BitmapImage image = await MarkdownView.ImageSourceAsync(
                    Convert.FromBase64String(attachment.DataUrl[(comma + 1)..]));
                // Checked after the await because another Update may have cleared the strip
                // meanwhile.
                if (generation != imageGeneration) break;
                images.Children.Add(new Image
                {
                    Source = image,
                    MaxWidth = 240,
                    MaxHeight = 200,
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform
                });
            }
            catch (Exception exception)
            {
                // Failures from a superseded load are dropped rather than reported.
                if (generation != imageGeneration) break;
                error("图片无法显示：" + exception.Message);
            }
        }
    }
}
/// <summary>
/// Positional record, so instances with equal Id, Name and Detail compare equal.
/// </summary>
public sealed record ComposerAttachment(string Id, string Name, string Detail);
