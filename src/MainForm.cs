/*
 * Hosts the ERP web app in a WebView2 window that picks the LAN or WAN server, keeps navigation on
 * ERP hosts, sends other links to the system browser, and hides to the tray when closed. Start
 * creates the WebView2 environment and wires the handlers. A failed load switches server once. A
 * browser crash calls RebuildWebViewAsync, which reruns Start at lastUrl. CheckUpdate loops in the
 * background: it downloads an installer whose Authenticode signer must match the running
 * executable, then ApplyPendingUpdate runs it when the window is hidden or the user is idle. The
 * quitting, switched, rebuilding and pendingSetup fields are shared by all these paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BrateLix {
    public class MainForm : Form {
        // 内网 / 外网 两套地址
        private static readonly string LAN = Environment.GetEnvironmentVariable("BRATELIX_LAN") ?? "http://192.168.0.199:8088/";
        private static readonly string WAN = Environment.GetEnvironmentVariable("BRATELIX_WAN") ?? "https://erp.factory.example/";
        /// <summary>
        /// These are the only http/https hosts IsErp accepts. It compares hosts only, so ports and
        /// schemes in LAN/WAN do not matter, and an overridden LAN/WAN also changes this list.
        /// </summary>
        private static readonly string[] Hosts = { new Uri(LAN).Host, "203.0.113.10", new Uri(WAN).Host };
        /// <summary>
        /// Holds the WebView2 user-data folder and window.txt. Start creates it before the
        /// environment is built.
        /// </summary>
        private static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrateLix");

        /// <summary>
        /// RebuildWebViewAsync replaces this field, so code such as WndProc must read the field
        /// each time rather than keep an old reference.
        /// </summary>
        private WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        /// <summary>
        /// Go and the one-time switch change this value. It is also the prefix for the update,
        /// health and cookie URLs, so it must end with '/'.
        /// </summary>
        private string baseUrl = WAN; // 当前使用的 ERP 网址（自检/检查更新用）
        private string lastUrl;       // 最近一次合法 ERP 正常页面（重建后回到这里，不从首页重跑）
        private CoreWebView2Environment webEnv; // 当前 WebView2 环境（预览窗口共用）
        /// <summary>
        /// switched limits each load to one LAN/WAN flip; retry and rebuild clear it. quitting lets
        /// FormClosing really close and ends the update loop.
        /// </summary>
        private bool switched, quitting;
        /// <summary>
        /// Volatile because it is read from event callbacks that may overlap a rebuild.
        /// </summary>
        private volatile bool rebuilding;     // 重建中标志
        private bool updateLoopStarted;
        private NotifyIcon tray;
        /// <summary>
        /// The message is registered system-wide by name, so a second process gets the same id.
        /// Program broadcasts it and WndProc shows this window.
        /// </summary>
        public static readonly int ShowMsg = RegisterWindowMessage("BrateLixShowWindow");
        /// <summary>
        /// Path to an installer that has already passed the signature check. Both CheckUpdate and
        /// ApplyPendingUpdate read it.
        /// </summary>
        private string pendingSetup;
        /// <summary>
        /// Makes sure the installer is launched at most once, even if tray exit, window close and
        /// the update loop all try.
        /// </summary>
        private bool updateStarted;
        private readonly string selfTest;   // 非空 = 自检模式（结果文件路径），正式客户端为 null
        private readonly bool startInTray;  // 开机静默自启 → 托盘就绪后立即隐藏

        /// <summary>
        /// Runs the parameterless constructor first, so LoadBounds has already set the bounds.
        /// Self-test then overrides them and skips the tray setup.
        /// </summary>
        public MainForm(string selfTestOut, bool trayOnly = false) : this() {
            selfTest = selfTestOut;
            startInTray = trayOnly;
            if (selfTest != null) {
                // 自检模式：离屏窗口
                WindowState = FormWindowState.Normal; ShowInTaskbar = false;
                // Off-screen but still sized 1366x800, so the page renders at a normal desktop
                // size for the screenshot.
                Bounds = new Rectangle(-3000, -3000, 1366, 800);
                return;
            }
            // 开机静默自启：先藏任务栏图标，Load 时再真正隐藏
            if (startInTray) { ShowInTaskbar = false; WindowState = FormWindowState.Minimized; }
        }

        public MainForm() {
            Text = "羽薇工厂ERP";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            BackColor = Color.FromArgb(15, 42, 71);
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.Manual;
            LoadBounds();
            Controls.Add(web);
            // The two Load handlers run in order: the tray is created before Start begins loading.
            Load += (s, e) => { if (selfTest == null) InitTray(); if (startInTray) BeginInvoke(new Action(Hide)); }; // 托盘就绪后再隐藏（Load 里直接 Hide 会被随后的显示盖掉）
            Load += async (s, e) => await Start();
            // In self-test the form closes at once. A close while quitting, or one not made by the
            // user (shutdown, Application.Exit), saves the bounds and proceeds. A user close is
            // cancelled, the window hides, and any pending installer runs with relaunch.
            FormClosing += (s, e) => {
                if (selfTest != null) return;
                if (quitting || e.CloseReason != CloseReason.UserClosing) { SaveBounds(); return; }
                e.Cancel = true;               // 关窗口 = 最小化到托盘继续干活
                SaveBounds(); Hide();
                ApplyPendingUpdate(true, false);
            };
            FormClosed += (s, e) => { if (tray != null) { tray.Visible = false; tray.Dispose(); } };
        }

        /// <summary>
        /// Only called outside self-test, so tray stays null there; every tray use checks for null.
        /// </summary>
        void InitTray() {
            tray = new NotifyIcon { Icon = Icon, Text = "羽薇工厂ERP", Visible = true };
            var menu = new ContextMenuStrip();
            menu.Items.Add("打开羽薇工厂ERP", null, (s, e) => ShowMain());
            menu.Items.Add("立即检查更新", null, async (s, e) => await ManualCheckUpdateAsync());
            // 强制刷新：重建 WebView2，回到最近一次合法 ERP 页面
            menu.Items.Add("强制刷新 / 重启界面", null, async (s, e) => await RebuildWebViewAsync());
            // Order matters: the installer starts without relaunch, quitting is set so FormClosing
            // does not cancel, the watchdog is armed, then Close runs.
            menu.Items.Add("退出", null, (s, e) => { ApplyPendingUpdate(false, false); quitting = true; ForceExitWithWatchdog(); Close(); });
            tray.ContextMenuStrip = menu;
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowMain(); }; // 左键 = 显示主窗口
            tray.DoubleClick += (s, e) => ShowMain();
        }

        // 退出兜底：收起托盘图标，1500ms 后由后台线程 Environment.Exit(0) 强制结束进程
        void ForceExitWithWatchdog() {
            try { if (tray != null) { tray.Visible = false; tray.Dispose(); } } catch { }
            // Background thread, so it never keeps the process alive itself. If shutdown finishes
            // normally within 1500 ms, the exit call never runs.
            var wd = new System.Threading.Thread(() => {
                System.Threading.Thread.Sleep(1500);
                try { Environment.Exit(0); } catch { }
            }) { IsBackground = true };
            wd.Start();
        }

        // 只销毁并重建 WebView2 控件，主窗口、托盘图标、更新循环保持不变；
        // 重建后回到 lastUrl（最近一次合法 ERP 页面）。
        async Task RebuildWebViewAsync() {
            // Reentrancy guard, so a ProcessFailed event and a tray click arriving together
            // produce only one rebuild.
            if (rebuilding || quitting) return;
            rebuilding = true;
            try {
                // 如果当前在托盘 → 先恢复可见窗口
                ShowMain();
                // The new control is added before the old one is disposed, so the form is never
                // left without a browser.
                WebView2 oldWeb = web;
                Controls.Remove(oldWeb);
                web = new WebView2 { Dock = DockStyle.Fill };
                Controls.Add(web);
                web.BringToFront();
                try { oldWeb.Dispose(); } catch { }
                // Clearing webEnv and switched makes Start build a fresh environment and allows
                // one new LAN/WAN switch.
                webEnv = null;
                switched = false;
                // 传入 lastUrl 作为初始值重新导航
                await Start(lastUrl);
            } catch (Exception ex) {
                // The error page shows on the new control. Its retry button reruns Go.
                try { web.NavigateToString(ErrorPage("界面重启失败：" + ex.Message)); } catch { }
            } finally {
                rebuilding = false;
            }
        }

        void ShowMain() {
            ShowInTaskbar = true; Show();
            // Show alone does not restore a window started minimised by --tray.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate(); TopMost = true; TopMost = false; // 顶到最前，用完还原
        }

        /// <summary>
        /// With initialUrl set, the LAN probe is skipped and that page loads directly. Otherwise Go
        /// picks the server.
        /// </summary>
        async Task Start(string initialUrl = null) {
            Directory.CreateDirectory(DataDir);
            CoreWebView2Environment env;
            try {
                // 关闭后台定时器/渲染器/遮挡窗口节流，允许无手势自动播放
                var envOpts = new CoreWebView2EnvironmentOptions(
                    "--disable-background-timer-throttling " +
                    "--disable-renderer-backgrounding " +
                    "--disable-backgrounding-occluded-windows " +
                    "--autoplay-policy=no-user-gesture-required");
                // A null browser folder means the installed runtime is used. The user data is kept
                // under DataDir so cookies and saved passwords persist.
                env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(DataDir, "WebView2"), envOpts);
            }
            catch (WebView2RuntimeNotFoundException) when (selfTest != null) {
                // Self-test reports the missing runtime in its result file instead of showing a
                // dialog.
                File.WriteAllText(selfTest, "{\"ok\":false,\"why\":\"no-webview2-runtime\"}");
                quitting = true; Close(); return;
            }
            catch (WebView2RuntimeNotFoundException) {
                if (MessageBox.Show(this, "这台电脑缺少微软 Edge WebView2 组件（Win10/11 一般自带）。\n点「确定」打开微软官网下载，装好后再打开本软件。",
                    "羽薇工厂ERP", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                    Open("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                quitting = true; Close(); return;
            }
            // Kept so preview windows share the same profile and ERP login cookies.
            webEnv = env;
            await web.EnsureCoreWebView2Async(env);
            var cw = web.CoreWebView2;
            // Appends the client version so the ERP server can recognise the desktop client.
            cw.Settings.UserAgent = cw.Settings.UserAgent + " ErpDesktop/" + Program.Version;
            cw.Settings.IsStatusBarEnabled = false;
            // DevTools are enabled only when Program.Debug is true.
            cw.Settings.AreDevToolsEnabled = Program.Debug;
            cw.Settings.IsGeneralAutofillEnabled = true;   // 记住密码保持开启
            cw.Settings.IsPasswordAutosaveEnabled = true;
            cw.DocumentTitleChanged += (s, e) => Text = string.IsNullOrWhiteSpace(cw.DocumentTitle) ? "羽薇工厂ERP" : cw.DocumentTitle + " - 羽薇工厂ERP";

            // Non-ERP targets are cancelled and handed to the system browser. Only user-initiated
            // clicks on preview files open a preview window; script navigations to them proceed in
            // place.
            cw.NavigationStarting += (s, e) => {
                if (!IsErp(e.Uri)) { e.Cancel = true; Open(e.Uri); return; }
                if (e.IsUserInitiated && IsPreviewFile(e.Uri)) { e.Cancel = true; ShowPreview(e.Uri); }
            };
            // Handled is set on every request, so WebView2 never opens its own popup window.
            cw.NewWindowRequested += (s, e) => {
                e.Handled = true;
                if (!IsErp(e.Uri)) { Open(e.Uri); return; }
                if (IsPreviewFile(e.Uri)) ShowPreview(e.Uri);
                else cw.Navigate(e.Uri);
            };
            // 浏览器进程退出 → 重建；渲染进程退出/无响应 → 先重新加载，失败再重建
            cw.ProcessFailed += async (s, e) => {
                // Crashes during exit or self-test are left alone, so no rebuild races the close.
                if (quitting || selfTest != null) return;
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                    await RebuildWebViewAsync();
                else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive ||
                         e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited) {
                    // If Reload itself throws, the control is treated as dead and rebuilt.
                    try { cw.Reload(); } catch { await RebuildWebViewAsync(); }
                }
            };
            // Runs for every navigation, including the error page loaded with NavigateToString.
            cw.NavigationCompleted += async (s, e) => {
                // 仅 ERP 正常页面才更新「最近合法页面」；预览文件不回填为 lastUrl
                if (e.IsSuccess && IsErp(cw.Source) && !IsPreviewFile(cw.Source))
                    lastUrl = cw.Source;
                // Self-test finishes on the first successful load and skips the failure handling
                // below.
                if (selfTest != null && e.IsSuccess) { await SelfTestDone(cw); return; }
                // Cancelled navigations, including those cancelled by NavigationStarting, are not
                // treated as server failures.
                if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                if (!switched) {
                    // 内网/外网只互切 1 次（避免死循环）
                    switched = true;
                    // Example: Go chose LAN and LAN fails, so this switches to WAN. If WAN then
                    // fails too, switched is already true and the error page is shown.
                    baseUrl = baseUrl == LAN ? WAN : LAN;
                    cw.Navigate(baseUrl);
                } else cw.NavigateToString(ErrorPage(e.WebErrorStatus.ToString()));
            };
            cw.WebMessageReceived += async (s, e) => {
                var msg = e.TryGetWebMessageAsString();
                // Sent by the error page's button. It clears switched and reruns the LAN probe;
                // the task is not awaited.
                if (msg == "retry") { switched = false; _ = Go(); return; }
                // USB 救援：只接受来自受信 ERP 救援页的 JSON
                if (!string.IsNullOrEmpty(msg) && msg.StartsWith("{") && IsErp(cw.Source) && cw.Source.Contains("/rescue-usb")) {
                    // The message is only handled when the current page is an ERP page whose
                    // address contains /rescue-usb.
                    await HandleUsbMessageAsync(msg, cw);
                }
            };
            // A rebuild returns straight to lastUrl instead of probing and loading the home page.
            if (!string.IsNullOrEmpty(initialUrl)) cw.Navigate(initialUrl);
            else await Go();
            // updateLoopStarted survives rebuilds, so only one update loop runs per process.
            // Self-test instead arms a 60 s timeout that writes a failure result if no load
            // succeeded.
            if (selfTest == null && !updateLoopStarted) { updateLoopStarted = true; _ = CheckUpdate(); }
            else if (selfTest != null)
                Task.Delay(60000).ContinueWith(_ => BeginInvoke(new Action(() => { File.WriteAllText(selfTest, "{\"ok\":false,\"why\":\"timeout\"}"); quitting = true; Close(); })));
        }

        async Task Go() {
            // Example: LAN answers within 1500 ms, even with 404, so LAN is used. A timeout or
            // connection error selects WAN.
            bool lan = await Reachable(LAN, 1500);
            baseUrl = lan ? LAN : WAN;
            web.CoreWebView2.Navigate(baseUrl);
        }

        async Task SelfTestDone(CoreWebView2 cw) {
            // Gives the page time to render before the screenshot.
            await Task.Delay(1500);
            // The screenshot is written beside the result file, with .png as its extension.
            string png = Path.ChangeExtension(selfTest, ".png");
            using (var fs = File.Create(png)) await cw.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
            // ExecuteScriptAsync returns JSON-encoded values, so title and ua go into the result
            // unquoted as JSON strings.
            string title = await cw.ExecuteScriptAsync("document.title");
            string ua = await cw.ExecuteScriptAsync("navigator.userAgent");
            File.WriteAllText(selfTest,
                "{\"ok\":true,\"url\":\"" + cw.Source + "\",\"base\":\"" + baseUrl +
                "\",\"title\":" + title + ",\"ua\":" + ua + ",\"version\":\"" + Program.Version +
                "\",\"runtime\":\"" + cw.Environment.BrowserVersionString + "\"}");
            quitting = true; Close();
        }

        static async Task<bool> Reachable(string url, int ms) {
            try {
                // ResponseHeadersRead returns once headers arrive, so the body is not downloaded.
                // Timeouts and connection errors fall to the catch.
                using (var h = new HttpClient { Timeout = TimeSpan.FromMilliseconds(ms) })
                using (var r = await h.GetAsync(url + "health/program-version", HttpCompletionOption.ResponseHeadersRead))
                    return (int)r.StatusCode < 500;   // 500 以下即视为可达
            } catch { return false; }
        }

        static bool IsErp(string uri) {
            // Strings that are not absolute URIs are let through.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var u))
                return true;
            // 只信 ERP 域名 — 其余站点走系统浏览器。data:/about:/blob: 内置页放行。
            if (u.Scheme != "http" && u.Scheme != "https")
                return u.Scheme == "data" || u.Scheme == "about" || u.Scheme == "blob";
            // Exact host match against Hosts. Uri.Host is lower-cased, and the port is not
            // checked.
            return Array.IndexOf(Hosts, u.Host) >= 0;
        }

        static bool IsPreviewFile(string uri) {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return false;
            // AbsolutePath excludes the query string, so a path like /a.PDF?x=1 still counts as a
            // pdf.
            var p = u.AbsolutePath.ToLowerInvariant();
            // Anything under /uploads/ is previewed, whatever its extension.
            if (p.StartsWith("/uploads/")) return true;
            foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".pdf" })
                if (p.EndsWith(ext)) return true;
            return false;
        }

        /// <summary>
        /// async void, so callers continue at once. Any failure opens the URL in the system browser
        /// instead.
        /// </summary>
        async void ShowPreview(string url) {
            try {
                var f = new Form { Text = "预览 - 羽薇工厂ERP", Icon = Icon, Size = new Size(1000, 760), StartPosition = FormStartPosition.CenterParent };
                var pv = new WebView2 { Dock = DockStyle.Fill };
                f.Controls.Add(pv);
                // The preview control is disposed when its form closes.
                f.FormClosed += (s2, e2) => pv.Dispose();
                f.Show(this);
                // Using the shared environment keeps the ERP login session in the preview.
                await pv.EnsureCoreWebView2Async(webEnv);
                pv.CoreWebView2.Navigate(url);
            } catch { Open(url); }
        }

        static void Open(string url) {
            // Failures to launch the shell are ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// The retry button posts 'retry', which the WebMessageReceived handler turns into a fresh
        /// Go.
        /// </summary>
        static string ErrorPage(string why) =>
            "<!doctype html><meta charset='utf-8'><body style=\"margin:0;height:100vh;display:flex;align-items:center;justify-content:center;background:#f3f5f9;font-family:'Microsoft YaHei UI',sans-serif;color:#14233a\">" +
            "<div style='text-align:center'><h2 style='color:#0f2a47'>连不上 ERP 服务器</h2>" +
            "<p>厂里内网和外网都没连上。看看电脑有没有联网，过一会儿再点重试。</p>" +
            "<button onclick=\"chrome.webview.postMessage('retry')\" style='font-size:16px;padding:10px 28px;border:0;border-radius:8px;background:#1c4e80;color:#fff;cursor:pointer'>重试</button>" +
            "<p style='color:#94a3b8;font-size:12px'>" + why + "</p></div></body>";

        async Task CheckUpdate() {
            // Waits 5 s after start before doing any update work.
            await Task.Delay(5000);                 // 先保证页面出来
            // Reuses an installer already downloaded in an earlier run, so no second download is
            // needed.
            try { TryApplyCachedSetup(); } catch { }
            while (!quitting) {
                if (pendingSetup == null) {
                    try { await DownloadUpdate(); } catch { }
                }
                if (pendingSetup != null) {
                    // In the tray, the install runs at once with /S /tray and the app exits, so
                    // the new version comes back hidden.
                    if (!Visible) {
                        BeginInvoke(new Action(() => { ApplyPendingUpdate(false, true); quitting = true; ForceExitWithWatchdog(); Close(); }));
                        break;
                    }
                    // When visible, the update waits until there has been no input for 20 minutes,
                    // then installs with relaunch. Otherwise it checks again every 5 minutes.
                    if (GetIdleMinutes() >= 20) {
                        BeginInvoke(new Action(() => { ApplyPendingUpdate(true, false); quitting = true; ForceExitWithWatchdog(); Close(); }));
                        break;
                    }
                    await Task.Delay(TimeSpan.FromMinutes(5));
                }
                else await Task.Delay(TimeSpan.FromMinutes(30));
            }
        }

        void TryApplyCachedSetup() {
            var cur = Version.Parse(Program.Version);
            // GetFiles order is unspecified, so the first qualifying file wins, not necessarily
            // the newest.
            foreach (var f in Directory.GetFiles(Path.GetTempPath(), "BrateLix-setup-*.exe")) {
                var name = Path.GetFileNameWithoutExtension(f);
                const string pre = "BrateLix-setup-";
                Version v;
                // Example: running 1.4.0 and a cached setup named with 1.4.2 parses to a newer
                // version and is kept if it verifies. An unparsable suffix or 1.4.0 is skipped.
                if (Version.TryParse(name.Substring(pre.Length), out v) && v > cur && IsValidPeSetup(f)) {
                    pendingSetup = f;
                    return;
                }
            }
        }

        static bool IsValidPeSetup(string path) {
            try {
                var fi = new FileInfo(path);
                // The 102400-byte floor equals the 100 * 1024 check in DownloadUpdate.
                if (!fi.Exists || fi.Length < 102400) return false;
                using (var fs = fi.OpenRead()) {
                    int a = fs.ReadByte(), b = fs.ReadByte();
                    return a == 0x4D && b == 0x5A && SignedLikeMe(File.ReadAllBytes(path));
                }
            } catch { return false; }
        }

        // 安装包须带完好的 Authenticode 签名，且与本程序是同一张签名证书（本程序未签名则一律不装）
        static bool SignedLikeMe(byte[] pe) {
            // If either file has no valid signature, the result is false, so an unsigned build
            // never installs updates.
            var me = SignerOf(File.ReadAllBytes(Application.ExecutablePath));
            var it = SignerOf(pe);
            return me != null && it != null && me.Thumbprint == it.Thumbprint;
        }

        // 验签名并核对 PE 摘要（跳过校验和与证书表目录项，算到证书表为止）；未签名或文件被改过 → null
        static X509Certificate2 SignerOf(byte[] pe) {
            try {
                // Standard PE layout: the value at 0x3C gives the PE header offset, and adding 24
                // skips the signature and file header to reach the optional header.
                int opt = BitConverter.ToInt32(pe, 0x3C) + 24;
                // The magic value picks between the two optional-header layouts. dir is the
                // certificate-table data-directory entry in either layout.
                int dir = opt + (BitConverter.ToUInt16(pe, opt) == 0x20B ? 144 : 128);
                int off = BitConverter.ToInt32(pe, dir), len = BitConverter.ToInt32(pe, dir + 4);
                // The certificate table must end exactly at end of file; appended bytes make the
                // check fail.
                if (off + len != pe.Length) return null;
                var cms = new SignedCms();
                // The first 8 bytes of the table entry are its header; the rest is the PKCS#7
                // blob.
                cms.Decode(pe.Skip(off + 8).Take(len - 8).ToArray());
                // Verifies the signature only; certificate chain validation is skipped.
                cms.CheckSignature(true);
                var signer = cms.SignerInfos[0];
                using (var h = HashAlgorithm.Create(signer.DigestAlgorithm.FriendlyName)) {
                    // Hashes the image while leaving out the 4-byte checksum at opt+64 and the
                    // 8-byte directory entry, and stops where the certificate table starts.
                    h.TransformBlock(pe, 0, opt + 64, null, 0);
                    h.TransformBlock(pe, opt + 68, dir - opt - 68, null, 0);
                    h.TransformFinalBlock(pe, dir + 8, off - dir - 8);
                    var c = cms.ContentInfo.Content;
                    // The signed content ends with the image digest, so only its last bytes are
                    // compared with the computed hash.
                    return c.Skip(c.Length - h.Hash.Length).SequenceEqual(h.Hash) ? signer.Certificate : null;
                }
            } catch { return null; }
        }

        async Task DownloadUpdate() {
            using (var h = new HttpClient { Timeout = TimeSpan.FromSeconds(15) }) {
                // Example: the server says 1.4.1 while running 1.4.0, so the download proceeds.
                // The same version, an older one or unparsable text returns quietly.
                string ver = (await h.GetStringAsync(baseUrl + "desktop-install/version.txt")).Trim();
                Version v;
                if (!Version.TryParse(ver, out v) || v <= Version.Parse(Program.Version)) return;
                string file = Path.Combine(Path.GetTempPath(), "BrateLix-setup-" + ver + ".exe");
                string part = file + ".part";
                using (var big = new HttpClient { Timeout = TimeSpan.FromMinutes(5) }) {
                    byte[] data = await big.GetByteArrayAsync(baseUrl + "desktop-install/setup.exe");
                    // Everything is verified in memory before anything is written to disk.
                    if (data == null || data.Length < 100 * 1024 || data[0] != 0x4D || data[1] != 0x5A || !SignedLikeMe(data)) return;
                    // Writing to .part and then moving it means a half-written file never matches
                    // the cached-setup pattern.
                    File.WriteAllBytes(part, data);
                }
                if (File.Exists(file)) File.Delete(file);
                File.Move(part, file);
                pendingSetup = file;
            }
        }

        void ApplyPendingUpdate(bool relaunch, bool silentTray = false) {
            // Does nothing without a verified installer, after one launch, or if the file has
            // vanished.
            if (pendingSetup == null || updateStarted || !File.Exists(pendingSetup)) return;
            try {
                // silentTray wins over relaunch: /S /tray, then /S /run, otherwise plain /S.
                string args = silentTray ? "/S /tray" : (relaunch ? "/S /run" : "/S");
                Process.Start(new ProcessStartInfo(pendingSetup, args) { UseShellExecute = true });
                updateStarted = true;
            }
            catch { }
        }

        async Task ManualCheckUpdateAsync() {
            try {
                await DownloadUpdate();
                if (pendingSetup != null) {
                    // Relaunches visibly if the window is showing, otherwise into the tray. If
                    // nothing newer exists, the method returns without any message.
                    ApplyPendingUpdate(Visible, !Visible);
                    quitting = true; ForceExitWithWatchdog(); Close();
                }
            } catch (Exception ex) {
                MessageBox.Show("检查更新失败：" + ex.Message, "羽薇工厂ERP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
        [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int RegisterWindowMessage(string name);

        static double GetIdleMinutes() {
            var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            // When the API call fails, the user is never treated as idle.
            if (!GetLastInputInfo(ref li)) return 0;
            // unchecked uint subtraction stays correct when TickCount wraps. Example: 1,200,000 ms
            // since input gives 20.0 minutes.
            return (unchecked((uint)Environment.TickCount) - li.dwTime) / 60000.0;
        }

        // ---------- 记住窗口位置 ----------
        string BoundsFile { get { return Path.Combine(DataDir, "window.txt"); } }

        void LoadBounds() {
            try {
                // A missing file or bad number throws and falls through to the default placement
                // below.
                var p = File.ReadAllText(BoundsFile).Split(',');
                var r = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
                // 多屏：仅在保存的位置仍落在某个屏幕上时才恢复
                foreach (var s in Screen.AllScreens)
                    if (s.WorkingArea.IntersectsWith(r)) {
                        Bounds = r;
                        // The saved normal-state rectangle is applied first, then the window is
                        // maximised over it.
                        if (p.Length > 4 && p[4] == "max") WindowState = FormWindowState.Maximized;
                        return;
                    }
            } catch { }
            // 首次运行（或保存位置离屏）：主屏工作区 7/8 居中 + 最大化。
            var w = Screen.PrimaryScreen.WorkingArea;
            // Example: a 1920x1040 work area at the origin gives the rectangle 120,65,1680,910 as
            // the restore size.
            Bounds = new Rectangle(w.X + w.Width / 16, w.Y + w.Height / 16, w.Width * 7 / 8, w.Height * 7 / 8);
            WindowState = FormWindowState.Maximized;
        }

        void SaveBounds() {
            try {
                // 非正常状态（最大化/最小化）时保存 RestoreBounds，另记是否最大化
                var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                // Written as x,y,w,h followed by "max" or an empty field. LoadBounds checks index
                // 4 for "max".
                File.WriteAllText(BoundsFile, string.Format("{0},{1},{2},{3},{4}",
                    r.X, r.Y, r.Width, r.Height, WindowState == FormWindowState.Maximized ? "max" : ""));
            } catch { }
        }

        // USB 救援：处理救援页发来的扫描 / 刷新 / 制作启动盘请求，进度回推给页面
        async Task HandleUsbMessageAsync(string msgJson, CoreWebView2 cw) {
            // Actions other than scan, refresh and make are silently ignored.
            var act = UsbRescueHelper.JsonField(msgJson, "action");
            // Progress may arrive off the UI thread, so each script call is queued with
            // BeginInvoke and its errors are swallowed.
            Action<string, int, string> pushProg = (st, pct, txt) => {
                try { BeginInvoke(new Action(() => { try { cw.ExecuteScriptAsync(UsbRescueHelper.BuildProgressScript(st, pct, txt)); } catch { } })); } catch { }
            };
            try {
                // Scanning needs no ERP session, so it returns before any cookies are read.
                if (act == "usb:scan") {
                    var json = await UsbRescueHelper.ScanUsbDrivesJsonAsync();
                    BeginInvoke(new Action(() => { try { cw.ExecuteScriptAsync(UsbRescueHelper.BuildDrivesScript(json)); } catch { } }));
                    return;
                }
                // The cookies are passed to the helper so its payload downloads run under the
                // user's ERP session.
                var cookies = await cw.CookieManager.GetCookiesAsync(baseUrl); // 只搬受信 ERP 同源 cookie
                var pairs = new List<string>();
                foreach (var ck in cookies) pairs.Add(ck.Name + "=" + ck.Value);
                var cookieHeader = string.Join("; ", pairs);
                // The page sends relative paths; they are prefixed with the current server origin.
                var origin = baseUrl.TrimEnd('/');
                if (act == "usb:refresh") {
                    await UsbRescueHelper.RefreshUsbAsync(
                        UsbRescueHelper.JsonField(msgJson, "rescue_drive"),
                        origin + UsbRescueHelper.JsonField(msgJson, "payload_url"),
                        UsbRescueHelper.JsonField(msgJson, "payload_sha256"),
                        cookieHeader, pushProg);
                } else if (act == "usb:make") {
                    await UsbRescueHelper.MakeBootUsbAsync(
                        UsbRescueHelper.JsonField(msgJson, "disk_number"),
                        UsbRescueHelper.JsonField(msgJson, "expected_bytes"),
                        origin + UsbRescueHelper.JsonField(msgJson, "payload_url"),
                        UsbRescueHelper.JsonField(msgJson, "payload_sha256"),
                        string.IsNullOrEmpty(UsbRescueHelper.JsonField(msgJson, "boot_url")) ? "" : origin + UsbRescueHelper.JsonField(msgJson, "boot_url"),
                        UsbRescueHelper.JsonField(msgJson, "boot_sha256"),
                        cookieHeader, pushProg);
                }
            } catch (Exception ex) {
                // Any failure is shown on the rescue page as an error progress state.
                pushProg("error", 0, "操作失败：" + ex.Message);
            }
        }

        // 另一实例发来的唤醒消息 → 显示主窗口；USB 插拔 → 通知救援页
        protected override void WndProc(ref Message m) {
            // Brought to the front by a second launch of the program.
            if (m.Msg == ShowMsg) { ShowMain(); }
            else if (m.Msg == 0x0219) { // WM_DEVICECHANGE：USB 插拔立即通知当前救援页
                // Only the rescue page is notified; the script checks that the hook exists before
                // calling it.
                if (web?.CoreWebView2 != null && web.CoreWebView2.Source.Contains("/rescue-usb")) {
                    try { web.CoreWebView2.ExecuteScriptAsync("window.__erpUsbChanged && window.__erpUsbChanged();"); } catch { }
                }
            }
            // Always passed on, so default handling runs for every message, including these two.
            base.WndProc(ref m);
        }
    }
}
