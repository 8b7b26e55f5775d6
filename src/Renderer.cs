/*
 * Renders one promotional video entirely on the local machine by driving an external ffmpeg
 * executable. Run is the pipeline. It resolves each remote asset through EnsureLocal, a hash-named
 * disk cache filled by Download, and transcodes every clip to the target canvas with its own text
 * overlay. It joins the clips by stream copy or through a transition filter graph, then optionally
 * burns global text, mixes audio, burns voice-over subtitles, embeds a cover frame and copies the
 * result out. Plain text becomes drawtext filters and animated or template text becomes an ASS
 * script for libass; both share the same layout helpers. Every ffmpeg call goes through Exec,
 * which, like Download, records its process or request under _cancelLock so that Cancel can stop
 * it from another thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace VideoSplicerClient
{
    /// <summary>
    /// 本机合成引擎：下载方案中的每段素材，按目标参数转码后拼接
    /// （可选背景图铺底 + 逐段原声）→ 背景音乐合成 → 封面写入 → 存到本机文件夹。
    /// 所有活都在客户机做，画面/音质由本机的 ffmpeg 保证；下载只是从网盘取原料。
    /// </summary>
    public class Renderer
    {
        /// <summary>
        /// Receives diagnostic lines. The no-op default lets the code call Log without a null
        /// check; EnsureSaveDir still guards in case a caller assigns null.
        /// </summary>
        public Action<string> Log = delegate { };
        public string FfmpegPath;
        /// <summary>
        /// AuthServerUrl and AuthToken work together in Download: the token is attached as a login
        /// cookie only when a download URL has the same host and a compatible port as this server
        /// URL, and is https itself when this server URL is.
        /// </summary>
        public string AuthServerUrl = "";
        public string AuthToken = "";
        /// <summary>
        /// Base address for fonts that are not Windows presets; DownloadFont uses either an f=
        /// query parameter or a path segment, depending on whether this address points at font.php.
        /// </summary>
        public string FontBaseUrl = "";
        /// <summary>
        /// Address of the JSON list of text templates read once by TplData; when empty, template
        /// texts find no style and produce no output.
        /// </summary>
        public string TplUrl = "";
        /// <summary>
        /// Optional progress callback taking a percentage and a message. Report passes -1 when only
        /// the message changes, and swallows any exception the handler throws.
        /// </summary>
        public Action<int, string> Progress;
        /// <summary>
        /// The template list is fetched lazily by TplData. _tplTried makes that happen at most once
        /// per Renderer, even when the fetch failed and left the dictionary empty.
        /// </summary>
        private Dictionary<string, TplStyle> _tplCache; private bool _tplTried;
        /// <summary>
        /// Sticky flag: Cancel sets it and nothing in this class resets it, so after one
        /// cancellation this Renderer refuses every later Exec and Download.
        /// </summary>
        private bool _cancelRequested;
        private readonly object _cancelLock = new object();
        /// <summary>
        /// The ffmpeg process and the HTTP request currently in flight, published under _cancelLock
        /// so that Cancel can abort whichever one is running. At most one of each is tracked at a
        /// time.
        /// </summary>
        private Process _activeProcess;
        private HttpWebRequest _activeRequest;

        /// <summary>
        /// Win32 hard-link creation. It gives a font file a second name, either an ASCII alias or
        /// an entry inside a fontsdir, without copying its bytes. Every caller falls back to
        /// File.Copy when it returns false, for example when the two paths are on different
        /// volumes.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateHardLink", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        /// <summary>
        /// Output canvas and frame rate used by every filter graph. SetTarget overwrites them. Run
        /// may also swap width and height for a portrait background image, and that swap stays in
        /// these fields after Run returns.
        /// </summary>
        private int TargetW = 1080, TargetH = 1920, TargetFps = 30;
        /// <summary>
        /// Quality settings passed to libx264 in every command that re-encodes video: transcoding,
        /// transitions, global text and subtitle burning.
        /// </summary>
        private int _crf = 20; private string _preset = "veryfast";

        /// <summary>
        /// Holds the stderr text of the last failed ffmpeg run (capped near 4000 characters) or the
        /// last exception message. Only failure paths write it and nothing clears it, so it can
        /// still hold text from an earlier step.
        /// </summary>
        public string LastError = "";

        /// <summary>
        /// Only the ffmpeg path is stored; whether that file exists is checked again on every Exec
        /// call rather than here.
        /// </summary>
        public Renderer(string ffmpegPath) { FfmpegPath = ffmpegPath; }

        /// <summary>
        /// May be called from another thread while Run is working. The flag and both references are
        /// read together under the lock, but the abort and kill happen outside it, so a slow Kill
        /// never blocks Exec or Download from updating their state. Exec and Download check the
        /// flag again right after publishing themselves, which covers a Cancel that lands just
        /// before they register.
        /// </summary>
        public void Cancel()
        {
            Process process; HttpWebRequest request;
            lock (_cancelLock)
            {
                _cancelRequested = true;
                process = _activeProcess; request = _activeRequest;
            }
            // Abort makes the blocked GetResponse or Read inside Download throw; its catch sees
            // the flag and returns an empty string instead of retrying.
            try { if (request != null) request.Abort(); } catch { }
            // Killing ffmpeg makes Exec's WaitForExit return with a non-zero exit code, so the
            // current step fails and Run unwinds through its usual cleanup. The 8-second wait
            // bounds how long Cancel itself blocks.
            try { if (process != null && !process.HasExited) { process.Kill(); process.WaitForExit(8000); } } catch { }
        }

        private bool IsCancellationRequested
        {
            // Read under the same lock as the writes, so a flag set on the UI thread is seen by
            // the rendering thread.
            get { lock (_cancelLock) return _cancelRequested; }
        }

        private void ClearActiveRequest(HttpWebRequest request)
        {
            // Clears the slot only if it still holds this exact request, so a finishing attempt
            // never erases a newer request registered by another download.
            lock (_cancelLock) { if (ReferenceEquals(_activeRequest, request)) _activeRequest = null; }
        }

        // ---------- 临时目录选择 ----------
        // 优先级：配置文件里的 TmpRoot 字段 → VS_TMP 环境变量 → %TEMP%\VideoSplicerClient →
        // C:\VideoSplicerCache（用户可能没有 %TEMP%）→ exe 所在目录（最后兜底）。
        public static string TempRoot()
        {
            // Each candidate is used only if it exists or can be created; any exception moves on
            // to the next candidate. The final fallback, the exe directory, is returned without
            // any check.
            string cfg = ClientConfig.TmpRootOverride;
            if (!string.IsNullOrEmpty(cfg))
            {
                try { if (!Directory.Exists(cfg)) Directory.CreateDirectory(cfg); return cfg; } catch { }
            }
            string env = Environment.GetEnvironmentVariable("VS_TMP");
            if (!string.IsNullOrEmpty(env))
            {
                try { if (!Directory.Exists(env)) Directory.CreateDirectory(env); return env; } catch { }
            }
            try
            {
                string p = Path.Combine(Path.GetTempPath(), "VideoSplicerClient");
                if (!Directory.Exists(p)) Directory.CreateDirectory(p);
                return p;
            }
            catch { }
            string d = @"C:\VideoSplicerCache";
            try
            {
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                return d;
            }
            catch { }
            return ClientConfig.ExeDir;
        }

        // ---------- 素材缓存 ----------
        // 网盘源文件的 URL 是稳定的，所以一条素材网上只下载一次、以后全部复用本地缓存——
        // 同一条素材在不同方案/不同批次之间都能复用。缓存目录默认在 %TEMP%，
        // 容量上限 CacheMaxBytes（默认 1GB），超出自动清最久没用的文件。
        public static string CacheRoot()
        {
            // A configured folder wins. Otherwise a fixed folder under %TEMP% is used, and as a
            // last resort a folder beside the exe. That last folder is not created here; CacheDir
            // creates it together with its subfolder.
            string userDir = ClientConfig.CacheRootOverride;
            if (!string.IsNullOrEmpty(userDir))
            {
                try { if (!Directory.Exists(userDir)) Directory.CreateDirectory(userDir); return userDir; } catch { }
            }
            // 默认放 %TEMP%，由我们自己做上限淘汰。
            try
            {
                string t = Path.Combine(Path.GetTempPath(), "VideoSplicerClient_cache");
                if (!Directory.Exists(t)) Directory.CreateDirectory(t);
                return t;
            }
            catch { }
            return Path.Combine(ClientConfig.ExeDir, "_素材缓存");
        }
        public static string CacheDir(string kind)
        {
            // An empty kind maps to the clips folder. Creation errors are ignored, so the caller
            // can get a path that does not exist and only fail later when writing into it.
            string p = Path.Combine(CacheRoot(), string.IsNullOrEmpty(kind) ? "clips" : kind);
            try { if (!Directory.Exists(p)) Directory.CreateDirectory(p); } catch { }
            return p;
        }
        /// <summary>
        /// 一个 URL 在缓存里的落盘路径：目录按素材类型（clips/audio/img/cover）分，
        /// 文件名 = URL 的 MD5 前缀 + 原文件名 + 原扩展名——同一条素材在不同
        /// 方案/批次之间都能复用；网盘 URL 自身稳定，缓存不会“过期失效”。
        /// </summary>
        public static string CachePath(string url, string kind)
        {
            // The query string is dropped before hashing, so URLs that differ only in their query
            // share one cache entry.
            string full = (url ?? "").Split('?')[0];
            string hashKey = full;
            // The tts.php endpoint is the exception: the whole URL, query included, is hashed,
            // because there the query is what tells one audio result from another. The extension
            // and readable name still come from the path without the query.
            if (full.EndsWith("/tts.php", StringComparison.OrdinalIgnoreCase)) hashKey = url ?? full;
            string ext = ExtOf(full);
            string baseName = "";
            try { baseName = Path.GetFileNameWithoutExtension(full); } catch { }
            baseName = SafeName(baseName);
            // The readable part is cut to 40 characters to keep paths short. Uniqueness rests on
            // the hash prefix, not on this name, so two URLs with the same long file name still
            // get different entries.
            if (baseName.Length > 40) baseName = baseName.Substring(0, 40);
            string hash;
            using (MD5 md5 = MD5.Create())
            {
                byte[] bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(hashKey));
                var sb = new StringBuilder();
                // Only the first 8 bytes of the MD5, which is 16 hex characters, are kept. For
                // example, a URL ending in /clip 01.mp4?x=1 becomes a file named with 16 hex
                // characters, then _clip 01.mp4, inside the clips folder.
                for (int i = 0; i < 8; i++) sb.Append(bytes[i].ToString("x2"));
                hash = sb.ToString();
            }
            // SafeName already turns null or empty into a placeholder, but a name made only of
            // spaces or dots comes back empty after trimming; this keeps the file name from
            // starting with a bare underscore.
            if (baseName.Length == 0) baseName = "m";
            return Path.Combine(CacheDir(kind), hash + "_" + baseName + ext);
        }
        private static string ExtOf(string url)
        {
            try
            {
                string u = (url ?? "").Split('?')[0];
                string e = Path.GetExtension(u);
                // Accepts an extension of 2 to 6 characters including the dot and lower-cases it,
                // so .MP4 and .mp4 share one cache name. No extension, or an odd one, becomes
                // .bin.
                if (!string.IsNullOrEmpty(e) && e.Length >= 2 && e.Length <= 6) return e.ToLowerInvariant();
            }
            catch { }
            return ".bin";
        }
        /// <summary>
        /// A file of 1 KB or less counts as absent, matching the minimum Download requires. A hit
        /// refreshes the write time, which TrimCacheOnce uses as its least-recently-used order.
        /// </summary>
        private static bool CacheHit(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                var fi = new FileInfo(path);
                if (fi.Length <= 1024) return false;
                // 触一下 LastWriteTime = LRU 标记（清理时优先删最久没用的）
                try { File.SetLastWriteTime(path, DateTime.Now); } catch { }
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// 拿到一个素材的本地路径：缓存命中直接返回（URL 是网盘稳定 URL，
        /// 只要本地文件在，就不再下载）；没命中才下载、落缓存、返回路径。
        /// 下载到 .part 再改名——杜绝“半截文件当缓存用”。
        /// </summary>
        public string EnsureLocal(string url, string kind, string label)
        {
            // A string without :// is taken to be a local path already and is returned untouched,
            // without checking that the file exists.
            if (string.IsNullOrEmpty(url)) return "";
            try { if (url.IndexOf("://", StringComparison.Ordinal) < 0) return url; } catch { }
            string local = CachePath(url, kind);
            if (CacheHit(local))
            {
                Log("复用本地素材缓存：" + Path.GetFileName(local));
                return local;
            }
            // The label appears in the progress message so the user can see which asset is being
            // fetched; the percentage stays -1 so the bar does not jump.
            Report(-1, (string.IsNullOrEmpty(label) ? "素材" : label) + "：本地没有，正在下载");
            Log("下载素材（存缓存，下次直接用）：" + Path.GetFileName(local));
            // A random suffix gives every call its own part file, so two downloads of the same URL
            // at once never write into one file, and a crash leaves only a .part that CacheHit
            // never matches.
            string part = local + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".part";
            string got = Download(url, part);
            // Download has already tried three times. The leftover part file is removed so an
            // incomplete download is never mistaken for a cached asset.
            if (got == "")
            {
                try { if (File.Exists(part)) File.Delete(part); } catch { }
                return "";
            }
            try
            {
                // The old file is deleted first because File.Move on .NET Framework fails when the
                // target exists. A file here is either one CacheHit rejected as 1 KB or smaller,
                // or one written meanwhile by another download. If the rename fails, the complete
                // part file is returned for this run, but it will not be found as cache later.
                if (File.Exists(local)) File.Delete(local);
                File.Move(part, local);
                return local;
            }
            catch { return part; }
        }
        /// <summary>
        /// Sums the sizes of every file under the cache root, including part files left by
        /// interrupted downloads; unreadable files are skipped rather than failing the total.
        /// </summary>
        public static long CacheBytes()
        {
            long total = 0;
            try
            {
                foreach (string f in Directory.GetFiles(CacheRoot(), "*.*", SearchOption.AllDirectories))
                {
                    try { total += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }
            return total;
        }
        public static int CacheCount()
        {
            // Counts every file under the cache root and returns 0 if the folder cannot be listed.
            try { return Directory.GetFiles(CacheRoot(), "*.*", SearchOption.AllDirectories).Length; } catch { return 0; }
        }
        /// <summary>
        /// Deletes every file under the cache root but leaves the folders. The return value counts
        /// only files actually removed, so locked files are skipped silently and not counted.
        /// </summary>
        public static int ClearCache()
        {
            int n = 0;
            try
            {
                foreach (string f in Directory.GetFiles(CacheRoot(), "*.*", SearchOption.AllDirectories))
                {
                    try { File.Delete(f); n++; } catch { }
                }
            }
            catch { }
            return n;
        }
        // 一次性的“超额清理”：每个进程跑一遍，超额就按 LastWrite 从老到新删，
        // 直到降到上限的 80%（留一些余量，免得下一条素材一下就又顶满）。
        private static void TrimCacheOnce()
        {
            // The static flag makes this run once per process, not once per Run. A non-positive
            // configured limit falls back to 1 GB.
            if (_cacheTrimmed) return; _cacheTrimmed = true;
            long budget = ClientConfig.CacheMaxBytes; if (budget <= 0) budget = 1024L * 1024 * 1024;   // 默认 1GB
            try
            {
                string root = CacheRoot();
                var all = new List<FileInfo>();
                long tot = 0;
                foreach (string f in Directory.GetFiles(root, "*.*", SearchOption.AllDirectories))
                {
                    try { var fi = new FileInfo(f); all.Add(fi); tot += fi.Length; } catch { }
                }
                if (tot <= budget) return;
                // Oldest write time first. Because CacheHit refreshes the write time on each
                // reuse, this deletes the assets unused for the longest time.
                all.Sort((a, b) => a.LastWriteTime.CompareTo(b.LastWriteTime));   // 最旧在前
                // Trimming continues down to 80% of the budget. With the 1 GB default it starts
                // only above 1,073,741,824 bytes and stops at or below 858,993,459 bytes. Files
                // that cannot be deleted are skipped and their size stays in the total.
                long target = (long)(budget * 0.8);
                foreach (FileInfo fi in all)
                {
                    if (tot <= target) break;
                    try { long sz = fi.Length; fi.Delete(); tot -= sz; } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the whole pipeline for one job. The result's Ok is true only at the very end; every
        /// failure sets Message, deletes the work folder and returns early. Progress runs 0–70
        /// across clip transcoding, then fixed steps: 72 join, 78 global text, 82–84 audio, 87
        /// subtitles, 88–91 cover, 92 save and 100 done.
        /// </summary>
        public RenderResult Run(RenderJob job, string outputRoot)
        {
            var res = new RenderResult();
            // Both housekeeping steps run only once per process. They run before this job creates
            // its own work folder, so the new folder is never a candidate for removal.
            CleanStaleOnce();                         // 一次清掉“上次异常退出”留下的临时目录
            TrimCacheOnce();                          // 缓存超出上限时清最旧的
            string temp = TempRoot();
            // The work folder name joins task id, sequence and a millisecond timestamp. For
            // example, task 12 sequence 3 gives t12_3_ followed by 17 digits, so parallel or
            // repeated renders never share a folder and CleanStaleOnce can judge leftovers by age.
            string work = Path.Combine(temp, string.Format("t{0}_{1}_{2}", job.TaskId, job.Seq, DateTime.Now.ToString("yyyyMMddHHmmssfff")));
            try { Directory.CreateDirectory(work); }
            catch (Exception e) { res.Message = "临时目录创建失败：" + e.Message; return res; }
            try
            {
                // Clip URLs drive the loop; ClipTexts and ClipEffects are matched to clips by
                // index and may be shorter than this list.
                int n = job.ClipUrls.Count;
                if (n == 0) { res.Message = "方案里没有素材"; return res; }

                var cleaned = new List<string>();
                var durs = new List<double>();

                // 背景图（可选）：下载到本机后铺在素材底下。
                string bgImage = "";
                // A background image is optional and its failure is not fatal: the clips are then
                // padded with black instead of laid over an image.
                if (!string.IsNullOrEmpty(job.BgImageUrl))
                {
                    Report(1, "准备背景图");
                    bgImage = EnsureLocal(job.BgImageUrl, "img", "背景图");
                    if (bgImage == "") { Log("背景图下载失败，本次改用纯黑底：" + job.BgImageUrl); }
                    else
                    {
                        // 竖版背景图而目标是横屏时，目标尺寸改为竖屏
                        try
                        {
                            // The image is opened only to read its size. The swap happens before
                            // any clip is transcoded, so every clip, the cover and all text layout
                            // use the same canvas. For example, a 1920×1080 target and a 1080×1920
                            // background give 1080×1920.
                            using (var im = System.Drawing.Image.FromFile(bgImage))
                            {
                                if (im.Height > im.Width && TargetH < TargetW)
                                {
                                    int a = TargetW; TargetW = TargetH; TargetH = a;
                                    Log(string.Format("目标尺寸按背景图改为竖屏 {0}×{1}", TargetW, TargetH));
                                }
                            }
                        }
                        catch { }
                    }
                }

                // 封面（可选）：图片随方案下发，先下载到本机再交给 ffmpeg。
                string coverImage = "";
                // Unlike the background, a cover that cannot be downloaded aborts the job, because
                // a cover was explicitly requested.
                if (!string.IsNullOrEmpty(job.CoverImageUrl))
                {
                    Report(1, "准备封面图片");
                    coverImage = EnsureLocal(job.CoverImageUrl, "cover", "封面图片");
                    if (coverImage == "") { res.Message = "封面图片下载失败"; Cleanup(work); return res; }
                }
                // Running sum of the probed durations of clips already transcoded. It gives each
                // section effect its start time on the joined timeline, before any transition
                // overlap is subtracted.
                double accumulatedSec = 0;
                // sectionEffects and sectionIndexes are filled together and stay parallel: entry k
                // of the second holds the clip index of entry k of the first, which the transition
                // shift below needs.
                var sectionEffects = new List<Tuple<SectionAudioEffect, string>>();
                var sectionIndexes = new List<int>();
                for (int i = 0; i < n; i++)
                {
                    string outp = Path.Combine(work, "c" + (i + 1).ToString("000") + ".mp4");
                    // 下载+转码阶段的进度占 0-70%。
                    int pct = (int)((i * 70.0) / n);
                    Report(pct, string.Format("转码第 {0}/{1} 段素材", i + 1, n));
                    // 先把远端素材拉到本机，转码只读本机文件。
                    string local = EnsureLocal(job.ClipUrls[i], "clips", string.Format("第 {0}/{1} 段", i + 1, n));
                    // A missing or null text list for a clip means no text, so ClipTexts may be
                    // shorter than ClipUrls.
                    var texts = (i < job.ClipTexts.Count) ? (job.ClipTexts[i] ?? new List<TextItem>()) : new List<TextItem>();
                    bool tcOk;
                    // The tag s0, s1 and so on prefixes the text files and ASS script for this
                    // clip, so clips writing into the same work folder never overwrite each
                    // other's files.
                    if (local != "") tcOk = TranscodeClip(local, outp, work, "s" + i, bgImage, texts, job.KeepAudio);
                    else
                    {
                        // 下载反复失败的兜底：直接用远端 URL，由 ffmpeg 自己流式读取。
                        Report(pct, string.Format("第 {0}/{1} 段下载失败，改为直接读取网盘", i + 1, n));
                        // When the download failed, ffmpeg reads the URL itself; the -rw_timeout
                        // set in TranscodeClip bounds how long a stalled network read may block.
                        tcOk = TranscodeClip(job.ClipUrls[i], outp, work, "s" + i, bgImage, texts, job.KeepAudio);
                    }
                    if (!tcOk) { res.Message = string.Format("第 {0} 段素材处理失败（网络或文件异常）", i + 1); Cleanup(work); return res; }
                    // ffmpeg can exit successfully yet leave an empty or truncated file, so the
                    // output is also checked to be larger than 1 KB.
                    if (!File.Exists(outp) || new FileInfo(outp).Length < 1024) { res.Message = string.Format("第 {0} 段转码结果异常", i + 1); Cleanup(work); return res; }
                    // Only clips with an effect entry that has a URL get a section effect; entries
                    // beyond the list or without a URL are skipped.
                    if (i < job.ClipEffects.Count && job.ClipEffects[i] != null && !string.IsNullOrEmpty(job.ClipEffects[i].Url))
                    {
                        var fx = job.ClipEffects[i];
                        Report(pct, string.Format("准备第 {0}/{1} 段音效", i + 1, n));
                        string fxLocal = EnsureLocal(fx.Url, "audio", fx.Name == "" ? "段落音效" : fx.Name);
                        // A requested effect that cannot be downloaded aborts the job rather than
                        // producing a video that silently lacks it.
                        if (fxLocal == "") { res.Message = string.Format("第 {0} 段音效下载失败", i + 1); Cleanup(work); return res; }
                        var effect = new SectionAudioEffect();
                        effect.Url = fx.Url; effect.Name = fx.Name;
                        // Volume is a percentage clamped to 0–200; ApplyAudioMix divides it by
                        // 100, so 150 becomes a gain of 1.5.
                        effect.Volume = Math.Max(0, Math.Min(200, fx.Volume));
                        // StartMs is the start of this clip in a plain join. For example, clips of
                        // 4.0 s and 5.5 s before clip 3 put its effect at 9500 ms.
                        effect.StartMs = (int)Math.Round(accumulatedSec * 1000.0);
                        sectionEffects.Add(Tuple.Create(effect, fxLocal));
                        sectionIndexes.Add(i);
                    }
                    // A failed probe gives 0. That clip then adds nothing to the running time, and
                    // its 0 entry later makes EffectiveTransitionDuration switch transitions off
                    // for the whole job.
                    double d = ProbeDuration(outp);
                    if (d > 0) accumulatedSec += d;
                    durs.Add(d);
                    cleaned.Add(outp);
                }

                string merged = Path.Combine(work, "merged.mp4");
                // Returns 0 when transitions are off or impossible, and that value selects between
                // the blend path and the plain stream-copy join below.
                double effectiveTransition = EffectiveTransitionDuration(job.TransitionType,
                    job.TransitionDurationSec, durs);
                if (effectiveTransition > 0)
                {
                    // Each transition overlaps two neighbouring clips, so clip k starts k×d
                    // seconds earlier in the joined video. For example, with d = 0.5 s an effect
                    // on clip index 2 moves from 9500 ms to 8500 ms; results below 0 are clamped
                    // to 0.
                    for (int i = 0; i < sectionEffects.Count; i++)
                    {
                        int clipIndex = i < sectionIndexes.Count ? sectionIndexes[i] : 0;
                        sectionEffects[i].Item1.StartMs = Math.Max(0,
                            sectionEffects[i].Item1.StartMs - (int)Math.Round(clipIndex * effectiveTransition * 1000.0));
                    }
                    Report(72, "应用转场并拼接片段");
                    if (!ConcatWithTransitions(cleaned, durs, job.TransitionType, effectiveTransition,
                        merged, job.KeepAudio, work))
                    {
                        res.Message = "转场拼接失败" + (LastError == "" ? "" : "：" + RenderErrorLine(LastError));
                        Cleanup(work); return res;
                    }
                }
                else
                {
                    Report(72, "拼接片段");
                    // The concat demuxer reads one file 'path' line per clip. Backslashes become
                    // slashes, and a single quote inside a path is closed, escaped and reopened as
                    // '\'' so the quoting stays intact.
                    string listFile = Path.Combine(work, "list.txt");
                    var sb = new StringBuilder();
                    foreach (string c in cleaned)
                        sb.AppendLine("file '" + c.Replace("\\", "/").Replace("'", "'\\''") + "'");
                    File.WriteAllText(listFile, sb.ToString(), new UTF8Encoding(false));
                    // Stream copy is enough here because TranscodeClip gave every clip the same
                    // codec, size, frame rate and audio layout.
                    if (!Concat(listFile, merged)) { res.Message = "片段拼接失败"; Cleanup(work); return res; }
                }
                // Per-clip files are no longer needed once merged; deleting them early frees disk
                // space, and failures are ignored because Cleanup removes the folder anyway.
                foreach (string c in cleaned) { try { File.Delete(c); } catch { } }

                // 贯穿文字：拼接完成后再叠一次，让文字横跨全部片段。
                if (job.GlobalTexts != null && job.GlobalTexts.Count > 0)
                {
                    Report(78, "叠加贯穿整支成片的文字");
                    string gOut = Path.Combine(work, "global.mp4");
                    // Global texts are drawn once over the joined video, so they run across clip
                    // boundaries and are timed against the whole video rather than one clip.
                    if (!ApplyGlobalText(merged, gOut, work, job.GlobalTexts))
                    { res.Message = "贯穿文字叠加失败"; Cleanup(work); return res; }
                    // From here on, merged names whichever file holds the latest video, so later
                    // steps need not know whether global text was applied.
                    try { File.Delete(merged); } catch { }
                    merged = gOut;
                }

                string final = Path.Combine(work, "final.mp4");
                // 背景音乐：下载到本机后再混音。
                string bgmLocal = "";
                // Background music is downloaded before the mix so that ffmpeg loops a local file
                // instead of a network stream.
                if (!string.IsNullOrEmpty(job.BgmUrl))
                {
                    Report(82, "准备背景音乐");
                    bgmLocal = EnsureLocal(job.BgmUrl, "audio", "背景音乐");
                    if (bgmLocal == "") { res.Message = "背景音乐下载失败"; Cleanup(work); return res; }
                }

                // 口播语音：与背景音乐使用同一个 FFmpeg amix，不改变视频轨。
                var ttsLocals = new List<Tuple<TtsAudioClip, string>>();
                // Entries that are null or have no URL are skipped. A clip without a duration gets
                // one probed from the downloaded file, because BuildTtsAss spreads the subtitle
                // text over that duration. The job's clip objects are changed in place.
                foreach (var ttsClip in job.TtsClips)
                {
                    if (ttsClip == null || string.IsNullOrEmpty(ttsClip.Url)) continue;
                    Report(83, "准备口播音频");
                    string local = EnsureLocal(ttsClip.Url, "audio", "口播音频");
                    if (local == "") { res.Message = "口播音频下载失败" + (LastError == "" ? "" : "：" + LastError); Cleanup(work); return res; }
                    if (ttsClip.DurationMs <= 0)
                    {
                        double ttsSeconds = ProbeDuration(local);
                        if (ttsSeconds > 0) ttsClip.DurationMs = (int)Math.Round(ttsSeconds * 1000.0);
                    }
                    ttsLocals.Add(Tuple.Create(ttsClip, local));
                }

                // All extra audio goes through one mix. When there is none, the original sound is
                // either replaced by silence or the joined file is moved unchanged to final.
                if (bgmLocal != "" || ttsLocals.Count > 0 || sectionEffects.Count > 0)
                {
                    var audioSources = new List<string>();
                    if (sectionEffects.Count > 0) audioSources.Add("段落音效");
                    if (ttsLocals.Count > 0) audioSources.Add("口播");
                    if (bgmLocal != "") audioSources.Add("背景音乐");
                    Report(84, "本机混入" + string.Join("、", audioSources.ToArray()));
                    // The mix uses the original sound as its base only when KeepAudio is set;
                    // otherwise ApplyAudioMix supplies a silent base so there is always a first
                    // input to mix onto.
                    if (!ApplyAudioMix(merged, bgmLocal, ttsLocals, sectionEffects, final,
                        job.KeepAudio, job.BgmVolume, job.TtsVolume))
                    { res.Message = "段落音效/口播/背景音乐合成失败" + (LastError == "" ? "" : "：" + RenderErrorLine(LastError)); Cleanup(work); return res; }
                }
                else if (!job.KeepAudio)
                {
                    Report(82, "去除原声");
                    if (!MuteAudio(merged, final)) { res.Message = "静音处理失败"; Cleanup(work); return res; }
                }
                else File.Move(merged, final);

                // Subtitles need at least one voice-over clip, since their text and timing come
                // from those clips.
                if (job.TtsSubtitle != null && job.TtsSubtitle.Enabled && ttsLocals.Count > 0)
                {
                    Report(87, "本机烧录口播字幕");
                    string fontsDir;
                    // fontsDir comes back from BuildTtsAss; it is the folder holding the linked
                    // font that libass loads by family name.
                    string ttsAss = BuildTtsAss(ttsLocals, job.TtsSubtitle, TargetW, TargetH, work,
                        string.Format("tts_sub_{0}_{1}", job.TaskId, job.Seq), out fontsDir);
                    if (ttsAss != "")
                    {
                        string subbed = Path.Combine(work, "tts_sub.mp4");
                        if (!BurnTtsSubtitles(final, ttsAss, fontsDir, subbed))
                        {
                            res.Message = "口播字幕烧录失败" + (LastError == "" ? "" : "：" + RenderErrorLine(LastError));
                            Cleanup(work); return res;
                        }
                        try { File.Delete(final); } catch { }
                        // The old file is deleted first because File.Move fails when the target
                        // exists; final keeps the same name through every step.
                        File.Move(subbed, final);
                    }
                    else Log("口播字幕未生成（无可显示文字或字体不可用）");
                }

                // The final file is checked once more before the cover step and saving, so an
                // empty result is never copied to the output folder.
                if (!File.Exists(final) || new FileInfo(final).Length < 1024)
                { res.Message = "成品文件异常"; Cleanup(work); return res; }

                // 封面：生成封面帧，并以 attached_pic 内嵌到 MP4。
                bool hasCover = false;
                // The poster is rendered from the downloaded image plus the cover texts, then
                // embedded as an attached picture; failure in either step aborts the job.
                if (coverImage != "")
                {
                    Report(88, "生成视频封面帧");
                    string poster = Path.Combine(work, "poster.jpg");
                    if (!CreateCoverImage(coverImage, poster, work, job.CoverTexts))
                    { res.Message = "封面图片生成失败"; Cleanup(work); return res; }
                    string covered = Path.Combine(work, "covered.mp4");
                    Report(91, "将封面写入 MP4");
                    if (!EmbedCoverImage(final, poster, covered))
                    {
                        // ffmpeg errors span many lines; they are flattened and cut to 160
                        // characters so the message fits in one status line.
                        string detail = (LastError ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                        if (detail.Length > 160) detail = detail.Substring(0, 160);
                        res.Message = "封面写入 MP4 失败" + (detail == "" ? "" : "：" + detail);
                        Cleanup(work); return res;
                    }
                    try { File.Delete(final); } catch { }
                    File.Move(covered, final);
                    hasCover = true;
                }

                // 复制到输出目录
                Report(92, "保存到本机");
                // Files are grouped in a folder named after the work title, or a default name when
                // it is empty. SafeName removes characters that Windows does not allow in folder
                // names.
                string targetDir = Path.Combine(outputRoot, SafeName(string.IsNullOrEmpty(job.WorkTitle) ? "成片" : job.WorkTitle));
                // EnsureSaveDir may replace targetDir with a fallback folder under the temp root;
                // the file is then saved there and LocalPath reports that location.
                if (!EnsureSaveDir(ref targetDir))
                { res.Message = "保存目录无法创建：" + targetDir + "（已尝试重建与回退，详见 run.log）"; Cleanup(work); return res; }
                string targetPath = Path.Combine(targetDir, SafeName(job.FileName));
                // UniquePath picks a name that does not exist yet, so an earlier export is never
                // replaced. The overwrite flag on the copy only matters if another file appears in
                // between.
                targetPath = UniquePath(targetPath);
                File.Copy(final, targetPath, true);

                res.Ok = true;
                res.LocalPath = targetPath;
                res.HasEmbeddedCover = hasCover;
                res.SizeBytes = new FileInfo(targetPath).Length;
                // The duration is probed from the copied file, so it describes exactly what the
                // user receives.
                res.DurationSec = ProbeDuration(targetPath);
                res.Message = hasCover ? "完成（封面已内嵌到 MP4）" : "完成（存于本机）";
                // The work folder is removed only after the copy succeeded, because final still
                // lives inside it.
                Cleanup(work);
                Report(100, (hasCover ? "完成：" + Path.GetFileName(targetPath) + "（含内嵌封面）" : "完成：" + Path.GetFileName(targetPath)));
                return res;
            }
            catch (Exception e)
            {
                // Any unexpected exception, for example from File.Move or File.Copy, ends here;
                // the work folder is removed just like on other failures.
                res.Message = "异常：" + e.Message;
                Cleanup(work);
                return res;
            }
        }

        private void Report(int pct, string msg)
        {
            // Handler exceptions are swallowed so a faulty UI callback cannot abort rendering.
            if (Progress != null) { try { Progress(pct, msg); } catch { } }
        }

        // 工作目录擦除（有杀毒扫描占用时重试几次）
        private static void Cleanup(string dir)
        {
            // Up to three attempts, 0.5 s apart. After the third failure the folder is left in
            // place, and a later process's CleanStaleOnce removes it once it is six hours old.
            for (int a = 0; a < 3; a++)
            {
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); break; }
                catch { System.Threading.Thread.Sleep(500); }
            }
        }

        // 清理遗留的工作目录：上次客户端异常退出会把半成品留在临时目录里，越积越大。
        // 每个进程清一次：临时目录下 6 小时无写入的子目录一律删除，缓存目录和成片回退目录除外。
        private static void CleanStaleOnce()
        {
            // The static flag makes this run once per process; a folder that cannot be deleted is
            // skipped and retried in a later process.
            if (_staleCleaned) return; _staleCleaned = true;
            try
            {
                string temp = TempRoot();
                string cacheRoot = "";
                try { cacheRoot = Path.GetFullPath(CacheRoot()); } catch { }
                foreach (string dir in Directory.GetDirectories(temp))
                {
                    try
                    {
                        // 跳过缓存目录（哪怕它恰好也在 temp 下）
                        if (cacheRoot.Length > 0)
                        {
                            string dnorm = "";
                            try { dnorm = Path.GetFullPath(dir); } catch { }
                            // The match is by path prefix and ignores case, so the cache root and
                            // everything whose path begins with it are spared even when the cache
                            // lives inside the temp root.
                            if (dnorm.Length > 0 && (dnorm == cacheRoot || dnorm.StartsWith(cacheRoot, StringComparison.OrdinalIgnoreCase)))
                                continue;
                        }
                        // 回退目录里是没转移走的成片，不清
                        if (Path.GetFileName(dir).StartsWith(FallbackDirPrefix)) continue;
                        // Age is taken from the folder's own LastWriteTime; folders touched within
                        // the last six hours, such as a render in progress, are kept.
                        var fi = new DirectoryInfo(dir);
                        // 只清 6 小时无写入的目录，正在进行的任务不受影响。
                        if ((DateTime.Now - fi.LastWriteTime).TotalHours < 6.0) continue;
                        Directory.Delete(dir, true);
                    }
                    catch { /* 删不掉就跳过，别让启动失败 */ }
                }
            }
            catch { /* 清理失败直接跳过——是优化项，不影响主流程 */ }
        }

        // 成片回退目录的名字前缀：两处临时目录清理按它跳过这些目录。
        internal const string FallbackDirPrefix = "_成片_待转移_";

        // 保存目录层层兜底：目标目录重试创建 4 次 → 临时目录下的 _成片_待转移_时间戳。
        // 每次失败都写日志，方便回查；全部失败返回 false。
        private bool EnsureSaveDir(ref string targetDir)
        {
            // Wraps Log so that a null delegate does not throw inside the retry loop.
            Action<string> log = s => { if (Log != null) Log(s); };
            // 第 1-4 次尝试原目标
            for (int i = 1; i <= 4; i++)
            {
                try
                {
                    // The parent is created explicitly first; if either step throws, the attempt
                    // is logged and the loop waits before trying again.
                    string parent = Path.GetDirectoryName(targetDir);
                    if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                        Directory.CreateDirectory(parent);
                    if (!Directory.Exists(targetDir))
                        Directory.CreateDirectory(targetDir);
                    if (Directory.Exists(targetDir)) return true;
                }
                catch (Exception e)
                {
                    log("创建保存目录第 " + i.ToString() + " 次失败（" + e.GetType().Name + "）：" + e.Message);
                }
                // Back-off grows by 400 ms per attempt: 0.4, 0.8, 1.2 and 1.6 s, so four failures
                // cost about 4 s before the fallback is tried.
                System.Threading.Thread.Sleep(400 * i);
            }
            // 最后退到临时目录
            try
            {
                // The fallback sits under the temp root with a per-second timestamp, so repeated
                // fallbacks within the same second share one folder.
                string fallback = Path.Combine(TempRoot(), FallbackDirPrefix + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                Directory.CreateDirectory(fallback);
                if (Directory.Exists(fallback))
                {
                    log("保存目录创建失败，已回退到临时目录：" + fallback);
                    // targetDir is replaced only when the fallback folder really exists. A false
                    // return leaves it as the original path, which the caller puts in its error
                    // message.
                    targetDir = fallback;
                    return true;
                }
            }
            catch (Exception e)
            {
                log("回退目录也失败（" + e.GetType().Name + "）：" + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Null or empty becomes a fixed placeholder. Each character Windows forbids in a file name
        /// becomes an underscore, then spaces and trailing dots are trimmed, since Windows drops
        /// trailing dots from names. For example, a/b:c. becomes a_b_c. A name of only dots or
        /// spaces still comes back empty.
        /// </summary>
        public static string SafeName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "未命名";
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim().TrimEnd('.');
        }

        /// <summary>
        /// Tries the name as given, then _2 up to _999 before the extension. For example, if
        /// clip.mp4 and clip_2.mp4 exist, the result is clip_3.mp4. After that a time-of-day suffix
        /// is returned without checking it.
        /// </summary>
        private static string UniquePath(string path)
        {
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            for (int i = 2; i < 1000; i++)
            {
                string p = Path.Combine(dir, name + "_" + i + ext);
                if (!File.Exists(p)) return p;
            }
            return Path.Combine(dir, name + "_" + DateTime.Now.ToString("HHmmss") + ext);
        }

        // ---------- 文字叠加（drawtext 滤镜链） ----------
        // 字体：按 key 直接用 Windows 自带字体文件的绝对路径。
        private string FontFile(string key)
        {
            // Resolves a font key to a file path. Five preset keys map straight to Windows system
            // fonts. Any other key is treated as a font file name and looked up in the per-user
            // font cache, then downloaded from FontBaseUrl, then looked up in the Windows Fonts
            // folder. If none works, the fallback list below is tried. An empty result means no
            // usable font, and callers then skip that text.
            string winDir = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
            // 内置预设字体直接用 Windows 自带文件
            string preset = null;
            switch (key)
            {
                case "msyh": preset = "msyh.ttc"; break;
                case "simhei": preset = "simhei.ttf"; break;
                case "simkai": preset = "simkai.ttf"; break;
                case "simfang": preset = "simfang.ttf"; break;
                case "simsun": preset = "simsun.ttc"; break;
            }
            if (preset == null)
            {
                // SafeFontName accepts only bare .ttf, .otf or .ttc names. A key like Arial
                // without an extension gives an empty string and goes straight to the fallback
                // list.
                string requested = SafeFontName(key);
                if (requested != "")
                {
                    string cached = Path.Combine(FontCacheDir(), requested);
                    // A found or downloaded font goes through FfmpegSafeFontPath, so a non-ASCII
                    // file name is replaced by an ASCII alias before it reaches a filter argument.
                    if (IsUsableFontFile(cached)) return FfmpegSafeFontPath(cached);
                    if (!string.IsNullOrEmpty(FontBaseUrl))
                    {
                        Log("下载字体：" + requested);
                        if (DownloadFont(FontBaseUrl, requested, cached)) return FfmpegSafeFontPath(cached);
                        Log("字体下载失败，尝试使用本机同名字体：" + requested);
                    }
                    string local = Path.Combine(winDir, "Fonts", requested);
                    if (IsUsableFontFile(local)) return FfmpegSafeFontPath(local);
                }
            }
            // 兜底顺序：预设 → simhei → msyh → simsun
            string[] names = new[] { preset, "simhei.ttf", "msyh.ttc", "simsun.ttc" };
            // The first entry is the preset file, which is null for non-preset keys and is
            // skipped; system fonts found here are returned without any alias.
            foreach (string n in names)
            {
                if (string.IsNullOrEmpty(n)) continue;
                string p = Path.Combine(winDir, "Fonts", n);
                if (File.Exists(p)) return p;
            }
            return "";
        }

        private static bool IsUsableFontFile(string path)
        {
            // Anything of 1 KB or less, or any error while checking, counts as unusable, which
            // also rejects empty files left by an interrupted download.
            try { return File.Exists(path) && new FileInfo(path).Length > 1024; }
            catch { return false; }
        }

        private static string FfmpegSafeFontPath(string path)
        {
            string name = Path.GetFileName(path ?? "");
            // Paths whose file name is pure ASCII are returned unchanged; only non-ASCII names get
            // an alias.
            if (name == "" || !Regex.IsMatch(name, @"[^\u0000-\u007F]")) return path;

            try
            {
                var fi = new FileInfo(path);
                // The alias name comes from a hash of name, size and last write time, so an
                // updated font gets a new alias instead of reusing a stale one.
                string signature = name + "|" + fi.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + "|" + fi.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string hash;
                using (var md5 = MD5.Create())
                {
                    byte[] bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(signature));
                    var sb = new StringBuilder();
                    foreach (byte b in bytes) sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                    // Only the first 16 hex characters of the MD5 are used in the alias name, for
                    // example render_font_ followed by 16 hex characters and .ttf.
                    hash = sb.ToString().Substring(0, 16);
                }
                string dir = FontCacheDir();
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string ascii = Path.Combine(dir, "render_font_" + hash
                    + Path.GetExtension(path).ToLowerInvariant());
                // The alias is rebuilt when it is missing or its length differs from the source;
                // an alias of the right length is reused as it is.
                if (!File.Exists(ascii) || new FileInfo(ascii).Length != fi.Length)
                {
                    try { if (File.Exists(ascii)) File.Delete(ascii); } catch { }
                    bool linked = false;
                    // A hard link costs no extra disk space; when linking fails, for example
                    // across volumes, a full copy is made instead.
                    try { linked = CreateHardLink(ascii, path, IntPtr.Zero); } catch { }
                    if (!linked) { try { File.Copy(path, ascii, true); } catch { } }
                }
                // If neither link nor copy produced the alias, the original non-ASCII path is
                // returned as a last resort.
                return File.Exists(ascii) ? ascii : path;
            }
            catch { return path; }
        }

        private static string FontCacheDir()
        {
            // Downloaded fonts and ASCII aliases live under the user's local application data
            // folder, so they outlive both the temp work folders and the asset cache.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VideoSplicerClient", "fonts");
        }
        private static string SafeFontName(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            // Slashes become backslashes and colons underscores before Path.GetFileName, so only
            // the last path segment is ever used. For example, ../x/y.ttf yields y.ttf.
            string name = Path.GetFileName(key.Replace('/', '\\').Replace(':', '_'));
            if (name.Length == 0 || name[0] == '.') return "";
            string ext = Path.GetExtension(name).ToLowerInvariant();
            // Names starting with a dot, or with any extension other than .ttf, .otf or .ttc, give
            // an empty string.
            if (ext != ".ttf" && ext != ".otf" && ext != ".ttc") return "";
            return name;
        }
        private static bool DownloadFont(string baseUrl, string fileName, string savePath)
        {
            // font.php 形式的地址用 f= 参数取字体；其它地址按目录拼接文件名。
            string url;
            // For example, a base ending in font.php with file a b.ttf gives font.php?f=a%20b.ttf;
            // any other base gets /a%20b.ttf appended after its trailing slashes are removed.
            if (baseUrl.IndexOf("font.php", StringComparison.OrdinalIgnoreCase) >= 0)
                url = baseUrl + (baseUrl.Contains("?") ? "&" : "?") + "f=" + Uri.EscapeDataString(fileName);
            else
                url = baseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(fileName);
            if (FetchFont(url, savePath)) return true;
            // FetchFont deletes its file only on exceptions, and a response of 1 KB or less can
            // still leave a file; this removes it so IsUsableFontFile never finds a partial
            // download.
            try { if (File.Exists(savePath)) File.Delete(savePath); } catch { }
            return false;
        }
        private static bool FetchFont(string url, string savePath)
        {
            try
            {
                // Enables TLS 1.2 on ServicePointManager, a process-wide setting, while keeping
                // any protocols already enabled.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                var request = (HttpWebRequest)WebRequest.Create(url);
                // Unlike Download, this request keeps the default proxy, sends no login cookie, is
                // not registered for cancellation and is tried only once.
                request.Method = "GET"; request.Timeout = 60000; request.ReadWriteTimeout = 60000; request.AllowAutoRedirect = true;
                using (var resp = (HttpWebResponse)request.GetResponse())
                using (var stream = resp.GetResponseStream())
                {
                    // The font cache folder is created on first use, since nothing creates it
                    // earlier.
                    Directory.CreateDirectory(Path.GetDirectoryName(savePath));
                    using (var fs = new FileStream(savePath, FileMode.Create, FileAccess.Write))
                    {
                        var buf = new byte[65536]; int n;
                        while ((n = stream.Read(buf, 0, buf.Length)) > 0) fs.Write(buf, 0, n);
                    }
                }
                // Success requires more than 1 KB on disk, the same rule IsUsableFontFile applies
                // when the cached font is looked up next time.
                return File.Exists(savePath) && new FileInfo(savePath).Length > 1024;
            }
            catch
            {
                try { if (File.Exists(savePath)) File.Delete(savePath); } catch { }
                return false;
            }
        }

        private static List<string> WrapLines(string text, int fontSize, int canvasW)
        {
            if (string.IsNullOrEmpty(text)) return new List<string>();
            // 只按显式换行切分，不按像素宽度自动换行。
            text = text.Replace("\r\n", "\n").Replace("\r", "\n");
            return new List<string>(text.Split('\n'));
        }

        /// <summary>
        /// 文字的 X/Y 百分比坐标 → 画布绝对像素；未设置的轴为 -1，两轴都未设置返回 null。
        /// </summary>
        private static int[] TextAbsXY(TextItem t, int w, int h)
        {
            // A negative coordinate means that axis is unset. For example, X 25 and Y -1 on
            // 1080×1920 give {270, -1}. Values above 100 are clamped to 100, so a position never
            // starts outside the canvas.
            bool hasX = t.X >= 0, hasY = t.Y >= 0;
            if (!hasX && !hasY) return null;
            double ax = Math.Max(0, Math.Min(100, t.X)), ay = Math.Max(0, Math.Min(100, t.Y));
            return new[] {
                hasX ? (int)Math.Round(w * ax / 100.0) : -1,
                hasY ? (int)Math.Round(h * ay / 100.0) : -1 };
        }
        private static int TextSpacingPx(TextItem t, int w)
        {
            // Spacing is given on a 1080-pixel-wide reference and clamped to -20…200 first. For
            // example, spacing 10 on a 720-wide canvas gives 7 px.
            int spacing = Math.Max(-20, Math.Min(200, t.Spacing));
            return (int)Math.Round(spacing * (double)w / 1080.0);
        }
        /// <summary>
        /// The block width in em is its widest line, never less than 1, so even empty text gets a
        /// width for positioning.
        /// </summary>
        private static double TextBlockUnits(List<string> lines, int fs, int spacingPx)
        {
            if (lines == null || lines.Count == 0) return 1;
            double widest = 0;
            foreach (string line in lines) widest = Math.Max(widest, TextLineUnits(line, fs, spacingPx));
            return Math.Max(1, widest);
        }
        /// <summary>
        /// Width is estimated in em: each ASCII character counts 0.55, every other character 1.0,
        /// and each gap between characters adds spacing ÷ font size. For example, AB中 at size 60
        /// with 6 px spacing gives 0.55 + 0.1 + 0.55 + 0.1 + 1.0 = 2.3 em, about 138 px.
        /// </summary>
        private static double TextLineUnits(string line, int fs, int spacingPx)
        {
            if (string.IsNullOrEmpty(line)) return 0;
            double units = 0;
            for (int i = 0; i < line.Length; i++)
            {
                units += line[i] < 128 ? 0.55 : 1.0;
                if (i + 1 < line.Length) units += spacingPx / (double)Math.Max(1, fs);
            }
            return Math.Max(0, units);
        }
        /// <summary>
        /// Only shrinks, never enlarges. When the widest line exceeds maxWidth, font size and
        /// spacing are scaled together, then the font is reduced one pixel at a time until it fits.
        /// For example, 138 px against 100 px gives scale 0.7246, font 60 → 43 and spacing 6 → 4;
        /// the width is then 2.286 em × 43 ≈ 98 px, so no further step is needed.
        /// </summary>
        private static void FitTextToWidth(List<string> lines, ref int fs, ref int spacingPx,
            int maxWidth)
        {
            if (lines == null || lines.Count == 0) return;
            fs = Math.Max(1, fs); maxWidth = Math.Max(1, maxWidth);
            // Width is recomputed with the current spacing so that the ratio includes the gaps,
            // not just the glyphs.
            double widest = TextBlockUnits(lines, fs, spacingPx) * fs;
            if (widest <= maxWidth) return;
            double scale = Math.Max(0.01, Math.Min(1.0, maxWidth / widest));
            // Flooring the size and rounding the spacing keeps both integers; the loop that
            // follows corrects any overshoot the rounding leaves.
            fs = Math.Max(1, (int)Math.Floor(fs * scale));
            spacingPx = (int)Math.Round(spacingPx * scale);
            while (fs > 1 && TextBlockUnits(lines, fs, spacingPx) * fs > maxWidth) fs--;
        }
        /// <summary>
        /// Returns the top-left corner of a text block. pos has a vertical letter (t, m or b)
        /// followed by a horizontal one (l, c or r). Anchored edges sit 5.5% of the width inside
        /// the canvas, and dx/dy add a percentage of the canvas size. For example, bc on 1080×1920
        /// with size 60, one line and 5 em gives margin 59, block 300×69 and corner (390, 1792).
        /// </summary>
        private static int[] TextBlockXY(string pos, int w, int h, int dx, int dy, int fs,
            int nLines, double blockUnits, int[] abs = null)
        {
            int margin = (int)Math.Round(w * 0.055);
            int lw = (int)Math.Round(blockUnits * fs);
            // Block height counts 1.35 em for each line after the first plus 1.15 em for the
            // first; the same formula sizes boxes and clip areas elsewhere, so they all agree.
            int lh = (int)Math.Round((nLines - 1) * fs * 1.35 + fs * 1.15);
            // With absolute coordinates, an axis that has a value uses it directly and ignores
            // dx/dy; an unset axis falls back to the anchor rule plus its offset. Results are
            // clamped at 0 but not at the right or bottom edge.
            if (abs != null)
            {
                if (pos == null || pos.Length != 2) pos = "mc";
                int absX = abs[0] >= 0 ? abs[0]
                    : (pos[1] == 'c' ? (w - lw) / 2 : (pos[1] == 'r' ? w - margin - lw : margin));
                int absY = abs[1] >= 0 ? abs[1]
                    : (pos[0] == 'm' ? (h - lh) / 2 : (pos[0] == 'b' ? h - margin - lh : margin));
                if (abs[0] < 0) absX += (int)Math.Round(dx * w / 100.0);
                if (abs[1] < 0) absY += (int)Math.Round(dy * h / 100.0);
                return new[] { Math.Max(0, absX), Math.Max(0, absY) };
            }
            int prX = pos.Length == 2 && pos[1] == 'l' ? margin
                : (pos.Length == 2 && pos[1] == 'r' ? w - margin - lw : (w - lw) / 2);
            int prY = pos.Length == 2 && pos[0] == 't' ? margin
                : (pos.Length == 2 && pos[0] == 'b' ? h - margin - lh : (h - lh) / 2);
            prX += (int)Math.Round(dx * w / 100.0);
            prY += (int)Math.Round(dy * h / 100.0);
            return new[] { Math.Max(0, prX), Math.Max(0, prY) };
        }

        private static int TextOutlineWidth(TextItem t, int w)
        {
            if (t == null) return 0;
            // Outline width is clamped to 0–20 on the 1080-wide reference and scaled to the
            // canvas; for example, 6 on a 720-wide canvas gives 4 px.
            int raw = Math.Max(0, Math.Min(20, t.OutlineWidth));
            return (int)Math.Round(raw * (double)w / 1080.0);
        }
        private static int TextBoxPadding(TextItem t, int w)
        {
            if (t == null) return 0;
            // Box padding is clamped to 0–40 on the 1080-wide reference and scaled the same way;
            // for example, 30 on a 720-wide canvas gives 20 px.
            int raw = Math.Max(0, Math.Min(40, t.BoxPadding));
            return (int)Math.Round(raw * (double)w / 1080.0);
        }
        // 自定义坐标是背景框左上角；文字原点需向内移动 padding，
        // 让“背景左上角 x/y”成为用户实际看到的背景位置，而不是文字位置。
        private static void ShiftBoxTextOrigin(int[] xy, int[] abs, TextItem t, int w)
        {
            // Only axes given as absolute coordinates move inward; anchored axes already include
            // the page margin and stay where they are.
            if (xy == null || abs == null || t == null || t.Outline != "box") return;
            int pad = TextBoxPadding(t, w);
            if (abs[0] >= 0) xy[0] += pad;
            if (abs[1] >= 0) xy[1] += pad;
        }

        /// <summary>
        /// Width available for fitting text. With an absolute x it runs from that x to the right
        /// margin, otherwise it is the canvas minus both margins; box mode also subtracts twice the
        /// padding. For example, width 1080, x 540 and padding 10 give 1080 − 59 − 540 − 20 = 461.
        /// The result is never below 1.
        /// </summary>
        private static int TextSafeWidth(int w, int fs, int[] abs, TextItem t)
        {
            int margin = (int)Math.Round(w * 0.055);
            int pad = t != null && t.Outline == "box" ? TextBoxPadding(t, w) : 0;
            int dynamicSafeWidth = abs != null && abs[0] >= 0
                ? w - margin - abs[0] - pad * 2
                : w - margin * 2 - pad * 2;
            return Math.Max(1, dynamicSafeWidth);
        }

        /// <summary>
        /// Only global texts honour DisplaySeconds; per-clip texts always last as long as their
        /// clip. The value is clamped to 0.1 s–2 h, and 0 means visible until the end.
        /// </summary>
        private static double GlobalDisplaySeconds(TextItem t, bool globalTiming)
        {
            if (!globalTiming || t == null || t.DisplaySeconds <= 0) return 0;
            return Math.Max(0.1, Math.Min(7200.0, t.DisplaySeconds));
        }
        /// <summary>
        /// For example, 3.5 s gives lt(t,3.5), so drawtext shows the text only before 3.5 s. An
        /// empty result means no time limit.
        /// </summary>
        private static string GlobalDisplayEnable(TextItem t, bool globalTiming)
        {
            double seconds = GlobalDisplaySeconds(t, globalTiming);
            if (seconds <= 0) return "";
            return "lt(t," + seconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ")";
        }
        /// <summary>
        /// Multiplying two ffmpeg boolean expressions acts as a logical AND, so a character shown
        /// only after its start time also disappears at the display limit. If either side is empty,
        /// the other is returned alone.
        /// </summary>
        private static string CombineEnable(string first, string second)
        {
            if (string.IsNullOrEmpty(first)) return second ?? "";
            if (string.IsNullOrEmpty(second)) return first;
            return "(" + first + ")*(" + second + ")";
        }
        /// <summary>
        /// 9:59:59.99 is the largest time the ASS format shown here writes, and it serves as until
        /// the end of the video.
        /// </summary>
        private static string AssEndTime(TextItem t, bool globalTiming)
        {
            double seconds = GlobalDisplaySeconds(t, globalTiming);
            return seconds <= 0 ? "9:59:59.99" : FormatAssTime(seconds);
        }
        /// <summary>
        /// Anything other than a #RRGGBB string gets the fallback, so malformed colours never reach
        /// a filter or ASS tag.
        /// </summary>
        private static string SafeTextColor(string color, string fallback)
        {
            return Regex.IsMatch(color ?? "", @"^#[0-9a-fA-F]{6}$") ? color : fallback;
        }
        // 生成一条 drawtext 滤镜：文字走 textfile，动画用 alpha/x/y 表达式。
        private static string DrawtextFragment(
            string ff, string tf, int fs, string rgb, string alpha,
            string x, string y,
            string outline, string outlineColor, int outlineWidth,
            string boxColor, int boxPadding,
            bool includeBox, string enable)
        {
            // Builds one drawtext filter. ff and tf must already be escaped for filter syntax by
            // the caller (forward slashes, colons as \:). The text is read from a file, so quotes,
            // commas and colons in user text never reach the filter parser; callers only write % as
            // \% in that file.
            var result = new StringBuilder();
            result.Append("drawtext=fontfile='").Append(ff).Append("'");
            result.Append(":textfile='").Append(tf).Append("'");
            result.Append(":fontsize=").Append(fs);
            result.Append(":fontcolor=").Append(rgb);
            // An empty alpha expression leaves drawtext fully opaque; the animated paths pass an
            // expression that rises from 0 to 1.
            if (alpha.Length > 0) result.Append(":alpha='").Append(alpha).Append("'");
            result.Append(":x='").Append(x).Append("'");
            result.Append(":y='").Append(y).Append("'");
            // Adds 0.35 em between lines of a multi-line text file; for example, size 60 gives
            // line_spacing 21.
            result.Append(":line_spacing=")
                .Append(((int)Math.Round(fs * 0.35)).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The enable expression limits when the filter draws, for example per-character start
            // times or a global display limit; empty means always.
            if (enable.Length > 0) result.Append(":enable='").Append(enable).Append("'");
            if (outline == "border" && outlineWidth > 0)
            {
                string oc = Regex.IsMatch(outlineColor ?? "", @"^#[0-9a-fA-F]{6}$")
                    ? "0x" + outlineColor.Substring(1) : "0x000000";
                // The border is half the outline width, at least 1 and at most 40 px; for example,
                // outline 6 gives borderw 3.
                int stroke = outlineWidth <= 0 ? 0
                    : Math.Max(1, (int)Math.Round(outlineWidth / 2.0));
                result.Append(":borderw=").Append(Math.Max(1, Math.Min(40, stroke)));
                result.Append(":bordercolor=").Append(oc).Append("@0.9");
            }
            else if (outline == "shadow")
            {
                // The shadow offset grows with the font, fs ÷ 12 with a minimum of 2; for example,
                // size 60 gives a 5 px offset down and right.
                int sh = Math.Max(2, (int)Math.Round(fs / 12.0));
                result.Append(":shadowcolor=black@0.6");
                result.Append(":shadowx=").Append(sh);
                result.Append(":shadowy=").Append(sh);
            }
            else if (outline == "box" && includeBox)
            {
                // The box is drawn only when includeBox is true. Per-character and per-line
                // callers pass false and draw one shared background with AddTextBoxBackground
                // instead, so the pieces do not each get a separate box.
                string bc = Regex.IsMatch(boxColor ?? "", @"^#[0-9a-fA-F]{6}$")
                    ? "0x" + boxColor.Substring(1) : "0x2F4F7F";
                // An invalid box colour falls back to the same default used everywhere else, and
                // @1 makes the box fully opaque.
                result.Append(":box=1:boxcolor=").Append(bc).Append("@1");
                result.Append(":boxborderw=")
                    .Append(Math.Max(0, Math.Min(80, boxPadding)));
            }
            return result.ToString();
        }
        private static void AddTextBoxBackground(
            List<string> chains, string ff, string text, int fs, string x, string y,
            TextItem t, int w, string dir, string prefix, int index,
            int spacingPx = 0, string enable = "")
        {
            // Draws the shared background for box-mode text that is drawn in pieces; other outline
            // modes add nothing.
            if (t == null || t.Outline != "box") return;
            // With custom spacing, drawtext cannot measure the spaced block, so the box is sized
            // from the width estimate and drawn as a filled drawbox reaching the padding beyond
            // the text on every side.
            if (spacingPx != 0)
            {
                var bgLines = new List<string>((text ?? "").Replace("\r\n", "\n")
                    .Replace("\r", "\n").Split('\n'));
                double bgUnits = TextBlockUnits(bgLines, fs, spacingPx);
                int pad = TextBoxPadding(t, w);
                // For example, one line of 2.3 em at size 60 with padding 10 gives a 138×69
                // estimate, drawn as a 158×89 box starting 10 px above and left of the text
                // origin.
                int bgW = Math.Max(1, (int)Math.Ceiling(bgUnits * fs));
                int bgH = Math.Max(1, (int)Math.Ceiling((bgLines.Count - 1) * fs * 1.35 + fs * 1.15));
                string bgX = "(" + x + ")-" + pad.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string bgY = "(" + y + ")-" + pad.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string bgRgb = "0x" + SafeTextColor(t.BoxColor, "#2F4F7F").Substring(1);
                string enableExpr = string.IsNullOrEmpty(enable) ? "" : ":enable='" + enable + "'";
                chains.Add("drawbox=x='" + bgX + "':y='" + bgY + "':w="
                    + (bgW + pad * 2).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ":h=" + (bgH + pad * 2).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ":color=" + bgRgb + "@1:t=fill" + enableExpr);
                return;
            }
            // Without custom spacing, the whole text is drawn once with drawtext's own box. Its
            // font colour equals the box colour, so the glyphs vanish into the box and only the
            // box shows beneath the pieces drawn afterwards.
            string bgtf = Path.Combine(dir, prefix + "_box" + index + ".txt");
            File.WriteAllText(bgtf, (text ?? "").Replace("%", "\\%"), new UTF8Encoding(false));
            // The same filter-path escaping as FilterPath: slashes forward and colons as \:, so a
            // drive letter does not end the option.
            string bgTfNorm = bgtf.Replace("\\", "/").Replace(":", "\\:");
            string bgColor = SafeTextColor(t.BoxColor, "#2F4F7F");
            string bgFf = "0x" + bgColor.Substring(1);
            // boxborderw=padding 把框体向外撑出 padding 像素（drawtext 的 box 没有单独的 padding 参数）。
            chains.Add(DrawtextFragment(ff, bgTfNorm, fs, bgFf, "", x, y,
                "box", "#000000", 0, bgColor, TextBoxPadding(t, w), true, enable));
        }

        private static bool _cacheTrimmed = false;
        private static bool _staleCleaned = false;
        /// <summary>
        /// Animation names rendered through ASS; every other animation name, including none, goes
        /// through drawtext.
        /// </summary>
        private static readonly string[] AssAnims = new[] { "wipe", "wipeup", "zoomin", "rotate", "glow", "ktype", "joyjump" };
        /// <summary>
        /// Maps file name plus size to the family name read from that font. The lock around it
        /// covers lookups from more than one Renderer.
        /// </summary>
        private static readonly Dictionary<string, string> _familyCache = new Dictionary<string, string>();
        /// <summary>
        /// 读取字体文件里的字体族名——让 ASS 的 Fontname= 指向字体【家族名】而不是文件名。
        /// libass（ffmpeg subtitles/ass 滤镜）按家族名匹配字体：文件名匹不上就不渲染任何字形。
        /// 取 name 表里最优的名字（微软简体中文 > 微软 Unicode > Unicode 平台 > 其它）。
        /// 按“文件名+大小”缓存，避免每行都读文件。
        /// </summary>
        private static string FontFamily(string fontFile)
        {
            try
            {
                var fi = new FileInfo(fontFile);
                // Keyed by file name and size rather than full path, so the same font reached
                // through different folders, such as a fontsdir copy, is read only once.
                string key = Path.GetFileName(fontFile).ToLowerInvariant() + ":" + fi.Length;
                lock (_familyCache) { string hit; if (_familyCache.TryGetValue(key, out hit)) return hit; }
                string family = "";
                byte[] data = File.ReadAllBytes(fontFile);
                if (data.Length > 16)
                {
                    // For a font collection (ttcf header), the big-endian offset at byte 12 points
                    // to the first member font, and only that member's name is read. A plain font
                    // starts its table directory at 0.
                    int off = 0;
                    // ttcf 字体集合先取第一个成员的字体目录偏移
                    if (data[0] == 't' && data[1] == 't' && data[2] == 'c' && data[3] == 'f')
                        off = (data[12] << 24) | (data[13] << 16) | (data[14] << 8) | data[15];
                    family = SfntFamily(data, off);
                }
                family = family.Trim();
                lock (_familyCache) { _familyCache[key] = family; }
                return family;
            }
            catch { return ""; }
        }
        /// <summary>解析 sfnt 的 name 表，返回最合适的字体族名。</summary>
        private static string SfntFamily(byte[] d, int off)
        {
            // Walks the table directory, 16-byte records after a 12-byte header, looking for the
            // name table; it stops at the first one found or when a record would run past the
            // data.
            if (d.Length < off + 12) return "";
            int numTables = (d[off + 4] << 8) | d[off + 5];
            for (int t = 0; t < numTables; t++)
            {
                int e = off + 12 + t * 16;
                if (e + 16 > d.Length) break;
                if (d[e] != 'n' || d[e + 1] != 'a' || d[e + 2] != 'm' || d[e + 3] != 'e') continue;
                int nameOff = (d[e + 8] << 24) | (d[e + 9] << 16) | (d[e + 10] << 8) | d[e + 11];
                if (nameOff + 6 > d.Length) break;
                // The name table header holds the record count and the offset of the string
                // storage; each 12-byte record then gives platform, encoding, language, name ID,
                // length and offset.
                int count = (d[nameOff + 2] << 8) | d[nameOff + 3];
                int stringOffset = (d[nameOff + 4] << 8) | d[nameOff + 5];
                string best = ""; int bestRank = -1;
                for (int i = 0; i < count; i++)
                {
                    int r = nameOff + 6 + i * 12;
                    if (r + 12 > d.Length) break;
                    int platform = (d[r] << 8) | d[r + 1];
                    int encoding = (d[r + 2] << 8) | d[r + 3];
                    int language = (d[r + 4] << 8) | d[r + 5];
                    int nameId = (d[r + 6] << 8) | d[r + 7];
                    int length = (d[r + 8] << 8) | d[r + 9];
                    int sOff = (d[r + 10] << 8) | d[r + 11];
                    if (nameId != 1 && nameId != 16) continue;                  // 1 = 字体族名, 16 = typographic family
                    // Records whose string would run past the end of the file are skipped instead
                    // of read.
                    if (nameOff + stringOffset + sOff + length > d.Length) continue;
                    string s;
                    // Windows and Unicode platform strings are UTF-16 big-endian; control
                    // characters and 0xFFFF are dropped.
                    if (platform == 3 || platform == 0)                          // Windows / Unicode：UTF-16BE
                    {
                        var sb = new StringBuilder(length / 2);
                        for (int p = 0; p + 1 < length; p += 2)
                        {
                            int ch = (d[nameOff + stringOffset + sOff + p] << 8) | d[nameOff + stringOffset + sOff + p + 1];
                            if (ch >= 0x20 && ch != 0xFFFF) sb.Append((char)ch);
                        }
                        s = sb.ToString().Trim();
                    }
                    else                                                         // Mac：单字节 ASCII
                    {
                        var sb = new StringBuilder(length);
                        for (int p = 0; p < length; p++)
                        {
                            byte ch = d[nameOff + stringOffset + sOff + p];
                            if (ch >= 0x20 && ch < 0x80) sb.Append((char)ch);
                        }
                        s = sb.ToString().Trim();
                    }
                    if (s.Length == 0) continue;
                    // Ranking: Windows Unicode in language 0x0804 scores 4, other Windows Unicode
                    // 3, Unicode platform 2, anything else 1. Name ID 16 scores one lower, so ID 1
                    // wins a tie. For example, a Windows 0x0804 ID 1 record beats a Mac record (4
                    // against 1).
                    int rank = (platform == 3 && encoding == 1 && language == 0x0804) ? 4   // MS 简体中文
                             : (platform == 3 && encoding == 1) ? 3
                             : (platform == 0 ? 2 : 1);
                    if (nameId == 16) rank -= 1;                                  // 优先 font family（1）
                    // Strictly greater, so among equal ranks the first record in the table is
                    // kept.
                    if (rank > bestRank) { bestRank = rank; best = s; }
                }
                return best;
            }
            return "";
        }

        // #RRGGBB → ASS 颜色 &HAABBGGRR。
        private static string AssColor(string hex, int alphaByte)
        {
            // Expects a valid #RRGGBB; callers validate first. ASS orders the bytes alpha, blue,
            // green, red, so #FF8000 with alpha 0 becomes &H000080FF.
            int r = Convert.ToInt32(hex.Substring(1, 2), 16);
            int g = Convert.ToInt32(hex.Substring(3, 2), 16);
            int b = Convert.ToInt32(hex.Substring(5, 2), 16);
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "&H{0:X2}{1:X2}{2:X2}{3:X2}",
                alphaByte, b, g, r);
        }

        // pos 的 9 个宫位 → ASS 的 Alignment 数值（3x3 矩阵）：
        // 纵：t=7/8/9 顶上 m=4/5/6 中 b=1/2/3 底下
        // 横：l=col1 c=col2 r=col3
        private static int[] AssPos(string pos, int w, int h, int dx, int dy, int[] abs = null)
        {
            // Returns {alignment, x, y} for the \an and \pos tags. Without absolute coordinates
            // the point is the anchor itself, margin or centre, plus dx/dy, and the alignment is
            // picked from the same letters. For example, bc on 1080×1920 gives alignment 2 and
            // point (540, 1861).
            int margin = (int)Math.Round(w * 0.055);
            // pos 编码 = 首字母纵向(t/m/b) + 次字母横向(l/c/r)
            if (pos == null || pos.Length != 2) pos = "mc";
            // An absolute axis forces that axis to its start edge, left or top, so the given
            // number becomes the block's corner on that axis. For example, x set and y unset with
            // bc gives alignment 1 (bottom left) at (x, 1861).
            if (abs != null)
            {
                int horizontal = abs[0] >= 0 ? 0 : (pos[1] == 'c' ? 1 : (pos[1] == 'r' ? 2 : 0));
                int vertical = abs[1] >= 0 ? 0 : (pos[0] == 'm' ? 1 : (pos[0] == 'b' ? 2 : 0));
                int absX = abs[0] < 0 ? (horizontal == 2 ? w - margin : (horizontal == 1 ? (int)Math.Round(w / 2.0) : margin))
                    + (int)Math.Round(dx * w / 100.0) : abs[0];
                int absY = abs[1] < 0 ? (vertical == 2 ? h - margin : (vertical == 1 ? (int)Math.Round(h / 2.0) : margin))
                    + (int)Math.Round(dy * h / 100.0) : abs[1];
                // ASS numbers alignments like a keypad: 7–9 top, 4–6 middle, 1–3 bottom, and the
                // horizontal choice adds 0, 1 or 2.
                int absAlign = (vertical == 2 ? 1 : (vertical == 1 ? 4 : 7)) + horizontal;
                return new[] { absAlign, absX, absY };
            }
            int ax = margin + (int)Math.Round(dx * w / 100.0);
            if (pos[1] == 'c') ax = (int)Math.Round(w / 2.0) + (int)Math.Round(dx * w / 100.0);
            else if (pos[1] == 'r') ax = w - margin + (int)Math.Round(dx * w / 100.0);
            int ay = margin + (int)Math.Round(dy * h / 100.0);
            int rowAlign;
            if (pos[0] == 'm') { ay = (int)Math.Round(h / 2.0) + (int)Math.Round(dy * h / 100.0); rowAlign = 4; }
            else if (pos[0] == 'b') { ay = h - margin + (int)Math.Round(dy * h / 100.0); rowAlign = 1; }
            else rowAlign = 7;
            // The same keypad rule: 7, 4 or 1 for top, middle or bottom, plus 1 for centre or 2
            // for right.
            int ali = rowAlign; if (pos[1] == 'c') ali = rowAlign + 1; else if (pos[1] == 'r') ali = rowAlign + 2;
            return new[] { ali, ax, ay };
        }
        private static string AssEscape(string s)
        {
            // Braces become full-width parentheses because ASS treats { } as override-tag blocks.
            // All three line-break styles become \N, the ASS hard line break.
            return (s ?? "").Replace("{", "（").Replace("}", "）")
                .Replace("\r\n", @"\N").Replace("\r", @"\N").Replace("\n", @"\N");
        }

        // 文字模板清单：从 TplUrl 拉取（JSON，data 数组），只拉一次。
        private Dictionary<string, TplStyle> TplData()
        {
            // The first call fetches and parses the list; later calls return the cached result,
            // even if that result is empty because the fetch failed.
            if (_tplTried) return _tplCache;
            _tplTried = true; _tplCache = new Dictionary<string, TplStyle>();
            if (string.IsNullOrEmpty(TplUrl)) return _tplCache;
            try
            {
                // A 15-second timeout bounds both connecting and reading. This request is not
                // registered with Cancel.
                var wr = (HttpWebRequest)WebRequest.Create(TplUrl);
                wr.Timeout = 15000; wr.ReadWriteTimeout = 15000;
                using (var resp = (HttpWebResponse)wr.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    // Each entry has id and name, a fill, and layers that each have an offset, a
                    // fill and an optional stroke. Api turns the JSON into dictionaries and lists.
                    var data = Api.Parse(sr.ReadToEnd());
                    foreach (var it in Api.Arr(data, "data"))
                    {
                        var p = it as Dictionary<string, object>; if (p == null) continue;
                        var s = new TplStyle();
                        s.Id = Api.Str(p, "id", ""); s.Name = Api.Str(p, "name", "");
                        s.Fill = ParseTplFill(p["fill"] as Dictionary<string, object>);
                        foreach (var lv in Api.Arr(p, "layers"))
                        {
                            var ld = lv as Dictionary<string, object>; if (ld == null) continue;
                            var ly = new TplLayer();
                            ly.Dx = TplNum(ld, "dx"); ly.Dy = TplNum(ld, "dy");
                            ly.Fill = ParseTplFill(ld["fill"] as Dictionary<string, object>);
                            var st = Api.Obj(ld, "stroke");
                            if (st != null) { ly.Stroke = new TplStroke(); ly.Stroke.Fill = ParseTplFill(st["fill"] as Dictionary<string, object>); ly.Stroke.Width = TplNum(st, "width"); }
                            s.Layers.Add(ly);
                        }
                        // Entries are keyed by id, so a later entry with the same id replaces an
                        // earlier one.
                        _tplCache[s.Id] = s;
                    }
                }
                // Any failure is logged, the entries loaded so far are kept, and the fetch is not
                // repeated for this Renderer.
                Log("文字模板清单已加载：" + _tplCache.Count + " 款");
            }
            catch (Exception e) { Log("文字模板清单加载失败（模板文字将跳过）：" + e.Message); }
            return _tplCache;
        }
        private static double TplNum(Dictionary<string, object> d, string key)
        {
            // A missing, null or non-numeric value counts as 0, so a layer without offsets sits
            // exactly on the text.
            if (d == null || !d.ContainsKey(key) || d[key] == null) return 0;
            try { return Convert.ToDouble(d[key], System.Globalization.CultureInfo.InvariantCulture); } catch { return 0; }
        }
        private static TplFill ParseTplFill(Dictionary<string, object> d)
        {
            // A null fill stays a solid white fill, and missing fields fall back to solid type and
            // white colour.
            var f = new TplFill(); if (d == null) return f;
            f.Type = Api.Str(d, "type", "solid"); f.Color = Api.Str(d, "color", "#FFFFFF"); f.Approx = Api.Str(d, "approx", "");
            var cols = Api.Arr(d, "colors"); var cl = new List<string>(); foreach (object c in cols) cl.Add(Convert.ToString(c)); f.Colors = cl.ToArray();
            var pcs = Api.Arr(d, "percents"); var pl = new List<double>(); foreach (object p in pcs) { try { pl.Add(Convert.ToDouble(p, System.Globalization.CultureInfo.InvariantCulture)); } catch { } } f.Percents = pl.ToArray();
            return f;
        }
        private static string TplFillHex(TplFill f)
        {
            // Reduces any fill to one #RRGGBB: its colour, else a texture's approximate colour,
            // else a gradient's first stop; anything not shaped like #RRGGBB becomes white.
            if (f == null) return "#FFFFFF";
            string c = f.Color;
            if (string.IsNullOrEmpty(c) && f.Type == "texture") c = f.Approx;
            if (string.IsNullOrEmpty(c) && f.Type == "gradient" && f.Colors.Length > 0) c = f.Colors[0];
            if (string.IsNullOrEmpty(c) || !c.StartsWith("#") || c.Length != 7) c = "#FFFFFF";
            return c;
        }
        // 模板数值按 1584 基准换算为目标字号下的像素
        private static double TplDist(double v, int fs) { return v * fs / 1584.0; }
        /// <summary>
        /// Stroke widths are scaled from a different reference than offsets. For example, at size
        /// 60 a stroke width of 2 becomes 60 × 2 ÷ 39.6 ≈ 3.03 px, while an offset of 100 through
        /// TplDist becomes about 3.8 px.
        /// </summary>
        private static double TplStrokePx(double v, int fs) { return v * fs / 39.6; }
        /// <summary>
        /// Blends two #RRGGBB colours channel by channel after clamping t to 0–1. For example,
        /// #000000 and #FF0000 at 0.5 give #800000. Hex pairs that cannot be parsed count as 0.
        /// </summary>
        private static string HexLerp(string a, string b, double t)
        {
            if (t < 0) t = 0; if (t > 1) t = 1;
            Func<string, int, int> c = (hex, i) => { int v = 0; int.TryParse(hex.Substring(i, 2), System.Globalization.NumberStyles.HexNumber, null, out v); return v; };
            return string.Format("#{0:X2}{1:X2}{2:X2}",
                (int)Math.Round(c(a, 1) + (c(b, 1) - c(a, 1)) * t),
                (int)Math.Round(c(a, 3) + (c(b, 3) - c(a, 3)) * t),
                (int)Math.Round(c(a, 5) + (c(b, 5) - c(a, 5)) * t));
        }
        /// <summary>渐变色条带：返回 [t0, t1, 色] 列表（0=顶 1=底），每段取相邻两色的中间色，零宽段跳过。</summary>
        private static List<object[]> GradBands(TplFill fill)
        {
            // Turns gradient stops into flat colour bands, since each ASS event can fill with only
            // one colour.
            var stops = new List<double[]>(); var cols = new List<string>();
            for (int i = 0; i < fill.Colors.Length; i++)
            {
                // Missing positions are spread evenly; for example, three colours without percents
                // sit at 0, 0.5 and 1. Positions are then clamped to 0–1.
                double p = i < fill.Percents.Length ? fill.Percents[i] : (fill.Colors.Length > 1 ? (double)i / (fill.Colors.Length - 1) : 0);
                if (p < 0) p = 0; if (p > 1) p = 1;
                stops.Add(new[] { p }); cols.Add(fill.Colors[i]);
            }
            // A simple exchange sort by position that swaps colours along with their stops, so
            // every colour stays paired with its position.
            for (int i = 0; i + 1 < stops.Count; i++)
                for (int j = i + 1; j < stops.Count; j++)
                    if (stops[j][0] < stops[i][0]) { double tmp = stops[i][0]; stops[i][0] = stops[j][0]; stops[j][0] = tmp; string ct = cols[i]; cols[i] = cols[j]; cols[j] = ct; }
            // The ends are padded to 0 and 1 with the edge colours, so the bands always cover the
            // full range.
            if (stops.Count == 0 || stops[0][0] > 0) { stops.Insert(0, new double[] { 0 }); cols.Insert(0, cols.Count > 0 ? cols[0] : "#FFFFFF"); }
            if (stops[stops.Count - 1][0] < 1) { stops.Add(new double[] { 1 }); cols.Add(cols[cols.Count - 1]); }
            var bands = new List<object[]>();
            for (int i = 0; i + 1 < stops.Count; i++)
            {
                // Each band takes the midpoint colour of its two stops, and empty bands are
                // skipped. For example, red at 0.2 and blue at 1 give bands 0–0.2 in red and 0.2–1
                // in #800080.
                double t0 = stops[i][0], t1 = stops[i + 1][0]; if (t1 - t0 < 1e-6) continue;
                bands.Add(new object[] { t0, t1, HexLerp(cols[i], cols[i + 1], 0.5) });
            }
            return bands;
        }

        /// <summary>
        /// 按文字模板转成 ASS 渲染事件（多层字 + 描边 + 渐变/贴图填色）。
        /// 渐变填充用“横向条带 \clip”分层叠画近似；贴图填色取近似色。
        /// </summary>
        private bool TplTextEvents(TextItem t, int w, int h, List<string> events,
            bool globalTiming = false)
        {
            // Returns false only when the template id is not in the list. A missing font still
            // returns true after logging, so that text is simply not drawn.
            Dictionary<string, TplStyle> tpl = TplData();
            if (tpl == null || !tpl.ContainsKey(t.Tpl)) return false;
            TplStyle sty = tpl[t.Tpl];
            string fontfilePre = this.FontFile(t.Font);
            if (fontfilePre == "") { Log("本机找不到字体（模板），跳过一条文字：" + t.Content); return true; }
            string family = FontFamily(fontfilePre);
            if (family.Length == 0) family = "sans-serif";
            // The size is clamped to 12–400 on the 1080-wide reference and scaled to the canvas,
            // never below 12; for example, 60 on a 720-wide canvas gives 40.
            int fs = Math.Max(12, Math.Min(400, t.Size)); int fsFinal = Math.Max(12, (int)Math.Round((double)fs * w / 1080.0));
            // The animation time is clamped to 0.2–5 s and used as the fade-in length in
            // milliseconds.
            double animDur = Math.Max(0.2, Math.Min(5.0, t.AnimDur)); int ms = (int)Math.Round(animDur * 1000);
            int spPre = TextSpacingPx(t, w);
            string endPre = AssEndTime(t, globalTiming);
            int[] absPre = TextAbsXY(t, w, h);
            int safePre = TextSafeWidth(w, fsFinal, absPre, t);
            List<string> linesFit = WrapLines(t.Content, fs, w);
            // Fitting may shrink the font and spacing, and every later step, including layer
            // offsets and stroke widths, uses the fitted size.
            FitTextToWidth(linesFit, ref fsFinal, ref spPre, safePre);
            // WrapLines returns an empty list only for empty content, which BuildAss filters out
            // earlier; this keeps one line for the layout math anyway.
            if (linesFit.Count == 0) linesFit.Add(t.Content);
            int[] posPre = AssPos(string.IsNullOrEmpty(t.Pos) ? "mc" : t.Pos, w, h, t.Dx, t.Dy, absPre);
            double widestF = TextBlockUnits(linesFit, fsFinal, spPre);
            int[] xyPre = TextBlockXY(string.IsNullOrEmpty(t.Pos) ? "mc" : t.Pos, w, h,
                t.Dx, t.Dy, fsFinal, linesFit.Count, widestF, absPre);
            // The text block size, plus 8 px, used only to size the gradient clip rectangle.
            int bw = (int)Math.Round(widestF * fsFinal) + 8;
            int bh = (int)Math.Round((linesFit.Count - 1) * fsFinal * 1.35 + fsFinal * 1.15) + 8;

            // 渐变条带的 clip 边界必须包住全部外扩（dx/dy 位移 + 描边外缘），否则勾边会被裁掉
            double pad = 0;
            // pad keeps the largest layer offset on either axis and adds every layer's stroke
            // width, so two stroked layers add both widths.
            foreach (TplLayer ly in sty.Layers)
            {
                pad = Math.Max(pad, Math.Abs(TplDist(ly.Dx, fsFinal)));
                pad = Math.Max(pad, Math.Abs(TplDist(ly.Dy, fsFinal)));
                if (ly.Stroke != null) pad += TplStrokePx(ly.Stroke.Width, fsFinal);
            }
            int pd = (int)Math.Ceiling(pad) + 6;
            // The clip rectangle is the text block grown by pd on every side and clamped to the
            // canvas.
            int cx = Math.Max(0, xyPre[0] - pd), cy = Math.Max(0, xyPre[1] - pd);
            int cr = Math.Min(w, xyPre[0] + bw + pd), cb = Math.Min(h, xyPre[1] + bh + pd);

            // Joins the fitted lines and escapes them once, so every layer and band event shows
            // identical text.
            string txt = AssEscape(string.Join("\n", linesFit));
            string fadeTag = animDur >= 0.2 ? string.Format(System.Globalization.CultureInfo.InvariantCulture,
                @"\alpha&HFF&\t(0,{0},\alpha&H00&)", ms) : "";
            // Tags shared by every event of this text: family, fitted size, bold, and spacing when
            // it is non-zero.
            string common = @"\fn" + family + @"\fs" + fsFinal + @"\b1" + (spPre != 0 ? @"\fsp" + spPre.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
            // One event per template layer, each shifted by its own offset and drawn with its fill
            // colour; layers are emitted in list order, all on ASS layer 0.
            foreach (TplLayer ly in sty.Layers)
            {
                int ddx = (int)Math.Round(TplDist(ly.Dx, fsFinal));
                int ddy = (int)Math.Round(TplDist(ly.Dy, fsFinal));
                string light = TplFillHex(ly.Fill);
                // The layer's offset moves only the \pos point; alignment and fitted size are the
                // same as for the fill layer.
                string tags = @"\an" + posPre[0] + @"\pos(" + (posPre[1] + ddx) + "," + (posPre[2] + ddy) + ")" + common + @"\1c" + AssColor(light, 0);
                if (ly.Stroke != null)
                {
                    // Stroke colour comes from the stroke's own fill, or else the layer's fill;
                    // without a stroke the border is switched off.
                    double sw = TplStrokePx(ly.Stroke.Width, fsFinal);
                    string dark = TplFillHex(ly.Stroke.Fill != null ? ly.Stroke.Fill : ly.Fill);
                    tags += @"\bord" + sw.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + @"\3c" + AssColor(dark, 0);
                }
                else tags += @"\bord0";
                tags += @"\shad0" + fadeTag;
                events.Add("Dialogue: 0,0:00:00.00," + endPre + ",Def,,0,0,0,,{" + tags + "}" + txt);
            }
            // 填色层：横向条带裁剪
            TplFill fill = sty.Fill != null ? sty.Fill : new TplFill();
            // A gradient is approximated by one event per band, each clipped to a horizontal strip
            // of the clip rectangle.
            if (fill.Type == "gradient" && fill.Colors.Length > 1)
            {
                int bandH = Math.Max(1, cb - cy);
                foreach (object[] b in GradBands(fill))
                {
                    double t0 = (double)b[0], t1 = (double)b[1]; string col = (string)b[2];
                    // A band's rows come from y = cb − t × height. For example, cy 100, cb 300 and
                    // a band from 0.2 to 1 cover rows 100 to 260.
                    int by0 = (int)Math.Round(cb - t1 * bandH), by1 = (int)Math.Round(cb - t0 * bandH);
                    // Bands that round to less than one row are skipped.
                    if (by1 - by0 < 1) continue;
                    string tags = @"\an" + posPre[0] + @"\pos(" + posPre[1] + "," + posPre[2] + ")" + common + @"\1c" + AssColor(col, 0) + @"\bord0\shad0" +
                        string.Format(System.Globalization.CultureInfo.InvariantCulture, @"\clip({0},{1},{2},{3})", cx, by0, cr, by1) + fadeTag;
                    events.Add("Dialogue: 0,0:00:00.00," + endPre + ",Def,,0,0,0,,{" + tags + "}" + txt);
                }
            }
            else
            {
                // Any other fill type becomes one flat colour on top of the layers.
                string col = TplFillHex(fill);
                string tags = @"\an" + posPre[0] + @"\pos(" + posPre[1] + "," + posPre[2] + ")" + common + @"\1c" + AssColor(col, 0) + @"\bord0\shad0" + fadeTag;
                events.Add("Dialogue: 0,0:00:00.00," + endPre + ",Def,,0,0,0,,{" + tags + "}" + txt);
            }
            return true;
        }

        /// <summary>
        /// joyjump 快乐跳动的帧序列：每行 {进度 p（0-1）, 纵向偏移 dy（按字号，负数上跳）, 纵向缩放, 不透明度}。
        /// </summary>
        private static double[,] JoyjumpFrames() {
            return new double[,] {
                {0,0.55,0.6,0}, {0.24,-0.22,1.0,1.0}, {0.43,0.07,0.9,1.0},
                {0.62,-0.14,1.06,1.0}, {0.79,0.025,1.0,1.0}, {1.0,0.0,1.0,1.0}
            };
        }

        /// <summary>保形分段三次（Monotone cubic Hermite）插值，求进度 p 处的 {dy, 纵向缩放, 不透明度}。</summary>
        private static double[] JoyjumpSample(double p) {
            // Before the first key and after the last, the end values are held. At a key time the
            // result equals that key; for example, p 0.24 gives offset -0.22, scale 1.0 and
            // opacity 1.0.
            double[,] f = JoyjumpFrames(); int n = f.GetLength(0);
            if (p <= 0) return new[] { f[0, 1], f[0, 2], f[0, 3] };
            if (p >= 1) return new[] { f[n - 1, 1], f[n - 1, 2], f[n - 1, 3] };
            double[] value = new double[3]; int[] cols = new[] { 1, 2, 3 };
            for (int cc = 0; cc < 3; cc++) {
                int c = cols[cc]; double[] delta = new double[n - 1]; double[] slope = new double[n - 1]; double[] tan = new double[n];
                for (int i = 0; i < n - 1; i++) { delta[i] = f[i + 1, 0] - f[i, 0]; slope[i] = (f[i + 1, c] - f[i, c]) / delta[i]; }
                // The first tangent uses a three-point estimate; it is set to 0 if it points
                // against the first slope and limited to three times that slope when the slope
                // changes sign at the next key.
                tan[0] = ((2 * delta[0] + delta[1]) * slope[0] - delta[0] * slope[1]) / (delta[0] + delta[1]);
                if (tan[0] * slope[0] <= 0) tan[0] = 0; else if (slope[0] * slope[1] < 0 && Math.Abs(tan[0]) > Math.Abs(3 * slope[0])) tan[0] = 3 * slope[0];
                for (int i = 1; i < n - 1; i++) {
                    // Interior tangents are 0 where the slope changes sign, and a weighted
                    // harmonic mean of the neighbouring slopes otherwise, so the curve stays
                    // between neighbouring key values. The last tangent is never set and stays 0.
                    if (slope[i - 1] * slope[i] <= 0) tan[i] = 0; else {
                        double a = 2 * delta[i] + delta[i - 1], b = delta[i] + 2 * delta[i - 1]; tan[i] = (a + b) / (a / slope[i - 1] + b / slope[i]);
                    }
                }
                // Finds the segment that contains p; a p equal to a key time stays in the segment
                // ending at that key.
                int seg = 0; while (seg < n - 2 && p > f[seg + 1, 0]) seg++;
                double h = f[seg + 1, 0] - f[seg, 0], t = (p - f[seg, 0]) / h, t2 = t * t, t3 = t2 * t;
                // The cubic Hermite formula with segment length h, evaluated at local time t
                // between 0 and 1.
                value[cc] = (2 * t3 - 3 * t2 + 1) * f[seg, c] + (t3 - 2 * t2 + t) * h * tan[seg] + (-2 * t3 + 3 * t2) * f[seg + 1, c] + (t3 - t2) * h * tan[seg + 1];
            }
            return value;
        }

        /// <summary>逐字错峰后的本地进度：norm 为整体进度，rank 为该字在全部字中的位置（0-1），进入阶段用平滑曲线过渡。</summary>
        private static double JoyjumpProgress(double norm, double rank) {
            // Later characters, with rank near 1, start up to 0.27 of the animation later. The
            // delay is eased away by 0.68, after which every character follows the overall
            // progress.
            double stagger = 0.27 * rank;
            if (norm >= 0.68) return norm;
            // For example, rank 1 at norm 0.2: progress clamps to 0, so the result is 0.2 − 0.27 =
            // −0.07, which JoyjumpSample treats as the start.
            double progress = (norm - stagger) / (0.68 - stagger);
            progress = Math.Max(0, Math.Min(1, progress));
            // The polynomial 6p⁵ − 15p⁴ + 10p³ rises from 0 to 1 with zero slope at both ends, so
            // the delay fades in and out without a jump.
            double smooth = progress * progress * progress * (progress * (progress * 6 - 15) + 10);
            return norm - stagger + stagger * smooth;
        }

        private static double JoyjumpTimeForProgress(double target, double rank) {
            // Inverts JoyjumpProgress by 32 bisection steps over 0–1, relying on progress rising
            // over time; it returns the normalised time at which a character reaches the target
            // progress.
            double minT = 0, maxT = 1;
            for (int i = 0; i < 32; i++) {
                double mid = (minT + maxT) / 2;
                if (JoyjumpProgress(mid, rank) < target) minT = mid; else maxT = mid;
            }
            return (minT + maxT) / 2;
        }

        private static string JoyjumpAssTime(double seconds)
        {
            // Formats seconds in ASS centiseconds; for example, 75.456 s gives 0:01:15.46.
            // Negative input clamps to zero.
            int cs = Math.Max(0, (int)Math.Round(seconds * 100.0));
            int h = cs / 360000; cs %= 360000; int m = cs / 6000; cs %= 6000; int s = cs / 100; int c = cs % 100;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}.{3:00}", h, m, s, c);
        }

        /// <summary>
        /// Builds a filled rectangle as an ASS vector drawing (\p1) with its top-left corner at (x,
        /// y). For example, 200×80 gives the path m 0 0 l 200 0 200 80 0 80.
        /// </summary>
        private static string AssBoxEvent(string color, int x, int y, int width, int height,
            string endTime = "9:59:59.99")
        {
            string bg = SafeTextColor(color, "#2F4F7F");
            string shape = "m 0 0 l " + width.ToString()
                + " 0 " + width.ToString() + " " + height.ToString()
                + " 0 " + height.ToString();
            // The fill colour is opaque and border and shadow are off, so only the flat rectangle
            // shows; \p0 after the path ends drawing mode.
            string tags = "{\\an7\\pos(" + x.ToString() + "," + y.ToString()
                + ")\\1c" + AssColor(bg, 0) + "\\1a&H00&\\bord0\\shad0\\p1}";
            return "Dialogue: 0,0:00:00.00," + endTime + ",Def,,0,0,0,," + tags + shape + "{\\p0}";
        }

        /// <summary>
        /// 快乐跳动：拆分为逐字 ASS 事件；每字按采样帧分段 \move，并以逐字宽度/间距横向排布。
        /// </summary>
        private void JoyjumpTextEvents(TextItem t, int w, int h, int fs, double dur, string family, string color,
            string outline, List<string> lines,
            List<string> events, bool globalTiming = false)
        {
            // Emits the joyjump animation as separate events per character, since each character
            // needs its own timing, vertical move, scale and opacity.
            double displayEnd = GlobalDisplaySeconds(t, globalTiming);
            int spacingPx = TextSpacingPx(t, w);
            double widest = 0;
            foreach (string line in lines) {
                double units = 0;
                // This width estimate adds the spacing after every character, including the last
                // one on a line.
                foreach (char ch in line) units += (ch < 128 ? 0.55 : 1.0) + spacingPx / (double)Math.Max(1, fs);
                widest = Math.Max(widest, units);
            }
            int[] xy = TextBlockXY(string.IsNullOrEmpty(t.Pos) ? "mc" : t.Pos, w, h, t.Dx, t.Dy,
                fs, lines.Count, Math.Max(1.0, widest), TextAbsXY(t, w, h));
            // Parallel lists: character, centre x and centre y. Whitespace takes up room but gets
            // no entry.
            var glyphs = new List<char>(); var gx = new List<int>(); var gy = new List<int>();
            for (int li = 0; li < lines.Count; li++) {
                double offset = 0;
                foreach (char ch in lines[li]) {
                    double units = ch < 128 ? 0.55 : 1.0;
                    if (!char.IsWhiteSpace(ch)) {
                        glyphs.Add(ch);
                        // A character's centre is the block's left edge plus the running offset
                        // plus half the character width; its y is the line top plus 0.58 em, and
                        // \an5 centres the character on that point.
                        gx.Add((int)Math.Round(xy[0] + offset + units * fs / 2.0));
                        gy.Add((int)Math.Round(xy[1] + li * fs * 1.35 + fs * 0.58));
                    }
                    offset += units * fs + spacingPx;
                }
            }
            // A text made only of whitespace produces no events.
            if (glyphs.Count == 0) return;
            double[,] frames = JoyjumpFrames();
            var sampledProgress = new List<double>();
            // Samples every key time plus the midpoint of each gap, then 1: 0, 0.12, 0.24, 0.335,
            // 0.43, 0.525, 0.62, 0.705, 0.79, 0.895 and 1. That gives ten steps per character.
            for (int fi = 0; fi < frames.GetLength(0) - 1; fi++) {
                sampledProgress.Add(frames[fi, 0]);
                sampledProgress.Add((frames[fi, 0] + frames[fi + 1, 0]) / 2.0);
            }
            sampledProgress.Add(1);
            string tags = "\\fn" + family + "\\fs" + fs + "\\1c" + AssColor(color, 0);
            // The outline tags follow the same rules as BuildAss: a coloured border when a width
            // is set, a soft shadow, or neither.
            if (outline == "border" && TextOutlineWidth(t, w) > 0)
                tags += "\\bord" + TextOutlineWidth(t, w) + "\\3c" + AssColor(SafeTextColor(t.OutlineColor, "#000000"), 0) + "\\3a&H00&\\shad0";
            else if (outline == "border") tags += "\\bord0\\shad0";
            else if (outline == "shadow") tags += "\\bord0\\shad" + Math.Max(2, (int)Math.Round(fs / 12.0)) + "\\4a&H66000000";
            else tags += "\\bord0\\shad0";
            for (int gi = 0; gi < glyphs.Count; gi++) {
                // rank spreads characters evenly from 0 to 1 in reading order, so a single
                // character gets rank 0.
                double rank = glyphs.Count == 1 ? 0 : gi / (double)(glyphs.Count - 1);
                for (int fi = 0; fi < sampledProgress.Count - 1; fi++) {
                    double fromP = sampledProgress[fi], toP = sampledProgress[fi + 1];
                    // Each step's start and end are found by inverting the staggered progress and
                    // scaling by the animation length, so later characters get later and shorter
                    // opening steps.
                    double startT = JoyjumpTimeForProgress(fromP, rank) * dur;
                    double endT = JoyjumpTimeForProgress(toP, rank) * dur;
                    // With a display limit, steps that would start at or after it are dropped and
                    // a step crossing it is cut at the limit.
                    if (displayEnd > 0) {
                        if (startT >= displayEnd) continue;
                        endT = Math.Min(endT, displayEnd);
                    }
                    // Steps shorter than 8 ms are skipped, since they would round to less than one
                    // centisecond in ASS time.
                    if (endT - startT < 0.008) continue;
                    int segMs = Math.Max(1, (int)Math.Round((endT - startT) * 1000.0));
                    double[] fromSample = JoyjumpSample(fromP), toSample = JoyjumpSample(toP);
                    // The sampled offset is in em and negative means up; for example, −0.22 at
                    // size 60 puts the character 13 px above its rest position.
                    int movedFrom = (int)Math.Round(gy[gi] - fromSample[0] * fs);
                    int movedTo = (int)Math.Round(gy[gi] - toSample[0] * fs);
                    // Opacity becomes ASS alpha, where &H00 is opaque; opacity 1 gives &H00 and
                    // opacity 0 gives &HFF.
                    int fromA = Math.Max(0, Math.Min(255, (int)Math.Round((1.0 - fromSample[2]) * 255.0)));
                    int toA = Math.Max(0, Math.Min(255, (int)Math.Round((1.0 - toSample[2]) * 255.0)));
                    // Within each step, \move shifts the character vertically and \t interpolates
                    // height scale and alpha over the same milliseconds; the width stays at 100%.
                    string moveTags = "{" + tags + "\\an5\\move(" + gx[gi] + "," + movedFrom
                        + "," + gx[gi] + "," + movedTo + ",0," + segMs + ")\\fscx100\\fscy"
                        + (fromSample[1] * 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                        + "\\alpha&H" + fromA.ToString("X2")
                        + "&\\t(0," + segMs + ",\\fscy"
                        + (toSample[1] * 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                        + "\\alpha&H" + toA.ToString("X2") + "&)}";
                    // In box mode characters go on layer 1, so they sit above the background
                    // rectangle, which is on layer 0.
                    int layer = t.Outline == "box" ? 1 : 0;
                    events.Add("Dialogue: " + layer.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                        + JoyjumpAssTime(startT) + "," + JoyjumpAssTime(endT)
                        + ",Def,,0,0,0,," + moveTags + AssEscape(glyphs[gi].ToString()));
                }
                // 动画结束后的静止帧持续到显示结束。
                string finalTags = "{" + tags + "\\an5\\pos(" + gx[gi] + "," + gy[gi]
                    + ")\\fscx100\\fscy100\\alpha&H00&}";
                int finalLayer = t.Outline == "box" ? 1 : 0;
                // After the animation each character stays at rest until the display end, but only
                // when there is no limit or the limit falls after the animation.
                if (displayEnd <= 0 || displayEnd > dur)
                    events.Add("Dialogue: " + finalLayer.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + "," + JoyjumpAssTime(dur) + "," + AssEndTime(t, globalTiming)
                        + ",Def,,0,0,0,," + finalTags + AssEscape(glyphs[gi].ToString()));
            }
        }
        /// <summary>
        /// 把同一组动画/模板文字转成一份 advanced-SubStation (.ass) 字幕文件，由 ffmpeg 的
        /// subtitles 滤镜（libass）一次渲染所有行。
        /// </summary>
        private string BuildAss(List<TextItem> texts, int w, int h, string dir, string prefix,
            bool globalTiming = false)
        {
            // Turns the items into ASS events and writes one script. It returns the path, or an
            // empty string when no event was produced or the write failed.
            var events = new List<string>();
            int rendered = 0;
            foreach (TextItem t in texts)
            {
                // Blank and disabled items are skipped, as in BuildTextVf.
                if (t == null || t.Content == null || t.Content.Trim().Length == 0) continue;
                if (t.Enabled == 0) continue;
                string endTime = AssEndTime(t, globalTiming);
                // A template takes precedence over the animation; TplTextEvents adds its own
                // events and the item is finished.
                if (!string.IsNullOrEmpty(t.Tpl)) { TplTextEvents(t, w, h, events, globalTiming); continue; }
                // Animations not in AssAnims produce nothing here.
                if (Array.IndexOf(AssAnims, t.Anim ?? "") < 0) continue;

                string fontfile = this.FontFile(t.Font);
                if (fontfile == "") { Log("本机找不到字体（ASS），跳过一条文字：" + t.Content); continue; }
                string family = FontFamily(fontfile);
                if (family.Length == 0) family = "sans-serif";
                int fs = Math.Max(12, Math.Min(400, t.Size));
                // The size is scaled from the 1080-wide reference and never drops below 12.
                int fsFinal = Math.Max(12, (int)Math.Round((double)fs * w / 1080.0));
                // An invalid colour falls back to white; the outline defaults to border when
                // unset.
                string colorHex = Regex.IsMatch(t.Color ?? "", @"^#[0-9a-fA-F]{6}$") ? t.Color : "#FFFFFF";
                double animDur = Math.Max(0.2, Math.Min(5.0, t.AnimDur));
                if (animDur <= 0) animDur = 0.8;
                string outline = t.Outline ?? "border";
                int spacingPx = TextSpacingPx(t, w);

                int[] absAss = TextAbsXY(t, w, h);
                int safeAss = TextSafeWidth(w, fsFinal, absAss, t);
                List<string> lines = WrapLines(t.Content, fs, w);
                // Fitting may shrink the font and spacing, and everything after this, including
                // clip sizes and box sizes, uses the fitted values.
                FitTextToWidth(lines, ref fsFinal, ref spacingPx, safeAss);
                if (lines.Count == 0) lines.Add(t.Content);
                int[] pos = AssPos(string.IsNullOrEmpty(t.Pos) ? "mc" : t.Pos, w, h, t.Dx, t.Dy, absAss);
                double widestAssUnits = TextBlockUnits(lines, fsFinal, spacingPx);
                int[] xy = TextBlockXY(string.IsNullOrEmpty(t.Pos) ? "mc" : t.Pos, w, h, t.Dx, t.Dy,
                    fsFinal, lines.Count, widestAssUnits, absAss);
                // 动画裁剪区域的外扩：box 样式用背景内边距，其它样式按描边宽度至少 4px（防止裁掉描边）。
                int padding = (t.Outline == "box")
                    ? TextBoxPadding(t, w)
                    : Math.Max(4, TextOutlineWidth(t, w) + 2);
                // The wipe clip area is the text block plus padding on each side, grown by the
                // padding again and clamped to the canvas. For example, corner (390, 1792), a
                // 300×69 block and padding 4 give a clip from (386, 1788) to (702, 1873).
                int bw = (int)Math.Round(widestAssUnits * fsFinal) + padding * 2;
                int bh = (int)Math.Round((lines.Count - 1) * fsFinal * 1.35 + fsFinal * 1.15) + padding * 2;
                int cx = Math.Max(0, xy[0] - padding);
                int cy = Math.Max(0, xy[1] - padding);
                int cr = Math.Min(w, xy[0] + bw + padding);
                int cb = Math.Min(h, xy[1] + bh + padding);

                string text = AssEscape(string.Join("\n", lines));

                // 背景框走独立的 \p1 矩形绘图事件（layer 0），文字在 layer 1 之上。
                if (outline == "box")
                {
                    // The box width counts the spacing after every character, so the box reaches a
                    // little past the last character; it starts the padding distance above and
                    // left of the text corner.
                    double boxTextW = 0;
                    foreach (string ln in lines)
                    {
                        double lineW = 0;
                        foreach (char ch in ln) lineW += (ch < 128 ? 0.55 : 1.0) * fsFinal + spacingPx;
                        boxTextW = Math.Max(boxTextW, lineW);
                    }
                    int boxPad = TextBoxPadding(t, w);
                    int boxX = Math.Max(0, xy[0] - boxPad);
                    int boxY = Math.Max(0, xy[1] - boxPad);
                    int boxW = Math.Max(1, (int)Math.Ceiling(boxTextW) + boxPad * 2);
                    int boxH = Math.Max(1, (int)Math.Ceiling((lines.Count - 1) * fsFinal * 1.35 + fsFinal * 1.15) + boxPad * 2);
                    // The box event uses the same end time as the text, so both disappear together
                    // when a display limit is set.
                    events.Add(AssBoxEvent(t.BoxColor, boxX, boxY, boxW, boxH, endTime));
                }
                rendered++;

                // The full animation time in milliseconds, and 60% of it, used for the faster
                // parts of the entrances.
                int msStart = (int)Math.Round(animDur * 1000);
                int msPop = (int)Math.Round(animDur * 600);
                string eventTags;
                string layer = (outline == "box") ? "1" : "0";

                // Tags shared by every animation: family, size, colour, spacing and outline style,
                // followed by position and the animation tags.
                string styleTags = @"\fn" + family + @"\fs" + fsFinal.ToString() + @"\1c" + AssColor(colorHex, 0)
                    + (spacingPx != 0 ? @"\fsp" + spacingPx.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
                if (outline == "border" && TextOutlineWidth(t, w) > 0)
                    styleTags = styleTags + @"\bord" + TextOutlineWidth(t, w)
                        + @"\3c" + AssColor(SafeTextColor(t.OutlineColor, "#000000"), 0)
                        + @"\3a&H00&\shad0";
                else if (outline == "border") styleTags = styleTags + @"\bord0\shad0";
                else if (outline == "shadow")
                    styleTags = styleTags + @"\bord0\shad" + Math.Max(2, (int)Math.Round(fsFinal / 12.0)) + @"\4a&H66000000";
                else styleTags = styleTags + @"\bord0\shad0";
                string posTags = @"\an" + pos[0] + @"\pos(" + pos[1] + "," + pos[2] + ")";

                switch (t.Anim)
                {
                    // joyjump builds its own per-character events and skips the single-event path
                    // below.
                    case "joyjump":
                        JoyjumpTextEvents(t, w, h, fsFinal, animDur, family, colorHex, outline, lines, events, globalTiming);
                        continue;
                    // wipe starts the clip as a 2 px strip at the left edge of the area and widens
                    // it to the full area over the animation time, revealing the text left to
                    // right.
                    case "wipe":
                        // 水平擦除：clip 从左缘扩到右缘。
                        eventTags = "{" + styleTags + posTags + string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            @"\clip({0},{1},{2},{3})\t(0,{4},\clip({5},{1},{6},{3}))",
                            cx, cy, cx + 2, cb, msStart, cx, cr) + "}";
                        break;
                    case "wipeup":
                        // wipeup starts as a 2 px strip at the bottom edge and grows upward to the
                        // full area, revealing the text from below.
                        eventTags = "{" + styleTags + posTags + string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            @"\clip({0},{1},{2},{3})\t(0,{4},\clip({0},{5},{2},{3}))",
                            cx, cb - 2, cr, cb, msStart, cy) + "}";
                        break;
                    case "zoomin":
                        // zoomin starts at 12% scale and invisible, grows to 108% over 60% of the
                        // time, settles at 100% by the end and fades in over the first 60%.
                        eventTags = "{" + styleTags + posTags + string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            @"\fscx12\fscy12\alpha&HFF&\t(0,{0},\fscx108\fscy108)\t({1},{2},\fscx100\fscy100)\t(0,{3},\alpha&H00&)",
                            msPop, msPop, msStart, msPop) + "}";
                        break;
                    case "rotate":
                        // rotate turns from −140° to upright over the whole animation time and
                        // fades in over its first 60%.
                        eventTags = "{" + styleTags + posTags + string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            @"\frz-140\alpha&HFF&\t(0,{0},\frz0)\t(0,{1},\alpha&H00&)",
                            msStart, msPop) + "}";
                        break;
                    // glow adds a blurred, half-transparent copy on layer 1 that becomes more
                    // opaque over time, then the sharp text fades in through the main event.
                    case "glow":
                        // 先铺一层模糊发光底
                        events.Add("Dialogue: 1,0:00:00.00," + endTime + ",Def,,0,0,0,,{" + styleTags + posTags
                            + string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                @"\blur10\alpha&H70&\t(0,{0},\alpha&H3C&)", msStart)
                            + "}" + text);
                        eventTags = "{" + styleTags + posTags + string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            @"\alpha&HFF&\t(0,{0},\alpha&H00&)", msStart) + "}";
                        break;
                    // ktype uses karaoke \kf so each character is revealed by a sweep in sequence.
                    case "ktype":
                    {
                        // 逐字 \kf 揭示：每个字的时长按字宽占比分配。
                        var charList = new List<char>();
                        foreach (string ln in lines)
                            foreach (char ch in ln) charList.Add(ch);
                        double totalW = 0;
                        foreach (char ch in charList) totalW += (ch < 128 ? 0.55 : 1.0);
                        if (totalW <= 0) totalW = 1;
                        // Each character gets centiseconds in proportion to its width estimate, at
                        // least 1. For example, AB中 with 1 s: 2.1 em over 100 cs gives 26, 26 and
                        // 48.
                        int totalCs = (int)Math.Round(animDur * 100.0);
                        var sb = new StringBuilder();
                        foreach (char ch in charList)
                        {
                            int cs = Math.Max(1, (int)Math.Round((ch < 128 ? 0.55 : 1.0) / totalW * totalCs));
                            sb.Append(@"{\kf").Append(cs).Append("}");
                            sb.Append(AssEscape(ch.ToString()));
                        }
                        // The joined text is replaced by the karaoke-tagged characters; the line
                        // breaks between lines are not kept in this string.
                        text = sb.ToString();
                        eventTags = "{" + styleTags + posTags + "}";
                        break;
                    }
                    default:
                        rendered--; continue;
                }
                // One event per item, on layer 1 in box mode and layer 0 otherwise, lasting until
                // the end time.
                events.Add("Dialogue: " + layer + ",0:00:00.00," + endTime + ",Def,,0,0,0,,"
                    + eventTags + text);
            }
            if (events.Count == 0) return "";

            var script = new StringBuilder();
            script.Append("[Script Info]\n");
            script.Append("; Generated by VideoSplicerClient\n");
            script.Append("ScriptType: v4.00+\n");
            // PlayRes matches the canvas, so every \pos coordinate and size in the events is in
            // output pixels.
            script.Append("PlayResX: ").Append(w).Append("\n");
            script.Append("PlayResY: ").Append(h).Append("\n");
            script.Append("WrapStyle: 2\n");          // 不自动换行（多行靠 \N）
            // Border and shadow sizes scale with the video size rather than a default script
            // resolution.
            script.Append("ScaledBorderAndShadow: yes\n");
            script.Append("\n[V4+ Styles]\n");
            script.Append("Format: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n");
            // The Def style is only a base: every event overrides font, size, colour and alignment
            // with inline tags.
            script.Append("Style: Def,sans-serif,60,&H00FFFFFF,&HFFFFFFFF,&H1A000000,&H66000000,0,0,0,0,100,100,0,0,1,3,0,5,10,10,10,1\n");
            script.Append("\n[Events]\n");
            script.Append("Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n");
            script.Append(string.Join("\n", events.ToArray())).Append("\n");

            // Written as UTF-8 without a byte-order mark so the script starts directly with its
            // section header.
            string assPath = Path.Combine(dir, prefix + ".ass");
            try { File.WriteAllText(assPath, script.ToString(), new UTF8Encoding(false)); }
            catch { return ""; }
            return assPath;
        }
        // ffmpeg 滤镜参数内的路径里，':' 与 '\' 都需转义。
        private static string FilterPath(string p)
        {
            // For example, C:\w\a.ass becomes C\:/w/a.ass, so the drive colon does not end the
            // filter option.
            return p.Replace("\\", "/").Replace(":", "\\:");
        }
        // 命令行参数加引号：按 Windows 命令行规则转义内部的双引号与其前面的反斜杠。
        private static string QuoteArg(string value)
        {
            // Wraps a value in double quotes using the Windows command-line rules. Backslashes are
            // doubled only when they come before a quote or the closing quote. For example, C:\a
            // b\ becomes "C:\a b\\" and say "hi" becomes "say \"hi\"".
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? "")
            {
                if (c == '\\') { backslashes++; continue; }
                if (c == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); }
                else { sb.Append('\\', backslashes); sb.Append(c); }
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
        // 构建本机渲染用的 -vf 文字滤镜链：普通文字走 drawtext，
        // 动画/模板文字收集后走 ASS 字幕烧录。
        private string BuildTextVf(List<TextItem> texts, int w, int h, string dir, string prefix,
            bool globalTiming = false)
        {
            // Returns a comma-joined filter chain for -vf, or an empty string when nothing can be
            // drawn. Text files are named from prefix and running indexes, so calls that share a
            // folder need different prefixes.
            if (texts == null || texts.Count == 0 || w <= 0 || h <= 0) return "";
            var chains = new List<string>();          // 每条文字/片段一个滤镜
            var assItems = new List<TextItem>();      // 需动画特效的文字 → 收集后交 BuildAss 处理
            // segIdx numbers the text files and box files of this call, so every piece of every
            // item gets its own file name.
            int segIdx = 0;
            foreach (TextItem t in texts)
            {
                if (t == null || t.Content == null || t.Content.Trim().Length == 0) continue;
                if (t.Enabled == 0) continue;
                // 模板文字与 ASS 动画文字一律走 ASS 字幕烧录。
                if (!string.IsNullOrEmpty(t.Tpl) || Array.IndexOf(AssAnims, t.Anim ?? "") >= 0) { assItems.Add(t); continue; }
                string fontfile = this.FontFile(t.Font);
                if (fontfile == "") { Log("本机找不到中文字体，跳过一条文字：" + t.Content); continue; }
                try
                {
                    int fs = Math.Max(12, Math.Min(400, t.Size));
                    // The size is scaled from the 1080-wide reference, with a minimum of 12
                    // applied after scaling.
                    int fsFinal = (int)Math.Round((double)fs * w / 1080.0);
                    if (fsFinal < 12) fsFinal = 12;
                    // The colour defaults to white; drawtext wants 0xRRGGBB instead of #RRGGBB.
                    string colorHex = "0xFFFFFF";
                    if (!string.IsNullOrEmpty(t.Color) && t.Color.StartsWith("#") && t.Color.Length == 7)
                        colorHex = "0x" + t.Color.Substring(1);
                    string anim = t.Anim ?? "fade";
                    double animDur = Math.Max(0.2, Math.Min(5.0, t.AnimDur));
                    if (animDur <= 0) animDur = 0.8;
                    string outlineMode = t.Outline ?? "border";
                    int margin = (int)Math.Round(w * 0.055);
                    string pos = string.IsNullOrEmpty(t.Pos) ? "mc" : t.Pos;

                    string xRef;
                    // Positions are ffmpeg expressions using W and H for the frame and text_w and
                    // text_h for the rendered text, so drawtext measures the text itself. Right
                    // and bottom anchors subtract that size and the margin.
                    switch (pos.Length == 2 ? pos.Substring(1) : "c")
                    {
                        case "l": xRef = margin.ToString(); break;
                        case "r": xRef = "W-" + margin + "-text_w"; break;
                        default: xRef = "(W-text_w)/2"; break;
                    }
                    // The format writes the sign: Dx 5 gives +5*W/100 and Dx −5 gives -5*W/100.
                    if (t.Dx != 0) xRef += string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:+#;-#}*W/100", t.Dx);
                    string yRef;
                    switch (pos.Length == 2 ? pos.Substring(0, 1) : "m")
                    {
                        case "t": yRef = margin.ToString(); break;
                        case "b": yRef = "H-" + margin + "-text_h"; break;
                        default: yRef = "(H-text_h)/2"; break;
                    }
                    if (t.Dy != 0) yRef += string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:+#;-#}*H/100", t.Dy);

                    // 自定义坐标覆盖九宫格参考位置。
                    int[] abs = TextAbsXY(t, w, h);
                    // The safe width depends on the absolute x, so fitting happens only after the
                    // coordinates are known.
                    int safeWidth = TextSafeWidth(w, fsFinal, abs, t);
                    List<string> lines = WrapLines(t.Content, fs, w);
                    int spacingPx = TextSpacingPx(t, w);
                    FitTextToWidth(lines, ref fsFinal, ref spacingPx, safeWidth);
                    // Empty for per-clip texts; for global texts with a display time it limits
                    // drawing to the first seconds.
                    string enableExpr = GlobalDisplayEnable(t, globalTiming);
                    if (abs != null)
                    {
                        if (abs[0] >= 0) xRef = abs[0].ToString(System.Globalization.CultureInfo.InvariantCulture);
                        if (abs[1] >= 0) yRef = abs[1].ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // With custom spacing the text is drawn character by character, so text_w no
                    // longer describes the whole block; the position becomes a fixed pixel corner
                    // from the width estimate.
                    if (spacingPx != 0)
                    {
                        double widest = TextBlockUnits(lines, fsFinal, spacingPx);
                        int[] block = TextBlockXY(pos, w, h, t.Dx, t.Dy, fsFinal, lines.Count,
                            widest, abs);
                        xRef = block[0].ToString(System.Globalization.CultureInfo.InvariantCulture);
                        yRef = block[1].ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // 背景框向外撑出 padding：自定义坐标是背景外缘，文字再整体向内偏移 padding。
                    if (outlineMode == "box" && abs != null)
                    {
                        int padding = TextBoxPadding(t, w);
                        // On an axis with an absolute coordinate, xRef or yRef is a plain integer
                        // at this point, so it can be parsed and moved inward by the padding.
                        if (abs[0] >= 0)
                            xRef = (Convert.ToInt32(xRef, System.Globalization.CultureInfo.InvariantCulture)
                                + padding).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        if (abs[1] >= 0)
                            yRef = (Convert.ToInt32(yRef, System.Globalization.CultureInfo.InvariantCulture)
                                + padding).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }

                    // The font path gets the same filter escaping as FilterPath before it goes
                    // into the fontfile option.
                    string ff = fontfile.Replace("\\", "/").Replace(":", "\\:");
                    // min(t/d,1) rises from 0 to 1 over the animation time; for example, d 0.8 at
                    // t 0.4 gives 0.5. For per-clip text, t is time within the clip; for global
                    // text, it is time in the whole video.
                    string fadeInEx = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "min(t/{0:0.00},1)", animDur);
                    string alphaExpr = "";
                    switch (anim)
                    {
                        case "fade":
                            alphaExpr = fadeInEx;
                            break;
                        // down starts 6% of the height above its final place and slides down while
                        // fading in; up starts 6% below and rises.
                        case "down":
                            yRef += "-(1-" + fadeInEx + ")*H*0.06";
                            alphaExpr = fadeInEx;
                            break;
                        case "up":
                            yRef += "+(1-" + fadeInEx + ")*H*0.06";
                            alphaExpr = fadeInEx;
                            break;
                        // left starts 12% of the width right of its final place and moves left;
                        // right starts 12% to the left and moves right.
                        case "left":
                            xRef += "+(1-" + fadeInEx + ")*W*0.12";
                            alphaExpr = fadeInEx;
                            break;
                        case "right":
                            xRef += "-(1-" + fadeInEx + ")*W*0.12";
                            alphaExpr = fadeInEx;
                            break;
                        // pop rises from 5% of the height below with a squared ease, so it slows
                        // as it arrives.
                        case "pop":
                            yRef += "+(1-" + fadeInEx + ")*(1-" + fadeInEx + ")*H*0.05";
                            alphaExpr = fadeInEx;
                            break;
                        case "bounce":
                        {
                            // bounce starts 15% of the height lower and rises into place by half
                            // the time. It then makes two smaller dips of up to 4% and 1.5% of the
                            // height, each a parabola returning to rest. The text is fully opaque
                            // after a quarter of the time.
                            string A = animDur.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                            yRef += string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "+if(lt(t,{0}*0.5),(1-2*t/{0})*(1-2*t/{0})*H*0.15," +
                                "if(lt(t,{0}*0.8),4*(t-{0}*0.5)/({0}*0.3)*(1-(t-{0}*0.5)/({0}*0.3))*H*0.04," +
                                "if(lt(t,{0}),4*(t-{0}*0.8)/({0}*0.2)*(1-(t-{0}*0.8)/({0}*0.2))*H*0.015,0)))",
                                A);
                            alphaExpr = "min(" + fadeInEx + "*4,1)";
                            break;
                        }
                        case "overshoot":
                            // overshoot uses a back-ease: it starts 20% of the width to the left
                            // and passes its place before settling. For example, at fade 0.8 it is
                            // about 0.93% of the width to the right.
                            xRef += string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "+(2.70158*pow({0}-1,3)+1.70158*pow({0}-1,2))*W*0.2", fadeInEx);
                            alphaExpr = "min(" + fadeInEx + "*4,1)";
                            break;
                        case "shakein":
                            // shakein swings horizontally by up to 1.2% of the width, and the
                            // swing shrinks to nothing once the fade reaches 0.4.
                            xRef += string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "+sin(t*25)*max(0,1-2.5*{0})*W*0.012", fadeInEx);
                            alphaExpr = "min(" + fadeInEx + "*3,1)";
                            break;
                        // flicker keeps changing opacity between half and full, scaled by the
                        // fade-in.
                        case "flicker":
                            alphaExpr = fadeInEx + "*(0.5+0.5*abs(sin(t*9)))";
                            break;
                        case "breath":
                            // breath cycles opacity between about 0.44 and 1.0 over 1.6 s, scaled
                            // by the fade-in.
                            alphaExpr = fadeInEx + "*(0.72+0.28*sin(2*PI*t/1.6))";
                            break;
                        case "typewriter":
                        case "charpop":
                        case "linein":
                            // 逐字/逐行动画：每个字或每行各自一条 drawtext，按出场时间错开。
                            if (anim == "typewriter" || anim == "charpop")
                            {
                                // Remembers the requested animation, so the check below can tell
                                // whether the item was drawn per character or switched to a
                                // fallback.
                                string previousAnim = anim;
                                // Parallel lists: line index, character, and column in em, with
                                // spacing already included.
                                var charLines = new List<int>(); var glyphs = new List<char>(); var cols = new List<double>();
                                for (int ri = 0; ri < lines.Count; ri++)
                                {
                                    double col = 0;
                                    foreach (char ch in lines[ri])
                                    {
                                        charLines.Add(ri); glyphs.Add(ch); cols.Add(col);
                                        col += (ch < 128 ? 0.55 : 1.0) + spacingPx / (double)Math.Max(1, fsFinal);
                                    }
                                }
                                double clipUnits = TextBlockUnits(lines, fsFinal, spacingPx);
                                // Up to 40 characters are drawn one by one; more, or none at all,
                                // switch to linein when there are at most 8 lines, or to a
                                // whole-block pop.
                                if (glyphs.Count > 0 && glyphs.Count <= 40)
                                {
                                    int total = glyphs.Count;
                                    int[] block = TextBlockXY(pos, w, h, t.Dx, t.Dy, fsFinal,
                                        lines.Count, clipUnits, abs);
                                    ShiftBoxTextOrigin(block, abs, t, w);
                                    // For example, 10 characters over 1 s give a delay of 0.1 s.
                                    // typewriter fades each character in over 0.08 s; charpop uses
                                    // min(0.45, max(0.2, 0.4)) = 0.4 s and also rises into place.
                                    double delay = Math.Max(0.03, animDur / total);
                                    bool charFade = anim == "typewriter";
                                    double charDur = charFade ? Math.Min(0.08, delay) : Math.Min(0.45, Math.Max(0.2, delay * 4));
                                    segIdx++;
                                    AddTextBoxBackground(chains, ff, string.Join("\n", lines), fsFinal,
                                        block[0].ToString(System.Globalization.CultureInfo.InvariantCulture),
                                        block[1].ToString(System.Globalization.CultureInfo.InvariantCulture),
                                        t, w, dir, prefix, segIdx, spacingPx, enableExpr);
                                    for (int ci = 0; ci < total; ci++)
                                    {
                                        char ch = glyphs[ci];
                                        // Spaces are not drawn but still take their slot in the
                                        // timing, so the characters after a space start later.
                                        if (ch == ' ') continue;                          // 空格不画
                                        string cs = (ci * delay).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                                        string ctf = Path.Combine(dir, prefix + "_c" + segIdx + "_" + ci + ".txt");
                                        File.WriteAllText(ctf, ch.ToString().Replace("%", "\\%"), new UTF8Encoding(false));
                                        // A character's position is the block corner plus its
                                        // column times the font size, and its line times 1.35 em.
                                        int cx = block[0] + (int)Math.Round(cols[ci] * fsFinal);
                                        string cxs = cx.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                        int cy = block[1] + (int)Math.Round(charLines[ci] * fsFinal * 1.35);
                                        string alphaE, yE;
                                        string cEnable = "";
                                        if (charFade)
                                        {
                                            // typewriter：到出场时间才显示并快速淡入
                                            alphaE = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                                @"min((t-{0})/{1:0.00},1)", cs, charDur);
                                            yE = cy.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                            // typewriter draws a character only from its start
                                            // time, so it does not appear before its turn.
                                            cEnable = "gte(t," + cs + ")";
                                        }
                                        else
                                        {
                                            // charpop：逐字淡入并从下方弹入
                                            string e = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                                @"min((t-{0})/{1:0.00},1)", cs, charDur);
                                            alphaE = e;
                                            yE = cy.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                                 + @"+(1-" + e + ")*(1-" + e + ")*H*0.05";
                                        }
                                        string ctn = ctf.Replace("\\", "/").Replace(":", "\\:");
                                        // Combines the character's own start with any global
                                        // display limit.
                                        cEnable = CombineEnable(cEnable, enableExpr);
                                        chains.Add(DrawtextFragment(ff, ctn, fsFinal, colorHex,
                                            alphaE, cxs, yE,
                                            outlineMode,
                                            SafeTextColor(t.OutlineColor, "#000000"),
                                            TextOutlineWidth(t, w),
                                            SafeTextColor(t.BoxColor, "#2F4F7F"),
                                            TextBoxPadding(t, w), false, cEnable));
                                    }
                                }
                                else
                                {
                                    // 太长（>40 字符）或空——退回整行/整块动画
                                    anim = lines.Count <= 8 ? "linein" : "pop";
                                    if (anim == "pop")
                                    {
                                        yRef += "+(1-" + fadeInEx + ")*(1-" + fadeInEx + ")*H*0.05";
                                        alphaExpr = fadeInEx;
                                    }
                                }
                                // If the animation was not changed, every character has already
                                // been drawn and this item is done.
                                if (anim == previousAnim) continue;     // 已按逐字方式渲染，此条已完成
                            }
                            // Each line starts at its share of the animation time and fades in
                            // over at least 0.25 s while rising from 3% of the height below. For
                            // example, 3 lines over 0.9 s start at 0, 0.3 and 0.6 s, each fading
                            // over 0.3 s.
                            if (anim == "linein" && lines.Count <= 8)
                            {
                                double lineUnits = TextBlockUnits(lines, fsFinal, spacingPx);
                                int[] block = TextBlockXY(pos, w, h, t.Dx, t.Dy,
                                    fsFinal, lines.Count, lineUnits, abs);
                                ShiftBoxTextOrigin(block, abs, t, w);
                                double per = animDur / Math.Max(1, lines.Count);
                                double lDur = Math.Max(0.25, per);
                                segIdx++;
                                AddTextBoxBackground(chains, ff, string.Join("\n", lines), fsFinal,
                                    block[0].ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    block[1].ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    t, w, dir, prefix, segIdx, spacingPx, enableExpr);
                                for (int i = 0; i < lines.Count; i++)
                                {
                                    string lineText = lines[i];
                                    if (lineText.Length == 0) continue;
                                    string cs = (i * per).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                                    string ctf = Path.Combine(dir, prefix + "_l" + segIdx + "_" + i + ".txt");
                                    File.WriteAllText(ctf, lineText.Replace("%", "\\%"), new UTF8Encoding(false));
                                    string alphaL = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                        @"min((t-{0})/{1:0.00},1)", cs, lDur);
                                    int yL0 = block[1] + (int)Math.Round(i * fsFinal * 1.35);
                                    string yL = yL0.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                        + @"+(1-" + alphaL + ")*H*0.03";
                                    string ctn = ctf.Replace("\\", "/").Replace(":", "\\:");
                                    // 有自定义字距时逐字按累积列位置摆放。
                                    if (spacingPx == 0)
                                    {
                                        chains.Add(DrawtextFragment(ff, ctn, fsFinal, colorHex,
                                            alphaL,
                                            block[0].ToString(System.Globalization.CultureInfo.InvariantCulture),
                                            yL, outlineMode,
                                            SafeTextColor(t.OutlineColor, "#000000"),
                                            TextOutlineWidth(t, w),
                                            SafeTextColor(t.BoxColor, "#2F4F7F"),
                                            TextBoxPadding(t, w), false, enableExpr));
                                    }
                                    else
                                    {
                                        // With custom spacing each line is drawn character by
                                        // character at cumulative columns in pixels; spaces only
                                        // advance the column.
                                        double col = 0; int cIdx = 0;
                                        foreach (char ch in lineText)
                                        {
                                            // 空格不画，只占位
                                            double adv = ch < 128 ? 0.55 : 1.0;
                                            if (ch != ' ')
                                            {
                                                string lch = Path.Combine(dir, prefix + "_l" + segIdx + "_" + i + "_s" + cIdx + ".txt");
                                                File.WriteAllText(lch, ch.ToString().Replace("%", "\\%"),
                                                    new UTF8Encoding(false));
                                                string lchn = lch.Replace("\\", "/").Replace(":", "\\:");
                                                chains.Add(DrawtextFragment(ff, lchn, fsFinal, colorHex,
                                                    alphaL,
                                                    (block[0] + (int)Math.Round(col)).ToString(System.Globalization.CultureInfo.InvariantCulture),
                                                    yL, outlineMode,
                                                    SafeTextColor(t.OutlineColor, "#000000"),
                                                    TextOutlineWidth(t, w),
                                                    SafeTextColor(t.BoxColor, "#2F4F7F"),
                                                    TextBoxPadding(t, w), false, enableExpr));
                                            }
                                            col += adv * fsFinal + spacingPx;
                                            cIdx++;
                                        }
                                    }
                                }
                                // Every line has been drawn, so the single-block path below is
                                // skipped.
                                continue;
                            }
                            // Other animations and the pop fallback fall through to drawing the
                            // whole block at once.
                            break;
                    }

                    var sbAll = new StringBuilder();
                    for (int li = 0; li < lines.Count; li++)
                    {
                        if (li > 0) sbAll.Append('\n');
                        // drawtext expands % sequences in its text, so a literal % is written as
                        // \%.
                        sbAll.Append(lines[li].Replace("%", "\\%"));
                    }
                    string tmpText = sbAll.ToString();
                    string tf = Path.Combine(dir, prefix + "_t" + segIdx + ".txt");
                    File.WriteAllText(tf, tmpText, new UTF8Encoding(false));
                    // The index is increased after the file is named, so the per-character files
                    // below share the next index.
                    segIdx++;

                    string tfNorm = tf.Replace("\\", "/").Replace(":", "\\:");

                    // Without custom spacing a single drawtext draws the block with its own box;
                    // otherwise a shared background goes first and each character is drawn at its
                    // cumulative position.
                    if (spacingPx == 0)
                    {
                        chains.Add(DrawtextFragment(ff, tfNorm, fsFinal, colorHex,
                            alphaExpr, xRef, yRef, outlineMode,
                            SafeTextColor(t.OutlineColor, "#000000"),
                            TextOutlineWidth(t, w), SafeTextColor(t.BoxColor, "#2F4F7F"),
                            TextBoxPadding(t, w), true, enableExpr));
                    }
                    else
                    {
                        // 自定义字距：先画一个包住整块文字的背景，再逐字按累积列位置定位。
                        AddTextBoxBackground(chains, ff, tmpText, fsFinal, xRef, yRef, t, w,
                            dir, prefix, segIdx, spacingPx, enableExpr);
                        int charIdx = 0;
                        for (int lineIdx = 0; lineIdx < lines.Count; lineIdx++)
                        {
                            double scol = 0;
                            foreach (char sch in lines[lineIdx])
                            {
                                double cw = sch < 128 ? 0.55 : 1.0;
                                if (sch != ' ')
                                {
                                    string ctf = Path.Combine(dir, prefix + "_t" + segIdx + "_s" + charIdx + ".txt");
                                    File.WriteAllText(ctf, sch.ToString().Replace("%", "\\%"),
                                        new UTF8Encoding(false));
                                    string ctn = ctf.Replace("\\", "/").Replace(":", "\\:");
                                    chains.Add(DrawtextFragment(ff, ctn, fsFinal, colorHex,
                                        alphaExpr, xRef + "+" + ((int)Math.Round(scol)).ToString(System.Globalization.CultureInfo.InvariantCulture),
                                        yRef + "+" + ((int)Math.Round(lineIdx * fsFinal * 1.35)).ToString(System.Globalization.CultureInfo.InvariantCulture),
                                        outlineMode,
                                        SafeTextColor(t.OutlineColor, "#000000"),
                                        TextOutlineWidth(t, w),
                                        SafeTextColor(t.BoxColor, "#2F4F7F"),
                                        TextBoxPadding(t, w), false, enableExpr));
                                }
                                scol += cw * fsFinal + spacingPx;
                                charIdx++;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while building one item's filters skips only that item; the other
                    // texts are still drawn.
                    Log("构建文字滤镜失败，跳过一条：" + ex.Message);
                    continue;
                }
            }

            // 动画/模板文字 → ASS 字幕烧录
            if (assItems.Count > 0)
            {
                // The _ass suffix keeps the script name apart from the drawtext files that use the
                // same prefix.
                string assPath = BuildAss(assItems, w, h, dir, prefix + "_ass", globalTiming);
                if (assPath.Length > 0)
                {
                    // 把用到的字体放进 fontsdir，供 libass 按族名匹配
                    string fontsDir = Path.Combine(dir, "fonts");
                    try { if (!Directory.Exists(fontsDir)) Directory.CreateDirectory(fontsDir); } catch { }
                    // Fonts are linked into the folder by file name, so libass can find them by
                    // family name; a file already present under that name is kept.
                    foreach (TextItem ft in assItems)
                    {
                        string srcF = FontFile(ft.Font);
                        if (srcF.Length > 0 && File.Exists(srcF))
                        {
                            string dst = Path.Combine(fontsDir, Path.GetFileName(srcF));
                            if (!File.Exists(dst))
                            {
                                bool linked = false;
                                try { linked = CreateHardLink(dst, srcF, IntPtr.Zero); } catch { linked = false; }
                                if (!linked) { try { File.Copy(srcF, dst, false); } catch { } }
                            }
                        }
                    }
                    // 滤镜路径里的冒号/反斜杠需要转义
                    string nAss = FilterPath(assPath);
                    string nFonts = FilterPath(fontsDir);
                    // The subtitles filter is appended last, so ASS text is drawn above every
                    // drawtext layer of this chain.
                    chains.Add("subtitles=filename='" + nAss + "':fontsdir='" + nFonts + "'");
                }
            }

            // Filters are joined with commas into one linear chain; each one draws onto the output
            // of the previous one.
            return string.Join(",", chains.ToArray());
        }

        // ---------- 转码 ----------
        // 单段转码：缩放/补边到目标画布 + fps + SAR=1，可选背景图铺底、逐段原声与段内文字
        private bool TranscodeClip(string src, string dst, string dir, string tag, string bgImage,
            List<TextItem> texts, bool keepAudio)
        {
            // Input 0 is the clip, then an optional looping background, then an optional silent
            // source. Video is fitted inside the canvas and either padded with black or centred
            // over the background scaled to cover it; text is drawn after that. Kept audio becomes
            // 44.1 kHz stereo, padded and cut with -shortest so it ends with the video; a clip
            // without sound gets silence, so every clip has the same streams for the join.
            string vf = BuildTextVf(texts, TargetW, TargetH, dir, tag, false);
            // The input is probed only when the original sound is wanted; a failed probe counts as
            // no audio and adds a silent track.
            bool srcHasAudio = keepAudio && ProbeHasAudio(src);
            bool hasBg = !string.IsNullOrEmpty(bgImage) && File.Exists(bgImage);

            // -rw_timeout is in microseconds, so 60000000 limits a stalled network read to 60 s
            // when the source is still a URL.
            var sb = new StringBuilder("-y -hide_banner -loglevel error -rw_timeout 60000000 -i ");
            sb.Append(QuoteArg(src));
            // Input indexes are given out in order, so the filter graph and the -map options refer
            // to the right inputs.
            int nextIn = 1;             // 下一个可用输入下标
            int bgIn = -1;
            int silenceIn = -1;
            if (hasBg)
            {
                bgIn = nextIn++;
                // -loop 1 turns the still image into an endless stream; overlay with shortest=1
                // ends it when the clip ends.
                sb.Append(" -loop 1 -i ").Append(QuoteArg(bgImage));
            }
            int audioIn = 0;
            if (keepAudio && !srcHasAudio)
            {
                silenceIn = nextIn++;
                sb.Append(" -f lavfi -i anullsrc=channel_layout=stereo:sample_rate=44100");
                audioIn = silenceIn;
            }
            // apad pads the sound with silence and -shortest ends the output with the video, so
            // audio and video have the same length in every clip.
            string audioPart = keepAudio
                ? (string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    " -map {0}:a:0 -af \"aresample=44100,aformat=sample_fmts=fltp:channel_layouts=stereo,apad\" -c:a aac -b:a 128k -ar 44100 -ac 2 -shortest", audioIn))
                : " -an";

            string cmd;
            if (hasBg)
            {
                // 主片等比缩入画布，背景图放大裁满画布，主片居中叠在背景上；
                // 两路各自 setsar=1，避免 overlay 后 SAR 异常。
                string bgFc = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "[0:v]scale={0}:{1}:force_original_aspect_ratio=decrease,fps={2},setsar=1[fg];" +
                    "[{3}:v]scale={0}:{1}:force_original_aspect_ratio=increase,crop={0}:{1},setsar=1[bg];" +
                    "[bg][fg]overlay=(W-w)/2:(H-h)/2:shortest=1[v]", TargetW, TargetH, TargetFps, bgIn);
                // Text is drawn on the composited canvas, so positions refer to the full frame
                // including the background.
                if (vf.Length > 0) bgFc += ";[v]" + vf + "[vo]";
                string bgMap = vf.Length > 0 ? "[vo]" : "[v]";
                cmd = string.Format("{0} -filter_complex \"{1}\" -map \"{2}\" -c:v libx264 -preset {3} -crf {4} -pix_fmt yuv420p -movflags +faststart{5} \"{6}\"",
                    sb.ToString(), bgFc, bgMap, _preset, _crf, audioPart, dst);
            }
            else
            {
                // Without a background the clip is fitted inside the canvas and padded with black
                // to the exact size; setsar=1 gives every clip the same pixel shape for the join.
                string fc = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "scale={0}:{1}:force_original_aspect_ratio=decrease,pad={0}:{1}:(ow-iw)/2:(oh-ih)/2:color=black,fps={2},setsar=1",
                    TargetW, TargetH, TargetFps);
                if (vf.Length > 0) fc += "," + vf;
                cmd = string.Format("{0} -map 0:v:0 -vf \"{1}\" -c:v libx264 -preset {2} -crf {3} -pix_fmt yuv420p -movflags +faststart{4} \"{5}\"",
                    sb.ToString(), fc, _preset, _crf, audioPart, dst);
            }
            // Two hours is the upper bound for one clip's transcode before ffmpeg is killed.
            return Exec(cmd, 7200);
        }

        private bool CreateCoverImage(string image, string dst, string dir,
            List<TextItem> texts)
        {
            // The still image is looped at the target frame rate, scaled to cover and cropped,
            // then the cover texts are drawn. The first 2 seconds are trimmed and one frame is
            // kept, so entrance animations shorter than 2 s have finished in the saved frame.
            string vf = BuildTextVf(texts, TargetW, TargetH, dir, "cover", false);
            string fc = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "scale={0}:{1}:force_original_aspect_ratio=increase,crop={0}:{1},fps={2},setsar=1",
                TargetW, TargetH, TargetFps);
            if (!string.IsNullOrEmpty(vf)) fc += "," + vf;
            // 循环输入后取第 2 秒的一帧作为封面。
            fc += ",trim=start=2,setpts=PTS-STARTPTS";
            // -q:v 2 asks for a high-quality JPEG; the prefix cover keeps its text files apart
            // from clip text files in the same folder.
            string cmd = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "-y -hide_banner -loglevel error -loop 1 -framerate {0} -i {1} -vf \"{2}\" -frames:v 1 -q:v 2 \"{3}\"",
                TargetFps, QuoteArg(image), fc, dst);
            return Exec(cmd, 300);
        }

        private bool EmbedCoverImage(string video, string image, string dst)
        {
            // Stream copy of the first video stream and, if present (0:a?), the audio, plus the
            // JPEG as a second video stream marked attached_pic, which players show as the file's
            // picture.
            string cmd = string.Format("-y -hide_banner -loglevel error -i \"{0}\" -i \"{1}\" "
                + "-map 0:v:0 -map 0:a? -map 1:v:0 -c copy "
                + "-disposition:v:1 attached_pic -metadata:s:v:1 title=Cover "
                + "-movflags +faststart \"{2}\"", video, image, dst);
            // Success also needs an output of more than 1 KB, since ffmpeg can exit normally and
            // still write almost nothing.
            return Exec(cmd, 600) && File.Exists(dst) && new FileInfo(dst).Length > 1024;
        }

        public bool RenderCoverFromImage(string image, string dst,
            List<TextItem> texts)
        {
            // Public entry for drawing cover texts over an image. Its own temp folder is always
            // removed in finally, and success requires an output of more than 1 KB.
            if (string.IsNullOrEmpty(image) || !File.Exists(image) || string.IsNullOrEmpty(dst))
                return false;
            string work = Path.Combine(TempRoot(), "cover_edit_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(work);
                return CreateCoverImage(image, dst, work,
                    texts ?? new List<TextItem>())
                    && File.Exists(dst) && new FileInfo(dst).Length > 1024;
            }
            catch (Exception e) { LastError = e.Message; return false; }
            finally
            {
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
            }
        }

        public bool ExtractCoverFrame(string videoUrl, double seconds, string dst)
        {
            if (string.IsNullOrWhiteSpace(videoUrl) || string.IsNullOrEmpty(dst)) return false;
            string work = Path.Combine(TempRoot(), "cover_snapshot_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(work);
                string local = Path.Combine(work, "source.mp4");
                // The whole video is downloaded into the temp folder for each call, bypassing the
                // asset cache; a failed download returns false.
                if (Download(videoUrl, local) == "") return false;
                // Negative times clamp to 0. -ss before -i seeks in the input, and one frame at
                // that time is saved as JPEG.
                seconds = Math.Max(0, seconds);
                string cmd = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "-y -hide_banner -loglevel error -ss {0:0.###} -i \"{1}\" "
                    + "-frames:v 1 -q:v 2 \"{2}\"", seconds, local, dst);
                // A frame of 256 bytes or less counts as failure; unlike the cover helpers, this
                // checks against 256 bytes rather than 1 KB.
                return Exec(cmd, 300) && File.Exists(dst) && new FileInfo(dst).Length > 256;
            }
            catch (Exception e) { LastError = e.Message; return false; }
            finally
            {
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
            }
        }

        public bool RenderCoverFromVideo(string videoUrl, double seconds, string dst,
            List<TextItem> texts)
        {
            // Downloads the video, grabs one frame at the given time, then draws the cover texts
            // on it with the same layout as CreateCoverImage. The temp folder is removed in
            // finally.
            if (string.IsNullOrWhiteSpace(videoUrl) || string.IsNullOrEmpty(dst)) return false;
            string work = Path.Combine(TempRoot(), "cover_frame_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(work);
                string local = Path.Combine(work, "source.mp4");
                string frame = Path.Combine(work, "frame.jpg");
                if (Download(videoUrl, local) == "") return false;
                seconds = Math.Max(0, seconds);
                string extract = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "-y -hide_banner -loglevel error -ss {0:0.###} -i \"{1}\" "
                    + "-frames:v 1 -q:v 2 \"{2}\"", seconds, local, frame);
                if (!Exec(extract, 300) || !File.Exists(frame) || new FileInfo(frame).Length <= 256)
                    return false;
                return CreateCoverImage(frame, dst, work,
                    texts ?? new List<TextItem>())
                    && File.Exists(dst) && new FileInfo(dst).Length > 1024;
            }
            catch (Exception e) { LastError = e.Message; return false; }
            finally
            {
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
            }
        }

        // 贯穿文字：在已拼接好的成片上叠一条 filter（视频轨再编码一次，音频轨 -c:a copy 直通）
        private bool ApplyGlobalText(string video, string dst, string dir, List<TextItem> texts)
        {
            // 首选 ASS 烧录：每条文字独立定位/背景框；ASS 不适用或失败时回退 drawtext。
            if (GlobalTextsCanUseAss(texts))
            {
                string fontsDir;
                // The global ASS script gets its own fonts folder inside the work folder.
                string ass = BuildGlobalTextAss(texts, TargetW, TargetH, dir, "global_ass", out fontsDir);
                if (ass != "")
                {
                    string assVf = "subtitles=filename='" + FilterPath(ass) + "':fontsdir='"
                        + FilterPath(fontsDir) + "'";
                    string assCmd = string.Format("-y -hide_banner -loglevel error -i \"{0}\" -map 0:v:0 -map 0:a? -vf \"{1}\" -c:v libx264 -preset {2} -crf {3} -pix_fmt yuv420p -c:a copy -movflags +faststart \"{4}\"",
                        video, assVf, _preset, _crf, dst);
                    // If ffmpeg fails on the ASS script, the drawtext path below is tried instead
                    // of giving up.
                    if (Exec(assCmd, 7200)) return true;
                    Log("贯穿文字 ASS 渲染失败，回退兼容渲染：" + RenderErrorLine(LastError));
                }
            }

            // globalTiming true makes the drawtext path honour each text's DisplaySeconds.
            string vf = BuildTextVf(texts, TargetW, TargetH, dir, "global", true);
            // When no filter could be built the video is copied unchanged, so the caller always
            // gets a destination file.
            if (string.IsNullOrEmpty(vf))
            {
                // 没有可画的文字时原样复制
                try { File.Copy(video, dst, true); return true; } catch { return false; }
            }
            // Only the video is re-encoded; the audio stream is copied as it is.
            string cmd = string.Format("-y -hide_banner -loglevel error -i \"{0}\" -map 0:v:0 -map 0:a? -vf \"{1}\" -c:v libx264 -preset {2} -crf {3} -pix_fmt yuv420p -c:a copy -movflags +faststart \"{4}\"",
                video, vf, _preset, _crf, dst);
            return Exec(cmd, 7200);
        }

        // 只有无动画、无模板且使用内置字体的贯穿文字走 ASS；其它情况走 drawtext。
        private static bool GlobalTextsCanUseAss(List<TextItem> texts)
        {
            if (texts == null || texts.Count == 0) return false;
            bool any = false;
            foreach (TextItem t in texts) {
                // Only drawable items count: at least one must exist, and each one needs no
                // template, a preset font (unset means msyh) and no animation (unset means none).
                if (t == null || t.Enabled == 0 || string.IsNullOrWhiteSpace(t.Content)) continue;
                any = true;
                if (!string.IsNullOrEmpty(t.Tpl)) return false;
                string font = t.Font ?? "msyh";
                if (font != "msyh" && font != "simhei" && font != "simkai"
                    && font != "simfang" && font != "simsun") return false;
                string anim = t.Anim ?? "none";
                if (anim != "" && anim != "none") return false;
            }
            return any;
        }

        // 贯穿文字专用 ASS：一条文字一个样式 + 一个事件。
        private string BuildGlobalTextAss(List<TextItem> texts, int w, int h, string dir, string prefix, out string fontsDir)
        {
            // One style per text holds colours, border or box, shadow and spacing; its event holds
            // font, size, alignment and position. fontsDir is set before any early return, so the
            // out parameter always has a value.
            fontsDir = Path.Combine(dir, prefix + "_fonts");
            if (texts == null || texts.Count == 0 || w <= 0 || h <= 0) return "";
            var styles = new List<string>();
            var events = new List<string>();
            int rendered = 0;
            foreach (TextItem t in texts) {
                if (t == null || t.Enabled == 0 || string.IsNullOrWhiteSpace(t.Content)) continue;
                string endTime = AssEndTime(t, true);
                string fontPath = FontFile(t.Font);
                if (fontPath == "" || !File.Exists(fontPath)) {
                    Log("本机找不到贯穿文字字体，跳过一条文字：" + t.Content);
                    continue;
                }
                // Commas, braces and backslashes are removed from the family name because the
                // style line is comma-separated and tags sit inside braces.
                string family = (FontFamily(fontPath) ?? "").Replace(",", "").Replace("{", "")
                    .Replace("}", "").Replace("\\", "").Trim();
                if (family == "") family = "sans-serif";
                // Style names Global0, Global1 and so on count only texts that are rendered, so
                // every event names an existing style.
                string styleName = "Global" + rendered.ToString(System.Globalization.CultureInfo.InvariantCulture);
                int baseFs = Math.Max(12, Math.Min(400, t.Size));
                int fs = Math.Max(12, (int)Math.Round((double)baseFs * w / 1080.0));
                int spacingPx = TextSpacingPx(t, w);
                string color = SafeTextColor(t.Color, "#FFFFFF");
                string outline = t.Outline ?? "border";
                int borderStyle = 1; int backOutline = 0; int shadow = 0;
                string outlineColor = AssColor(SafeTextColor(t.OutlineColor, "#000000"), 0);
                string backColor = "&H64000000";
                // Box mode uses BorderStyle 3, an opaque box, with the padding as its outline
                // width and the box colour as both outline and back colour.
                if (outline == "box") {
                    borderStyle = 3;
                    backOutline = Math.Max(1, TextBoxPadding(t, w));
                    backColor = AssColor(SafeTextColor(t.BoxColor, "#2F4F7F"), 0);
                    outlineColor = backColor;
                } else if (outline == "border") {
                    // Border mode uses half the scaled outline width, at least 1 when any outline
                    // is set, the same halving drawtext uses.
                    int outlinePx = TextOutlineWidth(t, w);
                    backOutline = outlinePx <= 0 ? 0
                        : Math.Max(1, (int)Math.Round(outlinePx / 2.0));
                } else if (outline == "shadow") {
                    // Shadow depth grows with the font, fs ÷ 12 and at least 2 px.
                    shadow = Math.Max(2, (int)Math.Round(fs / 12.0));
                }
                styles.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Style: {0},{1},{2},{3},&H00FFFFFF,{4},{5},0,0,0,0,100,100,{6},0,{7},{8},{9},7,0,0,0,1",
                    styleName, family, fs, AssColor(color, 0), outlineColor, backColor,
                    spacingPx, borderStyle, backOutline, shadow));
                var abs = TextAbsXY(t, w, h);
                int[] pos = AssPos(string.IsNullOrEmpty(t.Pos) ? "mc" : t.Pos, w, h,
                    t.Dx, t.Dy, abs);
                // The safe width is computed before fitting; after fitting, the event's \fs
                // carries the fitted size and overrides the size stored in the style.
                int safeWidth = TextSafeWidth(w, fs, abs, t);
                var lines = WrapLines(t.Content, baseFs, w);
                FitTextToWidth(lines, ref fs, ref spacingPx, safeWidth);
                // With a box, an absolute position means the box's corner, so the text point moves
                // inward by the padding.
                if (outline == "box" && abs != null) {
                    int pad = TextBoxPadding(t, w);
                    if (abs[0] >= 0) pos[1] += pad;
                    if (abs[1] >= 0) pos[2] += pad;
                }
                string tags = "{\\fn" + family + "\\fs" + fs
                    + (spacingPx != 0 ? "\\fsp" + spacingPx.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")
                    + "\\an" + pos[0] + "\\pos(" + pos[1] + "," + pos[2] + ")}";
                string text = AssEscape(string.Join("\n", lines));
                events.Add("Dialogue: 0,0:00:00.00," + endTime + "," + styleName + ",,0,0,0,," + tags + text);
                try {
                    // Font linking errors are ignored here; libass then looks for the family among
                    // other available fonts.
                    if (!Directory.Exists(fontsDir)) Directory.CreateDirectory(fontsDir);
                    string localFont = Path.Combine(fontsDir, Path.GetFileName(fontPath));
                    if (!File.Exists(localFont)) {
                        bool linked = false;
                        try { linked = CreateHardLink(localFont, fontPath, IntPtr.Zero); } catch { }
                        if (!linked) { try { File.Copy(fontPath, localFont, false); } catch { } }
                    }
                } catch { }
                rendered++;
            }
            // When no text could be rendered, no script is written and the caller falls back to
            // drawtext.
            if (rendered == 0) return "";
            var sb = new StringBuilder();
            sb.Append("[Script Info]\n; Generated by VideoSplicerClient\nScriptType: v4.00+\n")
              .Append("PlayResX: ").Append(w).Append("\nPlayResY: ").Append(h).Append("\n")
              .Append("WrapStyle: 2\nScaledBorderAndShadow: yes\n\n");
            sb.Append("[V4+ Styles]\nFormat: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n")
              .Append(string.Join("\n", styles.ToArray())).Append("\n\n");
            sb.Append("[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n")
              .Append(string.Join("\n", events.ToArray())).Append("\n");
            string assPath = Path.Combine(dir, prefix + ".ass");
            try {
                File.WriteAllText(assPath, sb.ToString(), new UTF8Encoding(false));
            } catch {
                return "";
            }
            return assPath;
        }

        public void SetTarget(int w, int h, int fps, int crf, string preset)
        {
            // Values are stored without checks; they apply to every later render and cover
            // operation of this Renderer.
            TargetW = w; TargetH = h; TargetFps = fps; _crf = crf; _preset = preset;
        }

        private bool Concat(string listFile, string dst)
        {
            // -safe 0 allows absolute paths in the list, and -c copy joins without re-encoding.
            string cmd = string.Format("-y -hide_banner -loglevel error -f concat -safe 0 -i \"{0}\" -c copy -movflags +faststart \"{1}\"", listFile, dst);
            return Exec(cmd, 3600);
        }

        private static double EffectiveTransitionDuration(string type, double requested, List<double> durations)
        {
            // Returns 0, meaning no transitions, when the type is unknown, there are fewer than
            // two clips, or any clip length is unknown. Otherwise the request is clamped to
            // 0.2–1.0 s, with NaN or infinity treated as 0.5, then limited to 45% of the shortest
            // clip. For example, 1.0 s with clips of 4, 1.5 and 6 s gives 0.675 s.
            string value = (type ?? "none").Trim().ToLowerInvariant();
            if (durations == null || durations.Count < 2 || (value != "random" && value != "dissolve"
                && value != "wipe_left" && value != "wipe_right" && value != "wipe_up"
                && value != "wipe_down")) return 0;
            if (double.IsNaN(requested) || double.IsInfinity(requested)) requested = 0.5;
            requested = Math.Max(0.2, Math.Min(1.0, requested));
            double minimum = double.MaxValue;
            foreach (double duration in durations)
            {
                if (duration <= 0) return 0;
                minimum = Math.Min(minimum, duration);
            }
            // The 45% cap means a clip's head and tail overlaps together take at most 90% of it,
            // so its body is never empty.
            return Math.Min(requested, minimum * 0.45);
        }

        private bool ConcatWithTransitions(List<string> parts, List<double> durations,
            string type, double transitionDuration, string dst, bool keepAudio, string dir)
        {
            // Each clip is split into a head (its first d seconds, skipped for the first clip), a
            // body and a tail (its last d seconds, skipped for the last clip). Each tail is
            // blended with the next clip's head, and bodies and blends are joined in order. For
            // example, three 4 s clips with d 0.5 give 3.5 + 0.5 + 3 + 0.5 + 3.5 = 11 s, which is
            // 12 − 2 × 0.5.
            if (parts == null || durations == null || parts.Count < 2
                || parts.Count != durations.Count || transitionDuration <= 0) return false;
            string normalized = (type ?? "").Trim().ToLowerInvariant();
            string[] allowed = new[] { "dissolve", "wipe_left", "wipe_right", "wipe_up", "wipe_down" };
            if (normalized != "random" && Array.IndexOf(allowed, normalized) < 0) return false;
            // Random mode draws each transition independently from the five types.
            Random random = new Random(Environment.TickCount ^ Guid.NewGuid().GetHashCode());
            int count = parts.Count;
            var arguments = new StringBuilder("-y -hide_banner -loglevel error");
            for (int i = 0; i < count; i++) arguments.Append(" -i \"").Append(parts[i]).Append("\"");
            // 每个输入用一次 split 拆出主体与相邻转场片段各自的视频流，
            // 避免把同一输入同时接到多个 trim 上。
            var filters = new List<string>();
            var bodySource = new string[count];
            var headSource = new string[count];
            var tailSource = new string[count];
            // split gives each input as many copies as it has uses, because one stream can feed
            // only one filter; the first clip has no head and the last has no tail.
            for (int i = 0; i < count; i++)
            {
                var outputs = new List<string>();
                if (i > 0)
                {
                    headSource[i] = "head_src" + i;
                    outputs.Add("[" + headSource[i] + "]");
                }
                bodySource[i] = "body_src" + i;
                outputs.Add("[" + bodySource[i] + "]");
                if (i < count - 1)
                {
                    tailSource[i] = "tail_src" + i;
                    outputs.Add("[" + tailSource[i] + "]");
                }
                filters.Add("[" + i.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ":v:0]split=" + outputs.Count.ToString() + string.Join("", outputs.ToArray()));
            }

            var visualParts = new List<string>();
            for (int i = 0; i < count; i++)
            {
                // The body drops the head that is blended with the previous clip and the tail that
                // is blended with the next one.
                double bodyStart = i > 0 ? transitionDuration : 0;
                double bodyEnd = durations[i] - (i < count - 1 ? transitionDuration : 0);
                string body = "body" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                filters.Add("[" + bodySource[i] + "]trim=start=" + FfNumber(bodyStart) + ":end="
                    + FfNumber(bodyEnd) + ",setpts=PTS-STARTPTS[" + body + "]");
                visualParts.Add("[" + body + "]");

                if (i >= count - 1) continue;
                double tailStart = durations[i] - transitionDuration;
                string tail = "tail" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string head = "head" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string transition = "trans" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // setpts resets timestamps, so the tail and head both start at 0 and blend frame
                // by frame.
                filters.Add("[" + tailSource[i] + "]trim=start=" + FfNumber(tailStart)
                    + ":end=" + FfNumber(durations[i]) + ",setpts=PTS-STARTPTS[" + tail + "]");
                filters.Add("[" + headSource[i + 1] + "]trim=start=0:end=" + FfNumber(transitionDuration)
                    + ",setpts=PTS-STARTPTS[" + head + "]");
                string actual = normalized == "random"
                    ? allowed[random.Next(allowed.Length)] : normalized;
                string expression = TransitionExpression(actual, transitionDuration);
                // blend takes the outgoing tail as A and the incoming head as B.
                filters.Add("[" + tail + "][" + head + "]blend=all_expr='" + expression
                    + "',setpts=PTS-STARTPTS[" + transition + "]");
                visualParts.Add("[" + transition + "]");
            }
            filters.Add(string.Concat(string.Concat(visualParts.ToArray()),
                "concat=n=" + visualParts.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ":v=1:a=0[vout]"));

            // With sound, each clip is normalised and cut to its video length, then joined by
            // crossfades of the same d seconds, so audio loses the same (n − 1) × d as the video.
            if (keepAudio)
            {
                // 音频用 acrossfade，与视频转场同长，保证音画总长度一致。
                for (int i = 0; i < count; i++)
                {
                    filters.Add("[" + i.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + ":a:0]aresample=44100,aformat=sample_fmts=fltp:channel_layouts=stereo,atrim=duration="
                        + FfNumber(durations[i]) + ",asetpts=PTS-STARTPTS[a"
                        + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]");
                }
                string audioAccumulator = "a0";
                for (int i = 1; i < count; i++)
                {
                    string joined = "a_join" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    filters.Add("[" + audioAccumulator + "][a"
                        + i.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + "]acrossfade=d=" + FfNumber(transitionDuration)
                        + ":c1=tri:c2=tri[" + joined + "]");
                    audioAccumulator = joined;
                }
                // anull only renames the last join so that the map option has a fixed label.
                filters.Add("[" + audioAccumulator + "]anull[aout]");
            }

            // The graph is written to a file and passed with -filter_complex_script, so its length
            // does not enter the command line.
            string filterFile = Path.Combine(dir, "transition_filter.txt");
            File.WriteAllText(filterFile, string.Join(";\n", filters.ToArray()), new UTF8Encoding(false));
            string cmd = arguments.ToString() + " -filter_complex_script \"" + filterFile
                + "\" -map \"[vout]\" -c:v libx264 -preset " + _preset + " -crf " + _crf + " -pix_fmt yuv420p";
            // Without sound the output gets no audio stream at all; Run's mix or mute step may add
            // one afterwards.
            if (keepAudio) cmd += " -map \"[aout]\" -c:a aac -b:a 128k -ar 44100 -ac 2";
            else cmd += " -an";
            cmd += " -movflags +faststart \"" + dst + "\"";
            return Exec(cmd, 7200);
        }

        private static string TransitionExpression(string transition, double duration)
        {
            // In blend, T is the time since the transition started and d its length. dissolve
            // crossfades linearly; for example, at T = d/2 each side contributes half.
            string d = FfNumber(duration);
            if (transition == "dissolve") return "A*(1-T/" + d + ")+B*(T/" + d + ")";
            // wipe_left shows B in pixels left of a line that moves from the left edge to the
            // right edge.
            if (transition == "wipe_left") return "if(lt(X,W*T/" + d + "),B,A)";
            // wipe_right shows B right of a line that moves from the right edge to the left edge.
            if (transition == "wipe_right") return "if(gte(X,W*(1-T/" + d + ")),B,A)";
            // wipe_up shows B above a line that moves from the top edge down; wipe_down shows B
            // below a line that moves from the bottom edge up.
            if (transition == "wipe_up") return "if(lt(Y,H*T/" + d + "),B,A)";
            if (transition == "wipe_down") return "if(gte(Y,H*(1-T/" + d + ")),B,A)";
            // An unknown name keeps the outgoing picture for the whole overlap.
            return "A";
        }

        private static string FfNumber(double value)
        {
            // Invariant culture with at most three decimals, so a comma decimal separator never
            // reaches an ffmpeg option; for example, 0.6749 becomes 0.675.
            return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        private bool ApplyBgm(string video, string bgm, string dst, bool keepAudio, double vol)
        {
            string cmd;
            if (keepAudio)
            {
                string fc = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "[1:a]volume={0:0.00},aresample=44100[bg];[0:a][bg]amix=inputs=2:duration=first:dropout_transition=0[a]", vol);
                // -stream_loop -1 让背景音乐循环，-shortest 截到视频长度
                cmd = string.Format("-y -hide_banner -loglevel error -i \"{0}\" -stream_loop -1 -i {1} -filter_complex \"{2}\" -map 0:v -map \"[a]\" -c:v copy -c:a aac -b:a 192k -ar 44100 -ac 2 -shortest -movflags +faststart \"{3}\"",
                    video, QuoteArg(bgm), fc, dst);
            }
            else
            {
                cmd = string.Format("-y -hide_banner -loglevel error -i \"{0}\" -stream_loop -1 -i {1} -map 0:v -map 1:a -c:v copy -c:a aac -b:a 192k -ar 44100 -ac 2 -shortest -movflags +faststart \"{2}\"",
                    video, QuoteArg(bgm), dst);
            }
            return Exec(cmd, 3600);
        }


        private bool ApplyAudioMix(
            string video, string bgm, List<Tuple<TtsAudioClip,string>> ttsClips,
            List<Tuple<SectionAudioEffect,string>> sectionEffects,
            string dst, bool keepAudio, double bgmVol, double ttsVol)
        {
            // Input 0 is the video, then an optional silent source, each voice-over clip, each
            // section effect, and finally the looping music. Each source is brought to 44.1 kHz
            // stereo, delayed to its start, scaled in volume and padded, then everything is mixed
            // with the first input deciding the length.
            var args = new StringBuilder("-y -hide_banner -loglevel error -i \"");
            args.Append(video).Append("\"");
            int silenceIndex = 0;
            int nextInput = 1;
            // Without original sound, silence is the base, so the mix always has a first input and
            // a stream that lasts as long as the video.
            if (!keepAudio)
            {
                silenceIndex = nextInput++;
                args.Append(" -f lavfi -i anullsrc=channel_layout=stereo:sample_rate=44100");
            }
            var parts = new List<string>();
            var labels = new List<string>();
            // The base is padded with endless silence, so the mix has no natural end; -shortest
            // stops it when the video ends.
            parts.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[{0}:a:0]aresample=44100,aformat=sample_fmts=fltp:channel_layouts=stereo,apad[base]", silenceIndex));
            labels.Add("[base]");
            // Voice-over gain is clamped to 0–3; effect gain is its percentage ÷ 100, clamped to
            // 0–2; music gain is clamped to 0–2.
            double safeTts = Math.Max(0, Math.Min(3.0, ttsVol));
            int ttsIndex = 0;
            foreach (var item in ttsClips)
            {
                if (item == null || item.Item1 == null || string.IsNullOrEmpty(item.Item2)) continue;
                int inputIndex = nextInput++;
                args.Append(" -i ").Append(QuoteArg(item.Item2));
                // adelay needs one value per channel, so the same delay is given twice for stereo;
                // for example, 8500 ms becomes adelay=8500|8500.
                int startMs = Math.Max(0, item.Item1.StartMs);
                string label = "tts" + ttsIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                parts.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "[{0}:a:0]aresample=44100,aformat=sample_fmts=fltp:channel_layouts=stereo,adelay={1}|{1},volume={2:0.000},apad[{3}]",
                    inputIndex, startMs, safeTts, label));
                labels.Add("[" + label + "]");
                ttsIndex++;
            }
            int effectIndex = 0;
            foreach (var item in sectionEffects)
            {
                if (item == null || item.Item1 == null || string.IsNullOrEmpty(item.Item2)) continue;
                int inputIndex = nextInput++;
                args.Append(" -i ").Append(QuoteArg(item.Item2));
                int startMs = Math.Max(0, item.Item1.StartMs);
                double safeVolume = Math.Max(0, Math.Min(2.0, item.Item1.Volume / 100.0));
                string label = "fx" + effectIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                parts.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "[{0}:a:0]aresample=44100,aformat=sample_fmts=fltp:channel_layouts=stereo,adelay={1}|{1},volume={2:0.000},apad[{3}]",
                    inputIndex, startMs, safeVolume, label));
                labels.Add("[" + label + "]");
                effectIndex++;
            }
            if (!string.IsNullOrEmpty(bgm))
            {
                int bgmIndex = nextInput++;
                // -stream_loop -1 repeats the music without end; the video length and -shortest
                // decide where it stops.
                args.Append(" -stream_loop -1 -i ").Append(QuoteArg(bgm));
                parts.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "[{0}:a:0]aresample=44100,aformat=sample_fmts=fltp:channel_layouts=stereo,volume={1:0.000},apad[bgm]",
                    bgmIndex, Math.Max(0, Math.Min(2.0, bgmVol))));
                labels.Add("[bgm]");
            }
            // Fewer than two labels means only the base is left and nothing to mix, which counts
            // as a failure.
            if (labels.Count < 2) return false;
            var mix = new StringBuilder();
            foreach (string label in labels) mix.Append(label);
            // amix lowers each input by the number of inputs; multiplying by the same count
            // restores each source's level. For example, three inputs each come in at one third
            // and are raised back by 3.
            mix.Append("amix=inputs=").Append(labels.Count)
               .Append(":duration=first:dropout_transition=0,volume=").Append(labels.Count)
               .Append("[aout]");
            parts.Add(mix.ToString());
            string filter = string.Join(";", parts.ToArray());
            string cmd = args.ToString() + " -filter_complex \"" + filter
                + "\" -map 0:v:0 -map \"[aout]\" -c:v copy -c:a aac -b:a 192k -ar 44100 -ac 2 -shortest -movflags +faststart \"" + dst + "\"";
            return Exec(cmd, 3600);
        }
        private static string RenderErrorLine(string value)
        {
            // Newlines become spaces and the text is cut to 160 characters, so an ffmpeg error
            // fits in one status line.
            string line = Regex.Replace(value ?? "", @"[\r\n]+", " ").Trim();
            return line.Length > 160 ? line.Substring(0, 160) : line;
        }

        // 口播字幕：按标点与行宽把口播文字切段，按字数比例把每段分配到音频时长上，生成 ASS。
        private string BuildTtsAss(List<Tuple<TtsAudioClip,string>> clips,
            TtsSubtitleStyle style, int w, int h, string dir, string prefix, out string fontsDir)
        {
            // Splits each voice-over text into short pieces and gives each piece a share of the
            // clip's time in proportion to its number of graphemes. It returns the script path and
            // the fonts folder, or an empty string when nothing can be shown.
            fontsDir = "";
            if (clips == null || clips.Count == 0 || style == null || !style.Enabled || w <= 0 || h <= 0) return "";
            string fontPath = FontFile(style.Font);
            if (fontPath == "" || !File.Exists(fontPath)) return "";
            // The family name comes from GDI+ reading the font file, or from a fixed name for the
            // preset keys.
            string family = TtsFontFamily(fontPath, style.Font);
            family = (family ?? "sans-serif").Replace(",", "").Replace("{", "").Replace("}", "");
            // The size is clamped to 24–200 on the 1080-wide reference, scaled to the canvas and
            // kept at least 10; for example, 48 on a 720-wide canvas gives 32.
            int fs = Math.Max(10, (int)Math.Round((double)Math.Max(24, Math.Min(200, style.Size)) * w / 1080.0));
            int outlineWidth = (int)Math.Round((double)Math.Max(0, Math.Min(12, style.OutlineWidth)) * w / 1080.0);
            int margin = (int)Math.Round((double)Math.Max(0, Math.Min(600, style.Margin)) * w / 1080.0);
            string position = style.Position ?? "bc";
            // tc puts the subtitle at the top, mc in the middle and anything else at the bottom,
            // always horizontally centred; the margin is the distance from the chosen edge.
            int align = position == "tc" ? 8 : position == "mc" ? 5 : 2;
            int y = align == 8 ? margin : align == 5 ? (int)Math.Round(h / 2.0) : h - margin;
            // Full-width characters that fit in 94% of the width; for example, width 1080 and size
            // 60 give 16 per line, and never fewer than 4.
            int perLine = Math.Max(4, (int)Math.Floor((w * 0.94) / Math.Max(1, fs)));
            string color = AssColorFromRgb(style.Color), outline = AssColorFromRgb(style.Outline);
            // AssColorFromRgb returns the colour without its closing &, so the & is added here
            // after each colour tag.
            string tags = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "\\an{0}\\pos({1},{2})\\fn{3}\\fs{4}\\b{5}\\1c{6}&\\3c{7}&\\bord{8}\\shad0\\fad(120,120)",
                align, (int)Math.Round(w / 2.0), y, family, fs, style.Bold ? 1 : 0, color, outline, outlineWidth);
            var events = new List<string>();
            foreach (var item in clips)
            {
                TtsAudioClip clip = item == null ? null : item.Item1;
                // Clips without text or shorter than 300 ms get no subtitles.
                if (clip == null || string.IsNullOrWhiteSpace(clip.Text) || clip.DurationMs < 300) continue;
                var segments = TtsSubSplit(clip.Text, perLine);
                if (segments.Count == 0) continue;
                int unitSum = 0; foreach (string seg in segments) unitSum += TextElementCount(seg);
                if (unitSum <= 0) continue;
                // cursor walks through the clip's time; for example, a 3 s clip with pieces of 6
                // and 4 graphemes gives 1.8 s and 1.2 s.
                double start = Math.Max(0, clip.StartMs) / 1000.0, duration = clip.DurationMs / 1000.0, cursor = start;
                for (int i = 0; i < segments.Count; i++)
                {
                    double units = TextElementCount(segments[i]);
                    double span = duration * units / unitSum;
                    // The last piece always ends exactly at the clip's end, so rounding never
                    // leaves a gap or overrun.
                    double segEnd = i == segments.Count - 1 ? start + duration : Math.Min(start + duration, cursor + span);
                    // Pieces shorter than 0.1 s are skipped, but the cursor still moves past their
                    // share of time.
                    if (segEnd - cursor >= 0.1)
                    {
                        // The fade lasts about a sixth of the piece, kept between 40 and 120 ms;
                        // for example, a 0.6 s piece gets 100 ms.
                        int fadeMs = Math.Max(40, Math.Min(120, (int)Math.Round((segEnd - cursor) * 1000.0 / 6.0)));
                        string segTags = tags.Replace("\\fad(120,120)",
                            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "\\fad({0},{0})", fadeMs));
                        events.Add("Dialogue: 0," + FormatAssTime(cursor) + "," + FormatAssTime(segEnd)
                            + ",Def,,0,0,0,,{" + segTags + "}" + AssEscape(segments[i]));
                    }
                    cursor += span;
                }
            }
            if (events.Count == 0) return "";
            // The font is linked or copied into its own folder; if it is still not there, no
            // script is returned.
            fontsDir = Path.Combine(dir, "tts_fonts");
            try {
                Directory.CreateDirectory(fontsDir);
                string linked = Path.Combine(fontsDir, Path.GetFileName(fontPath));
                if (!File.Exists(linked)) {
                    bool ok = false;
                    try { ok = CreateHardLink(linked, fontPath, IntPtr.Zero); } catch { }
                    if (!ok) { try { File.Copy(fontPath, linked, false); } catch { } }
                }
                if (!File.Exists(linked)) return "";
            } catch { return ""; }
            var content = new StringBuilder();
            content.Append("[Script Info]\nScriptType: v4.00+\nPlayResX: ").Append(w)
                   .Append("\nPlayResY: ").Append(h)
                   .Append("\nWrapStyle: 2\nScaledBorderAndShadow: yes\n\n");
            content.Append("[V4+ Styles]\nFormat: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n");
            // ASS writes true as -1, hence the bold value; the outline is at least 1 in the style,
            // and each event's own tags set the real width.
            content.Append("Style: Def,").Append(family).Append(",").Append(fs)
                   .Append(",&H00FFFFFF,&H00FFFFFF,").Append(outline).Append("&,&H64000000,")
                   .Append(style.Bold ? "-1" : "0")
                   .Append(",0,0,0,100,100,0,0,1,").Append(Math.Max(1, outlineWidth)).Append(",0,5,10,10,10,1\n\n");
            content.Append("[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n");
            content.Append(string.Join("\n", events.ToArray())).Append("\n");
            string ass = Path.Combine(dir, prefix + ".ass");
            try { File.WriteAllText(ass, content.ToString(), new UTF8Encoding(false)); }
            catch { return ""; }
            return ass;
        }
        private static string TtsFontFamily(string fontFile, string fallback)
        {
            // GDI+ reads the family from the file itself; when that fails, the preset keys get
            // fixed family names and other keys use the file name without extension.
            try {
                using (var fonts = new System.Drawing.Text.PrivateFontCollection()) {
                    fonts.AddFontFile(fontFile);
                    if (fonts.Families.Length > 0) return fonts.Families[0].Name;
                }
            } catch { }
            switch (fallback ?? "") {
                case "msyh": return "Microsoft YaHei";
                case "simhei": return "SimHei";
                case "simkai": return "KaiTi";
                case "simfang": return "FangSong";
                case "simsun": return "SimSun";
                default: return Path.GetFileNameWithoutExtension(fontFile);
            }
        }
        private static string AssColorFromRgb(string color)
        {
            // ASS expects &HAABBGGRR, so #FF8000 becomes &H000080FF. An invalid input becomes
            // white, and the closing & is left to the caller.
            if (string.IsNullOrEmpty(color) || !Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}$")) color = "#FFFFFF";
            return "&H00" + color.Substring(5,2).ToUpperInvariant()
                 + color.Substring(3,2).ToUpperInvariant() + color.Substring(1,2).ToUpperInvariant();
        }
        private static string FormatAssTime(double seconds)
        {
            // Rounds to centiseconds; hours are not capped, so 3725.5 s gives 1:02:05.50.
            long cs = Math.Max(0, (long)Math.Round(seconds * 100.0));
            long h = cs / 360000, m = (cs / 6000) % 60, s = (cs / 100) % 60, c = cs % 100;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0}:{1:00}:{2:00}.{3:00}", h, m, s, c);
        }
        private static int TextElementCount(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            // Counts graphemes, so an emoji made of a surrogate pair, or a letter with a combining
            // mark, counts as one unit.
            int count = 0; var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(text);
            while (enumerator.MoveNext()) count++;
            return count;
        }
        // 按字素（grapheme）切分：组合字符、代理对都算一个单位。
        private static List<string> TtsTextElements(string text)
        {
            var values = new List<string>();
            if (string.IsNullOrEmpty(text)) return values;
            var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(text);
            while (enumerator.MoveNext()) values.Add(enumerator.GetTextElement());
            return values;
        }
        private static bool IsTtsPunctuation(string text)
        {
            // Empty and whitespace-only elements count as punctuation, so spaces are removed
            // together with marks.
            if (string.IsNullOrEmpty(text)) return true;
            if (string.IsNullOrWhiteSpace(text)) return true;
            const string marks = "，。！？；：、,.!?;:“”‘’（）《》〈〉【】「」『』…—～·\"'()[]{}<>/\\*#@&^%$+=-_`|~";
            // Only single-character elements are checked against the list; any longer grapheme is
            // kept as text.
            return text.Length == 1 && marks.IndexOf(text[0]) >= 0;
        }
        private static List<string> TtsSubSplit(string text, int perLine)
        {
            var lines = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return lines;
            // Text is split after each sentence or clause mark, which stays with the text before
            // it. All punctuation and spaces are then removed, and pieces longer than maxUnits are
            // broken into balanced lines.
            int maxUnits = Math.Max(4, perLine);
            foreach (string raw in Regex.Split(text.Trim(), @"(?<=[，。！？；：、,.!?;:])"))
            {
                var glyphs = TtsTextElements(raw);
                var meaningful = new StringBuilder();
                var elements = new List<string>();
                foreach (string glyph in glyphs) if (!IsTtsPunctuation(glyph)) {
                    meaningful.Append(glyph); elements.Add(glyph);
                }
                if (elements.Count == 0) continue;
                string sentence = meaningful.ToString();
                double sentenceUnits = 0;
                // Units use the same widths as the layout estimate: a single ASCII character
                // counts 0.55 and everything else 1.0.
                foreach (string element in elements)
                    sentenceUnits += element.Length == 1 && element[0] < 128 ? 0.55 : 1.0;
                if (sentenceUnits <= maxUnits + 0.001) { lines.Add(sentence); continue; }
                // A long piece is split into ceil(units ÷ maximum) lines of about equal width. For
                // example, 20 CJK characters with a maximum of 16 give 2 lines of 10.
                int balancedLines = Math.Max(1, (int)Math.Ceiling(sentenceUnits / (double)maxUnits));
                double target = sentenceUnits / balancedLines;
                StringBuilder line = new StringBuilder();
                double units = 0;
                for (int i = 0; i < elements.Count; i++) {
                    string ch = elements[i];
                    line.Append(ch); units += ch.Length == 1 && ch[0] < 128 ? 0.55 : 1.0;
                    // A line is cut only while at least two elements remain after it, so the last
                    // line never holds a single character.
                    if (units >= target - 0.001 && elements.Count - i - 1 >= 2) {
                        lines.Add(line.ToString()); line.Length = 0; units = 0;
                    }
                }
                if (line.Length > 0) lines.Add(line.ToString());
            }
            return lines;
        }
        private bool BurnTtsSubtitles(string video, string ass, string fontsDir, string dst)
        {
            // The subtitle script and fonts folder are passed with filter escaping; the video is
            // re-encoded and the audio copied.
            string vf = "subtitles=filename='" + FilterPath(ass) + "':fontsdir='" + FilterPath(fontsDir) + "'";
            string cmd = string.Format("-y -hide_banner -loglevel error -i \"{0}\" -map 0:v:0 -map 0:a? -vf \"{1}\" -c:v libx264 -preset {2} -crf {3} -pix_fmt yuv420p -c:a copy -movflags +faststart \"{4}\"",
                video, vf, _preset, _crf, dst);
            return Exec(cmd, 3600);
        }

        private bool MuteAudio(string video, string dst)
        {
            // The original audio is replaced with an endless silent track cut to the video's
            // length, so the output still has an audio stream.
            string cmd = string.Format("-y -hide_banner -loglevel error -i \"{0}\" -f lavfi -i anullsrc=channel_layout=stereo:sample_rate=44100 -map 0:v -map 1:a -c:v copy -c:a aac -b:a 128k -ar 44100 -ac 2 -shortest -movflags +faststart \"{1}\"", video, dst);
            return Exec(cmd, 3600);
        }

        public bool Exec(string args, int timeoutSec)
        {
            // Runs ffmpeg and returns true only for exit code 0 within timeoutSec. It refuses to
            // start after cancellation or when the executable is missing.
            if (IsCancellationRequested) return false;
            if (string.IsNullOrEmpty(FfmpegPath) || !File.Exists(FfmpegPath)) return false;
            var psi = new ProcessStartInfo(FfmpegPath, args);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardError = true; psi.RedirectStandardOutput = true;
            psi.StandardErrorEncoding = Encoding.UTF8; psi.StandardOutputEncoding = Encoding.UTF8;
            Process process = null;
            try
            {
                using (var p = Process.Start(psi))
                {
                    process = p;
                    bool cancelled;
                    // The process is published and the flag read under the same lock, so a Cancel
                    // that ran before publication is noticed here.
                    lock (_cancelLock) { _activeProcess = p; cancelled = _cancelRequested; }
                    if (cancelled)
                    {
                        try { if (!p.HasExited) { p.Kill(); p.WaitForExit(8000); } } catch { }
                        return false;
                    }
                    var err = new StringBuilder();
                    // Only the first 4000 or so characters of stderr are kept, enough to build the
                    // error message.
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (err) { if (err.Length < 4000) err.AppendLine(e.Data); } };
                    // Both pipes are read asynchronously; stdout is read and discarded so that
                    // neither pipe fills up and blocks ffmpeg.
                    p.BeginErrorReadLine(); p.BeginOutputReadLine();
                    // On timeout the process is killed and false is returned without changing
                    // LastError.
                    if (!p.WaitForExit(timeoutSec * 1000))
                    {
                        try { p.Kill(); p.WaitForExit(8000); } catch { }
                        return false;
                    }
                    // The untimed wait returns only once the asynchronous stderr reads are done.
                    p.WaitForExit();
                    // On a non-zero exit, collected stderr becomes LastError; a success leaves
                    // LastError as it was.
                    if (p.ExitCode != 0) { LastError = err.ToString(); return false; }
                    return true;
                }
            }
            catch (Exception ex) { LastError = ex.Message; return false; }
            finally { if (process != null) lock (_cancelLock) if (ReferenceEquals(_activeProcess, process)) _activeProcess = null; }
        }

        /// <summary>
        /// 下载 URL → 本地路径，最多尝试 3 次：30s 没连上、60s 没读到数据视为失败。
        ///   - 响应头给出 Content-Length 时校验实际字节数，不一致按失败处理；
        ///   - 下载异常后按递增间隔重试；
        ///   - 文件不足 1KB 不算成功，直接进入下一次尝试。
        /// </summary>
        public string Download(string url, string dst)
        {
            // Each attempt overwrites dst from the start, so a failed attempt never leaves bytes
            // that the next attempt appends to.
            if (string.IsNullOrEmpty(url)) return "";
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                if (IsCancellationRequested) return "";
                HttpWebRequest request = null;
                try
                {
                    request = (HttpWebRequest)WebRequest.Create(url);
                    bool cancelled;
                    // 取消时会 Abort 当前请求，不必等素材下载自然结束。
                    lock (_cancelLock) { _activeRequest = request; cancelled = _cancelRequested; }
                    if (cancelled) { request.Abort(); return ""; }
                    request.Method = "GET"; request.Timeout = 30000; request.ReadWriteTimeout = 60000;
                    // 关掉代理自动探测：不可达的 PAC 代理会让请求卡住。
                    request.Proxy = null; request.UserAgent = "VideoSplicerClient/1.0";
                    // 登录 Cookie 只发给与 AuthServerUrl 同主机、同端口（或同为 80/443）的下载地址；
                    // 服务器是 https 时不经明文 http 发送。
                    Uri reqUri, authUri;
                    // The login token goes only to the auth server's host. Ports must match,
                    // except that 80 and 443 count as one; for example, a server on port 80 and a
                    // download on port 443 of the same host still get the cookie. A token from an
                    // https server never goes over plain http.
                    if (!string.IsNullOrEmpty(AuthToken)
                        && Uri.TryCreate(url, UriKind.Absolute, out reqUri)
                        && Uri.TryCreate(AuthServerUrl, UriKind.Absolute, out authUri)
                        && string.Equals(reqUri.Host, authUri.Host, StringComparison.OrdinalIgnoreCase)
                        && (reqUri.Port == authUri.Port || (reqUri.Port == 80 || reqUri.Port == 443) && (authUri.Port == 80 || authUri.Port == 443))
                        && (authUri.Scheme != Uri.UriSchemeHttps || reqUri.Scheme == Uri.UriSchemeHttps))
                    {
                        request.CookieContainer = new CookieContainer();
                        var ck = new Cookie("zd_token", AuthToken) { Path = "/" };
                        request.CookieContainer.Add(reqUri, ck);
                    }
                    using (var resp = (HttpWebResponse)request.GetResponse())
                    using (var stream = resp.GetResponseStream())
                    using (var fs = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        // ContentLength is -1 when the server sends no length, and then only the 1
                        // KB minimum applies.
                        long cl = resp.ContentLength;
                        long written = 0;
                        byte[] buffer = new byte[65536]; int n;
                        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            fs.Write(buffer, 0, n); written += n;
                        }
                        fs.Flush();
                        // A short read throws, so the catch records the error, waits and tries
                        // again.
                        if (cl > 0 && written != cl)
                            throw new IOException(string.Format("下载不完整（{0}/{1} 字节）", written, cl));
                    }
                    // 大小合法才算成功，否则继续重试
                    if (File.Exists(dst) && new FileInfo(dst).Length > 1024) return dst;
                }
                catch (Exception ex)
                {
                    // The exception message becomes LastError; when cancelled, the method returns
                    // at once without waiting.
                    LastError = ex.Message;
                    if (IsCancellationRequested) return "";
                    // Waits 1.5, 3 and 4.5 s after the first, second and third failed attempts; a
                    // file of 1 KB or less without an exception is retried at once.
                    System.Threading.Thread.Sleep(1500 * attempt);
                }
                finally { if (request != null) ClearActiveRequest(request); }
            }
            return "";
        }

        private bool ProbeHasAudio(string file)
        {
            try
            {
                // ffmpeg given only an input prints its stream list to stderr and exits without
                // producing output; the result is read from that text.
                var psi = new ProcessStartInfo(FfmpegPath, "-hide_banner -i " + QuoteArg(file));
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardError = true; psi.RedirectStandardOutput = true;
                psi.StandardErrorEncoding = Encoding.UTF8;
                using (var p = Process.Start(psi))
                {
                    string err = p.StandardError.ReadToEnd();
                    p.WaitForExit(15000);
                    // Looks for a stream line marked Audio. Any error counts as no audio, which
                    // makes TranscodeClip add a silent track.
                    return Regex.IsMatch(err, @"Stream #\d+:\d+.*?Audio:", RegexOptions.Singleline);
                }
            }
            catch { return false; }
        }

        public double ProbeDuration(string file)
        {
            try
            {
                // Same probe as ProbeHasAudio; any failure gives 0, which Run treats as an unknown
                // length.
                var psi = new ProcessStartInfo(FfmpegPath, "-hide_banner -i " + QuoteArg(file));
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardError = true; psi.RedirectStandardOutput = true;
                using (var p = Process.Start(psi))
                {
                    string err = p.StandardError.ReadToEnd(); p.WaitForExit(15000);
                    return ParseDuration(err);
                }
            }
            catch { return 0; }
        }

        public static double ParseDuration(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            // Reads the first Duration: h:m:s line of the probe output; a line such as Duration:
            // N/A does not match and gives 0.
            var m = Regex.Match(text, @"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
            if (!m.Success) return 0;
            int h = int.Parse(m.Groups[1].Value), mi = int.Parse(m.Groups[2].Value);
            double s = double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
            // For example, 00:01:02.50 gives 0 × 3600 + 1 × 60 + 2.5 = 62.5 seconds.
            return h * 3600 + mi * 60 + s;
        }
    }
}
