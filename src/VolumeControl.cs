/*
 * Paints and drives a 0–100 volume slider: a track, a filled part up to the value and a round
 * thumb. Mouse press and drag, the wheel, keys and the accessible Value setter all end in
 * SetUserValue, which clamps through the Value setter and raises ValueChanged only when the number
 * really changes. Setting Value directly clamps, repaints and notifies accessibility clients
 * without raising ValueChanged. Pixel positions map to percent between LeftEdge and RightEdge.
 */
using System;
using System.Globalization;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace ZenneLia
{
    internal sealed class VolumeControl : Control
    {
        /// <summary>
        /// True from a left press until release or loss of capture; only while it is set do mouse
        /// moves change the value.
        /// </summary>
        bool dragging;
        float scale = 1f;
        public event Action<int> ValueChanged;

        public int Value
        {
            get { return value; }
            set
            {
                // Out-of-range input clamps, e.g. 130 becomes 100; an unchanged value returns
                // early with no repaint or accessibility event.
                int next = Math.Max(0, Math.Min(100, value));
                if (this.value == next) return;
                this.value = next;
                Invalidate();
                if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
            }
        }
        /// <summary>
        /// Backing field, starting at 70 percent.
        /// </summary>
        int value = 70;

        public VolumeControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(95, 28);
            Cursor = Cursors.Hand;
            BackColor = Theme.Surface;
            AccessibleName = "音量";
            AccessibleRole = AccessibleRole.Slider;
            TabStop = true;
            AccessibleDescription = "上下矢印で音量を5%ずつ変更。左右矢印は再生位置を移動。Homeで0%、Endで100%。";
        }

        int D(int pixels) { return ControlMetrics.Pixels(pixels, scale); }
        /// <summary>
        /// The inset is 6 passed through Pixels, capped at half the width so the edges never cross.
        /// </summary>
        int LeftEdge { get { return Math.Min(D(6), Math.Max(0, (Width - 1) / 2)); } }
        int RightEdge { get { return Math.Max(LeftEdge, Width - LeftEdge - 1); } }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); scale = ControlMetrics.DpiScale(this); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Width < 2 || Height < 2) return;
            scale = ControlMetrics.DpiScale(e.Graphics);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Integer math: with LeftEdge 6, RightEdge 88 and value 70, fillX is 6 + 82 × 70 / 100
            // = 63.
            int center = Height / 2; int fillX = LeftEdge + (RightEdge - LeftEdge) * value / 100;
            // The thumb radius shrinks on short controls so the circle fits the height.
            int thumb = Math.Max(1, Math.Min(D(4), (Height - 1) / 2));
            using (Pen line = new Pen(Theme.Border, Math.Max(1, D(4)))) e.Graphics.DrawLine(line, LeftEdge, center, RightEdge, center);
            using (Pen fill = new Pen(Theme.Accent, Math.Max(1, D(4)))) e.Graphics.DrawLine(fill, LeftEdge, center, fillX, center);
            using (SolidBrush thumbBrush = new SolidBrush(Theme.Text)) e.Graphics.FillEllipse(thumbBrush, fillX - thumb, center - thumb, thumb * 2, thumb * 2);
        }

        void SetFromX(int x)
        {
            // Maps x to a rounded, clamped percent of the track: x = 47 with edges 6 and 88 gives
            // 41 / 82 = 0.5, so 50.
            SetUserValue((int)Math.Round(Math.Max(0, Math.Min(1, (double)(x - LeftEdge) / Math.Max(1, RightEdge - LeftEdge))) * 100.0));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Taking focus lets keys act right after a click; capture keeps the drag going outside
            // the bounds.
            if (e.Button == MouseButtons.Left) { scale = ControlMetrics.DpiScale(this); Focus(); dragging = true; Capture = true; SetFromX(e.X); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseMove(MouseEventArgs e) { if (dragging) SetFromX(e.X); base.OnMouseMove(e); }
        protected override void OnMouseUp(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { dragging = false; Capture = false; } base.OnMouseUp(e); }
        /// <summary>
        /// Losing capture in any other way also ends the drag.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e) { if (!Capture) dragging = false; base.OnMouseCaptureChanged(e); }
        /// <summary>
        /// Only the wheel direction counts: each event moves 5 percent whatever the size of the
        /// delta.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { SetUserValue(value + Math.Sign(e.Delta) * 5); base.OnMouseWheel(e); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        /// <summary>
        /// ValueChanged fires only for an actual change, so pressing Up at 100 raises nothing.
        /// </summary>
        void SetUserValue(int next) { int before = value; Value = next; if (value != before && ValueChanged != null) ValueChanged(value); }

        protected override bool ProcessCmdKey(ref Message message, Keys keyData)
        {
            MainForm main = FindForm() as MainForm;
            // Keys the main form claims are handled there first, so Left and Right reach the
            // switch below only when that handler passes them on.
            if (main != null && main.HandleFixedPlayerKey(keyData)) return true;
            // Shift combinations are still handled here; Ctrl or Alt combinations go to the base
            // handling.
            if ((keyData & (Keys.Control | Keys.Alt)) == 0)
            {
                switch (keyData & Keys.KeyCode)
                {
                    case Keys.Left: case Keys.Down: SetUserValue(value - 5); return true;
                    case Keys.Up: case Keys.Right: SetUserValue(value + 5); return true;
                    case Keys.Home: SetUserValue(0); return true;
                    case Keys.End: SetUserValue(100); return true;
                    case Keys.PageDown: SetUserValue(value - 10); return true;
                    case Keys.PageUp: SetUserValue(value + 10); return true;
                }
            }
            return base.ProcessCmdKey(ref message, keyData);
        }

        protected override AccessibleObject CreateAccessibilityInstance() { return new VolumeAccessibleObject(this); }
        sealed class VolumeAccessibleObject : ControlAccessibleObject
        {
            readonly VolumeControl owner;
            public VolumeAccessibleObject(VolumeControl control) : base(control) { owner = control; }
            public override string Value
            {
                // Reports the current value with a percent sign, formatted with the invariant
                // culture.
                get { return owner.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%"; }
                set
                {
                    int percent;
                    // Trims spaces and any trailing percent signs, so " 45 % " sets 45; values
                    // outside 0–100 clamp, and unparsable text is ignored.
                    if (int.TryParse((value ?? "").Trim().TrimEnd('%').Trim(), System.Globalization.NumberStyles.Integer,
                                     System.Globalization.CultureInfo.InvariantCulture, out percent))
                        owner.SetUserValue(percent);
                }
            }
            public override string DefaultAction { get { return "音量を選択"; } }
            public override void DoDefaultAction() { owner.Focus(); }
        }
    }
}
