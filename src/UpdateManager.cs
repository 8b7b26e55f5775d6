/*
 * Runs the startup update check. It fetches a JSON manifest, and when the manifest's app version
 * is newer than CurrentVersion it downloads the package, checks its SHA-256 and launches a
 * PowerShell script that swaps files once this process has exited. Otherwise it refreshes a
 * per-user ffmpeg.exe from the manifest's encoder entry. All network work runs on the calling UI
 * thread, so the StatusForm held in the shared _status field stays responsive only through the
 * Application.DoEvents call made after each status change. Every failure is appended to a log file
 * and reported as a false result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VideoSplicerClient
{
    internal static class UpdateManager
    {
        /// <summary>
        /// IsNewer compares this against the manifest through System.Version, so both values must
        /// have two to four numeric parts.
        /// </summary>
        internal const string CurrentVersion = "1.2.11";
        private const string ManifestUrl = "https://updates.vendor.example/updates/client/latest.json";
        /// <summary>
        /// Hosts that ValidateUrl requires exactly: the first for the program package, the second
        /// for the FFmpeg download.
        /// </summary>
        private const string WebsiteHost = "updates.vendor.example";
        private const string BosHost = "media-bucket.storage.example";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Set only while RunAtStartup runs; while it is null, SetStatus and SetProgress do
        /// nothing.
        /// </summary>
        private static StatusForm _status;
        /// <summary>
        /// Time of the last progress repaint, used by SetProgress to throttle redraws.
        /// </summary>
        private static DateTime _lastUiUpdate = DateTime.MinValue;

        /// <summary>
        /// Per-user location of the cached encoder; UpdateFfmpeg also keeps .version, .download and
        /// .old siblings next to it.
        /// </summary>
        internal static string LocalFfmpegPath
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(root, "VideoSplicerClient", "ffmpeg", "ffmpeg.exe");
            }
        }

        /// <summary>
        /// Returns true only after the replacement script has been started. Every other path,
        /// including any exception, returns false, and the finally block always closes the status
        /// window.
        /// </summary>
        internal static bool RunAtStartup()
        {
            try
            {
                // The OR adds TLS 1.2 without removing protocols that are already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.DefaultConnectionLimit = 4;
                _status = new StatusForm();
                _status.Show();
                // Pumps messages once so the window paints before the first blocking request.
                PumpUi();
                SetStatus("正在检查云端更新…", 0);

                Dictionary<string, object> manifest = ReadManifest();
                if (manifest == null)
                {
                    WriteLog("没有取得版本清单，继续启动本地程序。", null);
                    return false;
                }

                string appVersion = GetString(manifest, "app_version");
                // IsNewer is false when either string fails to parse, so a missing app_version
                // falls through to the FFmpeg check.
                if (IsNewer(appVersion, CurrentVersion))
                {
                    string appUrl = GetString(manifest, "app_url");
                    string appSha = GetString(manifest, "app_sha256");
                    // Both the host check and the hash format are checked before anything is
                    // downloaded.
                    Uri appUri = ValidateUrl(appUrl, WebsiteHost);
                    if (appUri == null || !IsSha256(appSha))
                    {
                        throw new InvalidDataException("云端程序更新清单缺少有效的下载地址或 SHA-256。");
                    }
                    // This directory is shared with the script, which extracts into it and deletes
                    // it after a successful swap.
                    string workDir = GetUpdateDirectory();
                    Directory.CreateDirectory(workDir);
                    string archive = Path.Combine(workDir, "client-update.zip");
                    SetStatus("发现新版本 " + appVersion + "，正在下载程序…", 0);
                    Download(appUri, archive, 300000);
                    SetStatus("正在校验程序文件…", 0);
                    // An archive whose hash does not match is deleted, so it is never handed to
                    // the script.
                    if (!HashMatches(archive, appSha))
                    {
                        TryDelete(archive);
                        throw new InvalidDataException("程序更新包校验失败，已取消更新。");
                    }
                    // The script polls until this process id is gone, so files are replaced only
                    // after this process exits.
                    StartReplacement(archive, workDir);
                    return true;
                }
                // The encoder is refreshed only when no program update is pending.
                UpdateFfmpeg(manifest);
                return false;
            }
            catch (Exception ex)
            {
                // Catches manifest, download, hash and file errors alike, including those rethrown
                // by UpdateFfmpeg, so they end up in the log.
                WriteLog("启动更新流程遇到问题，继续尝试打开程序。", ex);
                return false;
            }
            finally
            {
                if (_status != null)
                {
                    try { _status.Close(); _status.Dispose(); } catch { }
                    _status = null;
                }
            }
        }

        /// <summary>
        /// Throws on network errors or JSON that is not an object; RunAtStartup catches and logs
        /// these.
        /// </summary>
        private static Dictionary<string, object> ReadManifest()
        {
            // The tick count makes every request URL unique, so together with the no-cache policy
            // and headers no intermediate cache serves a stale manifest.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ManifestUrl + "?t=" + DateTime.UtcNow.Ticks.ToString());
            request.Method = "GET";
            request.Timeout = 10000;
            request.ReadWriteTimeout = 15000;
            // A null proxy sends the request directly and ignores any system proxy setting.
            request.Proxy = null;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            request.Headers[HttpRequestHeader.CacheControl] = "no-cache, no-store, must-revalidate";
            request.Headers[HttpRequestHeader.Pragma] = "no-cache";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // DeserializeObject yields a Dictionary only for a JSON object; an array or scalar
                // fails the cast and ends in the exception below.
                Dictionary<string, object> data = Json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                if (data == null)
                {
                    throw new InvalidDataException("版本清单格式不正确。");
                }
                return data;
            }
        }

        /// <summary>
        /// Replaces the cached ffmpeg.exe when the manifest's version and hash differ from the
        /// recorded ones. An incomplete or off-host entry keeps the current file; download and swap
        /// errors propagate to the caller.
        /// </summary>
        private static void UpdateFfmpeg(Dictionary<string, object> manifest)
        {
            string version = GetString(manifest, "ffmpeg_version");
            string sourceUrl = GetString(manifest, "ffmpeg_url");
            string expected = GetString(manifest, "ffmpeg_sha256");
            Uri ffmpegUri = ValidateUrl(sourceUrl, BosHost);
            if (version.Length == 0 || ffmpegUri == null || !IsSha256(expected))
            {
                WriteLog("版本清单没有有效的 BOS FFmpeg 项，保留本机现有版本。", null);
                return;
            }

            string localPath = LocalFfmpegPath;
            string versionPath = localPath + ".version";
            // Version 7 with hash AB12… gives "7|ab12…"; this string is written to the sidecar
            // file and compared on later starts.
            string identity = version + "|" + expected.ToLowerInvariant();
            try
            {
                // Skips the download only when both files exist and the sidecar matches. Any read
                // error falls into the empty catch and is treated as a mismatch.
                if (File.Exists(localPath) && File.Exists(versionPath) &&
                    string.Equals(File.ReadAllText(versionPath, Encoding.UTF8).Trim(), identity, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            catch { }

            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
            string download = localPath + ".download";
            try
            {
                SetStatus("正在从云端检查 FFmpeg…", 0);
                // 900000 ms bounds waiting for the response; each read is bounded by the 60-second
                // ReadWriteTimeout set in Download.
                Download(ffmpegUri, download, 900000);
                SetStatus("正在校验 FFmpeg…", 0);
                if (!HashMatches(download, expected))
                {
                    throw new InvalidDataException("BOS 上的 FFmpeg 校验失败。");
                }
                // Swap order: clear any stale .old, move the current exe aside, then move the
                // verified download into place.
                string old = localPath + ".old";
                TryDelete(old);
                if (File.Exists(localPath))
                {
                    File.Move(localPath, old);
                }
                try
                {
                    File.Move(download, localPath);
                }
                catch
                {
                    // Restores the previous exe when the move fails and nothing has taken its
                    // place, then rethrows.
                    if (File.Exists(old) && !File.Exists(localPath))
                    {
                        File.Move(old, localPath);
                    }
                    throw;
                }
                // The sidecar is written only after the new exe is in place, so an earlier failure
                // leaves the old identity and the next start retries.
                File.WriteAllText(versionPath, identity, new UTF8Encoding(false));
                TryDelete(old);
            }
            catch
            {
                // Removes the downloaded copy on any failure, including a hash mismatch, before
                // rethrowing.
                TryDelete(download);
                throw;
            }
        }

        /// <summary>
        /// Streams the response to destination + ".part" and renames it only after a complete copy,
        /// so the destination never holds a partial file. On failure the .part file is removed and
        /// the exception is rethrown.
        /// </summary>
        private static void Download(Uri url, string destination, int timeout)
        {
            HttpWebRequest fileRequest = (HttpWebRequest)WebRequest.Create(url);
            fileRequest.Method = "GET";
            fileRequest.Timeout = timeout;
            fileRequest.ReadWriteTimeout = 60000;
            fileRequest.Proxy = null;
            fileRequest.UserAgent = "VideoSplicerClient-Updater/1.0";
            string partial = destination + ".part";
            // FileMode.CreateNew below fails if the file already exists, so a leftover from an
            // earlier run is cleared first.
            TryDelete(partial);
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)fileRequest.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // ContentLength is -1 when the server sends no length; progress then stays at
                    // 0.
                    long total = response.ContentLength;
                    long copied = 0;
                    byte[] buffer = new byte[131072];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        copied += read;
                        // For example, 5 MB copied of 20 MB gives 5 * 100 / 20 = 25; Math.Min caps
                        // the value at 100.
                        SetProgress(total > 0 ? (int)Math.Min(100, copied * 100 / total) : 0);
                    }
                    // Flush(true) forces the data to disk before the file is renamed.
                    output.Flush(true);
                }
                // File.Move on .NET Framework does not overwrite, so an existing destination is
                // deleted first.
                if (File.Exists(destination))
                {
                    File.Delete(destination);
                }
                File.Move(partial, destination);
            }
            catch
            {
                TryDelete(partial);
                throw;
            }
        }

        /// <summary>
        /// Writes the embedded script into workDir and starts it hidden, passing this process id,
        /// the archive, the install directory, the running exe path and workDir as named
        /// parameters.
        /// </summary>
        private static void StartReplacement(string archive, string workDir)
        {
            string exePath = System.Windows.Forms.Application.ExecutablePath;
            string script = Path.Combine(workDir, "apply-update.ps1");
            // The UTF-8 BOM lets Windows PowerShell read the non-ASCII messages in the script
            // correctly.
            File.WriteAllText(script, ReplacementScript, new UTF8Encoding(true));
            string powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
            // Falls back to a PATH lookup when the system copy is absent.
            if (!File.Exists(powershell)) powershell = "powershell.exe";
            string args = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " + Quote(script) +
                " -WaitPid " + Process.GetCurrentProcess().Id.ToString() +
                " -ZipPath " + Quote(archive) +
                " -InstallDir " + Quote(ClientConfig.ExeDir) +
                " -EntryExe " + Quote(exePath) +
                " -WorkDir " + Quote(workDir);
            ProcessStartInfo info = new ProcessStartInfo(powershell, args);
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(info);
            SetStatus("更新文件已下载，正在重启软件…", 100);
        }

        /// <summary>
        /// Returns null unless the value is an absolute https URL whose host equals allowedHost,
        /// ignoring case; ports and paths are not checked.
        /// </summary>
        private static Uri ValidateUrl(string value, string allowedHost)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri)) return null;
            if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return null;
            if (!uri.Host.Equals(allowedHost, StringComparison.OrdinalIgnoreCase)) return null;
            return uri;
        }

        private static bool IsNewer(string remote, string local)
        {
            Version a, b;
            // Compares part by part: "1.2.9" against "1.2.11" gives 9 < 11, so false, whereas a
            // string comparison would call it newer.
            return Version.TryParse(remote, out a) && Version.TryParse(local, out b) && a > b;
        }

        private static string GetString(Dictionary<string, object> data, string key)
        {
            object value;
            // Missing keys and null values both become an empty string, so callers only need to
            // test Length.
            if (data == null || !data.TryGetValue(key, out value) || value == null) return "";
            // Convert.ToString also turns JSON numbers into text, for example 2 into "2".
            return Convert.ToString(value).Trim();
        }

        private static bool IsSha256(string value)
        {
            // Accepts exactly 64 hex digits in either letter case.
            if (value == null || value.Length != 64) return false;
            foreach (char ch in value) { if (!Uri.IsHexDigit(ch)) return false; }
            return true;
        }

        private static bool HashMatches(string path, string expected)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                // Builds lowercase hex; the comparison below ignores case, so an uppercase
                // expected value still matches.
                foreach (byte b in hash) { builder.Append(b.ToString("x2")); }
                return string.Equals(builder.ToString(), expected, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static string GetUpdateDirectory()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "VideoSplicerClient", "updates");
        }

        /// <summary>
        /// Quotes an argument using the Windows command-line escaping rules. Backslashes before a
        /// quote are doubled plus one, and trailing backslashes are doubled so the closing quote is
        /// kept: C:\dir\ becomes "C:\dir\\".
        /// </summary>
        private static string Quote(string value)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append('"');
            int slashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\') { slashes++; continue; }
                if (ch == '"') builder.Append('\\', slashes * 2 + 1);
                else builder.Append('\\', slashes);
                builder.Append(ch);
                slashes = 0;
            }
            builder.Append('\\', slashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        private static void SetStatus(string text, int percent)
        {
            // Does nothing once the window is gone; any UI error is swallowed so status updates
            // never interrupt an update.
            if (_status == null || _status.IsDisposed) return;
            try { _status.SetStatus(text, percent); PumpUi(); } catch { }
        }

        private static void SetProgress(int percent)
        {
            // Repaints at most every 120 ms, but always lets 100 through so a finished download
            // shows as full.
            if ((DateTime.UtcNow - _lastUiUpdate).TotalMilliseconds < 120 && percent < 100) return;
            _lastUiUpdate = DateTime.UtcNow;
            if (_status == null || _status.IsDisposed) return;
            try { _status.SetProgress(percent); PumpUi(); } catch { }
        }

        private static void PumpUi()
        {
            // Processes pending window messages on this thread; without it the window would freeze
            // during blocking I/O.
            try { Application.DoEvents(); } catch { }
        }

        /// <summary>
        /// Appends one timestamped line, with the exception type and message when given; any
        /// failure to write is ignored.
        /// </summary>
        private static void WriteLog(string message, Exception error)
        {
            try
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string dir = Path.Combine(root, "VideoSplicerClient");
                Directory.CreateDirectory(dir);
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message;
                if (error != null) line += " " + error.GetType().Name + ": " + error.Message;
                File.AppendAllText(Path.Combine(dir, "updater.log"), line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Waits for the given process to exit, clears stage and backup, and extracts the zip into
        /// stage. Each file is mapped into InstallDir, with the packaged exe and config renamed to
        /// the running exe's file name. A destination outside the install root throws. An existing
        /// file is moved to backup and recorded before the new file replaces it. After the swap the
        /// script starts the exe and deletes WorkDir. On any error it undoes the records in
        /// reverse, shows a message box and restarts whatever exe is present.
        /// </summary>
        private static readonly string ReplacementScript =
            "\nparam([int]$WaitPid, [string]$ZipPath, [string]$InstallDir, [string]$EntryExe, [string]$WorkDir)\n" +
            "$ErrorActionPreference = 'Stop'\n" +
            "$stage = Join-Path $WorkDir 'stage'\n" +
            "$backup = Join-Path $WorkDir 'backup'\n" +
            "$records = New-Object System.Collections.ArrayList\n" +
            "try {\n" +
            "    while (Get-Process -Id $WaitPid -ErrorAction SilentlyContinue) { Start-Sleep -Milliseconds 300 }\n" +
            "    if (Test-Path -LiteralPath $stage) { Remove-Item -LiteralPath $stage -Recurse -Force }\n" +
            "    if (Test-Path -LiteralPath $backup) { Remove-Item -LiteralPath $backup -Recurse -Force }\n" +
            "    New-Item -ItemType Directory -Path $stage -Force | Out-Null\n" +
            "    Add-Type -AssemblyName System.IO.Compression.FileSystem\n" +
            "    [System.IO.Compression.ZipFile]::ExtractToDirectory($ZipPath, $stage)\n" +
            "    $slash = [char]92\n" +
            "    $root = [IO.Path]::GetFullPath($InstallDir).TrimEnd($slash) + $slash\n" +
            "    foreach ($file in (Get-ChildItem -LiteralPath $stage -Recurse | Where-Object { -not $_.PSIsContainer })) {\n" +
            "        $relative = $file.FullName.Substring($stage.Length).TrimStart($slash)\n" +
            "        if ($relative -ieq 'VideoSplicerClient.exe') { $relative = Split-Path -Leaf $EntryExe }\n" +
            "        elseif ($relative -ieq 'VideoSplicerClient.exe.config') { $relative = (Split-Path -Leaf $EntryExe) + '.config' }\n" +
            "        $destination = Join-Path $InstallDir $relative\n" +
            "        $backupPath = Join-Path $backup $relative\n" +
            "        $parent = Split-Path -Parent $destination\n" +
            "        if (-not $destination.StartsWith($root, [StringComparison]::OrdinalIgnoreCase)) { throw '更新包内包含非法路径。' }\n" +
            "        New-Item -ItemType Directory -Path $parent -Force | Out-Null\n" +
            "        $hadBackup = Test-Path -LiteralPath $destination\n" +
            "        if ($hadBackup) {\n" +
            "            New-Item -ItemType Directory -Path (Split-Path -Parent $backupPath) -Force | Out-Null\n" +
            "            Move-Item -LiteralPath $destination -Destination $backupPath -Force\n" +
            "        }\n" +
            "        [void]$records.Add(@{ Destination=$destination; Backup=$backupPath; HadBackup=$hadBackup })\n" +
            "        Move-Item -LiteralPath $file.FullName -Destination $destination -Force\n" +
            "    }\n" +
            "    if (-not (Test-Path -LiteralPath $EntryExe)) { throw '更新后未找到启动程序。' }\n" +
            "    Start-Process -FilePath $EntryExe\n" +
            "    Start-Sleep -Seconds 2\n" +
            "    Remove-Item -LiteralPath $WorkDir -Recurse -Force -ErrorAction SilentlyContinue\n" +
            "} catch {\n" +
            "    for ($i = $records.Count - 1; $i -ge 0; $i--) {\n" +
            "        $r = $records[$i]\n" +
            "        if (Test-Path -LiteralPath $r.Destination) { Remove-Item -LiteralPath $r.Destination -Force -ErrorAction SilentlyContinue }\n" +
            "        if ($r.HadBackup -and (Test-Path -LiteralPath $r.Backup)) { Move-Item -LiteralPath $r.Backup -Destination $r.Destination -Force -ErrorAction SilentlyContinue }\n" +
            "    }\n" +
            "    try { Add-Type -AssemblyName System.Windows.Forms; [Windows.Forms.MessageBox]::Show(('软件更新失败：' + $_.Exception.Message), '更新失败', 'OK', 'Error') | Out-Null } catch { }\n" +
            "    if (Test-Path -LiteralPath $EntryExe) { Start-Process -FilePath $EntryExe }\n" +
            "}\n";

        /// <summary>
        /// Fixed-size dialog without a control box, so the user cannot close it while the update
        /// runs.
        /// </summary>
        private sealed class StatusForm : Form
        {
            private readonly Label _label;
            private readonly ProgressBar _progress;

            internal StatusForm()
            {
                Text = "色选机成片助手更新";
                Width = 430;
                Height = 130;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterScreen;
                ControlBox = false;
                ShowInTaskbar = false;
                _label = new Label();
                _label.Left = 20;
                _label.Top = 17;
                _label.Width = 375;
                _label.Height = 25;
                _label.Text = "正在检查云端更新…";
                _progress = new ProgressBar();
                _progress.Left = 20;
                _progress.Top = 48;
                _progress.Width = 375;
                _progress.Height = 22;
                Controls.Add(_label);
                Controls.Add(_progress);
            }

            internal void SetStatus(string value, int percent)
            {
                if (IsDisposed) return;
                _label.Text = value;
                SetProgress(percent);
            }

            internal void SetProgress(int percent)
            {
                if (!IsDisposed)
                {
                    // Clamps to the bar's range, so out-of-range values are pinned rather than
                    // throwing.
                    _progress.Value = Math.Max(_progress.Minimum, Math.Min(_progress.Maximum, percent));
                }
            }
        }
    }
}
