/*
 * Starts the chat assistant and holds process-wide state: the main window, one storage instance
 * and one shared engine task. OnLaunched builds a borderless window around a MainPage, makes the
 * page's drag region the title bar and sends closing through the page for confirmation. The
 * constructor shows unhandled exceptions on that page. EngineAsync gives every caller the same
 * engine creation task, built from Storage.
 */
using Microsoft.Extensions.Logging;

namespace ChatAIBox
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : global::Microsoft.UI.Xaml.Application
    {
        /// <summary>
        /// The main application window.
        /// </summary>
        public static global::Microsoft.UI.Xaml.Window MainWindow { get; private set; } = null!;

        private static readonly object engineGate = new();
        /// <summary>
        /// Null until the first EngineAsync call. After that it holds the one creation task, and
        /// later callers await it instead of starting another.
        /// </summary>
        private static System.Threading.Tasks.Task<ChatAIBox.Core.ChatEngine>? engineTask;
        private static readonly System.Lazy<NativeStorage> localStorage = new(() => new NativeStorage());

        /// <summary>
        /// Shared app-local storage, constructed once per process.
        /// </summary>
        public static NativeStorage Storage => localStorage.Value;

        /// <summary>
        /// Get a reference to the ChatAIBox.Core engine, creating and initializing it on first use.
        /// Each engine initialization is awaited once; subsequent callers share the same Task.
        /// </summary>
        public static System.Threading.Tasks.Task<ChatAIBox.Core.ChatEngine> EngineAsync()
        {
            // The lock makes the null check and the assignment one step, so two threads calling at
            // once cannot both start CreateAsync.
            lock (engineGate)
            {
                return engineTask ??= ChatAIBox.Core.ChatEngine.CreateAsync(Storage);
            }
        }

        /// <summary>
        /// Set to true after we perform a graceful close.
        /// This flag breaks an infinite "Close button -> close -> Close button" loop.
        /// </summary>
        public static bool CloseApproved { get; set; }

        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            InitializeComponent();

            UnhandledException += (_, e) =>
            {
                // The error is marked handled only when the window exists and shows a MainPage.
                // Before OnLaunched, or with other content, the exception stays unhandled.
                if (MainWindow?.Content is MainPage mainPage)
                {
                    mainPage.ShowError(e.Exception.Message);
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            MainWindow = new Microsoft.UI.Xaml.Window { Title = "ChatAIBox" };
            MainWindow.SetWindowIcon();
            var page = new MainPage();
            MainWindow.Content = page;

            var appWindow = MainWindow.AppWindow;
            // AppWindow.Resize takes its size in pixels.
            appWindow.Resize(new Windows.Graphics.SizeInt32(1250, 850));

            // Only an overlapped presenter offers border and title bar control. Other presenters
            // keep their frame.
            if (appWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter overlapped)
            {
                overlapped.SetBorderAndTitleBar(false, false);
            }

            MainWindow.ExtendsContentIntoTitleBar = true;
            // The page's drag region acts as the title bar, so users can still move the borderless
            // window.
            MainWindow.SetTitleBar(page.DragRegion);

            appWindow.Closing += async (_, e) =>
            {
                if (CloseApproved)
                    return;

                // Cancel must be set before the first await, because the event only sees what the
                // handler set before it yields. The real close comes later through
                // MainWindow.Close, once the page agrees.
                e.Cancel = true;
                if (await page.RequestCloseAsync())
                {
                    // This is set before Close so that the Closing event raised by Close returns
                    // early instead of asking again.
                    CloseApproved = true;
                    MainWindow.Close();
                }
            };

            MainWindow.Activate();
            MainWindow.AppWindow.Show();
        }
        

        /// Configure the log level for the application.
        public static void InitializeLogging()
        {
            // Log entries below Warning, such as Information and Debug, are dropped.
            Uno.Extensions.LogExtensionPoint.AmbientLoggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder => builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning));
        }
    }
}
