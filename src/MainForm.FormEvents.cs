/*
 * Connects form events to MainForm's geometry and lifetime logic. Moves and resizes report through
 * OnGeometryChanged, and ResizeEnd saves. Shown starts geometry recording, the timer and engine
 * startup. FormClosed tears everything down once.
 */
using System;
using System.Windows.Forms;

namespace ZenneLia
{
    internal sealed partial class MainForm
    {
        void HandleSizeChanged(object sender, EventArgs e) { OnGeometryChanged(); }

        void HandleLocationChanged(object sender, EventArgs e) { OnGeometryChanged(); }

        void HandleResizeEnd(object sender, EventArgs e) { SaveGeometry(); }

        void HandleShown(object sender, EventArgs e)
        {
            // Geometry events raised while the form was set up were ignored. Recording starts here
            // with the bounds as actually shown.
            restoring = false;
            // Only normal-state bounds are taken, so a form first shown maximized keeps its
            // earlier bounds.
            if (WindowState == FormWindowState.Normal) normalBounds = Bounds;
            if (host == null) NativeMethods.DarkTitle(Handle);
            timer.Start();
            // Engine startup runs after the form is visible, and files given at launch open only
            // once the engine exists.
            ActTask(async () => {
                await EnsureEngineAsync();
                if (initialFiles.Length > 0) await OpenPathsAsync(initialFiles, false);
            });
        }

        void HandleFormClosed(object sender, FormClosedEventArgs e)
        {
            Application.RemoveMessageFilter(this);
            timer.Stop();
            // The closing flag lets the teardown run at most once. The lifetime token is cancelled
            // before the player is disposed, so running work stops first.
            if (!closing)
            {
                closing = true;
                AbandonTimelineScrub();
                lifetime.Cancel();
                if (player != null) { player.Dispose(); player = null; }
                DisposeHlsSessions();
            }
            if (host == null) NativeMethods.KeepAwake(false);
        }
    }
}
