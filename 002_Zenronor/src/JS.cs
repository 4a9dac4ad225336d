using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AndroidX.WebKit;
using Android.Webkit;
using Nito.AsyncEx;
using Zenronor.BackendHandler;
using Zenronor.Connection;
using Zenronor.Connection.Requests;
using Zenronor.FrontendHandler;
using Zenronor.FrontendHandler.Message;
using Uri = System.Uri;
using WebView = Microsoft.Maui.Controls.WebView;

namespace Zenronor;

public partial class JS : WebView
{
    private const string baseAppDir = "chat.zenronor";
    private static JS js;


    // the current active handler
    public Handler handler;

    // active webview handlers keyed by the path of the page that they are loading, and the
    // name of the current file in the html directory.
    private Dictionary<string, Handler> handlers = new Dictionary<string, Handler>();

    // when the javascript is loaded, this is set to its own path and the name of the currently
    // active html file in the hmtl assets directory.  When it needs to change, the path changes
    // but the javascript will use the html file if it was already cached.
    private string nextPath;

    // This is set to true when Javascript is ready to receive commands.
    private TaskCompletionSource webViewReady = new();

    // a lock so that only one javascript task is run at a time.
    private readonly AsyncLock JSTaskLock = new();

    // javascript commands which are to be sent to the web page.
    private readonly ConcurrentQueue<string> pendingJSTasks = new();

    /// <summary>
    ///     Initializes a new instance of the <see cref="JS" /> class.
    /// </summary>
    public JS()
    {
        // The static members all go through the most recently constructed instance.
        js = this;
        StartHandler.Load();
        HandlerChanged += InitHandlerChanged;
        Navigating += (_, args) =>
        {
            Utils.Debug("Url: " + args.Url);
            if (args.Url == "about:blank")
            {
                // about:blank is loaded after a page finishes updating.  This will cause the javascript
                // file to be reloaded.
                args.Cancel = true;
                SetSource();
                return;
            }

            Uri uri = new(args.Url);
            // Only app-domain pages stay in this view. Any other URL opens in the external browser
            // and the navigation is cancelled.
            if (args.Url.StartsWith("https://chat.zenronor/"))
            {
                // find the next active handler
                var path = Path.GetFileName(uri.LocalPath);
                // Handlers are keyed by the page's file name. If none matches, the previous
                // handler stays active.
                if (handlers.TryGetValue(path, out var newHandler)) handler = newHandler;
            }
            else
            {
                Browser.Default.OpenAsync(uri);
                args.Cancel = true;
                return;
            }

            // The new page must call SetReady again before queued JavaScript runs. A source that
            // is still pending is kept so existing waiters are not stranded.
            if (webViewReady.Task.IsCompleted)
            {
                webViewReady = new TaskCompletionSource();
            }
        };
    }

    /// <summary>
    /// Replaces the WebViewClient mapping for every MAUI WebView, so all requests pass through
    /// AndroidWebViewClient.
    /// </summary>
    static JS()
    {
        ((Microsoft.Maui.PropertyMapper<Microsoft.Maui.IWebView, Microsoft.Maui.Handlers.IWebViewHandler>)Microsoft.Maui.Handlers.WebViewHandler.Mapper)["WebViewClient"] =
            (handler, _) => handler.PlatformView.SetWebViewClient(new AndroidWebViewClient((Microsoft.Maui.Handlers.WebViewHandler)handler));
    }

    /// <summary>
    ///     Gets the active handler.
    /// </summary>
    /// <value>
    ///     The active handler.
    /// </value>
    public static Handler ActiveHandler => js.handler;

    /// <summary>
    ///     Loads the specified handler into the HTML page.
    /// </summary>
    /// <param name="handler">The handler.</param>
    public static void LoadPage(Handler handler)
    {
        js.nextPath = handler.Path;
        js.handlers[js.nextPath] = handler;
        SetSource();
    }

