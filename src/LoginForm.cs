/*
 * Shows the server's own web login page in an embedded WebView2 browser and turns a web sign-in
 * into a client session. A script injected into every document catches submission of a login.php
 * form and posts the name and password to the host. The form accepts the message only from the
 * configured server host, then calls Api.Login on a thread-pool thread. On success it saves the
 * user name and token in the config and closes with DialogResult.OK, while failures appear in a
 * bottom status line that SetStatus updates from any thread. Setup runs in order: Load normalizes
 * the address and starts WebView2, then the initialization event installs the script and
 * navigates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VideoSplicerClient
{
    public class LoginForm : Form
    {
        readonly ClientConfig _cfg;
        readonly WebView2 _browser;
        readonly Label _status;
        string _server;
        /// <summary>
        /// Blocks duplicate submissions; it is cleared only on failure, so a successful login is
        /// processed once.
        /// </summary>
        bool _loginInProgress;

        /// <summary>
        /// Listens in the capture phase (third argument true) so page handlers cannot stop the
        /// event first; only forms posting to a path ending in /login.php with both fields filled
        /// are reported, and the page's own submission still proceeds.
        /// </summary>
        const string LoginHookScript = @"(function(){
 document.addEventListener('submit',function(e){
  try{
   var f=e.target;if(!f)return;
   var u=new URL(f.action||location.href);
   if(!u.pathname.toLowerCase().endsWith('/login.php'))return;
   var n=f.querySelector('[name=""name""]'),p=f.querySelector('[name=""password""]');
   if(n&&p&&n.value&&p.value)window.chrome.webview.postMessage({type:'clientLogin',name:n.value,password:p.value});
  }catch(_){}
 },true);
})();";

        public LoginForm(ClientConfig cfg)
        {
            _cfg = cfg;
            Text = "色选机成片助手 - 登录";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(760, 560);
            ClientSize = new Size(900, 640);
            // Starts maximized; ClientSize and MinimumSize apply when the window is restored.
            WindowState = FormWindowState.Maximized;
            Font = new Font("微软雅黑", 9.5f);

            _browser = new WebView2();
            _browser.Dock = DockStyle.Fill;
            // Subscribed before Load calls EnsureCoreWebView2Async so the completion event cannot
            // be missed.
            _browser.CoreWebView2InitializationCompleted += OnBrowserInitialized;
            Controls.Add(_browser);

            // 底部状态行
            _status = new Label();
            _status.Dock = DockStyle.Bottom;
            _status.Height = 30;
            _status.Padding = new Padding(10, 5, 10, 0);
            _status.ForeColor = Color.DimGray;
            _status.Text = "正在打开网站登录页…";
            // The label is added last, so docking places it in the bottom strip first and the
            // browser fills the rest.
            Controls.Add(_status);

            Load += (a, b) => InitializeBrowser();
        }

        void InitializeBrowser()
        {
            _server = (_cfg == null ? "" : _cfg.Server).Trim().TrimEnd('/');
            if (_server == "") { SetStatus("没有配置服务器地址。", true); return; }
            if (!_server.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !_server.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                _server = "http://" + _server;
            Uri u;
            if (!Uri.TryCreate(_server, UriKind.Absolute, out u) ||
                (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) {
                SetStatus("服务器地址格式不正确。", true); return;
            }
            if (string.Equals(u.Host, "video-server.example", StringComparison.OrdinalIgnoreCase) &&
                u.Scheme != Uri.UriSchemeHttps) {
                UriBuilder upgraded = new UriBuilder(u); upgraded.Scheme = Uri.UriSchemeHttps; upgraded.Port = -1;
                _server = upgraded.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
            }
            try {
                // The browser profile, including cookies, lives in webview2-data beside the
                // executable, so that folder must be writable.
                string dataFolder = Path.Combine(ClientConfig.ExeDir, "webview2-data");
                Directory.CreateDirectory(dataFolder);
                _browser.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = dataFolder };
                // Not awaited: success or failure arrives through OnBrowserInitialized, so this
                // catch only sees synchronous setup errors.
                _browser.EnsureCoreWebView2Async();
            } catch (Exception ex) { SetStatus("内嵌浏览器启动失败：" + ex.Message, true); }
        }

        async void OnBrowserInitialized(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess) {
                string reason = e.InitializationException == null ? "未知原因" : e.InitializationException.Message;
                SetStatus("内嵌浏览器启动失败：" + reason + "。请安装 Microsoft Edge WebView2 运行时。", true);
                return;
            }
            try {
                CoreWebView2 core = _browser.CoreWebView2;
                core.WebMessageReceived += OnWebMessageReceived;
                // 网站内新窗口请求在本窗口继续导航，避免找回密码等页面打不开。
                core.NewWindowRequested += (s, args) => {
                    args.Handled = true;
                    // Handled=true suppresses the separate window; the target opens in this view,
                    // where the injected script still applies.
                    try { core.Navigate(args.Uri); } catch {}
                };
                // Awaited before navigating so the hook is already registered for the login page's
                // first document.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(LoginHookScript);
                core.Navigate(_server.TrimEnd('/') + "/login.php");
            } catch (Exception ex) { SetStatus("打开网站登录页失败：" + ex.Message, true); }
        }

        void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!IsServerSource(e.Source)) return;
            Dictionary<string, object> msg;
            // The posted object arrives as JSON text; malformed messages are ignored.
            try { msg = Api.Parse(e.WebMessageAsJson); } catch { return; }
            if (!string.Equals(Api.Str(msg, "type", ""), "clientLogin", StringComparison.Ordinal)) return;
            if (_loginInProgress) return;

            string name = Api.Str(msg, "name", "").Trim();
            string password = Api.Str(msg, "password", "");
            // The name is trimmed but the password is used exactly as typed.
            if (name == "" || password == "") return;
            _loginInProgress = true;
            // The normalized address is stored so the later Save writes it to the settings file.
            _cfg.Server = _server;
            SetStatus("正在验证客户端账号…", false);

            // The network call runs off the UI thread so the window stays responsive during the
            // 30-second request timeout.
            ThreadPool.QueueUserWorkItem(delegate(object state) {
                try {
                    Api api = new Api(_server);
                    var r = api.Login(_cfg, name, password);
                    string token = Api.Str(r, "token", "");
                    if (!Api.Bool(r, "ok", false) || token == "") {
                        // Clearing the flag lets the user submit again; the server's message is
                        // shown when it sent one.
                        _loginInProgress = false;
                        SetStatus(Api.Str(r, "message", "客户端账号验证失败，请检查账号和密码。"), true);
                        return;
                    }
                    _cfg.UserName = name;
                    _cfg.Token = token;
                    // Saved before closing so the new token is on disk when the caller resumes.
                    _cfg.Save();
                    if (IsDisposed) return;
                    // Closing must happen on the UI thread, so it is marshalled with BeginInvoke.
                    BeginInvoke((Action)(() => { DialogResult = DialogResult.OK; Close(); }));
                } catch (Exception ex) {
                    _loginInProgress = false;
                    SetStatus("客户端账号验证失败：" + ex.Message, true);
                }
            });
        }

        /// <summary>
        /// Only the host is compared, case-insensitively; scheme and port may differ, and non-http
        /// sources such as about:blank are rejected.
        /// </summary>
        bool IsServerSource(string source)
        {
            Uri src, srv;
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(_server)) return false;
            if (!Uri.TryCreate(source, UriKind.Absolute, out src) || !Uri.TryCreate(_server, UriKind.Absolute, out srv)) return false;
            if (src.Scheme != Uri.UriSchemeHttp && src.Scheme != Uri.UriSchemeHttps) return false;
            return string.Equals(src.Host, srv.Host, StringComparison.OrdinalIgnoreCase);
        }

        void SetStatus(string message, bool isError)
        {
            // The try also covers the form closing between this check and BeginInvoke.
            if (IsDisposed) return;
            try {
                // Re-posts itself to the UI thread without blocking the worker.
                if (InvokeRequired) { BeginInvoke((Action<string, bool>)SetStatus, message, isError); return; }
                _status.Text = message;
                _status.ForeColor = isError ? Color.Firebrick : Color.DimGray;
            } catch {}
        }
    }
}
