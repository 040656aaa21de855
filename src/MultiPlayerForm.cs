/*
 * Hosts up to sixteen embedded MainForm players as tiles in one window. It lays them out, routes
 * keyboard, wheel and drag-and-drop input to the right tile, and runs group and comparison
 * operations across them. Players live in a display-order list, alongside per-player dictionaries
 * and sets that OnPlayerClosed clears together. A 50 ms timer drives deferred layout, overlay
 * visibility, notice expiry, debounced geometry saving and drop-feedback timeouts. One semaphore
 * serializes file additions and another serializes group and comparison operations. Closing first
 * sets a flag, then closes every hosted player asynchronously, and only then lets the form close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZenneLia
{
    /// <summary>
    /// Top-level host window; it also registers itself as an application-wide message filter so key
    /// and wheel messages for its tiles and their floating windows can be intercepted before they
    /// reach focused controls.
    /// </summary>
    internal sealed class MultiPlayerForm : Form, IMessageFilter
    {
        /// <summary>
        /// Tile cap, checked in AddEmptyPlayer and also used to bound folder expansion in
        /// OpenDroppedFilesAsync.
        /// </summary>
        internal const int MaximumPlayers = 16;
        /// <summary>
        /// Pixel gap between tiles, passed to the layout calculator and counted again when
        /// FitWindowToVideo works out the non-video size.
        /// </summary>
        const int TileGap = 3;
        /// <summary>
        /// Clipboard format used for tile reorder drags; its payload is the dragged player's id
        /// from dragIds, so DragSource only resolves drags started from this window's tiles.
        /// </summary>
        const string TileDragFormat = "ZenneLia.Tile.1";
        /// <summary>
        /// Win32 message ids examined in PreFilterMessage.
        /// </summary>
        const int WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101, WM_CHAR = 0x0102, WM_SYSKEYDOWN = 0x0104,
            WM_SYSKEYUP = 0x0105, WM_SYSCHAR = 0x0106, WM_MOUSEWHEEL = 0x020A;
        /// <summary>
        /// Wheel delta of one notch; Shift+wheel group volume advances one step per whole multiple
        /// of this.
        /// </summary>
        internal const int WHEEL_DELTA = 120;
        /// <summary>
        /// GetAncestor flag asking for the root window, so any child handle maps to its top-level
        /// window in OwnsInputMessage.
        /// </summary>
        const uint GA_ROOT = 2;
        readonly SettingsStore store;
        readonly PlayerSettings settings;
        /// <summary>
        /// Display order of tiles; index + 1 is the number shown in menus and drop hints, and
        /// layout bounds are computed in this order.
        /// </summary>
        readonly List<MainForm> players = new List<MainForm>();
        /// <summary>
        /// Border panel hosting each player; its BackColor shows the selected tile and the drag
        /// target.
        /// </summary>
        readonly Dictionary<MainForm, Panel> frames = new Dictionary<MainForm, Panel>();
        /// <summary>
        /// Last time each player was hovered or being interacted with; its overlay stays shown for
        /// one second after that time.
        /// </summary>
        readonly Dictionary<MainForm, DateTime> lastHover = new Dictionary<MainForm, DateTime>();
        /// <summary>
        /// Random per-player id placed in a tile drag payload and matched back in DragSource.
        /// </summary>
        readonly Dictionary<MainForm, string> dragIds = new Dictionary<MainForm, string>();
        /// <summary>
        /// Tiles claimed by a load, so a tile that is still empty while its file loads is not
        /// handed a second path; entries leave via ReleaseUnusedPlayer or OnPlayerClosed.
        /// </summary>
        readonly System.Collections.Generic.HashSet<MainForm> assigned = new System.Collections.Generic.HashSet<MainForm>();
        /// <summary>
        /// Players whose close is in progress; layout, hit tests, drops and group actions skip
        /// them.
        /// </summary>
        readonly System.Collections.Generic.HashSet<MainForm> removing = new System.Collections.Generic.HashSet<MainForm>();
        /// <summary>
        /// Key codes whose key-down was consumed by PreFilterMessage; the matching key-up and
        /// character messages are swallowed as well.
        /// </summary>
        readonly System.Collections.Generic.HashSet<Keys> capturedKeys = new System.Collections.Generic.HashSet<Keys>();
        /// <summary>
        /// Serializes OpenDroppedFilesAsync so tile assignment for one drop completes before the
        /// next drop looks for empty tiles.
        /// </summary>
        readonly SemaphoreSlim addGate = new SemaphoreSlim(1, 1);
        readonly Panel tileArea;
        readonly MenuStrip mainMenu;
        readonly ToolStripMenuItem layoutMenu, selectionMenu;
        ToolStripMenuItem comparisonMenu;
        readonly Label notice;
        /// <summary>
        /// Polling timer behind OnHoverTick; started in Shown and stopped on close.
        /// </summary>
        readonly System.Windows.Forms.Timer hoverTimer = new System.Windows.Forms.Timer { Interval = 50 };
        /// <summary>
        /// activePlayer owns the main menu items and receives keys; focusedPlayer, when set, is
        /// shown alone over the whole tile area; dragTarget is the tile highlighted during a drag.
        /// </summary>
        MainForm activePlayer, focusedPlayer, dragTarget;
        ComparisonWindow comparisonWindow;
        MultiVideoLayoutMode layoutMode;
        int layoutColumns;
        /// <summary>
        /// restoring starts true so size and location events raised by construction and
        /// RestoreGeometry are not recorded as user changes until Shown clears it.
        /// </summary>
        bool layoutDirty = true, closing, allowClose, restoring = true, dragging, fullscreen;
        bool geometryDirty, fileDropActive, fileDragLeaving;
        /// <summary>
        /// Serializes group actions and comparison alignment so their awaited player calls never
        /// interleave.
        /// </summary>
        readonly SemaphoreSlim groupGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// True while a comparison operation holds groupGate; QueueGroupAction then refuses with a
        /// notice instead of queuing behind it.
        /// </summary>
        bool comparisonOperationBusy;
        /// <summary>
        /// Pointer position at the last selection or timer tick; a difference means the pointer
        /// moved, which is what allows hover to change the selection.
        /// </summary>
        Point lastSelectionPointer;
        /// <summary>
        /// normalBounds is the last non-maximized bounds, saved in place of the maximized
        /// rectangle; beforeFullBounds and beforeFullState are restored when fullscreen ends.
        /// </summary>
        Rectangle normalBounds, beforeFullBounds;
        FormWindowState beforeFullState;
        DateTime geometryChanged, noticeUntil, fileDragLastSeen, fileDragLeaveAt;
        /// <summary>
        /// Carries partial wheel deltas between Shift+wheel events, so small high-resolution deltas
        /// add up to whole volume steps.
        /// </summary>
        int groupWheelRemainder;
        /// <summary>
        /// Set by a Shift+Space group play/pause and cleared on Space key-up or loss of input;
        /// while set, every Space press is absorbed.
        /// </summary>
        bool groupSpaceHeld;
        /// <summary>
        /// Context menu a tile reported as open; MenuIsOpen counts it so hover and keys don't act
        /// under an open popup.
        /// </summary>
        ContextMenuStrip trackedPopup;

        /// <summary>
        /// Loads settings from a path given in an environment variable, or from the store's default
        /// location when it is blank. Builds the menu, tile area and notice bar, and sends drag
        /// events from the form and tile area to the same routers. The first tile and any
        /// command-line files wait until Shown.
        /// </summary>
        public MultiPlayerForm(string[] args)
        {
            string settingsPath = Environment.GetEnvironmentVariable("VALVIRIA_TEST_SETTINGS");
            store = new SettingsStore(string.IsNullOrWhiteSpace(settingsPath) ? null : settingsPath);
            settings = store.Load();
            // Layout names that don't parse, case-insensitively, fall back to Auto.
            if (!Enum.TryParse<MultiVideoLayoutMode>(settings.MultiVideoLayout, true, out layoutMode))
                layoutMode = MultiVideoLayoutMode.Auto;
            layoutColumns = settings.MultiVideoColumns;

            Text = "ZenneLia";
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = new Font("Yu Gothic UI", 9.25f);
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(360, 300);
            ClientSize = new Size(1100, 700);
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            AllowDrop = true;
            // If icon extraction fails, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { }

            mainMenu = new MenuStrip
            {
                Dock = DockStyle.Top,
                BackColor = Theme.Background,
                ForeColor = Theme.Text,
                Renderer = new DarkMenuRenderer(),
                Padding = new Padding(7, 3, 7, 3),
                CanOverflow = true
            };
            MainMenuStrip = mainMenu;
            layoutMenu = new ToolStripMenuItem("配置");
            // The layout and selection menus are rebuilt each time they open, so their check marks
            // reflect the current state.
            layoutMenu.DropDownOpening += (s, e) => BuildLayoutMenu();
            InitializeComparisonMenu();
            selectionMenu = new ToolStripMenuItem("画面 1") { Alignment = ToolStripItemAlignment.Right };
            selectionMenu.DropDownOpening += (s, e) => BuildSelectionMenu();

            tileArea = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                AllowDrop = true
            };
            notice = Theme.Label("", Theme.Muted);
            notice.Dock = DockStyle.Bottom;
            notice.Height = 27;
            notice.Padding = new Padding(10, 0, 10, 0);
            notice.Visible = false;
            // Docking is applied in reverse order of addition, so the menu claims the top edge,
            // the notice claims the bottom, and the tile area fills what is left.
            Controls.Add(tileArea);
            Controls.Add(notice);
            Controls.Add(mainMenu);
            tileArea.SizeChanged += (s, e) => ScheduleLayout();

            DragEnter += (s, e) => RouteDragEnter(e);
            DragOver += (s, e) => RouteDragOver(e);
            DragDrop += (s, e) => RouteDragDrop(e);
            DragLeave += (s, e) => RouteDragLeave();
            tileArea.DragEnter += (s, e) => RouteDragEnter(e);
            tileArea.DragOver += (s, e) => RouteDragOver(e);
            tileArea.DragDrop += (s, e) => RouteDragDrop(e);
            tileArea.DragLeave += (s, e) => RouteDragLeave();
            // Minimizing hides every tile's overlay and input surface; ApplyLayout is skipped
            // while the tile area has no size.
            SizeChanged += (s, e) => { ScheduleLayout(); OnGeometryChanged(); if (WindowState == FormWindowState.Minimized) HideAllInputSurfaces(); };
            // Moving the window hides overlays and repositions each tile's input surface, then
            // marks geometry for saving.
            LocationChanged += (s, e) => { HideAllOverlays(); UpdateInputSurfaces(); OnGeometryChanged(); };
            ResizeEnd += (s, e) => SaveGeometry();
            FormClosing += OnClosing;
            // The message filter and timer are released once the form has really closed, after
            // OnClosing's second pass.
            FormClosed += (s, e) => { System.Windows.Forms.Application.RemoveMessageFilter(this); hoverTimer.Stop(); hoverTimer.Dispose(); };

            // Runs while restoring is still true, so the bounds it sets are not marked dirty and
            // saved straight back.
            RestoreGeometry();
            TopMost = settings.AlwaysOnTop;
            System.Windows.Forms.Application.AddMessageFilter(this);
            // On first show this enables geometry tracking and applies the dark title bar. It then
            // creates the first empty tile and starts the timer. Finally it opens the command-line
            // files, or shows a usage hint when there are none.
            Shown += async (s, e) => {
                restoring = false;
                if (WindowState == FormWindowState.Normal) normalBounds = Bounds;
                NativeMethods.DarkTitle(Handle);
                AddEmptyPlayer();
                hoverTimer.Start();
                // Blank arguments and anything starting with "--" are dropped; for example
                // {"a.mp4", "--x", ""} yields {"a.mp4"}.
                string[] files = (args ?? new string[0]).Where(p => !string.IsNullOrWhiteSpace(p) && !p.StartsWith("--", StringComparison.Ordinal)).ToArray();
                if (files.Length > 0) await RunHostTask(() => AddFilesAsync(files));
                else Report("動画を複数ドロップすると、画面を分割して独立再生します。配置は上のメニューで変更できます。", false);
            };
            hoverTimer.Tick += OnHoverTick;
        }

        /// <summary>
        /// Iterates a copy so a player closing during the loop can't disturb enumeration; disposed
        /// players are skipped.
        /// </summary>
        internal void ApplyEnhancementToAll(EnhancementSettings value)
        {
            foreach (MainForm player in players.ToArray())
                if (!player.IsDisposed) player.ChangeEnhancement(value);
            Report("画質改善設定をこのウィンドウの全動画に適用しました。", false);
        }

        /// <summary>
        /// Created once here and re-inserted into the menu by ActivatePlayer each time the hosted
        /// items change.
        /// </summary>
        void InitializeComparisonMenu()
        {
            comparisonMenu = new ToolStripMenuItem("動画テスト") { ToolTipText = "基準動画との同期再生・画質比較  Ctrl+Shift+T" };
            comparisonMenu.Click += (s, e) => ShowComparisonWindow();
        }

        /// <summary>
        /// Keeps at most one comparison window, owned by this form. A later call re-shows and
        /// activates the existing window. FormClosed clears the field, so the next call creates a
        /// fresh one.
        /// </summary>
        internal void ShowComparisonWindow()
        {
            if (closing) return;
            if (comparisonWindow == null || comparisonWindow.IsDisposed)
            {
                comparisonWindow = new ComparisonWindow(this);
                comparisonWindow.FormClosed += (s, e) => comparisonWindow = null;
                comparisonWindow.Show(this);
                return;
            }
            comparisonWindow.Show();
            comparisonWindow.Activate();
        }

        void CloseComparisonWindow()
        {
            if (comparisonWindow != null && !comparisonWindow.IsDisposed) comparisonWindow.Close();
        }

        /// <summary>
        /// Snapshots every tile that has media and isn't being removed, prefixing each title with
        /// its 1-based tile number as shown in the selection menu.
        /// </summary>
        internal ComparisonMediaState[] ReadComparisonMedia()
        {
            return players.Where(p => !removing.Contains(p) && p.HasMedia).Select(p =>
            {
                ComparisonMediaState state = p.ReadComparisonState();
                state.Title = "画面 " + (players.IndexOf(p) + 1) + "  " + state.Title;
                return state;
            }).ToArray();
        }

        /// <summary>
        /// Throws OperationCanceledException when the token is cancelled, the window is closing, or
        /// any snapshot is stale, has left the list or is being removed. Callers run it between
        /// awaits so an alignment stops at the first change.
        /// </summary>
        void CheckComparisonTargets(ComparisonMediaState[] states, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (closing || states.Any(s => !s.IsCurrent || !players.Contains(s.Player) || removing.Contains(s.Player)))
                throw new OperationCanceledException("対象の動画が変更されたため、揃える操作を中止しました。");
        }

        /// <summary>
        /// Checks that the requested time lies in the range common to all targets, with 1e-5 s
        /// slack. Under groupGate it then validates seeks, pauses every target, seeks each one to
        /// time + offsets[i], and optionally resumes all. It returns the positions reported by the
        /// seeks in states order. For example, offsets {0, 1.5} and time 10 seek to 10 and 11.5.
        /// </summary>
        internal async Task<double[]> AlignComparisonAsync(ComparisonMediaState[] states, double[] offsets, double time, bool startPlaying, CancellationToken token)
        {
            double rangeStart, rangeEnd;
            ComparisonTimeline.CommonRange(states, offsets, out rangeStart, out rangeEnd);
            if (!PlayerTime.IsFinite(time) || time < rangeStart - 1e-5 || time > rangeEnd + 1e-5)
                throw new InvalidOperationException("全動画に存在する時刻を指定してください。共通範囲: " +
                    PlayerTime.Format(rangeStart, true) + " ～ " + PlayerTime.Format(rangeEnd, true));
            // Checked before waiting on the gate as well, so a stale request fails without queuing
            // behind another operation.
            CheckComparisonTargets(states, token);
            await groupGate.WaitAsync(token);
            // Only failures after pausing has begun re-pause the targets; a failed validation
            // leaves playback as it was.
            bool preparationStarted = false;
            // Set only after the gate is acquired and cleared in finally; QueueGroupAction reads
            // it to turn group keys away meanwhile.
            comparisonOperationBusy = true;
            try
            {
                CheckComparisonTargets(states, token);
                await Task.WhenAll(states.Select(s => s.Player.ValidateComparisonSeekAsync(s.Generation, s.EngineGeneration, token)));
                CheckComparisonTargets(states, token);
                preparationStarted = true;
                await Task.WhenAll(states.Select(s => s.Player.SetComparisonPausedAsync(s.Generation, s.EngineGeneration, true, token)));
                CheckComparisonTargets(states, token);
                // Seeks run concurrently, and Task.WhenAll returns results in the same order as
                // states, so positions[i] belongs to states[i].
                double[] positions = await Task.WhenAll(states.Select((s, i) =>
                    s.Player.SeekComparisonAsync(s.Generation, s.EngineGeneration, time + offsets[i], token)));
                CheckComparisonTargets(states, token);
                if (startPlaying)
                {
                    await Task.WhenAll(states.Select(s => s.Player.SetComparisonPausedAsync(s.Generation, s.EngineGeneration, false, token)));
                    CheckComparisonTargets(states, token);
                }
                return positions;
            }
            catch
            {
                if (preparationStarted) await PauseCurrentComparisonTargets(states);
                throw;
            }
            finally { comparisonOperationBusy = false; groupGate.Release(); }
        }

        /// <summary>
        /// Validates resumability only when resuming, then sets the paused state on every target
        /// concurrently. Any failure, including cancellation, pauses every still-current target
        /// before rethrowing.
        /// </summary>
        internal async Task SetComparisonPlaybackAsync(ComparisonMediaState[] states, bool pause, CancellationToken token)
        {
            CheckComparisonTargets(states, token);
            await groupGate.WaitAsync(token);
            comparisonOperationBusy = true;
            try
            {
                CheckComparisonTargets(states, token);
                if (!pause)
                    await Task.WhenAll(states.Select(s => s.Player.ValidateComparisonResumeAsync(s.Generation, s.EngineGeneration, token)));
                await Task.WhenAll(states.Select(s => s.Player.SetComparisonPausedAsync(s.Generation, s.EngineGeneration, pause, token)));
                CheckComparisonTargets(states, token);
            }
            catch
            {
                await PauseCurrentComparisonTargets(states);
                throw;
            }
            finally { comparisonOperationBusy = false; groupGate.Release(); }
        }

        /// <summary>
        /// Best-effort pause of targets whose snapshot is still current. It uses
        /// CancellationToken.None so a cancelled operation can still leave players paused, and
        /// ignores individual failures.
        /// </summary>
        static async Task PauseCurrentComparisonTargets(ComparisonMediaState[] states)
        {
            await Task.WhenAll(states.Select(async s =>
            {
                if (!s.IsCurrent) return;
                try { await s.Player.SetComparisonPausedAsync(s.Generation, s.EngineGeneration, true, CancellationToken.None); }
                catch { }
            }));
        }

        /// <summary>
        /// Returns null when closing or at the cap, with an error notice at the cap. The new player
        /// is docked inside a panel with 2 px padding, so the panel's BackColor shows as a border.
        /// The player is registered in the frame and id maps and the list before it joins the tile
        /// area. Layout is applied at once so the frame has bounds before the player is shown and
        /// activated.
        /// </summary>
        MainForm AddEmptyPlayer()
        {
            if (closing) return null;
            if (players.Count >= MaximumPlayers) { Report("同時に表示できる動画は16本までです。", true); return null; }
            var frame = new Panel { BackColor = Theme.Border, Padding = new Padding(2), AllowDrop = true };
            var player = new MainForm(new string[0], this) { Dock = DockStyle.Fill };
            frames.Add(player, frame);
            dragIds.Add(player, Guid.NewGuid().ToString("N"));
            players.Add(player);
            frame.Controls.Add(player);
            tileArea.Controls.Add(frame);
            frame.DragEnter += (s, e) => RouteDragEnter(e);
            frame.DragOver += (s, e) => RouteDragOver(e);
            frame.DragDrop += (s, e) => RouteDragDrop(e);
            frame.DragLeave += (s, e) => RouteDragLeave();
            // A player that closes by itself goes through the same cleanup as RemovePlayerAsync.
            player.FormClosed += (s, e) => OnPlayerClosed(player);
            ScheduleLayout();
            ApplyLayout();
            player.Show();
            ActivatePlayer(player);
            return player;
        }

        internal Task AddFilesAsync(IEnumerable<string> files)
        {
            return OpenDroppedFilesAsync(files, null, false);
        }

        /// <summary>
        /// Expands folders and splits subtitles from media, then gives each media path to an
        /// unclaimed empty tile, or to a new one. With replace, the first path goes into the
        /// replacement tile instead. Nothing happens when replace is requested but the replacement
        /// is gone or being removed.
        /// </summary>
        internal async Task OpenDroppedFilesAsync(IEnumerable<string> files, MainForm replacement, bool replace)
        {
            if (closing) return;
            string[] inputs = (files ?? new string[0]).Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
            if (inputs.Length == 0) return;
            // Serialized with other additions; closing is checked again after the wait because it
            // may have started meanwhile.
            await addGate.WaitAsync();
            try
            {
                if (closing) return;
                MainForm destination = replacement != null && players.Contains(replacement) && !removing.Contains(replacement)
                    ? replacement : null;
                if (replace && destination == null) return;
                var expanded = new List<string>();
                foreach (string input in inputs)
                {
                    if (Directory.Exists(input))
                    {
                        // Probing runs on the thread pool; a non-null result means the folder is
                        // passed on whole as one disc input instead of being listed.
                        if (await Task.Run(() => DiscMedia.Probe(input)) != null) expanded.Add(input);
                        else
                        {
                            try
                            {
                                // Takes at most MaximumPlayers + 1 files per folder in natural
                                // order, enough to detect overflow without listing a huge folder.
                                expanded.AddRange(Directory.EnumerateFiles(input).Where(FileTypes.IsMedia).OrderBy(p => p, new MainForm.NaturalPathComparer()).Take(MaximumPlayers + 1));
                            }
                            catch (Exception ex) { Report(MediaPrivacy.SafeSource(ex.Message), true); }
                        }
                    }
                    else expanded.Add(input);
                    // Stops once more paths than tiles are collected; for example, two folders of
                    // 10 media files give 20 > 16, so later inputs are not read.
                    if (expanded.Count > MaximumPlayers) break;
                }
                string[] subtitles = expanded.Where(FileTypes.IsSubtitle).ToArray();
                string[] media = expanded.Where(p => !FileTypes.IsSubtitle(p)).ToArray();
                // The replacement tile is checked again after the awaits above, since it may have
                // closed during folder probing.
                if (replacement != null && (destination == null || !players.Contains(destination) || removing.Contains(destination) || destination.IsDisposed)) return;
                // Subtitle-only input goes to the drop target or else the active tile; with no
                // tile, or no subtitles either, a "nothing playable" notice is shown.
                if (media.Length == 0)
                {
                    MainForm target = destination ?? activePlayer;
                    if (subtitles.Length > 0 && target != null) { await target.OpenTileFilesAsync(subtitles, false); return; }
                    Report("再生できる動画・音声が見つかりませんでした。", true);
                    return;
                }
                // New tiles must be visible, so focus mode ends, except when a single file
                // replaces a tile's content.
                if (!replace || media.Length > 1) focusedPlayer = null;
                var loads = new List<Task>();
                MainForm first = null;
                foreach (string path in media)
                {
                    if (closing) break;
                    // Only the first path uses the replacement tile; the rest look for an empty
                    // tile not claimed and not being removed.
                    MainForm target = replace && first == null
                        ? destination
                        : players.FirstOrDefault(p => !assigned.Contains(p) && !removing.Contains(p) && !p.HasMedia);
                    // If the chosen tile became invalid, assignment stops instead of opening into
                    // it.
                    if (target != null && (removing.Contains(target) || target.IsDisposed || !players.Contains(target)))
                        break;
                    if (target == null) target = AddEmptyPlayer();
                    if (target == null) break;
                    // Claimed before its load is awaited, because the tile still has no media
                    // while loading and would otherwise be picked again for the next path.
                    assigned.Add(target);
                    if (first == null) first = target;
                    // Subtitles travel with the media only when exactly one media file was given;
                    // with several media files each tile gets just its own path.
                    loads.Add(target.OpenTileFilesAsync(subtitles.Length > 0 && media.Length == 1 ? media.Concat(subtitles).ToArray() : new[] { path }, false));
                }
                // Activation and layout happen before the loads are awaited, so the tiles appear
                // while their files open.
                if (first != null) ActivatePlayer(first);
                ApplyLayout();
                await Task.WhenAll(loads);
                // Fewer loads than media files means the cap or closing stopped assignment; for
                // example 20 media files with 16 tiles leaves 4 and shows the limit notice.
                if (media.Length > loads.Count) Report("同時表示は16本までです。残りは動画を閉じてから追加してください。", true);
            }
            finally { addGate.Release(); }
        }

        internal MainForm ActivePlayer { get { return activePlayer; } }
        internal bool IsFullscreen { get { return fullscreen; } }

        /// <summary>
        /// On Windows this also requires IsWindowEnabled, which is false while the window is
        /// disabled, for example under a modal dialog.
        /// </summary>
        internal bool CanShowPlayerControls
        {
            get
            {
                return !closing && Enabled && Visible && WindowState != FormWindowState.Minimized &&
                    (!Program.IsWindows || IsWindowEnabled(Handle));
            }
        }

        /// <summary>
        /// On Windows the foreground window's root must be this form or a tile's floating window.
        /// Elsewhere Form.ActiveForm is compared with this form, each player, and each player's
        /// floating windows.
        /// </summary>
        internal bool IsInputActive
        {
            get
            {
                if (!CanShowPlayerControls) return false;
                if (Program.IsWindows)
                    return OwnsInputMessage(GetForegroundWindow());
                Form active = Form.ActiveForm;
                return ReferenceEquals(active, this) || players.Any(p => ReferenceEquals(p, active) || p.OwnsFloatingWindow(active));
            }
        }

        /// <summary>
        /// Swaps the main menu to the new tile's hosted items, then inserts the layout and
        /// comparison menus before the last hosted item and appends the selection menu. For hosted
        /// items [A, B, C] the result is [A, B, layout, comparison, C, selection]. The selection
        /// text is refreshed every time, for example "n / count".
        /// </summary>
        internal void ActivatePlayer(MainForm player)
        {
            if (closing || player == null || !players.Contains(player) || removing.Contains(player)) return;
            // Recording the pointer here means hover won't move the selection again until the
            // pointer actually moves.
            lastSelectionPointer = Cursor.Position;
            if (!ReferenceEquals(activePlayer, player))
            {
                mainMenu.Items.Clear();
                activePlayer = player;
                mainMenu.Items.AddRange(player.HostedMenuItems);
                // Hosted items are forced available and visible each time they are attached here.
                foreach (ToolStripItem item in player.HostedMenuItems) { item.Available = true; item.Visible = true; }
                mainMenu.Items.Insert(Math.Max(0, mainMenu.Items.Count - 1), layoutMenu);
                mainMenu.Items.Insert(Math.Max(0, mainMenu.Items.Count - 1), comparisonMenu);
                mainMenu.Items.Add(selectionMenu);
                mainMenu.PerformLayout();
                mainMenu.Invalidate();
            }
            selectionMenu.Text = "画面 " + (players.IndexOf(player) + 1) + " / " + players.Count;
            RefreshFrameColors();
        }

        /// <summary>
        /// Always shows the hovered tile's overlay. It changes selection only if the window already
        /// had input and a button is down or the pointer moved since the last selection, and no
        /// tile is mid-interaction. A click that merely brings the window forward therefore doesn't
        /// switch tiles.
        /// </summary>
        internal void ActivatePlayerFromPointer(MainForm player)
        {
            if (!CanShowPlayerControls || MenuIsOpen || dragging || fileDropActive || !ReferenceEquals(
                player, HoveredPlayerAt(Cursor.Position))) return;
            bool wasActive = IsInputActive;
            ShowPlayerControls(player);
            if (!wasActive || ((MouseButtons == MouseButtons.None) && Cursor.Position == lastSelectionPointer)) return;
            if (players.Any(p => p.IsTileInteracting)) return;
            ActivatePlayer(player);
        }

        /// <summary>
        /// A tile claimed for a load becomes free again when nothing ended up loaded into it.
        /// </summary>
        internal void ReleaseUnusedPlayer(MainForm player)
        {
            if (player != null && players.Contains(player) && !player.HasMedia) assigned.Remove(player);
        }

        /// <summary>
        /// The drag target takes precedence with the warning color; the active tile is accented
        /// only when there is more than one tile.
        /// </summary>
        void RefreshFrameColors()
        {
            foreach (var pair in frames)
                pair.Value.BackColor = ReferenceEquals(pair.Key, dragTarget) ? Theme.Warning :
                    ReferenceEquals(pair.Key, activePlayer) && players.Count > 1 ? Theme.Accent : Theme.Border;
        }

        void BuildSelectionMenu()
        {
            selectionMenu.DropDownItems.Clear();
            for (int i = 0; i < players.Count; i++)
            {
                MainForm itemPlayer = players[i];
                var item = new ToolStripMenuItem("画面 " + (i + 1)) { Checked = ReferenceEquals(activePlayer, itemPlayer) };
                item.Click += (s, e) => { ActivatePlayer(itemPlayer); ShowPlayerControls(itemPlayer); };
                selectionMenu.DropDownItems.Add(item);
            }
            selectionMenu.DropDownItems.Add(new ToolStripSeparator());
            var add = new ToolStripMenuItem("空の画面を追加"); add.Click += (s, e) => AddEmptyPlayer();
            // Closes whichever tile is active at click time, not the one active when the menu was
            // built.
            var remove = new ToolStripMenuItem("選択した動画を閉じる"); remove.Click += (s, e) => RemovePlayer(activePlayer);
            selectionMenu.DropDownItems.Add(add);
            selectionMenu.DropDownItems.Add(remove);
        }

        /// <summary>
        /// Only marks the layout stale; the next timer tick applies it, so many requests in one
        /// burst cost one layout.
        /// </summary>
        internal void ScheduleLayout() { layoutDirty = true; }

        /// <summary>
        /// Unknown modes become Auto, and columns are clamped to 1..MaximumColumns (0 becomes 1).
        /// Focus mode ends, and both values are written to the in-memory settings and persisted
        /// before the layout is re-applied.
        /// </summary>
        internal void SetLayout(MultiVideoLayoutMode mode, int columns = 2)
        {
            if (!Enum.IsDefined(typeof(MultiVideoLayoutMode), mode)) mode = MultiVideoLayoutMode.Auto;
            layoutMode = mode;
            layoutColumns = Math.Max(1, Math.Min(MultiVideoLayout.MaximumColumns, columns));
            focusedPlayer = null;
            settings.MultiVideoLayout = mode.ToString();
            settings.MultiVideoColumns = layoutColumns;
            SaveSetting(s => { s.MultiVideoLayout = settings.MultiVideoLayout; s.MultiVideoColumns = layoutColumns; });
            HideAllOverlays();
            ScheduleLayout();
            ApplyLayout();
        }

        /// <summary>
        /// Mode and column items show a check only when no tile is focused; the focus item shows
        /// one when a tile is.
        /// </summary>
        void BuildLayoutMenu()
        {
            layoutMenu.DropDownItems.Clear();
            string[] modeNames = { "自動（動画とウィンドウに合わせる）", "格子", "縦に並べる", "横に並べる" };
            MultiVideoLayoutMode[] modes = {
                MultiVideoLayoutMode.Auto, MultiVideoLayoutMode.Grid,
                MultiVideoLayoutMode.Vertical, MultiVideoLayoutMode.Horizontal };
            for (int i = 0; i < modes.Length; i++)
            {
                MultiVideoLayoutMode mode = modes[i];
                var item = new ToolStripMenuItem(modeNames[i]) {
                    Checked = layoutMode == mode && focusedPlayer == null };
                // Passing the current column count keeps it unchanged while switching to a mode
                // that doesn't use it.
                item.Click += (s, e) => SetLayout(mode, layoutColumns);
                layoutMenu.DropDownItems.Add(item);
            }
            var columns = new ToolStripMenuItem("列数を指定");
            for (int n = 1; n <= MultiVideoLayout.MaximumColumns; n++)
            {
                int count = n;
                var item = new ToolStripMenuItem(count + "列") { Checked = focusedPlayer == null
                    && layoutMode == MultiVideoLayoutMode.Columns && layoutColumns == count };
                item.Click += (s, e) => SetLayout(MultiVideoLayoutMode.Columns, count);
                columns.DropDownItems.Add(item);
            }
            layoutMenu.DropDownItems.Add(columns);
            layoutMenu.DropDownItems.Add(new ToolStripSeparator());
            var focus = new ToolStripMenuItem("選択した動画だけを表示") { Checked = focusedPlayer != null };
            focus.Click += (s, e) => ToggleFocusPlayer(activePlayer);
            layoutMenu.DropDownItems.Add(focus);
            var full = new ToolStripMenuItem("全画面 / 戻す") { ShortcutKeyDisplayString = "F11", Checked = fullscreen };
            full.Click += (s, e) => ToggleFullscreen();
            layoutMenu.DropDownItems.Add(full);
        }

        /// <summary>
        /// Focusing the already-focused tile returns to the normal layout; focusing another tile
        /// switches focus to it.
        /// </summary>
        internal void ToggleFocusPlayer(MainForm player)
        {
            if (player == null || !players.Contains(player)) return;
            focusedPlayer = ReferenceEquals(focusedPlayer, player) ? null : player;
            ActivatePlayer(player);
            HideAllOverlays();
            ScheduleLayout();
            ApplyLayout();
        }

        /// <summary>
        /// Does nothing while the tile area has no size, leaving layoutDirty set so the timer
        /// retries. Bounds are computed for every tile in list order. In focus mode the focused
        /// tile takes the whole area and the others are hidden along with their overlays and input
        /// surfaces.
        /// </summary>
        void ApplyLayout()
        {
            if (closing || tileArea.ClientSize.Width <= 0 || tileArea.ClientSize.Height <= 0) return;
            layoutDirty = false;
            Rectangle[] bounds = MultiVideoLayout.Calculate(tileArea.ClientRectangle,
                players.Select(p => p.TileAspectRatio).ToArray(), layoutMode, layoutColumns, TileGap);
            tileArea.SuspendLayout();
            for (int i = 0; i < players.Count; i++)
            {
                Panel frame = frames[players[i]];
                bool visible = focusedPlayer == null || ReferenceEquals(focusedPlayer, players[i]);
                Rectangle target = ReferenceEquals(focusedPlayer, players[i]) ? tileArea.ClientRectangle : bounds[i];
                // Overlays are hidden whenever a frame moves or resizes; OnHoverTick shows them
                // again at the new place.
                if (frame.Bounds != target) { players[i].HideTileOverlay(); frame.Bounds = target; }
                frame.Visible = visible;
                if (!visible) { players[i].HideTileOverlay(); players[i].HideTileInputSurface(); }
            }
            tileArea.ResumeLayout(true);
            // Input surfaces are repositioned after layout resumes, so they follow the frames'
            // final bounds.
            UpdateInputSurfaces();
        }

        /// <summary>
        /// Only list positions change; each player keeps its own frame, which then receives the
        /// other position's bounds.
        /// </summary>
        internal void SwapPlayers(MainForm first, MainForm second)
        {
            int a = players.IndexOf(first), b = players.IndexOf(second);
            if (a < 0 || b < 0 || a == b) return;
            players[a] = second; players[b] = first;
            HideAllOverlays(); ScheduleLayout(); ApplyLayout(); ActivatePlayer(first);
        }

        /// <summary>
        /// Needs at least two tiles. DoDragDrop blocks until the drag ends, and during that time
        /// the dragging flag suppresses overlays and hover selection. The finally resets the flag
        /// and highlight even if the drag throws.
        /// </summary>
        internal void BeginTileDrag(MainForm player)
        {
            if (closing || dragging || players.Count < 2 || !players.Contains(player)) return;
            ActivatePlayer(player);
            HideAllOverlays();
            dragging = true;
            try
            {
                var data = new DataObject();
                data.SetData(TileDragFormat, false, dragIds[player]);
                DoDragDrop(data, DragDropEffects.Move);
            }
            finally { dragging = false; ClearDragTarget(); }
        }

        /// <summary>
        /// Returns the first visible tile, not being removed, whose frame covers the screen point,
        /// or null.
        /// </summary>
        MainForm PlayerAt(Point screen)
        {
            return players.FirstOrDefault(p => !removing.Contains(p) &&
                frames[p].Visible && frames[p].RectangleToScreen(frames[p].ClientRectangle).Contains(screen));
        }

        /// <summary>
        /// Rejects points covered by another window. On Windows the window under the point must
        /// belong to this form or a tile's floating window. Elsewhere an unrelated active form
        /// whose bounds contain the point hides the tile.
        /// </summary>
        MainForm HoveredPlayerAt(Point screen)
        {
            MainForm candidate = PlayerAt(screen);
            if (candidate == null) return null;
            if (Program.IsWindows)
                return OwnsInputMessage(WindowFromPoint(screen)) ? candidate : null;
            Form active = Form.ActiveForm;
            if (active != null && !ReferenceEquals(active, this) &&
                !players.Any(p => ReferenceEquals(p, active) || p.OwnsFloatingWindow(active)) &&
                active.Visible && active.Bounds.Contains(screen))
                return null;
            return candidate;
        }

        /// <summary>
        /// Only one popup is tracked; switching to another unsubscribes from the previous one so a
        /// stale Closed event can't clear the new one.
        /// </summary>
        internal void TrackPopup(ContextMenuStrip popup)
        {
            if (ReferenceEquals(trackedPopup, popup)) return;
            if (trackedPopup != null) trackedPopup.Closed -= OnTrackedPopupClosed;
            trackedPopup = popup;
            popup.Closed += OnTrackedPopupClosed;
        }

        void OnTrackedPopupClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            var popup = sender as ContextMenuStrip;
            if (popup != null) popup.Closed -= OnTrackedPopupClosed;
            if (ReferenceEquals(trackedPopup, popup)) trackedPopup = null;
        }

        /// <summary>
        /// True when the tracked popup is visible or any top-level menu dropdown is open.
        /// </summary>
        bool MenuIsOpen
        {
            get
            {
                return trackedPopup != null && trackedPopup.Visible ||
                    mainMenu.Items.OfType<ToolStripMenuItem>().Any(i => i.DropDown.Visible);
            }
        }

        /// <summary>
        /// Stamps the hover time before showing, so OnHoverTick keeps the overlay for the next
        /// second.
        /// </summary>
        void ShowPlayerControls(MainForm player) { lastHover[player] = DateTime.UtcNow; player.ShowTileOverlay(players.IndexOf(player)); }

        /// <summary>
        /// Each tick applies pending layout, tracks drop-feedback timeouts and expires the notice.
        /// It then saves geometry once it has been still for 450 ms, and reveals the menu in
        /// fullscreen when the pointer nears the top. Finally it picks the hovered tile and shows
        /// or hides each overlay. Pointer movement is measured between ticks.
        /// </summary>
        void OnHoverTick(object sender, EventArgs e)
        {
            if (closing) return;
            if (layoutDirty) ApplyLayout();
            UpdateInputSurfaces();
            DateTime now = DateTime.UtcNow;
            Point pointerNow = Cursor.Position;
            UpdateDropFeedbackLifetime(now, pointerNow);
            bool pointerMoved = pointerNow != lastSelectionPointer;
            lastSelectionPointer = pointerNow;
            if (notice.Visible && now >= noticeUntil) { notice.Visible = false; ScheduleLayout(); }
            if (geometryDirty && (now - geometryChanged).TotalMilliseconds > 450) SaveGeometry();
            if (fullscreen)
            {
                // In fullscreen the menu zone is an 8 px strip at the top, growing to the menu
                // height plus 4 once shown, so moving down onto the menu keeps it visible.
                bool inMenuZone = MenuIsOpen || (IsInputActive && pointerNow.Y < Top +
                    (mainMenu.Visible ? mainMenu.Height + 4 : 8) && pointerNow.X >= Left && pointerNow.X < Right);
                if (mainMenu.Visible != inMenuZone) { mainMenu.Visible = inMenuZone; ScheduleLayout(); }
            }
            bool inputActive = IsInputActive;
            // Key state is reset when input leaves, since the matching key-ups may be delivered
            // elsewhere.
            if (!inputActive) { capturedKeys.Clear(); groupSpaceHeld = false; }
            if (!CanShowPlayerControls || dragging || fileDropActive) { HideAllOverlays(); return; }
            MainForm hovered = HoveredPlayerAt(pointerNow);
            if (hovered != null && !MenuIsOpen)
            {
                // Hover moves the selection only while the window has input, the pointer moved
                // this tick, and no tile is mid-interaction.
                if (inputActive && pointerMoved && !players.Any(p => p.IsTileInteracting)) ActivatePlayer(hovered);
                lastHover[hovered] = now;
            }
            foreach (MainForm player in players)
            {
                // The active tile counts as interacting while a menu is open, so its overlay stays
                // up under the menu.
                bool interacting = player.IsTileInteracting || (MenuIsOpen && ReferenceEquals(activePlayer, player));
                if (ReferenceEquals(player, hovered) || interacting) lastHover[player] = now;
                DateTime last;
                bool recentlyHovered = lastHover.TryGetValue(player, out last) && (now - last).TotalSeconds < 1;
                if (frames[player].Visible && (interacting || recentlyHovered)) player.ShowTileOverlay(players.IndexOf(player));
                else if (player.IsTileOverlayVisible) player.HideTileOverlay();
            }
        }

        void HideAllOverlays() { foreach (MainForm player in players) player.HideTileOverlay(); }

        void HideAllInputSurfaces() { HideAllOverlays(); foreach (MainForm player in players) player.HideTileInputSurface(); }
        void UpdateInputSurfaces() { foreach (MainForm player in players) player.UpdateTileInputSurface(); }

        /// <summary>
        /// Runs for every message in the application. Key-up clears the held Space and is swallowed
        /// only if its key-down was captured. Wheel messages over a tile go to that tile even when
        /// the window lacks focus. Key-down and character messages are considered only when this
        /// window has input and owns the target window.
        /// </summary>
        public bool PreFilterMessage(ref Message message)
        {
            if (message.Msg == WM_KEYUP || message.Msg == WM_SYSKEYUP)
            {
                // The low 16 bits of WParam hold the virtual key code.
                Keys releasedKey = (Keys)(message.WParam.ToInt32() & 0xffff);
                if (releasedKey == Keys.Space) groupSpaceHeld = false;
                // The captured key is removed first and unconditionally, so a key-up arriving
                // after focus moved still clears it.
                return capturedKeys.Remove(releasedKey) && IsInputActive && OwnsInputMessage(message.HWnd);
            }
            if (message.Msg == WM_MOUSEWHEEL && CanReceiveWheelInput &&
                !MenuIsOpen && OwnsInputMessage(message.HWnd))
            {
                MainForm hovered = PlayerAt(Cursor.Position);
                if (hovered == null) return false;
                // The high word of WParam is the signed wheel delta; for example a high word of
                // 0xFF88 becomes -120, one notch toward the user.
                int delta = (short)((long)message.WParam >> 16);
                long keyFlags = (long)message.WParam & 0xffff;
                // Low-word flags 0x0008 and 0x0004 are the Control and Shift key states carried
                // with the wheel message.
                Keys modifiers = (((keyFlags & 0x0008) != 0) ? Keys.Control : Keys.None) |
                    (((keyFlags & 0x0004) != 0) ? Keys.Shift : Keys.None);
                HandleTileWheel(hovered, delta, modifiers); return true;
            }
            if (!IsInputActive || !OwnsInputMessage(message.HWnd)) return false;
            if (message.Msg == WM_CHAR || message.Msg == WM_SYSCHAR)
            {
                // While any captured key is down its character messages are swallowed, so a
                // handled key doesn't also type into a focused control.
                if (!MenuIsOpen && capturedKeys.Count > 0) return true;
            }
            if (message.Msg == WM_KEYDOWN || message.Msg == WM_SYSKEYDOWN)
            {
                if (activePlayer != null)
                {
                    // Combines the key code with the current modifier state, producing the same
                    // shape of Keys value ProcessCmdKey receives.
                    Keys key = (Keys)(message.WParam.ToInt32() | (int)ModifierKeys);
                    Keys capturable = key & Keys.KeyCode;
                    // Add fails when the key is already captured, which marks the message as a
                    // repeat.
                    bool repeated = !capturedKeys.Add(capturable);
                    bool handled = false;
                    try
                    { handled = TryHandleGroupSpace(key, repeated || IsRepeatedKey(message)) || InputPlayer(key).HandleFixedPlayerKey(key) || (!MenuIsOpen && TryHandleHostKey(key)); return handled; }
                    finally
                    { if (!handled && !repeated) capturedKeys.Remove(capturable); }
                }
            }
            return false;
        }

        /// <summary>
        /// Windows compares the root ancestor with this form and the tiles' floating windows;
        /// elsewhere the handle's owning form is compared with this form, each player, and their
        /// floating windows.
        /// </summary>
        bool OwnsInputMessage(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return false;
            if (Program.IsWindows)
            {
                IntPtr root = GetAncestor(handle, GA_ROOT);
                return root == Handle || players.Any(p => p.OwnsFloatingHandle(root));
            }
            Control source = Control.FromChildHandle(handle);
            Form form = source == null ? null : source.FindForm();
            return ReferenceEquals(form, this) || players.Any(p => ReferenceEquals(p, form) || p.OwnsFloatingWindow(form));
        }

        /// <summary>
        /// Catches keys that reach the form's own command-key processing rather than being consumed
        /// by the filter.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (IsInputActive && TryHandleGroupSpace(keyData, IsRepeatedKey(msg))) return true;
            if (IsInputActive && TryHandleHostKey(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Alt+F4 closes and Ctrl+Shift+T opens comparison. Ctrl+Tab cycles tiles: with 3 tiles and
        /// the third active, (2 + 1) % 3 selects the first, and with no active tile IndexOf gives
        /// -1 so the first is chosen. Other keys go to the input tile.
        /// </summary>
        bool TryHandleHostKey(Keys keyData)
        {
            if (keyData == (Keys.F4 | Keys.Alt)) { Close(); return true; }
            if (keyData == (Keys.T | Keys.Shift | Keys.Control)) { ShowComparisonWindow(); return true; }
            if (keyData == (Keys.Tab | Keys.Control) && players.Count > 0)
            { ActivatePlayer(players[(players.IndexOf(activePlayer) + 1) % players.Count]); ShowPlayerControls(activePlayer); return true; }
            MainForm inputPlayer = InputPlayer(keyData);
            return inputPlayer != null && inputPlayer.TryHandlePlayerKey(keyData);
        }

        /// <summary>
        /// Before a key is handled, selection moves to the tile under the pointer if the pointer
        /// moved since the last selection and nothing blocks hover. Shift with Space or an arrow
        /// key leaves the selection alone.
        /// </summary>
        MainForm InputPlayer(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            bool doesNotMoveSelection = (keyData & Keys.Shift) != 0 && (key == Keys.Space || key == Keys.Left ||
                key == Keys.Right || key == Keys.Up || key == Keys.Down);
            bool pointerMoved = IsInputActive && !MenuIsOpen && !dragging && !fileDropActive &&
                Cursor.Position != lastSelectionPointer;
            if (!doesNotMoveSelection && pointerMoved && !players.Any(p => p.IsTileInteracting))
            {
                MainForm hovered = PlayerAt(Cursor.Position);
                if (hovered != null) ActivatePlayer(hovered);
            }
            return activePlayer;
        }

        /// <summary>
        /// Entering fullscreen saves geometry first, because SaveGeometry skips while fullscreen,
        /// then goes borderless over the whole monitor with the menu hidden. Leaving restores the
        /// border, the saved bounds and maximized state, and the dark title. restoring stays true
        /// throughout so these changes aren't recorded.
        /// </summary>
        internal void ToggleFullscreen()
        {
            if (closing) return;
            HideAllOverlays();
            SuspendLayout();
            if (!fullscreen)
            {
                SaveGeometry();
                beforeFullState = WindowState;
                // A maximized window's Bounds is the maximized rectangle, so normalBounds is used
                // to remember its restored size.
                beforeFullBounds = WindowState == FormWindowState.Normal ? Bounds : normalBounds;
                restoring = true;
                fullscreen = true;
                // The window is set to Normal first so the explicit Bounds that follow take effect
                // instead of the maximized size.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = Screen.FromControl(this).Bounds;
                mainMenu.Visible = false;
            }
            else
            {
                restoring = true;
                fullscreen = false;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = beforeFullBounds;
                if (beforeFullState == FormWindowState.Maximized) WindowState = FormWindowState.Maximized;
                mainMenu.Visible = true;
                NativeMethods.DarkTitle(Handle);
            }
            restoring = false;
            ResumeLayout(true);
            ScheduleLayout();
            ApplyLayout();
        }

        internal void ExitFullscreen() { if (fullscreen) ToggleFullscreen(); }
        /// <summary>
        /// Flips always-on-top and persists the new value.
        /// </summary>
        internal void ToggleTopmost() { TopMost = !TopMost; settings.AlwaysOnTop = TopMost; SaveSetting(s => s.AlwaysOnTop = settings.AlwaysOnTop); }

        /// <summary>
        /// Requests the system stay awake while any tile is playing.
        /// </summary>
        internal void UpdatePlaybackPowerState()
        {
            NativeMethods.KeepAwake(players.Any(p => p.IsPlaying));
        }

        /// <summary>
        /// Fire-and-forget; failures surface as a notice through RunHostAction.
        /// </summary>
        internal void RemovePlayer(MainForm player)
        {
            if (player != null) RunHostAction(() => RemovePlayerAsync(player));
        }

        /// <summary>
        /// removing.Add fails for a player already being removed, so a second request is ignored.
        /// If the player is still undisposed after its close, the close did not go through and the
        /// mark is lifted. Otherwise cleanup runs, and it returns early if FormClosed already did
        /// it.
        /// </summary>
        internal async Task RemovePlayerAsync(MainForm player)
        {
            if (closing || player == null || !players.Contains(player) || !removing.Add(player)) return;
            await player.CloseHostedAsync();
            if (!player.IsDisposed) { removing.Remove(player); return; }
            OnPlayerClosed(player);
        }

        /// <summary>
        /// Drops the player from every per-player collection and disposes its frame. Unless the
        /// window is closing, it keeps at least one tile, reactivates a tile and re-lays out. The
        /// keep-awake state is refreshed in all cases.
        /// </summary>
        void OnPlayerClosed(MainForm player)
        {
            if (!players.Contains(player)) return;
            // The menu holds the closing player's items, so it is emptied before the player goes.
            if (ReferenceEquals(activePlayer, player)) { mainMenu.Items.Clear(); activePlayer = null; }
            players.Remove(player);
            assigned.Remove(player);
            removing.Remove(player);
            lastHover.Remove(player);
            dragIds.Remove(player);
            Panel frame;
            if (frames.TryGetValue(player, out frame)) { frames.Remove(player); frame.Controls.Remove(player); frame.Dispose(); }
            if (ReferenceEquals(focusedPlayer, player)) focusedPlayer = null;
            if (!closing)
            {
                if (players.Count == 0) AddEmptyPlayer();
                // When the closed tile was active, activePlayer is now null and the first
                // remaining tile is selected.
                ActivatePlayer(activePlayer ?? players.FirstOrDefault());
                ScheduleLayout(); ApplyLayout();
            }
            UpdatePlaybackPowerState();
        }

        /// <summary>
        /// The first close request is cancelled while the hosted players close asynchronously;
        /// afterwards allowClose lets the repeated Close go through. Requests arriving while
        /// closing is under way are cancelled and ignored. The finally makes the window close even
        /// if a player's close throws.
        /// </summary>
        async void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (allowClose) return;
            e.Cancel = true;
            if (closing) return;
            // Saved before closing is set; the timer stops right after, so a pending debounced
            // save would otherwise be lost.
            SaveGeometry();
            closing = true;
            CloseComparisonWindow();
            hoverTimer.Stop();
            ClearDragTarget();
            HideAllInputSurfaces();
            try { await Task.WhenAll(players.ToArray().Select(p => p.CloseHostedAsync())); }
            finally { allowClose = true; NativeMethods.KeepAwake(false); Close(); }
        }

        /// <summary>
        /// Informational status from a tile is shown only when that tile is active; errors from any
        /// tile are always shown.
        /// </summary>
        internal void ReportTileStatus(MainForm source, string message, bool error)
        {
            if (ReferenceEquals(source, activePlayer) || error) Report(message, error);
        }

        /// <summary>
        /// Text passes through MediaPrivacy.SafeSource before display. Errors stay 12 s and
        /// information 5 s, after which OnHoverTick hides the bar and lays out again.
        /// </summary>
        void Report(string message, bool error = false)
        {
            if (closing) return;
            notice.Text = MediaPrivacy.SafeSource(message ?? "");
            notice.ForeColor = error ? Theme.Warning : Theme.Muted;
            notice.Visible = true;
            noticeUntil = DateTime.UtcNow.AddSeconds(error ? 12 : 5);
            ScheduleLayout();
        }

        /// <summary>
        /// Cancellation ends silently; any other exception becomes an error notice instead of
        /// propagating.
        /// </summary>
        async Task RunHostTask(Func<Task> action)
        {
            try { await action(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Report(ex.Message, true); }
        }

        /// <summary>
        /// async void wrapper so event handlers can start host work; exceptions are contained by
        /// RunHostTask.
        /// </summary>
        async void RunHostAction(Func<Task> action) { await RunHostTask(action); }

        /// <summary>
        /// A failed write reports the store's last error; the in-memory settings keep the new
        /// value.
        /// </summary>
        void SaveSetting(Action<PlayerSettings> change)
        {
            if (!store.Update(change)) Report("設定を保存できませんでした: " + store.LastError, true);
        }

        /// <summary>
        /// Uses the first screen whose working area meets the saved rectangle, or else the primary
        /// screen. Size is scaled by current DPI over saved DPI (floored at 48): 1100 x 700 saved
        /// at 96 and restored at 144 becomes 1650 x 1050, clamped to the minimum size and the
        /// working area. An X or Y of int.MinValue centres the window, and position is clamped so
        /// the whole window stays inside the working area.
        /// </summary>
        void RestoreGeometry()
        {
            Rectangle previous = new Rectangle(settings.WindowX, settings.WindowY, settings.WindowWidth, settings.WindowHeight);
            Rectangle screen = (System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => s.WorkingArea.IntersectsWith(previous)) ?? System.Windows.Forms.Screen.PrimaryScreen).WorkingArea;
            float currentDpi;
            using (Graphics graphics = CreateGraphics()) currentDpi = graphics.DpiX;
            double factor = currentDpi / Math.Max(48, (double)settings.WindowDpi);
            int width = Math.Min(screen.Width, Math.Max(MinimumSize.Width, (int)Math.Round(settings.WindowWidth * factor)));
            int height = Math.Min(screen.Height, Math.Max(MinimumSize.Height, (int)Math.Round(settings.WindowHeight * factor)));
            int x = settings.WindowX == int.MinValue ? screen.Left + (screen.Width - width) / 2 : settings.WindowX;
            int y = settings.WindowY == int.MinValue ? screen.Top + (screen.Height - height) / 2 : settings.WindowY;
            Bounds = new Rectangle(
                Math.Max(screen.Left, Math.Min(screen.Right - width, x)),
                Math.Max(screen.Top, Math.Min(screen.Bottom - height, y)),
                width, height);
            normalBounds = Bounds;
            // Maximizing after setting Bounds leaves the restored size as the one the window
            // returns to.
            if (settings.Maximized) WindowState = FormWindowState.Maximized;
        }

        /// <summary>
        /// Ignored while restoring, closing, fullscreen or minimized. Otherwise the restored bounds
        /// are remembered and the change time stamped, so OnHoverTick saves after the window has
        /// been still for 450 ms.
        /// </summary>
        void OnGeometryChanged()
        {
            if (restoring || closing || fullscreen || WindowState == FormWindowState.Minimized) return;
            if (WindowState == FormWindowState.Normal) normalBounds = Bounds;
            geometryDirty = true; geometryChanged = DateTime.UtcNow;
        }

        /// <summary>
        /// Writes only pending changes, skipping rectangles under 100 px on either side. It stores
        /// the current DPI so RestoreGeometry can rescale. The dirty flag is cleared only when the
        /// write succeeds, so a failed write is retried on a later tick.
        /// </summary>
        void SaveGeometry()
        {
            if (!geometryDirty || restoring || fullscreen || WindowState == FormWindowState.Minimized) return;
            Rectangle rect = WindowState == FormWindowState.Normal ? Bounds : normalBounds;
            if (rect.Width < 100 || rect.Height < 100) return;
            int dpi;
            using (Graphics graphics = CreateGraphics()) dpi = (int)Math.Round(graphics.DpiX);
            if (store.Update(s => {
                s.WindowX = rect.X; s.WindowY = rect.Y; s.WindowWidth = rect.Width; s.WindowHeight = rect.Height;
                s.WindowDpi = dpi; s.Maximized = WindowState == FormWindowState.Maximized;
            })) geometryDirty = false;
        }

        /// <summary>
        /// Disposes a copy of the player list, since disposing a player can raise FormClosed and
        /// remove it from the list.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                System.Windows.Forms.Application.RemoveMessageFilter(this);
                foreach (MainForm player in players.ToArray()) player.Dispose();
                hoverTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Finds the player whose drag id matches the payload; when none matches, FirstOrDefault
        /// yields a default pair whose Key is null. Any data access error also yields null.
        /// </summary>
        MainForm DragSource(IDataObject data)
        {
            try
            {
                if (data == null || !data.GetDataPresent(TileDragFormat, false)) return null;
                string id = data.GetData(TileDragFormat, false) as string;
                return dragIds.FirstOrDefault(p => p.Value == id).Key;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the non-blank dropped file paths, or null when the data has no file list or
        /// can't be read.
        /// </summary>
        static string[] DroppedPaths(IDataObject data)
        {
            try
            {
                if (data == null || !data.GetDataPresent(DataFormats.FileDrop)) return null;
                var value = data.GetData(DataFormats.FileDrop) as string[];
                return value == null ? null : value.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
            }
            catch { return null; }
        }

        /// <summary>
        /// Enter and over share one routine, so feedback is set up from the first event.
        /// </summary>
        internal void RouteDragEnter(DragEventArgs e)
        {
            RouteDragOver(e);
        }

        /// <summary>
        /// For a tile drag, the tile under the pointer is highlighted if it isn't the source, and
        /// Move is offered. For a file drag, every visible tile shows a numbered hint whose mode is
        /// subtitles, replace or add, and Copy is offered. Subtitle-only drops need a tile under
        /// the pointer.
        /// </summary>
        internal void RouteDragOver(DragEventArgs e)
        {
            e.Effect = DragDropEffects.None;
            if (closing || !Enabled) { ClearDragTarget(); return; }
            Point screen = new Point(e.X, e.Y);
            MainForm destination = PlayerAt(screen);
            MainForm source = DragSource(e.Data);
            if (source != null)
            {
                ClearFileDropHints();
                dragTarget = !ReferenceEquals(destination, source) && !removing.Contains(source) ? destination : null;
                if (dragTarget != null && (e.AllowedEffect & DragDropEffects.Move) != 0)
                    e.Effect = DragDropEffects.Move;
                RefreshFrameColors();
                return;
            }
            string[] paths = DroppedPaths(e.Data);
            if (paths == null || paths.Length == 0 || (e.AllowedEffect & DragDropEffects.Copy) == 0)
            { ClearDragTarget(); return; }
            bool subtitlesOnly = paths.All(FileTypes.IsSubtitle);
            bool multipleMedia = paths.Count(p => !FileTypes.IsSubtitle(p)) > 1;
            if (subtitlesOnly && destination == null) { ClearDragTarget(); return; }
            // The pointer inside the destination video's central replace area turns the drop into
            // a replacement rather than an addition.
            bool centerReplace = destination != null && VideoInputWindow.DropReplaceBounds(destination.TileVideoBounds).Contains(screen);
            fileDropActive = true;
            fileDragLeaving = false;
            fileDragLastSeen = DateTime.UtcNow;
            dragTarget = destination;
            HideAllOverlays();
            for (int i = 0; i < players.Count; i++)
            {
                MainForm player = players[i];
                if (frames[player].Visible && !removing.Contains(player))
                    player.ShowTileDropHint(i + 1, ReferenceEquals(player, destination),
                        subtitlesOnly ? "subtitles" : centerReplace ? "replace" : "add", multipleMedia);
            }
            RefreshFrameColors();
            e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Reads the payload and hit-tests before ClearDragTarget resets the feedback. A tile drag
        /// onto another tile swaps them; a file drop opens the files into or beside the
        /// destination. Replacement is decided again from the drop point itself.
        /// </summary>
        internal void RouteDragDrop(DragEventArgs e)
        {
            MainForm movedPlayer = DragSource(e.Data);
            MainForm destination = PlayerAt(new Point(e.X, e.Y));
            string[] paths = movedPlayer == null ? DroppedPaths(e.Data) : null;
            bool replace = destination != null && VideoInputWindow.DropReplaceBounds(destination.TileVideoBounds)
                .Contains(new Point(e.X, e.Y));
            ClearDragTarget();
            e.Effect = DragDropEffects.None;
            if (closing || !Enabled) return;
            if (movedPlayer != null && destination != null && !ReferenceEquals(movedPlayer, destination) &&
                !removing.Contains(movedPlayer) && (e.AllowedEffect & DragDropEffects.Move) != 0)
            { e.Effect = DragDropEffects.Move; SwapPlayers(movedPlayer, destination); return; }
            if (paths == null || paths.Length == 0 || (e.AllowedEffect & DragDropEffects.Copy) == 0) return;
            if (paths.All(FileTypes.IsSubtitle) && destination == null) return;
            e.Effect = DragDropEffects.Copy;
            if (destination != null) ActivatePlayer(destination);
            RunHostAction(() => OpenDroppedFilesAsync(paths, destination, replace));
        }

        /// <summary>
        /// For file drags, a leave is only confirmed 80 ms later; a DragOver in between clears
        /// fileDragLeaving, so crossing between child controls does not flash the hints off.
        /// </summary>
        internal void RouteDragLeave()
        {
            if (fileDropActive) { fileDragLeaving = true; fileDragLeaveAt = DateTime.UtcNow.AddMilliseconds(80); return; }
            dragTarget = null;
            RefreshFrameColors();
        }

        /// <summary>
        /// Variant used for drops onto a tile's playlist: only the destination shows a hint, in
        /// playlist or subtitles mode, and the other tiles' hints are cleared. Tile drags are
        /// passed to the normal router.
        /// </summary>
        internal void RoutePlaylistDragOver(MainForm destination, DragEventArgs e)
        {
            if (DragSource(e.Data) != null) { RouteDragOver(e); return; }
            e.Effect = DragDropEffects.None;
            string[] paths = DroppedPaths(e.Data);
            if (closing || !Enabled || destination == null || removing.Contains(destination) || !players.Contains(destination) || paths == null || paths.Length == 0 || (e.AllowedEffect & DragDropEffects.Copy) == 0)
            { ClearDragTarget(); return; }
            bool subtitlesOnly = paths.All(FileTypes.IsSubtitle);
            fileDropActive = true;
            fileDragLeaving = false;
            fileDragLastSeen = DateTime.UtcNow;
            dragTarget = destination;
            HideAllOverlays();
            foreach (MainForm player in players)
            {
                if (ReferenceEquals(player, destination))
                    player.ShowTileDropHint(players.IndexOf(player) + 1, true, subtitlesOnly ? "subtitles" : "playlist", false);
                else player.ClearTileDropHint();
            }
            RefreshFrameColors();
            e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Appends the dropped paths to the destination's playlist; the tile is marked as claimed
        /// when any media file is among them, so later additions don't treat it as empty.
        /// </summary>
        internal void RoutePlaylistDragDrop(MainForm destination, DragEventArgs e)
        {
            if (DragSource(e.Data) != null) { RouteDragDrop(e); return; }
            string[] paths = DroppedPaths(e.Data);
            ClearDragTarget();
            e.Effect = DragDropEffects.None;
            if (closing || !Enabled || destination == null || removing.Contains(destination) || !players.Contains(destination) || paths == null || paths.Length == 0 || (e.AllowedEffect & DragDropEffects.Copy) == 0) return;
            e.Effect = DragDropEffects.Copy;
            ActivatePlayer(destination);
            if (paths.Any(p => !FileTypes.IsSubtitle(p))) assigned.Add(destination);
            RunHostAction(() => destination.AppendTileFilesAsync(paths));
        }

        /// <summary>
        /// Clears file-drop feedback once a leave is confirmed, or the window is disabled or
        /// minimized. It also clears it when no drag-over has arrived for 750 ms and the button is
        /// up or the pointer is outside the client area, which catches drags that ended without a
        /// leave or drop.
        /// </summary>
        void UpdateDropFeedbackLifetime(DateTime now, Point pointer)
        {
            if (!fileDropActive) return;
            bool pointerReleasedElsewhere = (now - fileDragLastSeen).TotalMilliseconds > 750 && (MouseButtons == MouseButtons.None || !RectangleToScreen(ClientRectangle).Contains(pointer));
            bool leaveConfirmed = fileDragLeaving && now >= fileDragLeaveAt;
            if (!Enabled || WindowState == FormWindowState.Minimized || leaveConfirmed || pointerReleasedElsewhere)
                ClearDragTarget();
        }

        /// <summary>
        /// Clears hints and leave tracking only when a file drop is showing feedback.
        /// </summary>
        void ClearFileDropHints()
        {
            if (!fileDropActive) return;
            fileDropActive = false;
            fileDragLeaving = false;
            foreach (MainForm player in players) player.ClearTileDropHint();
        }

        void ClearDragTarget()
        {
            ClearFileDropHints();
            dragTarget = null;
            RefreshFrameColors();
        }

        /// <summary>
        /// Unlike IsInputActive this does not require focus, so wheeling over a tile of an inactive
        /// window still reaches it.
        /// </summary>
        bool CanReceiveWheelInput
        {
            get
            {
                return !closing && Enabled && Visible && WindowState != FormWindowState.Minimized;
            }
        }

        /// <summary>
        /// Bit 30 of a key-down message's lParam is the previous key state, set when the message
        /// comes from autorepeat.
        /// </summary>
        static bool IsRepeatedKey(Message message)
        {
            return Program.IsWindows && ((long)message.LParam & (1L << 30)) != 0;
        }

        /// <summary>
        /// While the group Space is held, every Space press with any modifiers is absorbed. Exactly
        /// Shift+Space, with no menu open, starts group play/pause once; autorepeats are absorbed
        /// without toggling again.
        /// </summary>
        bool TryHandleGroupSpace(Keys keys, bool repeated)
        {
            if ((keys & Keys.KeyCode) == Keys.Space && groupSpaceHeld) return true;
            if (keys != (Keys.Space | Keys.Shift) || MenuIsOpen) return false;
            groupSpaceHeld = true;
            if (!repeated) PerformGroupAction("group-playpause", activePlayer);
            return true;
        }

        /// <summary>
        /// Shift+wheel changes group volume by 5 per whole notch. Deltas 60 then 60 give one step
        /// on the second event; -120 gives -5. Division truncates toward zero, so +60 followed by
        /// -120 leaves a remainder of -60 and no step. Other wheel input, with its Control state,
        /// goes to the tile under the pointer.
        /// </summary>
        internal void HandleTileWheel(MainForm source, int delta, Keys modifiers)
        {
            if (!CanReceiveWheelInput || MenuIsOpen || source == null || !players.Contains(source) || delta == 0) return;
            if ((modifiers & Keys.Shift) != 0)
            {
                groupWheelRemainder += delta;
                int steps = groupWheelRemainder / WHEEL_DELTA;
                groupWheelRemainder %= WHEEL_DELTA;
                if (steps != 0) QueueGroupAction("group-volume", steps * 5, source);
            }
            else source.HandlePlayerWheel(delta, (modifiers & Keys.Control) != 0);
            ShowPlayerControls(source);
        }

        /// <summary>
        /// Requires input and no open menu. Seeks move 5 or 30 seconds and volume moves 5 in either
        /// direction; unknown action names do nothing.
        /// </summary>
        internal void PerformGroupAction(string action, MainForm source)
        {
            if (!IsInputActive || MenuIsOpen) return;
            switch (action)
            {
                case "group-playpause": QueueGroupAction(action, 0, source); break;
                case "group-seek-back": QueueGroupAction("group-seek", -5, source); break;
                case "group-seek-forward": QueueGroupAction("group-seek", 5, source); break;
                case "group-seek-back-big": QueueGroupAction("group-seek", -30, source); break;
                case "group-seek-forward-big": QueueGroupAction("group-seek", 30, source); break;
                case "group-volume-down": QueueGroupAction("group-volume", -5, source); break;
                case "group-volume-up": QueueGroupAction("group-volume", 5, source); break;
            }
        }

        /// <summary>
        /// Snapshots the tiles that accept group controls, with their generations, at queue time.
        /// The volume default is the source tile when it is among the targets, otherwise the first
        /// target.
        /// </summary>
        void QueueGroupAction(string action, int amount, MainForm source)
        {
            if (comparisonOperationBusy)
            {
                Report("動画テストで位置を揃えています。中止する場合は比較パネルの「中止」を押してください。", false);
                return;
            }
            GroupTarget[] targets = players.Where(p => !removing.Contains(p) && p.CanUseGroupControls)
                .Select(p => new GroupTarget(p)).ToArray();
            if (targets.Length == 0) { Report("先に動画・音声を開いてください。", false); return; }
            MainForm volumeDefault = targets.Any(t => ReferenceEquals(t.Player, source)) ? source : targets[0].Player;
            RunHostAction(() => ApplyGroupActionAsync(targets, action, amount, volumeDefault));
        }

        /// <summary>
        /// Runs under groupGate and skips work once closing. Play/pause reads every tile's state:
        /// if any is playing all are paused, otherwise all are played, and tiles whose state
        /// couldn't be read are left alone. It then reports the number of tiles affected, or the
        /// first error.
        /// </summary>
        async Task ApplyGroupActionAsync(GroupTarget[] targets, string action, int amount, MainForm volumeDefault)
        {
            await groupGate.WaitAsync();
            try
            {
                if (closing) return;
                var errors = new List<string>();
                bool[] results;
                string verb;
                if (action == "group-playpause")
                {
                    bool?[] playing = await Task.WhenAll(targets.Select(t => ReadGroupPlayingAsync(t, errors)));
                    // Example: states {true, false, unknown} give pauseAll true; the first two
                    // tiles are paused and the third counts as not applied.
                    bool pauseAll = playing.Any(p => p == true);
                    results = await Task.WhenAll(targets.Select((t, i) => playing[i].HasValue
                        ? ApplyGroupTileAsync(t, () => t.Player.SetGroupPausedAsync(t.Generation, pauseAll), errors)
                        : Task.FromResult(false)));
                    verb = pauseAll ? "を一時停止しました。" : "を再生しました。";
                }
                else if (action == "group-seek")
                {
                    results = await Task.WhenAll(targets.Select(t =>
                        ApplyGroupTileAsync(t, () => t.Player.SeekGroupRelativeAsync(t.Generation, amount), errors)));
                    verb = "を" + Math.Abs(amount) + "秒" +
                        (amount < 0 ? "戻しました。" : "進めました。");
                }
                else
                {
                    results = await Task.WhenAll(targets.Select(t =>
                        ApplyGroupTileAsync(t, () => t.Player.AdjustGroupVolumeAsync(
                            t.Generation, amount, ReferenceEquals(t.Player, volumeDefault)), errors)));
                    verb = "の音量を" + (amount > 0 ? "+" : "") + amount +
                        "%変更しました。";
                }
                // Closing may have started during the awaits, and Report would do nothing then
                // anyway.
                if (closing) return;
                int applied = results.Count(ok => ok);
                if (errors.Count > 0)
                {
                    Report(applied + "画面に適用しました。一部の画面を操作できませんでした: " + errors[0], true);
                    return;
                }
                if (applied > 0) { Report(applied + "画面" + verb, false); return; }
                if (action == "group-seek") Report("シーク可能な動画・音声がありません。", false);
            }
            finally { groupGate.Release(); }
        }

        /// <summary>
        /// Returns null when reading fails; the error is kept only while the target is still
        /// current, so failures on replaced content stay silent.
        /// </summary>
        static async Task<bool?> ReadGroupPlayingAsync(GroupTarget target, List<string> errors)
        {
            try { return await target.Player.ReadGroupPlayingAsync(target.Generation); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (target.IsCurrent) errors.Add(MediaPrivacy.SafeSource(ex.Message)); }
            return null;
        }

        /// <summary>
        /// Skips stale targets before running the action; cancellation counts as not applied, and
        /// other errors are kept only for current targets.
        /// </summary>
        static async Task<bool> ApplyGroupTileAsync(GroupTarget target, Func<Task<bool>> action, List<string> errors)
        {
            if (!target.IsCurrent) return false;
            try { return await action(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (target.IsCurrent) errors.Add(MediaPrivacy.SafeSource(ex.Message)); }
            return false;
        }

        /// <summary>
        /// Pairs a player with the GroupGeneration read when the action was queued; IsCurrent asks
        /// the player whether that generation still holds.
        /// </summary>
        sealed class GroupTarget
        {
            internal readonly MainForm Player;
            internal readonly int Generation;
            internal GroupTarget(MainForm player) { Player = player; Generation = player.GroupGeneration; }
            internal bool IsCurrent { get { return Player.IsGroupTargetCurrent(Generation); } }
        }

        /// <summary>
        /// Resizes the window so the selected tile's video area fits the given size through
        /// VideoFitBounds. Extra size is counted per column and row: the window outside the tile
        /// area, each frame's margin around its video, and the gaps. Up to three passes run because
        /// a resize can change the layout; it stops early once the bounds settle.
        /// </summary>
        internal void FitWindowToVideo(MainForm player, Size video)
        {
            if (closing || !players.Contains(player) || !frames[player].Visible) return;
            Rectangle screen = Screen.FromRectangle(player.TileVideoBounds).WorkingArea;
            ExitFullscreen();
            WindowState = FormWindowState.Normal;
            notice.Visible = false;
            for (int i = 0; i < 3; i++)
            {
                PerformLayout();
                ApplyLayout();
                var visible = players.Where(p => frames[p].Visible).Select(p => frames[p].Bounds).ToArray();
                // Columns are counted as frames sharing the first frame's top edge, and rows
                // follow; for 5 visible tiles with 3 on top, rows = 1 + 4 / 3 = 2.
                int columns = visible.Count(r => r.Top == visible[0].Top);
                int rows = 1 + (visible.Length - 1) / columns;
                var selectedFrame = frames[player];
                var selectedVideo = player.TileVideoBounds;
                var chrome = new Size(Width - tileArea.ClientSize.Width +
                    columns * (selectedFrame.Width - selectedVideo.Width) + (columns - 1) * TileGap,
                    Height - tileArea.ClientSize.Height + rows * (selectedFrame.Height - selectedVideo.Height) +
                    (rows - 1) * TileGap);
                Rectangle fitted = VideoFitBounds.Calculate(Location, screen, MinimumSize, chrome,
                    video, columns, rows);
                if (Bounds == fitted) break;
                Bounds = fitted;
            }
            ApplyLayout();
            SaveGeometry();
        }

        /// <summary>
        /// Reordering needs this tile visible and at least one other visible tile that isn't being
        /// removed.
        /// </summary>
        internal bool CanReorderVideo(MainForm player)
        {
            return frames.ContainsKey(player) && frames[player].Visible &&
                players.Any(other => !ReferenceEquals(other, player) && !removing.Contains(other) &&
                    frames[other].Visible);
        }

        /// <summary>
        /// Requires the left button down and a visible, live tile. When another visible tile exists
        /// the press starts a reorder drag. Otherwise it moves the whole window, except in
        /// fullscreen, and the completion callback clears dragging and saves geometry.
        /// </summary>
        internal void BeginVideoDrag(MainForm player, Point pressedAt)
        {
            if (closing || dragging || fileDropActive || !Enabled || !Visible ||
                WindowState == FormWindowState.Minimized || player == null || !players.Contains(player) ||
                removing.Contains(player) || !frames[player].Visible || (MouseButtons & MouseButtons.Left) == 0)
                return;
            if (CanReorderVideo(player))
            {
                BeginTileDrag(player);
                return;
            }
            if (fullscreen) return;
            Activate();
            ActivatePlayer(player);
            HideAllOverlays();
            dragging = true;
            WindowMoveGesture.Start(this, normalBounds, pressedAt, () =>
            {
                dragging = false;
                if (!IsDisposed && !closing)
                {
                    UpdateInputSurfaces();
                    SaveGeometry();
                }
            });
        }

        /// <summary>
        /// Win32 functions used only on the Program.IsWindows paths.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetAncestor(IntPtr window, uint flags);
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern IntPtr WindowFromPoint(Point point);
        [DllImport("user32.dll")]
        static extern bool IsWindowEnabled(IntPtr window);
    }
}