    /// <summary>
    ///     Sets the web page source and decides which file to load.
    /// </summary>
    private static void SetSource()
    {
        // This data is encoded in the uri in the hash portion, and is read by the javascript.
        StartupData data = new();
        // Base64url without padding, so the fragment is URL-safe. For example, "{}" encodes to
        // "e30=" and is sent as "e30".
        var fragment = "#" + Convert
            .ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data)))
            .TrimEnd(new[] { '=' }).Replace('+', '-').Replace('/', '_');
        // the page path is the name of the current active request handler.

        var mainUrl = "https://chat.zenronor/" + js.nextPath;
        // Source may only be set on the main thread.
        MauiUtils.RunOnMainThread(() => { js.Source = new UrlWebViewSource { Url = mainUrl + fragment }; });
    }

    /// <summary>
    /// A part of the bridge between Javascript and C# is here.  C# is invoking this method to
    /// pass data coming in from the web page.
    /// </summary>
    /// 
    /// <param name="data">
    /// The json data from the web page.
    /// </param>
    /// 
    /// <param name="extraObjects">
    /// An array of objects passed from the web page.
    /// </param>
    public async void handleSubmission(string data, IReadOnlyList<object> extraObjects)
    {
        // This is async void, so an escaping exception would be unobserved. Everything is caught
        // and logged.
        try
        {
            // pass data to the current active request handler
            Request? request = null;
            try
            {
                request = JsonSerializer.Deserialize<Request>(data, Request.WebToBackendOptions);
            }
            catch (Exception ex)
            {
                Utils.Debug($"Error converting {data} to JSon: " + ex);
            }

            if (request != null)
            {
                if (request is not SLog)
                {
                    // SLog contains the execution trace of the JS code, and logging it would be spammy.
                    Utils.Debug("JS -> C#: " + data);
                }

                // Runs against whichever handler is active when the message arrives.
                await request.Execute(handler, null, (_, _) => { });
            }
            else
            {
                Utils.Debug("NULL: " + data);
            }
        }
        catch (Exception e)
        {
            Utils.Debug("Exception in Request: " + data, e);
        }
    }


    public class JSBridge : Java.Lang.Object
    {
        private JS handler;

        public JSBridge(JS handler) => this.handler = handler;

        /// <summary>
        /// Exposed to the page as "invoke". WebView calls it on a background thread, not the UI
        /// thread.
        /// </summary>
        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export("invoke")]
        public void Invoke(string data) => handler.handleSubmission(data, Array.Empty<object>());
    }


    class ExecuteJSCallback : Java.Lang.Object, IValueCallback
    {
        public readonly TaskCompletionSource<string> task;
        
        public ExecuteJSCallback(TaskCompletionSource<string> task) => this.task = task;

        /// <summary>
        /// A script with no value still completes the task, using "null".
        /// </summary>
        public void OnReceiveValue(Java.Lang.Object? value) => task.SetResult(value?.ToString() ?? "null");
    }
    
    public static string escapeJS(string text)
    {
        var escapedText = new StringBuilder(text.Length * 2);
        foreach (var c in text)
        {
            if (c < 32 || c >= 127 || c == '\'' || c == '\\')
            {
                escapedText.Append(c <= 255 ? $"\\x{(int)c:x2}" : $"\\u{(int)c:x4}");
            }
            else
            {
                escapedText.Append(c);
            }
        }
        return escapedText.ToString();
    }

    // Execute some Javascript.
    public static void Execute(string javascript) => js.ExecuteJS(javascript);

    // Execute some javascript without awaiting the result.
    public static Task ExecuteNoAwait(string javascript) => js.ExecuteJSNoAwait(javascript);

    private async void ExecuteJS(string js)
    {
        // Enqueued before taking the lock, so an earlier lock holder may already have sent this
        // script.
        pendingJSTasks.Enqueue(js);
        using var l = await JSTaskLock.LockAsync();

        // A previous run already drained the queue, including this script.
        if (pendingJSTasks.Count == 0) return;

        await webViewReady.Task;
        var maxPerInvoke = 1000;
        var start = true;

        bool split;
        do
        {
            split = false;
            StringBuilder builder = new();
            var i = 0;
            while (pendingJSTasks.TryDequeue(out var code))
            {
                builder.Append(code);
                builder.Append(';');
                i++;
                // A chunk holds at most maxPerInvoke + 1 statements, that is 1001, before a new
                // evaluate call is made.
                if (i <= maxPerInvoke) continue;
                split = true;
                break;
            }

            var splitJS = builder.ToString();
            // Batch markers wrap the whole run. The first chunk of a split opens the batch, the
            // last closes it, and a single chunk with more than one statement gets both. A lone
            // statement gets neither.
            if (!start && !split)
                splitJS += "EndBatchOperation();";
            else if (start && !split && i > 1)
                splitJS = "StartBatchOperation();" + splitJS + "EndBatchOperation();";
            else if (start && split)
                splitJS = "StartBatchOperation();" + splitJS;

            start = false;
            await ExecuteJSNoAwait(splitJS);
        } while (split);
    }

    private async Task ExecuteJSNoAwait(string js)
    {
        // Waits for the page that is current when the call is made.
        await OnReady;
        var task = new TaskCompletionSource<string>();

        await MauiUtils.RunOnMainThread(() =>
        {
            if (task.Task.IsCompleted) return;
            // The try/catch logs script errors to the console so the callback still completes.
            js = $"try {{{js}}} catch (e) {{console.error('JS Error: ', e);}}";
            PlatformWebView.EvaluateJavascript(js, new ExecuteJSCallback(task));
        });

        await task.Task;
    }

    public static void SetReady()
    {
        // SetResult throws if this page's source is already completed, so it must be called once
        // per page load.
        js.webViewReady.SetResult();
    }

    public static void SetCurrentUser()
    {
        // Name is escaped because it sits inside a quoted literal. Id is inserted as is.
        Execute(
            $"SetCurrentUser({User.CurrentUser.Id}, " +
            $"'{escapeJS(User.CurrentUser.Name)}')");
    }

    public static Task OnReady => js.webViewReady.Task;

    private class SettingsAndAppSettings
    {
        public Settings Settings { get; set; }
        public AppSettings AppSettings { get; set; }
    }

    private class StartupData
    {
        public string[] Sounds { get; } = Enum.GetNames(typeof(Settings.Sounds));

        public string OsTarget { get; } = "android";

        /// <summary>
        /// Drops the last dotted component, so "1.2.3" becomes "1.2".
        /// </summary>
        public string Version { get; } =
            AppInfo.Current.VersionString.Substring(0, AppInfo.Current.VersionString.LastIndexOf('.'));

        public SettingsAndAppSettings Configuration { get; } = new()
        {
            Settings = Settings.ActiveSettings,
            AppSettings = AppSettings.ActiveSettings
        };
    }
