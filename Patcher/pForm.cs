/*
 * Hosts the borderless main window. Every UiState shares one change callback that bumps a revision
 * counter. A 100 ms timer repaints the canvas only when that counter has moved, and it also polls
 * the server-status service on a configured interval. Status snapshots are exposed as online state
 * and player count only while they are fresh. Input from the canvas arrives through Activate,
 * which checks that the action is enabled before dispatching it to page, language, window,
 * download or game actions. In preview mode the form shows demo values and turns game, download
 * and network actions into a notice.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Patcher.Controls;
using Patcher.Source_files;

namespace Patcher
{
    /// <summary>Main window. Business logic lives in updater and services classes.</summary>
    public sealed class pForm : Form
    {
        /// <summary>
        /// Each of these states is built with the shared callback, so any change to one of them
        /// bumps revision.
        /// </summary>
        public readonly UiState Status;
        public readonly UiState completeProgress;
        public readonly UiState currentProgress;
        public readonly UiState completeProgressText;
        public readonly UiState currentProgressText;
        public readonly UiState DownloadedValue;
        public readonly UiState SpeedValue;
        public readonly UiState EtaValue;
        public readonly UiState Start;
        public readonly UiState Config;
        public readonly UiState Verify;
        internal readonly HarborCanvas View;
        private readonly PatcherOptions options;
        private readonly ServerStatusService statusService;
        private readonly Timer refreshTimer;
        private ServerSnapshot snapshot;
        /// <summary>
        /// Incremented atomically through Interlocked; the timer compares it against lastRevision
        /// to decide whether to repaint.
        /// </summary>
        private int revision;
        private Point dragMouse;
        private Point dragWindow;
        private bool previewPaused;

        internal bool IsDragging { get; private set; }
        internal bool PreviewMode { get; private set; }

        /// <summary>
        /// In preview mode pausing only flips a local flag; otherwise it reflects the downloader's
        /// state.
        /// </summary>
        internal bool Paused { get { return PreviewMode ? previewPaused : FileDownloader.IsPaused; } }
        internal bool? ServerOnline
        {
            get { return FreshSnapshot() ? (bool?)snapshot.Online : null; }
        }

        internal int? PlayerCount
        {
            get { return FreshSnapshot() ? snapshot.Players : null; }
        }

        /// <summary>
        /// The freshness window is the larger of 120 s and twice the refresh interval: a 30 s
        /// interval gives 120 s, a 90 s interval gives 180 s; a missing or stale snapshot makes
        /// ServerOnline and PlayerCount return null.
        /// </summary>
        private bool FreshSnapshot()
        {
            return snapshot != null &&
                (DateTime.UtcNow - snapshot.ReceivedUtc).TotalSeconds <= Math.Max(120, options.StatusRefreshSeconds * 2);
        }

        private DateTime nextStatus = DateTime.MinValue;
        /// <summary>
        /// Starting at -1 makes the first tick repaint, because revision starts at 0.
        /// </summary>
        private int lastRevision = -1;
        public pForm() : this(false) { }
        public pForm(bool preview)
        {
            PreviewMode = preview;
            options = PatcherOptions.Load();
            Action changed = () => System.Threading.Interlocked.Increment(ref revision);
            Status = new UiState(changed);
            completeProgress = new UiState(changed);
            currentProgress = new UiState(changed);
            completeProgressText = new UiState(changed);
            currentProgressText = new UiState(changed);
            DownloadedValue = new UiState(changed);
            SpeedValue = new UiState(changed);
            EtaValue = new UiState(changed);
            Start = new UiState(changed);
            Config = new UiState(changed);
            Verify = new UiState(changed);
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            MaximizeBox = false;
            Text = "R2 — PriviVex Patcher";
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Honour the configured width and the 1672x941 geometry, but shrink
            // to fit a small monitor so the window never goes off-screen.
            float scale = Math.Min(options.WindowWidth / (float)HarborTheme.DesignWidth,
                                   Math.Min((wa.Width - 24) / (float)HarborTheme.DesignWidth, (wa.Height - 32) / (float)HarborTheme.DesignHeight));
            // The scale is the smallest of three ratios: configured width over design width, and
            // working-area width and height over the design size. For example, a 1254 width on a
            // 1920x1040 area gives min(0.75, 1.134, 1.071) = 0.75, so the client size is 1254x706.
            // The scale is never taken below 0.35.
            scale = Math.Max(0.35f, scale);
            ClientSize = new Size((int)Math.Round(HarborTheme.DesignWidth * scale), (int)Math.Round(HarborTheme.DesignHeight * scale));
            // This centers the window's outer size within the working area of the monitor under
            // the cursor.
            Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y + (wa.Height - Height) / 2);
            View = new HarborCanvas(this);
            View.Dock = DockStyle.Fill;
            Controls.Add(View);
            // Cleared in Dispose only while it still points at this instance.
            Globals.pForm = this;
            DownloadedValue.Text = "—"; SpeedValue.Text = "—"; EtaValue.Text = "—";
            Common.ChangeStatus("CONNECTING");
            if (preview)
            {
                completeProgress.Value = 68;
                DownloadedValue.Text = "4.32 GB / 6.28 GB"; SpeedValue.Text = "24.6 MB/s"; EtaValue.Text = "00:01:32";
                // Preview runs no patch check, so the action buttons are enabled directly.
                Start.Enabled = Config.Enabled = Verify.Enabled = true;
            }
            // Storing the snapshot and bumping revision makes the next tick repaint with the new
            // status.
            statusService = new ServerStatusService(options.ServerStatusUrl, value => { snapshot = value; changed(); });
            refreshTimer = new Timer();
            refreshTimer.Interval = 100;
            refreshTimer.Tick += (sender, e) =>
            {
                // Revision is read once, so the comparison and the stored value agree even if it
                // changes mid-tick.
                int now = revision;
                if (now != lastRevision)
                {
                    lastRevision = now;
                    View.Invalidate();
                }
                // nextStatus starts at MinValue, so the first non-preview tick polls at once;
                // preview never polls the network.
                if (!PreviewMode && DateTime.UtcNow >= nextStatus)
                {
                    nextStatus = DateTime.UtcNow.AddSeconds(options.StatusRefreshSeconds);
                    statusService.Refresh();
                    View.Invalidate();
                }
            };
            refreshTimer.Start();
            Shown += new EventHandler(HandleShown);
            FormClosing += new FormClosingEventHandler(HandleClosing);
        }

        private void HandleShown(object sender, EventArgs e)
        {
            View.Focus();
            if (PreviewMode) return;
            // A running game skips the self-update and the patch check, and only enables the start
            // action.
            if (Common.IsGameRunning())
            {
                Common.ChangeStatus("GAME_RUNNING");
                Common.EnableStart();
                return;
            }
            // The network check is passed as a continuation, so it runs through SelfUpdater rather
            // than straight away.
            SelfUpdater.Begin(this, () => Networking.CheckNetwork());
        }
        private void HandleClosing(object sender, FormClosingEventArgs e)
        {
            // A pending self-update is cancelled on every close attempt, before the download
            // confirmation, even if that close is later refused.
            if (!PreviewMode && SelfUpdater.IsBusy)
                SelfUpdater.Cancel();
            if (!PreviewMode && FileDownloader.IsActive)
            {
                // The default button is No, so pressing Enter keeps the window open and the
                // download running.
                if (MessageBox.Show(
                    View.Theme.T("close_confirm"), View.Theme.T("close_title"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                FileDownloader.CancelForExit();
            }
        }
        internal void BeginDrag() { IsDragging = true; dragMouse = Cursor.Position; dragWindow = Location; }
        internal void DragToCursor()
        {
            if (!IsDragging)
                return;
            Point now = Cursor.Position;
            // The new position is the window's location at BeginDrag plus the cursor's movement
            // since then.
            Location = new Point(dragWindow.X + now.X - dragMouse.X, dragWindow.Y + now.Y - dragMouse.Y);
        }
        internal void EndDrag() { IsDragging = false; }
        /// <summary>
        /// Disabled actions are dropped here, so Dispatch only ever receives enabled keys.
        /// </summary>
        internal void Activate(string key) { if (View.EnabledAction(key)) Dispatch(key); }
        private void Dispatch(string key)
        {
            switch (key)
            {
                case "home": case "back": case "support_back": View.ChangePage("home"); return;
                // Settings acts as a toggle: activating it while already on the settings page
                // returns to home.
                case "settings": case "bottom_settings": View.ChangePage(View.Page == "settings" ? "home" : "settings"); return;
                case "support": View.ChangePage("support"); return;
                case "hu": SetLanguage(PatcherLanguage.Hungarian); return;
                case "en": SetLanguage(PatcherLanguage.English); return;
                case "minimize": WindowState = FormWindowState.Minimized; return;
                case "close": Close(); return;
                case "pause":
                    if (PreviewMode) { previewPaused = !previewPaused; }
                    else FileDownloader.TogglePause();
                    View.Invalidate();
                    return;
                default:
                    // In preview, every key not handled above only shows a notice, so no game,
                    // folder or link action runs.
                    if (PreviewMode) { Status.Text = View.Theme.T("preview_action"); return; }
                    switch (key)
                    {
                        case "start": Starter.Start(); return;
                        case "config": Starter.Config(); return;
                        case "verify":
                            if (Common.IsGameRunning())
                            {
                                MessageBox.Show(Texts.GetText("GAME_RUNNING"), "R2 Patcher");
                                return;
                            }
                            // Verify disables the buttons, clears the statistics and progress,
                            // then restarts the whole patch flow through the network check.
                            Start.Enabled = false; Config.Enabled = false; Verify.Enabled = false;
                            DownloadedValue.Text = "—"; SpeedValue.Text = "—"; EtaValue.Text = "—";
                            Common.ResetPatchState();
                            Common.UpdateCompleteProgress(0);
                            View.ChangePage("home");
                            Networking.CheckNetwork();
                            return;
                        case "folder": Open(Globals.BaseDirectory); return;
                        case "news": Open(Globals.NewsURL); return;
                        case "help": Open(Globals.SupportURL); return;
                        case "discord": Open(Globals.DiscordURL); return;
                        case "account": Open(Globals.AccountURL); return;
                        case "register": Open(Globals.RegisterURL); return;
                    }
                    return;
            }
        }
        private void SetLanguage(PatcherLanguage language)
        {
            Texts.SetLanguage(language);
            if (!PreviewMode) Common.RefreshLocalizedText();
            View.Invalidate();
        }
        private static void Open(string target)
        {
            // Shell execution lets folders and URLs open with their default handler; any failure
            // is shown to the user with its message.
            try { Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(Texts.GetText("URLERROR", ex.Message), "R2 Patcher"); }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (refreshTimer != null) refreshTimer.Dispose();
                if (statusService != null) statusService.Dispose();
                // A newer form may already have replaced the global reference, so it is cleared
                // only if it still points here.
                if (Globals.pForm == this) Globals.pForm = null;
            }
            base.Dispose(disposing);
        }
    }
}
