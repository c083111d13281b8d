/*
 * Runs as a separate process that replaces one plugin DLL of a host application and then restarts
 * that host. Main loads an XML job file, validates it, writes a ready marker, and then shows a
 * progress window. A thread-pool worker runs the steps in a fixed order: re-hash the staged DLL,
 * wait for the original host process to exit, swap the DLL in with a backup for rollback, write
 * version files and an XML result, and relaunch the host. Every step reads the same UpdateJob. The
 * worker and Main share only the exit code, and the worker hands UI updates to the window thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace PELVOTOR.UpdateHost
{
    internal static class Program
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment on the thread that runs the message loop.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Declared outside the try block so that the worker delegate below can capture the job
            // that was loaded here.
            UpdateJob job = null;

            try
            {
                // The only accepted argument is the path to the job file. Anything else exits with
                // 2 and writes no log, because the log path comes from the job.
                if (args == null || args.Length != 1 || string.IsNullOrWhiteSpace(args[0]))
                {
                    return 2;
                }

                job = UpdateJob.Load(args[0]);
                // The log goes to the file named in the job, so a failure inside Load cannot reach
                // that log. This is why the catch below wraps its own Write call.
                Logger.Initialize(job.LogFile);
                Logger.Write("PELVOTOR.UpdateHost started. job=" + args[0]);

                ValidateFixedJob(job);
                // The ready file is written only after the job has loaded and passed validation,
                // so its presence marks a started updater with an accepted job.
                TouchReadyFile(job.ReadyFile);
            }
            catch (Exception ex)
            {
                // Bootstrap failures return 1. Logging may itself throw if the logger was never
                // initialized, so that exception is swallowed.
                try { Logger.Write("FATAL during bootstrap: " + ex); } catch { }
                return 1;
            }

            // The exit code stays 1 unless the worker reaches the end of the success path. The
            // worker writes it from a pool thread, so it is set and read with Interlocked.
            int exitCode = 1;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            using (UpdateProgressForm progress = new UpdateProgressForm())
            {
                // The work starts on Shown, so the window is already visible before the first
                // Report call reaches it.
                progress.Shown += delegate
                {
                    // The steps run off the UI thread because they can block for a long time: up
                    // to 90 seconds waiting for exit, plus up to 120 replace attempts. The window
                    // keeps painting during that time.
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        bool success = false;
                        // Records whether the new DLL reached the target. The failure message can
                        // then say whether the new file is in place or the original was kept or
                        // restored.
                        bool replaced = false;
                        string finalMessage = string.Empty;

                        try
                        {
                            // The percentages are fixed milestones (8, 30, 58, 86, 100) and do not
                            // measure real progress within a step.
                            progress.Report(8, "正在复核已下载的插件 DLL…");
                            VerifyStagedDll(job);

                            progress.Report(30, "等待 Mission Planner 安全退出…");
                            WaitForHostExit(job);

                            progress.Report(58, "正在备份当前插件并原子替换…");
                            ReplaceTargetWithRollback(job);
                            replaced = true;

                            progress.Report(86, "正在写入版本信息和更新回执…");
                            // Version files and the result are written only after the target
                            // passes its final hash check, so a failed swap never records the new
                            // version.
                            WriteVersionFiles(job);
                            WriteResult(job, true, "UPDATED", "插件 DLL 已完成原子替换并通过 SHA-256 校验。");

                            progress.Report(100, "更新完成，正在重新启动 Mission Planner…");
                            RestartHost(job);

                            Logger.Write("Plugin DLL update completed successfully.");
                            finalMessage = "插件更新完成，Mission Planner 正在重新启动。";
                            success = true;
                            Interlocked.Exchange(ref exitCode, 0);
                        }
                        catch (Exception ex)
                        {
                            Logger.Write("FATAL: " + ex);
                            finalMessage = "更新失败：" + ex.Message + (replaced ? "\r\n新插件 DLL 已安装。" : "\r\n已保留或恢复原插件文件。");

                            // On failure the result is written first. The host is relaunched only
                            // if the original process is no longer running, so a host that refused
                            // to exit is not started a second time.
                            try
                            {
                                WriteResult(job, false, "UPDATE_FAILED", ex.GetType().Name + ": " + ex.Message);
                                RestartOriginalHostIfNeeded(job);
                            }
                            catch (Exception restartEx)
                            {
                                Logger.Write("Restart after failure also failed: " + restartEx);
                            }
                        }
                        finally
                        {
                            // The finally block makes sure the window always closes, because
                            // Application.Run below would not return otherwise. The pause keeps
                            // the final message readable: 1.2 seconds after success, 4.5 seconds
                            // after failure.
                            progress.Finish(success, finalMessage);
                            Thread.Sleep(success ? 1200 : 4500);
                            progress.RequestClose();
                        }
                    });
                };

                // Blocks until RequestClose closes the form.
                Application.Run(progress);
            }

            // CompareExchange with equal values is used here as an atomic read of the value the
            // worker set.
            return Interlocked.CompareExchange(ref exitCode, 0, 0);
        }

        /// <summary>
        /// Rejects jobs that fall outside the fixed scope. The payload kind must match, the hash
        /// must be well formed, the staged DLL and host executable must exist, and the target must
        /// have the fixed file name inside the host's plugins folder. Example: host C:\App\host.exe
        /// gives C:\App\plugins. A target of C:\App\plugins\..\x\RotateWaypointsPlugin1.dll
        /// resolves through GetFullPath to C:\App\x and is rejected.
        /// </summary>
        private static void ValidateFixedJob(UpdateJob job)
        {
            if (!string.Equals(job.PayloadKind, "PluginDll", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Unsupported payload kind.");
            }

            if (!IsSha256(job.ExpectedSha256))
            {
                throw new InvalidDataException("Invalid expected SHA-256.");
            }

            if (!File.Exists(job.StagedDll))
            {
                throw new FileNotFoundException("已下载的更新 DLL 不存在。", job.StagedDll);
            }

            if (!File.Exists(job.HostExe))
            {
                throw new FileNotFoundException("Mission Planner executable not found.", job.HostExe);
            }

            if (!string.Equals(Path.GetFileName(job.TargetDll), "RotateWaypointsPlugin1.dll", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Update target is not RotateWaypointsPlugin1.dll.");
            }

            string targetDir = Path.GetDirectoryName(Path.GetFullPath(job.TargetDll));
            string hostDir = Path.GetDirectoryName(Path.GetFullPath(job.HostExe));
            if (string.IsNullOrWhiteSpace(targetDir) || string.IsNullOrWhiteSpace(hostDir))
            {
                throw new InvalidDataException("Invalid update target paths.");
            }

            string expectedPluginDir = Path.Combine(hostDir, "plugins");
            // Trailing backslashes are trimmed so that C:\App\plugins and C:\App\plugins\ compare
            // as equal. The comparison ignores case, as Windows paths do.
            if (!string.Equals(
                    Path.GetFullPath(targetDir).TrimEnd('\\'),
                    Path.GetFullPath(expectedPluginDir).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Update target escaped Mission Planner plugins directory.");
            }
        }

        /// <summary>
        /// Re-checks the staged file just before the swap. The hash must equal the job's expected
        /// value, the file must begin with the MZ header, and, if a signer thumbprint is
        /// configured, it must pass the Authenticode check. The hash is checked again after the
        /// file is copied into the plugins folder.
        /// </summary>
        private static void VerifyStagedDll(UpdateJob job)
        {
            string actual = ComputeFileSha256(job.StagedDll);
            if (!SameSha256(actual, job.ExpectedSha256))
            {
                throw new InvalidDataException("已下载 DLL 的 SHA-256 与更新任务不一致。actual=" + actual);
            }

            if (!LooksLikePortableExecutable(job.StagedDll))
            {
                throw new InvalidDataException("已下载文件不是有效的 Windows PE 文件。");
            }

            if (!string.IsNullOrWhiteSpace(job.ExpectedSignerThumbprint))
            {
                string signer;
                string signatureReason;
                // Called only when a thumbprint is configured. Without one, the hash and header
                // checks are the only gate and the log records that mode.
                if (!AuthenticodeVerifier.TryVerify(job.StagedDll, job.ExpectedSignerThumbprint, out signer, out signatureReason))
                {
                    throw new InvalidDataException(signatureReason ?? "更新 DLL 数字签名验证失败。");
                }
                Logger.Write("Authenticode verified. signer=" + signer);
            }
            else
            {
                Logger.Write("Authenticode signer pin is not configured; SHA-256-only pre-certificate mode.");
            }
        }

        /// <summary>
        /// Returns once the original host is gone. If it is still running after 90 seconds, a
        /// TimeoutException aborts the whole update before any file is touched.
        /// </summary>
        private static void WaitForHostExit(UpdateJob job)
        {
            Process host = TryGetOriginalProcess(job);
            if (host == null)
            {
                Logger.Write("Mission Planner already exited.");
                return;
            }

            Logger.Write("Waiting for Mission Planner to exit. pid=" + job.ParentPid.ToString(CultureInfo.InvariantCulture));
            bool exited = WaitForExit(host, TimeSpan.FromSeconds(90));
            // The handle is released before the exit check, because the result is already held in
            // exited.
            host.Dispose();
            if (exited)
            {
                return;
            }

            // Never force-kill Mission Planner; it may hold unsaved data.
            // The update is aborted instead.
            Logger.Write("Mission Planner did not exit within the safe timeout. The updater will not force-kill it.");
            throw new TimeoutException("Mission Planner 未能正常退出。为避免丢失未保存数据，更新主机不会强制结束进程；请关闭 Mission Planner 后重新执行更新。");
        }

        /// <summary>
        /// Returns a live Process only when it is the same process that launched the update. If the
        /// job carries a positive start time, a process with the same PID but a different start
        /// time is treated as gone, which guards against PID reuse. Any exception, such as no
        /// process with that PID or a StartTime that cannot be read, also yields null and is
        /// treated as exited.
        /// </summary>
        private static Process TryGetOriginalProcess(UpdateJob job)
        {
            try
            {
                Process process = Process.GetProcessById(job.ParentPid);
                if (job.ParentStartUtcTicks > 0 && process.StartTime.ToUniversalTime().Ticks != job.ParentStartUtcTicks)
                {
                    process.Dispose();
                    return null;
                }
                if (process.HasExited)
                {
                    process.Dispose();
                    return null;
                }
                return process;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The timeout is clamped to int.MaxValue milliseconds because WaitForExit takes an int; 90
        /// seconds becomes 90000. If waiting throws, HasExited decides, and if that also throws the
        /// process counts as exited.
        /// </summary>
        private static bool WaitForExit(Process process, TimeSpan timeout)
        {
            try
            {
                return process.WaitForExit((int)Math.Min(int.MaxValue, timeout.TotalMilliseconds));
            }
            catch
            {
                try { return process.HasExited; }
                catch { return true; }
            }
        }

        /// <summary>
        /// Swaps in the new DLL with retries. Each attempt copies the staged file to a hidden
        /// incoming file next to the target and hashes it. It then replaces the target while
        /// keeping a backup and hashes the result. An attempt that fails waits 250 ms, so 120
        /// attempts span about 30 seconds of sleep (119 × 250 ms). The GUID stamp keeps the
        /// incoming and backup names unique.
        /// </summary>
        private static void ReplaceTargetWithRollback(UpdateJob job)
        {
            string targetDir = Path.GetDirectoryName(job.TargetDll);
            if (string.IsNullOrWhiteSpace(targetDir))
            {
                throw new InvalidOperationException("目标插件目录无效。");
            }
            Directory.CreateDirectory(targetDir);

            string stamp = Guid.NewGuid().ToString("N");
            // The incoming file sits in the same directory as the target, so File.Replace works
            // within one volume.
            string incoming = Path.Combine(targetDir, "." + Path.GetFileName(job.TargetDll) + ".incoming-" + stamp);
            string backup = Path.Combine(targetDir, "." + Path.GetFileName(job.TargetDll) + ".backup-" + stamp);
            Exception lastError = null;

            for (int attempt = 1; attempt <= 120; attempt++)
            {
                try
                {
                    // Any incoming file left by an earlier attempt is removed before the copy.
                    TryDelete(incoming);
                    File.Copy(job.StagedDll, incoming, true);
                    string incomingSha = ComputeFileSha256(incoming);
                    if (!SameSha256(incomingSha, job.ExpectedSha256))
                    {
                        throw new IOException("复制到插件目录后的更新 DLL SHA-256 不一致。");
                    }

                    if (File.Exists(job.TargetDll))
                    {
                        // File.Replace needs the backup name to be free. The backup it writes is
                        // the source for RestoreBackup if a later check fails.
                        TryDelete(backup);
                        try
                        {
                            File.Replace(incoming, job.TargetDll, backup, true);
                        }
                        catch (PlatformNotSupportedException)
                        {
                            // The copy-based fallback also runs when File.Replace throws
                            // IOException, for example when the target is locked in a way Replace
                            // cannot handle. Any further failure reaches the outer catch and
                            // starts the next attempt.
                            FallbackReplace(incoming, job.TargetDll, backup);
                        }
                        catch (IOException)
                        {
                            FallbackReplace(incoming, job.TargetDll, backup);
                        }
                    }
                    else
                    {
                        // With no existing target there is nothing to back up, so the incoming
                        // file is simply moved into place.
                        File.Move(incoming, job.TargetDll);
                    }

                    string finalSha = ComputeFileSha256(job.TargetDll);
                    if (!SameSha256(finalSha, job.ExpectedSha256))
                    {
                        // A final hash mismatch puts the original back before throwing. The throw
                        // is then counted as a failed attempt and retried.
                        RestoreBackup(job.TargetDll, backup);
                        throw new IOException("替换完成后目标 DLL SHA-256 校验失败。actual=" + finalSha);
                    }

                    Logger.Write("Target replaced and verified. target=" + job.TargetDll);
                    // The backup and the staged download are deleted only after the target is
                    // verified, so a failed run still has both files.
                    TryDelete(backup);
                    TryDelete(job.StagedDll);
                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    Logger.Write("Replace attempt " + attempt.ToString(CultureInfo.InvariantCulture) + " failed: " + ex.Message);
                    TryDelete(incoming);
                    if (attempt < 120)
                    {
                        Thread.Sleep(250);
                    }
                }
            }

            // After all 120 attempts fail, the original is restored if a backup exists. The last
            // error becomes the inner exception.
            RestoreBackup(job.TargetDll, backup);
            throw new IOException("插件 DLL 在限定时间内无法完成替换。", lastError);
        }

        /// <summary>
        /// Replaces the target by copying. The target is first copied to the backup so rollback has
        /// a source, and then the incoming file is written over it. If the overwrite fails, the
        /// original is restored and the exception is rethrown. The incoming file is deleted only on
        /// success; otherwise the caller's catch removes it.
        /// </summary>
        private static void FallbackReplace(string incoming, string target, string backup)
        {
            File.Copy(target, backup, true);
            try
            {
                File.Copy(incoming, target, true);
                TryDelete(incoming);
            }
            catch
            {
                RestoreBackup(target, backup);
                throw;
            }
        }

        /// <summary>
        /// Does nothing when there is no backup, for example when the target did not exist before.
        /// Errors are only logged, so a failed rollback never hides the exception that triggered
        /// it.
        /// </summary>
        private static void RestoreBackup(string target, string backup)
        {
            try
            {
                if (!File.Exists(backup))
                {
                    return;
                }
                File.Copy(backup, target, true);
                Logger.Write("Original plugin restored from backup.");
            }
            catch (Exception ex)
            {
                Logger.Write("Rollback failed: " + ex);
            }
        }

        /// <summary>
        /// Writes three text files: the version file, the package hash file, and a .ver file next
        /// to the target DLL. ToVersion is optional in the job, so it may be empty and the file
        /// then holds only a newline.
        /// </summary>
        private static void WriteVersionFiles(UpdateJob job)
        {
            AtomicWriteText(job.SafeVersionFile, job.ToVersion + Environment.NewLine);
            AtomicWriteText(job.SafePackageShaFile, job.ExpectedSha256 + Environment.NewLine);
            AtomicWriteText(job.TargetDll + ".ver", job.ToVersion + Environment.NewLine);
        }

        /// <summary>
        /// Writes to a uniquely named temp file in the same folder and then swaps it in, so readers
        /// never see a half-written file. A blank path means the job did not ask for the file, so
        /// nothing is written. The text is UTF-8 without a byte-order mark.
        /// </summary>
        private static void AtomicWriteText(string path, string text)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            string parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, text ?? string.Empty, new UTF8Encoding(false));
            if (File.Exists(path))
            {
                try
                {
                    // If Replace fails, the file is copied over instead and the temp file is
                    // removed.
                    File.Replace(temp, path, null, true);
                }
                catch
                {
                    File.Copy(temp, path, true);
                    TryDelete(temp);
                }
            }
            else
            {
                File.Move(temp, path);
            }
        }

        private static void RestartHost(UpdateJob job)
        {
            StartHost(job);
            Logger.Write("Mission Planner restart requested.");
        }

        /// <summary>
        /// Relaunches the host only when the original is no longer running. After a
        /// TimeoutException from WaitForHostExit the original is still alive, so nothing is
        /// started.
        /// </summary>
        private static void RestartOriginalHostIfNeeded(UpdateJob job)
        {
            Process host = TryGetOriginalProcess(job);
            if (host != null)
            {
                host.Dispose();
                Logger.Write("Original Mission Planner is still running; no fallback restart needed.");
                return;
            }

            StartHost(job);
            Logger.Write("Mission Planner restarted after update failure.");
        }

        /// <summary>
        /// Launches the host executable directly, with no shell. The working directory defaults to
        /// the executable's own folder. The new Process is only checked for null and is not waited
        /// on.
        /// </summary>
        private static void StartHost(UpdateJob job)
        {
            if (!File.Exists(job.HostExe))
            {
                throw new FileNotFoundException("Mission Planner executable not found.", job.HostExe);
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = job.HostExe;
            startInfo.WorkingDirectory = string.IsNullOrWhiteSpace(job.HostWorkingDirectory)
                ? (Path.GetDirectoryName(job.HostExe) ?? string.Empty)
                : job.HostWorkingDirectory;
            startInfo.Arguments = BuildArgumentString(job.HostArguments);
            startInfo.UseShellExecute = false;

            Process started = Process.Start(startInfo);
            if (started == null)
            {
                throw new InvalidOperationException("Mission Planner 重启失败。");
            }
        }

        /// <summary>
        /// Joins the arguments with single spaces, quoting each one so the new process splits them
        /// back into the same list.
        /// </summary>
        private static string BuildArgumentString(IList<string> arguments)
        {
            if (arguments == null || arguments.Count == 0) return string.Empty;
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < arguments.Count; i++)
            {
                if (i > 0) builder.Append(' ');
                builder.Append(QuoteWindowsArgument(arguments[i]));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Quotes one argument using the Windows command-line parsing rules. Backslashes are
        /// literal unless they come before a quote. Before an embedded quote, 2n+1 backslashes are
        /// written. Before the closing quote, trailing backslashes are doubled. Example: C:\dir x\
        /// becomes "C:\dir x\\". An empty value becomes "" so it survives as an empty argument.
        /// </summary>
        private static string QuoteWindowsArgument(string value)
        {
            if (value == null || value.Length == 0) return "\"\"";
            bool needs = false;
            for (int i = 0; i < value.Length; i++)
            {
                if (char.IsWhiteSpace(value[i]) || value[i] == '"') { needs = true; break; }
            }
            // Values with no whitespace or quote need no quoting, even if they contain
            // backslashes.
            if (!needs) return value;
            StringBuilder builder = new StringBuilder();
            builder.Append('"');
            int backslashes = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // Backslashes are counted rather than written, because how many to emit depends on
                // the next character.
                if (c == '\\') { backslashes++; continue; }
                if (c == '"')
                {
                    builder.Append('\\', backslashes * 2 + 1);
                    builder.Append('"');
                    backslashes = 0;
                    continue;
                }
                if (backslashes > 0) { builder.Append('\\', backslashes); backslashes = 0; }
                builder.Append(c);
            }
            if (backslashes > 0) builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Creates the parent folder if needed and writes the current UTC time in the round-trip
        /// "O" format.
        /// </summary>
        private static void TouchReadyFile(string readyFile)
        {
            string dir = Path.GetDirectoryName(readyFile);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(readyFile, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), new UTF8Encoding(false));
        }

        /// <summary>
        /// Writes a single UpdateResult element whose attributes hold success, code, both versions,
        /// the message, and the UTC completion time. It writes to a temp file first and then
        /// deletes and moves. All errors are logged and swallowed, so the failure path in Main
        /// still goes on to the restart check.
        /// </summary>
        private static void WriteResult(UpdateJob job, bool success, string code, string message)
        {
            try
            {
                string dir = Path.GetDirectoryName(job.ResultFile);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);

                string temp = job.ResultFile + ".tmp-" + Guid.NewGuid().ToString("N");
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = new UTF8Encoding(false);
                settings.Indent = true;
                settings.NewLineChars = "\r\n";

                using (XmlWriter writer = XmlWriter.Create(temp, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("UpdateResult");
                    writer.WriteAttributeString("success", success ? "true" : "false");
                    writer.WriteAttributeString("code", code ?? string.Empty);
                    writer.WriteAttributeString("fromVersion", job.FromVersion ?? string.Empty);
                    writer.WriteAttributeString("toVersion", job.ToVersion ?? string.Empty);
                    writer.WriteAttributeString("message", message ?? string.Empty);
                    writer.WriteAttributeString("completedUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }

                if (File.Exists(job.ResultFile)) File.Delete(job.ResultFile);
                File.Move(temp, job.ResultFile);
            }
            catch (Exception ex)
            {
                Logger.Write("Writing result failed: " + ex);
            }
        }

        /// <summary>
        /// Returns 64 lower-case hex characters. FileShare.Read lets other readers keep the file
        /// open while it is hashed.
        /// </summary>
        private static string ComputeFileSha256(string path)
        {
            using (SHA256 hash = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return ToHex(hash.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Each byte becomes two lower-case hex digits; for example, 10 becomes "0a".
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                builder.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Trims both sides and ignores case, so an upper-case hash in the job matches the
        /// lower-case hash computed here. A blank value on either side never matches.
        /// </summary>
        private static bool SameSha256(string a, string b)
        {
            return !string.IsNullOrWhiteSpace(a) &&
                   !string.IsNullOrWhiteSpace(b) &&
                   string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts exactly 64 hex digits after trimming, in either case.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Trim().Length != 64) return false;
            string v = value.Trim();
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// Checks only the first two bytes for "MZ". ReadByte returns -1 at end of file, so an
        /// empty or one-byte file fails. The second byte is read only when the first one matched.
        /// </summary>
        private static bool LooksLikePortableExecutable(string path)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    return stream.ReadByte() == 'M' && stream.ReadByte() == 'Z';
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears attributes first because File.Delete fails on a read-only file. Every error is
        /// swallowed, so cleanup never interrupts the caller.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
                try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
                File.Delete(path);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A fixed dialog with no control box, so the user cannot close it while the update runs. Its
    /// three public methods can be called from any thread and post to the UI thread when needed.
    /// </summary>
    internal sealed class UpdateProgressForm : Form
    {
        private readonly Label _title;
        private readonly Label _status;
        private readonly ProgressBar _progress;

        internal UpdateProgressForm()
        {
            Text = "PELVOTOR 插件更新";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            Width = 560;
            Height = 190;
            TopMost = true;
            ShowInTaskbar = true;

            _title = new Label();
            _title.AutoSize = false;
            _title.Left = 24;
            _title.Top = 20;
            _title.Width = 500;
            _title.Height = 30;
            _title.Font = new System.Drawing.Font(System.Drawing.SystemFonts.MessageBoxFont, System.Drawing.FontStyle.Bold);
            _title.Text = "正在安装插件更新";

            _status = new Label();
            _status.AutoSize = false;
            _status.Left = 24;
            _status.Top = 58;
            _status.Width = 500;
            _status.Height = 42;
            _status.Text = "正在准备安装…";

            _progress = new ProgressBar();
            _progress.Left = 24;
            _progress.Top = 112;
            _progress.Width = 500;
            _progress.Height = 22;
            _progress.Minimum = 0;
            _progress.Maximum = 100;
            _progress.Value = 0;
            _progress.Style = ProgressBarStyle.Continuous;

            Controls.Add(_title);
            Controls.Add(_status);
            Controls.Add(_progress);
        }

        /// <summary>
        /// Calls from the worker thread are re-posted with BeginInvoke. If posting fails, for
        /// example because the form is closing, the update is dropped. The percent is clamped to
        /// 0–100 because ProgressBar.Value throws outside its range.
        /// </summary>
        internal void Report(int percent, string message)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action<int, string>(Report), percent, message); }
                catch { }
                return;
            }

            _progress.Value = Math.Max(_progress.Minimum, Math.Min(_progress.Maximum, percent));
            _status.Text = message ?? string.Empty;
        }

        /// <summary>
        /// Sets the bar to 100 only on success. On failure it stays at the last milestone reached.
        /// </summary>
        internal void Finish(bool success, string message)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action<bool, string>(Finish), success, message); }
                catch { }
                return;
            }

            if (success) _progress.Value = 100;
            _title.Text = success ? "更新完成" : "更新未完成";
            _status.Text = message ?? string.Empty;
        }

        /// <summary>
        /// Closing the form ends the Application.Run loop in Main, which lets Main return the exit
        /// code.
        /// </summary>
        internal void RequestClose()
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(RequestClose)); }
                catch { }
                return;
            }
            Close();
        }
    }

    /// <summary>
    /// Holds the fields read from the job file. They are filled once by Load and then only read by
    /// the update steps.
    /// </summary>
    internal sealed class UpdateJob
    {
        internal string PayloadKind;
        internal int ParentPid;
        internal long ParentStartUtcTicks;
        internal string StagedDll;
        internal string ExpectedSha256;
        internal string ExpectedSignerThumbprint;
        internal string TargetDll;
        internal string HostExe;
        internal string HostWorkingDirectory;
        internal string SafeVersionFile;
        internal string SafePackageShaFile;
        internal string ReadyFile;
        internal string ResultFile;
        internal string LogFile;
        internal string FromVersion;
        internal string ToVersion;
        internal readonly List<string> HostArguments = new List<string>();

        /// <summary>
        /// Parses the job file. Setting XmlResolver to null stops external entities and DTDs from
        /// being fetched. The root must be named UpdateJob. Required fields throw
        /// InvalidDataException when missing or blank; optional ones become empty strings.
        /// </summary>
        internal static UpdateJob Load(string path)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(path);

            XmlElement root = document.DocumentElement;
            if (root == null || root.Name != "UpdateJob")
            {
                throw new InvalidDataException("Invalid update job.");
            }

            UpdateJob job = new UpdateJob();
            job.PayloadKind = ReadRequired(root, "PayloadKind");
            job.ParentPid = ReadInt(root, "ParentPid");
            job.ParentStartUtcTicks = ReadLong(root, "ParentStartUtcTicks");
            job.StagedDll = ReadRequired(root, "StagedDll");
            job.ExpectedSha256 = ReadRequired(root, "ExpectedSha256");
            job.ExpectedSignerThumbprint = ReadOptional(root, "ExpectedSignerThumbprint");
            job.TargetDll = ReadRequired(root, "TargetDll");
            job.HostExe = ReadRequired(root, "HostExe");
            job.HostWorkingDirectory = ReadRequired(root, "HostWorkingDirectory");
            job.SafeVersionFile = ReadRequired(root, "SafeVersionFile");
            job.SafePackageShaFile = ReadRequired(root, "SafePackageShaFile");
            job.ReadyFile = ReadRequired(root, "ReadyFile");
            job.ResultFile = ReadRequired(root, "ResultFile");
            job.LogFile = ReadRequired(root, "LogFile");
            job.FromVersion = ReadOptional(root, "FromVersion");
            job.ToVersion = ReadOptional(root, "ToVersion");

            // Only child elements named Arg are collected, in document order; other children are
            // ignored.
            XmlNode args = root.SelectSingleNode("HostArguments");
            if (args != null)
            {
                foreach (XmlNode node in args.ChildNodes)
                {
                    if (node.Name == "Arg") job.HostArguments.Add(node.InnerText ?? string.Empty);
                }
            }
            return job;
        }

        private static string ReadRequired(XmlElement root, string name)
        {
            string value = ReadOptional(root, name);
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("Missing " + name + ".");
            return value;
        }

        /// <summary>
        /// The name is an XPath relative to the root, so only the first matching child element is
        /// read.
        /// </summary>
        private static string ReadOptional(XmlElement root, string name)
        {
            XmlNode node = root.SelectSingleNode(name);
            return node == null ? string.Empty : (node.InnerText ?? string.Empty);
        }

        /// <summary>
        /// Parses with the invariant culture. NumberStyles.Integer allows surrounding whitespace
        /// and a leading sign, so " 1234 " parses as 1234.
        /// </summary>
        private static int ReadInt(XmlElement root, string name)
        {
            int value;
            if (!int.TryParse(ReadRequired(root, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                throw new InvalidDataException("Invalid " + name + ".");
            }
            return value;
        }

        private static long ReadLong(XmlElement root, string name)
        {
            long value;
            if (!long.TryParse(ReadRequired(root, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                throw new InvalidDataException("Invalid " + name + ".");
            }
            return value;
        }
    }

    /// <summary>
    /// Checks a file's Authenticode signature through WinVerifyTrust and then compares the signing
    /// certificate's thumbprint with an expected value.
    /// </summary>
    internal static class AuthenticodeVerifier
    {
        /// <summary>
        /// This is the generic Authenticode policy action. The constants below select no UI, no
        /// revocation check, a file subject, no kept state, and the safer flag.
        /// </summary>
        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WtdUiNone = 2;
        private const uint WtdRevokeNone = 0;
        private const uint WtdChoiceFile = 1;
        private const uint WtdStateActionIgnore = 0;
        private const uint WtdProvFlagsSafer = 0x00000100;

        [System.Runtime.InteropServices.DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// The sequential layout must match the native WINTRUST_FILE_INFO field order. cbStruct is
        /// set to the marshaled size.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            internal uint cbStruct;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
            internal string pcwszFilePath;
            internal IntPtr hFile;
            internal IntPtr pgKnownSubject;

            internal WinTrustFileInfo(string filePath)
            {
                cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(WinTrustFileInfo));
                pcwszFilePath = filePath;
                hFile = IntPtr.Zero;
                pgKnownSubject = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Mirrors the native WINTRUST_DATA layout. Fields not set in TryVerify stay zero.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct WinTrustData
        {
            internal uint cbStruct;
            internal IntPtr pPolicyCallbackData;
            internal IntPtr pSIPClientData;
            internal uint dwUIChoice;
            internal uint fdwRevocationChecks;
            internal uint dwUnionChoice;
            internal IntPtr pInfoStruct;
            internal uint dwStateAction;
            internal IntPtr hWVTStateData;
            internal IntPtr pwszURLReference;
            internal uint dwProvFlags;
            internal uint dwUIContext;
            internal IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Returns false with a reason rather than throwing. WinTrustData holds a pointer to the
        /// file info, so that struct is marshaled into unmanaged memory; the finally block frees
        /// the marshaled path string and the block. A zero result means Windows trusts the
        /// signature. Only then is the signer certificate read and its thumbprint compared.
        /// </summary>
        internal static bool TryVerify(string filePath, string expectedThumbprint, out string signerThumbprint, out string reason)
        {
            signerThumbprint = string.Empty;
            reason = null;
            IntPtr pFile = IntPtr.Zero;
            try
            {
                WinTrustFileInfo fileInfo = new WinTrustFileInfo(filePath);
                pFile = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(WinTrustFileInfo)));
                System.Runtime.InteropServices.Marshal.StructureToPtr(fileInfo, pFile, false);

                WinTrustData trustData = new WinTrustData();
                trustData.cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(WinTrustData));
                trustData.dwUIChoice = WtdUiNone;
                trustData.fdwRevocationChecks = WtdRevokeNone;
                trustData.dwUnionChoice = WtdChoiceFile;
                trustData.pInfoStruct = pFile;
                // With the ignore state action no state handle is created, so no second close call
                // is needed.
                trustData.dwStateAction = WtdStateActionIgnore;
                trustData.dwProvFlags = WtdProvFlagsSafer;

                Guid action = WinTrustActionGenericVerifyV2;
                int result = WinVerifyTrust(IntPtr.Zero, ref action, ref trustData);
                if (result != 0)
                {
                    // A non-zero result is shown as eight hex digits; for example, -1 appears as
                    // FFFFFFFF.
                    reason = "更新 DLL Authenticode 数字签名未通过 Windows 信任验证（0x" + result.ToString("X8") + "）。";
                    return false;
                }

                using (System.Security.Cryptography.X509Certificates.X509Certificate certificate =
                       System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(filePath))
                using (System.Security.Cryptography.X509Certificates.X509Certificate2 certificate2 =
                       new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate))
                {
                    signerThumbprint = NormalizeThumbprint(certificate2.Thumbprint);
                    string expected = NormalizeThumbprint(expectedThumbprint);
                    // If the expected value normalizes to empty, the thumbprint match is skipped
                    // and only the Windows trust result decides.
                    if (!string.IsNullOrWhiteSpace(expected) &&
                        !string.Equals(expected, signerThumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "更新 DLL 签名证书不是当前客户端固定的官方发布证书。";
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                reason = "更新 DLL 数字签名验证失败：" + ex.Message;
                return false;
            }
            finally
            {
                if (pFile != IntPtr.Zero)
                {
                    try { System.Runtime.InteropServices.Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo)); }
                    catch { }
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pFile);
                }
            }
        }

        /// <summary>
        /// Keeps only the hex digits, upper-cased, so separators and spaces do not affect the
        /// match. Example: "ab:cd 12" becomes "ABCD12".
        /// </summary>
        private static string NormalizeThumbprint(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))
                {
                    builder.Append(char.ToUpperInvariant(c));
                }
            }
            return builder.ToString();
        }
    }
}
