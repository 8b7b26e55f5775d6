/*
 * Finds the repository root and runs the Python servers under stubs/ on local ports. The assembly
 * attribute stops xUnit from running tests in parallel, which keeps apart tests that share the
 * ClientConfig overrides, the real client.ini, XDG_DATA_HOME and port 443. VideoServer builds a
 * data folder with users, templates, tasks and a server.json carrying min_version, then starts
 * server.py on it. StartPython waits up to about ten seconds for the port to answer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VideoSplicerClient.Tests
{
    /// <summary>The repository, and the replacements of stubs/ started for a test.</summary>
    internal static class Repo
    {
        public static readonly string Root = Find();

        private static string Find()
        {
            // The search walks up from the test output folder until a folder holds the project
            // file.
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "VideoSplicerClient.csproj"))) d = Path.GetDirectoryName(d);
            return d;
        }

        public static bool Listening(int port)
        {
            // A successful connection means something is listening on the port.
            try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return true; } }
            catch (SocketException) { return false; }
        }

        public static int FreePort()
        {
            // Binding port 0 lets the system pick a free port, which is released again for the
            // caller to use.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Starts python3 with a script of stubs/ and waits until the port answers.</summary>
        public static Process StartPython(string script, int port, string more)
        {
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Root, script) + "\" " + port + " " + more);
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true; psi.RedirectStandardOutput = true;
            Process p = Process.Start(psi);
            // Empty handlers with asynchronous reads drain both pipes, so the child cannot stall
            // on a full output buffer.
            p.ErrorDataReceived += delegate { }; p.OutputDataReceived += delegate { };
            p.BeginErrorReadLine(); p.BeginOutputReadLine();
            // 100 tries of 100 ms is about 10 s. The process is returned even if the port never
            // answers.
            for (int i = 0; i < 100 && !Listening(port); i++) Thread.Sleep(100);
            return p;
        }
    }

    /// <summary>The video server replacement on a free port, with its own data and media folder.</summary>
    internal sealed class VideoServer : IDisposable
    {
        public readonly string Root;
        /// <summary>
        /// Picked when the object is built, so Url is known before Start.
        /// </summary>
        public readonly int Port = Repo.FreePort();
        private Process _process;

        public VideoServer(string name, string minVersion = "1.2.0")
        {
            Root = Tools.NewDir(name);
            Directory.CreateDirectory(Path.Combine(Root, "data", "tasks"));
            Directory.CreateDirectory(Path.Combine(Root, "media"));
            foreach (string f in new[] { "users.json", "tpl.json" })
                File.Copy(Path.Combine(Repo.Root, "stubs", "server", "data", f), Path.Combine(Root, "data", f));
            // 1.2.0 is the default minimum version; a test passes a higher one to make the server
            // turn the client away.
            File.WriteAllText(Path.Combine(Root, "data", "server.json"), "{\"min_version\": \"" + minVersion + "\"}");
        }

        public string Url { get { return "http://127.0.0.1:" + Port; } }
        public string Media { get { return Path.Combine(Root, "media"); } }
        public string State { get { string f = Path.Combine(Root, "data", "state.json"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }

        /// <summary>
        /// Tasks are files named task_&lt;id&gt;.json in data/tasks.
        /// </summary>
        public void AddTask(int id, string json) { File.WriteAllText(Path.Combine(Root, "data", "tasks", "task_" + id + ".json"), json); }

        /// <summary>
        /// Returns this so construction and start fit in one using statement.
        /// </summary>
        public VideoServer Start() { _process = Repo.StartPython("stubs/server/server.py", Port, "\"" + Root + "\""); return this; }

        public void Dispose() { try { _process.Kill(); } catch { } }
    }
}