#pragma warning disable CA1416

    private class AndroidWebViewClient(Microsoft.Maui.Handlers.WebViewHandler handler) : Microsoft.Maui.Platform.MauiWebViewClient(handler)
    {
        private readonly WebViewAssetLoader assetLoader = new WebViewAssetLoader.Builder()
            .AddPathHandler("/", new WebViewAssetLoader.AssetsPathHandler(MainActivity.Activity))
            .SetDomain(JS.baseAppDir)
            .Build();
        
        private readonly WebViewAssetLoader fileLoader = new WebViewAssetLoader.Builder()
            .AddPathHandler("/", new DirectPathHandler())
            .SetDomain("file")
            .Build();
        
        /// <summary>
        /// The first loader that matches wins. A null result from both lets the WebView load the
        /// URL itself.
        /// </summary>
        public override Android.Webkit.WebResourceResponse ShouldInterceptRequest(Android.Webkit.WebView? view, IWebResourceRequest request) 
            => assetLoader.ShouldInterceptRequest(request.Url) ?? fileLoader.ShouldInterceptRequest(request.Url);
        
        [Obsolete("deprecated")]
        public override Android.Webkit.WebResourceResponse ShouldInterceptRequest(Android.Webkit.WebView? view, string url)
            => assetLoader.ShouldInterceptRequest(Android.Net.Uri.Parse(url)) ?? fileLoader.ShouldInterceptRequest(Android.Net.Uri.Parse(url));

        private class DirectPathHandler : Java.Lang.Object, WebViewAssetLoader.IPathHandler
        {
            /**
             * Attempt to retrieve the WebResourceResponse from the file system.
             */
            public Android.Webkit.WebResourceResponse? Handle(string path)
            {
                try
                {
                    return new Android.Webkit.WebResourceResponse(
                        AndroidX.WebKit.Internal.AssetHelper.GuessMimeType(path),
                        null,
                        new FileStream(path, FileMode.Open)
                    );
                }
                catch (Android.Content.Res.Resources.NotFoundException e)
                {
                    Utils.Debug("https://file/ resource not found from the path: " + path + "\n" + e.Message);
                }
                catch (IOException e)
                {
                    Utils.Debug("Error opening resource from the path: " + path + "\n" + e.Message);
                }

                return new Android.Webkit.WebResourceResponse(null, null, null);
            }
        }
    }

#pragma warning restore CA1416
}
