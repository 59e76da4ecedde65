/*
 * The main chat screen, built in code like the other controls: the chat list on the left; on the
 * right the drag region, the open chat's messages as MessageCards, its job status, the attachment
 * strip and the MarkdownInput composer with its buttons. It takes the engine from App.EngineAsync
 * and redraws from the store and the jobs whenever the engine reports a change. Settings, import,
 * backup and deletion open from the side bar, manual compression from the composer; a chosen
 * background picture lies behind it all. Closing stops replies and disposes the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ChatAIBox.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.UI;

namespace ChatAIBox;
/// <summary>
/// The engine and media client stay null until StartAsync runs on Loaded; Refresh returns early
/// until then, and every user action runs through Guard, so its exceptions show in the error bar
/// instead of escaping the event handler.
/// </summary>
public sealed class MainPage : Page
{
    /// <summary>
    /// A fully transparent brush rather than no brush, so the strip still receives pointer input
    /// while whatever lies behind it shows through.
    /// </summary>
    public Border DragRegion { get; } = new() { Height = 36, Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)), Child = new TextBlock { Text = "ChatAIBox", Margin = new(12, 8, 0, 0), FontSize = 12 } };
    private readonly TextBox search = new() { PlaceholderText = "搜索对话" };
    private readonly ListView chatList = new() { SelectionMode = ListViewSelectionMode.Single };
    private readonly StackPanel messages = new() { Padding = new(24, 0, 24, 0) };
    private readonly ScrollViewer scroller = new();
    private readonly TextBlock status = new() { FontSize = 12, Opacity = .75, TextWrapping = TextWrapping.Wrap };
    private readonly Button recovered = new() { Content = "保存已收到的内容", Visibility = Visibility.Collapsed };
    private readonly InfoBar errorBar = new() { Severity = InfoBarSeverity.Error, IsOpen = false };
    private readonly StackPanel strip = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly MarkdownInput input = new() { MinHeight = 60, MaxHeight = 240, AcceptsReturn = true };
    private readonly Button send = new() { Content = "发送" };
    private readonly Button voice = new() { Content = "语音" };
    private readonly CheckBox web = new() { Content = "联网", IsChecked = true };
    private readonly CheckBox thinking = new() { Content = "思考", IsChecked = true };
    private readonly Grid root = new();
    /// <summary>
    /// One card per message id, kept between refreshes so a streamed reply keeps growing in the
    /// same card. Refresh drops ids that leave the view, and ApplySettings empties it so cards are
    /// rebuilt.
    /// </summary>
    private readonly Dictionary<string, MessageCard> cards = [];
    /// <summary>
    /// Each entry carries its chip's text and exactly one of a document or an image; AddFilesAsync
    /// and PasteAsync fill only one of the two.
    /// </summary>
    private readonly List<(ComposerAttachment View, DocumentAttachment? Document, ImageAttachment? Image)> attachments = [];
    private ChatEngine? engine;
    private MediaClient? media;
    /// <summary>
    /// Null means a new chat that does not exist yet; SendAsync takes the id the engine returns, so
    /// the first message opens the chat it created.
    /// </summary>
    private string? chatId;
    /// <summary>
    /// The chat list's key from the last rebuild; an empty string makes the next Refresh rebuild
    /// the list.
    /// </summary>
    private string listed = "";
    /// <summary>
    /// Non-null only while a recording runs; VoiceAsync uses it to tell the first click from the
    /// second.
    /// </summary>
    private IRecording? recording;
    /// <summary>
    /// The page scrolls along with a streamed reply until the user selects text in a card; the
    /// next send or retry follows again.
    /// </summary>
    private bool following = true;
    /// <summary>
    /// Shown over the page while files are dragged over it or over a card's web view.
    /// </summary>
    private readonly Border dropHint = new() { BorderThickness = new(2), BorderBrush = new SolidColorBrush(Color.FromArgb(255, 173, 83, 44)), IsHitTestVisible = false, Visibility = Visibility.Collapsed, Child = new TextBlock { Text = "松开以添加附件", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };

    public MainPage()
    {
        // Four rows: the new-chat button, the search box, the chat list taking the remaining
        // height, and the tool buttons at the bottom.
        var list = new Grid { Width = 260, Padding = new(10, 40, 10, 10), RowSpacing = 8 };
        list.RowDefinitions.Add(new() { Height = GridLength.Auto }); list.RowDefinitions.Add(new() { Height = GridLength.Auto });
        list.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) }); list.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // Clearing the id and the selection leaves Refresh with no rows to show; the chat is only
        // created by the first send.
        var fresh = Tool("新对话", () => { chatId = null; chatList.SelectedItem = null; Refresh(); return Task.CompletedTask; });
        list.Children.Add(fresh);
        Grid.SetRow(search, 1); list.Children.Add(search);
        Grid.SetRow(chatList, 2); list.Children.Add(chatList);
        var tools = new StackPanel { Spacing = 6 };
        foreach (var button in new[] { Tool("导入", ImportAsync), Tool("备份", BackupAsync), Tool("删除对话", DeleteAsync), Tool("设置", SettingsAsync) }) tools.Children.Add(button);
        Grid.SetRow(tools, 3); list.Children.Add(tools);
        // Resetting the key makes the next Refresh rebuild the list from the new filter.
        search.TextChanged += (_, _) => { listed = ""; Refresh(); };
        // Only a different id switches chats. The pattern skips the null selection that clearing
        // the items causes, and the id check skips Refresh's own reselection of the open chat, so
        // no extra refresh runs.
        chatList.SelectionChanged += (_, _) => { if (chatList.SelectedItem is ListViewItem { Tag: string id } && id != chatId) { chatId = id; Refresh(); } };

        var main = new Grid { RowSpacing = 6, Padding = new(0, 0, 0, 12) };
        // Six rows: drag region, messages (taking the free height), status line, error bar,
        // attachment strip and composer.
        foreach (var height in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
            main.RowDefinitions.Add(new() { Height = height });
        main.Children.Add(DragRegion);
        scroller.Content = messages; Grid.SetRow(scroller, 1); main.Children.Add(scroller);
        var state = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(24, 0, 24, 0) };
        state.Children.Add(status); state.Children.Add(recovered);
        // Shown only when Refresh finds a finished job whose live reply carries a revision.
        recovered.Click += async (_, _) => await Guard(() => engine!.SaveRecoveredAsync(chatId!));
        Grid.SetRow(state, 2); main.Children.Add(state);
        errorBar.Margin = new(24, 0, 24, 0); Grid.SetRow(errorBar, 3); main.Children.Add(errorBar);
        strip.Margin = new(24, 0, 24, 0); Grid.SetRow(strip, 4); main.Children.Add(strip);
        var composer = new Grid { Margin = new(24, 0, 24, 0), ColumnSpacing = 8 };
        composer.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); composer.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        composer.Children.Add(input);
        var buttons = new StackPanel { Spacing = 6 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The voice button is a field rather than made by Tool because VoiceAsync changes its
        // label between recording and idle.
        foreach (var button in new[] { Tool("图片", PickImagesAsync), Tool("文件", PickDocumentsAsync), voice, Tool("压缩", CompressAsync) }) row.Children.Add(button);
        row.Children.Add(web); row.Children.Add(thinking);
        buttons.Children.Add(row); buttons.Children.Add(send);
        Grid.SetColumn(buttons, 1); composer.Children.Add(buttons);
        Grid.SetRow(composer, 5); main.Children.Add(composer);
        send.Click += async (_, _) => await Guard(SendAsync);
        voice.Click += async (_, _) => await Guard(VoiceAsync);
        // Paste requests from the composer go to PasteAsync, so pasted files and images become
        // attachments instead of text.
        input.PasteRequested = PasteAsync;
        // Enter sends and Shift+Enter breaks the line; an Enter that ends an IME composition only
        // confirms the candidate.
        input.PreviewKeyDown += async (_, e) =>
        {
            // The 150 ms window also covers an Enter that arrives just after a composition ends.
            // Example: composition ends at tick 10 000; Enter at 10 100 gives 100 < 150 and is
            // ignored, while Enter at 10 200 sends.
            if (e.Key != Windows.System.VirtualKey.Enter || input.IsComposing || Environment.TickCount64 - input.CompositionEndedAt < 150) return;
            // With Shift held the key is left unhandled, so the multi-line box inserts the line
            // break itself.
            if ((Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0) return;
            // Marked handled before awaiting, so the text box does not also insert a line break
            // for this Enter.
            e.Handled = true;
            await Guard(SendAsync);
        };

        // Two columns: the chat list at its fixed 260 width and the main area taking the rest.
        root.ColumnDefinitions.Add(new() { Width = GridLength.Auto }); root.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(list);
        Grid.SetColumn(main, 1); root.Children.Add(main);
        // Added last and spanning both columns, so it draws over everything; since it takes no
        // hits, drag and drop events still reach the elements beneath it.
        Grid.SetColumnSpan(dropHint, 2); root.Children.Add(dropHint);
        Content = root;
        // The composer and the cards handle drags themselves, so the page listens to handled
        // events too.
        AllowDrop = true;
        AddHandler(DragOverEvent, new DragEventHandler((_, e) =>
        {
            // Only drags carrying files are accepted, as copies; anything else is left unaccepted
            // and the hint stays hidden.
            if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) return;
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
            ShowDrag(true);
        }), true);
        AddHandler(DragLeaveEvent, new DragEventHandler((_, _) => ShowDrag(false)), true);
        // Folders and other non-file items are filtered out by OfType before the files are
        // attached.
        AddHandler(DropEvent, new DragEventHandler(async (_, e) =>
        {
            ShowDrag(false);
            if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
                await Guard(async () => await AddFilesAsync((await e.DataView.GetStorageItemsAsync()).OfType<StorageFile>().ToArray()));
        }), true);
        Loaded += async (_, _) => await Guard(StartAsync);
    }

    /// <summary>
    /// Each tool button runs its action through Guard, so a failure lands in the error bar.
    /// </summary>
    private Button Tool(string text, Func<Task> action)
    {
        var button = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Stretch };
        button.Click += async (_, _) => await Guard(action);
        return button;
    }

    /// <summary>
    /// Catches every exception and shows its message. Because event handlers await this, no
    /// exception leaves an async void handler.
    /// </summary>
    private async Task Guard(Func<Task> action)
    {
        try { await action(); }
        catch (Exception exception) { ShowError(exception.Message); }
    }

    private void ShowDrag(bool active) => dropHint.Visibility = active ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// An empty message closes the bar; SendAsync and CompressAsync call it with "" to clear an
    /// earlier error.
    /// </summary>
    public void ShowError(string message)
    {
        errorBar.Message = message;
        errorBar.IsOpen = message.Length > 0;
    }

    /// <summary>
    /// Engine events may be raised off the UI thread, so both handlers queue their work on the
    /// page's dispatcher before touching controls.
    /// </summary>
    private async Task StartAsync()
    {
        engine = await App.EngineAsync();
        // The lambda reads engine.Settings at each call, so the media client always works with the
        // current settings.
        media = new MediaClient(() => engine.Settings, true);
        engine.Changed += () => DispatcherQueue.TryEnqueue(Refresh);
        engine.SettingsChanged += () => DispatcherQueue.TryEnqueue(ApplySettings);
        ApplySettings();
        Refresh();
    }

    private void ApplySettings()
    {
        var settings = engine!.Settings;
        // Only "light" and "dark" force a theme; "system" and any other value follow the system
        // setting.
        RequestedTheme = settings.Theme switch { "light" => ElementTheme.Light, "dark" => ElementTheme.Dark, _ => ElementTheme.Default };
        FontFamily = FontService.Resolve(settings);
        NativeWindowAppearance.Apply(App.MainWindow, settings, ActualTheme == ElementTheme.Dark, this);
        NativeActions.EnsureBackgroundSync(settings.SyncEnabled);
        // The background loads without being awaited; its errors still reach the error bar through
        // Guard.
        _ = Guard(ApplyBackgroundAsync);
        // Cards keep the font size they were built with, so they are built again.
        cards.Clear(); messages.Children.Clear();
        Refresh();
    }

    private static string Backgrounds => Path.Combine(App.Storage.Root, "backgrounds");

    /// <summary>
    /// Shows the chosen picture behind the page, blurred and faded as the settings say.
    /// </summary>
    private async Task ApplyBackgroundAsync()
    {
        var settings = engine!.Settings;
        var file = Path.Combine(Backgrounds, settings.BackgroundId);
        // Only GUID ids are loaded, which are the names the settings dialog gives picked pictures;
        // an empty id after removal or a missing file clears the background.
        if (!Guid.TryParse(settings.BackgroundId, out _) || !File.Exists(file)) { root.Background = null; return; }
        var image = await MarkdownView.ImageSourceAsync(await BitmapTools.BlurAsync(await File.ReadAllBytesAsync(file), settings.BackgroundBlur));
        // The percentage becomes a brush opacity: 60 gives 0.6.
        root.Background = new ImageBrush { ImageSource = image, Stretch = Stretch.UniformToFill, Opacity = settings.BackgroundOpacity / 100.0 };
    }

    /// <summary>
    /// Rebuilds the chat list when its titles change, then shows the stored messages of the open
    /// chat followed by the live reply of its job, reusing a card for each id.
    /// </summary>
    private void Refresh()
    {
        if (engine is null) return;
        var chats = engine.Store.Chats(search.Text);
        // One line per chat of id followed by title. Example: chats a1 "Hi" and b2 with no title
        // give "a1Hi\nb2". The list is rebuilt only when the filtered ids, titles or their order
        // change, not on every streamed update.
        var key = string.Join("\n", chats.Select(c => c.Id + c.Title));
        if (key != listed)
        {
            listed = key;
            chatList.Items.Clear();
            foreach (var chat in chats)
            {
                var item = new ListViewItem { Content = chat.Title ?? "新对话", Tag = chat.Id };
                chatList.Items.Add(item);
                // Reselects the open chat in the rebuilt list; the selection handler ignores it
                // because the id already matches.
                if (chat.Id == chatId) chatList.SelectedItem = item;
            }
        }
        // Null when no chat is open or the open chat has no job.
        var job = chatId is null ? null : engine.Jobs.GetValueOrDefault(chatId);
        var rows = chatId is null ? [] : engine.Store.Messages(chatId).ToList();
        // The live reply is appended only while the store does not yet hold its id; after that the
        // stored row stands in its place.
        if (job?.Live is { } live && rows.All(r => r.Id != live.Id)) rows.Add(live);
        var ids = rows.Select(r => r.Id).ToArray();
        // Children are rebuilt only when the ordered ids differ from the cards shown, such as a
        // new message or a chat switch; otherwise the cards stay and only Update runs.
        if (!ids.SequenceEqual(messages.Children.OfType<MessageCard>().Select(c => c.Id)))
        {
            messages.Children.Clear();
            // Drops cards for ids no longer shown, so the dictionary holds only the current chat's
            // cards.
            foreach (var stale in cards.Keys.Except(ids).ToArray()) cards.Remove(stale);
            foreach (var row in rows)
            {
                if (!cards.TryGetValue(row.Id, out var card))
                    cards[row.Id] = card = new MessageCard(row, engine.Settings.FontSize, SpeakAsync, ShowError, FetchAsync,
                        row.Role == "user" ? RetryAsync : null!, () => following = false, AddFilesAsync, ShowDrag, delta => scroller.ChangeView(null, scroller.VerticalOffset + delta, null));
                messages.Children.Add(card);
            }
        }
        // Every row updates its card on each refresh, reused cards included, which is how streamed
        // text grows in place.
        foreach (var row in rows) cards[row.Id].Update(row);
        var busy = job?.Busy == true;
        send.Content = busy ? "停止" : "发送";
        // Only the reply kept past the storage limit carries a revision and can be stored; a reply
        // cut by 停止 has none.
        recovered.Visibility = job is { Busy: false, Live.Rev.Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        // In direct mode the desktop holds no connection, only its last sync or its error.
        var direct = engine.Sync.Error.Length > 0 ? "同步失败 " + engine.Sync.Error : engine.Sync.LastSync > 0 ? $"已同步 {DateTimeOffset.FromUnixTimeMilliseconds(engine.Sync.LastSync).ToLocalTime():HH:mm:ss}" : "正在同步";
        // Empty when sync is off; direct mode reports its last sync or error, and otherwise the
        // connection state of the relay, or the sync error when not connected.
        var sync = !engine.Settings.SyncEnabled ? "" : engine.Settings.SyncMode == "direct" ? direct : engine.Sync.Connection.Connected ? engine.Sync.Connection.PhoneOnline ? "手机在线" : "已连接" : "同步未连接 " + engine.Sync.Error;
        // Missing parts are dropped before joining, so there are no stray separators, e.g. "思考中 ·
        // 已连接" when there is no context info or error.
        status.Text = string.Join(" · ", new[] { job?.Phase, job?.ContextInfo, job?.Error, sync }.Where(s => !string.IsNullOrEmpty(s)));
        // Sticks to the bottom only while a reply streams and the user has not selected text.
        if (busy && following) scroller.ChangeView(null, scroller.ScrollableHeight, null);
    }

    private async Task SendAsync()
    {
        // While the open chat's job is busy the button acts as stop: it cancels and returns,
        // keeping the typed text and attachments.
        if (chatId is not null && engine!.Jobs.TryGetValue(chatId, out var job) && job.Busy) { engine.Cancel(chatId); return; }
        var documents = attachments.Where(a => a.Document is not null).Select(a => a.Document!).ToArray();
        var images = attachments.Where(a => a.Image is not null).Select(a => a.Image!).ToArray();
        // Document contents are folded into the message text; images travel separately.
        var text = Documents.Compose(input.Text, documents);
        following = true;
        chatId = await engine!.SendAsync(chatId, text, images, web.IsChecked == true, thinking.IsChecked == true);
        // The composer and the attachments are cleared only after the engine accepted the send; if
        // it throws, Guard shows the error and everything typed stays.
        input.Text = "";
        attachments.Clear(); strip.Children.Clear();
        ShowError("");
        Refresh();
    }

    private async Task RetryAsync()
    {
        following = true;
        // A retry sends no new text or images and asks the engine to answer the last user message
        // again.
        chatId = await engine!.SendAsync(chatId, "", [], web.IsChecked == true, thinking.IsChecked == true, retry: true);
        Refresh();
    }

    /// <summary>
    /// Given to the cards for loading images by address; the fetch cannot be cancelled.
    /// </summary>
    private async Task<(byte[], string)> FetchAsync(string address) => await media!.FetchImageAsync(address, CancellationToken.None);

    /// <summary>
    /// Reads a reply aloud: the active provider's speech service turns it into MP3, which plays
    /// until it ends.
    /// </summary>
    private async Task SpeakAsync(string text) => await NativeActions.PlayAudioAsync(await media!.SynthesizeAsync(text, CancellationToken.None), CancellationToken.None);

    private async Task PickImagesAsync() => await AddFilesAsync(await NativeActions.PickImagesAsync());
    private async Task PickDocumentsAsync() => await AddFilesAsync(await NativeActions.PickDocumentsAsync());

    /// <summary>
    /// Images become image attachments, every other file is read as a document; both show as a
    /// chip that removes the attachment when clicked.
    /// </summary>
    private async Task AddFilesAsync(IReadOnlyList<StorageFile> files)
    {
        foreach (var file in files)
        {
            // Checked before each file, so with two free places and four files dropped, two attach
            // and the third throws; those already attached stay.
            if (attachments.Count >= Documents.MaxFiles) throw new InvalidDataException($"最多添加 {Documents.MaxFiles} 个附件");
            // Lower-cased, so "PHOTO.JPG" counts as an image.
            var extension = Path.GetExtension(file.Name).ToLowerInvariant();
            (ComposerAttachment View, DocumentAttachment? Document, ImageAttachment? Image) entry;
            if (extension is ".png" or ".jpg" or ".jpeg" or ".webp")
            {
                var image = await NativeActions.ImageAsync(file);
                entry = (new(image.Id, image.Name, $"{image.Width}×{image.Height}"), null, image);
            }
            else
            {
                // Reads at most Documents.MaxBytes of the file before it is parsed as a document.
                var document = Documents.Read(file.Name, await NativeActions.FileBytesAsync(file, Documents.MaxBytes));
                // The chip shows the document's length in characters.
                entry = (new(document.Id, document.Name, $"{document.Text.Length} 字"), document, null);
            }
            Attach(entry);
        }
    }

    private void Attach((ComposerAttachment View, DocumentAttachment? Document, ImageAttachment? Image) entry)
    {
        attachments.Add(entry);
        var chip = new Button { Content = entry.View.Name + " · " + entry.View.Detail + " ✕", FontSize = 11 };
        // The chip removes its own entry from the list and then itself from the strip.
        chip.Click += (_, _) => { attachments.Remove(entry); strip.Children.Remove(chip); };
        strip.Children.Add(chip);
    }

    /// <summary>
    /// A paste that holds files or an image attaches them; anything else pastes text.
    /// </summary>
    private async Task PasteAsync()
    {
        var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
        // Files win over a bitmap and a bitmap over text when the clipboard holds several formats.
        if (content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            await Guard(async () => await AddFilesAsync((await content.GetStorageItemsAsync()).OfType<StorageFile>().ToArray()));
        else if (content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap))
            await Guard(async () =>
            {
                using var stream = await (await content.GetBitmapAsync()).OpenReadAsync();
                // The buffer is sized from the stream, and ReadExactlyAsync fills it completely or
                // throws.
                var bytes = new byte[stream.Size];
                await stream.AsStreamForRead().ReadExactlyAsync(bytes);
                // The clipboard picture becomes a chat image named clipboard.png and is attached
                // like a picked image.
                var image = await BitmapTools.ChatImageAsync(bytes, "clipboard.png");
                Attach((new(image.Id, image.Name, $"{image.Width}×{image.Height}"), null, image));
            });
        else input.InsertText(await NativeActions.PasteAsync());
    }

    /// <summary>
    /// The first click starts recording; the second stops it and inserts the transcription.
    /// </summary>
    private async Task VoiceAsync()
    {
        if (recording is null)
        {
            recording = await NativeActions.StartRecordingAsync();
            voice.Content = "停止录音";
            return;
        }
        // The field and label are reset before stopping, so a failure in stopping or transcribing
        // still leaves the button ready for a new recording.
        var current = recording; recording = null; voice.Content = "语音";
        var bytes = await current.StopAsync();
        // The recording is sent as WAV audio and the transcription inserted into the composer.
        input.InsertText(await media!.TranscribeAsync(bytes, "audio/wav", CancellationToken.None));
    }

    private async Task CompressAsync()
    {
        // Thrown for Guard to show in the error bar, since there is nothing to compress.
        if (chatId is null) throw new InvalidOperationException("请先打开一个对话");
        var force = new CheckBox { Content = "强制执行（不等手机在线：先在电脑压缩，手机上线后再替换）" };
        var ask = new StackPanel { Spacing = 8 };
        ask.Children.Add(new TextBlock { Text = "压缩前会自动备份本对话原文，手机上的本对话将被替换为压缩后的版本。确定压缩？", TextWrapping = TextWrapping.Wrap });
        ask.Children.Add(force);
        // Anything but 确定 (cancel or dismiss) leaves the chat untouched.
        if (await Confirm("压缩上下文", ask) != ContentDialogResult.Primary) return;
        // The engine calls SaveBackupAsync with the state to keep and reports the backup path, how
        // many messages were covered and whether the replacement waits for the phone.
        var result = await engine!.ManualCompressAsync(chatId, SaveBackupAsync, force.IsChecked == true);
        ShowError("");
        // Written straight into the status line; the next Refresh replaces it.
        status.Text = result.Queued ? $"已压缩 {result.Covered} 条，等待手机在线后替换 · 备份：{result.BackupPath}" : $"已压缩 {result.Covered} 条 · 备份：{result.BackupPath}";
    }

    /// <summary>
    /// Writes the state handed over by manual compression into the storage's backups folder and
    /// returns the file's path.
    /// </summary>
    private static async Task<string> SaveBackupAsync(AppState state)
    {
        var folder = Path.Combine(App.Storage.Root, "backups");
        Directory.CreateDirectory(folder);
        // Named with the local time to the second, e.g. backup-20240101-120000.json.
        var path = Path.Combine(folder, $"backup-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        await File.WriteAllTextAsync(path, Json.Write(state));
        return path;
    }

    /// <summary>
    /// Saves a snapshot of the whole store through a save dialog, named with today's local date.
    /// </summary>
    private async Task BackupAsync() => await NativeActions.SaveTextAsync($"ChatAIBox-{DateTime.Now:yyyyMMdd}.json", Json.Write(engine!.Store.Snapshot()));

    /// <summary>
    /// Reads a shared chat from its link, or else a backup file or a saved shared chat (a JSON
    /// object that is not a backup), and merges it; an imported shared chat opens.
    /// </summary>
    private async Task ImportAsync()
    {
        var link = new TextBox { Header = "分享链接（留空则选择 JSON 文件）" };
        if (await Confirm("导入", link) != ContentDialogResult.Primary) return;
        ChatRecord[] records;
        // A non-blank link is fetched through the engine and turned into records plus the id of
        // the imported chat, which opens after the merge.
        if (link.Text.Trim().Length > 0) (chatId, records) = Importer.Share(await engine!.Models.ShareAsync(link.Text, CancellationToken.None), engine.Store);
        else
        {
            var file = await NativeActions.PickFileAsync(".json");
            // A cancelled picker imports nothing.
            if (file is null) return;
            // At most Limits.MaxEnvelopeBytes are read and decoded as UTF-8.
            var text = System.Text.Encoding.UTF8.GetString(await NativeActions.FileBytesAsync(file, Limits.MaxEnvelopeBytes));
            // A backup is the program's own state with its records; any other JSON object is a shared chat.
            var payload = JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException("无法识别导入文件");
            // A backup keeps the open chat; only a shared chat replaces chatId.
            if (payload["records"] is not null) records = Importer.Backup(text);
            else (chatId, records) = Importer.Share(payload, engine!.Store);
        }
        // Records are merged into the store, then the view redraws with the open chat.
        await engine!.Store.MergeAsync(records);
        Refresh();
    }

    private async Task DeleteAsync()
    {
        if (chatId is null) return;
        // Deletion waits for the confirmation; any other answer keeps the chat.
        if (await Confirm("删除对话", "删除后无法恢复，确定删除？") != ContentDialogResult.Primary) return;
        await engine!.Store.DeleteChatAsync(chatId);
        chatId = null;
        Refresh();
    }

    /// <summary>
    /// Shown on the page's XamlRoot, which a ContentDialog needs in WinUI; only 确定 returns Primary.
    /// </summary>
    private Task<ContentDialogResult> Confirm(string title, object content) =>
        new ContentDialog { Title = title, Content = content, PrimaryButtonText = "确定", CloseButtonText = "取消", XamlRoot = XamlRoot }.ShowAsync().AsTask();

    /// <summary>
    /// Edits the active provider, model, sync, compression and appearance, and saves them through
    /// the engine, which validates them.
    /// </summary>
    private async Task SettingsAsync()
    {
        var settings = engine!.Settings;
        // The fields open filled with the active provider's values.
        var provider = settings.Provider();
        var panel = new StackPanel { Spacing = 8, Width = 420 };
        TextBox Field(string header, string value) { var box = new TextBox { Header = header, Text = value }; panel.Children.Add(box); return box; }
        ComboBox Choice(string header, string value, params string[] options) { var box = new ComboBox { Header = header, ItemsSource = options, SelectedItem = value, HorizontalAlignment = HorizontalAlignment.Stretch }; panel.Children.Add(box); return box; }
        ToggleSwitch Switch(string header, bool value) { var toggle = new ToggleSwitch { Header = header, IsOn = value }; panel.Children.Add(toggle); return toggle; }
        // The provider box also takes a new id, which adds a provider with the fields below.
        var providerId = Choice("提供方", settings.ActiveProviderId, new[] { "deepseek" }.Concat(settings.Providers.Select(p => p.Id)).Distinct().ToArray());
        providerId.IsEditable = true;
        var baseUrl = Field("接口地址（非 deepseek）", provider.BaseUrl);
        var apiKey = Field("API Key", provider.ApiKey);
        var models = Field("模型列表（逗号分隔）", string.Join(", ", provider.Models ?? []));
        var thinkingMode = Choice("思考参数", provider.Thinking, "deepseek", "effort", "none");
        var contextWindow = Field("上下文窗口（tokens）", provider.ContextWindow.ToString());
        var maxOutput = Field("最大输出（tokens）", provider.MaxOutputTokens.ToString());
        var vision = Switch("支持图像", provider.Vision);
        var webSearch = Switch("支持联网搜索", provider.Search);
        var asrModel = Field("语音识别模型", provider.AsrModel);
        // Picking a known provider shows its own fields; a typed new id keeps them for the new one.
        providerId.SelectionChanged += (_, _) =>
        {
            // A typed id that matches no provider returns early, so the fields keep their values
            // for the new provider.
            if (providerId.SelectedItem is not string id || (id != "deepseek" && settings.Providers.All(p => p.Id != id))) return;
            var chosen = settings.Provider(id);
            baseUrl.Text = chosen.BaseUrl; apiKey.Text = chosen.ApiKey; models.Text = string.Join(", ", chosen.Models ?? []);
            thinkingMode.SelectedItem = chosen.Thinking; contextWindow.Text = chosen.ContextWindow.ToString(); maxOutput.Text = chosen.MaxOutputTokens.ToString();
            vision.IsOn = chosen.Vision; webSearch.IsOn = chosen.Search; asrModel.Text = chosen.AsrModel;
        };
        var ttsVoice = Field("朗读音色", settings.TtsVoice);
        var ttsRate = Field("朗读语速（%，0 为正常）", settings.TtsRate.ToString());
        var model = Field("模型", settings.Model);
        var proxy = Field("代理", settings.Proxy);
        var autoCompress = Switch("自动压缩上下文", settings.AutoCompress);
        var syncEnabled = Switch("与手机同步", settings.SyncEnabled);
        var syncMode = Choice("同步方式", settings.SyncMode, "relay", "direct");
        var relayUrl = Field("中继地址", settings.RelayUrl);
        var relayKey = Field("中继访问密钥", settings.RelayAccessKey);
        var peer = Field("手机地址（直连）", settings.PeerAddress);
        var port = Field("端口", settings.Port.ToString());
        var syncKey = Field("配对密钥", settings.SyncKey);
        var theme = Choice("主题", settings.Theme, "system", "light", "dark");
        var backdrop = Choice("窗口背景", settings.WindowBackdrop, "system", "acrylic", "opaque");
        var fontSize = Field("字号", settings.FontSize.ToString());
        // The chosen font is held here and only reaches the settings if the dialog is saved.
        var font = (Id: settings.FontFileId, Family: settings.FontFamily, Name: settings.FontFileName);
        var fontButton = new Button { Content = "导入字体：" + settings.FontFamily };
        fontButton.Click += async (_, _) => await Guard(async () =>
        {
            var file = await NativeActions.PickFileAsync(".ttf", ".otf", ".ttc");
            if (file is null) return;
            var (id, family) = await FontService.ImportAsync(await NativeActions.FileBytesAsync(file, Documents.MaxBytes));
            font = (id, family, file.Name);
            fontButton.Content = "导入字体：" + family;
        });
        panel.Children.Add(fontButton);
        var background = (Id: settings.BackgroundId, Name: settings.BackgroundName);
        var backgroundButton = new Button { Content = "背景图片：" + settings.BackgroundName };
        backgroundButton.Click += async (_, _) => await Guard(async () =>
        {
            var file = await NativeActions.PickFileAsync(".png", ".jpg", ".jpeg", ".webp");
            if (file is null) return;
            // Each picked picture is stored under a new GUID, the only kind of id
            // ApplyBackgroundAsync loads.
            var id = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Backgrounds);
            await File.WriteAllBytesAsync(Path.Combine(Backgrounds, id), await NativeActions.FileBytesAsync(file, Documents.MaxBytes));
            background = (id, file.Name);
            backgroundButton.Content = "背景图片：" + file.Name;
        });
        var noBackground = new Button { Content = "移除背景图片" };
        // An empty id makes ApplyBackgroundAsync clear the background once saved.
        noBackground.Click += (_, _) => { background = ("", ""); backgroundButton.Content = "背景图片："; };
        panel.Children.Add(backgroundButton); panel.Children.Add(noBackground);
        var backgroundOpacity = Field("背景不透明度（%）", settings.BackgroundOpacity.ToString());
        var backgroundBlur = Field("背景模糊半径", settings.BackgroundBlur.ToString());
        var dialog = new ContentDialog { Title = "设置", Content = new ScrollViewer { Content = panel, MaxHeight = 560 }, PrimaryButtonText = "保存", CloseButtonText = "取消", XamlRoot = XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The editable box's text is taken, so a typed new id becomes the active provider.
        var active = providerId.Text.Trim();
        // Starts from the stored provider with that id, or a new one named after it. Fields that
        // fail to parse fall back to the values of the provider that was active when the dialog
        // opened.
        var edited = (settings.Providers.FirstOrDefault(p => p.Id == active) ?? new Provider { Id = active, Name = active }) with
        {
            BaseUrl = baseUrl.Text.Trim(),
            ApiKey = apiKey.Text.Trim(),
            Models = models.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            Thinking = thinkingMode.SelectedItem as string ?? provider.Thinking,
            ContextWindow = int.TryParse(contextWindow.Text, out var window) ? window : provider.ContextWindow,
            MaxOutputTokens = int.TryParse(maxOutput.Text, out var output) ? output : provider.MaxOutputTokens,
            Vision = vision.IsOn,
            Search = webSearch.IsOn,
            AsrModel = asrModel.Text.Trim()
        };
        // For deepseek the key goes into the top-level ApiKey and the provider list is kept; any
        // other id replaces or appends its entry. Numbers that do not parse keep their old values,
        // e.g. port "abc" keeps the saved port.
        await engine.SaveSettingsAsync(settings with
        {
            ActiveProviderId = active,
            ApiKey = active == "deepseek" ? apiKey.Text.Trim() : settings.ApiKey,
            Providers = active == "deepseek" ? settings.Providers : settings.Providers.Where(p => p.Id != active).Append(edited).ToArray(),
            Model = model.Text.Trim(),
            Proxy = proxy.Text.Trim(),
            TtsVoice = ttsVoice.Text.Trim(),
            TtsRate = int.TryParse(ttsRate.Text, out var rate) ? rate : settings.TtsRate,
            AutoCompress = autoCompress.IsOn,
            SyncEnabled = syncEnabled.IsOn,
            SyncMode = syncMode.SelectedItem as string ?? settings.SyncMode,
            RelayUrl = relayUrl.Text.Trim(),
            RelayAccessKey = relayKey.Text.Trim(),
            PeerAddress = peer.Text.Trim(),
            Port = int.TryParse(port.Text, out var number) ? number : settings.Port,
            SyncKey = syncKey.Text.Trim(),
            Theme = theme.SelectedItem as string ?? settings.Theme,
            WindowBackdrop = backdrop.SelectedItem as string ?? settings.WindowBackdrop,
            FontSize = double.TryParse(fontSize.Text, out var size) ? size : settings.FontSize,
            FontFileId = font.Id,
            FontFamily = font.Family,
            FontFileName = font.Name,
            BackgroundId = background.Id,
            BackgroundName = background.Name,
            BackgroundOpacity = int.TryParse(backgroundOpacity.Text, out var opacity) ? opacity : settings.BackgroundOpacity,
            BackgroundBlur = int.TryParse(backgroundBlur.Text, out var blur) ? blur : settings.BackgroundBlur
        });
    }

    /// <summary>
    /// Asks first while a reply is generating; then stops every job and disposes the engine.
    /// </summary>
    public async Task<bool> RequestCloseAsync()
    {
        // Any failure here keeps the window open and shows the message.
        try
        {
            // Before the engine has started there is nothing to stop.
            if (engine is null) return true;
            // Asks only while some job is busy; any answer but 确定 keeps the window open.
            if (engine.Jobs.Values.Any(j => j.Busy) && await Confirm("退出", "仍有回复正在生成，退出将停止生成。确定退出？") != ContentDialogResult.Primary) return false;
            // A running recording is disposed before the engine.
            if (recording is not null) await recording.DisposeAsync();
            await engine.DisposeAsync();
            return true;
        }
        catch (Exception exception) { ShowError(exception.Message); return false; }
    }
}
