/*
 * Runs the whole client against the Python video server. Each test starts a VideoServer and writes
 * a client.ini that is either signed in or carries a bad token. It then starts the client, waits
 * for lines in run.log, and checks the files on disk, the server's state.json or the browser page.
 * Token signs in through Api first, so the ini holds a token the server accepts.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace VideoSplicerClient.Tests
{
    /// <summary>
    /// The program started as a user starts it, against the video server replacement: start with
    /// the saved token, web sign-in, the worker loop rendering through MainForm.DoTask, the
    /// material library page with the upload hook, and its cover tools.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Signs in as demo through Api, using a config loaded from client.ini, and returns the
        /// token the server issued.
        /// </summary>
        private static string Token(VideoServer server)
        {
            var api = new Api(server.Url);
            api.Login(ClientConfig.Load(), "demo", "demo123");
            return api.Token;
        }

        private static string SignedIn(VideoServer server)
        {
            // auto_login=1, because a flag is switched on only by the value 1.
            return "server=" + server.Url + "\nuser=demo\ntoken=" + Token(server) + "\nauto_login=1";
        }

        [Fact]
        public void SavedTokenOpensMainWindowWhichRendersTheClaimedTask()
        {
            using (var server = new VideoServer("srv-task").Start())
            {
                // Clip a has sound and clip b is silent, so with keep_audio the render must handle
                // a clip with no audio stream.
                Tools.Clip(server.Media, "a.mp4", "blue", 320, 240, 2, true);
                Tools.Clip(server.Media, "b.mp4", "red", 320, 240, 2, false);
                // The target is 240x320, portrait, while the clips are 320x240, with a 0.4 s wipe
                // between the two clips of item 1.
                server.AddTask(7001, "{\"task_id\": 7001, \"work_title\": \"测试作品\", \"keep_audio\": 1, \"target_w\": 240, \"target_h\": 320," +
                    " \"fps\": 25, \"crf\": 30, \"preset\": \"ultrafast\", \"transition\": {\"type\": \"wipe_left\", \"duration_sec\": 0.4}," +
                    " \"items\": [{\"seq\": 1, \"file_name\": \"片1.mp4\", \"clips\": [{\"url\": \"/media/a.mp4\", \"texts\": [{\"content\": \"你好\", \"size\": 60}]}, {\"url\": \"/media/b.mp4\"}]}]}");
                using (var client = new Client(SignedIn(server)))
                {
                    // leftovers of an earlier run: a stale work folder, and a video saved to the temp fallback folder
                    string stale = Directory.CreateDirectory(Path.Combine(client.Dir, "out", "_tmp", "t1_1_old")).FullName;
                    string moved = Directory.CreateDirectory(Path.Combine(client.Dir, "out", "_tmp", "_成片_待转移_20261201_080000")).FullName;
                    File.WriteAllText(Path.Combine(moved, "片1.mp4"), "");
                    // Both folders are back-dated seven hours. After the run the stale work folder
                    // must be gone, while the fallback folder and its video stay.
                    foreach (string d in new[] { stale, moved }) Directory.SetLastWriteTime(d, System.DateTime.Now.AddHours(-7));
                    client.Start();
                    client.WaitLog("程序已启动，账号：demo", 60);
                    // The task line allows 180 s, since it covers claiming, downloading and
                    // rendering.
                    client.WaitLog("任务 #7001 结束，成功 1/1 支", 180);
                    Assert.False(Directory.Exists(stale));
                    Assert.True(File.Exists(Path.Combine(moved, "片1.mp4")));
                    string video = Path.Combine(client.Dir, "out", "测试作品", "片1.mp4");
                    // 2 s + 2 s − 0.4 s of wipe is about 3.6 s, hence the range 3.3 to 3.9.
                    Assert.InRange(Tools.Duration(video), 3.3, 3.9);
                    string state = server.State;
                    Assert.Contains("\"status\": \"done\"", state);
                    // The server records the absolute path of the video, which is
                    // output_root/work_title/file_name.
                    Assert.Contains("\"local_path\": \"" + video + "\"", state);
                    Assert.Contains("\"progress\"", state);
                }
            }
        }

        [Fact]
        public void TooOldAVersionShowsTheServersMessage()
        {
            // The server's minimum of 9.0.0 is above the client's version, so the client logs the
            // server's message, which includes that minimum.
            using (var server = new VideoServer("srv-426", "9.0.0").Start())
            using (var client = new Client(SignedIn(server)).Start())
                client.WaitLog("客户端版本过旧（最低 9.0.0），请更新后再制作", 60);
        }

        [Fact]
        public void RejectedTokenOpensTheLoginPageWhereSigningInSavesTheNewToken()
        {
            using (var server = new VideoServer("srv-login").Start())
            using (var client = new Client("server=" + server.Url + "\nuser=demo\ntoken=expired\nauto_login=1").Start())
            using (Page page = client.Page("login.php"))
            {
                // Eval returns null until the page answers with a boolean, and the pattern treats
                // null as not ready.
                Client.Wait(() => page.Eval("!!document.getElementById('name')") is bool b && b, 30);
                // The trailing 1 gives the expression a plain value to return after submitting the
                // form.
                page.Eval("document.getElementById('name').value='demo'; document.getElementById('password').value='demo123';" +
                    " document.querySelector('form').requestSubmit(); 1");
                client.WaitLog("程序已启动，账号：demo", 60);
                // The token line is read from the ini the client rewrote; Substring(6) skips
                // "token=".
                string token = client.Ini.Split('\n').First(l => l.StartsWith("token=")).Substring(6).Trim();
                Assert.NotEqual("expired", token);
                // The new token must be one the server issued and stored in its state.
                Assert.Contains(token, server.State);
            }
        }

        [Fact]
        public void MaterialLibraryTranscodesAnUploadAndMakesCovers()
        {
            using (var server = new VideoServer("srv-web").Start())
            using (var client = new Client(SignedIn(server)).Start())
            {
                // The web page logs this line once its upload check is hooked in, so choosing a
                // file before it appears would miss the hook.
                client.WaitLog("[网页] 上传前置检查已挂载", 90);
                // An MPEG-4 AVI, so the stored upload can only be H.264 if the client transcoded
                // it.
                string avi = Tools.Clip(Tools.NewDir("upload"), "clip.avi", "yellow", 320, 240, 2, false, "mpeg4");
                using (Page page = client.Page("index.php"))
                {
                    Assert.Equal(ClientConfig.BuildMachineCode(), page.Eval("document.getElementById('machine').textContent"));
                    page.ChooseFile("#sec_open input[type=file]", avi);
                    // The check polls for any file under media/uploads and shows the client's log
                    // if none appears within 90 s.
                    Assert.True(Client.Wait(() => Directory.Exists(Path.Combine(server.Media, "uploads")) &&
                        Directory.GetFiles(Path.Combine(server.Media, "uploads"), "*", SearchOption.AllDirectories).Length > 0, 90), client.RunLog);
                    // Single also asserts that exactly one file was stored.
                    string stored = Directory.GetFiles(Path.Combine(server.Media, "uploads"), "*", SearchOption.AllDirectories).Single();
                    Assert.Contains("codec_name=h264", Tools.Probe(stored));

                    // The media URL is built from the stored path relative to Media. For example
                    // /tmp/x/media/uploads/a.mp4 with Media /tmp/x/media gives uploads/a.mp4,
                    // where the +1 drops the separator.
                    string cover = (string)page.Eval("chrome.webview.hostObjects.mediaTool.CreateCoverFromVideo('" + server.Url + "/media/" +
                        stored.Substring(server.Media.Length + 1) + "', 1, JSON.stringify([{content: '封面', size: 120}]))");
                    // The cover comes out 1080x1920 even though the source clip is 320x240.
                    Assert.Contains("\"width\":1080", cover);
                    Assert.Contains("\"height\":1920", cover);
                }
            }
        }
    }
}
