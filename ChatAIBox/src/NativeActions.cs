/*
 * Wraps Windows Runtime clipboard, file picker, launcher, file and media APIs in static helpers
 * for the chat client. Every picker is bound to the main window through InitializePicker before it
 * is shown. Recording and playback share a "temporary" folder under App.Storage.Root and use
 * GUID-named files there. StartRecordingAsync hands its capture and WAV file to WindowsRecording,
 * whose first stop or dispose does the cleanup. PlayAudioAsync writes the MP3 there, waits for it
 * to end, fail or be cancelled, then deletes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ChatAIBox.Core;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.DataTransfer;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace ChatAIBox;

public static class NativeActions
{
    public static void Copy(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }

    public static async Task<string> PasteAsync()
    {
        var content = Clipboard.GetContent();
        // When the clipboard holds no text this returns an empty string, not null, so callers
        // cannot tell an empty clipboard from empty text.
        return content.Contains(StandardDataFormats.Text) ? await content.GetTextAsync() : "";
    }

    public static async Task<bool> SaveTextAsync(string name, string text)
    {
        // For "notes.md" the suggested name is "notes" and only ".md" is offered; "report" has no
        // extension, so ".txt" is offered instead.
        var picker = new FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(name) };
        var extension = Path.GetExtension(name);
        if (extension.Length == 0)
        {
            extension = ".txt";
        }
        picker.FileTypeChoices.Add("文件", new List<string> { extension });
        InitializePicker(picker);
        var file = await picker.PickSaveFileAsync();
        // A null file means the user cancelled the dialog, and false reports that nothing was
        // written.
        if (file is null)
        {
            return false;
        }
        await FileIO.WriteTextAsync(file, text);
        return true;
    }

    public static async Task<StorageFile?> PickFileAsync(params string[] types)
    {
        var picker = new FileOpenPicker();
        foreach (var type in types)
        {
            picker.FileTypeFilter.Add(type);
        }
        InitializePicker(picker);
        // Returns null when the user cancels.
        return await picker.PickSingleFileAsync();
    }

    public static async Task<IReadOnlyList<StorageFile>> PickImagesAsync()
    {
        var picker = new FileOpenPicker();
        foreach (var type in new[] { ".png", ".jpg", ".jpeg", ".webp" })
        {
            picker.FileTypeFilter.Add(type);
        }
        InitializePicker(picker);
        return await picker.PickMultipleFilesAsync();
    }

    public static async Task<IReadOnlyList<StorageFile>> PickDocumentsAsync()
    {
        var picker = new FileOpenPicker();
        // The "*" filter lets any file type be chosen.
        picker.FileTypeFilter.Add("*");
        InitializePicker(picker);
        return await picker.PickMultipleFilesAsync();
    }

    /// <summary>
    /// Desktop WinUI pickers need an owner window handle, so every picker passes through here
    /// before its Pick call.
    /// </summary>
    private static void InitializePicker(object picker)
    {
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
    }

    public static async Task OpenLinkAsync(string link)
    {
        // Relative strings and any scheme other than http or https, such as file or mailto, throw
        // before anything is launched.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
        {
            throw new InvalidDataException("只支持 HTTP/HTTPS 链接");
        }
        await Launcher.LaunchUriAsync(uri);
    }

    public static async Task<byte[]> FileBytesAsync(StorageFile file, int limit)
    {
        BasicProperties properties = await file.GetBasicPropertiesAsync();
        // The reported size allows a quick reject, but the loop below still counts the bytes
        // actually read. Reading stops as soon as the running total would pass limit, even if the
        // reported size was out of date.
        if (properties.Size > (ulong)limit)
        {
            throw new InvalidDataException("文件过大");
        }
        await using Stream input = await file.OpenStreamForReadAsync();
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int count;
        while ((count = await input.ReadAsync(buffer)) > 0)
        {
            // With limit 100000, a first read of 81920 bytes passes, and a second read of 30000
            // makes 111920, which throws.
            if (output.Length + count > limit)
            {
                throw new InvalidDataException("文件过大");
            }
            await output.WriteAsync(buffer.AsMemory(0, count));
        }
        return output.ToArray();
    }

    public static Task<ImageAttachment> ImageAsync(StorageFile file)
    {
        return BitmapTools.ChatImageAsync(file);
    }

    public static async Task<IRecording> StartRecordingAsync()
    {
        var capture = new MediaCapture();
        StorageFile? file = null;
        try
        {
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                StreamingCaptureMode = StreamingCaptureMode.Audio
            });
            string directory = Path.Combine(App.Storage.Root, "temporary");
            Directory.CreateDirectory(directory);
            var folder = await StorageFolder.GetFolderFromPathAsync(directory);
            file = await folder.CreateFileAsync(Guid.NewGuid() + ".wav");
            var profile = MediaEncodingProfile.CreateWav(AudioEncodingQuality.Low);
            // Together these settings give 16 kHz, mono, 16-bit WAV regardless of the Low
            // preset's defaults.
            profile.Audio!.SampleRate = 16_000;
            profile.Audio.ChannelCount = 1;
            profile.Audio.BitsPerSample = 16;
            await capture.StartRecordToStorageFileAsync(profile, file);
        }
        catch
        {
            // A failed start releases the capture and removes the file it created.
            capture.Dispose();
            if (file is not null) await file.DeleteAsync();
            throw;
        }
        // The recording now owns both the capture and the file, so the caller must call StopAsync
        // or DisposeAsync to release them.
        return new WindowsRecording(capture, file);
    }

    public static async Task PlayAudioAsync(byte[] mp3, CancellationToken token)
    {
        string directory = Path.Combine(App.Storage.Root, "temporary");
        Directory.CreateDirectory(directory);
        string file = Path.Combine(directory, Guid.NewGuid() + ".mp3");
        await File.WriteAllBytesAsync(file, mp3, token);
        using var player = new MediaPlayer();
        // Continuations run asynchronously, so the awaiting code does not resume inline on the
        // MediaPlayer event thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        player.MediaEnded += (_, _) => done.TrySetResult();
        player.MediaFailed += (_, _) => done.TrySetException(new IOException("音频播放失败"));
        using CancellationTokenRegistration registration = token.Register(() => done.TrySetCanceled(token));
        try
        {
            player.Source = MediaSource.CreateFromUri(new Uri(file));
            player.Play();
            await done.Task;
        }
        finally
        {
            // The source is detached before deleting so the player no longer refers to the file;
            // this happens on end, failure and cancellation alike.
            player.Pause();
            player.Source = null;
            File.Delete(file);
        }
    }

    public static void EnsureBackgroundSync(bool enabled)
    {
    }

    private sealed class WindowsRecording : IRecording, IAsyncDisposable
    {
        private readonly MediaCapture capture;
        private readonly StorageFile file;
        /// <summary>
        /// Whichever of StopAsync or DisposeAsync runs first sets this flag and does the cleanup;
        /// the other then does nothing.
        /// </summary>
        private bool stopped;

        public WindowsRecording(MediaCapture capture, StorageFile file)
        {
            this.capture = capture;
            this.file = file;
        }

        public async Task<byte[]> StopAsync()
        {
            if (stopped)
            {
                // A second stop yields an empty array, not the earlier recording.
                return Array.Empty<byte>();
            }
            stopped = true;
            await capture.StopRecordAsync();
            // The file is read only after StopRecordAsync completes, so its full contents are
            // returned.
            byte[] bytes = await File.ReadAllBytesAsync(file.Path);
            await file.DeleteAsync();
            capture.Dispose();
            return bytes;
        }

        public async ValueTask DisposeAsync()
        {
            if (stopped)
            {
                return;
            }
            stopped = true;
            // A failure from StopRecordAsync still propagates, but only after the capture is
            // disposed and deletion has been attempted.
            try
            {
                await capture.StopRecordAsync();
            }
            finally
            {
                capture.Dispose();
                try
                {
                    // Errors from deletion are swallowed so disposal cannot throw over the
                    // cleanup.
                    await file.DeleteAsync();
                }
                catch
                {
                }
            }
        }
    }
}

/// <summary>
/// A voice recording in progress: StopAsync ends it and returns the WAV bytes.
/// </summary>
public interface IRecording : IAsyncDisposable
{
    Task<byte[]> StopAsync();
}
