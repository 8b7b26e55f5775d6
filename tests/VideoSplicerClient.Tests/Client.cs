/*
 * Starts the built client as its own mono process in a fresh folder and drives it from outside.
 * The constructor copies the build output, links ffmpeg beside it and writes client.ini with an
 * output_root inside that folder. Start launches the client with XDG_DATA_HOME pointed into the
 * same folder, and tests then poll run.log or attach to a browser page. Page sends one DevTools
 * command at a time over a WebSocket and reads messages until the reply carrying its id arrives.
 * Dispose kills the client and every process whose command line names the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace VideoSplicerClient.Tests
{
    /// <summary>
    /// VideoSplicerClient.exe started the way a user starts it, from its own folder (a copy of the
    /// build output with ffmpeg.exe beside it and a client.ini), with per-user folders in that folder.
    /// </summary>
    internal sealed class Client : IDisposable
    {
        /// <summary>
        /// Each Client gets a new temp folder with a random suffix, so the files it copies and the
        /// outputs it checks are its own.
        /// </summary>
        public readonly string Dir = Tools.NewDir("client");
        private Process _process;

        public Client(string ini)
        {
            // Only the assemblies, .config files and the executable are copied. File.Copy does not
            // overwrite, which is harmless here because the folder starts empty.
            foreach (string f in Directory.GetFiles(Path.Combine(Repo.Root, "bin", "Debug", "net48")))
                if (f.EndsWith(".dll") || f.EndsWith("VideoSplicerClient.exe") || f.EndsWith(".config")) File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
            // A symbolic link lets the client find ffmpeg.exe beside itself. Tools.Run throws if
            // ln exits with an error.
            Tools.Run("ln", "-s \"" + Tools.FfmpegPath + "\" \"" + Path.Combine(Dir, "ffmpeg.exe") + "\"");
            // output_root is appended after the caller's settings, so rendered videos land under
            // Dir/out, where the tests look for them.
            File.WriteAllText(Path.Combine(Dir, "client.ini"), ini + "\noutput_root=" + Path.Combine(Dir, "out") + "\n");
        }

        /// <summary>
        /// Returns an empty string until the client creates its log, so Contains checks made while
        /// polling just fail instead of throwing.
        /// </summary>
        public string RunLog { get { string f = Path.Combine(Dir, "run.log"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }
        /// <summary>
        /// Read fresh on each access, so a test sees whatever the client has saved since it
        /// started.
        /// </summary>
        public string Ini { get { return File.ReadAllText(Path.Combine(Dir, "client.ini")); } }

        public Client Start()
        {
            var psi = new ProcessStartInfo("mono", "VideoSplicerClient.exe");
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Dir;
            // Per-user folders of the client go under Dir/home, away from the profile of the user
            // running the tests.
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Dir, "home");
            _process = Process.Start(psi);
            return this;
        }

        /// <summary>Waits until a condition holds, polling every half second.</summary>
        public static bool Wait(Func<bool> done, int seconds)
        {
            // The loop checks, then sleeps 500 ms, until the deadline. With seconds = 1 that is
            // about two checks.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(500))
                if (done()) return true;
            // One last check after the deadline, so a condition met during the final sleep still
            // counts.
            return done();
        }

        public void WaitLog(string text, int seconds)
        {
            // The timeout message carries the whole log, so a failing test shows what the client
            // did get to.
            if (!Wait(() => RunLog.Contains(text), seconds)) throw new TimeoutException("run.log lacks " + text + ":\n" + RunLog);
        }

        /// <summary>The page shown in the client's browser (webview2-data), driven through DevTools.</summary>
        public Page Page(string urlPart)
        {
            // The browser writes its debugging port on the first line of this file inside the
            // profile folder.
            string file = Path.Combine(Dir, "webview2-data", "DevToolsActivePort");
            Page page = null;
            Wait(() =>
            {
                if (!File.Exists(file)) return false;
                string port = File.ReadAllLines(file)[0];
                // /json/list returns an array of targets, each a dictionary with type, url and
                // webSocketDebuggerUrl.
                var list = (object[])new JavaScriptSerializer().DeserializeObject(new WebClient { Encoding = Encoding.UTF8 }.DownloadString("http://127.0.0.1:" + port + "/json/list"));
                foreach (Dictionary<string, object> t in list)
                    if ((string)t["type"] == "page" && ((string)t["url"]).Contains(urlPart)) { page = new Page((string)t["webSocketDebuggerUrl"]); return true; }
                return false;
            }, 60);
            // The result of Wait is not checked here; a page that is still null after 60 s means
            // no matching target appeared.
            if (page == null) throw new TimeoutException("no page " + urlPart);
            return page;
        }

        public void Dispose()
        {
            // The catch covers a client that was never started (_process null) or has already
            // exited.
            try { _process.Kill(); _process.WaitForExit(5000); } catch { }
            // the browser the client started (its profile is in this folder)
            try { Process.Start("pkill", "-f \"" + Dir + "\"").WaitForExit(); } catch { }
        }
    }

    /// <summary>One page over the DevTools protocol: evaluate JavaScript, choose files for an input.</summary>
    internal sealed class Page : IDisposable
    {
        /// <summary>
        /// One socket per page. Call sends and reads on it synchronously, so there is one request
        /// in flight at a time.
        /// </summary>
        private readonly ClientWebSocket _ws = new ClientWebSocket();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Counts upward from 1, so each reply can be matched to the request that produced it.
        /// </summary>
        private int _id;

        public Page(string url) { _ws.ConnectAsync(new Uri(url), CancellationToken.None).Wait(); }

        public Dictionary<string, object> Call(string method, object args)
        {
            int id = ++_id;
            byte[] msg = Encoding.UTF8.GetBytes(_json.Serialize(new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", args } }));
            _ws.SendAsync(new ArraySegment<byte>(msg), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            // Messages larger than 64 KiB arrive over several receives; the inner loop joins them
            // in text.
            var buf = new byte[1 << 16];
            while (true)
            {
                var text = new MemoryStream();
                WebSocketReceiveResult r;
                do { r = _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result; text.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
                var reply = (Dictionary<string, object>)_json.DeserializeObject(Encoding.UTF8.GetString(text.ToArray()));
                // Events pushed by the browser have no id and are skipped, as are replies to other
                // ids. JavaScriptSerializer turns the small id number into an int, so the cast
                // holds.
                if (reply.ContainsKey("id") && (int)reply["id"] == id) return reply;
            }
        }

        /// <summary>The value of a JavaScript expression (promises awaited).</summary>
        public object Eval(string js)
        {
            // returnByValue makes objects come back as JSON values rather than remote references,
            // and awaitPromise waits for a returned promise to settle.
            var r = (Dictionary<string, object>)Call("Runtime.evaluate", new { expression = js, awaitPromise = true, returnByValue = true })["result"];
            // An expression that yields undefined has no value key, so the caller gets null.
            return ((Dictionary<string, object>)r["result"]).ContainsKey("value") ? ((Dictionary<string, object>)r["result"])["value"] : null;
        }

        public void ChooseFile(string selector, string file)
        {
            // querySelector needs a node id to search from, so the document root is fetched first.
            var doc = (Dictionary<string, object>)((Dictionary<string, object>)Call("DOM.getDocument", new { })["result"])["root"];
            var q = (Dictionary<string, object>)Call("DOM.querySelector", new { nodeId = doc["nodeId"], selector = selector })["result"];
            Call("DOM.setFileInputFiles", new { nodeId = q["nodeId"], files = new[] { file } });
        }

        /// <summary>
        /// Errors on closing are ignored so that Dispose cannot hide the test's own failure.
        /// </summary>
        public void Dispose() { try { _ws.Dispose(); } catch { } }
    }
}
