/*
 * Embeds the material library web site in the client. A white panel holds a WebView2 and a tip
 * layer that covers it until the browser is ready, or again when setup fails. Init creates the
 * browser with a user data folder owned by the client. OnInitCompleted then wires new-window and
 * navigation handlers, exposes Tool to server pages as mediaTool, and registers a script that
 * wraps the page's uploadItem. Only after that does it inject the zd_token cookie and navigate to
 * index.php. CreateView must run before Init, Reload or Dispose, because those use the controls it
 * builds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VideoSplicerClient {
  /// <summary>
  /// 素材库整站（index.php）内嵌在客户端里。
  /// 用 Cookie 注入 zd_token 自动登录，所以账号密码只填一次。
  /// 登录状态保存在客户端自己的目录里（不是系统浏览器），关掉客户端再打开依然是登录的。
  /// </summary>
  public class MaterialWeb {
    ClientConfig _cfg;
    Panel _root;                       // 整个素材库区域
    WebView2 _wv;                      // 真正的内嵌浏览器（WebView2）
    Panel _tipBox;                     // 占位/兜底提示区
    Label _tipLbl;
    Button _btnBrowser;
    Button _btnRetry;

    bool _started = false;             // 是否已经发起初始化
    bool _ready = false;               // WebView2 是否初始化完成可用
    /// <summary>
    /// Set by Fail and cleared by Init; while it is true, the retry button can run Init again.
    /// </summary>
    bool _failed = false;              // 是否进入了失败兜底状态

    // 上传前置注入脚本：等素材库页面的 uploadItem 出现后包一层，
    // 上传前把文件交给本机 mediaTool.Prepare 检查/处理；
    // 取消或处理失败时标记该文件并停止上传，处理后有变化则替换成新文件；
    // 脚本自身出错时照原流程继续上传。
    private const string UploadHookScript =
        @"
(function () {
  if (window.__mtHooked) return;
  window.__mtHooked = true;

  function b64ToBytes(b64) {
    var bin = atob(b64), n = bin.length, out = new Uint8Array(n);
    for (var i = 0; i < n; i++) out[i] = bin.charCodeAt(i);
    return out;
  }

  function fileToBase64(file) {
    return new Promise(function (res, rej) {
      var r = new FileReader();
      r.onload = function () { res(String(r.result).split(',')[1] || ''); };
      r.onerror = function () { rej(r.error || new Error('读取文件失败')); };
      r.readAsDataURL(file);
    });
  }

  function say(t) {
    try { if (typeof toast === 'function') { toast(t); return; } } catch (e) { }
    console.log('[mediaTool] ' + t);
  }

  function refresh() {
    try { if (typeof renderSections === 'function') renderSections(); } catch (e) { }
  }

  function markBad(f, failed, txt) {
    try { if (failed && failed.indexOf(f) < 0) failed.push(f); } catch (e) { }
    f.status = txt; f.bad = true; refresh();
  }

  function wrap() {
    if (typeof window.uploadItem !== 'function') { setTimeout(wrap, 400); return; }
    if (window.__mtWrapped) return;
    window.__mtWrapped = true;
    var orig = window.uploadItem;

    window.uploadItem = async function (workId, sid, secKey, idx, f, failed) {
      try {
        var ho = window.chrome && chrome.webview && chrome.webview.hostObjects;
        if (ho && ho.mediaTool && f && f.file) {
          f.status = '检查中'; refresh();
          var b64 = await fileToBase64(f.file);
          var raw = await ho.mediaTool.Prepare(b64, f.file.name);
          var res = JSON.parse(raw);

          if (res.status === 'cancel') { markBad(f, failed, '已取消（超 10 秒）'); say(res.message || '已取消上传'); return; }
          if (res.status !== 'ok') { markBad(f, failed, '处理失败'); say(res.message || '视频处理失败'); return; }

          if (res.changed) {
            var bytes = b64ToBytes(res.base64);
            f.file = new File([new Blob([bytes], { type: 'video/mp4' })], res.name || f.file.name, { type: 'video/mp4' });
            f.duration = Number(res.duration) || f.duration;
            f.width = Number(res.width) || f.width;
            f.height = Number(res.height) || f.height;
            f.coverBlob = null;
            f.coverUrl = '';
            console.log('[mediaTool] ' + (res.message || '') + '  ' + (res.origSize || 0) + ' -> ' + (res.size || 0) + ' 字节');
          }
          refresh();
        }
      } catch (e) {
        console.log('[mediaTool] 预处理异常：' + (e && e.message ? e.message : e));
      }
      return orig.apply(this, arguments);
    };
    console.log('[mediaTool] 上传前置检查已挂载');
    try { chrome.webview.hostObjects.mediaTool.Trace('上传前置检查已挂载'); } catch (e) { }
  }

  wrap();
})();
";
    /// <summary>
    /// Defaults to a no-op delegate, so every Log call works even when the owner assigns nothing.
    /// </summary>
    public Action<string> Log = delegate(string m) { };

    /// <summary>
    /// Read once when initialization completes and again on every navigation, so a value assigned
    /// later is still attached at the next navigation to the server origin.
    /// </summary>
    public MediaTool Tool;   // 本机视频处理：挂到素材库页面（window.chrome.webview.hostObjects.mediaTool）

    public MaterialWeb(ClientConfig cfg) {
      _cfg = cfg;
    }

    /// <summary>
    /// 创建可以直接放进界面的控件。
    /// 是 Panel（占位）+ WebView2，而不是裸 WebView2：
    /// WebView2 未就绪时由提示层显示「加载中…」或失败提示。
    /// </summary>
    public Control CreateView() {
      _root = new Panel();
      _root.Dock = DockStyle.Fill;
      _root.BackColor = Color.White;

      _wv = new WebView2();
      _wv.Dock = DockStyle.Fill;           // 铺满占位面板
      // Stays hidden until NavigateHome shows it; the tip layer fills the area meanwhile.
      _wv.Visible = false;
      _wv.CoreWebView2InitializationCompleted += OnInitCompleted;
      _wv.NavigationCompleted += OnNavCompleted;
      _root.Controls.Add(_wv);

      // 兜底/提示层（未初始化、初始化失败、无 WebView2 运行时时显示）
      _tipBox = new Panel();
      _tipBox.Dock = DockStyle.Fill;
      _tipBox.BackColor = Color.White;
      _root.Controls.Add(_tipBox);

      Panel btns = new Panel();
      btns.Dock = DockStyle.Bottom;
      btns.Height = 48;
      _tipBox.Controls.Add(btns);

      _btnRetry = new Button();
      _btnRetry.Text = "重新加载";
      _btnRetry.Size = new Size(110, 32);
      _btnRetry.Location = new Point(0, 8);
      // Retry goes through Init, which does nothing unless no start has happened yet or the
      // previous attempt failed.
      _btnRetry.Click += delegate { Init(); };
      btns.Controls.Add(_btnRetry);

      _btnBrowser = new Button();
      _btnBrowser.Text = "用系统浏览器打开";
      _btnBrowser.Size = new Size(150, 32);
      _btnBrowser.Location = new Point(120, 8);
      _btnBrowser.Click += delegate { OpenInSystemBrowser(); };
      btns.Controls.Add(_btnBrowser);

      _tipLbl = new Label();
      _tipLbl.Dock = DockStyle.Fill;
      _tipLbl.AutoSize = false;
      _tipLbl.TextAlign = ContentAlignment.MiddleCenter;
      _tipLbl.ForeColor = Color.DimGray;
      _tipLbl.Text = "素材库加载中…";
      _tipBox.Controls.Add(_tipLbl);

      // 窗口大小变化时居中两个按钮
      _tipBox.Resize += delegate { LayoutTipButtons(btns); };
      // Called once now so the buttons are placed before the first Resize event arrives.
      LayoutTipButtons(btns);

      return _root;
    }

    void LayoutTipButtons(Panel btns) {
      // The two buttons plus a 10 pixel gap give 110 + 10 + 150 = 270. On an 800-wide tip box, x =
      // (800 - 270) / 2 = 265. When the box is narrower than 290, x is clamped to 10.
      int total = _btnRetry.Width + 10 + _btnBrowser.Width;
      int x = (_tipBox.ClientSize.Width - total) / 2;
      if (x < 10) x = 10;
      _btnRetry.Location = new Point(x, 8);
      _btnBrowser.Location = new Point(x + _btnRetry.Width + 10, 8);
    }

    /// <summary>发起初始化（幂等：重复调用安全）。</summary>
    public void Init() {
      // Returns while a start is pending or has succeeded; only a first call or a call after Fail
      // gets past this.
      if (_started && !_failed) return;   // 已成功或初始化中，不重复
      _started = true;
      _failed = false;
      _ready = false;
      ShowTip("素材库加载中…");

      // Fail sets _failed, so after the server is configured the retry button can call Init again.
      if (_cfg == null || string.IsNullOrEmpty(_cfg.Server)) {
        Fail("没有配置服务器地址");
        return;
      }
      try {
        // 会话（登录状态）放在客户端自己的目录里，不和用户的普通浏览数据串号，
        // 也不会写到系统浏览器的目录里。
        CoreWebView2CreationProperties props = new CoreWebView2CreationProperties();
        props.UserDataFolder = ResolveUserDataFolder();
        _wv.CreationProperties = props;
        // The returned task is not awaited; success or failure is handled in OnInitCompleted.
        _wv.EnsureCoreWebView2Async();
      } catch (Exception ex) {
        Fail("内嵌浏览器启动失败：" + ex.Message);
      }
    }

    /// <summary>配置改变后（比如另一个账号登录了）重新载入。</summary>
    public void Reload(ClientConfig cfg) {
      // If the browser core already exists, only the cookie is refreshed and the home page
      // reloaded. Otherwise a full Init is attempted, which returns early if a start is already
      // pending.
      _cfg = cfg;
      _ready = false;
      if (_wv != null && _wv.CoreWebView2 != null) {
        InjectCookie();
        NavigateHome();
      } else {
        Init();
      }
    }

    void OnInitCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e) {
      // On failure, the exception message (or a fixed text when there is none) goes to Fail, which
      // shows the tip layer with the retry button.
      if (!e.IsSuccess) {
        string msg = e.InitializationException == null ? "未知原因" : e.InitializationException.Message;
        Fail("内嵌浏览器初始化失败：" + msg);
        return;
      }
      _ready = true;
      try {
        CoreWebView2 core = _wv.CoreWebView2;
        // 页面里的窗口打开（target=_blank）也在同一个客户端窗口里打开，不弹系统浏览器
        // 站外的 http/https 地址交给系统浏览器打开，其他协议（本机文件、程序等）不打开
        core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs args) {
          // Handled is set first, so no popup window opens whichever branch runs. Server-origin
          // links navigate this view, other absolute http or https links open in the system
          // browser, and anything else is dropped.
          args.Handled = true;
          try {
            Uri u;
            if (IsServerOrigin(args.Uri)) core.Navigate(args.Uri);
            else if (Uri.TryCreate(args.Uri, UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
              System.Diagnostics.Process.Start(args.Uri);
          } catch { }
        };
        // 本机视频处理只提供给素材库自己的页面
        core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs args) {
          if (Tool == null) return;
          try {
            // Decided again on every navigation, so pages from another origin lose access to
            // mediaTool and server pages regain it.
            if (IsServerOrigin(args.Uri)) core.AddHostObjectToScript("mediaTool", Tool);
            else core.RemoveHostObjectFromScript("mediaTool");
          } catch { }
        };
        core.DocumentTitleChanged += delegate(object s, object args) { };
        // ① 把本机视频处理挂成 window.chrome.webview.hostObjects.mediaTool，页面上传前调用
        if (Tool != null) {
          try { core.AddHostObjectToScript("mediaTool", Tool); }
          catch (Exception exHook) { Log("本地视频处理桥挂载失败：" + exHook.Message); }
        }
        // ② 每个文档创建时先写入本机标识，再挂上传前置检查脚本
        try {
          // The machine code is placed inside a single-quoted script literal, so it is used only
          // when IsMachineCode accepts it; otherwise nothing goes between the quotes.
          string mc = (_cfg != null && IsMachineCode(_cfg.MachineCode)) ? _cfg.MachineCode : "";
          // Registered for every later document, so the machine code and the upload wrapper are
          // set up before each page's own scripts; the script's __mtHooked flag stops it wrapping
          // twice in one document.
          core.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.__zdClientMachineCode = '" + mc + "';\n" + UploadHookScript);
        } catch (Exception exHk) { Log("本机任务标识或上传校验脚本注入失败：" + exHk.Message); }
      } catch { }
      // Runs outside the try above, so the cookie and the home page still load even if wiring any
      // handler threw.
      InjectCookie();
      NavigateHome();
    }

    bool IsServerOrigin(string uri) {
      try {
        // Compares only scheme, host and port, ignoring case. The same host over http does not
        // match an https server. Any parse error, including a null value, yields false.
        Uri server = new Uri(_cfg.Server);
        Uri target = new Uri(uri);
        return Uri.Compare(server, target, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                           StringComparison.OrdinalIgnoreCase) == 0;
      } catch { return false; }
    }

    // 恰好 32 位十六进制
    static bool IsMachineCode(string code) {
      // Thirty-two characters mixing 0-9, a-f and A-F pass; 31 characters, or a single 'g', fail.
      if (code == null || code.Length != 32) return false;
      foreach (char c in code) {
        bool digit = c >= '0' && c <= '9';
        bool hex = (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        if (!digit && !hex) return false;
      }
      return true;
    }

    void NavigateHome() {
      try {
        // TrimEnd stops a server address ending in a slash from producing a double slash before
        // index.php.
        string url = _cfg.Server.TrimEnd('/') + "/index.php";
        // The view is shown before Navigate so the page replaces the tip layer; if Navigate
        // throws, Fail hides the view again.
        _wv.Visible = true;
        _tipBox.Visible = false;
        _wv.CoreWebView2.Navigate(url);
        Log("素材库已连接：" + url);
      } catch (Exception ex) {
        Fail("打开素材库失败：" + ex.Message);
      }
    }

    /// <summary>
    /// 把客户端的登录票（zd_token Cookie）注入内嵌浏览器。
    /// 这样在客户端「登录界面」登录以后，打开「素材库」（index.php）不用再登一次。
    /// UserDataFolder 是固定的，所以 Cookie 在客户端重启后还在 —— 这就是「登录记住在客户端」。
    /// </summary>
    void InjectCookie() {
      try {
        // Returns without setting a cookie until the core exists; OnInitCompleted calls this once
        // it does.
        if (_wv.CoreWebView2 == null) return;            // 还没初始化好就先不碰
        if (string.IsNullOrEmpty(_cfg.Token)) {
          Log("当前没有登录票，素材库会要求登录。");
          return;
        }
        Uri u = new Uri(_cfg.Server);
        string host = u.Host;
        CoreWebView2CookieManager mgr = _wv.CoreWebView2.CookieManager;
        // 登录票保存 300 天
        CoreWebView2Cookie cookie = mgr.CreateCookie("zd_token", _cfg.Token, host, "/");
        cookie.IsHttpOnly = true;
        // Marked secure only when the server address starts with https, so a plain http server
        // still receives the cookie.
        cookie.IsSecure = _cfg.Server.StartsWith("https", StringComparison.OrdinalIgnoreCase);
        cookie.Expires = DateTime.Now.AddDays(300);
        // Wrapped on its own so that a failure setting SameSite does not stop the cookie from
        // being stored.
        try { cookie.SameSite = CoreWebView2CookieSameSiteKind.Lax; } catch { }
        mgr.AddOrUpdateCookie(cookie);
      } catch (Exception ex) { Log("同步登录状态失败：" + ex.Message); }
    }

    void OnNavCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) {
      try {
        string url = _wv.CoreWebView2.Source;
        // Failed navigations are only logged; the view stays visible and no Fail state is entered.
        if (!e.IsSuccess) {
          Log("素材库页面加载失败（" + e.WebErrorStatus.ToString() + "）：" + url);
          return;
        }
        // 只记日志，不弹窗，免得打扰
        if (url != null && url.IndexOf("login.php", StringComparison.OrdinalIgnoreCase) >= 0) {
          Log("素材库要求重新登录，页面上直接登录即可，登录后与客户端共用账号。");
        }
      } catch { }
    }

    void Fail(string message) {
      _failed = true;
      // Every failure message gets the same hint appended about the WebView2 runtime and the two
      // buttons below it.
      ShowTip(message + "\r\n\r\n这台电脑可能缺少「Microsoft Edge WebView2 运行时」。\r\n可以先用系统浏览器打开素材库，或安装 WebView2 运行时后点「重新加载」。");
      Log(message);
    }

    void ShowTip(string text) {
      try {
        _tipLbl.Text = text;
        _tipBox.Visible = true;
        // BringToFront raises the tip layer above its WebView2 sibling, which is also hidden on
        // the next line.
        _tipBox.BringToFront();
        if (_wv != null) _wv.Visible = false;
      } catch { }
    }

    void OpenInSystemBrowser() {
      try {
        string url = _cfg.Server.TrimEnd('/') + "/index.php";
        System.Diagnostics.Process.Start(url);
        Log("已在系统浏览器打开：" + url);
      } catch (Exception ex) {
        Log("打开浏览器失败：" + ex.Message);
      }
    }

    string ResolveUserDataFolder() {
      // 优先：放在 exe 旁边
      string preferred = Path.Combine(ClientConfig.ExeDir, "webview2-data");
      try {
        Directory.CreateDirectory(preferred);
        string test = Path.Combine(preferred, ".write_test");
        File.WriteAllText(test, "1"); File.Delete(test);
        return preferred;
      } catch {
        // 兜底：用户本地应用数据目录（放在有写权限的地方）
        string alt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                  @"VideoSplicerClient\webview2-data");
        // A failure to create this folder is ignored, and the path is returned anyway.
        try { Directory.CreateDirectory(alt); } catch { }
        return alt;
      }
    }

    public void Dispose() {
      // Errors during disposal are swallowed so shutdown continues.
      try { if (_wv != null) _wv.Dispose(); } catch { }
    }
  }
}
