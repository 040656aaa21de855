/*
 * Draws and drives a seek bar: a track, an optional A–B span, a played portion ending in a thumb,
 * A and B marker ticks, and a time label over the cursor. A mouse drag scrubs: BeginScrub captures
 * the mouse and sets a preview time, UpdateScrub raises preview and scrub events on each move, and
 * CompleteScrub commits the preview to Position and hands it to ScrubCompleted or, with no
 * subscriber, to SeekRequested. Arrow, Home and End keys and the accessible Value setter go
 * through RequestSeek. Times pass through SafeTime or SafeMarker, and ToX and ToSeconds map
 * between seconds and pixels from LeftEdge to RightEdge.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenneLia
{
    internal sealed class TimelineControl : Control
    {
        double position;
        double duration;
        /// <summary>
        /// A and B markers, null when unset, negative or non-finite.
        /// </summary>
        double? a, b;
        /// <summary>
        /// Time under the mouse during a drag, painted and reported instead of position until the
        /// drag ends.
        /// </summary>
        double preview;
        bool loopActive;
        /// <summary>
        /// -1 means the pointer is not over the control.
        /// </summary>
        int hoverX = -1;
        /// <summary>
        /// Refreshed on handle creation, on each paint and on each mouse press, and used by D for
        /// every pixel size.
        /// </summary>
        float scale = 1;

        public event Action<double> SeekRequested;
        public event Action<double> PreviewChanged;
        public event Action<double> ScrubStarted;
        public event Action<double> ScrubChanged;
        public event Action<double> ScrubCompleted;
        public event Action<double?> HoverChanged;

        /// <summary>
        /// Null without a duration or when the pointer is neither hovering nor dragging; during a
        /// drag it reports the preview, otherwise the time under hoverX.
        /// </summary>
        public double? HoverPosition { get { return duration <= 0 || (hoverX < 0 && !IsDragging) ? null : (double?)(IsDragging ? preview : ToSeconds(hoverX)); } }
        /// <summary>
        /// Clamped into the track range, so the -1 "not hovering" value reads as LeftEdge.
        /// </summary>
        public int HoverX { get { return Math.Max(LeftEdge, Math.Min(RightEdge, hoverX)); } }
        public bool IsDragging { get; private set; }

        public double Position
        {
            get { return position; }
            set
            {
                double safe = SafeTime(value);
                if (position == safe) return;
                // Accessibility clients hear about a change only while focused and when the whole
                // second changes: 12.3 to 12.9 is silent, while 12.9 to 13.1 raises ValueChange.
                bool announceSecond = Focused && Math.Floor(position) != Math.Floor(safe);
                position = safe;
                Invalidate();
                if (announceSecond && IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
            }
        }

        public double Duration
        {
            get { return duration; }
            set
            {
                double safe = SafeTime(value);
                if (duration == safe) return;
                // The preview is pulled back inside the new duration, and a duration of 0 ends any
                // drag since there is nothing to scrub.
                duration = safe; preview = Math.Min(preview, duration);
                if (duration == 0) CancelScrub();
                Invalidate();
                if (Focused && IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
            }
        }

        /// <summary>
        /// Markers are not clamped to the duration; ToX clamps their drawn position to the track
        /// end instead.
        /// </summary>
        public double? A { get { return a; } set { a = SafeMarker(value); Invalidate(); } }
        public double? B { get { return b; } set { b = SafeMarker(value); Invalidate(); } }
        public bool LoopActive { get { return loopActive; } set { if (loopActive != value) { loopActive = value; Invalidate(); } } }

        public TimelineControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 38; Cursor = Cursors.Hand; BackColor = Theme.Surface;
            AccessibleName = "再生位置"; AccessibleRole = AccessibleRole.Slider; TabStop = true;
            AccessibleDescription = "左右矢印で5秒移動。Shiftで1秒、Ctrlで30秒。Homeで先頭、Endで末尾へ移動。";
        }

        int D(int value) { return ControlMetrics.Pixels(value, scale); }
        /// <summary>
        /// The track inset is 12 passed through Pixels, but never more than half the width, so
        /// LeftEdge cannot pass RightEdge on narrow controls.
        /// </summary>
        int LeftEdge { get { return Math.Min(D(12), Math.Max(0, (Width - 1) / 2)); } }
        int RightEdge { get { return Math.Max(LeftEdge, Width - LeftEdge - 1); } }
        /// <summary>
        /// Maps seconds to a pixel by the clamped fraction of the duration: with LeftEdge 12,
        /// RightEdge 487 and duration 600, 300 s gives 12 + round(475 × 0.5) = 250. Without a
        /// duration every time maps to LeftEdge.
        /// </summary>
        int ToX(double seconds) { return LeftEdge + (int)Math.Round((RightEdge - LeftEdge) * Math.Max(0, Math.Min(1, duration > 0 ? SafeTime(seconds) / duration : 0))); }
        /// <summary>
        /// Inverse of ToX, clamped to 0..duration: in the same setup x = 250 gives 238 / 475 × 600
        /// ≈ 300.6 s. Max(1, …) avoids dividing by zero on a collapsed track.
        /// </summary>
        double ToSeconds(int x) { return Math.Max(0, Math.Min(1, (x - LeftEdge) / (double)Math.Max(1, RightEdge - LeftEdge))) * duration; }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); scale = ControlMetrics.DpiScale(this); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Width < 2 || Height < 2) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            scale = ControlMetrics.DpiScale(g);
            int thumbRadius = Math.Max(1, Math.Min(D(5), (Height - 1) / 2));
            // The track sits a little below the middle to leave room for labels above, but is kept
            // where the thumb circle stays inside the control.
            int y = Math.Max(thumbRadius, Math.Min(Height - thumbRadius - 1, Height / 2 + D(5)));
            using (Pen line = new Pen(Theme.Border, Math.Max(1, D(5)))) g.DrawLine(line, LeftEdge, y, RightEdge, y);
            // The A–B span is drawn only when both markers exist, in a distinct colour while the
            // loop is active.
            if (a.HasValue && b.HasValue && duration > 0)
            using (Pen ab = new Pen(LoopActive ? Color.FromArgb(48, 119, 112) : Theme.Raised, Math.Max(1, D(10)))) g.DrawLine(ab, ToX(a.Value), y, ToX(b.Value), y);
            // While dragging, the played part and the thumb follow the preview rather than the
            // committed position.
            int playX = ToX(IsDragging ? preview : position);
            using (Pen done = new Pen(Theme.Accent, Math.Max(1, D(5)))) g.DrawLine(done, LeftEdge, y, playX, y);
            using (SolidBrush thumb = new SolidBrush(Theme.Accent)) g.FillEllipse(thumb, playX - thumbRadius, y - thumbRadius, thumbRadius * 2, thumbRadius * 2);
            DrawMarker(g, a, "A", y);
            DrawMarker(g, b, "B", y);
            // Time label above the track, centred on the cursor (the thumb while dragging) and
            // slid sideways to stay inside the width.
            if ((hoverX >= 0 || IsDragging) && duration > 0)
            {
                string label = PlayerTime.Format(IsDragging ? preview : ToSeconds(hoverX), true);
                Size size = TextRenderer.MeasureText(g, label, Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                int padding = D(4);
                int available = Width;
                int labelWidth = Math.Min(available, size.Width + padding);
                int cursorX = IsDragging ? playX : hoverX;
                int labelX = Math.Max(0, Math.Min(available - labelWidth, cursorX - labelWidth / 2));
                int labelY = Math.Max(0, y - D(8));
                // Drawn only when the band above the track is at least one text line tall.
                if (labelY >= size.Height) TextRenderer.DrawText(g, label, Font, new Rectangle(labelX, 0, labelWidth, labelY), Theme.Text, Theme.Surface, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
        }

        void DrawMarker(Graphics g, double? time, string text, int y)
        {
            // Markers are hidden without a duration, because ToX would pin them all to LeftEdge.
            if (!time.HasValue || duration <= 0) return;
            int x = ToX(time.Value);
            using (Pen pen = new Pen(Theme.Accent, Math.Max(1, D(1)))) g.DrawLine(pen, x, Math.Max(0, y - D(7)), x, Math.Min(Height - 1, y + D(9)));
            Size size = TextRenderer.MeasureText(g, text, Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            int labelY = y - D(8) - size.Height;
            // When the letter would start above the control it is dropped, but the tick is kept.
            if (labelY < 0) return;
            int labelWidth = Math.Min(Width, size.Width), labelX = Math.Max(0, Math.Min(Width - labelWidth, x - labelWidth / 2));
            TextRenderer.DrawText(g, text, Font, new Rectangle(labelX, labelY, labelWidth, size.Height), Theme.Accent, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only a left press on loaded media starts a scrub; taking focus first lets the arrow
            // keys work right after a click.
            if (e.Button != MouseButtons.Left || duration <= 0) return;
            scale = ControlMetrics.DpiScale(this); Focus(); BeginScrub(e.X);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Runs on every move, dragging or not, so the hover label and HoverChanged follow the
            // pointer.
            UpdateScrub(e.X); Invalidate();
        }

        void UpdateScrub(int x)
        {
            hoverX = x;
            // PreviewChanged and then ScrubChanged receive each new preview.
            if (IsDragging) { preview = ToSeconds(x); if (PreviewChanged != null) PreviewChanged(preview); if (ScrubChanged != null) ScrubChanged(preview); }
            NotifyHover();
        }

        void BeginScrub(int x)
        {
            // Capture keeps move and up events arriving when the pointer leaves the control
            // mid-drag.
            IsDragging = true; Capture = true;
            hoverX = x; preview = ToSeconds(x);
            // ScrubStarted is raised before the first PreviewChanged of the drag.
            if (ScrubStarted != null) ScrubStarted(preview);
            NotifyHover();
            if (PreviewChanged != null) PreviewChanged(preview);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!IsDragging || e.Button != MouseButtons.Left) return;
            // The release point becomes the final preview, and hovering continues only if the
            // release was inside the control.
            preview = ToSeconds(e.X);
            hoverX = ClientRectangle.Contains(e.Location) ? e.X : -1;
            CompleteScrub();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Losing capture mid-drag still commits the last preview. After a normal release
            // IsDragging is already false by the time this runs, so the scrub is not completed
            // twice.
            if (!Capture && IsDragging) { hoverX = -1; CompleteScrub(); }
        }

        /// <summary>
        /// IsDragging is cleared before capture is released, so the capture-change handler this
        /// triggers does nothing. The preview becomes Position, then goes to ScrubCompleted if
        /// anyone listens, otherwise through RequestSeek to SeekRequested.
        /// </summary>
        internal void CompleteScrub() { if (IsDragging) { IsDragging = false; Capture = false; Position = preview; if (PreviewChanged != null) PreviewChanged(preview); if (ScrubCompleted != null) ScrubCompleted(preview); else RequestSeek(preview); NotifyHover(); Invalidate(); } }
        /// <summary>
        /// Abandons a drag without committing it or raising scrub events; the position keeps its
        /// old value.
        /// </summary>
        internal void CancelScrub() { IsDragging = false; Capture = false; hoverX = -1; NotifyHover(); Invalidate(); }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // During a drag the captured pointer may leave, so hoverX is kept and the label still
            // tracks the preview.
            if (!IsDragging) hoverX = -1;
            NotifyHover(); Invalidate();
        }

        void NotifyHover() { if (HoverChanged != null) HoverChanged(HoverPosition); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override bool ProcessCmdKey(ref Message message, Keys keyData)
        {
            MainForm main = FindForm() as MainForm;
            // Keys the main form claims take priority over the slider's own bindings.
            if (main != null && main.HandleFixedPlayerKey(keyData)) return true;
            if (duration > 0 && (keyData & Keys.Alt) == 0)
            {
                Keys key = keyData & Keys.KeyCode;
                // Seek step in seconds: Ctrl wins over Shift, so Ctrl+Shift+Right still moves 30.
                // Alt combinations are left to the base handling.
                double step = (keyData & Keys.Control) != 0 ? 30 : (keyData & Keys.Shift) != 0 ? 1 : 5;
                if (key == Keys.Left) { RequestSeek(position - step); return true; }
                if (key == Keys.Right) { RequestSeek(position + step); return true; }
                if (key == Keys.Home) { RequestSeek(0); return true; }
                if (key == Keys.End) { RequestSeek(duration); return true; }
            }
            return base.ProcessCmdKey(ref message, keyData);
        }

        void RequestSeek(double seconds)
        {
            // Ignored until media with a duration is loaded.
            if (duration <= 0) return;
            // Clamped to 0..duration, so Left at 3 s with a 5 s step lands on 0.
            Position = Math.Max(0, Math.Min(duration, SafeTime(seconds)));
            // Both events carry the clamped position, not the requested value.
            if (PreviewChanged != null) PreviewChanged(position);
            if (SeekRequested != null) SeekRequested(position);
            Invalidate();
        }

        /// <summary>
        /// Non-finite input becomes 0, and other values clamp between 0 and the seconds a TimeSpan
        /// can hold.
        /// </summary>
        static double SafeTime(double seconds) { if (!PlayerTime.IsFinite(seconds)) return 0; return Math.Max(0, Math.Min(TimeSpan.MaxValue.TotalSeconds, seconds)); }
        /// <summary>
        /// Unlike SafeTime, bad input clears the marker instead of clamping it.
        /// </summary>
        static double? SafeMarker(double? seconds) { return seconds.HasValue && PlayerTime.IsFinite(seconds.Value) && seconds.Value >= 0 ? seconds : null; }

        protected override AccessibleObject CreateAccessibilityInstance() { return new TimelineAccessibleObject(this); }
        sealed class TimelineAccessibleObject : ControlAccessibleObject
        {
            readonly TimelineControl owner;
            public TimelineAccessibleObject(TimelineControl control) : base(control) { owner = control; }
            public override string Value
            {
                // Reads as position over duration, or as a not-loaded text when there is no
                // duration.
                get { return owner.duration <= 0 ? "未読み込み" : PlayerTime.Format(owner.position, true) + " / " + PlayerTime.Format(owner.duration, true); }
                // Text that PlayerTime.TryParse accepts seeks there; anything else is ignored.
                set { double seconds; if (PlayerTime.TryParse(value, out seconds)) owner.RequestSeek(seconds); }
            }
            public override string DefaultAction { get { return "再生位置を選択"; } }
            public override void DoDefaultAction() { owner.Focus(); }
        }
    }
}
