/*
 * Wraps JSON POST calls to the server's client_api.php endpoint. Call serializes a parameter
 * dictionary, attaches the session token, and passes the reply text to Parse, which accepts only a
 * top-level JSON object. A family of static readers then pulls typed fields out of those loosely
 * typed dictionaries, falling back to defaults instead of throwing. Login builds the sign-in
 * request with this machine's identity, the free space on the output drive and whether an ffmpeg
 * executable can be found, and keeps the returned token on the instance for later calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace VideoSplicerClient
{
    // 与服务器 client_api.php 通信封装（无第三方 JSON 依赖）
    public class Api
    {
        public string BaseUrl;
        /// <summary>
        /// One serializer is shared by every instance and configured once in the static
        /// constructor.
        /// </summary>
        static JavaScriptSerializer _ser;
        static Api() {
            _ser = new JavaScriptSerializer();
            // Raises the JSON length limit to 32 MB so large replies still deserialize; any
            // failure here is swallowed so the type still initializes.
            try { _ser.MaxJsonLength = 32 * 1024 * 1024; } catch {}
            // OR-ing adds TLS 1.2 to the protocols already enabled rather than replacing them; the
            // connection limit below applies process-wide.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch {}
            ServicePointManager.DefaultConnectionLimit = 8;
        }
        /// <summary>
        /// Empty means not signed in; Login fills it, and Call then sends it both in the body and
        /// as the X-Token header.
        /// </summary>
        public string Token = "";

        /// <summary>
        /// Trailing slashes are trimmed so appending "/client_api.php" never yields a double slash;
        /// null becomes an empty base.
        /// </summary>
        public Api(string baseUrl) { BaseUrl = (baseUrl ?? "").TrimEnd('/'); }

        // 调用 action，返回解析后的字典（对象）
        public Dictionary<string, object> Call(string action, Dictionary<string, object> data)
        {
            if (data == null) data = new Dictionary<string, object>();
            // A token already present in data wins; the caller's dictionary is modified in place.
            if (Token != "" && !data.ContainsKey("token")) data["token"] = Token;
            string url = BaseUrl + "/client_api.php?action=" + action;
            string body = _ser.Serialize(data);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Timeout = 30000; req.ReadWriteTimeout = 30000; req.Proxy = null;
            if (Token != "") req.Headers["X-Token"] = Token;
            byte[] buf = Encoding.UTF8.GetBytes(body);
            // Length is the UTF-8 byte count, not the character count: a single Chinese character
            // such as 名 takes 3 bytes.
            req.ContentLength = buf.Length;
            using (Stream s = req.GetRequestStream()) { s.Write(buf, 0, buf.Length); s.Flush(); }

            string txt;
            // GetResponse throws WebException on error status codes, so error bodies never reach
            // Parse and the exception goes to the caller.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                txt = sr.ReadToEnd();
            return Parse(txt);
        }

        public static Dictionary<string, object> Parse(string json)
        {
            if (string.IsNullOrEmpty(json)) throw new Exception("服务器返回为空");
            object o;
            try { o = _ser.DeserializeObject(json); }
            catch (Exception ex) { throw new Exception("服务器返回格式异常：" + json.Substring(0, Math.Min(200, json.Length)) + " (" + ex.Message + ")"); }
            // A JSON array or scalar deserializes to something other than a dictionary and is
            // rejected here, so callers always receive an object.
            var d = o as Dictionary<string, object>;
            if (d == null) throw new Exception("服务器返回格式异常");
            return d;
        }

        // ---- 取值辅助 ----
        public static string Str(Dictionary<string, object> d, string key, string def = "")
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return def;
            return Convert.ToString(d[key]);
        }
        public static int Int(Dictionary<string, object> d, string key, int def = 0)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return def;
            // Going through a string accepts both 42 and "42"; values like 3.5 or "abc" return
            // def.
            int v; return int.TryParse(Convert.ToString(d[key]), out v) ? v : def;
        }
        public static bool Bool(Dictionary<string, object> d, string key, bool def = false)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return def;
            object v = d[key];
            // JSON true, the number 1, the string "1" and "true" in any case give true; everything
            // else gives false.
            if (v is bool) return (bool)v;
            string s = Convert.ToString(v);
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        public static ArrayList Arr(Dictionary<string, object> d, string key)
        {
            ArrayList a = new ArrayList();
            if (d == null || !d.ContainsKey(key) || d[key] == null) return a;
            object v = d[key];
            // Arrays deserialize as object[] and are copied; an existing ArrayList is returned as
            // is, and strings are excluded because they enumerate as characters.
            if (v is object[]) { a.AddRange((object[])v); return a; }
            if (v is ArrayList) return (ArrayList)v;
            if (v is IEnumerable && !(v is string)) { foreach (object o in (IEnumerable)v) a.Add(o); }
            return a;
        }
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return null;
            // Returns null both for a missing key and for a value that is not a JSON object.
            return d[key] as Dictionary<string, object>;
        }
        public static Dictionary<string, object> ToDict(object o) { return o as Dictionary<string, object>; }

        // ---- 业务快捷 ----
        public Dictionary<string, object> Login(ClientConfig cfg, string name, string password)
        {
            var p = new Dictionary<string, object>();
            p["name"] = name; p["password"] = password;
            FillMachine(p, cfg);
            var r = Call("login", p);
            // The token is replaced only on ok with a non-empty token, so a failed login keeps the
            // previous one.
            if (Bool(r, "ok", false) && Str(r, "token", "") != "") Token = Str(r, "token", "");
            return r;
        }
        public static void FillMachine(Dictionary<string, object> p, ClientConfig cfg)
        {
            p["machine_name"] = cfg.MachineName;
            p["machine_code"] = cfg.MachineCode;
            p["version"] = UpdateManager.CurrentVersion;
            p["output_root"] = cfg.OutputRoot;
            // Free space is measured on the root drive of OutputRoot; an invalid path or
            // unavailable drive reports 0.
            try { DriveInfo di = new DriveInfo(Path.GetPathRoot(cfg.OutputRoot)); p["free_bytes"] = di.AvailableFreeSpace; } catch { p["free_bytes"] = 0; }
            p["ffmpeg_ok"] = (CheckFfmpeg(cfg) ? 1 : 0);
        }

        // 查找 ffmpeg：客户端目录 / 其子目录 / PATH
        public static string FindFfmpeg()
        {
            // 1) 客户端本地版本：始终优先
            string local = UpdateManager.LocalFfmpegPath;
            if (File.Exists(local)) return local;

            // 2) 客户端目录及其子目录
            string dir = ClientConfig.ExeDir;
            string[] cands = new string[] {
                Path.Combine(dir, "ffmpeg.exe"),
                Path.Combine(dir, "ffmpeg\\ffmpeg.exe"),
                Path.Combine(dir, "ffmpeg\\bin\\ffmpeg.exe"),
                Path.Combine(dir, "tools\\ffmpeg.exe"),
                Path.Combine(dir, "tools\\ffmpeg\\bin\\ffmpeg.exe")
            };
            foreach (string c in cands) if (File.Exists(c)) return c;
            // PATH entries are split on ';' with blanks skipped; entries that make Path.Combine
            // throw are skipped by the catch. An empty string means nothing was found.
            foreach (string p in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';')) {
                if (p.Trim().Length == 0) continue;
                try { string c = Path.Combine(p.Trim(), "ffmpeg.exe"); if (File.Exists(c)) return c; } catch {}
            }
            return "";
        }
        public static bool CheckFfmpeg(ClientConfig cfg) { return FindFfmpeg() != ""; }
    }
}
