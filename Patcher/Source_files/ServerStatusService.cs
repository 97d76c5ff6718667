/*
 * Polls a configured HTTPS endpoint for server status and turns its JSON into a ServerSnapshot.
 * Refresh runs at most one background request at a time and caps the response at 64 KiB. It parses
 * the response and hands the snapshot, or null on any failure, to the completion callback. Dispose
 * stops further callbacks and aborts an in-flight request.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Patcher.Source_files
{
    /// <summary>
    /// Players stays null when the response has no player count. ReceivedUtc is the local parse
    /// time, not the server's timestamp.
    /// </summary>
    internal sealed class ServerSnapshot
    {
        public bool Online;
        public int? Players;
        public DateTime ReceivedUtc;
    }

    internal sealed class ServerStatusService : IDisposable
    {
        private bool busy;
        private bool disposed;
        /// <summary>
        /// Set and cleared by the worker thread and read by Dispose, so Dispose can abort a request
        /// that is still running.
        /// </summary>
        private HttpWebRequest activeRequest;
        private readonly string url;
        private readonly Action<ServerSnapshot> completed;

        public ServerStatusService(string url, Action<ServerSnapshot> completed)
        {
            this.url = url;
            this.completed = completed;
        }

        /// <summary>
        /// Does nothing when disposed, already busy or given an empty URL. A URL that is not
        /// absolute HTTPS, or that carries user info, gets a null callback immediately on the
        /// calling thread.
        /// </summary>
        public void Refresh()
        {
            Uri parsed;
            if (disposed || busy || string.IsNullOrWhiteSpace(url)) return;
            if (!Uri.TryCreate(url, UriKind.Absolute, out parsed) || parsed.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(parsed.UserInfo))
            {
                completed(null);
                return;
            }
            busy = true;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object sender, DoWorkEventArgs args)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(parsed);
                activeRequest = request;
                request.Timeout = 5000;
                request.ReadWriteTimeout = 5000;
                // Redirects are not followed, so a 3xx reply fails the 200 check below.
                request.AllowAutoRedirect = false;
                request.UserAgent = "PriviVex-Patcher/16.0";
                request.Accept = "application/json";
                try
                {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream memory = new MemoryStream())
                {
                    if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("Status endpoint returned HTTP " + ((int)response.StatusCode));
                    byte[] chunk = new byte[4096];
                    int read;
                    while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        // Checked before writing, so the buffer never exceeds 65,536 bytes. For
                        // example, with 63,000 bytes buffered, a 4096-byte chunk throws.
                        if (memory.Length + read > 65536L) throw new InvalidDataException("Status response exceeds 64 KiB.");
                        memory.Write(chunk, 0, read);
                    }
                    args.Result = Parse(Encoding.UTF8.GetString(memory.ToArray()));
                }
                }
                finally { activeRequest = null; }
            };
            // Clears busy first so the callback may call Refresh again. Errors, including aborts
            // from Dispose, become a null snapshot, and nothing is reported after disposal.
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args)
            {
                busy = false;
                if (!disposed) completed(args.Error == null && !args.Cancelled ? args.Result as ServerSnapshot : null);
                ((BackgroundWorker)sender).Dispose();
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// The online field must be a JSON boolean. If players is present and non-null it must read
        /// as plain digits, so 12 passes while -3 or 1.5 throws. If updated_at is present, a value
        /// without an offset is read as UTC, and it must be at most 120 seconds old and at most 60
        /// seconds ahead. For example, a timestamp 90 seconds old passes and one 150 seconds old
        /// fails.
        /// </summary>
        internal static ServerSnapshot Parse(string text)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 65536 };
            Dictionary<string, object> json = serializer.Deserialize<Dictionary<string, object>>(text);
            object value;
            if (json == null || !json.TryGetValue("online", out value) || !(value is bool)) throw new InvalidDataException("Status JSON requires a boolean online field.");
            ServerSnapshot snapshot = new ServerSnapshot { Online = (bool)value, ReceivedUtc = DateTime.UtcNow };
            if (json.TryGetValue("players", out value) && value != null)
            {
                int players;
                if (!int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out players) || players < 0)
                    throw new InvalidDataException("Invalid player count.");
                snapshot.Players = players;
            }
            if (json.TryGetValue("updated_at", out value) && value != null)
            {
                DateTimeOffset updated;
                if (!DateTimeOffset.TryParse(Convert.ToString(value), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out updated))
                    throw new InvalidDataException("Invalid status timestamp.");
                double age = (DateTimeOffset.UtcNow - updated).TotalSeconds;
                if (age > 120 || age < -60) throw new InvalidDataException("Status timestamp is stale or in the future.");
            }
            return snapshot;
        }

        /// <summary>
        /// May run while a request is in flight. Aborting makes the worker's read throw, and the
        /// completion handler then skips the callback because disposed is set.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            HttpWebRequest request = activeRequest;
            if (request != null) { try { request.Abort(); } catch { } }
        }
    }
}
