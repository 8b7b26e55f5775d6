/*
 * Stand-in for the Edge WebView2 runtime (not available on Linux/Mono): starts Debian's chromium as
 * a --app window with the DevTools protocol on a free local port, and keeps one WebSocket to it.
 * Commands are sent with Send; replies complete their task, events go to EventReceived on the
 * reader thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class DevTools : IDisposable
    {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        readonly Process _proc;
        readonly ClientWebSocket _ws = new ClientWebSocket();
        readonly object _sendLock = new object();
        readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> _pending =
            new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        int _nextId;

        /// <summary>method, sessionId, params of every protocol event; raised on the reader thread.</summary>
        public event Action<string, string, Dictionary<string, object>> EventReceived;

        DevTools(Process proc) { _proc = proc; }

        /// <summary>
        /// Each call starts a separate chromium process on the given profile, whereas WebView2
        /// controls created with the same environment and user data folder share one browser
        /// process.
        /// </summary>
        public static DevTools Start(string userDataFolder, Rectangle bounds)
        {
            string args = "--no-sandbox --test-type --no-first-run --no-default-browser-check --disable-gpu --disable-dev-shm-usage --lang=zh-CN --disable-features=Translate" +
                " --disable-background-networking --disable-component-update --disable-sync --password-store=basic" +
                " --remote-debugging-port=0 --user-data-dir=\"" + userDataFolder + "\"" +
                string.Format(" --window-position={0},{1} --window-size={2},{3}", bounds.X, bounds.Y, Math.Max(bounds.Width, 100), Math.Max(bounds.Height, 100)) +
                " --app=data:text/html,";
            ProcessStartInfo psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("WEBVIEW2_CHROMIUM") ?? "chromium", args);
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true; psi.RedirectStandardOutput = true;
            Process p = Process.Start(psi);
            var endpoint = new TaskCompletionSource<string>();
            // chromium writes to stderr all the time, so both pipes are read until it exits
            p.ErrorDataReceived += (s, e) => {
                if (e.Data == null) { endpoint.TrySetException(new IOException("chromium 已退出")); return; }
                int i = e.Data.IndexOf("DevTools listening on ", StringComparison.Ordinal);
                if (i >= 0) endpoint.TrySetResult(e.Data.Substring(i + 22).Trim());
            };
            p.OutputDataReceived += (s, e) => { };
            p.BeginErrorReadLine(); p.BeginOutputReadLine();
            DevTools dt = new DevTools(p);
            try {
                if (!endpoint.Task.Wait(30000)) throw new TimeoutException("chromium 没有打开调试端口");
                dt._ws.Options.KeepAliveInterval = TimeSpan.Zero;
                dt._ws.ConnectAsync(new Uri(endpoint.Task.Result), CancellationToken.None).Wait(15000);
                if (dt._ws.State != WebSocketState.Open) throw new IOException("连不上 chromium 调试端口");
            } catch (AggregateException ex) {
                dt.Dispose(); throw ex.InnerException;
            } catch {
                dt.Dispose(); throw;
            }
            Thread reader = new Thread(dt.ReadLoop);
            reader.IsBackground = true;
            reader.Start();
            return dt;
        }

        public Task<Dictionary<string, object>> Send(string method, object parameters, string sessionId = null)
        {
            var tcs = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            var msg = new Dictionary<string, object>();
            lock (_pending) { msg["id"] = ++_nextId; _pending[_nextId] = tcs; }
            msg["method"] = method;
            msg["params"] = parameters ?? new Dictionary<string, object>();
            if (sessionId != null) msg["sessionId"] = sessionId;
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(msg));
            try {
                // ClientWebSocket allows one send at a time
                lock (_sendLock) _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            } catch (Exception ex) {
                lock (_pending) _pending.Remove((int)msg["id"]);
                tcs.TrySetException(ex);
            }
            return tcs.Task;
        }

        /// <summary>Send and wait for the reply; a protocol error becomes an exception.</summary>
        public Dictionary<string, object> Call(string method, object parameters, string sessionId = null, int timeoutMs = 15000)
        {
            Task<Dictionary<string, object>> t = Send(method, parameters, sessionId);
            try { if (!t.Wait(timeoutMs)) throw new TimeoutException(method + " 超时"); }
            catch (AggregateException ex) { throw ex.InnerException; }
            return t.Result;
        }

        void ReadLoop()
        {
            byte[] buf = new byte[1 << 16];
            MemoryStream ms = new MemoryStream();
            try {
                while (_ws.State == WebSocketState.Open) {
                    WebSocketReceiveResult r = _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).GetAwaiter().GetResult();
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    ms.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    ms.SetLength(0);
                    Dispatch(Json.DeserializeObject(text) as Dictionary<string, object>);
                }
            } catch { }
            lock (_pending) {
                foreach (var t in _pending.Values) t.TrySetException(new IOException("chromium 连接已断开"));
                _pending.Clear();
            }
        }

        void Dispatch(Dictionary<string, object> msg)
        {
            if (msg == null) return;
            if (msg.ContainsKey("id")) {
                TaskCompletionSource<Dictionary<string, object>> tcs;
                int id = Convert.ToInt32(msg["id"]);
                lock (_pending) { if (!_pending.TryGetValue(id, out tcs)) return; _pending.Remove(id); }
                var err = msg.ContainsKey("error") ? msg["error"] as Dictionary<string, object> : null;
                if (err != null) tcs.TrySetException(new InvalidOperationException(Convert.ToString(err["message"])));
                else tcs.TrySetResult((msg.ContainsKey("result") ? msg["result"] : null) as Dictionary<string, object> ?? new Dictionary<string, object>());
                return;
            }
            var handler = EventReceived;
            if (handler == null || !msg.ContainsKey("method")) return;
            try {
                handler(Convert.ToString(msg["method"]), msg.ContainsKey("sessionId") ? Convert.ToString(msg["sessionId"]) : null,
                    (msg.ContainsKey("params") ? msg["params"] : null) as Dictionary<string, object> ?? new Dictionary<string, object>());
            } catch { }
        }

        /// <summary>Asks chromium to close (so the profile is saved), then makes sure the process is gone.</summary>
        public void Dispose()
        {
            try { if (_ws.State == WebSocketState.Open) Call("Browser.close", null, null, 3000); } catch { }
            try { if (!_proc.WaitForExit(5000)) { _proc.Kill(); _proc.WaitForExit(5000); } } catch { }
            try { _ws.Dispose(); } catch { }
        }
    }
}
