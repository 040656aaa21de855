/*
 * Builds the main window's whole control tree in code and wires each control to the form's
 * playback actions. BuildInterface creates the menu strip (filled by BuildMenus), a bottom footer
 * with timeline, transport, volume and option rows, a right-docked playlist panel and a black
 * video area, then adds them all inside one SuspendLayout/ResumeLayout pair. Most buttons and menu
 * items only forward to Act with a command name or to ActTask with an async call, so little logic
 * lives here. When host is set, some menu labels change and playlist drags are routed to the host.
 * The two methods at the end normalize an angle and write it to the player's video-rotate
 * property.
 */
using System;
using System.Windows.Forms;
using System.Drawing;



namespace ZenneLia {
    internal sealed partial class MainForm : Form, IMessageFilter {
        /// <summary>
        /// Must run after settings is loaded, because the volume control, volume label and playlist
        /// visibility read it here, and after host is assigned, because BuildMenus and the playlist
        /// drag handlers check it.
        /// </summary>
        private void BuildInterface(){
            // Layout stays suspended so docking is worked out once, in ResumeLayout(true) at the
            // end, rather than after every Add.
            SuspendLayout();
            // The colour and padding given here are overwritten a few lines down, and the strip is
            // added to the footer rather than to the form. Assigning MainMenuStrip makes the form
            // treat it as its main menu.
            menu=new MenuStrip{Dock=DockStyle.Top,BackColor=Theme.Background,ForeColor=Theme.Text,Renderer=new DarkMenuRenderer(),GripStyle=ToolStripGripStyle.Hidden,Padding=new Padding(8,4,8,4)}; BuildMenus(); MainMenuStrip=menu;
            topButton=Theme.Button("最前面",()=>ToggleTop(),false);topButton.Width=66;listButton=Theme.Button("リスト",()=>TogglePlaylist(),false);listButton.Width=66;
            var newWindow=Theme.Button("新しい窓",NewWindow,false);newWindow.Width=82;var open=Theme.Button("開く",()=>ChooseFiles(false,false),true);open.Width=104;
            tips.SetToolTip(topButton,"最前面表示を切り替え  Ctrl + T");tips.SetToolTip(listButton,"プレイリスト  Ctrl + P");tips.SetToolTip(newWindow,"独立したウィンドウで起動  Ctrl + N");tips.SetToolTip(open,"動画・音声・ISOを開く  Ctrl + O\nDVD / Blu-rayドライブは Ctrl + D");
            // The fixed height must hold the docked rows: timeline 40 + time row 44 + button row
            // 43 + status 25 = 152. That leaves 184 - 6 bottom padding - 152 = 26 px for the menu
            // strip.
            footer=new Panel{Dock=DockStyle.Bottom,Height=184,BackColor=Theme.Surface,Padding=new Padding(10,0,10,6)};menu.BackColor=Theme.Surface;menu.Padding=new Padding(0,2,0,2);
            statusLabel=Theme.Label("準備中…",Theme.Muted);statusLabel.Dock=DockStyle.Bottom;statusLabel.Height=25;var time=new Panel{Dock=DockStyle.Top,Height=44};
            // The width set here is replaced by 296 below.
            var left=new FlowLayoutPanel{Dock=DockStyle.Left,Width=342,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Padding=new Padding(0,3,0,0)};
            var prev=Theme.Button("◀|",()=>Act("previous"));prev.Width=39;var back=Theme.Button("−5s",()=>Act("seek-back"));back.Width=42;
            playButton=Theme.Button("▶ 再生",()=>Act("playpause"),true);playButton.Width=96;var forward=Theme.Button("+5s",()=>Act("seek-forward"));forward.Width=42;var next=Theme.Button("|▶",()=>Act("next"));next.Width=39;
            prev.AccessibleName="前のファイル";next.AccessibleName="次のファイル";
            // 296 fits the five transport buttons: 39 + 42 + 96 + 42 + 39 = 258 px plus the
            // buttons' margins.
            timeLabel=Theme.Label("00:00 / 00:00");timeLabel.Width=156;timeLabel.Height=37;left.Width=296;left.Controls.AddRange(new Control[]{prev,back,playButton,forward,next});
            var right=new FlowLayoutPanel{Dock=DockStyle.Right,Width=218,WrapContents=false,Padding=new Padding(0,3,0,0)};
            // Dragging the volume control goes through SetVolume. The label starts from the saved
            // volume, so both show the same value at startup.
            muteButton=Theme.Button("音量",()=>Act("mute"),false);muteButton.Width=51;volume=new VolumeControl{Value=settings.Volume,Margin=new Padding(3,4,3,3),Width=92};volume.ValueChanged+=v=>SetVolume(v);volumeLabel=Theme.Label(settings.Volume+"%");volumeLabel.Width=47;volumeLabel.Height=35;right.Controls.AddRange(new Control[]{muteButton,volume,volumeLabel});
            // The decoder status label doubles as a link: clicking it opens the media information
            // view.
            hardwareStatusLabel=Theme.Label("実使用: 未再生",Theme.Muted);hardwareStatusLabel.Dock=DockStyle.Right;hardwareStatusLabel.Width=150;hardwareStatusLabel.AutoEllipsis=true;hardwareStatusLabel.Cursor=Cursors.Hand;hardwareStatusLabel.AccessibleName="実際に使用している映像デコーダー";hardwareStatusLabel.Click+=(s,e)=>ShowMediaInfo();
            // Docked controls added later are laid out first. So right takes the far right, left
            // the left edge, the status label docks against right, and timeLabel, set to Fill,
            // gets the space between them.
            time.Controls.Add(timeLabel);time.Controls.Add(hardwareStatusLabel);time.Controls.Add(left);time.Controls.Add(right);timeLabel.Dock=DockStyle.Fill;
            tips.SetToolTip(prev,"前のファイル  P");tips.SetToolTip(next,"次のファイル  N");tips.SetToolTip(playButton,"再生 / 一時停止  Space");tips.SetToolTip(volume,"音量  ↑ ↓ / ホイール");
            var second=new FlowLayoutPanel{Dock=DockStyle.Top,Height=43,FlowDirection=FlowDirection.LeftToRight,WrapContents=false};
            repeatButton=Theme.Button("全体 OFF",()=>Act("repeat-file"),false);repeatButton.Width=80;speedButton=Theme.Button("1.00×",ShowSpeedMenu,false);speedButton.Width=70;zoomButton=Theme.Button("100%",ShowZoomMenu,false);zoomButton.Width=73;
            // CPU always requests "no". GPU reapplies settings.LastHardwareDecoderMode rather than
            // a fixed mode, so it restores whichever hardware mode was last chosen.
            hardwareCpuButton=Theme.Button("CPU",()=>ActTask(()=>SetHardwareDecoderAsync("no")),false);hardwareCpuButton.Width=52;
            hardwareGpuButton=Theme.Button("GPU",()=>ActTask(()=>SetHardwareDecoderAsync(settings.LastHardwareDecoderMode)),false);hardwareGpuButton.Width=52;
            hardwareCpuButton.AccessibleName="CPUデコードを選択";hardwareGpuButton.AccessibleName="GPUデコードを選択";
            tips.SetToolTip(hardwareCpuButton,"CPUデコードを選択  Ctrl + H でGPUと切り替え\n再生中・一時停止中に変更できます");
            var full=Theme.Button("全画面",()=>Act("fullscreen"),false);full.Width=70;tips.SetToolTip(zoomButton,"映像の拡大・縮小  + − / Ctrl + ホイール\n100% = ウィンドウに収まるサイズ");tips.SetToolTip(speedButton,"再生速度を変更  Ctrl + [ / Ctrl + ]\nBackspaceで1倍");second.Controls.AddRange(new Control[]{repeatButton,speedButton,zoomButton,hardwareCpuButton,hardwareGpuButton,full,topButton,listButton,newWindow,open});
            // A click seeks at once through SeekRequested, while a drag runs begin/update/complete
            // scrub handlers. PreviewChanged only rewrites timeLabel with the previewed time over
            // the current duration and does not seek. HoverChanged drives the seek preview.
            timeline=new TimelineControl{Dock=DockStyle.Top,Height=40};timeline.SeekRequested+=s=>ActTask(()=>SeekAsync(s));timeline.ScrubStarted+=value=>BeginTimelineScrub(value);timeline.ScrubChanged+=value=>UpdateTimelineScrub(value);timeline.ScrubCompleted+=value=>CompleteTimelineScrub(value);timeline.PreviewChanged+=s=>timeLabel.Text=PlayerTime.Format(s,true)+" / "+PlayerTime.Format(duration,false);timeline.HoverChanged+=value=>OnSeekPreviewChanged(value);
            // Because later-added controls dock first, the footer reads top to bottom as timeline,
            // menu, time row, button row, with the status label pinned to the bottom.
            footer.Controls.Add(statusLabel);footer.Controls.Add(second);footer.Controls.Add(time);footer.Controls.Add(menu);footer.Controls.Add(timeline);

            // The panel's initial visibility comes from the saved setting.
            playlistPanel=new Panel{Dock=DockStyle.Right,Width=252,BackColor=Theme.Surface,Padding=new Padding(8),Visible=settings.PlaylistVisible};playlistTitle=Theme.Label("プレイリスト");playlistTitle.Dock=DockStyle.Top;playlistTitle.Height=32;
            var playlistButtons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=39,WrapContents=false};var add=Theme.Button("追加",()=>ChooseFiles(true,false));add.Width=55;var remove=Theme.Button("外す",RemoveSelected);remove.Width=55;var up=Theme.Button("↑",()=>MoveSelected(-1));up.Width=40;var down=Theme.Button("↓",()=>MoveSelected(1));down.Width=40;up.AccessibleName="リスト項目を上へ";down.AccessibleName="リスト項目を下へ";playlistButtons.Controls.AddRange(new Control[]{add,remove,up,down});
            tips.SetToolTip(remove,"選択項目をリストから外す（ファイルは削除しません）");
            // Rows are owner-drawn at a fixed 45 px. With IntegralHeight off, the list is not
            // shrunk to a whole number of rows.
            playlistBox=new ListBox{Dock=DockStyle.Fill,BackColor=Theme.Surface,ForeColor=Theme.Text,BorderStyle=BorderStyle.None,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=45,IntegralHeight=false,AllowDrop=true};
            // On becoming visible, the scroll and selection update is deferred with BeginInvoke so
            // it runs after layout. It clamps playlistIndex into range: with 5 items, -1 becomes 0
            // and 9 becomes 4. It is skipped while closing, when the list is empty, or when fewer
            // than one row fits. Double-click and Enter play the selected index, and Delete
            // removes it. With a host, enter, over and drop go to the host. Without one, a drop
            // opens the dropped file paths.
            playlistBox.DrawItem+=DrawPlaylistItem;playlistBox.VisibleChanged+=(s,e)=>{if(playlistBox.Visible&&IsHandleCreated) BeginInvoke(new Action(()=>{if(!closing&&playlistBox.Visible&&playlistBox.Items.Count>0&&playlistBox.ClientSize.Height>=playlistBox.ItemHeight){int idx=Math.Max(0,Math.Min(playlistIndex,playlistBox.Items.Count-1));playlistBox.TopIndex=idx;playlistBox.SelectedIndex=idx;playlistBox.Invalidate();}}));};playlistBox.DoubleClick+=(s,e)=>{if(playlistBox.SelectedIndex>=0)ActTask(()=>Send("playlist-play-index",playlistBox.SelectedIndex));};playlistBox.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Delete){RemoveSelected();e.Handled=true;}if(e.KeyCode==Keys.Return){if(playlistBox.SelectedIndex>=0)ActTask(()=>Send("playlist-play-index",playlistBox.SelectedIndex));e.Handled=true;}};playlistBox.DragEnter+=(s,e)=>{if(host!=null)host.RoutePlaylistDragOver(this,e);else FileDragEnter(s,e);};playlistBox.DragOver+=(s,e)=>{if(host!=null)host.RoutePlaylistDragOver(this,e);};playlistBox.DragLeave+=FileDragLeave;playlistBox.DragDrop+=(s,e)=>{if(host!=null)host.RoutePlaylistDragDrop(this,e);else if(e.Data.GetDataPresent(DataFormats.FileDrop))ActTask(()=>OpenPathsAsync((string[])e.Data.GetData(DataFormats.FileDrop),true));};
            // playlistBox is added first so it docks last and fills what the bottom buttons and
            // top title leave.
            playlistPanel.Controls.Add(playlistBox);playlistPanel.Controls.Add(playlistButtons);playlistPanel.Controls.Add(playlistTitle);

            videoContainer=new Panel{Dock=DockStyle.Fill,BackColor=Color.Black};videoSurface=new Panel{Dock=DockStyle.Fill,BackColor=Color.Black,AllowDrop=true};videoSurface.DragEnter+=FileDragEnter;videoSurface.DragOver+=FileDragOver;videoSurface.DragLeave+=FileDragLeave;videoSurface.DragDrop+=FileDragDrop;
            // The empty-state surface is brought in front of videoSurface so it covers it. Both
            // use the same drag handlers, and double-click toggles full screen.
            empty=new EmptySurface{Dock=DockStyle.Fill,Font=Font,AllowDrop=true};empty.DragEnter+=FileDragEnter;empty.DragOver+=FileDragOver;empty.DragLeave+=FileDragLeave;empty.DragDrop+=FileDragDrop;empty.DoubleClick+=(s,e)=>ToggleFullScreen();videoContainer.Controls.Add(videoSurface);videoContainer.Controls.Add(empty);empty.BringToFront();BuildAudioSurface();
            // The footer is added after the workspace, so it docks to the bottom first and the
            // workspace fills the rest. Inside, the playlist docks right before videoContainer
            // fills.
            var workspace=new Panel{Dock=DockStyle.Fill,BackColor=Theme.Background};workspace.Controls.Add(videoContainer);workspace.Controls.Add(playlistPanel);BuildMediaInfoPanel(workspace);BuildRecordingPanel(workspace);Controls.Add(workspace);Controls.Add(footer);
            BuildSeekPreview();
            // videoMenu only exists after BuildContextMenu, so it is assigned to the surfaces
            // afterwards. RefreshControls runs before layout resumes.
            BuildContextMenu();videoSurface.ContextMenuStrip=videoMenu;empty.ContextMenuStrip=videoMenu;RefreshControls();ResumeLayout(true);
        }
        /// <summary>
        /// A null click makes a plain submenu header. The shortcut is display text only and does
        /// not bind any key.
        /// </summary>
        private ToolStripMenuItem MenuItem(string text,Action click,string shortcut=null){ToolStripMenuItem item=new ToolStripMenuItem(text){ForeColor=Theme.Text};if(click!=null)item.Click+=(s,e)=>click();if(shortcut!=null)item.ShortcutKeyDisplayString=shortcut;return item;}

        private void BuildMenus(){
            var file=MenuItem("ファイル",null);
            // Inside a host, the main open command is labelled as a split open, and a second item
            // below it calls ChooseFiles with the replace flag set instead.
            file.DropDownItems.Add(MenuItem(host==null?"開く…":"分割して開く…",()=>ChooseFiles(false,false),"Ctrl+O"));
            if(host!=null)file.DropDownItems.Add(MenuItem("この画面を置き換えて開く…",()=>ChooseFiles(false,true)));
            file.DropDownItems.Add(MenuItem("リストに追加…",()=>ChooseFiles(true,false),"Ctrl+Shift+O"));
            file.DropDownItems.Add(MenuItem("フォルダーを開く…",()=>ChooseFolder()));
            file.DropDownItems.Add(MenuItem("DVD・Blu-ray・ISOを開く…",()=>ChooseDisc(),"Ctrl+D"));
            file.DropDownItems.Add(MenuItem("HLS / URLを開く…",()=>ChooseHls(),"Ctrl+U"));
            AddRecordingFileMenus(file);
            // The recent list is rebuilt each time the submenu opens, so it reflects the current
            // history.
            recentMenu=MenuItem("最近使ったファイル",null);recentMenu.DropDownOpening+=(s,e)=>BuildRecentMenu();file.DropDownItems.Add(recentMenu);
            // With a host, Exit closes the host window, not just this form.
            file.DropDownItems.Add(new ToolStripSeparator());file.DropDownItems.Add(MenuItem("新しいウィンドウ",NewWindow,"Ctrl+N"));file.DropDownItems.Add(MenuItem("終了",()=>{if(host!=null)host.Close();else Close();},"Ctrl+W"));

            // Chapter and disc-title submenus are filled when opened, so they match the media
            // loaded at that moment.
            var play=MenuItem("再生",null);play.DropDownItems.Add(MenuItem("再生 / 一時停止",()=>Act("playpause"),"Space"));play.DropDownItems.Add(MenuItem("停止",()=>ActTask(StopAsync)));play.DropDownItems.Add(MenuItem("前のファイル",()=>Act("previous"),"P"));play.DropDownItems.Add(MenuItem("次のファイル",()=>Act("next"),"N"));play.DropDownItems.Add(MenuItem("時刻を指定して移動…",()=>GoToTime(),"Ctrl+G"));chapterMenu=MenuItem("チャプター",null);chapterMenu.DropDownOpening+=(s,e)=>BuildChapterMenu();play.DropDownItems.Add(chapterMenu);discTitleMenu=MenuItem("ディスクタイトル",null);discTitleMenu.DropDownOpening+=(s,e)=>BuildDiscTitleMenu();play.DropDownItems.Add(discTitleMenu);play.DropDownItems.Add(new ToolStripSeparator());play.DropDownItems.Add(MenuItem("A点を設定",()=>Act("set-a"),"["));play.DropDownItems.Add(MenuItem("B点を設定してリピート",()=>Act("set-b"),"]"));play.DropDownItems.Add(MenuItem("A点を解除",()=>Act("clear-a"),"Shift+["));play.DropDownItems.Add(MenuItem("B点を解除",()=>Act("clear-b"),"Shift+]"));play.DropDownItems.Add(MenuItem("A–B区間を入力…",()=>EditAB()));play.DropDownItems.Add(MenuItem("A–Bリピート切替",()=>Act("toggle-ab"),"L"));play.DropDownItems.Add(MenuItem("A–B区間を解除",()=>Act("clear-ab"),"C"));repeatMenuItem=MenuItem("動画全体をリピート",()=>Act("repeat-file"),"Ctrl+L");play.DropDownItems.Add(repeatMenuItem);playlistRepeatItem=MenuItem("リスト全体をリピート",()=>TogglePlaylistRepeat());play.DropDownItems.Add(playlistRepeatItem);play.DropDownItems.Add(new ToolStripSeparator());play.DropDownItems.Add(MenuItem("1フレーム戻る",()=>Act("frame-back"),","));play.DropDownItems.Add(MenuItem("1フレーム進む",()=>Act("frame-forward"),"."));
            // Each item's lambda captures its own v from the foreach. Labels use invariant culture
            // with at most two decimals, so 0.5 shows as "0.5倍" and 1 as "1倍".
            var speed=MenuItem("再生速度",null);foreach(double v in new double[]{0.25,.5,.75,1,1.25,1.5,1.75,2,3,4})speed.DropDownItems.Add(MenuItem(v.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture)+"倍",()=>SetSpeed(v)));play.DropDownItems.Add(speed);

            // Zoom labels multiply by 100 and round: 0.25 gives "25%", and only 1 gets the
            // fit-to-window note. Rotation offers relative ±90 steps plus absolute angles.
            var view=MenuItem("表示",null);view.DropDownItems.Add(MenuItem("全画面 / 戻す",()=>ToggleFullScreen(),"F11 / 画面ダブルクリック"));topMenuItem=MenuItem("最前面に表示",()=>ToggleTop(),"Ctrl+T");view.DropDownItems.Add(topMenuItem);listMenuItem=MenuItem("プレイリスト",()=>TogglePlaylist(),"Ctrl+P");view.DropDownItems.Add(listMenuItem);infoMenuItem=MenuItem("メディア情報パネル",()=>ToggleMediaInfo(),"Ctrl+I");view.DropDownItems.Add(infoMenuItem);var zoomMenu=MenuItem("動画の拡大・縮小",null);foreach(double v in new double[]{0.25,.5,.75,1,1.25,1.5,2,3,4,8})zoomMenu.DropDownItems.Add(MenuItem((v*100).ToString("0")+"%"+(v==1?"（全体が収まる）":""),()=>SetZoom(v)));view.DropDownItems.Add(zoomMenu);view.DropDownItems.Add(CreateUpscalingMenu());view.DropDownItems.Add(CreateEnhancementMenu());view.DropDownItems.Add(MenuItem("ズーム・表示位置をリセット",()=>SetZoom(1),"0"));var rotateMenu=MenuItem("動画を回転",null);rotateMenu.DropDownItems.Add(MenuItem("右へ90°",()=>ActTask(()=>RotateVideoAsync(90)),"Ctrl+R"));rotateMenu.DropDownItems.Add(MenuItem("左へ90°",()=>ActTask(()=>RotateVideoAsync(-90)),"Ctrl+Shift+R"));rotateMenu.DropDownItems.Add(new ToolStripSeparator());foreach(int angle in new[]{0,90,180,270})rotateMenu.DropDownItems.Add(MenuItem(angle+"°に設定",()=>ActTask(()=>SetVideoRotationAsync(angle))));view.DropDownItems.Add(rotateMenu);

            // Audio and subtitle menus start empty and are rebuilt each time they open.
            audioMenu=MenuItem("音声",null);audioMenu.DropDownOpening+=(s,e)=>BuildAudioMenu();
            subtitleMenu=MenuItem("字幕",null);subtitleMenu.DropDownOpening+=(s,e)=>BuildSubtitleMenu();

            // The resume toggle flips the in-memory setting, persists that one field, then
            // refreshes controls so the menu state follows.
            var tools=MenuItem("ツール",null);tools.DropDownItems.Add(MenuItem("スクリーンショット",()=>Act("screenshot"),"S"));tools.DropDownItems.Add(MenuItem("スクリーンショットの保存先…",()=>ChooseScreenshotDirectory()));tools.DropDownItems.Add(MenuItem("メディア情報を表示",()=>ShowMediaInfo()));tools.DropDownItems.Add(MenuItem("HLSの画質・音声・字幕…",()=>ChooseHlsSelection()));tools.DropDownItems.Add(MenuItem("Blu-rayの鍵・ライブラリ…",()=>ConfigureBluRay()));resumeMenuItem=MenuItem("前回の再生位置から再開",()=>{settings.ResumeEnabled=!settings.ResumeEnabled;Persist(s=>{s.ResumeEnabled=settings.ResumeEnabled;});RefreshControls();});tools.DropDownItems.Add(resumeMenuItem);hwMenuItem=MenuItem("ハードウェアデコード",null);hwMenuItem.DropDownOpening+=(s,e)=>BuildHardwareMenu();tools.DropDownItems.Add(hwMenuItem);tools.DropDownItems.Add(MenuItem("履歴・再生位置を消去",()=>ClearHistory()));
            var help=MenuItem("ヘルプ",null);help.DropDownItems.Add(MenuItem("操作ガイド",()=>PlayerDialogs.Help(DialogOwner),"F1"));help.DropDownItems.Add(MenuItem("バージョン情報",()=>PlayerDialogs.Text(DialogOwner,"ZenneLia","ZenneLia "+Program.Version+"\r\nWindows 10 / 11（64bit）\r\n\r\n再生エンジン: mpv 0.41.0\r\nhttps://mpv.io/\r\n\r\nこのアプリは動画・音声ファイルを書き換えません。\r\nソースコードとライセンスは同梱ファイルをご覧ください。")));
            // This array sets the left-to-right order of the top-level menus.
            menu.Items.AddRange(new ToolStripItem[]{file,play,view,audioMenu,subtitleMenu,tools,help});
        }

        /// <summary>
        /// Does nothing while closing, while the tile is closing, or with no player. The modulo
        /// keeps any integer in 0–359: -90 → -90 + 360 = 270, and 450 → 90.
        /// </summary>
        private async System.Threading.Tasks.Task SetVideoRotationAsync(int degrees) {
            if(closing||tileClosing||player==null)return;
            int normalized=((degrees%360)+360)%360;
            await Set("video-rotate",normalized);
        }

        /// <summary>
        /// Reads the current rotation, falls back to 0 if it cannot be read as a number, rounds it,
        /// then adds delta. For example, 270 + 90 = 360 is normalized to 0 by
        /// SetVideoRotationAsync.
        /// </summary>
        private async System.Threading.Tasks.Task RotateVideoAsync(int delta) {
            if(closing||tileClosing||player==null)return;
            int current=(int)Math.Round(Number(await Get("video-rotate"),0));
            await SetVideoRotationAsync(current+delta);
        }
    }
}
