/*
 * Hosts an embedded WebView2 window showing the WeChat web file-helper login and, once the user is
 * logged in, posts one message into that chat: either the machine code, or a chip model with a
 * board DNA. The constructor builds an async initializer that runs on Shown and on reload. It
 * locates the browser runtime, starts a private-mode WebView2 on a fresh temporary profile,
 * restricts navigation, and starts the timers. One timer drives TrySendOnce, which fills and
 * clicks send at most once per form, and Response reads the send API reply to report the outcome.
 * In machine-code mode a second timer scrapes the page for license tokens and hands each one to
 * ReceivedLicense.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class EmbeddedWeChat : Form
{
    /// <summary>
    /// Called for every matching token found on every scan, so a token still visible on the page is
    /// delivered again each 1.8-second tick; subscribers must tolerate repeats.
    /// </summary>
    public Action<string> ReceivedLicense;
    System.Windows.Forms.Timer receivePoll = new System.Windows.Forms.Timer();
    /// <summary>
    /// Guards PollReceivedLicenses, whose awaited script can still be running when the next tick
    /// fires.
    /// </summary>
    bool receiving;

    // 扫码后只能有一个主动动作：向当前文件传输助手填充并发送DNA。
    WebView2 browser = new WebView2();
    Label status = new Label();
    System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
    /// <summary>
    /// browserReady and browserFailed together decide whether reload can simply renavigate or must
    /// rebuild the whole browser.
    /// </summary>
    bool initializing, browserReady, browserFailed;
    System.Windows.Forms.Timer navigationTimeout = new System.Windows.Forms.Timer();
    Button reload = new SoftButton();
    /// <summary>
    /// attempted is set just before the first fill and never cleared, even by reload, so no second
    /// send is ever tried; closed is rechecked after every await.
    /// </summary>
    bool checking, attempted, closed;
    string message;
    readonly Func<string[]> getDna;
    /// <summary>
    /// Start of the 25-second window in which Response is expected to report the send result.
    /// </summary>
    DateTime attemptAt;
    /// <summary>
    /// A unique folder per browser instance, replaced with a new name when reload rebuilds the
    /// browser and deleted on close.
    /// </summary>
    string profile = Path.Combine(Path.GetTempPath(),
        "DmaWechatSession-" + Guid.NewGuid().ToString("N"));
    readonly string machineCode;
    /// <summary>
    /// Cancelled on close so runtime lookup and the startup delay stop waiting.
    /// </summary>
    readonly CancellationTokenSource lifetime = new CancellationTokenSource();

    string LoginHint()
    {
        return machineCode != null ?
            "请用客户自己的微信扫码并确认登录，机器码将自动发送到该微信的文件传输助手。" :
            "请用客户自己的微信扫码，并在手机确认登录；登录后自动发送一次 DNA。";
    }

    public EmbeddedWeChat(Func<string[]> provider) : this(provider, null) { }
    public EmbeddedWeChat(string machine) : this(null, machine) { }

    /// <summary>
    /// A null machine selects DNA mode, where provider supplies the DNA on each send attempt;
    /// otherwise the machine code is the message and license scanning is enabled.
    /// </summary>
    public EmbeddedWeChat(Func<string[]> provider, string machine)
    {
        machineCode = machine;
        if (machine != null) LicenseCore.Normalize(machine);
        getDna = provider;

        Text = machine == null ? "香菇头烧录 · 扫码DNA发送到微信" : "香菇头烧录 · 扫码发送机器码到微信";
        ClientSize = new Size(460, 540);
        MinimumSize = new Size(400, 490);
        StartPosition = FormStartPosition.Manual;
        TopMost = false;
        Icon = AppBrand.LoadIcon();
        BackColor = Color.FromArgb(245, 246, 247);
        ForeColor = Color.FromArgb(35, 45, 39);
        Font = new Font("Microsoft YaHei UI", 10.0f);
        status.Text = LoginHint();
        status.Dock = DockStyle.Top;
        status.Height = 100;
        status.Padding = new Padding(14, 12, 12, 0);
        browser.Dock = DockStyle.Fill;
        Controls.Add(browser); Controls.Add(status);
        reload.Text = "重新加载二维码"; reload.Dock = DockStyle.Bottom; reload.Height = 38;
        reload.BackColor = Color.FromArgb(7, 160, 80); reload.ForeColor = Color.White;
        Controls.Add(reload);
        navigationTimeout.Interval = 30000;
        navigationTimeout.Tick += delegate
        {
            navigationTimeout.Stop();
            if (!closed) status.Text = "微信页面加载超时。请检查网络，再点“重新加载二维码”。";
        };

        // The initializing flag prevents overlapping runs from Shown and reload; reload is
        // disabled while a run is in progress and re-enabled in finally unless the form has
        // closed.
        Func<Task> initialize = async delegate
        {
            if (initializing || closed) return;
            initializing = true; reload.Enabled = false;
            try
            {
                string bootstrap = await PortableBrowser.Locate(
                    delegate(string text) { if (!closed) status.Text = text; },
                    lifetime.Token);
                if (closed) return;
                // CreationProperties 必须先于 CoreWebView2 初始化设置。
                browser.CreationProperties = new CoreWebView2CreationProperties {
                    UserDataFolder = profile,
                    IsInPrivateModeEnabled = true,
                    BrowserExecutableFolder = bootstrap
                };
                Task environment = browser.EnsureCoreWebView2Async(null);
                // Startup races a 30-second delay; closing the form cancels the delay, which
                // surfaces as OperationCanceledException and ends the run quietly.
                Task winner = await Task.WhenAny(environment,
                    Task.Delay(30000, lifetime.Token));
                if (winner != environment)
                {
                    // The abandoned startup task keeps running, so its eventual fault is read here
                    // to keep it from going unobserved.
                    environment.ContinueWith(delegate(Task t) { var ignored = t.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted);
                    throw new TimeoutException("内嵌浏览器启动超时");
                }
                await environment;
                if (closed) return;
                browser.ZoomFactor = 0.8;
                status.Text = LoginHint();
                browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                browser.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                browser.CoreWebView2.NewWindowRequested += BlockNewWindow;
                browser.CoreWebView2.NavigationStarting += StayOnWechat;
                browser.CoreWebView2.WebResourceResponseReceived += Response;
                browser.CoreWebView2.NavigationStarting += RestartNavigationTimeout;
                browser.CoreWebView2.NavigationCompleted += NavigationFinished;
                browser.CoreWebView2.ProcessFailed += BrowserProcessFailed;
                // Marked ready before navigating so a later reload can reuse this browser instead
                // of rebuilding it.
                browserReady = true; browserFailed = false;
                browser.CoreWebView2.Navigate("https://filehelper.weixin.qq.com/");
                if (machineCode != null)
                {
                    // Tick handlers are added on every successful initialization; this stays
                    // single only because reload replaces both timers before calling initialize
                    // again.
                    receivePoll.Interval = 1800;
                    receivePoll.Tick += PollReceivedLicenses;
                    receivePoll.Start();
                }
                poll.Interval = 1200;
                poll.Tick += PollSend;
                poll.Start();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                status.Text = "找不到浏览器内核。请完整解压免安装包，保留 EXE 旁的 BrowserRuntime 文件夹。";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (!closed) status.Text = "微信加载失败：" + ex.Message + "。可点下方按钮重试。";
            }
            finally
            {
                initializing = false;
                if (!closed) reload.Enabled = true;
            }
        };
        Shown += async delegate { await initialize(); };
        // A healthy browser is just renavigated, keeping the session; after a failure or a failed
        // start, timers, flags, browser and profile are all recreated before initialize runs
        // again.
        reload.Click += async delegate
        {
            if (initializing || closed) return;
            navigationTimeout.Stop();
            if (browserReady && !browserFailed && !browser.IsDisposed && browser.CoreWebView2 != null)
            {
                status.Text = LoginHint();
                browser.CoreWebView2.Navigate("https://filehelper.weixin.qq.com/");
                return;
            }
            poll.Stop(); poll.Dispose(); receivePoll.Stop(); receivePoll.Dispose();
            poll = new System.Windows.Forms.Timer();
            receivePoll = new System.Windows.Forms.Timer();
            checking = receiving = false;
            browser.Dispose(); browserReady = false; browserFailed = false;
            browser = new WebView2(); browser.Dock = DockStyle.Fill;
            Controls.Add(browser); browser.BringToFront();
            profile = Path.Combine(Path.GetTempPath(),
                "DmaWechatSession-" + Guid.NewGuid().ToString("N"));
            await initialize();
        };
        // Marks the form closed before disposing, so pending async continuations see the flag and
        // stop touching disposed controls.
        FormClosed += delegate
        {
            closed = true;
            navigationTimeout.Stop(); navigationTimeout.Dispose();
            lifetime.Cancel();
            poll.Stop(); poll.Dispose(); receivePoll.Stop(); receivePoll.Dispose();
            browser.Dispose();
            try { Directory.Delete(profile, true); } catch { } };
    }

    /// <summary>
    /// Exact host comparison only; subdomains of these hosts are not accepted.
    /// </summary>
    static bool AllowedWechatHost(string host)
    {
        return host == "filehelper.weixin.qq.com" || host == "login.weixin.qq.com" ||
            host == "login.wx.qq.com" || host == "wx.qq.com" || host == "wx2.qq.com";
    }

    /// <summary>
    /// Example: work area 1920 wide, main 800, this 460, gap 12, so required is 1272 and fits; main
    /// at left 1000 is moved to min(1000, 648) = 648 and this form goes to 648 + 800 + 12 = 1460,
    /// ending at 1920. If required exceeds the width, this form goes to the bottom-right corner
    /// instead.
    /// </summary>
    public void OpenBeside(Form main)
    {
        var area = Screen.FromControl(main).WorkingArea;
        const int gap = 12;
        int required = main.Width + Width + gap;
        if (required <= area.Width)
        {
            int left = Math.Max(area.Left, Math.Min(main.Left,
                area.Right - required));
            if (main.Left != left)
                main.Location = new Point(left, Math.Max(area.Top, main.Top));
            Location = new Point(main.Right + gap, Math.Max(area.Top,
                Math.Min(main.Top, area.Bottom - Height)));
        }
        else
        {
            Location = new Point(Math.Max(area.Left, area.Right - Width),
                Math.Max(area.Top, area.Bottom - Height));
        }
        Show();
    }

    /// <summary>
    /// Reacts only after a send was attempted and only to the file-helper send-message request.
    /// Success requires BaseResponse.Ret to stringify to "0"; either way polling stops, so no
    /// resend follows.
    /// </summary>
    async void Response(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        if (!attempted || closed) return;
        Uri url;
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out url) ||
            url.Host != "filehelper.weixin.qq.com" ||
            url.AbsolutePath != "/cgi-bin/mmwebwx-bin/webwxsendmsg") return;
        try
        {
            using (Stream stream = await e.Response.GetContentAsync())
            using (StreamReader reader = new StreamReader(stream))
            {
                string body = await reader.ReadToEndAsync();
                if (closed) return;
                Dictionary<string, object> result =
                    new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                Dictionary<string, object> baseResponse;
                object ret; // 微信发送成功确认必须是 Ret:0
                bool ok = result != null && result.TryGetValue("BaseResponse", out ret) &&
                    (baseResponse = ret as Dictionary<string, object>) != null &&
                    baseResponse.TryGetValue("Ret", out ret) &&
                    Convert.ToString(ret) == "0";
                // Stopping poll also ends TrySendOnce's 25-second wait, so the status set here is
                // not overwritten.
                poll.Stop();
                status.Text = ok ?
                    "微信已确认发送成功。请在手机文件传输助手中，将" +
                    (machineCode == null ? " DNA" : "机器码") + "转发给作者。" :
                    "微信未确认发送成功，请检查手机和网页提示；不会自动重发。";
            }
        }
        catch { if (!closed) status.Text = "无法确认微信发送结果，请查看手机。"; }
    }

    /// <summary>
    /// ExecuteScriptAsync returns JSON text, which is why a boolean result is compared with true
    /// and string results with quoted values such as "\"filled\"".
    /// </summary>
    async Task TrySendOnce()
    {
            if (checking || closed || browser.CoreWebView2 == null) return;
            if (attempted)
            { // 只确认结尾尝试，不对旧历史重试或注入
                // Once attempted, each tick only checks whether Response has reported within 25
                // seconds; the fill is never repeated.
                if (DateTime.Now - attemptAt > TimeSpan.FromSeconds(25))
                {
                    poll.Stop(); status.Text = "发送结果尚未确认，请查看手机微信。软件不会自动重发。";
                }
                return;
            }
            checking = true;
            try
            {
                // Ready means the page is on the file-helper origin and the input box is visible,
                // enabled and empty, so nothing already typed is overwritten.
                string result = await browser.ExecuteScriptAsync(
                    "(()=>{const e=document.querySelector('textarea.chat-panel__input-container');" +
                    "const b=document.querySelector('a.chat-send__button');" +
                    "return location.origin==='https://filehelper.weixin.qq.com'&&" +
                    "!!e&&!!b&&e.getClientRects().length>0&&!e.disabled&&e.value==='';})()");
                if (result != "true" || closed) return;
                if (machineCode != null) message = machineCode;
                else
                {
                    string[] provided = getDna();
                    // Exactly two entries are needed, the first being 16 hex digits, for example
                    // "0123456789abcdef"; otherwise the status asks for a board and the next tick
                    // tries again.
                    if (provided == null || provided.Length != 2 ||
                        !Regex.IsMatch(provided[0], @"\A[0-9a-fA-F]{16}\z"))
                    {
                        status.Text = "微信已登录，尚未提取 DNA。请在主窗口连接板卡或点“重新读取”，读到后自动发送一次。";
                        return;
                    }
                    message = "芯片型号：" + provided[1] + "\n板卡 DNA：" + provided[0];
                }
                // Marked attempted before any script touches the page, so even a failing fill is
                // never retried.
                attempted = true; attemptAt = DateTime.Now;
                status.Text = "登录成功，正在发送" + (machineCode == null ? " DNA" : "机器码") +
                              "到当前微信的文件传输助手…";
                // The fill script calls the prototype's value setter directly and then dispatches
                // a bubbling input event, so the page's own listeners see the new text.
                string encoded = new JavaScriptSerializer().Serialize(message);
                // 参数经JSON编码，避免DNA内容拼进脚本源码发生转义
                string script =
                    "(()=>{const e=document.querySelector('textarea.chat-panel__input-container');" +
                    "const b=document.querySelector('a.chat-send__button');" +
                    "if(!e||!b||e.value!==''||location.origin!=='https://filehelper.weixin.qq.com')return 'not-ready';" +
                    "Object.getOwnPropertyDescriptor(HTMLTextAreaElement.prototype,'value')" +
                    ".set.call(e," + encoded + ");" +
                    "e.dispatchEvent(new Event('input',{bubbles:true}));return 'filled';})()";
                string filled = await browser.ExecuteScriptAsync(script);
                string inputState = filled;
                // The short pause gives the page time to enable the send button before its
                // disabled class is checked.
                await Task.Delay(180);
                if (closed) return;
                // Any fill result other than filled is passed through unchanged and then treated
                // as not submitted.
                string sent = inputState != "\"filled\"" ? inputState :
                    await browser.ExecuteScriptAsync(
                        "(()=>{const b=document.querySelector('a.chat-send__button');" +
                        "if(!b||b.classList.contains('chat-send__button__disabled'))return 'disabled';" +
                        "b.click();return 'submitted';})()");
                if (sent != "\"submitted\"")
                {
                    poll.Stop(); status.Text = "自动发送未完成，请在内嵌网页中确认输入内容并手动发送。";
                }
            }
            catch
            { // 绝不重试发送
                // Any script or page error stops polling and leaves the result to the user.
                poll.Stop(); status.Text = "网页状态已变化，请检查手机是否收到；不会自动重发。";
            }
            finally { checking = false; }
    }

    void BlockNewWindow(object s, CoreWebView2NewWindowRequestedEventArgs e)
    { e.Handled = true; status.Text = "请在当前内嵌窗口中完成操作。"; }

    /// <summary>
    /// Cancels any navigation that is not https or not to an allowlisted host, keeping the view on
    /// WeChat's login and file-helper pages.
    /// </summary>
    void StayOnWechat(object s, CoreWebView2NavigationStartingEventArgs e)
    {
            Uri target;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target) ||
                target.Scheme != "https" || !AllowedWechatHost(target.Host))
            {
                e.Cancel = true;
                status.Text = "已停止跳转到非文件传输助手页面。";
            }
    }

    void RestartNavigationTimeout(object s, CoreWebView2NavigationStartingEventArgs e)
    {
            // 每次导航都重新开始30秒计时。
            navigationTimeout.Stop(); navigationTimeout.Start();
    }

    /// <summary>
    /// A successful load restores the login hint only before a send attempt, so send-result
    /// messages are not overwritten.
    /// </summary>
    void NavigationFinished(object s, CoreWebView2NavigationCompletedEventArgs e)
    {
            navigationTimeout.Stop();
            if (!e.IsSuccess) { status.Text = "微信页面加载失败（" + e.WebErrorStatus + "）。请检查网络后重新加载。"; return; }
            if (!attempted) status.Text = LoginHint();
    }

    /// <summary>
    /// Sets browserFailed so the next reload rebuilds the browser instead of renavigating a dead
    /// one.
    /// </summary>
    void BrowserProcessFailed(object s, CoreWebView2ProcessFailedEventArgs e)
    {
            navigationTimeout.Stop();
            poll.Stop();
            receivePoll.Stop();
            status.Text = "内嵌微信进程异常，请点“重新加载二维码”恢复。";
            browserFailed = true;
    }

    /// <summary>
    /// Scans a clone of the page body with inputs, scripts and styles removed, so typed or script
    /// text cannot match. Only the last 200000 characters are searched, and at most the last 20
    /// matches of at most 4096 characters are kept. Off the file-helper page an empty array is
    /// returned. Errors are ignored and the next tick retries.
    /// </summary>
    async void PollReceivedLicenses(object sender, EventArgs e)
    {
            if (receiving || closed || ReceivedLicense == null || browser.CoreWebView2 == null) return;
            receiving = true;
            try
            {
                string raw = await browser.ExecuteScriptAsync(
                    "(()=>{if(location.origin!=='https://filehelper.weixin.qq.com'||!document.querySelector('textarea.chat-panel__input-container'))return [];" +
                    "const c=document.body.cloneNode(true);c.querySelectorAll('textarea,input,script,style').forEach(e=>e.remove());" +
                    "return (c.textContent.slice(-200000).match(/XGTA1\\.[A-Za-z0-9_-]+\\.[A-Za-z0-9_-]+/g)||[]).filter(x=>x.length<=4096).slice(-20);})()");
                if (closed) return;
                string[] tokens = new JavaScriptSerializer().Deserialize<string[]>(raw);
                if (tokens != null)
                    foreach (string token in tokens)
                    {
                        if (closed) return;
                        ReceivedLicense(token);
                    }
            }
            catch { }
            finally { receiving = false; }
    }

    /// <summary>
    /// Async void timer handler; the checking flag inside TrySendOnce prevents overlapping sends
    /// when ticks arrive during an await.
    /// </summary>
    async void PollSend(object sender, EventArgs e)
    {
            await TrySendOnce();
    }
}
