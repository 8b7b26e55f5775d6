/*
 * Stand-in for Microsoft.Web.WebView2.Core (the Edge WebView2 runtime is not available on
 * Linux/Mono): the members the client calls, carried out by chromium through DevTools. Page events
 * are raised on the UI thread, host objects are called on the UI thread, as WebView2 does.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Unlike WebView2, which raises NavigationCompleted on the CoreWebView2 publicly, this stub
    /// keeps it internal.
    /// </summary>
    public class CoreWebView2
    {
        const string Binding = "__wv2host";
        /// <summary>
        /// Runs first in every document: window.chrome.webview.postMessage and hostObjects, both
        /// through the binding; a host object's method returns a Promise that __done settles.
        /// </summary>
        const string Shim = @"(function(){
 if (window.chrome && window.chrome.webview) return;
 var pending = {}, seq = 0;
 function send(m) { window." + Binding + @"(JSON.stringify(m)); }
 function call(obj, m, args) {
  return new Promise(function (res, rej) { var id = ++seq; pending[id] = [res, rej]; send({ k: 'call', id: id, obj: obj, m: m, a: args }); });
 }
 var hostObjects = new Proxy({}, { get: function (t, name) {
  if (typeof name !== 'string' || !(window.__wv2names || {})[name]) return undefined;
  return new Proxy({}, { get: function (t2, m) {
   if (typeof m !== 'string' || m === 'then') return undefined;
   return function () { return call(name, m, Array.prototype.slice.call(arguments)); };
  } });
 } });
 window.chrome = window.chrome || {};
 window.chrome.webview = {
  postMessage: function (o) { send({ k: 'msg', src: location.href, json: JSON.stringify(o) }); },
  hostObjects: hostObjects,
  __done: function (id, ok, v) { var p = pending[id]; if (!p) return; delete pending[id]; if (ok) p[0](v); else p[1](new Error(v)); }
 };
})();";

        readonly DevTools _dt;
        readonly string _session;
        readonly string _targetId;
        readonly Control _ui;
        readonly Dictionary<string, object> _hostObjects = new Dictionary<string, object>();
        readonly List<string> _popups = new List<string>();
        string _namesScript;
        string _navError;
        bool _errorPage;
        int _popupsToClose;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
#pragma warning disable 67
        /// <summary>
        /// This stub never raises this event, whereas WebView2 raises it whenever the document's
        /// title changes.
        /// </summary>
        public event EventHandler<object> DocumentTitleChanged;
#pragma warning restore 67
        internal event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public string Source { get; private set; }
        public CoreWebView2CookieManager CookieManager { get; private set; }
        internal int WindowId { get; private set; }
        internal DevTools Connection { get { return _dt; } }

        internal CoreWebView2(DevTools dt, Control ui)
        {
            _dt = dt; _ui = ui;
            Source = "about:blank";
            CookieManager = new CoreWebView2CookieManager(this);
            string target = "";
            // the --app window's page may take a moment to appear
            for (int i = 0; i < 100 && target == ""; i++) {
                foreach (object o in (object[])dt.Call("Target.getTargets", null)["targetInfos"]) {
                    var info = (Dictionary<string, object>)o;
                    if ((string)info["type"] == "page") { target = (string)info["targetId"]; break; }
                }
                if (target == "") System.Threading.Thread.Sleep(100);
            }
            if (target == "") throw new InvalidOperationException("chromium 没有打开页面");
            _targetId = target;
            dt.EventReceived += OnEvent;
            _session = (string)dt.Call("Target.attachToTarget", new { targetId = target, flatten = true })["sessionId"];
            WindowId = Convert.ToInt32(dt.Call("Browser.getWindowForTarget", new { targetId = target })["windowId"]);
            dt.Call("Target.setDiscoverTargets", new { discover = true });
            Call("Page.enable", null);
            Call("Runtime.enable", null);
            Call("Runtime.addBinding", new { name = Binding });
            Call("Page.addScriptToEvaluateOnNewDocument", new { source = Shim });
        }

        internal Dictionary<string, object> Call(string method, object parameters) { return _dt.Call(method, parameters, _session); }
        internal Task<Dictionary<string, object>> Send(string method, object parameters) { return _dt.Send(method, parameters, _session); }
        internal Task<Dictionary<string, object>> SendBrowser(string method, object parameters) { return _dt.Send(method, parameters); }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Send("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript })
                .ContinueWith(t => (string)t.Result["identifier"], TaskContinuationOptions.ExecuteSynchronously);
        }

        public void Navigate(string uri)
        {
            // A malformed or relative URI fails here with UriFormatException from the Uri
            // constructor, where WebView2's Navigate throws ArgumentException.
            new Uri(uri);   // WebView2 refuses what is not an absolute URI
            _navError = null;
            Send("Page.navigate", new { url = uri }).ContinueWith(t => {
                if (t.Status == TaskStatus.RanToCompletion && t.Result.ContainsKey("errorText")) _navError = (string)t.Result["errorText"];
            });
        }

        /// <summary>
        /// Page script reaches the object only through promise-returning proxies on
        /// chrome.webview.hostObjects. There is no hostObjects.sync as WebView2 offers, and
        /// arguments are matched by method name and count, then converted with Convert.ChangeType.
        /// </summary>
        public void AddHostObjectToScript(string name, object rawObject)
        {
            bool known = _hostObjects.ContainsKey(name);
            _hostObjects[name] = rawObject;
            if (!known) PublishHostNames();
        }

        public void RemoveHostObjectFromScript(string name)
        {
            if (_hostObjects.Remove(name)) PublishHostNames();
        }

        /// <summary>The page learns which host objects exist from window.__wv2names, now and in every later document.</summary>
        void PublishHostNames()
        {
            var names = new Dictionary<string, object>();
            foreach (string n in _hostObjects.Keys) names[n] = true;
            string script = "window.__wv2names = " + DevTools.Json.Serialize(names) + ";";
            if (_namesScript != null) Send("Page.removeScriptToEvaluateOnNewDocument", new { identifier = _namesScript });
            _namesScript = (string)Call("Page.addScriptToEvaluateOnNewDocument", new { source = script })["identifier"];
            Send("Runtime.evaluate", new { expression = script });
        }

        void OnUi(Action a)
        {
            try { if (_ui.IsHandleCreated && !_ui.IsDisposed) _ui.BeginInvoke(a); } catch { }
        }

        void OnEvent(string method, string session, Dictionary<string, object> p)
        {
            if (method == "Target.targetCreated") {
                var info = (Dictionary<string, object>)p["targetInfo"];
                if ((string)info["type"] != "page" || !info.ContainsKey("openerId") || (string)info["openerId"] != _targetId) return;
                lock (_popups) {
                    if (_popupsToClose > 0) { _popupsToClose--; SendBrowser("Target.closeTarget", new { targetId = info["targetId"] }); }
                    else _popups.Add((string)info["targetId"]);
                }
                return;
            }
            if (session != _session) return;
            switch (method) {
                case "Page.frameStartedNavigating":
                    if ((string)p["frameId"] != _targetId) return;
                    string url = (string)p["url"];
                    OnUi(() => { var h = NavigationStarting; if (h != null) h(this, new CoreWebView2NavigationStartingEventArgs(url)); });
                    break;
                case "Page.frameNavigated":
                    var frame = (Dictionary<string, object>)p["frame"];
                    if (frame.ContainsKey("parentId")) return;
                    _errorPage = frame.ContainsKey("unreachableUrl");
                    Source = (string)(_errorPage ? frame["unreachableUrl"] : frame["url"]);
                    break;
                case "Page.loadEventFired":
                    var done = new CoreWebView2NavigationCompletedEventArgs(!_errorPage, _errorPage ? ErrorStatus(_navError) : CoreWebView2WebErrorStatus.Unknown);
                    OnUi(() => { var h = NavigationCompleted; if (h != null) h(this, done); });
                    break;
                case "Page.windowOpen":
                    string target = (string)p["url"];
                    OnUi(() => {
                        var args = new CoreWebView2NewWindowRequestedEventArgs(target);
                        var h = NewWindowRequested; if (h != null) h(this, args);
                        if (!args.Handled) return;
                        // a handled request leaves no second window open
                        lock (_popups) {
                            if (_popups.Count == 0) { _popupsToClose++; return; }
                            foreach (string id in _popups) SendBrowser("Target.closeTarget", new { targetId = id });
                            _popups.Clear();
                        }
                    });
                    break;
                case "Runtime.bindingCalled":
                    if ((string)p["name"] != Binding) return;
                    var msg = DevTools.Json.DeserializeObject((string)p["payload"]) as Dictionary<string, object>;
                    int context = Convert.ToInt32(p["executionContextId"]);
                    if (msg == null) return;
                    if ((string)msg["k"] == "msg") {
                        var e = new CoreWebView2WebMessageReceivedEventArgs((string)msg["src"], (string)msg["json"]);
                        OnUi(() => { var h = WebMessageReceived; if (h != null) h(this, e); });
                    } else OnUi(() => CallHostObject(msg, context));
                    break;
            }
        }

        void CallHostObject(Dictionary<string, object> msg, int context)
        {
            bool ok = false; object value;
            try {
                object target;
                if (!_hostObjects.TryGetValue((string)msg["obj"], out target)) throw new InvalidOperationException("没有这个宿主对象：" + msg["obj"]);
                object[] args = (object[])msg["a"];
                MethodInfo method = null;
                foreach (MethodInfo m in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                    if (m.Name == (string)msg["m"] && m.GetParameters().Length == args.Length) method = m;
                if (method == null) throw new MissingMethodException((string)msg["obj"], (string)msg["m"]);
                ParameterInfo[] ps = method.GetParameters();
                for (int i = 0; i < args.Length; i++)
                    if (args[i] != null) args[i] = Convert.ChangeType(args[i], ps[i].ParameterType, System.Globalization.CultureInfo.InvariantCulture);
                value = method.Invoke(target, args);
                ok = true;
            } catch (TargetInvocationException ex) {
                value = ex.InnerException.Message;
            } catch (Exception ex) {
                value = ex.Message;
            }
            Send("Runtime.evaluate", new {
                expression = "window.chrome.webview.__done(" + msg["id"] + ", " + (ok ? "true" : "false") + ", " + DevTools.Json.Serialize(value) + ")",
                contextId = context
            });
        }

        static CoreWebView2WebErrorStatus ErrorStatus(string errorText)
        {
            switch (errorText) {
                case "net::ERR_CONNECTION_REFUSED": return CoreWebView2WebErrorStatus.CannotConnect;
                case "net::ERR_NAME_NOT_RESOLVED": return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case "net::ERR_CONNECTION_RESET": return CoreWebView2WebErrorStatus.ConnectionReset;
                case "net::ERR_TIMED_OUT": return CoreWebView2WebErrorStatus.Timeout;
                case "net::ERR_ABORTED": return CoreWebView2WebErrorStatus.OperationCanceled;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }
    }

    public class CoreWebView2CreationProperties
    {
        /// <summary>
        /// WebView2's creation properties also carry further settings, such as the browser
        /// executable folder and language; this stub has only the user data folder.
        /// </summary>
        public string UserDataFolder { get; set; }
    }

    public class CoreWebView2CookieManager
    {
        readonly CoreWebView2 _core;
        internal CoreWebView2CookieManager(CoreWebView2 core) { _core = core; }

        public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path)
        {
            return new CoreWebView2Cookie { Name = name, Value = value, Domain = domain, Path = path };
        }

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            var p = new Dictionary<string, object>();
            p["name"] = cookie.Name; p["value"] = cookie.Value; p["domain"] = cookie.Domain; p["path"] = cookie.Path;
            p["httpOnly"] = cookie.IsHttpOnly; p["secure"] = cookie.IsSecure;
            p["sameSite"] = cookie.SameSite.ToString();
            if (cookie.Expires > DateTime.MinValue) p["expires"] = (cookie.Expires.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
            _core.Call("Network.setCookie", p);
        }
    }

    public class CoreWebView2Cookie
    {
        /// <summary>
        /// These are internal fields here, while WebView2's cookie exposes Name, Value, Domain and
        /// Path as public properties.
        /// </summary>
        internal string Name, Value, Domain, Path;
        public bool IsHttpOnly { get; set; }
        public bool IsSecure { get; set; }
        public DateTime Expires { get; set; }
        public CoreWebView2CookieSameSiteKind SameSite { get; set; }
    }

    public enum CoreWebView2CookieSameSiteKind { None, Lax, Strict }

    /// <summary>
    /// Only six of WebView2's error statuses exist here, and their numeric values differ from those
    /// of the real enum.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, HostNameNotResolved, ConnectionReset, OperationCanceled }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs(Exception error) { InitializationException = error; }
        public bool IsSuccess { get { return InitializationException == null; } }
        public Exception InitializationException { get; private set; }
    }

    /// <summary>
    /// WebView2's args also offer TryGetWebMessageAsString; this stub gives only Source and the
    /// JSON text.
    /// </summary>
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status) { IsSuccess = ok; WebErrorStatus = status; }
        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    /// <summary>
    /// This stub's args carry only the URI, with no Cancel, and are raised through BeginInvoke
    /// after chromium has already started navigating, so a handler can't stop the navigation as it
    /// can in WebView2.
    /// </summary>
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        /// <summary>
        /// In WebView2, setting Handled opens no new window. Here chromium has already opened the
        /// popup, which is closed afterwards, or closed as soon as it appears if it comes later.
        /// </summary>
        public bool Handled { get; set; }
    }
}
