/*
 * Downloads each entry of Globals.OutdatedFiles in turn into a resumable partial file and swaps it
 * in once its SHA-256 matches. DownloadNext runs one BackgroundWorker per file. The worker's
 * completion handler either moves to the next index or leaves the downloader paused on the same
 * file, so the file can be retried. Pausing and exiting both set a flag and abort the in-flight
 * HttpWebRequest held under gate, which ResumeDownload turns into OperationCanceledException.
 * ResumeDownload fetches in ranged chunks, keeps a sidecar recording which hash and size the
 * partial data belongs to, and retries transport errors with growing waits.
 */
using Patcher.Controls;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace Patcher.Source_files
{
    internal static class FileDownloader
    {
        /// <summary>
        /// Restarted for each file; its elapsed time is the denominator of the displayed speed.
        /// </summary>
        static readonly Stopwatch clock = new Stopwatch();
        static int currentIndex;
        /// <summary>
        /// Bytes of files already finished in this run, added to Globals.CompleteSize for overall
        /// progress.
        /// </summary>
        static long completedDownloadBytes;
        /// <summary>
        /// The length the partial file had when ResumeDownload started on it, or 0 once the file
        /// starts over, so the speed counts only the bytes of this session.
        /// </summary>
        static long resumedBytes;
        static BackgroundWorker worker;
        static readonly object gate = new object();
        /// <summary>
        /// The request currently in flight, set and cleared under gate so another thread can abort
        /// it.
        /// </summary>
        static HttpWebRequest request;
        static volatile bool pauseRequested, stoppingForExit;
        public static bool IsPaused { get; private set; }
        public static bool IsPausePending { get { return pauseRequested; } }
        /// <summary>
        /// Stays true while paused even though no worker exists, so Resume remains available.
        /// </summary>
        public static bool IsActive { get { return !stoppingForExit && (IsPaused || worker != null); } }
        /// <summary>
        /// False while a pause is pending, so a second toggle cannot act before the worker has
        /// stopped.
        /// </summary>
        public static bool CanTogglePause { get { return IsActive && !pauseRequested; } }
        public static void TogglePause()
        {
            if (!CanTogglePause) return;
            if (IsPaused)
            {
                IsPaused = false;
                Common.ChangeStatus("RESUMING");
                // Resume restarts the same index, and ResumeDownload picks up from the partial
                // file's current length.
                DownloadNext();
            }
            else
            {
                pauseRequested = true;
                Common.ChangeStatus("PAUSING");
                // Aborting makes the blocked request fail. ResumeDownload then sees pauseRequested
                // and throws OperationCanceledException, which the completion handler turns into
                // the paused state.
                AbortRequest();
            }
        }
        static void AbortRequest()
        {
            lock (gate) { if (request != null) request.Abort(); }
        }
        public static void CancelForExit()
        {
            // This flag is checked by DownloadNext and by the worker handlers, so no further file
            // is started and no status is written after this.
            stoppingForExit = true;
            pauseRequested = false;
            IsPaused = false;
            AbortRequest();
        }
        public static void Begin()
        {
            // Expects Globals.OutdatedFiles, Globals.FullSize and Globals.CompleteSize to be
            // filled in before the call.
            currentIndex = 0;
            completedDownloadBytes = 0;
            pauseRequested = false;
            stoppingForExit = false;
            IsPaused = false;
            DownloadNext();
        }
        static void DownloadNext()
        {
            if (stoppingForExit) return;
            if (currentIndex >= Globals.OutdatedFiles.Count)
            {
                // An empty list means nothing had to be downloaded, which gets its own status
                // text.
                Common.ChangeStatus(Globals.OutdatedFiles.Count == 0 ? "CHECKCOMPLETE" : "DOWNLOADCOMPLETE");
                Common.UpdateCompleteProgress(100);
                Common.UpdateCurrentProgress(100, 0);
                Common.UpdateTransferDetails(Globals.FullSize, Globals.FullSize, 0);
                Common.EnableStart();
                return;
            }

            var currentFile = Globals.OutdatedFiles[currentIndex];
            // This runs before the worker starts, so a folder that cannot be written throws to the
            // caller of DownloadNext.
            Common.EnsureDirectoryWritable(Path.GetDirectoryName(currentFile.FullName));
            worker = new BackgroundWorker { WorkerReportsProgress = true };

            worker.DoWork += (sender, e) =>
            {
                try
                {
                    clock.Restart();
                    // Progress is reported as the byte count in UserState, and the percentage
                    // argument is unused. When the worker is created on the UI thread,
                    // ProgressChanged and RunWorkerCompleted run there.
                    ResumeDownload(currentFile, Common.GetSafeDownloadUri(currentFile.RelativeName),
                        () => pauseRequested || stoppingForExit, bytes => ((BackgroundWorker)sender).ReportProgress(0, bytes));
                }
                catch (OperationCanceledException) { e.Cancel = true; }
            };

            worker.ProgressChanged += (sender, e) =>
            {
                // Late reports are dropped so they do not overwrite the pausing status.
                if (stoppingForExit || pauseRequested) return;
                long bytesThisFile = (long)e.UserState;
                long totalDownloadedBytes = Globals.CompleteSize + completedDownloadBytes + bytesThisFile;
                // Counts only bytes fetched in this session, in KB/s, with elapsed time floored at
                // 0.01 s. Example: 3145728 bytes on file, 1048576 resumed and 2 s elapsed gives
                // 2097152 / 2 / 1024 = 1024 KB/s.
                double currentSpeed = (bytesThisFile - resumedBytes) / Math.Max(0.01, clock.Elapsed.TotalSeconds) / 1024.0;
                Common.ChangeStatus("DOWNLOADFILE", currentFile.RelativeName,
                    Computer.ComputeDownloadSize(bytesThisFile).ToString("0.00") + " MB ",
                    Computer.ComputeDownloadSize(currentFile.Size).ToString("0.00") + " MB");
                Common.UpdateCompleteProgress(Computer.Compute(totalDownloadedBytes));
                Common.UpdateCurrentProgress(currentFile.Size == 0 ? 100 : bytesThisFile * 100 / currentFile.Size, currentSpeed);
                Common.UpdateTransferDetails(totalDownloadedBytes, Globals.FullSize, currentSpeed);
            };

            worker.RunWorkerCompleted += (sender, e) =>
            {
                clock.Stop();
                ((BackgroundWorker)sender).Dispose();
                worker = null;
                // On exit nothing is touched, and the partial file and its sidecar stay on disk.
                if (stoppingForExit) return;
                if (e.Cancelled && pauseRequested)
                {
                    pauseRequested = false; IsPaused = true; Common.ChangeStatus("PAUSED");
                    return;
                }
                // Errors also leave the downloader paused on the same file. Resume retries it,
                // keeping the partial data. A pause requested just before the error is cleared too,
                // so Resume stays available.
                if (e.Error != null || e.Cancelled)
                {
                    pauseRequested = false; IsPaused = true;
                    Common.ChangeStatus("PAUSED");
                    MessageBox.Show(Texts.GetText("DOWNLOADERROR", currentFile.RelativeName,
                        e.Error == null ? "Megszakítva" : Common.GetDetailedExceptionMessage(e.Error)) + "\n\nA részleges letöltés megmaradt. A folytatás gombbal újrapróbálható.", "Patcher");
                }
                else
                {
                    // A failed replace also pauses on this file. The complete .download file keeps
                    // its sidecar, so on resume it is rehashed and the replace is tried again.
                    try { ReplaceDownloadedFile(currentFile.FullName + ".download", currentFile.FullName); }
                    catch (Exception ex) { pauseRequested = false; IsPaused = true; Common.ChangeStatus("PAUSED"); MessageBox.Show(ex.Message, "Patcher"); return; }
                    TryDelete(currentFile.FullName + ".download.sha256");
                    completedDownloadBytes += currentFile.Size;
                    currentIndex++;
                    DownloadNext();
                }
            };

            worker.RunWorkerAsync();
        }

        internal static void ResumeDownload(Globals.PatchFile file, Uri uri, Func<bool> cancel, Action<long> progress)
        {
            // The sidecar holds "hash|size". If the sidecar is missing or differs from the current
            // entry, or the partial file is missing or longer than expected, the partial file is
            // truncated and the sidecar rewritten. This way, data fetched for a different hash or
            // size is never resumed.
            string part = file.FullName + ".download", meta = part + ".sha256";
            string expected = file.Sha256 + "|" + file.Size;
            if (!File.Exists(meta) || File.ReadAllText(meta) != expected || !File.Exists(part) || new FileInfo(part).Length > file.Size)
            {
                using (new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.Read)) { }
                File.WriteAllText(meta, expected);
            }
            resumedBytes = new FileInfo(part).Length;
            int transportAttempt = 0, integrityAttempt = 0;
            long lastProgressTicks = 0;
            while (true)
            {
                if (cancel()) throw new OperationCanceledException();
                long start = new FileInfo(part).Length;
                // A complete partial file is hashed. A mismatch discards it and downloads once
                // more from zero, and a second mismatch throws InvalidDataException.
                if (start == file.Size)
                {
                    if (string.Equals(Common.ComputeSha256(part), file.Sha256, StringComparison.OrdinalIgnoreCase)) return;
                    if (++integrityAttempt > 1) throw new InvalidDataException("SHA-256 ellenőrzési hiba: " + file.RelativeName);
                    using (new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.Read)) { }
                    resumedBytes = 0;
                    continue;
                }
                var req = (HttpWebRequest)WebRequest.Create(uri);
                req.Timeout = 60000; req.ReadWriteTimeout = 45000; req.UserAgent = "PriviVex-Patcher/2.0"; req.AutomaticDecompression = DecompressionMethods.None;
                req.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
                // Chunks are at most 8 MiB. Example: size 20971520 and start 16777216 request
                // bytes 16777216-20971519.
                req.AddRange(start, Math.Min(file.Size - 1, start + 8388608 - 1));
                // Checking cancel inside the lock covers a pause that arrived before this request
                // was registered, which AbortRequest could not have aborted.
                lock (gate) { request = req; if (cancel()) req.Abort(); }
                try
                {
                    using (var response = (HttpWebResponse)req.GetResponse())
                    {
                        long write = start, end;
                        // A 206 response must carry a Content-Range starting at start. A 200
                        // response means the server sent the whole file, so the partial file is
                        // rewritten from zero and the session count reset.
                        if (response.StatusCode == HttpStatusCode.PartialContent) end = ValidateRange(response.Headers["Content-Range"], start, file.Size);
                        else if (response.StatusCode == HttpStatusCode.OK) { write = 0; end = file.Size - 1; resumedBytes = 0; }
                        else throw new WebException("HTTP " + (int)response.StatusCode);
                        using (var input = response.GetResponseStream())
                        using (var output = new FileStream(part, write == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.Read))
                        {
                            byte[] buffer = new byte[262144]; int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                if (cancel()) throw new OperationCanceledException();
                                // Data past the validated end is rejected instead of written.
                                if (write + read > end + 1) throw new InvalidDataException("Túl nagy HTTP válasz.");
                                output.Write(buffer, 0, read); write += read;
                                // TickCount is masked to a non-negative value, and progress is
                                // reported at most about every 200 ms.
                                long ticks = Environment.TickCount & int.MaxValue;
                                if (Math.Abs(ticks - lastProgressTicks) >= 200) { progress(write); lastProgressTicks = ticks; }
                            }
                            output.Flush(true);
                        }
                        // A short body raises IOException, which is retried; the next pass resumes
                        // from the new file length.
                        if (write != end + 1) throw new IOException("Hiányos HTTP válasz; folytatás új kapcsolaton.");
                        transportAttempt = 0; progress(write);
                    }
                }
                catch (Exception ex)
                {
                    if (cancel()) throw new OperationCanceledException();
                    // Only WebException and IOException are retried. InvalidDataException and
                    // other exceptions propagate, as does the sixth consecutive transport failure.
                    if (!(ex is WebException || ex is IOException)) throw;
                    if (++transportAttempt > 5) throw;
                    // Waits in 100 ms slices so cancel is still checked. The waits are 1, 2, 4 and
                    // 8 seconds for attempts one to four, capped at 10 seconds from attempt five.
                    for (int i = 0; i < Math.Min(100, 5 * (1 << transportAttempt)); i++) { if (cancel()) throw new OperationCanceledException(); Thread.Sleep(100); }
                }
                finally { lock (gate) { if (request == req) request = null; } }
            }
        }

        internal static long ValidateRange(string header, long offset, long size)
        {
            if (header == null || !header.StartsWith("bytes ")) throw new InvalidDataException("Hiányzó Content-Range.");
            // Example: "bytes 0-8388607/20971520" with offset 0 and size 20971520 returns 8388607.
            // A start other than the offset, a different total or a non-numeric total throws.
            string[] p = header.Substring(6).Split('-', '/');
            long start, end, total;
            if (p.Length != 3 || !long.TryParse(p[0], out start) || !long.TryParse(p[1], out end) || !long.TryParse(p[2], out total) ||
                start != offset || total != size || end < start || end >= size) throw new InvalidDataException("Hibás Content-Range.");
            return end;
        }

        internal static void ReplaceDownloadedFile(string source, string destination)
        {
            if (!File.Exists(destination)) { File.Move(source, destination); return; }
            // The backup name uses UTC ticks. Read-only is cleared first because File.Replace
            // fails on a read-only destination.
            string old = destination + ".patcher-backup-" + DateTime.UtcNow.Ticks;
            var attr = File.GetAttributes(destination);
            if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(destination, attr & ~FileAttributes.ReadOnly);
            File.Replace(source, destination, old, true);
            TryDelete(old);
        }

        /// <summary>
        /// Best effort: any error is ignored.
        /// </summary>
        static void TryDelete(string name) { try { if (File.Exists(name)) File.Delete(name); } catch { } }
    }
}
