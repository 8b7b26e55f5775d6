/*
 * Loads and saves the client's key=value settings file beside the executable and derives a machine
 * identity. Load starts from computed defaults, overlays values from client.ini, then forces the
 * machine name and code back to the computed ones if the stored code does not match, saving at
 * once in that case. It fills remaining blanks, derives temp and cache folders under the output
 * folder, and copies those paths and the cache limit into static fields read globally, so Load
 * must run before those statics are relied on. Save rewrites the whole file from the instance
 * fields.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace VideoSplicerClient
{
    // 本地配置（与客户端 exe 放在同一目录的 client.ini）
    public class ClientConfig
    {
        public string Server = "https://video-server.example";
        public string UserName = "";
        public string Token = "";
        public string OutputRoot = "";
        public string MachineName = "";
        public string MachineCode = "";
        /// <summary>
        /// Set only by Load when the stored code differs from the computed one; it triggers an
        /// immediate save.
        /// </summary>
        public bool MachineIdentityRefreshed;
        public string TmpRoot = "";        // 临时文件目录
        public string CacheRoot = "";      // 缓存目录（默认 成片目录\_素材缓存，可在 client.ini 改）
        public int CacheMaxMB = 1024;      // 缓存上限（MB），0/小于 100 时取 1024
        public bool AutoStart = true;
        public bool AutoLogin = true;

        public int DpiScale;

        public static string TmpRootOverride = "";
        public static string CacheRootOverride = "";
        /// <summary>
        /// Defaults to 1024 MB, which is 1073741824 bytes, until Load overwrites it.
        /// </summary>
        public static long CacheMaxBytes = 1024L * 1024L * 1024L;

        public static string ExeDir { get { return Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath); } }
        public static string IniPath { get { return Path.Combine(ExeDir, "client.ini"); } }

        public static string DefaultOutputRoot()
        {
            try {
                // Picks the fixed D drive if ready; if none, or drive enumeration throws, the
                // folder goes under the user's Documents.
                foreach (DriveInfo d in DriveInfo.GetDrives())
                    if (d.DriveType == DriveType.Fixed && d.Name.StartsWith("D", StringComparison.OrdinalIgnoreCase) && d.IsReady)
                        return "D:\\色选机成片";
            } catch {}
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "色选机成片");
        }

        public static ClientConfig Load()
        {
            ClientConfig c = new ClientConfig();
            string name = Environment.MachineName;
            // Computed before reading the file so the stored value can be compared against it.
            string code = BuildMachineCode();
            c.OutputRoot = DefaultOutputRoot();
            c.MachineName = name;
            c.MachineCode = code;
            try {
                if (File.Exists(IniPath)) {
                    foreach (string line in File.ReadAllLines(IniPath, Encoding.UTF8)) {
                        string t = line.Trim();
                        // Lines starting with '#' or ';' are comments; lines lacking '=' or
                        // starting with it are skipped, and splitting at the first '=' lets values
                        // contain '='.
                        if (t.Length == 0 || t.StartsWith("#") || t.StartsWith(";")) continue;
                        int i = t.IndexOf('=');
                        if (i <= 0) continue;
                        string k = t.Substring(0, i).Trim(), v = t.Substring(i + 1).Trim();
                        // Keys are case-sensitive, unknown keys are ignored, and a repeated key
                        // overwrites the earlier value.
                        switch (k) {
                            case "server": c.Server = v.TrimEnd('/'); break;
                            case "user": c.UserName = v; break;
                            case "token": c.Token = v; break;
                            case "output_root": if (v.Length > 0) c.OutputRoot = v; break;
                            case "tmp_root": c.TmpRoot = v; break;
                            case "cache_root": c.CacheRoot = v; break;
                            // Values below 100 are ignored: cache_max_mb=50 leaves 1024, while
                            // 2048 is kept.
                            case "cache_max_mb": int mb; if (int.TryParse(v, out mb) && mb >= 100) c.CacheMaxMB = mb; break;
                            case "machine_name": if (v.Length > 0) c.MachineName = v; break;
                            case "machine_code": if (v.Length > 0) c.MachineCode = v; break;
                            // Only exactly "1" enables; "true" or "yes" disable.
                            case "auto_start": c.AutoStart = (v == "1"); break;
                            case "auto_login": c.AutoLogin = (v == "1"); break;
                        }
                    }
                }
            } catch {}
            // A stored code that differs from this machine's computed code, ignoring case, is
            // discarded along with the stored name.
            if (!string.Equals(c.MachineCode, code, StringComparison.OrdinalIgnoreCase)) {
                c.MachineName = name;
                c.MachineCode = code;
                c.MachineIdentityRefreshed = true;
            }
            if (string.IsNullOrEmpty(c.Server)) c.Server = "https://video-server.example";
            if (string.IsNullOrEmpty(c.OutputRoot)) c.OutputRoot = DefaultOutputRoot();
            if (string.IsNullOrEmpty(c.MachineName)) c.MachineName = Environment.MachineName;
            if (string.IsNullOrEmpty(c.MachineCode)) c.MachineCode = BuildMachineCode();
            // For OutputRoot "D:\X" this gives "D:\X\_tmp"; the try covers Path.Combine throwing
            // on invalid path characters.
            if (string.IsNullOrEmpty(c.TmpRoot)) { try { c.TmpRoot = Path.Combine(c.OutputRoot, "_tmp"); } catch {} }
            if (string.IsNullOrEmpty(c.CacheRoot)) { try { c.CacheRoot = Path.Combine(c.OutputRoot, "_素材缓存"); } catch {} }
            if (c.CacheMaxMB <= 0) c.CacheMaxMB = 1024;
            // 推送给全局路径/缓存（静态字段）
            TmpRootOverride = c.TmpRoot; CacheRootOverride = c.CacheRoot; CacheMaxBytes = (long)c.CacheMaxMB * 1024L * 1024L;
            if (c.MachineIdentityRefreshed) c.Save();
            return c;
        }

        /// <summary>
        /// Rewrites every setting, dropping hand-written comments and order, as UTF-8 without a
        /// BOM; write errors are silently ignored.
        /// </summary>
        public void Save()
        {
            try {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# 色选机成片客户端配置（可手动编辑）");
                sb.AppendLine("server=" + Server);
                sb.AppendLine("user=" + UserName);
                sb.AppendLine("token=" + Token);
                sb.AppendLine("output_root=" + OutputRoot);
                sb.AppendLine("tmp_root=" + TmpRoot);
                sb.AppendLine("cache_root=" + CacheRoot);
                sb.AppendLine("cache_max_mb=" + CacheMaxMB);
                sb.AppendLine("machine_name=" + MachineName);
                sb.AppendLine("machine_code=" + MachineCode);
                sb.AppendLine("auto_start=" + (AutoStart ? "1" : "0"));
                sb.AppendLine("auto_login=" + (AutoLogin ? "1" : "0"));
                File.WriteAllText(IniPath, sb.ToString(), new UTF8Encoding(false));
            } catch {}
        }

        /// <summary>
        /// The basis is the machine name plus the MAC of the first Ethernet or Wi-Fi adapter with a
        /// non-zero address, hashed with MD5 and written as lowercase hex.
        /// </summary>
        public static string BuildMachineCode()
        {
            string basis = Environment.MachineName;
            try {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) {
                        string mac = n.GetPhysicalAddress().ToString();
                        if (!string.IsNullOrEmpty(mac) && mac != "000000000000") { basis += "|" + mac; break; }
                    }
            } catch {}
            using (MD5 md5 = MD5.Create()) {
                byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(basis));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                // MD5 gives 16 bytes, i.e. 32 hex characters, so the substring keeps the whole
                // digest.
                return sb.ToString().Substring(0, 32);
            }
        }
    }
}
