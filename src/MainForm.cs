/*
 * Runs the main window that drives a background render loop. Once the form loads, a worker thread
 * sends a heartbeat, claims a task from the server, turns each item of the task into a RenderJob
 * and runs a Renderer on it. It posts each result, throttled progress and a final task summary
 * back through Api. The worker and UI threads share the volatile flags _running and _isRendering
 * and the _activeRenderer reference, so a confirmed close stops the loop and cancels the render in
 * progress. All label, progress bar and tray updates from the worker go through Ui, which marshals
 * them onto the UI thread, while Log only appends to run.log beside the executable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VideoSplicerClient
{
    public class MainForm : Form
    {
        /// <summary>
        /// Shared configuration holding the server, token, machine identity and output folder; the
        /// worker thread reads it and the settings dialog and closing code save it.
        /// </summary>
        private ClientConfig _cfg;
        private Api _api;
        private string _ffmpeg = "";
        /// <summary>
        /// Cleared only by OnFormClosing after the user confirms; WorkLoop and the item loop in
        /// DoTask check it between steps, so a heartbeat, claim or render already under way
        /// finishes its current call first.
        /// </summary>
        private volatile bool _running = true;
        /// <summary>
        /// True only while Renderer.Run executes, so the close prompt can warn that the current
        /// render will be interrupted.
        /// </summary>
        private volatile bool _isRendering = false;
        /// <summary>
        /// Once set, later close requests skip the confirmation prompt entirely.
        /// </summary>
        private volatile bool _allowClose = false;
        /// <summary>
        /// Written by the worker thread and read by the UI thread; the finally block in DoTask
        /// resets it, so it is null outside Renderer.Run.
        /// </summary>
        private volatile Renderer _activeRenderer = null;    // 当前正在执行的渲染器（退出时尝试中断它）
        private Thread _worker;

        private Label lblUser, lblNode, lblFfmpeg, lblStatus, lblCount;
        private ProgressBar bar;
        private Button btnSettings, btnDir, btnCache, btnMatCache, btnLog;
        private NotifyIcon tray;
        private MaterialWeb _web;        // 「拼接素材下载」主页面
        /// <summary>
        /// Counts successful outputs across all tasks since start; only the worker thread
        /// increments it, and SetCount displays it.
        /// </summary>
        private int _doneTotal = 0;
        /// <summary>
        /// MinValue makes the first ReportProgress call always pass the two-second throttle.
        /// </summary>
        private DateTime _lastReport = DateTime.MinValue;

        /// <summary>
        /// Creates the Api client with the saved token and locates ffmpeg before BuildUi, because
        /// BuildUi and RefreshInfo read _ffmpeg. The worker and web page start only on Load, once
        /// the window handle exists, so that Ui's BeginInvoke calls from the worker have a handle
        /// to post to.
        /// </summary>
        public MainForm(ClientConfig cfg)
        {
            _cfg = cfg;
            _api = new Api(cfg.Server);
            _api.Token = cfg.Token;
            _ffmpeg = Api.FindFfmpeg();
            BuildUi();
            this.Load += delegate { StartWorker(); InitWeb(); };
        }

        /// <summary>
        /// Lays out the info strip on top, the web page in the middle and the status bar with
        /// buttons at the bottom, then adds the tray icon and the close and resize hooks.
        /// </summary>
        private void BuildUi()
        {
            this.Text = "色选机成片助手";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(980, 710);
            this.MinimumSize = new Size(820, 600);
            // 启动时最大化
            this.WindowState = FormWindowState.Maximized;
            this.Font = new Font("微软雅黑", 9.5f);

            // ---- 顶部信息条 ----
            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 44;
            top.BackColor = Color.FromArgb(246, 248, 251);

            lblUser = MakeInfo(top, 12, 13);
            lblNode = MakeInfo(top, 190, 13);
            lblFfmpeg = MakeInfo(top, 400, 13);
            lblCount = MakeInfo(top, 540, 13);
            lblCount.ForeColor = Color.Gray;

            // ---- 底部状态条 + 按钮行 ----
            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 128;
            bottom.BackColor = Color.FromArgb(246, 248, 251);
            bottom.Padding = new Padding(12, 8, 12, 10);

            lblStatus = new Label();
            lblStatus.Text = "准备中…";
            lblStatus.Dock = DockStyle.Top;
            lblStatus.Height = 26;
            bottom.Controls.Add(lblStatus);

            bar = new ProgressBar();
            bar.Dock = DockStyle.Top;
            bar.Height = 20;
            bar.Minimum = 0; bar.Maximum = 100;
            bottom.Controls.Add(bar);

            // 按钮放在“剩余空间”里，并抬到最上层
            Panel pad = new Panel();
            pad.Dock = DockStyle.Fill;
            bottom.Controls.Add(pad);
            // Index 0 puts the fill panel at the front of the z-order, so docking handles it last:
            // lblStatus and bar take their top strips first and pad gets the remaining space for
            // the buttons.
            bottom.Controls.SetChildIndex(pad, 0);

            btnSettings = MakeButton(pad, "设置", 0, OnSettings);
            btnDir = MakeButton(pad, "打开成片目录", 110, OnOpenDir);
            btnCache = MakeButton(pad, "清临时缓存", 230, OnClearCache);
            btnLog = MakeButton(pad, "查看日志", 350, OnOpenLog);
            btnMatCache = MakeButton(pad, "清素材缓存", 470, OnClearMatCache);

            // 「拼接素材下载」主页面
            _web = new MaterialWeb(_cfg);
            // The page's log lines go to the same run.log as the worker. MediaTool gets the ffmpeg
            // path, this form, and the server address and token, with empty strings when _cfg is
            // null.
            _web.Log = s => Log(s);
            _web.Tool = new MediaTool(_ffmpeg, this, Log, _cfg == null ? "" : _cfg.Server, _cfg == null ? "" : _cfg.Token);
            Control webView = _web.CreateView();
            Panel webPanel = new Panel();
            webPanel.Dock = DockStyle.Fill;
            webPanel.Controls.Add(webView);

            // The fill panel is added before the docked top and bottom panels, so those are laid
            // out first and the web panel gets the space between them.
            this.Controls.Add(webPanel);     // 中间区域
            this.Controls.Add(top);
            this.Controls.Add(bottom);

            // 顶层置顶 4 秒，随后取消置顶做成常规窗口
            this.TopMost = true;
            // A one-shot UI timer: after 4000 ms its tick clears TopMost, then stops and disposes
            // the timer so it fires only once.
            System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer();
            tm.Interval = 4000;
            tm.Tick += delegate { this.TopMost = false; tm.Stop(); tm.Dispose(); };
            tm.Start();

            // ---- 托盘 ----
            tray = new NotifyIcon();
            tray.Text = "色选机成片助手";
            tray.Icon = SystemIcons.Application;
            tray.Visible = true;
            // "Show" restores and maximizes the window. "Exit" goes through the normal Close, so
            // OnFormClosing still asks for confirmation.
            ContextMenuStrip cm = new ContextMenuStrip();
            cm.Items.Add("显示主界面", null, delegate { ShowMain(); });
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("退出", null, delegate { RealExit(); });
            tray.ContextMenuStrip = cm;
            tray.DoubleClick += delegate { ShowMain(); };

            this.FormClosing += OnFormClosing;
            // Minimizing only makes sure the taskbar button stays visible; the window is not
            // hidden.
            this.Resize += delegate
            {
                if (this.WindowState == FormWindowState.Minimized) { this.ShowInTaskbar = true; }
            };

            RefreshInfo();
        }

        /// <summary>
        /// Creates an auto-sized grey label at a fixed position inside parent; the caller keeps the
        /// reference to set its text later.
        /// </summary>
        private Label MakeInfo(Control parent, int x, int y)
        {
            Label l = new Label();
            l.Location = new Point(x, y);
            l.AutoSize = true;
            l.ForeColor = Color.DimGray;
            parent.Controls.Add(l);
            return l;
        }

        private Button MakeButton(Control parent, string text, int x, EventHandler h)
        {
            Button b = new Button();
            b.Text = text;
            // The button at offset 350 is 110 px wide and the others 98 px; every x is shifted 16
            // px from the panel edge, for example x = 110 places the button at 126.
            b.Size = new Size(x == 350 ? 110 : 98, 32);
            b.Location = new Point(16 + x, 10);
            b.Click += h;
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// An empty UserName shows as not logged in. An empty _ffmpeg path shows a red missing
        /// notice; otherwise a green ready notice appears.
        /// </summary>
        private void RefreshInfo()
        {
            lblUser.Text = "账号：" + (_cfg.UserName == "" ? "未登录" : _cfg.UserName);
            lblNode.Text = "电脑：" + _cfg.MachineName;
            lblFfmpeg.Text = (_ffmpeg == "" ? "ffmpeg：未找到！" : "ffmpeg：已就绪");
            lblFfmpeg.ForeColor = (_ffmpeg == "" ? Color.Firebrick : Color.SeaGreen);
        }

        /// <summary>
        /// Web page setup errors are logged and swallowed, so the form still opens and the already
        /// started worker keeps running.
        /// </summary>
        private void InitWeb()
        {
            try
            {
                if (_web != null) { _web.Init(); }
            }
            catch (Exception ex)
            {
                Log("素材库初始化异常：" + ex.Message);
            }
        }

        // ============ 后台工作线程 ============

        private void StartWorker()
        {
            // Without ffmpeg no worker thread is started, so nothing is claimed for this run;
            // _ffmpeg is only looked up in the constructor, so an executable placed later takes
            // effect only after a restart.
            if (_ffmpeg == "")
            {
                Log("没找到 ffmpeg.exe。请把 ffmpeg.exe 放到程序同目录（或 ffmpeg\\bin\\ 下），否则无法拼片。");
                SetStatus("缺少 ffmpeg，无法开始");
                return;
            }
            Log("程序已启动，账号：" + _cfg.UserName + "  电脑：" + _cfg.MachineName);
            if (_cfg.MachineIdentityRefreshed) { Log("检测到此配置来自另一台电脑，已为本机重新生成独立编号。"); }
            Log("成片目录：" + _cfg.OutputRoot);
            Log("临时目录：" + Renderer.TempRoot());
            // Divides the cache size in bytes by 1048576 to show MB; for example, 52428800 bytes
            // logs as 50.0 MB.
            Log(string.Format("素材缓存：{0}（已用 {1:0.0} MB，约 {2} 个素材；下载过一次的素材会留着复用）",
                Renderer.CacheRoot(), Renderer.CacheBytes() / 1048576.0, Renderer.CacheCount()));

            _worker = new Thread(WorkLoop);
            // A background thread does not keep the process alive after the form closes.
            _worker.IsBackground = true;
            _worker.Start();
        }

        /// <summary>
        /// Builds a new dictionary per call, filled with this machine's identity by
        /// Api.FillMachine. Callers add task fields to it, so one instance is never reused across
        /// calls.
        /// </summary>
        private Dictionary<string, object> MachineParams()
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            Api.FillMachine(p, _cfg);
            return p;
        }

        /// <summary>
        /// Converts server rows into TextItem objects, skipping rows that are not dictionaries and
        /// rows whose content is empty or whitespace. Missing fields take defaults, and numbers are
        /// parsed with the invariant culture. Display seconds are clamped to 0–7200, outline width
        /// to 0–20 and box padding to 0–40.
        /// </summary>
        private static List<TextItem> ParseTextItems(ArrayList source)
        {
            List<TextItem> output = new List<TextItem>();
            foreach (object entry in source)
            {
                Dictionary<string, object> row = entry as Dictionary<string, object>;
                if (row == null) { continue; }
                string content = Api.Str(row, "content", "");
                if (content.Trim().Length == 0) { continue; }
                TextItem item = new TextItem();
                item.Content = content;
                item.Font = Api.Str(row, "font", "msyh");
                item.Size = Api.Int(row, "size", 100);
                // For example, "9000" becomes 7200 and "-3" becomes 0, while "abc" throws and
                // falls back to 0.
                try { item.DisplaySeconds = Math.Max(0, Math.Min(7200, Convert.ToDouble(Api.Str(row, "display_seconds", "0"), CultureInfo.InvariantCulture))); } catch { item.DisplaySeconds = 0; }
                item.Color = Api.Str(row, "color", "#FFFFFF");
                item.Pos = Api.Str(row, "pos", "mc");
                item.Dx = Api.Int(row, "dx", 0);
                item.Dy = Api.Int(row, "dy", 0);
                item.Anim = Api.Str(row, "anim", "fade");
                // An unparsable animation duration falls back to 0.8 seconds instead of failing
                // the whole row.
                try { item.AnimDur = Convert.ToDouble(Api.Str(row, "anim_dur", "0.8"), CultureInfo.InvariantCulture); } catch { item.AnimDur = 0.8; }
                item.Outline = Api.Str(row, "outline", "border");
                item.OutlineColor = Api.Str(row, "outline_color", "#000000");
                item.OutlineWidth = Math.Max(0, Math.Min(20, Api.Int(row, "outline_width", 7)));
                item.BoxColor = Api.Str(row, "box_color", "#2F4F7F");
                item.BoxPadding = Math.Max(0, Math.Min(40, Api.Int(row, "box_padding", 10)));
                item.Tpl = Api.Str(row, "tpl", "");
                item.Spacing = Api.Int(row, "spacing", 0);
                // -1 marks a missing or unparsable coordinate: an empty x gives -1, while "0.25"
                // stays 0.25.
                double px; item.X = double.TryParse(Api.Str(row, "x", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out px) ? px : -1;
                double py; item.Y = double.TryParse(Api.Str(row, "y", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out py) ? py : -1;
                item.Enabled = Api.Int(row, "enabled", 1);
                output.Add(item);
            }
            return output;
        }

        /// <summary>
        /// Loops on the worker thread until _running is cleared: heartbeat, then claim, then DoTask
        /// for a claimed task. A 401 from heartbeat or claim waits 10 s, a 426 shows the server
        /// message and waits 15 s, and an empty claim resets the bar and waits 5 s.
        /// </summary>
        private void WorkLoop()
        {
            int backoffCount = 0;
            while (_running)
            {
                Dictionary<string, object> t = null;
                try
                {
                    // 心跳
                    Dictionary<string, object> hb = _api.Call("heartbeat", MachineParams());
                    if (Api.Int(hb, "code", 0) == 401) { SetStatus("登录已失效，请重新登录"); Log("登录已失效，请关闭程序重新登录。"); Thread.Sleep(10000); continue; }

                    // Reached after any heartbeat call that returned without throwing and was not
                    // 401, so the error backoff restarts from the short delay.
                    backoffCount = 0;

                    // 领任务
                    Dictionary<string, object> r = _api.Call("claim", MachineParams());
                    if (Api.Int(r, "code", 0) == 401) { SetStatus("登录已失效，请重新登录"); Thread.Sleep(10000); continue; }
                    if (Api.Int(r, "code", 0) == 426)
                    {
                        string msg = Api.Str(r, "message", "客户端版本过旧，请更新后再制作");
                        SetStatus(msg); Log(msg); Thread.Sleep(15000); continue;
                    }
                    // Assigned before DoTask so the catch block knows whether a claimed task has
                    // to be handed back.
                    t = Api.Obj(r, "task");
                    if (t == null)
                    {
                        SetStatus("空闲，等待任务…");
                        SetProgress(0);
                        Thread.Sleep(5000);
                        continue;
                    }

                    DoTask(t);
                }
                catch (Exception ex)
                {
                    // Each exception after the last successful heartbeat raises the count; from
                    // the sixth one on, the wait grows from 6 s to 30 s.
                    backoffCount++;
                    Log("异常：" + ex.GetType().Name + "：" + ex.Message);
                    if (ex.StackTrace != null) Log("  at " + FirstLine(ex.StackTrace));
                    if (ex.InnerException != null) Log("  内层：" + ex.InnerException.Message);
                    // 如果正在做任务，把任务放回队列（让其它电脑继续接）
                    if (t != null)
                    {
                        // The release call is guarded on its own, so a failed release never
                        // escapes the loop and the task id is logged only when release returned.
                        try
                        {
                            Dictionary<string, object> rp = MachineParams();
                            rp["task_id"] = Api.Int(t, "task_id", 0);
                            _api.Call("release", rp);
                            Log("已把任务 #" + Api.Int(t, "task_id", 0) + " 放回队列，稍后重试");
                        }
                        catch { }
                    }
                    SetStatus("出错，稍后重试");
                    Thread.Sleep(backoffCount > 5 ? 30000 : 6000);
                }
            }
        }

        /// <summary>
        /// Builds one RenderJob per item of the claimed task and renders the items in order on the
        /// worker thread. After each item it reports the result with output_done and checks for
        /// web-side cancellation with a progress call. Items flagged done are skipped, so a resumed
        /// task renders only what is missing. When the loop ends, normally, by cancellation or
        /// because _running was cleared, task_done reports the success count. An exception escaping
        /// the loop goes to WorkLoop instead, which releases the task.
        /// </summary>
        private void DoTask(Dictionary<string, object> task)
        {
            int taskId = Api.Int(task, "task_id", 0);
            string workTitle = Api.Str(task, "work_title", "");
            bool keepAudio = Api.Bool(task, "keep_audio", false);
            int w = Api.Int(task, "target_w", 1080);
            int h = Api.Int(task, "target_h", 1920);
            int fps = Api.Int(task, "fps", 30);
            int crf = Api.Int(task, "crf", 20);
            // An empty preset is replaced with veryfast, just as a missing one is.
            string preset = Api.Str(task, "preset", "veryfast"); if (preset == "") preset = "veryfast";
            double bgmVol = 0.35;
            try { bgmVol = Convert.ToDouble(Api.Str(task, "bgm_volume", "0.35"), CultureInfo.InvariantCulture); } catch { }

            Dictionary<string, object> tr = Api.Obj(task, "transition");
            string trType = tr == null ? "none" : Api.Str(tr, "type", "none");
            double trDur = 0.5;
            // If parsing fails, TryParse leaves trDur at 0, not at the 0.5 default.
            if (tr != null) { double.TryParse(Api.Str(tr, "duration_sec", "0.5"), NumberStyles.Float, CultureInfo.InvariantCulture, out trDur); }

            ArrayList items = Api.Arr(task, "items");
            Log(string.Format("领到任务 #{0}《{1}》，共 {2} 支成片", taskId, workTitle, items.Count));
            SetStatus("开始制作《" + workTitle + "》");

            int okCount = 0;

            for (int i = 0; i < items.Count; i++)
            {
                if (!_running) { break; }
                Dictionary<string, object> it = Api.ToDict(items[i]);
                if (it == null) { continue; }

                // 断点续传：这一支以前做完了，就不重新拼
                if (Api.Bool(it, "done", false))
                {
                    Log(string.Format("· 第 {0}/{1} 支上次已完成，跳过：{2}", i + 1, items.Count, Api.Str(it, "file_name", "")));
                    continue;
                }

                RenderJob job = new RenderJob();
                job.TaskId = taskId;
                job.Seq = Api.Int(it, "seq", i + 1);
                job.FileName = Api.Str(it, "file_name", "成片_" + job.Seq + ".mp4");
                job.WorkTitle = workTitle;
                job.W = w; job.H = h; job.Fps = fps; job.Crf = crf; job.Preset = preset;
                job.TransitionType = trType; job.TransitionDurationSec = trDur;
                job.KeepAudio = keepAudio; job.BgmVolume = bgmVol;
                // Cover and global texts are parsed again for every item, so each job owns its own
                // lists, and clearing one job's cover texts leaves other items untouched.
                job.CoverTexts = ParseTextItems(Api.Arr(task, "cover_texts"));
                job.GlobalTexts = ParseTextItems(Api.Arr(task, "global_texts"));
                // ClipUrls, ClipTexts and ClipEffects grow together with one entry per clip, so
                // index n in each list describes the same clip. A clip that is not a dictionary
                // still adds an empty URL, no texts and no effect to keep the lists aligned.
                foreach (object ce in Api.Arr(it, "clips"))
                {
                    Dictionary<string, object> cd = Api.ToDict(ce);
                    if (cd == null) { job.ClipUrls.Add(""); job.ClipTexts.Add(new List<TextItem>()); job.ClipEffects.Add(null); continue; }
                    job.ClipUrls.Add(Api.Str(cd, "url", ""));
                    job.ClipTexts.Add(ParseTextItems(Api.Arr(cd, "texts")));
                    Dictionary<string, object> effectSource = Api.Obj(cd, "audio_effect");
                    // An effect is used only when it has a positive id and a non-empty URL; its
                    // volume is clamped to 0–200, for example 250 becomes 200.
                    if (effectSource != null && Api.Int(effectSource, "id", 0) > 0 && Api.Str(effectSource, "url", "") != "")
                    {
                        SectionAudioEffect effect = new SectionAudioEffect();
                        effect.Url = Api.Str(effectSource, "url", "");
                        effect.Name = Api.Str(effectSource, "name", "");
                        effect.Volume = Math.Max(0, Math.Min(200, Api.Int(effectSource, "volume", 100)));
                        job.ClipEffects.Add(effect);
                    }
                    else
                    {
                        job.ClipEffects.Add(null);
                    }
                }
                int clipTextCount = 0;
                foreach (List<TextItem> clipTexts in job.ClipTexts) { clipTextCount += clipTexts.Count; }
                if (clipTextCount > 0) { Log("  段落文字：共 " + clipTextCount + " 条，将烧进对应段画面"); }
                Dictionary<string, object> bgm = Api.Obj(it, "bgm");
                if (bgm != null) { job.BgmUrl = Api.Str(bgm, "url", ""); }

                // 口播：每段音频和字幕交给渲染器在本机合成
                Dictionary<string, object> tts = Api.Obj(task, "tts");
                if (tts != null && Api.Bool(tts, "enabled", false))
                {
                    double ttsVol;
                    // The server volume is a percentage, scaled to a factor and clamped to 0–3.0.
                    // For example, "150" gives 1.5 and "500" gives 3.0, while an unparsable value
                    // gives 1.0.
                    job.TtsVolume = double.TryParse(Api.Str(tts, "volume", "100"), NumberStyles.Float, CultureInfo.InvariantCulture, out ttsVol) ? Math.Max(0, Math.Min(3.0, ttsVol / 100.0)) : 1.0;
                    // Settings are written into the job's existing TtsSubtitle object; without a
                    // sub block its initial values stay.
                    TtsSubtitleStyle st = job.TtsSubtitle;
                    Dictionary<string, object> sub = Api.Obj(tts, "sub");
                    if (sub != null)
                    {
                        st.Enabled = Api.Int(sub, "sub_enabled", 1) == 1;
                        st.Font = Api.Str(sub, "sub_font", "msyh");
                        st.Size = Api.Int(sub, "sub_size", 64);
                        st.Color = Api.Str(sub, "sub_color", "#FFFFFF");
                        st.Outline = Api.Str(sub, "sub_outline", "#000000");
                        st.OutlineWidth = Api.Int(sub, "sub_outline_w", 3);
                        st.Bold = Api.Int(sub, "sub_bold", 1) == 1;
                        st.Position = Api.Str(sub, "sub_pos", "bc");
                        st.Margin = Api.Int(sub, "sub_margin", 120);
                    }
                    // Voice-over segments without a URL are dropped; start and duration are
                    // floored at 0 ms.
                    foreach (object ce in Api.Arr(tts, "clips"))
                    {
                        Dictionary<string, object> cd = Api.ToDict(ce);
                        if (cd == null) { continue; }
                        string u = Api.Str(cd, "url", "");
                        if (u == "") { continue; }
                        TtsAudioClip tc = new TtsAudioClip();
                        tc.Url = u;
                        tc.StartMs = Math.Max(0, Api.Int(cd, "start_ms", 0));
                        tc.DurationMs = Math.Max(0, Api.Int(cd, "duration_ms", 0));
                        tc.Text = Api.Str(cd, "text", "");
                        job.TtsClips.Add(tc);
                    }
                    if (job.TtsClips.Count > 0) { Log("  口播：" + job.TtsClips.Count + " 段，音频与字幕将在本机合成"); }
                }

                {
                    Dictionary<string, object> bg = Api.Obj(it, "bg_image");
                    if (bg != null)
                    {
                        job.BgImageUrl = Api.Str(bg, "url", "");
                        job.BgImageName = Api.Str(bg, "name", "");
                    }
                }
                {
                    Dictionary<string, object> cover = Api.Obj(it, "cover");
                    if (cover != null)
                    {
                        job.CoverImageUrl = Api.Str(cover, "url", "");
                        job.CoverImageName = Api.Str(cover, "name", "");
                        // A non-zero text_baked flag empties this job's cover text list, so no
                        // cover texts are handed to the renderer.
                        if (Api.Int(cover, "text_baked", 0) != 0) { job.CoverTexts = new List<TextItem>(); }
                        Log("  成片封面图：" + (job.CoverImageName == "" ? "随机图片" : job.CoverImageName) + "（内嵌到 MP4 封面，不进入视频播放）");
                    }
                }
                if (job.BgImageUrl != "") { Log("  背景图：" + (job.BgImageName == "" ? "已指定" : job.BgImageName)); }

                Log(string.Format("▶ 第 {0}/{1} 支：{2}（{3} 段素材）", i + 1, items.Count, job.FileName, job.ClipUrls.Count));

                // A per-iteration copy of the loop index, captured by the progress lambda so its
                // messages show this item's position.
                int idxLocal = i;
                // A new Renderer per item, given the server address, the current token, the target
                // format and the log and progress callbacks.
                Renderer ren = new Renderer(_ffmpeg);
                ren.AuthServerUrl = _cfg.Server;
                ren.AuthToken = _api.Token;
                ren.FontBaseUrl = "https://cdn.example/fonts/"; ren.TplUrl = _cfg.Server + "/tpl.php?list=1";
                ren.SetTarget(w, h, fps, crf, preset);
                ren.Log = s => Log(s);
                // Runs on whatever thread the renderer reports from. SetProgress and SetStatus
                // marshal to the UI thread, and ReportProgress posts to the server at most once
                // every two seconds.
                ren.Progress = (p, m) =>
                {
                    if (p >= 0) SetProgress(p);   // -1：只换提示文字，进度条保持不动
                    SetStatus(string.Format("第 {0}/{1} 支 · {2}", idxLocal + 1, items.Count, m));
                    ReportProgress(taskId, job.Seq, p, string.Format("第 {0}/{1} 支：{2}", idxLocal + 1, items.Count, m));
                };
                // Published before Run so a close during rendering can call Cancel; the finally
                // block clears both flags even when Run throws.
                _activeRenderer = ren;
                _isRendering = true;
                RenderResult res;
                try
                {
                    res = ren.Run(job, _cfg.OutputRoot);
                }
                finally
                {
                    _isRendering = false;
                    _activeRenderer = null;
                }

                // If the user closed the window during Run, this result is not reported and the
                // loop stops; the task_done call after the loop still runs.
                if (!_running) { Log("用户确认关闭软件，已停止当前视频制作。"); break; }

                // 回传结果
                Dictionary<string, object> op = MachineParams();
                op["task_id"] = taskId;
                op["seq"] = job.Seq;
                // Status 1 marks this item as succeeded and 9 as failed.
                op["status"] = (res.Ok ? 1 : 9);
                op["message"] = res.Message;
                op["local_path"] = res.LocalPath;
                op["size_bytes"] = res.SizeBytes;
                // Rounds the duration to whole seconds; for example, 12.6 becomes 13.
                op["duration_sec"] = (int)Math.Round(res.DurationSec);
                op["machine_name"] = _cfg.MachineName;

                // A failed result upload is only logged, and the item still counts locally toward
                // okCount and _doneTotal.
                try { _api.Call("output_done", op); } catch (Exception e) { Log("回传结果失败：" + e.Message); }

                if (res.Ok)
                {
                    okCount++; _doneTotal++;
                    Log("✔ 已保存：" + res.LocalPath + "（" + FmtSize(res.SizeBytes) + "，" + Math.Round(res.DurationSec) + " 秒）");
                    if (res.HasEmbeddedCover) { Log("  封面已内嵌到 MP4，不会另存 JPG"); }
                }
                else
                {
                    Log("✘ 失败：" + res.Message + (ren.LastError == "" ? "" : " ｜ " + FirstLine(ren.LastError)));
                }
                SetCount();

                // 看看网页那边是不是把这支取消了
                bool cancelled = false;
                // Reports 100 percent for the item; the response carries the cancelled flag, and
                // any error counts as not cancelled.
                try
                {
                    Dictionary<string, object> rp = MachineParams();
                    rp["task_id"] = taskId;
                    rp["seq"] = job.Seq;
                    rp["message"] = (res.Ok ? "已完成" : "失败");
                    rp["percent"] = 100;
                    Dictionary<string, object> prog = _api.Call("progress", rp);
                    cancelled = Api.Bool(prog, "cancelled", false);
                }
                catch { }
                if (cancelled) { Log("该任务已被网页取消，停止制作。"); break; }
            }

            // 整个任务收尾
            Dictionary<string, object> done = MachineParams();
            // Status 1 is sent even when some or all items failed; the message carries the count,
            // for example 2 successes out of 3 items gives 本机完成 2/3 支.
            done["task_id"] = taskId;
            done["status"] = 1;
            done["message"] = string.Format("本机完成 {0}/{1} 支", okCount, items.Count);
            try { _api.Call("task_done", done); } catch (Exception e) { Log("任务收尾失败：" + e.Message); }

            Log(string.Format("任务 #{0} 结束，成功 {1}/{2} 支", taskId, okCount, items.Count));
            SetStatus("空闲，等待任务…");
            SetProgress(0);
        }

        /// <summary>
        /// Calls arriving within two seconds of the last post are dropped, not queued, so the final
        /// percentage of an item may never be sent from here. Posting errors are ignored so network
        /// trouble never interrupts rendering.
        /// </summary>
        private void ReportProgress(int taskId, int seq, int pct, string msg)
        {
            if ((DateTime.Now - _lastReport).TotalSeconds < 2) { return; }   // 2 秒报一次
            _lastReport = DateTime.Now;
            try
            {
                Dictionary<string, object> p = MachineParams();
                p["task_id"] = taskId;
                p["seq"] = seq;
                p["percent"] = pct;
                p["message"] = msg;
                _api.Call("progress", p);
            }
            catch { }
        }

        /// <summary>
        /// Returns the text before the first newline, cut to 160 characters. A newline at index 0
        /// makes i &gt; 0 fail, so the whole string is used, and a carriage return before the
        /// newline is kept.
        /// </summary>
        private static string FirstLine(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            int i = s.IndexOf('\n');
            string line = i > 0 ? s.Substring(0, i) : s;
            return line.Length > 160 ? line.Substring(0, 160) : line;
        }

        /// <summary>
        /// Uses binary units with thresholds strictly above 1 GB and 1 MB; for example, 1572864
        /// bytes gives 1.5 MB, while exactly 1048576 bytes gives 1024 KB.
        /// </summary>
        private static string FmtSize(long b)
        {
            if (b > 1024L * 1024 * 1024) { return (b / 1024.0 / 1024 / 1024).ToString("0.00") + " GB"; }
            if (b > 1024L * 1024) { return (b / 1024.0 / 1024).ToString("0.0") + " MB"; }
            return (b / 1024.0).ToString("0") + " KB";
        }

        // ============ UI 线程安全更新 ============

        private void Ui(Action a)
        {
            // Runs a on the UI thread; from the worker it posts with BeginInvoke and does not
            // wait. Exceptions, such as posting when the form has no handle, are swallowed.
            try
            {
                if (this.IsDisposed) { return; }
                if (this.InvokeRequired) { this.BeginInvoke(a); }
                else { a(); }
            }
            catch { }
        }

        /// <summary>
        /// Writes only to run.log in the executable folder, never to the window, and adds the year
        /// in front of the MM-dd HH:mm:ss stamp. It touches no controls, so any thread may call it,
        /// and write errors are ignored.
        /// </summary>
        private void Log(string msg)
        {
            string line = DateTime.Now.ToString("MM-dd HH:mm:ss") + "  " + msg;
            try
            {
                string f = Path.Combine(ClientConfig.ExeDir, "run.log");
                File.AppendAllText(f, DateTime.Now.ToString("yyyy-") + line + Environment.NewLine, new UTF8Encoding(true));
            }
            catch { }
        }

        private void SetStatus(string s)
        {
            // NotifyIcon.Text rejects text longer than 63 characters; the 10-character prefix plus
            // at most 40 characters of status stays below that.
            Ui(delegate { lblStatus.Text = s; tray.Text = "色选机成片助手 - " + (s.Length > 40 ? s.Substring(0, 40) : s); });
        }
        private void SetProgress(int p)
        {
            // Clamped to the bar's 0–100 range, because setting Value outside Minimum and Maximum
            // throws.
            Ui(delegate { bar.Value = Math.Max(0, Math.Min(100, p)); });
        }
        private void SetCount()
        {
            Ui(delegate { lblCount.Text = "本次运行已完成 " + _doneTotal + " 支成片"; });
        }

        // ============ 按钮事件 ============

        private void OnSettings(object sender, EventArgs e)
        {
            // Only the output folder is taken from the dialog, and an empty value keeps the old
            // one; the config is saved whenever the dialog returns OK.
            using (SettingsForm f = new SettingsForm(_cfg))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    if (f.OutputRoot != "") { _cfg.OutputRoot = f.OutputRoot; }
                    _cfg.Save();
                    RefreshInfo();
                    Log("成片目录已改为：" + _cfg.OutputRoot);
                }
            }
        }

        private void OnOpenDir(object sender, EventArgs e)
        {
            try
            {
                // Creates the folder first so Explorer can open it before any output exists; the
                // path is quoted to handle spaces.
                if (!Directory.Exists(_cfg.OutputRoot)) { Directory.CreateDirectory(_cfg.OutputRoot); }
                System.Diagnostics.Process.Start("explorer.exe", "\"" + _cfg.OutputRoot + "\"");
            }
            catch (Exception ex) { MessageBox.Show("打不开目录：" + ex.Message); }
        }

        private void OnOpenLog(object sender, EventArgs e)
        {
            try
            {
                string f = Path.Combine(ClientConfig.ExeDir, "run.log");
                // Creates an empty log file if none exists, so Notepad always has a file to open.
                if (!File.Exists(f)) { File.WriteAllText(f, ""); }
                System.Diagnostics.Process.Start("notepad.exe", "\"" + f + "\"");
            }
            catch (Exception ex) { MessageBox.Show("打不开日志：" + ex.Message); }
        }

        private void OnClearCache(object sender, EventArgs e)
        {
            if (MessageBox.Show("清理临时缓存目录？只会删除拼接过程中的中转文件，成片不受影响。", "确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) { return; }
            try
            {
                // Deletes only subfolders of the temp root, and only those not written to in the
                // last 60 minutes, so recently active work folders are kept. Loose files in the
                // root and folders that fail to delete are left in place.
                string root = Renderer.TempRoot();
                foreach (string d in Directory.GetDirectories(root))
                {
                    try
                    {
                        // 回退目录里是没转移走的成片，不清
                        if (Path.GetFileName(d).StartsWith(Renderer.FallbackDirPrefix)) { continue; }
                        DateTime last = Directory.GetLastWriteTime(d);
                        if ((DateTime.Now - last).TotalMinutes < 60) { continue; }
                        Directory.Delete(d, true);
                    }
                    catch { }
                }
                Log("临时缓存已清理：" + root);
            }
            catch (Exception ex) { Log("清理缓存失败：" + ex.Message); }
        }

        // 清「素材缓存」：下载过的素材清掉后，下次用到要重新下载。
        private void OnClearMatCache(object sender, EventArgs e)
        {
            // Size and count are read before clearing, so the logged MB repeats the figure from
            // the prompt rather than measuring what was removed.
            long bytes = Renderer.CacheBytes();
            int count = Renderer.CacheCount();
            DialogResult ok = MessageBox.Show(
                "清空素材缓存？\r\n\r\n"
                + "目录：" + Renderer.CacheRoot() + "\r\n"
                + "现有：" + count + " 个文件，共 " + (bytes / 1048576.0).ToString("0.0") + " MB\r\n\r\n"
                + "清掉以后，下次再生成用到这些素材要重新从网盘下载（成片文件不受影响）。",
                "确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (ok != DialogResult.OK) { return; }
            try
            {
                int cleared = Renderer.ClearCache();
                Log("素材缓存已清空：删了 " + cleared + " 个文件，释放 " + (bytes / 1048576.0).ToString("0.0") + " MB");
            }
            catch (Exception ex) { Log("清素材缓存失败：" + ex.Message); }
        }

        /// <summary>
        /// Confirms only user-initiated closes; other close reasons, and any close after
        /// confirmation, pass straight through. After Yes it stops the loops, cancels the active
        /// renderer, saves the config and hides the tray icon; the worker thread is not joined.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason != CloseReason.UserClosing || _allowClose) { return; }
            string message = _isRendering
                ? "您正在生成视频，关闭软件会中断当前制作。\r\n\r\n确定关闭吗？"
                : "确认关闭软件吗？";
            if (MessageBox.Show(this, message, "确认关闭", MessageBoxButtons.YesNo,
                _isRendering ? MessageBoxIcon.Warning : MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _allowClose = true;
            _running = false;
            // Read into a local once, because the worker may set the field to null between the
            // check and the call.
            Renderer renderer = _activeRenderer;
            if (renderer != null) { renderer.Cancel(); }
            try { _cfg.Save(); } catch { }
            // 退出时立刻把托盘图标去掉
            try { if (tray != null) { tray.Visible = false; } } catch { }
        }

        /// <summary>
        /// Always restores the window to maximized, the state it starts in.
        /// </summary>
        private void ShowMain()
        {
            this.ShowInTaskbar = true;
            this.Show();
            this.WindowState = FormWindowState.Maximized;
            this.Activate();
        }

        /// <summary>
        /// Uses the normal Close path, so the tray's Exit entry gets the same confirmation and
        /// cleanup as the window's close button.
        /// </summary>
        private void RealExit()
        {
            this.Close();
        }
    }
}
