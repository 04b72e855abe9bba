// 替身：WebView2 浏览器在 Mono/Linux 上不存在。这是一个朴素浏览器，只有 BrateLix 用到的类型和成员：
// 经 HTTP 取页面，显示文字、链接、postMessage 按钮和图片；不执行 JavaScript，也没有浏览器进程。
// Windows 上仍用真正的 Microsoft.Web.WebView2 包。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, HostNameNotResolved, OperationCanceled }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class WebView2RuntimeNotFoundException : Exception {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment {
        internal readonly CookieContainer Jar = new CookieContainer();
        internal readonly HttpClient Http;
        /// <summary>
        /// Fixed text in this stub, whereas the real property reports the installed WebView2
        /// runtime's version.
        /// </summary>
        public string BrowserVersionString { get { return "stand-in 1.0"; } }

        CoreWebView2Environment() {
            Http = new HttpClient(new HttpClientHandler { CookieContainer = Jar }) { Timeout = TimeSpan.FromSeconds(30) };
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null) {
            // This stub only checks that a given folder exists, otherwise always succeeds, and
            // ignores options. The real CreateAsync throws WebView2RuntimeNotFoundException
            // whenever no usable runtime is found, including when no folder is given and none is
            // installed.
            string browser = browserExecutableFolder ?? System.Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(browser) && !Directory.Exists(browser))
                throw new WebView2RuntimeNotFoundException("no browser in " + browser);
            Directory.CreateDirectory(userDataFolder ?? Application.ExecutablePath + ".WebView2");
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings {
        /// <summary>
        /// A fixed Linux-style string in this stub; in the real control the default is the user
        /// agent of the Edge runtime.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2-stand-in/1.0";
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2Cookie {
        internal CoreWebView2Cookie(Cookie c) { Name = c.Name; Value = c.Value; }
        public string Name { get; }
        public string Value { get; }
    }

    public class CoreWebView2CookieManager {
        readonly CookieContainer jar;
        internal CoreWebView2CookieManager(CookieContainer jar) { this.jar = jar; }
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) {
            var list = new List<CoreWebView2Cookie>();
            // new Uri throws on a null or empty uri in this stub, whereas the real GetCookiesAsync
            // returns all cookies of the profile for those.
            foreach (Cookie c in jar.GetCookies(new Uri(uri))) list.Add(new CoreWebView2Cookie(c));
            return Task.FromResult(list);
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs {
        /// <summary>
        /// Never assigned, so it always reads BrowserProcessExited, and the stub never raises
        /// ProcessFailed anyway.
        /// </summary>
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status) { IsSuccess = ok; WebErrorStatus = status; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2 {
        static readonly Regex Tokens = new Regex(
            @"<a\b(?<a>[^>]*)>(?<t>.*?)</a\s*>|<(?<tag>\w+)(?<on>[^>]*\bonclick\s*=[^>]*postMessage[^>]*)>(?<t>.*?)</\k<tag>\s*>" +
            @"|<(?<blk>/?(?:br|p|div|h\d|li|tr|table|ul|ol|hr|body))\b[^>]*>|<[^>]*>",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);
        readonly Control view;
        readonly FlowLayoutPanel page = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
        int navs;

        internal CoreWebView2(Control view, CoreWebView2Environment env) {
            this.view = view;
            Environment = env;
            CookieManager = new CoreWebView2CookieManager(env.Jar);
            view.Controls.Add(page);
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2CookieManager CookieManager { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed { add { } remove { } } // 没有浏览器进程
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri) { _ = LoadAsync(uri, null, false); }
        public void NavigateToString(string html) { _ = LoadAsync("about:blank", html, false); }
        public void Reload() { _ = LoadAsync(Source, null, false); }

        // 事件在调用返回后、于 UI 线程上触发
        async Task LoadAsync(string uri, string html, bool user) {
            await Task.Yield();
            var start = new CoreWebView2NavigationStartingEventArgs(uri, user);
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel) {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }
            int id = ++navs;
            var error = CoreWebView2WebErrorStatus.Unknown;
            bool ok = html != null;
            string type = "text/html";
            byte[] body = null;
            if (!ok) {
                try {
                    using (var req = new HttpRequestMessage(HttpMethod.Get, uri)) {
                        req.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                        using (var r = await Environment.Http.SendAsync(req)) {
                            body = await r.Content.ReadAsByteArrayAsync();
                            ok = (int)r.StatusCode < 400;
                            uri = r.RequestMessage.RequestUri.AbsoluteUri;
                            type = r.Content.Headers.ContentType?.MediaType ?? "text/html";
                            var cs = r.Content.Headers.ContentType?.CharSet;
                            html = type.StartsWith("text/") ? Encoding.GetEncoding(string.IsNullOrEmpty(cs) ? "utf-8" : cs.Trim('"')).GetString(body) : null;
                        }
                    }
                } catch (Exception ex) { error = ErrorOf(ex); html = "<p>" + WebUtility.HtmlEncode(uri + " : " + error) + "</p>"; }
            }
            if (id != navs || view.IsDisposed) return;
            Source = uri;
            var title = html == null ? null : Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            SetTitle(title != null && title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : uri);
            Show(html, type, body);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, ok ? CoreWebView2WebErrorStatus.Unknown : error));
        }

        static CoreWebView2WebErrorStatus ErrorOf(Exception ex) {
            if (ex is TaskCanceledException) return CoreWebView2WebErrorStatus.Timeout;
            switch ((ex.InnerException as SocketException)?.SocketErrorCode) {
                case SocketError.ConnectionRefused: return CoreWebView2WebErrorStatus.CannotConnect;
                case SocketError.HostNotFound: case SocketError.NoData: case SocketError.TryAgain: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case SocketError.TimedOut: return CoreWebView2WebErrorStatus.Timeout;
            }
            return CoreWebView2WebErrorStatus.Unknown;
        }

        void SetTitle(string title) {
            if (title == DocumentTitle) return;
            DocumentTitle = title;
            DocumentTitleChanged?.Invoke(this, null);
        }

        // 朴素显示：文字、链接、postMessage 按钮；图片显示图片，其它类型显示类型和大小
        void Show(string html, string type, byte[] body) {
            page.SuspendLayout();
            while (page.Controls.Count > 0) page.Controls[0].Dispose();
            if (html == null && type.StartsWith("image/")) {
                try { page.Controls.Add(new PictureBox { SizeMode = PictureBoxSizeMode.AutoSize, Image = Image.FromStream(new MemoryStream(body)) }); }
                catch { AddText(type + ", " + body.Length + " bytes"); }
            } else if (html == null) AddText(type + ", " + body.Length + " bytes");
            else {
                html = Regex.Replace(html, @"<(script|style|title)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                int at = 0;
                foreach (Match m in Tokens.Matches(html)) {
                    AddText(html.Substring(at, m.Index - at));
                    at = m.Index + m.Length;
                    if (m.Groups["a"].Success) AddLink(m.Groups["a"].Value, Text(m.Groups["t"].Value));
                    else if (m.Groups["on"].Success) AddButton(Attr(m.Groups["on"].Value, "onclick"), Text(m.Groups["t"].Value));
                    else if (m.Groups["blk"].Success && page.Controls.Count > 0) page.SetFlowBreak(page.Controls[page.Controls.Count - 1], true);
                }
                AddText(html.Substring(at));
            }
            page.ResumeLayout();
        }

        static string Text(string html) { return WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]*>", ""), @"\s+", " ")).Trim(); }

        static string Attr(string attrs, string name) {
            var m = Regex.Match(attrs, @"\b" + name + @"\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))", RegexOptions.IgnoreCase);
            return m.Success ? WebUtility.HtmlDecode(m.Groups["v"].Value) : null;
        }

        void AddText(string html) {
            string text = Text(html);
            if (text.Length > 0) page.Controls.Add(new Label { Text = text, AutoSize = true, UseMnemonic = false, MaximumSize = new Size(Math.Max(200, page.Width - 40), 0) });
        }

        void AddLink(string attrs, string text) {
            string href = Attr(attrs, "href"), target = Attr(attrs, "target");
            var link = new LinkLabel { Text = text.Length > 0 ? text : href ?? "?", AutoSize = true };
            link.LinkClicked += (s, e) => {
                Uri to;
                if (href == null || !Uri.TryCreate(new Uri(Source), href, out to)) return;
                if (target == "_blank") {
                    var args = new CoreWebView2NewWindowRequestedEventArgs(to.AbsoluteUri);
                    NewWindowRequested?.Invoke(this, args);
                    if (args.Handled) return;
                }
                _ = LoadAsync(to.AbsoluteUri, null, true);
            };
            page.Controls.Add(link);
        }

        void AddButton(string onclick, string text) {
            var m = Regex.Match(onclick, @"postMessage\(\s*(['""])(?<m>.*?)\1\s*\)", RegexOptions.Singleline);
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(m.Groups["m"].Value));
            page.Controls.Add(button);
        }

        // 不执行 JavaScript：只回答 document.title 和 navigator.userAgent，其余脚本显示在页面下方
        public Task<string> ExecuteScriptAsync(string script) {
            switch (script.Trim()) {
                case "document.title": return Task.FromResult(Json(DocumentTitle));
                case "navigator.userAgent": return Task.FromResult(Json(Settings.UserAgent));
            }
            page.Controls.Add(new Label { Text = "script: " + script, AutoSize = true, UseMnemonic = false, ForeColor = Color.Gray });
            page.SetFlowBreak(page.Controls[page.Controls.Count - 1], true);
            // Any other script yields the JSON text null here. The real method runs the script and
            // returns its result as JSON.
            return Task.FromResult("null");
        }

        static string Json(string s) {
            var sb = new StringBuilder("\"");
            foreach (char c in s) {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Draws the host control and its children instead of capturing rendered web content as the
        /// real method does, and finishes before the task is returned.
        /// </summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat format, Stream stream) {
            using (var bmp = new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height))) {
                Draw(view, bmp, Point.Empty);
                bmp.Save(stream, format == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return Task.CompletedTask;
        }

        // Mono 的 DrawToBitmap 不画子控件：逐层自底向上画
        static void Draw(Control c, Bitmap bmp, Point at) {
            c.DrawToBitmap(bmp, new Rectangle(at, c.Size));
            for (int i = c.Controls.Count - 1; i >= 0; i--)
                if (c.Controls[i].Visible) Draw(c.Controls[i], bmp, new Point(at.X + c.Controls[i].Left, at.Y + c.Controls[i].Top));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            // A later call with a different environment is ignored in this stub; the real method
            // throws ArgumentException in that case.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment ?? await CoreWebView2Environment.CreateAsync());
        }

        public void NavigateToString(string html) { CoreWebView2.NavigateToString(html); }
    }
}
