using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace VideoSplicerClient.Tests
{
    /// <summary>ffmpeg/ffprobe runs and temp folders for the tests.</summary>
    internal static class Tools
    {
        /// <summary>Debian's ffmpeg, by its full path, as Api.FindFfmpeg hands it to Renderer.</summary>
        public static readonly string FfmpegPath = Array.Find(
            (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':'),
            d => d.Length > 0 && File.Exists(Path.Combine(d, "ffmpeg"))) + "/ffmpeg";

        public static string NewDir(string name)
        {
            string d = Path.Combine(Path.GetTempPath(), "vs-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs a program to its end and returns stdout + stderr; throws on a non-zero exit.</summary>
        public static string Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8; psi.StandardErrorEncoding = Encoding.UTF8;
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(exe + " " + args + " failed:\n" + output);
                return output;
            }
        }

        public static void Ffmpeg(string args) { Run("ffmpeg", "-hide_banner -loglevel error -y " + args); }

        /// <summary>ffprobe's streams and format of a file, as "key=value" lines.</summary>
        public static string Probe(string file)
        {
            return Run("ffprobe", "-v error -show_entries format=duration:stream=codec_type,codec_name,width,height:stream_disposition=attached_pic -of default \"" + file + "\"");
        }

        public static double Duration(string file)
        {
            string s = Run("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + file + "\"").Trim();
            return double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>A clip of one flat colour; with a 440 Hz tone when sound is true.</summary>
        public static string Clip(string dir, string name, string color, int w, int h, double seconds, bool sound, string codec = "libx264")
        {
            string f = Path.Combine(dir, name);
            string s = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Ffmpeg(string.Format("-f lavfi -i color=c={0}:s={1}x{2}:r=25:d={3} ", color, w, h, s) +
                (sound ? "-f lavfi -i sine=frequency=440:duration=" + s + " -c:a aac " : "") +
                "-c:v " + codec + " -pix_fmt yuv420p -shortest \"" + f + "\"");
            return f;
        }

        /// <summary>Grey level (0–255) of every pixel of the frame at the given time.</summary>
        public static byte[] Frame(string file, double at)
        {
            string raw = Path.Combine(Path.GetDirectoryName(file), Guid.NewGuid().ToString("N") + ".gray");
            Ffmpeg("-ss " + at.ToString(System.Globalization.CultureInfo.InvariantCulture) + " -i \"" + file + "\" -frames:v 1 -f rawvideo -pix_fmt gray \"" + raw + "\"");
            return File.ReadAllBytes(raw);
        }
    }
}
