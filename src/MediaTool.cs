/*
 * Lets the embedded web page check uploaded clips and render cover images through a COM object
 * whose public methods all return serialized JSON with a status field. Prepare decodes an upload
 * into its own temp folder and reads the stream summary by running ffmpeg with only an input. It
 * then accepts the clip, asks the user on the UI thread, transcodes it, or shrinks it, and removes
 * the folder in a finally block. The cover methods pass frame extraction and text drawing to
 * Renderer, configured with the same server address and token. Every encode goes through Exec,
 * which leaves its failure text in LastError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// 素材预处理工具：挂到网页前端的 COM 对象
//  1) 读视频信息（时长 / 分辨率 / 编码）
//  2) 超过 10 秒 -> 问用户是否仍然上传（可拒绝）
//  3) 编码不是 H.264 / 不是 mp4 -> 自动转成 H.264
//  4) 文件大于 10MB -> 自动压缩到 5MB 以内
namespace VideoSplicerClient
{
    /// <summary>
    /// ComVisible with an AutoDual class interface lets page script call the public methods and
    /// read LastError directly; results go back as serialized dictionaries rather than objects.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
    public class MediaTool
    {
        /// <summary>
        /// Prepare allows 0.05 s of slack over this limit, so a clip probed at 10.04 s passes
        /// without a prompt and one at 10.06 s triggers the confirmation.
        /// </summary>
        public const int MaxSeconds = 10;
        public const long WarnBytes = 10 * 1024 * 1024;   // 超过 10MB 要压缩
        /// <summary>
        /// CompressToTarget compares each pass's real output size against this; a file at or below
        /// it ends the loop early.
        /// </summary>
        public const long TargetBytes = 5033164L;  // 压缩目标 5MB 以内

        readonly string _ffmpeg;
        readonly string _serverBase;
        readonly string _serverToken;
        readonly Control _ui;
        readonly Action<string> _log;
        /// <summary>
        /// Holds ffmpeg's stderr from the last failed Exec, or a timeout or exception message;
        /// successful runs leave it untouched, so it can describe an earlier call.
        /// </summary>
        public string LastError = "";

        /// <summary>
        /// A null or empty ffmpeg path makes every public operation return an error JSON before
        /// doing any work. The server base loses its trailing slash so paths such as /tpl.php can
        /// be appended, and a null log becomes a no-op so _log is always callable.
        /// </summary>
        public MediaTool(string ffmpegPath, Control uiOwner, Action<string> log, string serverBase = "", string serverToken = "")
        {
            _ffmpeg = ffmpegPath ?? "";
            _serverBase = (serverBase ?? "").TrimEnd('/');
            _serverToken = serverToken ?? "";
            _ui = uiOwner;
            _log = log ?? delegate { };
        }

        // ============ 素材商城：截取视频指定点的一帧作为提示图 ============
        // returns: { status:"ok", base64:"...", width, height }
        public string CaptureCoverFrame(string videoUrl, double seconds)
        {
            // Grabs one frame at the given second into a uniquely named snapshot folder, then
            // probes the written JPEG so the reported width and height come from the file itself.
            var res = new Dictionary<string, object>();
            string work = "";
            try {
                if (string.IsNullOrEmpty(_ffmpeg) || !File.Exists(_ffmpeg)) return Fail(res, "本机缺少 ffmpeg.exe，无法截取封面帧");
                if (string.IsNullOrWhiteSpace(videoUrl)) return Fail(res, "视频地址为空");
                work = Path.Combine(UploadTempRoot(), "snapshot_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(work);
                string output = Path.Combine(work, "frame.jpg");
                Renderer r = new Renderer(_ffmpeg);
                r.AuthServerUrl = _serverBase;
                r.AuthToken = _serverToken;
                // Same 1080x1920, 30 fps, CRF 20, veryfast target that RenderJob uses as its
                // defaults.
                r.SetTarget(1080, 1920, 30, 20, "veryfast");
                // Renderer's LastError is appended only when non-empty, so the page sees either
                // the bare prefix or the prefix followed by the reason.
                if (!r.ExtractCoverFrame(videoUrl, seconds, output)) return Fail(res, "截取视频帧失败" + (r.LastError == "" ? "" : "：" + r.LastError));
                var info = Probe(output);
                res["status"] = "ok";
                res["base64"] = Convert.ToBase64String(File.ReadAllBytes(output));
                res["width"] = info.Width;
                res["height"] = info.Height;
                return _json.Serialize(res);
            } catch (Exception ex) {
                return Fail(res, "截取视频帧失败：" + ex.Message);
            } finally {
                // Cleanup errors are swallowed so a locked file cannot turn an already built
                // result into an exception.
                try { if (work != "" && Directory.Exists(work)) Directory.Delete(work, true); } catch {}
            }
        }

        public string CreateCoverFromVideo(string videoUrl, double seconds, string textsJson)
        {
            // Both public entry points funnel into CreateCover with exactly one of videoUrl or
            // frameBase64 set; on the image path seconds is passed as 0 and not used.
            return CreateCover(videoUrl, null, seconds, textsJson);
        }

        public string CreateCoverFromFrame(string frameBase64, string textsJson)
        {
            return CreateCover(null, frameBase64, 0, textsJson);
        }

        // ============ 封面图：视频指定帧 + 多个可拖动排版文字 ============
        private string CreateCover(string videoUrl, string frameBase64, double seconds, string textsJson)
        {
            // Text layers are parsed first, so malformed JSON fails before any temp folder exists.
            // The cover is then drawn either straight from the video or from an image the page
            // supplied, and the result is reported as 1080x1920 without probing, relying on the
            // target set below.
            var res = new Dictionary<string, object>();
            string work = "";
            try {
                if (string.IsNullOrEmpty(_ffmpeg) || !File.Exists(_ffmpeg)) return Fail(res, "本机缺少 ffmpeg.exe，无法生成封面");
                if (string.IsNullOrWhiteSpace(videoUrl) && string.IsNullOrWhiteSpace(frameBase64)) return Fail(res, "没有收到视频帧");
                List<TextItem> texts = ParseCoverTexts(textsJson);
                work = Path.Combine(UploadTempRoot(), "cover_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(work);
                string output = Path.Combine(work, "cover.jpg");
                Renderer r = new Renderer(_ffmpeg);
                r.AuthServerUrl = _serverBase;
                r.AuthToken = _serverToken;
                r.FontBaseUrl = "https://cdn.example/fonts/";
                // Left empty when no server base is configured, so Renderer is never handed a
                // relative template path.
                r.TplUrl = _serverBase == "" ? "" : _serverBase + "/tpl.php?list=1";
                r.SetTarget(1080, 1920, 30, 20, "veryfast");
                // Renderer messages are tagged and forwarded to the client log; a throwing logger
                // is ignored so logging cannot abort a render.
                r.Log = delegate(string s) { try { _log("[封面] " + s); } catch {} };
                bool ok;
                // When both inputs are given, the video URL wins.
                if (!string.IsNullOrWhiteSpace(videoUrl)) {
                    ok = r.RenderCoverFromVideo(videoUrl, seconds, output, texts);
                } else {
                    // Invalid base64 throws FormatException here, and the catch below turns it
                    // into an error JSON.
                    byte[] png = Convert.FromBase64String(frameBase64);
                    // Payloads under 256 bytes or over 30 MB are rejected before anything is
                    // written to disk.
                    if (png.Length < 256 || png.Length > 30 * 1024 * 1024) return Fail(res, "视频帧图片无效或过大");
                    string src = Path.Combine(work, "frame.jpg");
                    File.WriteAllBytes(src, png);
                    ok = r.RenderCoverFromImage(src, output, texts);
                }
                // A true return is not enough on its own; the output file must also exist.
                if (!ok || !File.Exists(output)) return Fail(res, "封面图片生成失败" + (r.LastError == "" ? "" : "：" + r.LastError));
                res["status"] = "ok";
                res["base64"] = Convert.ToBase64String(File.ReadAllBytes(output));
                res["width"] = 1080; res["height"] = 1920;
                return _json.Serialize(res);
            } catch (Exception ex) {
                return Fail(res, "生成封面失败：" + ex.Message);
            } finally {
                try { if (work != "" && Directory.Exists(work)) Directory.Delete(work, true); } catch {}
            }
        }

        /// <summary>
        /// Builds at most 20 TextItem entries from the page's JSON array, skipping elements that
        /// are not objects and items whose content is blank or longer than 200 characters. Numeric
        /// fields are clamped (size 500 becomes 400, dx -80 becomes -50), and strings are cut to a
        /// maximum length. JSON that is not an array makes Deserialize throw, and CreateCover
        /// reports that as a failure.
        /// </summary>
        private static List<TextItem> ParseCoverTexts(string json)
        {
            List<TextItem> list = new List<TextItem>();
            if (string.IsNullOrWhiteSpace(json)) return list;
            foreach (object it in _json.Deserialize<System.Collections.ArrayList>(json)) {
                Dictionary<string, object> d = it as Dictionary<string, object>;
                if (d == null) continue;
                string content = Convert.ToString(d.ContainsKey("content") ? d["content"] : "");
                if (string.IsNullOrWhiteSpace(content) || content.Length > 200) continue;
                TextItem t = new TextItem();
                t.Content = content;
                t.Font = CoverTextString(d, "font", "msyh", 64);
                t.Size = Math.Max(12, Math.Min(400, CoverTextInt(d, "size", 100)));
                t.Color = CoverTextString(d, "color", "#FFFFFF", 7);
                t.Pos = CoverTextString(d, "pos", "mc", 2);
                t.Dx = Math.Max(-50, Math.Min(50, CoverTextInt(d, "dx", 0)));
                t.Dy = Math.Max(-50, Math.Min(50, CoverTextInt(d, "dy", 0)));
                t.Spacing = Math.Max(-20, Math.Min(200, CoverTextInt(d, "spacing", 0)));
                t.Anim = CoverTextString(d, "anim", "fade", 24);
                t.AnimDur = Math.Max(0.2, Math.Min(5.0, CoverTextDouble(d, "anim_dur", 0.8)));
                t.Outline = CoverTextString(d, "outline", "border", 16);
                t.OutlineColor = CoverTextString(d, "outline_color", "#000000", 7);
                t.OutlineWidth = Math.Max(0, Math.Min(20, CoverTextInt(d, "outline_width", 7)));
                t.BoxColor = CoverTextString(d, "box_color", "#2F4F7F", 7);
                t.BoxPadding = Math.Max(0, Math.Min(40, CoverTextInt(d, "box_padding", 10)));
                t.Tpl = CoverTextString(d, "tpl", "", 64);
                // Any non-zero value, such as 5 or -1, becomes 1, so renderers only ever see 0 or
                // 1.
                t.Enabled = CoverTextInt(d, "enabled", 1) != 0 ? 1 : 0;
                // Missing or unparseable x and y stay at -1, the same value TextItem starts with.
                t.X = CoverTextDouble(d, "x", -1);
                t.Y = CoverTextDouble(d, "y", -1);
                list.Add(t);
                // The cap is checked after adding, so the 20th accepted item is kept and every
                // later one is dropped.
                if (list.Count >= 20) break;
            }
            return list;
        }

        private static string CoverTextString(Dictionary<string, object> d, string key, string fallback, int max)
        {
            // A present but null value falls back to the default. Longer strings are truncated, so
            // with max 7 the color "#FFFFFFAA" becomes "#FFFFFF".
            string s = d.ContainsKey(key) && d[key] != null ? Convert.ToString(d[key], CultureInfo.InvariantCulture) : fallback;
            return s.Length <= max ? s : s.Substring(0, max);
        }

        private static int CoverTextInt(Dictionary<string, object> d, string key, int fallback)
        {
            // Values such as "42" convert, and fractional numbers are rounded by Convert.ToInt32.
            // Unconvertible input such as "abc", or an overflow, returns the fallback, while a
            // present null converts to 0.
            try { return Convert.ToInt32(d.ContainsKey(key) ? d[key] : fallback, CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        private static double CoverTextDouble(Dictionary<string, object> d, string key, double fallback)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return fallback;
            // Going through an invariant-culture string makes numbers and numeric strings like
            // "0.8" parse the same way whatever the machine's decimal separator.
            string s = Convert.ToString(d[key], CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(s)) return fallback;
            try { return Convert.ToDouble(s, CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        // 前端 JS 的调试输出
        public void Trace(string msg)
        {
            // Exceptions from the log sink are swallowed, so a debug call from script never fails
            // back into the page.
            try { _log("[网页] " + msg); } catch {}
        }

        // 供前端调用：{status:'ok'|'error'|'cancel', ...}
        public string Prepare(string base64, string fileName)
        {
            var res = new Dictionary<string, object>();
            string work = "";
            try
            {
                if (string.IsNullOrEmpty(_ffmpeg) || !File.Exists(_ffmpeg))
                    return Fail(res, "本机缺少 ffmpeg.exe，无法检查视频");
                if (string.IsNullOrEmpty(base64))
                    return Fail(res, "没有收到文件内容");
                // Invalid base64 throws here and reaches the generic catch, which returns the
                // exception message.
                byte[] raw = Convert.FromBase64String(base64);
                work = Path.Combine(UploadTempRoot(), "u_" + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                Directory.CreateDirectory(work);
                string ext = (Path.GetExtension(fileName) ?? "").ToLower();
                // The uploaded extension is kept on the temp file for ffmpeg's format detection; a
                // name without one is treated as MP4.
                if (ext == "") ext = ".mp4";
                string src = Path.Combine(work, "src" + ext);
                File.WriteAllBytes(src, raw);

                MediaInfo mi = Probe(src);
                // Probe leaves Duration at 0 when ffmpeg printed nothing or no Duration line, so
                // non-video files are also rejected here.
                if (mi.Duration <= 0)
                    return Fail(res, "无法解析这个视频（可能不是视频文件或已损坏）");

                // 超过 10 秒：询问是否仍然上传
                if (mi.Duration > MaxSeconds + 0.05)
                {
                    bool go = false;
                    string msg = string.Format("这个视频时长 {0:0.0} 秒，超过 {1} 秒的上限。\n\n文件：{2}\n\n确定要上传吗？",
                        mi.Duration, MaxSeconds, fileName);
                    // The dialog must run on the UI thread. Ui invokes synchronously, so go is set
                    // before it is read; if the dialog throws, go stays false and the upload is
                    // cancelled.
                    Ui(delegate
                    {
                        // Cancel is the default button, so pressing Enter declines the over-length
                        // clip.
                        go = MessageBox.Show(_ui, msg, "时长超过 10 秒",
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button2) == DialogResult.OK;
                    });
                    if (!go)
                    {
                        // Cancel is a separate status from error, so the page can tell a user
                        // decision from a failure.
                        res["status"] = "cancel";
                        res["message"] = "用户取消上传（视频超过 10 秒）";
                        _log("上传已取消：素材超 10 秒（" + fileName + "，" + mi.Duration.ToString("0.0") + " 秒）");
                        return _json.Serialize(res);
                    }
                    _log("用户确认上传超时长素材：" + fileName + "（" + mi.Duration.ToString("0.0") + " 秒）");
                }

                // 需要转码：非 H.264 / 不是 mp4
                bool needTranscode = !string.Equals(mi.VCodec, "h264", StringComparison.OrdinalIgnoreCase)
                    || !mi.PixFmt.StartsWith("yuv420p", StringComparison.OrdinalIgnoreCase);
                // A clip is re-encoded when the codec is not h264 or the pixel format does not
                // start with yuv420p, for example hevc, or h264 in yuv444p. A container other than
                // .mp4 or .m4v also triggers TranscodeH264, which always writes a fresh MP4.
                bool needRemux = !(ext == ".mp4" || ext == ".m4v");
                // Measured on the decoded upload. For a 12 MB file this is true, and compression
                // replaces transcoding because CompressToTarget already writes H.264 yuv420p MP4.
                bool needShrink = mi.Bytes > WarnBytes;

                string current = src;
                string action = "none";
                if (needShrink)
                {
                    // 大文件：直接压缩（压缩输出一定是 H.264 MP4）
                    string small = Path.Combine(work, "small.mp4");
                    if (CompressToTarget(src, small, mi))
                    {
                        current = small; action = "compress";
                        _log(string.Format("素材已压缩：{0} → {1}（{2:0.0} 秒）", FmtSize(mi.Bytes), FmtSize(new FileInfo(small).Length), mi.Duration));
                    }
                    else
                    {
                        // FirstLine trims ffmpeg's stderr to a short single-line reason for the
                        // page.
                        return Fail(res, "压缩失败：" + FirstLine(LastError));
                    }
                }
                else if (needTranscode || needRemux)
                {
                    string conv = Path.Combine(work, "h264.mp4");
                    if (TranscodeH264(src, conv, mi))
                    {
                        current = conv; action = "transcode";
                        _log(string.Format("素材已转成 H.264：{0}（{1} → {2}）", fileName, mi.VCodec, FmtSize(new FileInfo(conv).Length)));
                    }
                    else
                    {
                        return Fail(res, "转码失败：" + FirstLine(LastError));
                    }
                }
                // 转码之后如果仍然偏大（理论上不会），再压一次
                if (current != src && new FileInfo(current).Length > WarnBytes)
                {
                    // Reached only for converted output, never for the untouched source, which
                    // already passed the size check. The converted file is probed again so the
                    // bitrate maths uses its own duration and audio; if this pass fails, the
                    // transcoded file is uploaded as is.
                    string s2 = Path.Combine(work, "small2.mp4");
                    MediaInfo mi2 = Probe(current);
                    if (CompressToTarget(current, s2, mi2))
                    {
                        current = s2; action = "compress";
                        _log("转码结果仍超 10MB，已继续压缩到 5MB 以内");
                    }
                }

                // Duration and resolution come from the file actually returned, while origSize
                // keeps the original upload's size.
                MediaInfo final = Probe(current);
                byte[] outBytes = File.ReadAllBytes(current);
                res["status"] = "ok";
                res["changed"] = current != src;
                res["action"] = action;   // none / transcode / compress
                res["base64"] = Convert.ToBase64String(outBytes);
                // The name always ends in .mp4. An unconverted upload can only reach this point as
                // .mp4 or .m4v, because any other extension forces a transcode.
                res["name"] = Path.GetFileNameWithoutExtension(fileName) + ".mp4";
                // Rounded to two decimals, so 12.3456 becomes 12.35; a failed final probe reports
                // 0.
                res["duration"] = final.Duration > 0 ? (object)Math.Round(final.Duration, 2) : 0;
                res["width"] = final.Width; res["height"] = final.Height;
                res["size"] = outBytes.Length;
                res["origSize"] = mi.Bytes;
                res["message"] = action == "none" ? "文件已符合要求，直接上传"
                    : action == "transcode" ? "已自动转为 H.264（MP4）"
                    : "已自动压缩到 5MB 以内";
                return _json.Serialize(res);
            }
            catch (Exception ex)
            {
                return Fail(res, ex.Message);
            }
            finally
            {
                // Runs on every return path, including cancel and errors, and removes the source
                // and all intermediates together.
                try { if (work != "") Directory.Delete(work, true); } catch {}
            }
        }

        // ================= 编码 =================
        // 统一转成 H.264 + yuv420p + mp4，保留音频
        bool TranscodeH264(string src, string dst, MediaInfo mi)
        {
            // Re-encodes with libx264 at CRF 23 as yuv420p, High profile, level 4.1. Audio becomes
            // 128k stereo AAC at 44.1 kHz, or is dropped when Probe saw no audio stream, and
            // +faststart moves the index to the front of the file. Success requires exit code 0
            // within 1800 s and an output larger than 1 KB.
            string aArgs = mi.HasAudio ? "-c:a aac -b:a 128k -ar 44100 -ac 2" : "-an";
            string args = string.Format(
                "-y -hide_banner -loglevel error -i \"{0}\" -c:v libx264 -preset medium -crf 23 -pix_fmt yuv420p -profile:v high -level 4.1 {1} -movflags +faststart \"{2}\"",
                src, aArgs, dst);
            return Exec(args, 1800) && File.Exists(dst) && new FileInfo(dst).Length > 1024;
        }

        // 自适应码率压缩到 5MB 以内
        bool CompressToTarget(string src, string dst, MediaInfo mi)
        {
            // Divides a bit budget by the duration to choose a video bitrate, then tries up to
            // four passes, cutting the budget by 20% whenever the output is still above
            // TargetBytes. For a 20 s clip with audio, pass 1 has 5033164 × 8 × 0.92 ≈ 37044087
            // bits, giving 1852204 − 64000 = 1788204 bit/s, maxrate 2503485 and bufsize 3576408. A
            // zero duration counts as 1 s.
            double dur = mi.Duration > 0 ? mi.Duration : 1.0;
            double factor = 0.92;
            for (int pass = 1; pass <= 4; pass++)
            {
                long targetBits = (long)(TargetBytes * 8.0 * factor);
                // Holds 64000 bits per second, the rate requested by -b:a 64k below, reserved out
                // of the per-second budget.
                int audioBitsPerSec = mi.HasAudio ? 64000 : 0;
                int vBitsPerSec = (int)(targetBits / dur) - audioBitsPerSec;
                // Long clips hit this floor. A 600 s clip would otherwise get 61740 − 64000, a
                // negative rate, and at the floor the output can still end up above target.
                if (vBitsPerSec < 120000) vBitsPerSec = 120000;
                int maxrate = (int)(vBitsPerSec * 1.4);
                string aArgs = mi.HasAudio ? "-c:a aac -b:a 64k -ar 44100 -ac 2" : "-an";
                string args = string.Format(CultureInfo.InvariantCulture,
                    "-y -hide_banner -loglevel error -i \"{0}\" -c:v libx264 -preset veryfast -b:v {1} -maxrate {2} -bufsize {3} -pix_fmt yuv420p -profile:v high -level 4.1 {4} -movflags +faststart \"{5}\"",
                    src, vBitsPerSec, maxrate, vBitsPerSec * 2, aArgs, dst);
                // A failed or near-empty encode returns false at once instead of trying a lower
                // rate.
                if (!Exec(args, 1800) || !File.Exists(dst) || new FileInfo(dst).Length <= 1024)
                    return false;
                long size = new FileInfo(dst).Length;
                if (size <= TargetBytes) return true;
                factor *= 0.8;   // 没压够就再压一轮
            }
            // The last pass ran at 0.92 × 0.8³ ≈ 0.47 of the budget; a file still above
            // TargetBytes is accepted as long as it does not exceed WarnBytes.
            return File.Exists(dst) && new FileInfo(dst).Length <= WarnBytes;
        }

        // ================= ffprobe/ffmpeg =================
        public class MediaInfo
        {
            /// <summary>
            /// Fields keep their defaults of 0, empty or false when ffmpeg's text lacks the
            /// matching part, and Prepare treats Duration 0 as an unreadable file. Bytes comes from
            /// the file system, so it is filled even when ffmpeg prints nothing.
            /// </summary>
            public double Duration;
            public int Width, Height;
            public string VCodec = "";
            public string PixFmt = "";
            public bool HasAudio;
            public long Bytes;
        }

        /// <summary>
        /// Parses ffmpeg's human-readable stream dump. Duration comes from the Duration line;
        /// codec, resolution and pixel format come from the first line containing "Video:"; any
        /// line containing "Audio:" marks the clip as having audio.
        /// </summary>
        MediaInfo Probe(string path)
        {
            MediaInfo mi = new MediaInfo();
            try { mi.Bytes = new FileInfo(path).Length; } catch {}
            string txt = ReadInfo(path);
            if (txt == "") return mi;
            // Duration: 00:00:12.34
            Match dm = Regex.Match(txt, @"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
            if (dm.Success)
            {
                double h = double.Parse(dm.Groups[1].Value, CultureInfo.InvariantCulture);
                double m = double.Parse(dm.Groups[2].Value, CultureInfo.InvariantCulture);
                double s = double.Parse(dm.Groups[3].Value, CultureInfo.InvariantCulture);
                // "Duration: 00:01:02.50" gives 0×3600 + 1×60 + 2.5 = 62.5 seconds.
                mi.Duration = h * 3600 + m * 60 + s;
            }
            // 视频流信息行，例如：Stream #0:0: Video: h264 (High), yuv420p(tv, bt709), 1920x1080 ...
            string vline = null;
            foreach (string line in txt.Split('\n'))
            {
                // Only the first video line is kept, so later video streams are ignored.
                if (vline == null && line.IndexOf("Video:", StringComparison.Ordinal) >= 0) vline = line;
                if (line.IndexOf("Audio:", StringComparison.Ordinal) >= 0) mi.HasAudio = true;
            }
            if (vline != null)
            {
                string after = vline.Substring(vline.IndexOf("Video:", StringComparison.Ordinal) + 6).Trim();
                // 编码名在第一个空格之前
                int sp = after.IndexOf(' ');
                // For "h264 (High), yuv420p(tv, bt709), 1920x1080" the codec is the text before
                // the first space: "h264".
                mi.VCodec = (sp > 0 ? after.Substring(0, sp) : after).Trim().ToLowerInvariant();
                // 分辨率：寻找 1920x1080 这种
                Match rm = Regex.Match(after, @"(\d{2,5})x(\d{2,5})");
                // The first WxH pair wins, and each side must have 2 to 5 digits.
                if (rm.Success) { mi.Width = int.Parse(rm.Groups[1].Value); mi.Height = int.Parse(rm.Groups[2].Value); }
                // 像素格式（以逗号分隔，找 yuv420p / nv12 / p010 / rgb24 等）
                foreach (string tok in after.Split(','))
                {
                    string t = tok.Trim();
                    // Splitting on commas breaks "yuv420p(tv, bt709)" into "yuv420p(tv" and
                    // "bt709)". Cutting at "(" and at the first space leaves "yuv420p", and only
                    // the first token with a known prefix counts.
                    if (mi.PixFmt == "" && Regex.IsMatch(t, @"^(yuv|nv|p0|gbr|rgb|uyvy|yuyv)"))
                        mi.PixFmt = t.Split('(')[0].Split(' ')[0].Trim().ToLowerInvariant();
                }
            }
            return mi;
        }

        /// <summary>
        /// Runs ffmpeg with an input and no output, which prints the container and stream summary
        /// to stderr and then exits with an error. The exit code is therefore ignored; any
        /// exception returns an empty string, which Probe treats as no information.
        /// </summary>
        string ReadInfo(string path)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(_ffmpeg, "-hide_banner -i \"" + path + "\"");
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardError = true; psi.RedirectStandardOutput = true;
                psi.StandardErrorEncoding = Encoding.UTF8;
                using (Process p = Process.Start(psi))
                {
                    // Both streams are read to the end before waiting, so the 20 s wait only
                    // limits how long the process takes to exit once its output has closed.
                    string err = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
                    p.WaitForExit(20000);
                    return err;
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns true only when ffmpeg exits with code 0 within the timeout. Stderr is gathered
        /// asynchronously, capped near 4000 characters, and copied into LastError on failure.
        /// </summary>
        bool Exec(string args, int timeoutSec)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(_ffmpeg, args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardError = true; psi.RedirectStandardOutput = true;
                psi.StandardErrorEncoding = Encoding.UTF8;
                using (Process p = Process.Start(psi))
                {
                    StringBuilder err = new StringBuilder();
                    p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                    {
                        // The lock is needed because this handler runs on a pool thread while the
                        // calling thread reads the builder after exit.
                        if (e.Data != null) { lock (err) { if (err.Length < 4000) err.AppendLine(e.Data); } }
                    };
                    // Both pipes are drained asynchronously so ffmpeg never blocks on a full
                    // buffer; standard output is read and discarded.
                    p.BeginErrorReadLine(); p.BeginOutputReadLine();
                    if (!p.WaitForExit(timeoutSec * 1000))
                    {
                        // A hung encode is killed and given 8 s to exit before the timeout is
                        // reported.
                        try { p.Kill(); p.WaitForExit(8000); } catch {}
                        LastError = "ffmpeg 超时"; return false;
                    }
                    // The untimed wait returns only once the asynchronous stderr reads are done.
                    p.WaitForExit();
                    if (p.ExitCode != 0) { lock (err) { LastError = err.ToString(); } return false; }
                    return true;
                }
            }
            catch (Exception ex) { LastError = ex.Message; return false; }
        }

        /// <summary>
        /// Uses Renderer's temp root when it returns one, and otherwise a VideoSplicerClient folder
        /// in the system temp path. Uploads always go into an upload subfolder, which is created
        /// here with failures ignored.
        /// </summary>
        static string UploadTempRoot()
        {
            string root = null;
            try { root = Renderer.TempRoot(); } catch {}
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "VideoSplicerClient");
            root = Path.Combine(root, "upload");
            try { Directory.CreateDirectory(root); } catch {}
            return root;
        }
        // ================= 小工具 =================
        void Ui(Action a)
        {
            // Marshals to the owner control's thread only when its handle exists and the caller is
            // on another thread; otherwise the action runs inline. Exceptions are swallowed, so
            // callers must read unchanged state as the failure result.
            try { if (_ui != null && _ui.IsHandleCreated && _ui.InvokeRequired) _ui.Invoke(a); else a(); } catch {}
        }
        /// <summary>
        /// Writes into the caller's dictionary, so any fields set before the failure are serialized
        /// along with status and message.
        /// </summary>
        static string Fail(Dictionary<string, object> res, string msg)
        {
            res["status"] = "error"; res["message"] = msg; return _json.Serialize(res);
        }
        static string FirstLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Keeps the text up to the first newline and caps it at 160 characters; a string that
            // starts with a newline is kept whole.
            int i = s.IndexOf('\n'); string t = i > 0 ? s.Substring(0, i) : s;
            return t.Length > 160 ? t.Substring(0, 160) : t.Trim();
        }
        /// <summary>
        /// The comparisons are strictly greater-than, so exactly 1048576 bytes prints "1024 KB" and
        /// 12582912 bytes prints "12.0 MB".
        /// </summary>
        static string FmtSize(long b)
        {
            if (b > 1024 * 1024 * 1024) return (b / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
            if (b > 1024 * 1024) return (b / 1024.0 / 1024).ToString("0.0") + " MB";
            return (b / 1024.0).ToString("0") + " KB";
        }
        /// <summary>
        /// Shared by all instances and the static helpers. MakeJson raises MaxJsonLength because
        /// the serializer's default limit is far smaller than the base64 video strings returned.
        /// </summary>
        static readonly JavaScriptSerializer _json = MakeJson();
        static JavaScriptSerializer MakeJson()
        {
            JavaScriptSerializer s = new JavaScriptSerializer();
            try { s.MaxJsonLength = int.MaxValue; } catch {}
            return s;
        }
    }
}
