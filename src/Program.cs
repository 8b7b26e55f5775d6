/*
 * Starts the client with one running copy per session, enforced by a named mutex in the Local
 * namespace. An update hand-off can end startup early, and a saved token survives only if a
 * heartbeat call accepts it. Otherwise the login dialog must succeed before MainForm runs with the
 * shared config.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace VideoSplicerClient
{
    internal static class Program
    {
        const string GuardName = "Local\\VideoSplicerClient_SingleInstance_2F7C";

        [STAThread]
        static void Main()
        {
            bool createdNew = false;
            Mutex guard = null;
            try
            {
                // A mutex abandoned by an earlier copy that crashed counts as this process owning
                // it.
                try { guard = new Mutex(true, GuardName, out createdNew); }
                catch (AbandonedMutexException) { createdNew = true; }
                if (!createdNew)
                {
                    MessageBox.Show("您已经开启软件！\n\n请不要重复打开，只有一个客户端在运行才能保证任务正常进行。\n如需重新打开，请先在屏幕右下角托盘图标上退出当前程序。",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // 升级接力：本机已装好新版时，改由新版程序接管启动，本进程直接退出
                if (UpdateManager.RunAtStartup()) return;
                ClientConfig cfg = ClientConfig.Load();
                bool loggedIn = false;
                if (!string.IsNullOrEmpty(cfg.Token) && cfg.AutoLogin)
                {
                    // Any exception during the heartbeat, such as an unreachable server, counts as
                    // not logged in.
                    try
                    {
                        Api probe = new Api(cfg.Server); probe.Token = cfg.Token;
                        loggedIn = Api.Bool(probe.Call("heartbeat", new System.Collections.Generic.Dictionary<string, object>()), "ok", false);
                    }
                    catch { loggedIn = false; }
                }
                if (!loggedIn)
                {
                    // The rejected token is cleared before LoginForm receives the config;
                    // cancelling the dialog exits without opening the main window.
                    cfg.Token = "";
                    using (LoginForm lf = new LoginForm(cfg))
                        if (lf.ShowDialog() != DialogResult.OK) return;
                }
                Application.Run(new MainForm(cfg));
            }
            finally
            {
                // Only the owning process releases the mutex. GC.KeepAlive keeps it referenced
                // until this point, so it stays held while Application.Run is active.
                if (createdNew && guard != null) { try { guard.ReleaseMutex(); } catch {} }
                if (guard != null) { try { guard.Dispose(); } catch {} }
                GC.KeepAlive(guard);
            }
        }
    }
}
