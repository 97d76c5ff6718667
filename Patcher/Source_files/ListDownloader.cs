using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace Patcher.Source_files
{
    /// <summary>
    /// Downloads and parses the patch list, then checks the local files against it.
    /// </summary>
    static class ListDownloader
    {
        /// <summary>
        /// Starts the download and the check on a background worker. FileDownloader takes over
        /// when they finish.
        /// </summary>
        public static void DownloadList()
        {
            Common.ChangeStatus("LISTDOWNLOAD");

            BackgroundWorker backgroundWorker = new BackgroundWorker { WorkerReportsProgress = true };
            backgroundWorker.DoWork += BackgroundWorkerDoWork;
            backgroundWorker.ProgressChanged += BackgroundWorkerProgressChanged;
            backgroundWorker.RunWorkerCompleted += BackgroundWorkerCompleted;
            backgroundWorker.RunWorkerAsync();
        }

        // ---------------------------------------------------------------
        // Background worker callbacks
        // ---------------------------------------------------------------

        private static void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Common.GetSafeDownloadUri(Globals.PatchlistName));
            request.Method = "GET";
            request.Timeout = 60000;
            request.ReadWriteTimeout = 45000;
            request.UserAgent = "PriviVex-Patcher/1.1";

            string[] lines;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                lines = reader.ReadToEnd().Split('\n');

            // Line numbers start at 1, as an editor shows them.
            for (int i = 0; i < lines.Length; i++)
                ListProcessor.AddFile(lines[i], i + 1);

            CheckFiles((percent, name) => ((BackgroundWorker)sender).ReportProgress(percent, name));
        }

        /// <summary>
        /// Sorts every entry of Globals.Files: a file whose size and SHA-256 match counts into
        /// CompleteSize, any other goes into OutdatedFiles. The patcher's own executable is never
        /// queued, because the self-updater owns that file. FullSize is the size of all entries.
        /// </summary>
        internal static void CheckFiles(Action<int, string> progress)
        {
            List<Globals.PatchFile> files = Globals.Files;
            for (int i = 0; i < files.Count; i++)
            {
                Globals.PatchFile file = files[i];
                progress(i * 100 / files.Count, file.RelativeName);
                Globals.FullSize += file.Size;
                if (SelfUpdater.IsOwnImage(file.FullName) || IsCurrent(file))
                    Globals.CompleteSize += file.Size;
                else
                    Globals.OutdatedFiles.Add(file);
            }
        }

        private static bool IsCurrent(Globals.PatchFile file)
        {
            // The size is compared first, so that a file of another size is not hashed.
            return File.Exists(file.FullName) && new FileInfo(file.FullName).Length == file.Size
                && string.Equals(Common.ComputeSha256(file.FullName), file.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        private static void BackgroundWorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Common.ChangeStatus("CHECKFILE", (string)e.UserState);
            Common.UpdateCompleteProgress(e.ProgressPercentage);
        }

        private static void BackgroundWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ((BackgroundWorker)sender).Dispose();
            if (e.Error != null)
            {
                // A list that cannot be read or parsed leaves nothing to patch, so the patcher
                // closes, as it does without a network.
                MessageBox.Show(
                    Texts.GetText("LISTERROR", Common.GetDetailedExceptionMessage(e.Error)),
                    "Patcher");
                Application.Exit();
                return;
            }

            FileDownloader.Begin();
        }
    }
}
