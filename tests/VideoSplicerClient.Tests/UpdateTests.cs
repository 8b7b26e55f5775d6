/*
 * Calls the internal UpdateManager.RunAtStartup through reflection, with XDG_DATA_HOME pointed at
 * a test folder so that updater.log, updates/ and ffmpeg/ are created there. Each test publishes a
 * release into the hosts stub with publish.sh and spoils one hash to check the refusal. It then
 * publishes again and checks the working path. The host server on port 443 is started only if
 * nothing answers there. Dispose restores the variable, deletes latest.json and stops a server it
 * started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace VideoSplicerClient.Tests
{
    /// <summary>
    /// UpdateManager.RunAtStartup against the update and file host replacement
    /// (stubs/hosts, after its setup.sh), with the per-user folders in a folder of the test.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        private readonly string _home = Tools.NewDir("home");
        private readonly string _oldHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly Process _hosts;

        public UpdateTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
            // _hosts stays null when another process already answers on 443, so Dispose leaves
            // that one running.
            if (!Repo.Listening(443)) _hosts = Repo.StartPython("stubs/hosts/server.py", 443, "");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldHome);
            // Removing latest.json means the next test starts without a published release.
            File.Delete(Path.Combine(Repo.Root, "stubs", "hosts", "www", "updates", "client", "latest.json"));
            if (_hosts != null) _hosts.Kill();
        }

        private string PerUser(string name) { return Path.Combine(_home, "VideoSplicerClient", name); }

        private static bool RunAtStartup()
        {
            Type t = typeof(Api).Assembly.GetType("VideoSplicerClient.UpdateManager");
            // RunAtStartup is non-public and static, so it is invoked with no target and no
            // arguments.
            return (bool)t.GetMethod("RunAtStartup", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        private static void Publish(string args)
        {
            Tools.Run("bash", "\"" + Path.Combine(Repo.Root, "stubs", "hosts", "publish.sh") + "\" " + args);
        }

        private static void SpoilHash(string key)
        {
            string f = Path.Combine(Repo.Root, "stubs", "hosts", "www", "updates", "client", "latest.json");
            // The key's hex digest is replaced with 64 zeros, the length of a SHA-256 hex string,
            // and the rest of the manifest is kept, so the check fails.
            File.WriteAllText(f, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(f), "\"" + key + "\": \"[0-9a-f]+\"", "\"" + key + "\": \"" + new string('0', 64) + "\""));
        }

        [Fact]
        public void ANewerProgramIsCheckedAndHandedToPowerShell()
        {
            // Publishes version 1.2.12 built from the current build output.
            Publish("1.2.12 \"" + Path.Combine(Repo.Root, "bin", "Debug", "net48") + "\" -");
            SpoilHash("app_sha256");
            // A failed check returns false and leaves no downloaded zip behind.
            Assert.False(RunAtStartup());
            Assert.Contains("程序更新包校验失败", File.ReadAllText(PerUser("updater.log")));
            Assert.False(File.Exists(PerUser("updates/client-update.zip")));

            // Publishing again rewrites latest.json with the correct hashes.
            Publish("1.2.12 \"" + Path.Combine(Repo.Root, "bin", "Debug", "net48") + "\" -");
            Assert.True(RunAtStartup());
            string script = PerUser("updates/apply-update.ps1");
            Assert.True(File.Exists(script));
            // The script runs in another process, so its log is polled for up to 10 s.
            Assert.True(Client.Wait(() => File.Exists(PerUser("powershell.log")), 10));
            string log = File.ReadAllText(PerUser("powershell.log"));
            Assert.Contains("script: " + script, log);
            Assert.Contains("arg: -ZipPath\n  arg: " + PerUser("updates/client-update.zip"), log);
            // The script is told to wait for this test process, since RunAtStartup ran inside it.
            Assert.Contains("arg: -WaitPid\n  arg: " + Process.GetCurrentProcess().Id, log);
        }

        [Fact]
        public void FfmpegIsReplacedOnceAfterItsCheckAndThenUsed()
        {
            Publish("1.2.11 - 7.1");
            SpoilHash("ffmpeg_sha256");
            Assert.False(RunAtStartup());
            Assert.Contains("BOS 上的 FFmpeg 校验失败", File.ReadAllText(PerUser("updater.log")));
            Assert.False(File.Exists(PerUser("ffmpeg/ffmpeg.exe")));

            Publish("1.2.11 - 7.1");
            // Replacing ffmpeg returns false, as the failed check did, so only the state of the
            // files shows the difference.
            Assert.False(RunAtStartup());
            string exe = PerUser("ffmpeg/ffmpeg.exe");
            Assert.StartsWith("7.1|", File.ReadAllText(exe + ".version"));
            DateTime written = File.GetLastWriteTimeUtc(exe);
            // A second run with the same version leaves the file untouched, which the unchanged
            // write time proves.
            Assert.False(RunAtStartup());
            Assert.Equal(written, File.GetLastWriteTimeUtc(exe));
            // Once installed, the per-user copy is the ffmpeg that FindFfmpeg returns.
            Assert.Equal(exe, Api.FindFfmpeg());
            Assert.Contains("ffmpeg version", Tools.Run(exe, "-version"));
        }
    }
}
