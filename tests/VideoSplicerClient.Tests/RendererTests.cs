/*
 * Exercises Renderer.Run directly on clips made with ffmpeg. NewRenderer points the temp and cache
 * roots into the test folder and sets the same 360x640, 25 fps target each time. Each test builds
 * a RenderJob and checks the RenderResult, where the file lands, and grey levels of decoded
 * frames. The cases are a full job with texts, dissolve, music and cover; an empty job; an
 * unreadable clip; a template text fetched from the Python server; and which downloads carry the
 * login cookie.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace VideoSplicerClient.Tests
{
    /// <summary>Renderer.Run as MainForm.DoTask sets it up, on clips made here with ffmpeg.</summary>
    public class RendererTests
    {
        private static Renderer NewRenderer(string dir)
        {
            // These overrides are static, and tests that set them rely on the assembly-wide switch
            // that stops tests running in parallel.
            ClientConfig.TmpRootOverride = Path.Combine(dir, "tmp");
            ClientConfig.CacheRootOverride = Path.Combine(dir, "cache");
            var ren = new Renderer(Tools.FfmpegPath);
            // The asserts below expect this 360x640 size.
            ren.SetTarget(360, 640, 25, 28, "ultrafast");
            return ren;
        }

        [Fact]
        public void RunMakesTheVideoWithTextsTransitionMusicAndEmbeddedCover()
        {
            string dir = Tools.NewDir("render");
            string a = Tools.Clip(dir, "a.mp4", "blue", 640, 360, 2, true);
            // One landscape and one portrait clip, so both must be scaled into the portrait
            // target.
            string b = Tools.Clip(dir, "b.mp4", "green", 360, 640, 2, false);
            string music = Path.Combine(dir, "music.mp3");
            // The music lasts 6 s, longer than the roughly 3.5 s video.
            Tools.Ffmpeg("-f lavfi -i sine=frequency=220:duration=6 \"" + music + "\"");
            string cover = Path.Combine(dir, "cover.jpg");
            Tools.Ffmpeg("-f lavfi -i color=c=red:s=360x640 -frames:v 1 \"" + cover + "\"");

            var job = new RenderJob { TaskId = 1, Seq = 1, FileName = "out.mp4", WorkTitle = "作品", KeepAudio = true };
            job.ClipUrls.Add(a); job.ClipUrls.Add(b);
            job.ClipTexts.Add(new List<TextItem> { new TextItem { Content = "第一段 50%", Size = 90, Color = "#FFFFFF", Pos = "mc", Anim = "none" } });
            // An empty list for the second clip keeps ClipTexts aligned with ClipUrls by index.
            job.ClipTexts.Add(new List<TextItem>());
            job.TransitionType = "dissolve"; job.TransitionDurationSec = 0.5;
            job.BgmUrl = music;
            job.CoverImageUrl = cover;
            job.CoverTexts.Add(new TextItem { Content = "封面", Size = 120 });
            var ren = NewRenderer(dir);
            var log = new List<string>();
            // Log lines are collected so that a failure message can show them.
            ren.Log = log.Add;

            RenderResult res = ren.Run(job, Path.Combine(dir, "out"));

            Assert.True(res.Ok, res.Message + "\n" + string.Join("\n", log));
            // The output path is the output root, then WorkTitle, then FileName.
            Assert.Equal(Path.Combine(dir, "out", "作品", "out.mp4"), res.LocalPath);
            Assert.True(res.HasEmbeddedCover);
            // two 2 s clips overlapping by the 0.5 s dissolve
            Assert.InRange(Tools.Duration(res.LocalPath), 3.2, 3.8);
            string probe = Tools.Probe(res.LocalPath);
            Assert.Contains("codec_name=h264", probe);
            Assert.Contains("codec_type=audio", probe);
            Assert.Contains("DISPOSITION:attached_pic=1", probe);
            // ffprobe prints width and height on consecutive lines, so this pins the video
            // stream's size.
            Assert.Contains("width=360\nheight=640", probe);
            // the white text (with its %) over the blue clip makes bright pixels; the plain green clip has none
            Assert.Contains(Tools.Frame(res.LocalPath, 0.8), g => g > 200);
            // The 0.5 s dissolve ends near 2 s, so at 3.2 s only the green clip shows.
            Assert.DoesNotContain(Tools.Frame(res.LocalPath, 3.2), g => g > 200);
        }

        [Fact]
        public void RunFailsWithTheCodesMessageWhenThereIsNothingToRender()
        {
            string dir = Tools.NewDir("render-empty");
            var job = new RenderJob { FileName = "x.mp4", WorkTitle = "w" };
            RenderResult res = NewRenderer(dir).Run(job, Path.Combine(dir, "out"));
            Assert.False(res.Ok);
            // A job with no clip URLs fails with this message before anything is rendered.
            Assert.Equal("方案里没有素材", res.Message);
        }

        [Fact]
        public void RunFailsWhenAClipCannotBeRead()
        {
            string dir = Tools.NewDir("render-bad");
            string bad = Path.Combine(dir, "bad.mp4");
            File.WriteAllText(bad, "not a video");
            var job = new RenderJob { FileName = "x.mp4", WorkTitle = "w" };
            job.ClipUrls.Add(bad);
            RenderResult res = NewRenderer(dir).Run(job, Path.Combine(dir, "out"));
            Assert.False(res.Ok);
            // A failed run must not leave a file at the final output path.
            Assert.False(File.Exists(Path.Combine(dir, "out", "w", "x.mp4")));
        }

        [Fact]
        public void RunDrawsATemplateTextWhoseLayersHaveNoStroke()
        {
            string dir = Tools.NewDir("render-tpl");
            var job = new RenderJob { FileName = "t.mp4", WorkTitle = "w" };
            job.ClipUrls.Add(Tools.Clip(dir, "a.mp4", "blue", 360, 640, 1, false));
            // Tpl names the template with id plain in the tpl.json written below.
            job.ClipTexts.Add(new List<TextItem> { new TextItem { Content = "模板", Size = 120, Pos = "mc", Tpl = "plain" } });
            using (var server = new VideoServer("srv-tpl"))
            {
                // This overwrites the tpl.json that the VideoServer constructor copied, before the
                // server starts.
                File.WriteAllText(Path.Combine(server.Root, "data", "tpl.json"), "[{\"id\": \"plain\", \"fill\": {\"type\": \"solid\", \"color\": \"#FFFFFF\"}," +
                    " \"layers\": [{\"dx\": 0, \"dy\": 0, \"fill\": {\"type\": \"solid\", \"color\": \"#FFFFFF\"}}]}]");
                server.Start();
                var ren = NewRenderer(dir);
                ren.TplUrl = server.Url + "/tpl.php?list=1";
                RenderResult res = ren.Run(job, Path.Combine(dir, "out"));
                Assert.True(res.Ok, res.Message);
                // The white template fill over the blue clip gives bright pixels.
                Assert.Contains(Tools.Frame(res.LocalPath, 0.5), g => g > 200);
            }
        }

        [Fact]
        public void DownloadsCarryTheLoginCookieFromAnHttpServerButNotFromAnHttpsOneOverPlainHttp()
        {
            string dir = Tools.NewDir("render-cookie");
            byte[] clip = File.ReadAllBytes(Tools.Clip(dir, "a.mp4", "blue", 360, 640, 1, false));
            int port = Repo.FreePort();
            var cookies = new List<string>();
            using (var http = new HttpListener())
            {
                http.Prefixes.Add("http://127.0.0.1:" + port + "/");
                http.Start();
                // A background thread answers every request with the same clip bytes and records
                // its Cookie header, or an empty string. The loop ends when closing the listener
                // makes GetContext throw, and that exception is swallowed.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext c = http.GetContext();
                            lock (cookies) cookies.Add(c.Request.Headers["Cookie"] ?? "");
                            c.Response.ContentLength64 = clip.Length;
                            c.Response.OutputStream.Write(clip, 0, clip.Length);
                            c.Response.Close();
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
                // Both runs fetch the clip over plain http. Only the scheme of AuthServerUrl
                // changes, and the http run comes first.
                foreach (string scheme in new[] { "http", "https" })
                {
                    var job = new RenderJob { FileName = scheme + ".mp4", WorkTitle = "w" };
                    job.ClipUrls.Add("http://127.0.0.1:" + port + "/" + scheme + ".mp4");
                    var ren = NewRenderer(dir);
                    ren.AuthServerUrl = scheme + "://127.0.0.1:" + port; ren.AuthToken = "tok";
                    Assert.True(ren.Run(job, Path.Combine(dir, "out")).Ok);
                }
            }
            // Exactly two requests were made, one per run, so cookies[0] belongs to the http run.
            Assert.Equal(2, cookies.Count);
            // The token goes out as the zd_token cookie only when the auth server's scheme matches
            // the plain-http download.
            Assert.Contains("zd_token=tok", cookies[0]);
            Assert.DoesNotContain("zd_token", cookies[1]);
        }
    }
}
