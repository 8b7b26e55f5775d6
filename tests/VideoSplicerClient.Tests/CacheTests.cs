/*
 * Drives MainForm's two cache-clearing handlers on temp and cache folders under a new directory,
 * first declining and then confirming each question. It checks that an old task folder goes while
 * a fresh one and an old 成片 transfer folder stay, and that every cached material file is deleted.
 * run.log is saved when an instance is built and restored or deleted on Dispose, because clearing
 * writes to it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace VideoSplicerClient.Tests
{
    /// <summary>MainForm's 清临时缓存 and 清素材缓存 buttons, with their question answered.</summary>
    public class CacheTests : IDisposable
    {
        /// <summary>
        /// This is read before the test runs, so Dispose can put back the log exactly as it was, or
        /// remove it if there was none.
        /// </summary>
        private readonly string _savedLog = File.Exists(RunLog) ? File.ReadAllText(RunLog) : null;

        private static string RunLog { get { return Path.Combine(ClientConfig.ExeDir, "run.log"); } }

        public void Dispose()
        {
            if (_savedLog != null) File.WriteAllText(RunLog, _savedLog);
            else File.Delete(RunLog);
        }

        /// <summary>Clicks a MainForm button's handler and answers the question it asks.</summary>
        private static void Click(MainForm form, string handler, DialogResult answer)
        {
            // The handler blocks in a modal question. A WinForms timer still ticks inside that
            // dialog's message loop, so it finds the modal form other than MainForm and sets its
            // DialogResult, which closes the dialog and lets Invoke return.
            var timer = new Timer { Interval = 300 };
            timer.Tick += delegate
            {
                Form question = null;
                foreach (Form f in Application.OpenForms) if (f != form && f.Modal) question = f;
                if (question != null) { timer.Stop(); question.DialogResult = answer; }
            };
            timer.Start();
            typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
            timer.Dispose();
        }

        [Fact]
        public void ClearingRemovesIdleTempFoldersAndAllCachedMaterialOnlyWhenConfirmed()
        {
            string dir = Tools.NewDir("cache");
            var cfg = new ClientConfig { Server = "http://127.0.0.1:9", TmpRoot = Path.Combine(dir, "tmp"), CacheRoot = Path.Combine(dir, "cache") };
            ClientConfig.TmpRootOverride = cfg.TmpRoot; ClientConfig.CacheRootOverride = cfg.CacheRoot;
            string idle = Directory.CreateDirectory(Path.Combine(cfg.TmpRoot, "t1_1_old")).FullName;
            string moved = Directory.CreateDirectory(Path.Combine(cfg.TmpRoot, "_成片_待转移_20261201_080000")).FullName;
            // The 61 minutes put both folders just past the hour of idleness the test expects,
            // while busy keeps the current time and must survive.
            foreach (string d in new[] { idle, moved }) Directory.SetLastWriteTime(d, DateTime.Now.AddMinutes(-61));
            string busy = Directory.CreateDirectory(Path.Combine(cfg.TmpRoot, "t2_1_new")).FullName;
            Directory.CreateDirectory(Path.Combine(cfg.CacheRoot, "video"));
            File.WriteAllBytes(Path.Combine(cfg.CacheRoot, "video", "a.mp4"), new byte[2048]);
            File.WriteAllBytes(Path.Combine(cfg.CacheRoot, "b.jpg"), new byte[2048]);

            using (var form = new MainForm(cfg))
            {
                Click(form, "OnClearCache", DialogResult.Cancel);
                Click(form, "OnClearMatCache", DialogResult.Cancel);
                Assert.True(Directory.Exists(idle));
                // The two files are a.mp4 in the video subfolder and b.jpg at the top, so the
                // count reaches into subfolders.
                Assert.Equal(2, Renderer.CacheCount());

                Click(form, "OnClearCache", DialogResult.OK);
                Click(form, "OnClearMatCache", DialogResult.OK);
            }

            Assert.False(Directory.Exists(idle));
            Assert.True(Directory.Exists(busy));
            Assert.True(Directory.Exists(moved));
            Assert.Equal(0, Renderer.CacheCount());
            Assert.Contains("素材缓存已清空：删了 2 个文件", File.ReadAllText(RunLog));
        }
    }
}
