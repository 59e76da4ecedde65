/*
 * Renders Markdown in an embedded WebView2 page served from a virtual host mapped to the app's
 * renderer folder, and links the page and the host through JSON web messages. Load sets up the
 * WebView once, registers the message and navigation handlers, and navigates. The page then
 * reports ready, after which DeliverAsync pushes the current markdown, theme and font size tagged
 * with a version number. Update bumps that version and delivers again, and only a matching
 * rendered reply confirms it and sets Height. A generation counter discards stale load
 * continuations, and load, navigation, process and delivery failures raise
 * RenderAvailabilityChanged(false) so the caller can show plain text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ChatAIBox.Core;
using CoreWebView2 = Microsoft.Web.WebView2.Core.CoreWebView2;
using CoreWebView2NavigationCompletedEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs;
using CoreWebView2NavigationStartingEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs;
using CoreWebView2ProcessFailedEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedEventArgs;
using CoreWebView2WebMessageReceivedEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI;

namespace ChatAIBox;

/// <summary>
/// Subclasses WebView2 directly; the public Action and Func members are plain fields rather than
/// events, so assigning one replaces any earlier handler.
/// </summary>
public sealed class HtmlMarkdownView : WebView2
{
    private string markdown;
    private bool dark;
    private double size;
    private readonly Action<string>? error;
    private readonly Func<string, Task<(byte[] bytes, string mime)>>? image;
    private bool ready;
    private bool initialized;
    private bool loading;
    private bool delivering;
    /// <summary>
    /// Bumped on every Load and Unload; an async step that captured an older value treats itself as
    /// stale and stops.
    /// </summary>
    private long generation;
    /// <summary>
    /// Grows with each Update; it is sent with every render request and echoed back by the page, so
    /// replies about older content are ignored.
    /// </summary>
    private long renderVersion;
    /// <summary>
    /// -1 means no render is confirmed yet; it equals renderVersion only after the page sent a
    /// matching rendered message.
    /// </summary>
    private long confirmedVersion = -1;
    public Action<bool>? RenderAvailabilityChanged;
    public Action? SelectionStarted;
    private bool nativeWheelHooked;

    public Action<double>? ScrollRequested;
    public Func<IReadOnlyList<StorageFile>, Task>? FilesDropped;
    public Action<bool>? FileDragChanged;

    public HtmlMarkdownView(string markdown, bool dark, double size,
        Action<string>? error, Func<string, Task<(byte[] bytes, string mime)>>? image)
    {
        this.markdown = markdown;
        this.dark = dark;
        this.size = size;
        this.error = error;
        this.image = image;
        // Starts at 1 until a confirmed render sets it from the page's reported content height.
        Height = 1;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Loaded += Load;
        // Invalidates any in-flight Load by bumping generation and clears loading, so the next
        // Loaded event starts a fresh pass that re-checks the existing page.
        Unloaded += (_, _) =>
        {
            confirmedVersion = -1;
            ready = false; loading = false; generation++;
            RenderAvailabilityChanged?.Invoke(false);
        };
    }

    private void NativeWheelChanged(object sender, PointerRoutedEventArgs args)
    {
        var point = args.GetCurrentPoint(this);
        // Leaves the wheel event alone while not ready, once content has hit the 9000 height cap,
        // for horizontal wheels and for zero deltas.
        if (!ready || Height >= 9000 ||
            point.Properties.IsHorizontalMouseWheel ||
            point.Properties.MouseWheelDelta == 0)
        {
            return;
        }
        var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control);
        var shift = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift);
        // Wheel gestures with Ctrl or Shift held are also left as they are.
        if ((ctrl & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0 ||
            (shift & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0)
        {
            return;
        }
        // Otherwise clears Handled; this handler is registered with handledEventsToo, so it also
        // sees events already marked handled.
        args.Handled = false;
    }

    public void Update(string text, bool isDark, double fontSize)
    {
        markdown = text; dark = isDark; size = fontSize;
        // Example: version 4 is rendering and Update makes it 5; a watchdog for 5 starts, and any
        // reply still carrying 4 no longer matches.
        renderVersion++;
        _ = WatchRenderAsync(renderVersion);
        if (ready) _ = DeliverAsync();
    }

    private async Task WatchRenderAsync(long version)
    {
        // After 8 seconds, if this is still the latest version and the page never confirmed it,
        // rendering is reported as unavailable.
        await Task.Delay(8000);
        if (IsLoaded && version == renderVersion && confirmedVersion != version)
            RenderAvailabilityChanged?.Invoke(false);
    }

    private async void Load(object sender, RoutedEventArgs e)
    {
        // While a Load is in progress, repeated Loaded events are dropped until it finishes.
        if (loading) return;
        loading = true;
        var current = ++generation;
        try
        {
            // On a later load the WebView already exists, so only the page state is checked: if
            // nativeRender is defined the page is reused, otherwise it is navigated again and will
            // send ready.
            if (initialized)
            {
                var state = await ExecuteScriptAsync(
                    "typeof window.nativeRender==='function'");
                // The view may have unloaded or reloaded during the await.
                if (current != generation || !IsLoaded) return;
                if (state == "true")
                {
                    ready = true;
                    await DeliverAsync();
                }
                else CoreWebView2.Navigate(
                    "https://chataibox.markdown/index.html");
                return;
            }
            await EnsureCoreWebView2Async();
            if (current != generation || !IsLoaded) return;
            // Load can run many times, so the wheel handler is attached only once.
            if (!nativeWheelHooked)
            {
                AddHandler(PointerWheelChangedEvent,
                    new PointerEventHandler(NativeWheelChanged),
                    handledEventsToo: true);
                nativeWheelHooked = true;
            }
            // Runs before the page's scripts on each new document, so the page can see the flag at
            // startup.
            await CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.nativeWheelPassthrough=true;");
            if (current != generation || !IsLoaded) return;
            CoreWebView2.Settings.AreDevToolsEnabled = false;
            CoreWebView2.Settings.AreHostObjectsAllowed = false;
            CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            DefaultBackgroundColor = Color.FromArgb(0,0,0,0);
            var root = Path.Combine(AppContext.BaseDirectory, "Assets", "renderer");
            // Serves the renderer assets from the app folder under the host name that the
            // navigation filter allows.
            CoreWebView2.SetVirtualHostNameToFolderMapping(
                "chataibox.markdown",root,
                CoreWebView2HostResourceAccessKind.DenyCors);
            CoreWebView2.WebMessageReceived += async (_, args) =>
            {
                try
            {
                var message = JsonNode.Parse(args.WebMessageAsJson);
                // A message posted as a JSON string arrives as a string value, so it is parsed a
                // second time.
                if (message is JsonValue doubleEncoded &&
                    doubleEncoded.TryGetValue(out string? nested))
                    message = JsonNode.Parse(nested);
                if (message is not JsonObject obj) return;
                var type = obj["type"]?.ToString();
                if (type == "fileDrag")
                {
                    FileDragChanged?.Invoke(obj["active"]?.GetValue<bool>() == true);
                }
                else if (type == "dropUnsupported")
                {
                    FileDragChanged?.Invoke(false);
                    error?.Invoke("此区域暂不支持拖放，请使用附件按钮选择文件");
                }
                else if (type == "dropFiles")
                {
                    FileDragChanged?.Invoke(false);
                    // Dropped files are accepted only from the renderer's own origin.
                    if (!args.Source.StartsWith("https://chataibox.markdown/", StringComparison.OrdinalIgnoreCase))
                        return;
                    // Takes 11 so a drop of more than 10 is detected without listing them all; the
                    // throw lands in the catch below and is reported through error.
                    var files = args.AdditionalObjects
                        .OfType<CoreWebView2File>()
                        .Take(11)
                        .ToList();
                    if (files.Count > 10)
                        throw new InvalidOperationException("一次最多拖入 10 个文件");
                    var dropped = new List<StorageFile>();
                    foreach (var file in files)
                    {
                        // Entries without a path are skipped; if none remain or no FilesDropped
                        // handler is set, an error message is shown instead.
                        if (string.IsNullOrWhiteSpace(file.Path)) continue;
                        dropped.Add(
                            await StorageFile.GetFileFromPathAsync(file.Path));
                    }
                    if (dropped.Count > 0 &&
                        FilesDropped is not null)
                        await FilesDropped(dropped);
                    else
                        error?.Invoke("请拖入具体文件，文件夹无法作为附件添加");
                }
                else if (type == "scroll")
                {
                    var delta = obj["deltaY"]?.GetValue<double>() ?? 0;
                    // NaN and infinite deltas are dropped; the rest are capped at 2400 in either
                    // direction.
                    if (double.IsFinite(delta))
                        ScrollRequested?.Invoke(Math.Clamp(delta, -2400, 2400));
                }
                else if (type == "ready")
                {
                    // The page sends ready once it has loaded; content can only be delivered after
                    // that.
                    ready = true;
                    if (IsLoaded) await DeliverAsync();
                }
                else if (type == "rendered" &&
                    obj["version"]?.GetValue<long>() == renderVersion)
                {
                    confirmedVersion = renderVersion;
                    // Clamped to 30 to 9000, with 80 when missing: a reported 12000 becomes 9000,
                    // and 10 becomes 30.
                    Height = Math.Clamp(obj["height"]?.GetValue<double>() ?? 80L, 30L, 9000L);
                    RenderAvailabilityChanged?.Invoke(true);
                }
                else if (type == "renderError" &&
                    obj["version"]?.GetValue<long>() == renderVersion)
                {
                    RenderAvailabilityChanged?.Invoke(false);
                    error?.Invoke("Markdown 已切换为文字显示：" +
                        (obj["message"]?.ToString() ?? "渲染异常"));
                }
                else if (type == "height" &&
                    confirmedVersion == renderVersion)
                    Height = Math.Clamp(obj["value"]?.GetValue<double>() ?? 80L, 30L, 9000L);
                else if (type == "copy")
                    NativeActions.Copy(
                        obj["text"]?.ToString() ?? "");
                else if (type == "selection" &&
                    obj["active"]?.GetValue<bool>() == true)
                    SelectionStarted?.Invoke();
                else if (type == "selectionMenu")
                    {
                        var selected =
                        obj["text"]?.ToString() ?? "";
                    if (selected.Length == 0) return;
                    var menu = new MenuFlyout();
                    var copy = new MenuFlyoutItem
                    {
                        Text = "复制所选文字"
                    };
                    copy.Click += (_, _) =>
                    {
                        try { NativeActions.Copy(selected); }
                        catch(Exception ex)
                        { error?.Invoke(ex.Message); }
                    };
                    menu.Items.Add(copy);
                    // The menu opens at the page's coordinates, clamped into the control's bounds.
                    var x=Math.Clamp(
                        obj["x"]?.GetValue<double>()??0,0,ActualWidth);
                    var y=Math.Clamp(
                        obj["y"]?.GetValue<double>()??0,0,ActualHeight);
                    menu.ShowAt(this,new FlyoutShowOptions
                    { Position = new Point(x,y) });
                }
                else if (type == "download")
                {
                    // Maps the code block's language tag to a file extension; unknown or missing
                    // tags save as code.txt.
                    var ext = obj["language"]?.ToString() switch
                    {
                        "javascript" or "js" => "js",
                        "typescript" or "ts" => "ts",
                        "py" or "python" => "py",
                        "cs" or "csharp" => "cs",
                        "cpp" => "cpp",
                        "json" => "json",
                        "html" => "html",
                        "css" => "css",
                        "java" => "java",
                        "go" => "go",
                        "rs" or "rust" => "rs",
                        "sh" or "bash" => "sh",
                        _ => "txt"
                    };
                    await NativeActions.SaveTextAsync(
                        $"code.{ext}",
                        obj["text"]?.ToString() ?? "");
                }
                else if (type == "link")
                    await NativeActions.OpenLinkAsync(
                        obj["url"]?.ToString() ?? "");
                else if (type == "image" && image is not null)
                {
                    var url = obj["url"]?.ToString() ?? "";
                    // The host callback fetches the image; the id and a base64 data URL are passed
                    // through Json.Write and handed to window.nativeImage.
                    var (bytes, mime) = await image(url);
                    var id = obj["id"]?.ToString();
                    await ExecuteScriptAsync(
                        $"window.nativeImage({Json.Write(id)},{Json.Write($"data:{mime};base64,{Convert.ToBase64String(bytes)}")})");
                }
            }
            catch (Exception ex) { error?.Invoke(ex.Message); }
        };
            CoreWebView2.NavigationStarting += (_, args) =>
            {
                var target = args.Uri;
                if (target == "about:blank") return;
                // Only blank pages, the virtual host and this renderer file path may load; any
                // other navigation is cancelled, so links reach the host only as link messages.
                if (target.StartsWith("https://chataibox.markdown/",
                    StringComparison.OrdinalIgnoreCase) ||
                    target.StartsWith(
                    "file:///android_asset/Assets/renderer/index.html",
                    StringComparison.Ordinal)) return;
                args.Cancel = true;
            };
            // A crashed browser process marks the page not ready and reports the fallback to plain
            // text.
            CoreWebView2.ProcessFailed += (_, _) =>
            {
                ready = false;
                RenderAvailabilityChanged?.Invoke(false);
                error?.Invoke("Markdown 显示进程中断，已保留文字显示");
            };
            CoreWebView2.NavigationCompleted += (_, args) =>
            {
                if (!args.IsSuccess)
                {
                    ready = false;
                    RenderAvailabilityChanged?.Invoke(false);
                    error?.Invoke("Markdown 页面加载失败，已保留文字显示");
                }
            };
            // Set before navigating, so a later Load reuses this WebView and its handlers instead
            // of registering them again.
            initialized = true;
            CoreWebView2.Navigate("https://chataibox.markdown/index.html");
        }
        catch(Exception ex)
        {
            RenderAvailabilityChanged?.Invoke(false);
            error?.Invoke(
                $"复杂 Markdown 渲染不可用，已保留文字：{ex.Message}");
        }
        finally
        {
            // Only the newest pass clears loading; a stale pass leaves that to Unload or to the
            // current pass.
            if (current==generation) loading=false;
        }
    }

    private async Task DeliverAsync()
    {
        // Only one delivery runs at a time; a call made meanwhile returns at once, and the running
        // loop picks up its newer version.
        if (delivering || !ready || !IsLoaded) return;
        delivering = true; long loaded = -1;
        try
        {
            // Loops until the last sent version equals renderVersion: 3 is sent, Update makes it 4
            // during the await, so 4 is sent next.
            while (ready && IsLoaded && loaded != renderVersion)
            {
                loaded = renderVersion;
                var result = await ExecuteScriptAsync(
                    $"typeof window.nativeRender==='function' ? (window.nativeRender({Json.Write(new { markdown, dark, fontSize = size, version = loaded })}), true) : false");
                // A result of false means the page has no nativeRender, so the page is treated as
                // not ready and the loop ends.
                if (result == "false")
                {
                    ready = false;
                    RenderAvailabilityChanged?.Invoke(false);
                }
            }
        }
        catch (Exception ex)
        {
            // A script failure also drops ready; the next ready message or Load delivers again.
            ready = false;
            RenderAvailabilityChanged?.Invoke(false);
            error?.Invoke(
                $"Markdown 已切换为文字显示：{ex.Message}");
        }
        finally { delivering = false; }
    }
}
