/*
 * Stand-in for the Windows ffmpeg.exe build that the file host (media-bucket.storage.example) serves
 * to UpdateManager.UpdateFfmpeg. A downloaded file gets no execute bit here, so a copy of Debian's
 * ffmpeg could not be started from the per-user folder; Mono starts a managed .exe without it. This
 * one hands its arguments on to Debian's ffmpeg, with the same standard streams, and returns its
 * exit code. publish.sh builds it with mcs.
 */
using System;
using System.Diagnostics;
using System.Text;

static class FfmpegLauncher
{
    static int Main(string[] args)
    {
        // Mono splits a command line with shell rules: each argument goes in double quotes, with
        // the characters that stay special inside them escaped.
        StringBuilder line = new StringBuilder();
        foreach (string a in args)
        {
            line.Append(" \"");
            foreach (char c in a)
            {
                if (c == '\\' || c == '"' || c == '$' || c == '`') line.Append('\\');
                line.Append(c);
            }
            line.Append('"');
        }
        ProcessStartInfo psi = new ProcessStartInfo("ffmpeg", line.ToString());
        psi.UseShellExecute = false;
        using (Process p = Process.Start(psi))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
