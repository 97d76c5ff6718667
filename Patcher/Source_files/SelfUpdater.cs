/*
 * Updates the patcher's own executable using two processes. Begin, on a background worker, fetches
 * and validates a small release descriptor and downloads a differing executable into the
 * .r2-patcher-update staging folder. Schedule then writes a job manifest, copies the running
 * executable as helper.exe and starts it before the application exits. The helper runs ApplyJob,
 * which validates the job before and after waiting for the parent to exit, swaps the file in with
 * File.Replace keeping a backup, verifies and restarts it, and rolls back on failure.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Patcher.Source_files
{
    internal static class SelfUpdater
    {
        /// <summary>
        /// This is the revision of this build. A descriptor with a lower revision never triggers a
        /// download.
        /// </summary>
        internal const long BuildRevision = 2026100703L;
        internal const string DescriptorName = "patcher-release.json";
        /// <summary>
        /// Shared by descriptor parsing, manifest writing and manifest reading. The 8192-character
        /// limit caps any JSON it deserializes.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8192 };
        /// <summary>
        /// Set by Cancel on the UI thread and read by the worker during and after the download,
        /// hence volatile.
        /// </summary>
        private static volatile bool cancelled;
        internal static bool IsBusy { get; private set; }

        /// <summary>
        /// Compares full paths case-insensitively, so relative paths and casing differences still
        /// match the running executable.
        /// </summary>
        internal static bool IsOwnImage(string path)
        {
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shape of patcher-release.json. The lowercase property names are the JSON keys the
        /// serializer binds.
        /// </summary>
        internal sealed class Release
        {
            public string kind { get; set; }
            public int protocol { get; set; }
            public long revision { get; set; }
            public string file { get; set; }
            public string sha256 { get; set; }
            public long bytes { get; set; }
        }

        /// <summary>
        /// Rejects text over 4096 characters before parsing. It then requires kind r2-patcher,
        /// protocol 1, a positive revision, file exactly Patcher.exe, a 64-digit lowercase hex
        /// SHA-256, and a size between 65,536 and 20,971,520 bytes. Any mismatch throws, which
        /// Begin reports as a failed check.
        /// </summary>
        internal static Release ParseRelease(string text)
        {
            if (text == null || text.Length > 4096)
            {
                throw new InvalidDataException("Invalid patcher descriptor size.");
            }
            Release release = Json.Deserialize<Release>(text);
            if (release == null
                || release.kind != "r2-patcher"
                || release.protocol != 1
                || release.revision < 1L
                || release.file != "Patcher.exe"
                || !ValidHash(release.sha256)
                || release.bytes < 65536L
                || release.bytes > 20971520L)
            {
                throw new InvalidDataException("Invalid patcher release descriptor.");
            }
            return release;
        }

        /// <summary>
        /// Requires exactly 64 lowercase hex digits. The \A and \z anchors cover the whole string,
        /// so a trailing newline does not pass.
        /// </summary>
        private static bool ValidHash(string s) { return s != null && Regex.IsMatch(s, @"\A[a-f0-9]{64}\z"); }

        /// <summary>
        /// Downloads the descriptor without following redirects and bypassing caches, reading it in
        /// 1 KiB chunks.
        /// </summary>
        private static string ReadDescriptor()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Common.GetSafeDownloadUri(DescriptorName));
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            request.AllowAutoRedirect = false;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream memory = new MemoryStream())
            {
                // With redirects off, a 3xx reply reaches this check and throws here.
                if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new IOException("Patcher descriptor HTTP failure.");
                byte[] chunk = new byte[1024];
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    memory.Write(chunk, 0, read);
                    // Checked after each write, so at most one chunk past the 4096-byte limit is
                    // buffered before throwing.
                    if (memory.Length > 4096L) throw new InvalidDataException("Patcher descriptor too large.");
                }
                return Encoding.UTF8.GetString(memory.ToArray());
            }
        }

        /// <summary>
        /// Must be called on the UI thread, with continueClientUpdate as the next step of normal
        /// patching. That continuation runs when no update is needed or the check fails, while a
        /// scheduled update exits the application instead. IsBusy stays true until the worker
        /// completes.
        /// </summary>
        internal static void Begin(pForm form, Action continueClientUpdate)
        {
            cancelled = false;
            IsBusy = true;
            Common.ChangeStatus("SELF_CHECK");
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                Release release = ParseRelease(ReadDescriptor());
                string target = Application.ExecutablePath;
                // Nothing is updated when the published revision is older than this build or the
                // running file already has the published hash. Returning here leaves e.Result
                // null, which the completion handler treats as "continue". An equal revision with
                // a different hash still updates.
                if (release.revision < BuildRevision || string.Equals(Common.ComputeSha256(target), release.sha256, StringComparison.OrdinalIgnoreCase)) return;
                string staging = Path.Combine(Globals.BaseDirectory, ".r2-patcher-update");
                EnsureOrdinaryDirectory(staging);
                // Naming the staged file by its hash lets a complete earlier download be reused.
                // The side files next to it are checked for reparse points as well.
                string file = Path.Combine(staging, "download-" + release.sha256 + ".exe");
                EnsureNotReparse(file); EnsureNotReparse(file + ".download"); EnsureNotReparse(file + ".download.sha256");
                Globals.PatchFile stagedFile = new Globals.PatchFile { RelativeName = "Patcher.exe", FullName = file, Sha256 = release.sha256, Size = release.bytes };
                // The download is skipped only when the staged file already has the exact expected
                // size and hash.
                if (!File.Exists(file) || new FileInfo(file).Length != release.bytes || Common.ComputeSha256(file) != release.sha256)
                {
                    // Progress is bytes received times 100 divided by the expected size, computed
                    // in long before the int cast. For example, 5,242,880 of 10,485,760 bytes
                    // reports 50.
                    FileDownloader.ResumeDownload(stagedFile, Common.GetSafeDownloadUri("Patcher.exe"), delegate { return cancelled; }, delegate(long count) { ((BackgroundWorker)sender).ReportProgress((int)((count * 100L) / release.bytes)); });
                    FileDownloader.ReplaceDownloadedFile(file + ".download", file);
                }
                // A cancel during the download must not schedule anything.
                if (cancelled) throw new OperationCanceledException();
                // The non-null manifest path tells the completion handler to exit the application.
                e.Result = Schedule(target, file, release.sha256, release.bytes, Process.GetCurrentProcess(), false);
            };
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e) { Common.ChangeStatus("SELF_DOWNLOAD"); Common.UpdateCompleteProgress(e.ProgressPercentage); };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                // Runs on the thread that started the worker. A cancelled run or a closed form
                // gets no message and no continuation.
                worker.Dispose(); IsBusy = false;
                if (cancelled || form.IsDisposed) return;
                if (e.Error != null)
                {
                    // Failures are logged and shown but never block the client update, which
                    // continues after the message box closes.
                    Log(Globals.BaseDirectory, "check_failed", e.Error.GetType().Name + ": " + e.Error.Message);
                    MessageBox.Show(Texts.GetText("SELF_ERROR"), "R2 Patcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    continueClientUpdate();
                }
                else if (e.Result != null)
                {
                    // Exiting lets the helper's wait on this process finish.
                    Common.ChangeStatus("SELF_RESTART"); Application.Exit();
                }
                else
                {
                    continueClientUpdate();
                }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Also stops any active download so the application can close.
        /// </summary>
        internal static void Cancel() { cancelled = true; FileDownloader.CancelForExit(); }

        /// <summary>
        /// Creates a fresh job folder job-&lt;32 hex&gt; and writes a manifest with paths, both
        /// hashes, the size, the parent's PID and start time, and the UI language. It then launches
        /// a verified copy of the running executable from that folder. The manifest's SHA-256 goes
        /// on the command line so the helper can detect any change to job.json. With testRestart,
        /// the helper later starts the new executable hidden with --self-test.
        /// </summary>
        internal static string Schedule(string target, string source, string newHash, long bytes, Process parent, bool testRestart)
        {
            string root = Path.GetDirectoryName(Path.GetFullPath(target));
            EnsureOrdinaryDirectory(Path.Combine(root, ".r2-patcher-update"));
            string job = Path.Combine(root, ".r2-patcher-update", "job-" + Guid.NewGuid().ToString("N"));
            EnsureOrdinaryDirectory(job);
            Job manifest = new Job
            {
                root = root, target = Path.GetFullPath(target), source = Path.GetFullPath(source), oldHash = Common.ComputeSha256(target), newHash = newHash, bytes = bytes,
                parentPid = parent.Id, parentStarted = parent.StartTime.ToUniversalTime().Ticks, language = Texts.CurrentLanguage == PatcherLanguage.English ? "en" : "hu", testRestart = testRestart
            };
            string manifestPath = Path.Combine(job, "job.json");
            // Written as UTF-8 without a BOM, so the hash passed below covers exactly the
            // serialized JSON.
            File.WriteAllText(manifestPath, Json.Serialize(manifest), new UTF8Encoding(false));
            string helper = Path.Combine(job, "helper.exe");
            // The helper runs from a copy because the target itself gets replaced. Overwrite is
            // false because the GUID folder is new.
            File.Copy(Application.ExecutablePath, helper, false);
            if (Common.ComputeSha256(helper) != Common.ComputeSha256(Application.ExecutablePath)) throw new IOException("Helper copy verification failed.");
            Process helperProcess = Process.Start(new ProcessStartInfo
            {
                FileName = helper, Arguments = "--r2-apply-self-update " + Quote(manifestPath) + " " + Common.ComputeSha256(manifestPath),
                WorkingDirectory = job, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
            });
            if (helperProcess == null) throw new IOException("Patcher update helper could not start.");
            helperProcess.Dispose();
            return manifestPath;
        }

        /// <summary>
        /// Wraps a path in double quotes for the argument string. A path containing a quote cannot
        /// be quoted this way, so it is refused.
        /// </summary>
        internal static string Quote(string path) { if (path.Contains("\"")) throw new InvalidDataException("Invalid path."); return "\"" + path + "\""; }
        /// <summary>
        /// Throws when an existing file or directory is a reparse point, such as a symbolic link or
        /// junction. A missing path passes.
        /// </summary>
        internal static void EnsureNotReparse(string path) { if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse point rejected in patcher update path."); }
        /// <summary>
        /// Checks before and after creation, so a folder that became a reparse point in between is
        /// still rejected.
        /// </summary>
        private static void EnsureOrdinaryDirectory(string path) { EnsureNotReparse(path); Directory.CreateDirectory(path); EnsureNotReparse(path); }

        /// <summary>
        /// Shape of job.json, written by Schedule and read back by ValidateJob.
        /// </summary>
        internal sealed class Job
        {
            public string root { get; set; }
            public string target { get; set; }
            public string source { get; set; }
            public string oldHash { get; set; }
            public string newHash { get; set; }
            public long bytes { get; set; }
            public int parentPid { get; set; }
            public long parentStarted { get; set; }
            public string language { get; set; }
            public bool testRestart { get; set; }
        }

        /// <summary>
        /// Requires the layout root\.r2-patcher-update\job-&lt;32 hex&gt;\job.json, with helperPath
        /// equal to helper.exe in that job folder. The manifest must be at most 8192 bytes and
        /// match expectedHash, and none of these paths may be reparse points. Its contents must
        /// name the same root and a target .exe directly in it. The source must be
        /// download-&lt;newHash&gt;.exe in staging, with valid hashes, a size in range, positive
        /// parent data, and language hu or en.
        /// </summary>
        internal static Job ValidateJob(string file, string expectedHash, string helperPath)
        {
            file = Path.GetFullPath(file); helperPath = Path.GetFullPath(helperPath);
            // These are derived from the manifest's location, not its contents, so the root it
            // records must agree with where it actually sits.
            string job = Path.GetDirectoryName(file), staging = Path.GetDirectoryName(job), root = Path.GetDirectoryName(staging);
            if (Path.GetFileName(file) != "job.json" || !Regex.IsMatch(Path.GetFileName(job), @"\Ajob-[a-f0-9]{32}\z")
                || Path.GetFileName(staging) != ".r2-patcher-update" || helperPath != Path.Combine(job, "helper.exe")
                || !ValidHash(expectedHash) || new FileInfo(file).Length > 8192 || Common.ComputeSha256(file) != expectedHash)
            {
                throw new InvalidDataException("Untrusted update job.");
            }
            EnsureNotReparse(staging); EnsureNotReparse(job); EnsureNotReparse(file); EnsureNotReparse(helperPath);
            Job manifest = Json.Deserialize<Job>(File.ReadAllText(file));
            if (manifest == null || !string.Equals(manifest.root, root, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(manifest.target)), root, StringComparison.OrdinalIgnoreCase)
                || !Regex.IsMatch(Path.GetFileName(manifest.target), @"\A[^\\/:*?""<>|]+\.exe\z", RegexOptions.IgnoreCase)
                || manifest.source != Path.Combine(staging, "download-" + manifest.newHash + ".exe")
                || !ValidHash(manifest.oldHash) || !ValidHash(manifest.newHash) || manifest.bytes < 65536L || manifest.bytes > 20971520L
                || manifest.parentPid < 1 || manifest.parentStarted < 1L || (manifest.language != "hu" && manifest.language != "en"))
            {
                throw new InvalidDataException("Unsafe update job paths or values.");
            }
            EnsureNotReparse(manifest.target); EnsureNotReparse(manifest.source);
            return manifest;
        }

        /// <summary>
        /// Entry point of the helper process. It returns 0 once the new executable is installed and
        /// started, and 1 on any failure.
        /// </summary>
        internal static int ApplyJob(string file, string expectedHash)
        {
            Job manifest = null; string backup = null; bool installed = false;
            try
            {
                manifest = ValidateJob(file, expectedHash, Application.ExecutablePath);
                // GetProcessById throws ArgumentException when no process has that ID, which
                // counts as the parent having exited. A live PID with a different start time
                // belongs to another process, so the job stops. The wait is bounded at two
                // minutes, and on timeout no files are replaced.
                try
                {
                    using (Process parent = Process.GetProcessById(manifest.parentPid))
                    {
                        if (parent.StartTime.ToUniversalTime().Ticks != manifest.parentStarted) throw new IOException("Parent PID was reused.");
                        if (!parent.WaitForExit(120000)) throw new IOException("Patcher did not exit. No files replaced.");
                    }
                }
                catch (ArgumentException) { }
                // Validated again because the files could have changed during the wait.
                manifest = ValidateJob(file, expectedHash, Application.ExecutablePath);
                // The target must still have the old hash, so a patcher that changed meanwhile is
                // left alone. The source must match both the expected size and the new hash.
                if (Common.ComputeSha256(manifest.target) != manifest.oldHash || new FileInfo(manifest.source).Length != manifest.bytes || Common.ComputeSha256(manifest.source) != manifest.newHash)
                    throw new IOException("Patcher changed or staged download failed verification.");
                backup = Path.Combine(Path.GetDirectoryName(file), "previous.exe"); EnsureNotReparse(backup);
                // An existing previous.exe is never overwritten.
                if (File.Exists(backup)) throw new IOException("Existing update backup preserved.");
                Exception last = null;
                // Retries up to 20 times, 250 ms apart (about five seconds), because the exited
                // process may still hold the file. Only IOException and
                // UnauthorizedAccessException are retried.
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    try { File.Replace(manifest.source, manifest.target, backup, true); installed = true; last = null; break; }
                    catch (IOException ex) { last = ex; Thread.Sleep(250); }
                    catch (UnauthorizedAccessException ex) { last = ex; Thread.Sleep(250); }
                }
                if (last != null) throw last;
                // The old executable now sits in previous.exe, and a mismatch here triggers the
                // rollback below.
                if (Common.ComputeSha256(manifest.target) != manifest.newHash) throw new IOException("Installed patcher hash mismatch.");
                // Normal restarts pass the saved language as --lang=hu or --lang=en, with the root
                // as the working directory.
                Process next = Process.Start(new ProcessStartInfo { FileName = manifest.target, Arguments = manifest.testRestart ? "--self-test" : "--lang=" + manifest.language, WorkingDirectory = manifest.root, UseShellExecute = false, CreateNoWindow = manifest.testRestart, WindowStyle = manifest.testRestart ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal });
                if (next == null) throw new IOException("Updated patcher failed to start.");
                next.Dispose();
                Log(manifest.root, "installed", manifest.newHash + " " + Path.GetFileName(manifest.target));
                return 0;
            }
            catch (Exception ex)
            {
                // Rolls back only when File.Replace succeeded: the backup goes back over the
                // target and the rejected new file is kept as failed-new.exe in the job folder.
                // Without a manifest there is no root to log to.
                if (manifest != null && installed && backup != null && File.Exists(backup)) { try { File.Replace(backup, manifest.target, Path.Combine(Path.GetDirectoryName(file), "failed-new.exe"), true); } catch (Exception rex) { Log(manifest.root, "rollback_failed", rex.GetType().Name); } }
                if (manifest != null) Log(manifest.root, "apply_failed", ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Appends one UTC ISO 8601 line per event. Any failure, including a log file that is a
        /// reparse point, is swallowed so logging never changes the outcome.
        /// </summary>
        private static void Log(string root, string action, string detail)
        {
            try { string log = Path.Combine(root, "r2-patcher-update.log"); EnsureNotReparse(log); File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " " + action + " " + detail + Environment.NewLine, Encoding.UTF8); }
            catch { }
        }
    }
}
