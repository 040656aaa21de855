/*
 * Handles timeline scrubbing, hover thumbnails over the seek bar, and the player's behaviour as a
 * tile inside a host window. A scrub runs as one async loop per TimelineScrubSession. The UI keeps
 * updating the session's Target and Version while the loop pauses playback, seeks to the newest
 * version, and restores the original pause state when dragging ends. Hover previews map the
 * pointer to a tenth-of-a-second bucket and show the closest cached frame from a
 * SeekThumbnailService, keyed by a source identity string. Version counters discard stale fetches.
 * In tile mode, floating overlay and input windows forward pointer, wheel and drop events to the
 * host, and pan writes are coalesced so only the newest position is sent.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZenneLia
{
    sealed partial class MainForm:Form,IMessageFilter
    {
        /// <summary>
        /// Detaches the session before cancelling it, so the loop's finally block sees it is no
        /// longer current and skips the UI cleanup. Cancelling the token stops any engine command
        /// in flight. Passing releaseCapture false leaves the timeline control's own drag state
        /// untouched.
        /// </summary>
        void AbandonTimelineScrub(bool releaseCapture=true)
        {
            TimelineScrubSession session=timelineScrub;
            timelineScrub=null;
            if(session!=null)
            {
                session.Cancellation.Cancel();
                session.Wake();
            }
            if(releaseCapture&&timeline!=null&&!timeline.IsDisposed)
                timeline.CancelScrub();
        }

        /// <summary>
        /// Runs CheckTimelineScrub on both sides of the await, so a result that arrives after the
        /// session was abandoned is never handed back to the scrub loop.
        /// </summary>
        async Task<object> TimelineScrubCommandAsync(TimelineScrubSession session,
            params object[] command)
        {
            CheckTimelineScrub(session);
            object result=await session.Engine.CommandForMediaAsync(
                session.EngineGeneration,session.Cancellation.Token,command);
            CheckTimelineScrub(session);
            return result;
        }

        /// <summary>
        /// PauseTouched is set before the command is sent, so restoring the original pause state
        /// still happens if this command is cancelled. Clearing Restored re-arms
        /// RestoreTimelineScrubAsync after an earlier restore. The local paused flag is updated
        /// only once the engine accepted the change.
        /// </summary>
        async Task PauseTimelineScrubAsync(TimelineScrubSession session)
        {
            session.PauseTouched=true;
            session.Restored=false;
            await TimelineScrubCommandAsync(session,"set_property","pause",true);
            paused=true;
            UpdatePlaybackPowerState();
            RefreshControls();
        }

        async Task RestoreTimelineScrubAsync(TimelineScrubSession session)
        {
            // Restores at most once per pause, and only when this method paused playback and the
            // session is still the current one.
            if(!session.PauseTouched||session.Restored||!IsTimelineScrubCurrent(session))return;
            await TimelineScrubCommandAsync(session,"set_property","pause",session.OriginalPaused);
            session.Restored=true;
            paused=session.OriginalPaused;
            UpdatePlaybackPowerState();
            RefreshControls();
        }

        async Task DisableScrubLoopOutsideAsync(TimelineScrubSession session,double target)
        {
            // The loop range is half-open. With A=10 and B=20, a target of 10 or 19.9 keeps the
            // loop, while 20 or 9.9 disables it.
            if(!loopEnabled||!range.Enabled||(target>=range.A.Value&&target<range.B.Value))
                return;
            // Invalidate a display read that had already accepted old A–B data.
            loopVersion++;
            // loopGate serialises A–B changes with other writers. Waiting on the session token
            // lets an abandoned scrub stop waiting.
            await loopGate.WaitAsync(session.Cancellation.Token);
            try
            {
                // The session may have been abandoned while this method waited for the gate.
                CheckTimelineScrub(session);
                loopEnabled=false;
                await TimelineScrubCommandAsync(session,"set_property","ab-loop-b","no");
                await TimelineScrubCommandAsync(session,"set_property","ab-loop-a","no");
                ShowStatus("区間外へ移動したためA–Bリピートを一時解除しました。Lキーで再開できます。",false);
                RefreshControls();
            }
            finally { loopGate.Release(); }
        }

        async Task RunTimelineScrubAsync(TimelineScrubSession session)
        {
            try
            {
                // Failing here, before pausing, leaves PauseTouched false, so the finally block's
                // restore does nothing.
                if(!Bool(await TimelineScrubCommandAsync(session,"get_property","seekable")))
                    throw new InvalidOperationException("このメディアはシークできません。");

                // A scrub already queued by ordinary navigation must seek the newly
                // opened item instead of accidentally completing for the old one.
                await loopGate.WaitAsync(session.Cancellation.Token);
                // Taking and releasing the gate at once acts as a barrier: the loop waits for
                // whoever holds it, then continues without holding it.
                loopGate.Release();
                // The original pause state is read after the barrier, so it reflects the item that
                // is now open.
                session.OriginalPaused=Bool(await TimelineScrubCommandAsync(
                    session,"get_property","pause"));
                await PauseTimelineScrubAsync(session);

                while(true)
                {
                    CheckTimelineScrub(session);
                    // Restored is true when an idle pass already resumed playback but dragging or
                    // a new target arrived during that restore, so playback is paused again.
                    if(session.Restored) await PauseTimelineScrubAsync(session);
                    // Target and Version can change during any await. For example, while a seek
                    // for version 3 is in flight, the UI may advance to version 5. RenderedVersion
                    // becomes 3, the check below sees 5, and the next pass seeks straight to the
                    // newest target, skipping 4.
                    int renderVersion=session.Version;
                    if(session.RenderedVersion!=renderVersion)
                    {
                        double target=session.Target;
                        await DisableScrubLoopOutsideAsync(session,target);
                        await session.Engine.SeekAbsoluteAndWaitAsync(
                            target,session.EngineGeneration,session.Cancellation.Token);
                        CheckTimelineScrub(session);
                        // The engine's reported time-pos becomes the displayed position, with
                        // target passed to Number as the second argument.
                        position=Number(await TimelineScrubCommandAsync(
                            session,"get_property","time-pos"),target);
                        session.RenderedVersion=renderVersion;
                        UpdateTime();
                    }
                    // A newer target arrived during the seek, so it is rendered before any
                    // waiting.
                    if(session.RenderedVersion!=session.Version)continue;
                    if(session.Dragging)
                    {
                        // The drag is still active and the latest target is shown, so the loop
                        // idles until the session's Changed task completes.
                        await session.Changed.Task;
                    }
                    else
                    {
                        await RestoreTimelineScrubAsync(session);
                        // Restoring awaits the engine, so the drag state and the version are
                        // checked again before the loop ends.
                        if(!session.Dragging&&session.RenderedVersion==session.Version)
                            break;
                    }
                }
            }
            finally
            {
                // Runs on normal exit, exception and cancellation. RestoreTimelineScrubAsync
                // itself returns early once the session is no longer current.
                try { await RestoreTimelineScrubAsync(session); }
                finally
                {
                    // Only the session still installed may reset the field and refresh the
                    // controls. An abandoned session was already detached by AbandonTimelineScrub.
                    if(ReferenceEquals(timelineScrub,session))
                    {
                        timelineScrub=null;
                        if(!closing&&!IsDisposed)
                        {
                            if(timeline.IsDragging)timeline.CancelScrub();
                            UpdateTime();
                            RefreshControls();
                            if(timeline.HoverPosition.HasValue)
                                OnSeekPreviewChanged(timeline.HoverPosition);
                        }
                    }
                    // Disposed last, after the final command that uses its token.
                    session.Cancellation.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns true for the listed action names and for any name starting with "seek-". A null
        /// action returns false.
        /// </summary>
        static bool IsScrubFinishingAction(string action)
        {
            return action=="playpause"||action=="home"||action=="end"||
                action=="goto"||action=="frame-forward"||action=="frame-back"||
                action=="set-a"||action=="set-b"||action=="toggle-ab"||
                action=="clear-ab"||action=="clear-a"||action=="clear-b"||
                (action!=null&&action.StartsWith("seek-",StringComparison.Ordinal));
        }

        /// <summary>
        /// The preview popup is placed in screen coordinates over the hover point, so it is hidden
        /// whenever the form loses focus, moves or resizes.
        /// </summary>
        void BuildSeekPreview()
        {
            seekPreview=new SeekPreviewWindow(Font);
            Deactivate+=(s,e)=>HideSeekPreview();
            LocationChanged+=(s,e)=>HideSeekPreview();
            SizeChanged+=(s,e)=>HideSeekPreview();
        }

        /// <summary>
        /// The current source is reset before the old service is disposed, so its lease and any HLS
        /// preparation are released first. The handler captures this exact instance, so
        /// OnSeekThumbnailAvailable can ignore notifications from a service that has since been
        /// replaced.
        /// </summary>
        void InitializeSeekThumbnails(string enginePath)
        {
            ResetSeekThumbnailSource();
            if(seekThumbnails!=null)seekThumbnails.Dispose();
            SeekThumbnailService created=new SeekThumbnailService(
                enginePath,48,256,144,12,10000,15000);
            created.PreviewAvailable+=unused=>OnSeekThumbnailAvailable(created);
            seekThumbnails=created;
        }

        /// <summary>
        /// Joins the load generation, the edition and the selected non-album-art video track id.
        /// For example, generation 7, edition 2 and no such track give "7:2:none". A change in any
        /// part makes RefreshSeekThumbnailTrack reconfigure the source.
        /// </summary>
        string ThumbnailSourceIdentity()
        {
            Dictionary<string,object> video=tracks.FirstOrDefault(t=>
                StringValue(t,"type","")=="video"&&Bool(Value(t,"selected"))&&
                !Bool(Value(t,"albumart")));
            return loadGeneration.ToString(CultureInfo.InvariantCulture)+":"+
                currentEdition.ToString(CultureInfo.InvariantCulture)+":"+
                (video==null?"none":StringValue(video,"id",""));
        }

        void ConfigureSeekThumbnailSource(string playbackPath)
        {
            // Path and key are recorded even when the checks below bail out, so a later track
            // change can still reconfigure from this path.
            ResetSeekThumbnailSource();
            seekThumbnailMediaPath=playbackPath;
            seekThumbnailSourceKey=ThumbnailSourceIdentity();
            // A missing seekable info value counts as seekable. Only an explicit false disables
            // thumbnails.
            if(seekThumbnails==null||!mediaLoaded||!HasSelectedVideo||duration<=0||
                (InfoValue("seekable")!=null&&!Bool(InfoValue("seekable"))))
            {
                return;
            }
            // Decode the exact selected video even while visual output is off.
            Dictionary<string,object> options=currentDisc==null?
                new Dictionary<string,object>():currentDisc.PerFileOptions;
            Dictionary<string,object> video=tracks.First(t=>
                StringValue(t,"type","")=="video"&&Bool(Value(t,"selected"))&&
                !Bool(Value(t,"albumart")));
            options["vid"]=StringValue(video,"id","auto");
            // The HLS source is prepared asynchronously. seekThumbnailSourceReady stays false
            // until PrepareHlsThumbnailSourceAsync succeeds.
            if(currentHls!=null)
            {
                options["demuxer-lavf-o"]=HlsPlaybackOptions(currentHls)["demuxer-lavf-o"];
                options["hls-bitrate"]="max";
                // Linked to the form's lifetime token, so closing cancels the preparation. The
                // work is also cancelled after 10000 ms.
                CancellationTokenSource preparation=
                    CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                preparation.CancelAfter(10000);
                thumbnailSourcePreparation=preparation;
                ActTask(()=>PrepareHlsThumbnailSourceAsync(
                    currentHls,options,seekThumbnailSourceKey,loadGeneration,preparation));
                return;
            }
            string source=playbackPath;
            // Discs use a title-specific URL when an edition is chosen. Plain files pass the
            // edition as an option instead.
            if(currentDisc!=null)
                source=(currentEdition>=0?currentDisc.WithTitle(currentEdition) : currentDisc).MpvUrl;
            else if(currentEdition>=0)
                options["edition"]=currentEdition.ToString(CultureInfo.InvariantCulture);
            seekThumbnails.SetSource(seekThumbnailSourceKey,source,options);
            seekThumbnailSourceReady=true;
            // Negative positions are clamped to 0 before priming.
            seekThumbnails.Prime(duration,Math.Max(0,position));
        }

        /// <summary>
        /// Resolves a preview playlist for the playing HLS stream without touching playback. The
        /// selection is cloned, and subtitles are set to "none" on the clone only. After the await,
        /// the result is dropped if the stream is live, the preparation was cancelled, the form is
        /// closing, or the load, binding or source key changed.
        /// </summary>
        async Task PrepareHlsThumbnailSourceAsync(HlsBinding binding,
            Dictionary<string,object> options,string sourceKey,int generation,
            CancellationTokenSource preparation)
        {
            HlsSessionLease lease=null;
            try
            {
                HlsSelection previewSelection=binding.Selection.Clone();
                previewSelection.SubtitleRenditionId="none";
                HlsManifest manifest=await binding.Session
                    .GetSelectedMediaManifestAsync(previewSelection,preparation.Token);
                if(manifest.IsLive||preparation.IsCancellationRequested||closing||
                    generation!=loadGeneration||!ReferenceEquals(binding,currentHls)||
                    sourceKey!=seekThumbnailSourceKey)
                {
                    return;
                }
                // Ownership of the lease moves to seekThumbnailLease, and the local is then nulled
                // so the finally block does not dispose it. If SetSource throws, the finally block
                // disposes the lease instead.
                lease=binding.Session.AcquireLease(previewSelection);
                seekThumbnails.SetSource(sourceKey,lease.PlaybackUrl,options);
                seekThumbnailLease=lease;
                lease=null;
                seekThumbnailSourceReady=true;
                if(timeline.HoverPosition.HasValue)
                    OnSeekPreviewChanged(timeline.HoverPosition);
            }
            catch(OperationCanceledException) {}
            catch(Exception)
            {
                // VOD preview preference; never interrupt normal HLS playback.
            }
            finally
            {
                if(lease!=null)lease.Dispose();
                // A newer preparation may already have replaced the field, so it is cleared only
                // if it still refers to this one.
                if(ReferenceEquals(thumbnailSourcePreparation,preparation))
                    thumbnailSourcePreparation=null;
                preparation.Dispose();
            }
        }

        /// <summary>
        /// Reconfigures only when the loaded media's identity (generation, edition or selected
        /// video track) no longer matches the key the source was built for.
        /// </summary>
        void RefreshSeekThumbnailTrack()
        {
            if(mediaLoaded&&seekThumbnailMediaPath!=null&&
                ThumbnailSourceIdentity()!=seekThumbnailSourceKey)
            {
                ConfigureSeekThumbnailSource(seekThumbnailMediaPath);
            }
        }

        /// <summary>
        /// Shows or updates the hover thumbnail for a timeline position. A null position, an active
        /// drag or scrub, hidden controls, an unready source or inactive input all hide it instead.
        /// </summary>
        void OnSeekPreviewChanged(double? seconds)
        {
            if(closing||timeline.IsDragging||timelineScrub!=null||
                !seconds.HasValue||!mediaLoaded||!HasSelectedVideo||
                !controlsShown||!seekThumbnailSourceReady||
                seekPreview==null||seekPreview.IsDisposed||
                !IsPlayerInputActive)
            {
                HideSeekPreview();
                return;
            }
            lastActivity=DateTime.UtcNow;
            // Clamps the target to 0 through duration minus 0.05. With a duration of 60, a hover
            // at 70 becomes 59.95, and a hover at -3 becomes 0.
            double target=Math.Max(0,Math.Min(Math.Max(0,duration-0.05),seconds.Value));
            PositionSeekPreview();
            // Buckets are tenths of a second, so 12.34 falls into bucket 123. The 1e-8 nudges
            // values a hair below a tenth boundary up onto it.
            long bucket=(long)Math.Floor(target*10+1e-8);
            // Pointer motion within the same tenth does nothing while the preview is visible.
            if(seekPreview.Visible&&bucket==seekPreviewBucket)return;
            seekPreviewBucket=bucket;
            seekPreviewTarget=target;
            // Bumping the version marks any fetch already in flight as stale for this target.
            seekPreviewVersion++;
            seekPreview.BeginPreview(target);
            ShowCachedSeekPreview();
            if(!seekPreview.Visible)seekPreview.Show(PreviewOwner);
            FetchSeekPreviews();
        }

        void OnSeekThumbnailAvailable(SeekThumbnailService service)
        {
            // The Interlocked flag collapses a burst of availability notifications into a single
            // queued BeginInvoke.
            if(closing||IsDisposed||!IsHandleCreated||
                Interlocked.Exchange(ref seekPreviewNotificationPending,1)!=0)
            {
                return;
            }
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    // The flag is cleared before the update runs, so a notification arriving
                    // during the update queues another pass.
                    Interlocked.Exchange(ref seekPreviewNotificationPending,0);
                    if(closing||!ReferenceEquals(service,seekThumbnails)||
                        seekPreview==null||seekPreview.IsDisposed||!seekPreview.Visible||
                        !seekThumbnailSourceReady)
                    {
                        return;
                    }
                    ShowCachedSeekPreview();
                });
            }
            catch(InvalidOperationException)
            {
                // BeginInvoke throws once the window handle is gone. The flag is cleared so later
                // notifications are not suppressed forever.
                Interlocked.Exchange(ref seekPreviewNotificationPending,0);
            }
        }

        /// <summary>
        /// Swaps in a cached frame only when it is strictly closer to the target than the frame
        /// already shown.
        /// </summary>
        void ShowCachedSeekPreview()
        {
            if(!seekPreviewTarget.HasValue||seekThumbnails==null||
                seekPreview==null||seekPreview.IsDisposed)
            {
                return;
            }
            double target=seekPreviewTarget.Value;
            // The current bucket may already be published from an older material
            // file after a cache swap. Ask only for a strictly better candidate.
            double tolerance=Math.Max(0.15,duration);
            // If the shown image is at 12.0 and the target is 12.5, the tolerance shrinks to
            // 0.499. If the shown image is exactly at the target, the tolerance goes negative and
            // the method returns.
            if(seekPreview.HasImage&&seekPreview.ImageSeconds.HasValue)
                tolerance=Math.Min(tolerance,Math.Abs(seekPreview.ImageSeconds.Value-target)-
                    0.001);
            if(tolerance<0)return;
            double cachedSeconds;
            Bitmap cached=seekThumbnails.TryGetCachedPreview(target,tolerance,out cachedSeconds);
            if(cached==null)return;
            // The returned candidate may be no closer than the current image. The bitmap belongs
            // to this method and is disposed when unused.
            if(seekPreview.HasImage&&seekPreview.ImageSeconds.HasValue&&
                Math.Abs(seekPreview.ImageSeconds.Value-target)<=
                Math.Abs(cachedSeconds-target)+0.001)
            {
                cached.Dispose();
                return;
            }
            seekPreview.SetFrame(cached,cachedSeconds,target);
        }

        /// <summary>
        /// Only one fetch loop runs at a time, guarded by seekPreviewFetching. Each pass snapshots
        /// the version, generation, target and service, then awaits a request. Results from a
        /// replaced service or an old load end the loop.
        /// </summary>
        async void FetchSeekPreviews()
        {
            if(seekPreviewFetching||!seekPreviewTarget.HasValue||closing)return;
            seekPreviewFetching=true;
            int attemptedVersion=-1;
            try
            {
                while(!closing&&seekPreviewTarget.HasValue&&seekThumbnailSourceReady&&
                    seekPreview.Visible)
                {
                    int version=seekPreviewVersion;
                    int generation=loadGeneration;
                    attemptedVersion=version;
                    double target=seekPreviewTarget.Value;
                    SeekThumbnailService service=seekThumbnails;
                    Bitmap image=null;
                    try
                    {
                        // The returned image only signals hit or miss and is always disposed
                        // below. The frame itself is shown from the cache through
                        // ShowCachedSeekPreview.
                        image=await service.RequestAsync(target,lifetime.Token);
                        if(closing||generation!=loadGeneration||
                            !ReferenceEquals(service,seekThumbnails)||
                            !seekPreviewTarget.HasValue||!seekPreview.Visible)
                        {
                            break;
                        }
                        // A miss marks the preview unavailable only when the target has not moved
                        // since the request began.
                        if(version==seekPreviewVersion)
                        {
                            if(image!=null)ShowCachedSeekPreview();
                            else seekPreview.MarkUnavailable();
                        }
                        else
                        {
                            // A cached or better frame may have landed before cancellation;
                            // retaining it must not be confused with a current miss.
                            ShowCachedSeekPreview();
                        }
                    }
                    catch(OperationCanceledException)
                    {
                        break;
                    }
                    catch(ObjectDisposedException) { break; }
                    catch(Exception)
                    {
                        // Other failures mark the preview unavailable only if the request is still
                        // current and visible.
                        if(!closing&&version==seekPreviewVersion&&seekPreview.Visible)
                            seekPreview.MarkUnavailable();
                    }
                    finally { if(image!=null)image.Dispose(); }
                    // The target moved during the request, so another pass requests the new one.
                    if(version!=seekPreviewVersion)continue;
                    break;
                }
            }
            finally
            {
                seekPreviewFetching=false;
                // Covers a version change after the loop ended through a break: a new loop is
                // started if the last attempted version is no longer current.
                if(!closing&&seekPreviewTarget.HasValue&&seekThumbnailSourceReady&&
                    seekPreview!=null&&!seekPreview.IsDisposed&&seekPreview.Visible&&
                    attemptedVersion!=seekPreviewVersion)
                {
                    FetchSeekPreviews();
                }
            }
        }

        /// <summary>
        /// Sizes the preview to D(268) by D(184), capped to the screen's working area. It is
        /// centred over the hover x and placed D(6) above the timeline's top edge, then kept inside
        /// the working area. A hover near the left edge pins the window to bounds.Left.
        /// </summary>
        void PositionSeekPreview()
        {
            Point hover=timeline.PointToScreen(new Point(timeline.HoverX,0));
            Rectangle bounds=Screen.FromPoint(hover).WorkingArea;
            int width=Math.Min(D(268),Math.Max(1,bounds.Width));
            // Thumbnail aspect plus the centered one-line label.
            int height=Math.Min(D(184),Math.Max(1,bounds.Height));
            seekPreview.ClientSize=new Size(width,height);
            int x=Math.Max(bounds.Left,Math.Min(bounds.Right-width,hover.X-width/2));
            int y=Math.Max(bounds.Top,Math.Min(bounds.Bottom-height,hover.Y-height-D(6)));
            seekPreview.Location=new Point(x,y);
        }

        void HideSeekPreview()
        {
            // The version bump and a bucket of -1 make the next hover always start a fresh
            // preview, even at the same position.
            seekPreviewVersion++;
            seekPreviewBucket=-1;
            seekPreviewTarget=null;
            if(seekThumbnails!=null)seekThumbnails.CancelPending();
            if(seekPreview!=null&&!seekPreview.IsDisposed)
            {
                seekPreview.Hide();
                seekPreview.ClearPreview();
            }
        }

        /// <summary>
        /// Hiding first stops the fetch loop's conditions from holding. The HLS preparation is then
        /// cancelled, the cache cleared, and the preview lease released.
        /// </summary>
        void ResetSeekThumbnailSource()
        {
            HideSeekPreview();
            seekThumbnailSourceReady=false;
            seekThumbnailMediaPath=null;
            seekThumbnailSourceKey=null;
            if(thumbnailSourcePreparation!=null)
            {
                thumbnailSourcePreparation.Cancel();
                thumbnailSourcePreparation=null;
            }
            if(seekThumbnails!=null)seekThumbnails.Clear();
            if(seekThumbnailLease!=null)
            {
                seekThumbnailLease.Dispose();
                seekThumbnailLease=null;
            }
        }

        void DisposeSeekThumbnails()
        {
            ResetSeekThumbnailSource();
            if(seekThumbnails!=null)
            {
                seekThumbnails.Dispose();
                seekThumbnails=null;
            }
            if(seekPreview!=null)
            {
                seekPreview.Dispose();
                seekPreview=null;
            }
        }

        /// <summary>
        /// If closing is already set, the shutdown steps inside the guard are skipped. Thumbnail,
        /// tile, timer and tooltip cleanup run either way. The lifetime token is cancelled before
        /// the scrub is abandoned and the player disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                Application.RemoveMessageFilter(this);
                if(!closing)
                {
                    closing=true; timer.Stop(); lifetime.Cancel();
                    AbandonTimelineScrub();
                    if(player!=null){ player.Dispose(); player=null; }
                    DisposeHlsSessions();
                }
                DisposeSeekThumbnails();
                DisposeTileInterface(); timer.Dispose(); tips.Dispose();
            }
            base.Dispose(disposing);
        }

        Form DialogOwner
        {
            // Uses the host when hosted, otherwise this form.
            get { return (Form)host??this; }
        }

        Form PreviewOwner
        {
            // When the tile overlay is visible it owns the preview, so the preview sits above the
            // overlay.
            get { return tileOverlay!=null&&tileOverlay.Visible?tileOverlay:DialogOwner; }
        }

        internal bool IsPlaying { get { return !closing&&mediaLoaded&&!paused; } }
        /// <summary>
        /// Also true while a path, HLS stream or disc is still loading.
        /// </summary>
        internal bool HasMedia { get { return mediaLoaded||currentPath!=null||loadingHls!=null||loadingDisc!=null; } }
        internal string TileTitle { get { return mediaTitle; } }
        internal bool IsPlayerInputActive
        {
            get
            {
                // Standalone, the input is active when this form is the active form. Hosted, it is
                // active only when the host has input and this is its active player.
                return !closing&&!tileClosing&&Enabled&&(host==null?
                    ReferenceEquals(ActiveForm,this):
                    (host.IsInputActive&&ReferenceEquals(host.ActivePlayer,this)));
            }
        }
        internal double TileAspectRatio
        {
            get
            {
                // Prefers the tile's video output parameters and falls back to videoParams.
                // Display size dw/dh is used, falling back to w/h.
                Dictionary<string,object> d=tileVideoOutput.Count>0?tileVideoOutput:videoParams;
                double w=Number(Value(d,"dw"),Number(Value(d,"w"),0));
                double h=Number(Value(d,"dh"),Number(Value(d,"h"),0));
                // A missing or zero size falls back to 16:9.
                if(w<=0||h<=0)return 16.0/9.0;
                double r=Number(Value(d,"rotate"),0)*Math.PI/180;
                double cos=Math.Abs(Math.Cos(r)),sin=Math.Abs(Math.Sin(r));
                // Returns the rotated bounding box ratio. For 1920x1080 rotated 90 degrees, cos is
                // 0 and sin is 1, giving 1080/1920 = 0.5625.
                return (w*cos+h*sin)/Math.Max(1,w*sin+h*cos);
            }
        }
        internal Rectangle TileVideoBounds
        {
            get { return videoContainer.RectangleToScreen(videoContainer.ClientRectangle); }
        }
        internal bool IsTileOverlayVisible
        {
            get { return tileOverlay!=null&&tileOverlay.Visible; }
        }
        internal bool IsTileInteracting
        {
            // True while the timeline, volume or input window holds mouse capture, or while the
            // video menu is open.
            get { return timeline.Capture||volume.Capture||(tileInput!=null&&tileInput.Capture)||
                    (videoMenu!=null&&videoMenu.Visible); }
        }

        internal bool OwnsFloatingWindow(Form window)
        {
            return window!=null&&(ReferenceEquals(window,tileInput)||
                ReferenceEquals(window,tileOverlay)||ReferenceEquals(window,seekPreview));
        }

        internal bool OwnsFloatingHandle(IntPtr handle)
        {
            // Skips disposed forms and forms without a handle, because reading Handle would
            // otherwise create one.
            return new Form[]{tileInput,tileOverlay,seekPreview}.Any(f =>
                f!=null&&!f.IsDisposed&&f.IsHandleCreated&&f.Handle==handle);
        }

        /// <summary>
        /// Switches the form to tile mode inside a host. The menu items move into hostedMenuItems
        /// for the host to show, and the local chrome and panels are hidden. The overlay receives
        /// the existing playback controls. Overlay and input events are forwarded to the host, with
        /// this player as the argument.
        /// </summary>
        void ConfigureTileInterface()
        {
            hostedMenuItems=menu.Items.Cast<ToolStripItem>().ToArray();
            menu.Items.Clear();
            menu.Visible=false;
            footer.Visible=false;
            settings.PlaylistVisible=false;
            settings.MediaInfoVisible=false;
            playlistPanel.Visible=false;
            mediaInfoPanel.Visible=false;
            tileOverlay=new PlayerOverlayWindow(Font,timeline,playButton,muteButton,volume,
                volumeLabel,timeLabel,hardwareStatusLabel);
            tileOverlay.PointerActivated+=() => host.ActivatePlayerFromPointer(this);
            tileOverlay.MoveRequested+=() => host.BeginTileDrag(this);
            tileOverlay.MenuRequested+=ShowTileMenu;
            tileOverlay.CloseRequested+=() => host.RemovePlayer(this);
            tileOverlay.WheelRequested+=delta => host.HandleTileWheel(this,delta,ModifierKeys);
            // Keep the overlay as a drop target routed through the host.
            tileOverlay.DragEnter+=(s,e)=>host.RouteDragEnter(e);
            tileOverlay.DragOver+=(s,e)=>host.RouteDragOver(e);
            tileOverlay.DragDrop+=(s,e)=>host.RouteDragDrop(e);
            tileOverlay.DragLeave+=(s,e)=>host.RouteDragLeave();
            tileOverlay.AllowDrop=true;
            videoMenu.Opening+=(s,e)=>host.TrackPopup(videoMenu);

            tileInput=new VideoInputWindow(Font);
            ConfigureEnhancementInput();
            tileInput.PointerActivated+=() => host.ActivatePlayerFromPointer(this);
            tileInput.MouseDown+=(s,e)=>
            {
                // A click on the video activates the host window first when needed, then makes
                // this the host's active player.
                if(!host.IsInputActive)host.Activate();
                host.ActivatePlayer(this);
            };
            tileInput.DoubleClicked+=() => Act("fit-window");
            tileInput.MenuRequested+=() => Act("context");
            tileInput.MoveRequested+=BeginVideoDrag;
            tileInput.PanStarted+=BeginTilePan;
            tileInput.PanDelta+=MoveTilePan;
            tileInput.WheelRequested+=delta => host.HandleTileWheel(this,delta,ModifierKeys);
            // Keep file drops unambiguous across adjacent, overlapping child
            // windows by forwarding the drop event from the pointed-at cell.
            tileInput.DragEnter+=(s,e)=>host.RouteDragEnter(e);
            tileInput.DragOver+=(s,e)=>host.RouteDragOver(e);
            tileInput.DragDrop+=(s,e)=>host.RouteDragDrop(e);
            tileInput.DragLeave+=(s,e)=>host.RouteDragLeave();

            // A resize invalidates the overlay's placement, so the overlay is hidden and the input
            // surface is repositioned.
            videoContainer.SizeChanged+=(s,e)=>{ HideTileOverlay(); UpdateTileInputSurface(); };
            controlsShown=false;
        }

        internal ToolStripItem[] HostedMenuItems
        {
            // Returns an empty array before ConfigureTileInterface has run.
            get { return hostedMenuItems??new ToolStripItem[0]; }
        }

        internal void ShowTileDropHint(int number,bool hovered,string action,bool multiple)
        {
            // Refreshes the input surface first so the hint appears over the current video bounds.
            if(tileInput==null||tileInput.IsDisposed||closing||tileClosing)return;
            UpdateTileInputSurface();
            tileInput.ShowDropHint(number,HasMedia,hovered,action,multiple);
        }

        internal void ClearTileDropHint()
        {
            if(tileInput!=null&&!tileInput.IsDisposed)tileInput.ClearDropHint();
        }

        internal void UpdateTileInputSurface()
        {
            if(tileInput==null||tileInput.IsDisposed)return;
            // The input window is hidden while this player or the host is hidden, disabled,
            // minimised or closing.
            if(closing||tileClosing||!Visible||!host.Visible||!host.Enabled||
                host.WindowState==FormWindowState.Minimized)
            {
                tileInput.Hide();
                return;
            }
            // Dragging pans the video only when it is zoomed past 1 and a video track is selected.
            tileInput.PanMode=zoom>1&&HasSelectedVideo;
            tileInput.ShowAt(host,TileVideoBounds);
        }

        internal void HideTileInputSurface()
        {
            if(tileInput!=null&&!tileInput.IsDisposed)tileInput.Hide();
        }

        internal void ShowTileOverlay(int index)
        {
            // The overlay is skipped for video areas under 16 pixels on either side. The displayed
            // tile number is index plus one.
            if(closing||tileClosing||!Visible||tileOverlay==null||!host.CanShowPlayerControls)return;
            Rectangle bounds=TileVideoBounds;
            if(bounds.Width<16||bounds.Height<16)return;
            UpdateTileInputSurface();
            controlsShown=true;
            tileOverlay.SetTileNumber(index+1);
            tileOverlay.ShowAt(tileInput??(Form)host,bounds);
        }

        internal void HideTileOverlay()
        {
            // Hiding the controls also hides the seek preview, which requires controlsShown.
            controlsShown=false;
            HideSeekPreview();
            if(tileOverlay!=null&&!tileOverlay.IsDisposed)tileOverlay.Hide();
        }

        internal void HandlePlayerWheel(int delta,bool zoomWheel)
        {
            if(closing||tileClosing||delta==0)return;
            if(host!=null)host.ActivatePlayer(this);
            int steps;
            // Partial wheel deltas accumulate separately for zoom and volume. If WHEEL_DELTA is
            // 120, two 60 deltas make one step. A delta of -200 gives -1 step with -80 carried
            // over, because the integer division truncates toward zero.
            if(zoomWheel) { zoomWheelRemainder+=delta; steps=zoomWheelRemainder/MultiPlayerForm.WHEEL_DELTA; zoomWheelRemainder%=MultiPlayerForm.WHEEL_DELTA; }
            else { wheelRemainder+=delta; steps=wheelRemainder/MultiPlayerForm.WHEEL_DELTA; wheelRemainder%=MultiPlayerForm.WHEEL_DELTA; }
            if(steps==0)return;
            // Each zoom step multiplies the zoom by 2^0.25, so four steps double it. Each volume
            // step changes the volume by 5.
            if(zoomWheel) SetZoom(zoom*Math.Pow(2,steps*0.25));
            else SetVolume(settings.Volume+steps*5);
        }

        internal void PerformPlayerAction(string action)
        {
            Act(action);
        }
        internal Task AppendTileFilesAsync(string[] paths)
        {
            return OpenTileFilesAsync(paths,true);
        }

        internal async Task OpenTileFilesAsync(string[] paths,bool append=false)
        {
            // tileLoadSubmission is compared before and after, so the tile is released only when
            // no load was submitted during this call, playback was never established, and at least
            // one non-subtitle path was given.
            long submittedBefore=tileLoadSubmission;
            await RunAsync(()=>OpenPathsAsync(paths,append));
            // A tile cell is retained only once selected media supplies an
            // identity. User rejection of a duplicate is not a failed load.
            if(!tilePlaybackEstablished&&submittedBefore==tileLoadSubmission&&paths!=null&&
                paths.Any(p=>!FileTypes.IsSubtitle(p))&&host!=null)
            {
                host.ReleaseUnusedPlayer(this);
            }
        }

        void ReleaseFailedTileLoad()
        {
            // Hosted tiles that never established playback drop all loading state and return the
            // tile to the host. Standalone players and established tiles are left alone.
            if(host==null||tilePlaybackEstablished)return;
            currentPath=null; currentHls=loadingHls=null; currentDisc=loadingDisc=null;
            host.ReleaseUnusedPlayer(this);
        }

        internal void ShowTileStatus(string message,bool error=false)
        {
            ShowStatus(message,error);
        }

        void UpdatePlaybackPowerState()
        {
            // Hosted players defer to the host; standalone players keep the system awake only
            // while playing.
            if(host!=null)host.UpdatePlaybackPowerState();
            else NativeMethods.KeepAwake(IsPlaying);
        }

        /// <summary>
        /// Records the pan origin and computes the zoomed on-screen size of the video. The video is
        /// first fitted into the tile, then scaled by zoom. For an 800x600 tile, a 16:9 source and
        /// zoom 2, the fitted size is 800x450 and becomes 1600x900. A 160-pixel drag then moves the
        /// pan by 0.1.
        /// </summary>
        void BeginTilePan()
        {
            panStartX=tilePanX; panStartY=tilePanY;
            Rectangle bounds=TileVideoBounds;
            // The tile pixel aspect divides the ratio and is floored at 0.0001 to avoid division
            // by zero.
            double sourceRatio=TileAspectRatio/Math.Max(0.0001,tilePixelAspect);
            panWidth=Math.Max(1,bounds.Width);
            panHeight=panWidth/sourceRatio;
            if(panHeight>bounds.Height){ panHeight=Math.Max(1,bounds.Height); panWidth=panHeight*sourceRatio; }
            panWidth=Math.Max(1,panWidth*zoom);
            panHeight=Math.Max(1,panHeight*zoom);
        }

        void MoveTilePan(Point delta)
        {
            if(closing||tileClosing||!mediaLoaded||!HasSelectedVideo||zoom<=1)return;
            // Pan is expressed in video widths and heights from the drag start, clamped to the
            // range -2 to 2.
            pendingPanX=Math.Max(-2,Math.Min(2,panStartX+delta.X/panWidth));
            pendingPanY=Math.Max(-2,Math.Min(2,panStartY+delta.Y/panHeight));
            panWritePending=true;
            // Only the newest coordinates need delivery; intermediate pointer
            // samples have no value once this mpv command has been sent.
            if(!panWriteBusy)ActTask(FlushTilePanAsync);
        }

        /// <summary>
        /// Runs until no newer coordinates are pending, rereading them each pass, so only the
        /// latest position is written. panWriteBusy keeps MoveTilePan from starting a second
        /// runner.
        /// </summary>
        async Task FlushTilePanAsync()
        {
            panWriteBusy=true;
            try
            {
                while(panWritePending&&!closing&&!tileClosing)
                {
                    panWritePending=false;
                    double x=pendingPanX,y=pendingPanY;
                    // The x and y properties are sent concurrently, and the next pass waits for
                    // both.
                    await Task.WhenAll(Set("video-pan-x",x),Set("video-pan-y",y));
                }
            }
            finally { panWriteBusy=false; }
        }

        void CancelTileInteraction()
        {
            // Clearing the pending flag lets a running flush stop after its current write.
            panWritePending=false;
            if(tileInput!=null&&!tileInput.IsDisposed)tileInput.CancelInteraction();
        }
    }
}
