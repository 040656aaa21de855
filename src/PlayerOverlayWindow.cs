using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZenneLia
{
    /// <summary>
    /// The floating controls of a tile: a strip along the bottom of the tile's video that adopts
    /// the player's own footer controls, with a tile number that doubles as the drag grip, a menu
    /// button and a close button. It never takes activation, and drops on any part of it reach the
    /// host through the form's own drag events.
    /// </summary>
    internal sealed class PlayerOverlayWindow : NoActivateForm
    {

        readonly Control timeline;
        readonly Control volume;
        readonly Label badge;
        readonly Button playButton, muteButton, menuButton, closeButton;
        readonly Label timeLabel, hardwareStatusLabel, volumeLabel;
        readonly Dictionary<Control, int> preferredWidths = new Dictionary<Control, int>();
        int tileNumber;
        bool movePending;
        Point pressPoint;

        public event Action PointerActivated;
        /// <summary>The grip was dragged: the host starts reordering the tile.</summary>
        public event Action MoveRequested;
        public event Action MenuRequested;
        public event Action CloseRequested;
        public event Action<int> WheelRequested;

        /// <summary>
        /// Adopts the player's footer controls; the player keeps their handlers and keeps
        /// updating them. timeline and volume are the player's TimelineControl and VolumeControl.
        /// </summary>
        public PlayerOverlayWindow(Font font, Control timeline, Button playButton, Button muteButton,
            Control volume, Label volumeLabel, Label timeLabel, Label hardwareStatusLabel)
        {
            Font = font;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Surface;
            ForeColor = Theme.Text;
            this.timeline = timeline;
            this.playButton = playButton;
            this.muteButton = muteButton;
            this.volume = volume;
            this.volumeLabel = volumeLabel;
            this.timeLabel = timeLabel;
            this.hardwareStatusLabel = hardwareStatusLabel;
            badge = Theme.Label("画面");
            badge.TextAlign = ContentAlignment.MiddleCenter;
            badge.BackColor = Theme.Raised;
            badge.Cursor = Cursors.SizeAll;
            badge.AccessibleName = "画面番号（ドラッグで入れ替え）";
            menuButton = Theme.Button("⋯", () => { if (MenuRequested != null) MenuRequested(); });
            menuButton.AccessibleName = "メニュー";
            closeButton = Theme.Button("×", () => { if (CloseRequested != null) CloseRequested(); });
            closeButton.AccessibleName = "この動画を閉じる";
            Control[] children = { timeline, badge, playButton, timeLabel, hardwareStatusLabel, muteButton, volume, volumeLabel, menuButton, closeButton };
            // The widths are taken before any layout here can change them.
            foreach (Control child in children) preferredWidths[child] = child.Width;
            SuspendLayout();
            foreach (Control child in children)
            {
                child.Dock = DockStyle.None;
                child.Anchor = AnchorStyles.None;
                child.Margin = Padding.Empty;
                child.AllowDrop = true;
                Controls.Add(child);
                child.MouseEnter += (s, e) => RaisePointerActivated();
                child.MouseMove += (s, e) => RaisePointerActivated();
                // VolumeControl turns the wheel into volume itself.
                if (!ReferenceEquals(child, volume)) child.MouseWheel += (s, e) => RaiseWheel(e.Delta);
                child.DragEnter += (s, e) => OnDragEnter(e);
                child.DragOver += (s, e) => OnDragOver(e);
                child.DragDrop += (s, e) => OnDragDrop(e);
                child.DragLeave += (s, e) => OnDragLeave(e);
            }
            badge.MouseDown += (s, e) => BeginGrip(e);
            badge.MouseMove += (s, e) => MoveGrip();
            badge.MouseUp += (s, e) => EndGrip();
            SetTileNumber(1);
            ResumeLayout(false);
        }

        /// <summary>Called every tick while the tile is hovered, so it changes only what differs.</summary>
        public void ShowAt(Form owner, Rectangle videoScreenBounds)
        {
            if (!ReferenceEquals(Owner, owner)) Owner = owner;
            Rectangle strip = videoScreenBounds;
            int height = Math.Min(strip.Height, StripHeight);
            strip = new Rectangle(strip.Left, strip.Bottom - height, strip.Width, height);
            if (Bounds != strip) Bounds = strip;
            if (!Visible) Show();
        }

        public void SetTileNumber(int number)
        {
            if (number == tileNumber) return;
            tileNumber = number;
            badge.Text = "画面 " + number;
        }

        int Gap { get { return Math.Max(2, Font.Height / 4); } }

        int RowHeight { get { return Math.Max(playButton.Height, Font.Height + 2 * Gap); } }

        int StripHeight { get { return timeline.Height + RowHeight + 2 * Gap; } }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (preferredWidths.Count == 0) return;
            int gap = Gap, row = RowHeight, width = ClientSize.Width;
            timeline.SetBounds(gap, 0, Math.Max(0, width - 2 * gap), timeline.Height);
            int top = timeline.Height + gap;
            int badgeWidth = TextRenderer.MeasureText("画面 16", badge.Font).Width + 2 * gap;
            int square = row;
            // Fixed parts first: grip, play, menu and close. Optional parts go in the order of the
            // list below until the row fits, the hardware label first and the time last.
            Control[] optional = { hardwareStatusLabel, volumeLabel, volume, muteButton, timeLabel };
            int fixedWidth = badgeWidth + Preferred(playButton) + 2 * square + 5 * gap;
            int needed = fixedWidth + optional.Sum(c => Preferred(c) + gap);
            int hidden = 0;
            while (hidden < optional.Length && needed > width)
            {
                needed -= Preferred(optional[hidden]) + gap;
                optional[hidden++].Visible = false;
            }
            for (int i = hidden; i < optional.Length; i++) optional[i].Visible = true;
            int x = gap;
            badge.SetBounds(x, top, badgeWidth, row); x += badgeWidth + gap;
            playButton.SetBounds(x, top, Preferred(playButton), row); x += playButton.Width + gap;
            int right = width - gap;
            closeButton.SetBounds(right - square, top, square, row); right -= square + gap;
            menuButton.SetBounds(right - square, top, square, row); right -= square + gap;
            foreach (Control c in new[] { volumeLabel, volume, muteButton, hardwareStatusLabel })
            {
                if (!c.Visible) continue;
                // The volume slider keeps its own height and is centred in the row.
                int height = ReferenceEquals(c, volume) ? Math.Min(row, c.Height) : row;
                c.SetBounds(right - Preferred(c), top + (row - height) / 2, Preferred(c), height);
                right -= Preferred(c) + gap;
            }
            // The time takes what is left between play and the right-hand group.
            timeLabel.SetBounds(x, top, Math.Max(0, right - x), row);
        }

        int Preferred(Control c)
        {
            return preferredWidths[c];
        }

        void RaisePointerActivated()
        {
            if (PointerActivated != null) PointerActivated();
        }

        void RaiseWheel(int delta)
        {
            if (WheelRequested != null) WheelRequested(delta);
        }

        void BeginGrip(MouseEventArgs e)
        {
            movePending = e.Button == MouseButtons.Left;
            pressPoint = Cursor.Position;
        }

        void MoveGrip()
        {
            if (!movePending) return;
            Point pointer = Cursor.Position;
            Size drag = SystemInformation.DragSize;
            if (Math.Abs(pointer.X - pressPoint.X) <= drag.Width / 2 && Math.Abs(pointer.Y - pressPoint.Y) <= drag.Height / 2) return;
            // Cleared first: the host runs a blocking drag and drop from the handler.
            movePending = false;
            Capture = false;
            badge.Capture = false;
            if ((MouseButtons & MouseButtons.Left) != 0 && MoveRequested != null) MoveRequested();
        }

        void EndGrip()
        {
            movePending = false;
        }

        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); BeginGrip(e); }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); RaisePointerActivated(); MoveGrip(); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); EndGrip(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); RaisePointerActivated(); }
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); RaiseWheel(e.Delta); }
    }
}
