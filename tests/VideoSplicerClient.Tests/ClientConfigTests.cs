/*
 * Checks ClientConfig loading and saving against the real client.ini path. The text of any file
 * already there is kept first and put back after each test, or the file is deleted if there was
 * none. One test loads a file written on another machine and checks that the identity is replaced
 * and saved at once, and also how server, cache size and flags are read. The other saves settings
 * and loads them back.
 */
using System;
using System.IO;
using Xunit;

namespace VideoSplicerClient.Tests
{
    /// <summary>client.ini beside the executable, read and written by ClientConfig.</summary>
    public class ClientConfigTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the snapshot is taken before every test
        /// and restored by Dispose after it.
        /// </summary>
        private readonly string _saved = File.Exists(ClientConfig.IniPath) ? File.ReadAllText(ClientConfig.IniPath) : null;

        public void Dispose()
        {
            if (_saved != null) File.WriteAllText(ClientConfig.IniPath, _saved);
            else File.Delete(ClientConfig.IniPath);
        }

        [Fact]
        public void AFileFromAnotherComputerGetsThisComputersIdentitySavedAtOnce()
        {
            // The server has a trailing slash and cache_max_mb is set to 50, so the asserts below
            // can check how each is normalised.
            File.WriteAllText(ClientConfig.IniPath, "# copied\nserver=http://127.0.0.1:9/\nmachine_name=OTHER-PC\nmachine_code=0123456789abcdef\n" +
                "cache_max_mb=50\nauto_login=true\nauto_start=1\n");

            ClientConfig c = ClientConfig.Load();

            Assert.True(c.MachineIdentityRefreshed);
            Assert.Equal(Environment.MachineName, c.MachineName);
            Assert.Equal(ClientConfig.BuildMachineCode(), c.MachineCode);
            string saved = File.ReadAllText(ClientConfig.IniPath);
            Assert.Contains("machine_code=" + c.MachineCode, saved);
            Assert.DoesNotContain("OTHER-PC", saved);
            // The trailing slash of the server URL is dropped on load.
            Assert.Equal("http://127.0.0.1:9", c.Server);
            // under 100 MB is ignored, and only "1" switches a flag on
            Assert.Equal(1024, c.CacheMaxMB);
            Assert.False(c.AutoLogin);
            Assert.True(c.AutoStart);
        }

        [Fact]
        public void SavedSettingsLoadBackUnchanged()
        {
            File.Delete(ClientConfig.IniPath);
            ClientConfig c = ClientConfig.Load();
            // The output root uses non-ASCII characters to check that the file is written and read
            // back in the same encoding.
            c.Token = "tok"; c.UserName = "demo"; c.CacheMaxMB = 2048; c.AutoLogin = true; c.OutputRoot = "/tmp/成片";
            c.Save();

            ClientConfig back = ClientConfig.Load();

            // The identity was written by this machine, so loading it again does not refresh it.
            Assert.False(back.MachineIdentityRefreshed);
            Assert.Equal("tok", back.Token);
            Assert.Equal("demo", back.UserName);
            Assert.Equal(2048, back.CacheMaxMB);
            Assert.True(back.AutoLogin);
            Assert.Equal("/tmp/成片", back.OutputRoot);
            // CacheMaxBytes is static and reflects the last config loaded. 2048 MB is
            // 2,147,483,648 bytes. The L keeps the product in long, since in int it would overflow
            // past 2^31 − 1.
            Assert.Equal(2048L * 1024 * 1024, ClientConfig.CacheMaxBytes);
        }
    }
}
