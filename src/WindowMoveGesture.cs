using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenneLia
{
    /// <summary>
    /// Moves a window with the pointer while the left button stays down, as a drag on its title
    /// bar would. Start returns at once; the move runs from a UI timer and ends on release, Esc,
    /// or when the window is hidden or disposed. completed then runs exactly once.
    /// </summary>
    internal static class WindowMoveGesture
    {
        public static void Start(Form form, Rectangle normalBounds, Point pressedAt, Action completed)
        {
            new Gesture(form, pressedAt, completed).Begin(normalBounds);
        }

        sealed class Gesture : IMessageFilter
        {
            const int WM_KEYDOWN = 0x100;
            const int VK_ESCAPE = 0x1B;

            readonly Form form;
            readonly Point pressedAt;
            readonly Action completed;
            readonly Timer timer = new Timer { Interval = 15 };
            Point start;
            bool finished;

            internal Gesture(Form form, Point pressedAt, Action completed)
            {
                this.form = form;
                this.pressedAt = pressedAt;
                this.completed = completed;
            }

            internal void Begin(Rectangle normalBounds)
            {
                bool started = false;
                try
                {
                    if (Ended) return;
                    if (form.WindowState == FormWindowState.Maximized)
                    {
                        // A maximised window is restored under the pointer, which keeps its
                        // relative x inside the window.
                        double fraction = form.Width > 0 ? (pressedAt.X - form.Left) / (double)form.Width : 0.5;
                        int top = form.Top;
                        form.WindowState = FormWindowState.Normal;
                        form.Bounds = new Rectangle(pressedAt.X - (int)Math.Round(fraction * normalBounds.Width),
                            top, normalBounds.Width, normalBounds.Height);
                    }
                    start = form.Location;
                    Application.AddMessageFilter(this);
                    timer.Tick += (s, e) => Step();
                    timer.Start();
                    started = true;
                }
                finally
                {
                    if (!started) Finish();
                }
            }

            bool Ended
            {
                get { return form.IsDisposed || !form.Visible || (Control.MouseButtons & MouseButtons.Left) == 0; }
            }

            void Step()
            {
                if (finished) return;
                bool done = true;
                try
                {
                    if (form.IsDisposed || !form.Visible) return;
                    // The last pointer position is applied before a release ends the move.
                    Point pointer = Cursor.Position;
                    var target = new Point(start.X + pointer.X - pressedAt.X, start.Y + pointer.Y - pressedAt.Y);
                    if (form.Location != target) form.Location = target;
                    done = Ended;
                }
                finally
                {
                    if (done) Finish();
                }
            }

            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != WM_KEYDOWN || (m.WParam.ToInt64() & 0xffff) != VK_ESCAPE) return false;
                Finish();
                return true;
            }

            void Finish()
            {
                if (finished) return;
                finished = true;
                timer.Dispose();
                Application.RemoveMessageFilter(this);
                if (completed != null) completed();
            }
        }
    }
}
