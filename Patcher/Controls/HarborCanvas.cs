/*
 * Paints the patcher window from a fixed design-space layout and turns mouse presses into page
 * actions. Draw scales the Graphics to the design size, so every rectangle from Theme.R is in
 * design pixels, and both OnPaint and RenderPreview go through it. Actions returns the current
 * page's key list, which drawing and hit-testing share, so a key is drawn and clickable only while
 * it is in that list. A press records the action under the cursor or starts a window drag on empty
 * space, and the release activates the action only when it lands on that same action. The home
 * page also shows status, progress, transfer values, server state and notes read from the owning
 * form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Patcher.Design;
using Patcher.Source_files;

namespace Patcher.Controls
{
    /// <summary>
    /// Draws the whole window from the skin: the 1672x941 design is scaled to the control's size,
    /// and the mouse is mapped back into design pixels to find the action under it.
    /// </summary>
    internal sealed class HarborCanvas : Control
    {
        /// <summary>
        /// These keys come first in every page's list, so they are drawn first and, where
        /// rectangles overlap, ActionAt finds them first.
        /// </summary>
        static readonly string[] Shared = { "home", "settings", "support", "hu", "en", "minimize", "close" };
        /// <summary>
        /// Page must always be one of these keys, because Actions indexes this dictionary directly.
        /// </summary>
        static readonly Dictionary<string, string[]> Pages = new Dictionary<string, string[]>
        {
            { "home", Shared.Concat(new[] { "start", "pause", "verify", "news", "bottom_settings" }).ToArray() },
            { "settings", Shared.Concat(new[] { "back", "config", "folder" }).ToArray() },
            { "support", Shared.Concat(new[] { "support_back", "help", "discord", "account", "register" }).ToArray() },
        };
        /// <summary>
        /// Source of every state drawn here and target of activation and window dragging.
        /// </summary>
        readonly pForm form;
        /// <summary>The action a mouse press started on; a release on the same action activates it.</summary>
        string pressed;
        /// <summary>
        /// Owned by this control and disposed with it.
        /// </summary>
        public readonly HarborTheme Theme = new HarborTheme();
        public string Page { get; private set; }

        public HarborCanvas(pForm form)
        {
            this.form = form;
            Page = "home";
            // Double buffering with all painting in WM_PAINT keeps redraws from flickering;
            // ResizeRedraw repaints everything on resize because the scale factor depends on the
            // size.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        /// <summary>
        /// The repaint picks up the new page's action list.
        /// </summary>
        public void ChangePage(string page) { Page = page; Invalidate(); }
        public IEnumerable<string> Actions() { return Pages[Page]; }

        /// <summary>
        /// Keys off the current page are never enabled; four keys follow the form's state, and
        /// every other key on the page is enabled.
        /// </summary>
        public bool EnabledAction(string key)
        {
            if (!Actions().Contains(key)) return false;
            switch (key)
            {
                case "start": return form.Start.Enabled;
                case "config": return form.Config.Enabled;
                case "verify": return form.Verify.Enabled;
                case "pause": return form.PreviewMode || FileDownloader.CanTogglePause;
                default: return true;
            }
        }

        public Bitmap RenderPreview(int width)
        {
            // Height keeps the design ratio: width 836 gives 836 * 941 / 1672 = 470.5, which
            // Math.Round rounds to even, giving 470.
            var bitmap = new Bitmap(width, (int)Math.Round(width * (double)HarborTheme.DesignHeight / HarborTheme.DesignWidth));
            // The caller owns the returned bitmap.
            using (var g = Graphics.FromImage(bitmap)) Draw(g, bitmap.Size);
            return bitmap;
        }

        protected override void OnPaint(PaintEventArgs e) { Draw(e.Graphics, ClientSize); }

        void Draw(Graphics g, Size size)
        {
            // After this transform all coordinates are design pixels; a control 836 wide draws at
            // factor 0.5, and the pixel-sized fonts scale along.
            g.ScaleTransform(size.Width / (float)HarborTheme.DesignWidth, size.Height / (float)HarborTheme.DesignHeight);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.DrawImage(Theme.Background, 0, 0, HarborTheme.DesignWidth, HarborTheme.DesignHeight);
            g.DrawImage(Theme.Logo, Theme.R("logo"));
            foreach (string key in Actions()) DrawAction(g, key);
            // Only the home page has the status, progress and server areas.
            if (Page != "home") return;
            DrawState(g, form.Status, "status", HarborStyle.Heading, HarborStyle.Ink);
            if (form.completeProgress.Visible)
            {
                Rectangle bar = Theme.R("progress");
                using (var track = new SolidBrush(HarborStyle.Track)) g.FillRectangle(track, bar);
                // Multiplying before dividing keeps integer precision: a bar 400 wide at value 37
                // fills 400 * 37 / 100 = 148.
                using (var fill = new SolidBrush(HarborStyle.Gold)) g.FillRectangle(fill, bar.X, bar.Y, bar.Width * form.completeProgress.Value / 100, bar.Height);
            }
            DrawState(g, form.completeProgressText, "progress_text", HarborStyle.Text, HarborStyle.Ink);
            DrawValue(g, "downloaded", Texts.GetText("UI_DOWNLOADED"), form.DownloadedValue);
            DrawValue(g, "speed", Texts.GetText("UI_SPEED_SHORT"), form.SpeedValue);
            DrawValue(g, "remaining", Texts.GetText("UI_REMAINING"), form.EtaValue);
            bool? online = form.ServerOnline;
            int? players = form.PlayerCount;
            string server = Theme.T("server") + " " + Theme.T(online == null ? "server_unknown" : online.Value ? "server_online" : "server_offline");
            // The player count is added only when both the server state and the count are known.
            if (online != null && players != null) server += " · " + string.Format(Theme.T("players"), players.Value);
            DrawText(g, server, Theme.R("server"), HarborStyle.Text, online == null ? HarborStyle.Muted : online.Value ? HarborStyle.Online : HarborStyle.Offline, StringAlignment.Near);
            DrawText(g, Theme.T("date"), Theme.R("date"), HarborStyle.Heading, HarborStyle.Gold, StringAlignment.Near);
            DrawNotes(g, "notes_left");
            DrawNotes(g, "notes_right");
        }

        void DrawAction(Graphics g, string key)
        {
            Rectangle r = Theme.R(key);
            if (key == "hu" || key == "en")
            {
                // The two flags are drawn as images instead of the panel and border that other
                // actions get.
                g.DrawImage(key == "hu" ? Theme.HungarianFlag : Theme.EnglishFlag, r);
                // The language code stands on the flag, so that a flag without art still reads.
                DrawText(g, key.ToUpperInvariant(), r, HarborStyle.Action, HarborStyle.Ink, StringAlignment.Center);
            }
            else
            {
                using (var panel = new SolidBrush(HarborStyle.Panel)) g.FillRectangle(panel, r);
                using (var border = new Pen(HarborStyle.Gold)) g.DrawRectangle(border, r);
                // While the form is paused the pause action reads as resume.
                string label = key == "pause" && form.Paused ? Theme.T("resume") : Theme.T(key);
                // The action named like the current page is highlighted, so on the settings page
                // the settings button is gold.
                DrawText(g, label, r, HarborStyle.Action, key == Page ? HarborStyle.Gold : HarborStyle.Ink, StringAlignment.Center);
            }
            // The dim overlay is drawn last, so it covers the label as well.
            if (!EnabledAction(key)) using (var dim = new SolidBrush(HarborStyle.Dim)) g.FillRectangle(dim, r);
        }

        void DrawValue(Graphics g, string area, string label, UiState value)
        {
            if (!value.Visible) return;
            DrawText(g, label + " " + value.Text, Theme.R(area), HarborStyle.Text, HarborStyle.Ink, StringAlignment.Near);
        }

        void DrawState(Graphics g, UiState state, string area, Font font, Color color)
        {
            if (state.Visible) DrawText(g, state.Text, Theme.R(area), font, color, StringAlignment.Near);
        }

        void DrawNotes(Graphics g, string key)
        {
            Rectangle r = Theme.R(key);
            string[] lines = Theme.Notes(key);
            // Each note gets an equal slice of the area: height 120 with 4 lines gives rows at Y +
            // 0, 30, 60 and 90, each 30 tall; with no lines nothing is drawn and nothing is
            // divided.
            for (int i = 0; i < lines.Length; i++)
                DrawText(g, "♦  " + lines[i], new Rectangle(r.X, r.Y + i * r.Height / lines.Length, r.Width, r.Height / lines.Length), HarborStyle.Text, HarborStyle.Ink, StringAlignment.Near);
        }

        /// <summary>
        /// Text stays on one line, centred vertically, and ends in an ellipsis when it does not
        /// fit.
        /// </summary>
        static void DrawText(Graphics g, string text, Rectangle r, Font font, Color color, StringAlignment alignment)
        {
            using (var brush = new SolidBrush(color))
            using (var format = new StringFormat { Alignment = alignment, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                g.DrawString(text, font, brush, r, format);
        }

        /// <summary>Maps a point of the control into the design and finds the page's action there.</summary>
        string ActionAt(Point point)
        {
            // Inverse of the draw scale in integer maths; Math.Max keeps a zero-sized control from
            // dividing by zero. At 836x470, point (418, 235) maps to (836, 470).
            var design = new Point(point.X * HarborTheme.DesignWidth / Math.Max(1, Width), point.Y * HarborTheme.DesignHeight / Math.Max(1, Height));
            // The first matching key in list order wins; null when the point hits no action.
            return Actions().FirstOrDefault(key => Theme.R(key).Contains(design));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            pressed = ActionAt(e.Location);
            // A press on empty space moves the window instead.
            if (pressed == null) form.BeginDrag();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // While dragging, the window follows the cursor; otherwise the cursor shows a hand
            // over actions.
            if (form.IsDragging) form.DragToCursor();
            else Cursor = ActionAt(e.Location) != null ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The last move places the window at the release point before the drag ends.
            if (form.IsDragging) { form.DragToCursor(); form.EndDrag(); }
            string key = pressed;
            // Clearing pressed means a later release without a new press cannot activate anything;
            // a drag leaves pressed null, so it never activates.
            pressed = null;
            if (key != null && key == ActionAt(e.Location)) form.Activate(key);
        }

        protected override void Dispose(bool disposing)
        {
            // The theme is released only on explicit disposal, not from the finalizer path.
            if (disposing) Theme.Dispose();
            base.Dispose(disposing);
        }
    }
}
