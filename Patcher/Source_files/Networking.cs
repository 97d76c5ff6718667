using System;
using System.ComponentModel;
using System.Net;
using System.Windows.Forms;

namespace Patcher.Source_files
{
    /// <summary>
    /// Network connectivity checker for the patcher.
    /// </summary>
    static class Networking
    {
        /// <summary>
        /// Starts a background check for internet connectivity by trying to reach the patch server.
        /// </summary>
        public static void CheckNetwork()
        {
            // The status is set before the worker starts, so it is visible while the request is
            // pending.
            Common.ChangeStatus("CONNECTING");

            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += BackgroundWorkerDoWork;
            backgroundWorker.RunWorkerCompleted += BackgroundWorkerCompleted;
            // When the worker is started from the WinForms thread, RunWorkerCompleted is raised
            // back on that thread. The message box and the next step then run there.
            backgroundWorker.RunWorkerAsync();
        }

        // ---------------------------------------------------------------
        // Background worker callbacks
        // ---------------------------------------------------------------

        private static void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // The base URL ends with '/', so the name is appended:
            // ".../patch/patchlist_foxfs_sha256.txt". Without the trailing slash, "patch" would be
            // replaced instead.
            Uri serverUri = new Uri(new Uri(Globals.PatchServerURL), Globals.PatchlistName);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUri);
            request.Method = "GET";
            // Timeout limits GetResponse to 60 s. ReadWriteTimeout limits each stream read or
            // write to 45 s. The body is never read here, only the status.
            request.Timeout = 60000;
            request.ReadWriteTimeout = 45000;
            request.UserAgent = "PriviVex-Patcher/1.1";
            request.AllowAutoRedirect = true;

            // GetResponse itself throws on 4xx and 5xx. The check below covers any other non-2xx
            // status that comes back without an exception. Disposing the response releases the
            // connection.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300)
                    throw new WebException("A frissítési szerver HTTP " + (int)response.StatusCode + " választ adott.");
            }
        }

        private static void BackgroundWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception thrown in DoWork arrives here as e.Error rather than being rethrown.
            if (e.Error != null)
            {
                // If there's no network, show error and close
                MessageBox.Show(
                    Texts.GetText("NONETWORKDETAIL", e.Error.Message),
                    "Patcher");
                
                // Application.Exit does not stop this method, so the return is needed to keep
                // DownloadList from running.
                Application.Exit();
                return;
            }

            // Network is fine — proceed to download the patch list
            ListDownloader.DownloadList();
        }
    }
}
