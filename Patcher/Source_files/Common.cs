/*
 * Shared helpers for the patch form and the downloader: status and progress updates, hashing, path
 * and URL checks, error text and a writability probe. Each UI update first caches its inputs in
 * static fields and writes to Globals.pForm only if the form exists, so RefreshLocalizedText can
 * redraw the texts in a new language from that cache. ResetPatchState clears the transfer cache
 * and the global file lists before a new run. NormalizeRelativePath feeds both GetSafeLocalPath
 * and GetSafeDownloadUri, so a patch-list entry goes through the same checks for disk and for the
 * server.
 */
using Patcher.Controls;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Patcher.Source_files
{
    internal static class Common
    {
        /// <summary>
        /// The status key and arguments last shown, replayed by RefreshLocalizedText; the initial
        /// key covers a language switch before any status was set.
        /// </summary>
        static string lastStatusKey = "CONNECTING";
        static object[] lastStatusArguments = new object[] { };
        static long lastCompleteProgress;
        static long lastCurrentProgress;
        static double lastCurrentSpeed;
        /// <summary>
        /// -1 means no transfer details have been shown yet, which tells RefreshLocalizedText not
        /// to redraw them.
        /// </summary>
        static long lastDownloadedBytes = -1;
        static long lastTotalBytes;
        static double lastTransferSpeed;

        public static void ChangeStatus(string key, params string[] arguments)
        {
            lastStatusKey = key;
            // Arguments are stored as object[] so they can be passed straight to Texts.GetText
            // again later; null becomes an empty array.
            lastStatusArguments = arguments == null ? new object[0] : arguments.Cast<object>().ToArray();
            if (Globals.pForm == null) return;
            Globals.pForm.Status.Text = Texts.GetText(key, lastStatusArguments);
        }

        public static void UpdateCompleteProgress(long value)
        {
            // Values outside 0 to 100 are dropped, leaving both the cache and the bar unchanged.
            if (value < 0 || value > 100) return;
            lastCompleteProgress = value;
            if (Globals.pForm == null) return;
            Globals.pForm.completeProgress.Value = Convert.ToInt32(value);
            Globals.pForm.completeProgressText.Text = Texts.GetText("COMPLETEPROGRESS", value);
        }

        public static void UpdateCurrentProgress(long value, double speed)
        {
            if (value < 0 || value > 100) return;
            lastCurrentProgress = value;
            lastCurrentSpeed = speed;
            if (Globals.pForm == null) return;
            Globals.pForm.currentProgress.Value = Convert.ToInt32(value);
            Globals.pForm.currentProgress.Visible = false;
            Globals.pForm.currentProgressText.Visible = false;
            Globals.pForm.currentProgressText.Text = Texts.GetText("CURRENTPROGRESS", value, speed.ToString("0.00"));
            Globals.pForm.SpeedValue.Text = Computer.FormatDownloadSpeed(speed);
        }

        public static void UpdateTransferDetails(long downloadedBytes, long totalBytes, double speedKilobytesPerSecond)
        {
            lastDownloadedBytes = downloadedBytes;
            lastTotalBytes = totalBytes;
            lastTransferSpeed = speedKilobytesPerSecond;
            if (Globals.pForm == null) return;
            Globals.pForm.DownloadedValue.Text = Computer.FormatBytes(downloadedBytes) + " / " + Computer.FormatBytes(totalBytes);
            Globals.pForm.SpeedValue.Text = Computer.FormatDownloadSpeed(speedKilobytesPerSecond);
            // Remaining time is only estimated with a positive speed and bytes still to go.
            // Example: 10485760 total and 5242880 done at 512 KB/s gives 524288 bytes per second
            // and 10 seconds left. A finished transfer shows zero seconds, and anything else shows
            // a dash.
            if (speedKilobytesPerSecond > 0 && totalBytes > downloadedBytes)
            {
                double bytesPerSecond = speedKilobytesPerSecond * 1024.0;
                double remainingSeconds = (totalBytes - downloadedBytes) / bytesPerSecond;
                Globals.pForm.EtaValue.Text = Computer.FormatRemainingTime(remainingSeconds);
            }
            else Globals.pForm.EtaValue.Text = totalBytes > 0 && downloadedBytes >= totalBytes ? (Texts.CurrentLanguage == PatcherLanguage.English ? "0 sec" : "0 mp") : "—";
        }

        public static void RefreshLocalizedText()
        {
            if (Globals.pForm == null) return;
            Globals.pForm.Status.Text = Texts.GetText(lastStatusKey, lastStatusArguments);
            Globals.pForm.completeProgressText.Text = Texts.GetText("COMPLETEPROGRESS", lastCompleteProgress);
            Globals.pForm.currentProgressText.Text = Texts.GetText("CURRENTPROGRESS", lastCurrentProgress, lastCurrentSpeed.ToString("0.00"));
            Globals.pForm.SpeedValue.Text = Computer.FormatDownloadSpeed(lastCurrentSpeed);
            // This replays through UpdateTransferDetails so the ETA wording, which depends on the
            // language, is rebuilt too.
            if (lastDownloadedBytes >= 0) UpdateTransferDetails(lastDownloadedBytes, lastTotalBytes, lastTransferSpeed);
        }

        public static string ComputeSha256(string fileName)
        {
            // Reads with a 1 MiB buffer as a sequential scan. The result is 64 lowercase hex
            // characters.
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan))
            using (var hasher = SHA256.Create())
                return BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }

        public static string NormalizeRelativePath(string relativeName)
        {
            if (string.IsNullOrWhiteSpace(relativeName)) throw new InvalidDataException("Üres fájlnév található a patchlistában.");
            // Backslashes become forward slashes, so "data\x.pak" becomes "data/x.pak". A leading
            // slash or any colon, which covers rooted paths and drive letters, is rejected. A path
            // that climbs out of the base directory is caught later by GetSafeLocalPath.
            string normalized = relativeName.Trim().Replace('\\', '/');
            if (normalized.StartsWith("/",StringComparison.Ordinal) || normalized.StartsWith("//",StringComparison.Ordinal) || normalized.Contains(":"))
                throw new InvalidDataException("Nem engedélyezett fájlútvonal: " + relativeName);
            return normalized;
        }

        public static string GetSafeLocalPath(string relativeName)
        {
            string local = NormalizeRelativePath(relativeName).Replace('/', Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(Path.Combine(Globals.BaseDirectory, local));
            // The separator is appended so that a sibling folder sharing the base name as a
            // prefix, such as Game2 beside Game, fails the check. A path resolving to the base
            // directory itself fails as well.
            string root = Globals.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A fájlútvonal elhagyná a játék mappáját: " + relativeName);
            return fullPath;
        }

        public static Uri GetSafeDownloadUri(string relativeName)
        {
            string segments = NormalizeRelativePath(relativeName);
            // Each segment is escaped on its own, so a space becomes %20 while the slashes between
            // segments stay.
            string escaped = string.Join("/", segments.Split('/').Select(Uri.EscapeDataString));
            var baseUri = new Uri(Globals.PatchServerURL, UriKind.Absolute);
            // Standard relative resolution applies: if the base URL does not end in a slash, its
            // last segment is replaced rather than extended.
            var uri = new Uri(baseUri, escaped);
            // Whatever the entry resolved to, the result must still be HTTPS on the same host as
            // the base.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(uri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Nem engedélyezett letöltési cím: " + uri);
            return uri;
        }

        public static string GetDetailedExceptionMessage(Exception exception)
        {
            if (exception == null) return "Ismeretlen hiba.";
            var builder = new StringBuilder();
            Exception current = exception;
            // Walks at most eight levels of InnerException, one line per level. It adds the
            // WebException status, plus the HTTP code and description when a response is attached.
            for (int depth = 0; current != null && depth < 8; current = current.InnerException, depth++)
            {
                if (depth > 0) builder.AppendLine();
                builder.Append(current.GetType().Name); builder.Append(": "); builder.Append(current.Message);
                var web = current as System.Net.WebException;
                if (web != null)
                {
                    builder.AppendLine(); builder.Append("WebException státusz: "); builder.Append(web.Status);
                    var response = web.Response as System.Net.HttpWebResponse;
                    if (response != null) { builder.AppendLine(); builder.Append("HTTP válasz: "); builder.Append((int)response.StatusCode); builder.Append(" "); builder.Append(response.StatusDescription); }
                }
            }
            return builder.ToString();
        }

        public static void EnsureDirectoryWritable(string directory)
        {
            Directory.CreateDirectory(directory);
            // A unique name avoids colliding with an existing file, since CreateNew fails if the
            // name already exists.
            string probe = Path.Combine(directory, ".patcher_write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // DeleteOnClose removes the probe when the stream closes, and the finally block
                // deletes it again in case it survived.
                using (var probeStream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    probeStream.WriteByte(0);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access and I/O failures are rethrown as the same exception types with a
                // user-facing explanation, keeping the original as the inner exception.
                throw new UnauthorizedAccessException("A patcher nem tud írni ebbe a mappába: " + directory + "\nTedd a klienst írható mappába (például C:\\Games\\PriviVex), és vedd le a Csak olvasható jelölést.", ex);
            }
            catch (IOException ex)
            {
                throw new IOException("A patcher nem tud ideiglenes fájlt létrehozni ebben a mappában: " + directory + "\nEllenőrizd, hogy nincs-e megnyitva vagy zárolva a fájl, és van-e szabad hely a meghajtón.", ex);
            }
            finally { try { if (File.Exists(probe)) File.Delete(probe); } catch { } }
        }

        public static void EnableStart()
        {
            if (Globals.pForm == null) return;
            Globals.pForm.Start.Enabled = true;
            Globals.pForm.Config.Enabled = true;
            Globals.pForm.Verify.Enabled = true;
            // Start is relabelled as well, and the three controls are repainted explicitly.
            Globals.pForm.Start.Text = Texts.GetText("UI_START");
            Globals.pForm.Start.Invalidate();
            Globals.pForm.Config.Invalidate();
            Globals.pForm.Verify.Invalidate();
        }

        public static bool IsGameRunning()
        {
            // Matches by process name, which excludes the extension, so any running process with
            // the binary's base name counts.
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Globals.BinaryName)).Any();
        }

        public static void ResetPatchState()
        {
            // Setting the sentinel stops RefreshLocalizedText from redrawing the previous run's
            // byte counts.
            lastDownloadedBytes = -1;
            lastTotalBytes = 0;
            lastTransferSpeed = 0;
            lastCurrentSpeed = 0;

            Globals.Files.Clear();
            Globals.OutdatedFiles.Clear();
            Globals.FullSize = 0;
            Globals.CompleteSize = 0;
        }
    }
}
