/*
 * Adds a Window extension that finds the window's AppWindow through its native handle and window
 * id, sets its icon from icon.ico, and replaces the title only while it is still "WinUI Desktop".
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System.ComponentModel;
namespace ChatAIBox;
/// <summary>
/// Provides extension methods for <see cref="Window"/>.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class WindowExtensions
{
    /// <summary>
    /// Sets the icon for this <see cref="Window"/>.
    /// </summary>
    /// <param name="window">The window.</param>
    public static void SetWindowIcon(this Window window)
    {
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
        var appWindow = AppWindow.GetFromWindowId(windowId);

        appWindow.SetIcon("icon.ico");
if (appWindow.Title == "WinUI Desktop") appWindow.Title = "ChatAIBox";
    }
}

/// <summary>
/// The entry point: sets the log level and starts the application on this thread, with the UI
/// thread's synchronization context.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        App.InitializeLogging();
        Application.Start(_ =>
        {
            // Awaits on the UI thread continue on it, as in the Main that a XAML build generates.
            SynchronizationContext.SetSynchronizationContext(new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
