// Stand-in for the WebView2 renderer (Microsoft.Web.WebView2.Core/.WinForms), whose runtime is
// Windows-only. It fetches the page with a plain HTTP GET, reports the outcome and the page's
// <title>, and paints the title and URL as text; it runs no script and renders no HTML.
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core
{
    using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

    public class CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null)
    {
        public string? AdditionalBrowserArguments { get; set; } = additionalBrowserArguments;
    }

    public class CoreWebView2Environment
    {
        // Nothing to start: the folders and options only matter to the real browser process.
        public static Task<CoreWebView2Environment> CreateAsync(
            string? browserExecutableFolder = null,
            string? userDataFolder = null,
            CoreWebView2EnvironmentOptions? options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// These flags are stored but nothing reads them, unlike the real settings, which change how
    /// the browser behaves.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    // Values as in the real enum; only the ones this stand-in can report.
    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        Timeout = 7,
        ConnectionAborted = 9,
        ConnectionReset = 10,
        CannotConnect = 12,
        HostNameNotResolved = 13,
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2
    {
        // No proxy, as the shell starts the browser with --no-proxy-server.
        private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(30) };
        private readonly WebView2Control owner;
        private readonly SynchronizationContext? ui;

        internal CoreWebView2(WebView2Control owner)
        {
            this.owner = owner;
            ui = SynchronizationContext.Current;
        }

        public CoreWebView2Settings Settings { get; } = new();
        public string DocumentTitle { get; private set; } = "";
        internal string Source { get; private set; } = "about:blank";
        public event EventHandler<object>? DocumentTitleChanged;

        /// <summary>
        /// Raises no NavigationStarting or other events ahead of completion, unlike the real
        /// CoreWebView2.
        /// </summary>
        public void Navigate(string uri)
        {
            Source = uri;
            _ = Task.Run(async () =>
            {
                string? title = null;
                CoreWebView2NavigationCompletedEventArgs args;
                try
                {
                    using var response = await Http.GetAsync(uri);
                    var body = await response.Content.ReadAsStringAsync();
                    var match = Regex.Match(body, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    title = match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : uri;
                    args = new(response.IsSuccessStatusCode, CoreWebView2WebErrorStatus.Unknown);
                }
                catch (Exception ex)
                {
                    args = new(false, StatusOf(ex));
                }
                Post(() =>
                {
                    if (title != null && title != DocumentTitle)
                    {
                        DocumentTitle = title;
                        DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
                    }
                    owner.OnNavigationCompleted(args);
                });
            });
        }

        /// <summary>
        /// Without a captured synchronization context, the title event and NavigationCompleted run
        /// on a thread-pool thread, unlike WebView2, which raises its events on the UI thread.
        /// </summary>
        private void Post(Action action)
        {
            if (ui != null) ui.Post(_ => action(), null);
            else action();
        }

        private static CoreWebView2WebErrorStatus StatusOf(Exception ex)
        {
            var io = false;
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is TaskCanceledException or TimeoutException) return CoreWebView2WebErrorStatus.Timeout;
                if (e is SocketException s)
                {
                    return s.SocketErrorCode switch
                    {
                        SocketError.ConnectionRefused or SocketError.NetworkUnreachable or SocketError.HostUnreachable => CoreWebView2WebErrorStatus.CannotConnect,
                        SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => CoreWebView2WebErrorStatus.HostNameNotResolved,
                        SocketError.TimedOut => CoreWebView2WebErrorStatus.Timeout,
                        SocketError.ConnectionReset => CoreWebView2WebErrorStatus.ConnectionReset,
                        _ => CoreWebView2WebErrorStatus.ConnectionAborted,
                    };
                }
                if (e is WebException { Status: WebExceptionStatus.ConnectFailure }) return CoreWebView2WebErrorStatus.CannotConnect;
                if (e is WebException { Status: WebExceptionStatus.NameResolutionFailure }) return CoreWebView2WebErrorStatus.HostNameNotResolved;
                io |= e is IOException or WebException;
            }
            return io ? CoreWebView2WebErrorStatus.ConnectionAborted : CoreWebView2WebErrorStatus.Unknown;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
#nullable disable
        // Null until EnsureCoreWebView2Async finishes; unannotated like the real assembly.
        public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore
        /// <summary>
        /// Stored but never applied, since painting ignores it, whereas the real control zooms the
        /// page.
        /// </summary>
        public double ZoomFactor { get; set; } = 1.0;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        /// <summary>
        /// The environment argument is ignored and the core is made at once, with no
        /// CoreWebView2InitializationCompleted event like the one the real control raises.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void OnNavigationCompleted(CoreWebView2NavigationCompletedEventArgs args)
        {
            NavigationCompleted?.Invoke(this, args);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 is null) return;
            using var brush = new SolidBrush(ForeColor);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            e.Graphics.DrawString(CoreWebView2.DocumentTitle + "\n" + CoreWebView2.Source, Font, brush, ClientRectangle, format);
        }
    }
}
