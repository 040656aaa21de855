using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZenneLia
{
    public sealed class HlsSession : IDisposable
    {
        /// <summary>
        /// Decides how HandleClientAsync serves a route and which file extension ExtensionFor gives
        /// it: playlist kinds are rewritten before sending, Key goes through FetchKeyAsync, the
        /// subtitle kinds are normalised or served from memory, and the remaining kinds are
        /// streamed as raw bytes.
        /// </summary>
        private enum ResourceKind
        {
            Playlist,
            Segment,
            Key,
            Map,
            Metadata,
            SubtitlePlaylist,
            SubtitleSegment,
            StandaloneSubtitle
        }
        /// <summary>
        /// One registered route. Variables are copied from the playlist that referenced the URI and
        /// reused when it is parsed. FixedManifest, when set, is served instead of refetching.
        /// Selection filters a master playlist during rewrite. Lease ties the route to one lease's
        /// end-of-input signal. LastManifest holds the latest parse and is reused once that lease
        /// is drained.
        /// </summary>
        private sealed class Resource
        {
            internal Uri Uri;
            internal ResourceKind Kind;
            internal System.Collections.Generic.IDictionary<string, string> Variables;
            internal HlsManifest FixedManifest;
            internal HlsSelection Selection;
            internal string Route;
            internal bool IncludeSegmentedSubtitles = true;
            /// <summary>
            /// Offset of this subtitle segment from the start of its subtitle playlist;
            /// HandleClientAsync adds it to SubtitleTimestampAnchor to get the cue timestamp the
            /// segment is expected to start at.
            /// </summary>
            internal double? SubtitleElapsedSeconds;
            internal double? SubtitleTimestampAnchor;
            /// <summary>
            /// Set only for StandaloneSubtitle routes, whose whole merged WebVTT body is held in
            /// memory and sent as-is.
            /// </summary>
            internal byte[] FixedBytes;
            internal LeaseContext Lease;
            internal HlsManifest LastManifest;
        }
        /// <summary>
        /// FinalUri is the URI after any redirects, so relative references inside the text resolve
        /// against where the playlist was actually served from.
        /// </summary>
        private sealed class FetchedText
        {
            internal string Text;
            internal Uri FinalUri;
        }
        private sealed class LeaseContext
        {
            /// <summary>
            /// Included in Register's cache key, so routes created under one lease are never shared
            /// with another lease or with the owner's URLs.
            /// </summary>
            internal readonly string Id = Guid.NewGuid().ToString("N");
            /// <summary>
            /// Cancelled through RequestEndOfInput, which AcquireLease hands to HlsSessionLease;
            /// after that, this lease's playlists stop reloading and its live media playlists are
            /// closed with an ENDLIST tag.
            /// </summary>
            internal readonly CancellationTokenSource EndOfInput = new CancellationTokenSource();
            internal void RequestEndOfInput() { EndOfInput.Cancel(); }
        }
        public HlsManifest Manifest { get; private set; }
        public string PlaybackUrl { get; private set; }
        public string SourceDisplay { get; private set; }
        public string FriendlyName { get; private set; }
        /// <summary>
        /// True while neither ReleaseLease has stopped the session nor the accept loop task has
        /// completed.
        /// </summary>
        public bool IsRunning { get { return Volatile.Read(ref stopped) == 0 && acceptTask != null && !acceptTask.IsCompleted; } }
        public string LastError { get { lock (sync) { return lastError; } } }
        /// <summary>
        /// Raised by SetError with the same message stored in LastError; it is invoked outside the
        /// lock and any exception thrown by a handler is swallowed.
        /// </summary>
        public event Action<string> Diagnostic;

        /// <summary>
        /// Guards resources, resourceUrls, clients, references, lastError, preparedSubtitles,
        /// subtitleTimestampAnchor and each Resource's LastManifest.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Cancelled once, on the final release; it ends the accept loop and is linked into every
        /// connection and subtitle fetch so those abort too.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// A clone of the caller's request; LoadOverrideKey and ReleaseLease null out its key,
        /// input and header fields once they are no longer needed.
        /// </summary>
        private readonly HlsOpenRequest request;
        /// <summary>
        /// remoteClient goes through the system proxy; loopbackClient has UseProxy off and is used
        /// by FetchResponseAsync only for loopback upstream hosts.
        /// </summary>
        private readonly HttpClient remoteClient;
        private readonly HttpClient loopbackClient;
        /// <summary>
        /// Maps a route path, without scheme or host, to its Resource; HandleClientAsync looks up
        /// the request target here.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Resource> resources = new System.Collections.Generic.Dictionary<string, Resource>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a Register cache key to its full URL, so the same reference seen again in the same
        /// context, for example on each live playlist reload, keeps one stable route.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> resourceUrls = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Connections currently being served, capped at 40 by AcceptLoopAsync and force-closed on
        /// shutdown.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<System.Net.Sockets.TcpClient> clients = new System.Collections.Generic.HashSet<System.Net.Sockets.TcpClient>();
        private System.Net.Sockets.TcpListener listener;
        private Task acceptTask;
        private string baseUrl;
        private string routePrefix;
        /// <summary>
        /// references starts at 1 for the owner; AcquireLease adds one per lease and ReleaseLease
        /// subtracts one. resourceSequence numbers each new route.
        /// </summary>
        private int references = 1, resourceSequence;
        /// <summary>
        /// Each flag only moves from 0 to 1: ownerDisposed in Dispose, stopped in ReleaseLease once
        /// the count reaches zero.
        /// </summary>
        private int ownerDisposed, stopped;
        /// <summary>
        /// localRoot is set only when the input is a local file, as that file's directory with a
        /// trailing separator; while it is null, ValidateResourceUri refuses every file URI.
        /// </summary>
        private string lastError, localRoot;
        /// <summary>
        /// headerOrigin limits where the Referer header is sent; keyMatch is the single key URI the
        /// override key replaces when OverrideAllKeys is off.
        /// </summary>
        private Uri initialUri, headerOrigin, keyMatch;
        /// <summary>
        /// Exactly 16 bytes when set, and zeroed in ReleaseLease.
        /// </summary>
        private byte[] overrideKey;

        /// <summary>
        /// PrepareSubtitleAsync results keyed by subtitle rendition id and media start time, so
        /// repeated calls reuse one merged file and route.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, HlsSubtitleSource> preparedSubtitles = new System.Collections.Generic.Dictionary<string, HlsSubtitleSource>(StringComparer.Ordinal);
        /// <summary>
        /// Latest value from SetSubtitleTimestampAnchor; CreateSelectionUrl captures it into the
        /// resources it registers, so later changes affect only URLs created afterwards.
        /// </summary>
        private double? subtitleTimestampAnchor;

        /// <summary>
        /// Works on a clone of the open request, and creates both HTTP clients up front so that
        /// Dispose can release them even if CreateAsync fails partway.
        /// </summary>
        private HlsSession(HlsOpenRequest openRequest)
        {
            request = openRequest.Clone();
            remoteClient = CreateHttpClient(false);
            loopbackClient = CreateHttpClient(true);
        }

        /// <summary>
        /// Steps run in a fixed order: parse input, validate headers, load the override key, fetch
        /// and parse the playlist, start the listener, then build PlaybackUrl, which needs baseUrl
        /// and routePrefix from StartListener. Any failure disposes the half-built session;
        /// exceptions other than cancellation and HlsException are replaced by a generic
        /// HlsException.
        /// </summary>
        public static async Task<HlsSession> CreateAsync(HlsOpenRequest request, CancellationToken cancellationToken)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.Input)) throw new HlsException("HLS の URL または m3u8 ファイルを指定してください。");
            var session = new HlsSession(request);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                session.initialUri = session.ParseInput(request.Input);
                // Set to the input URI before redirects are followed, so the Referer header is
                // only ever sent to the origin the user typed.
                session.headerOrigin = session.initialUri;
                session.ValidateHeaders();
                session.LoadOverrideKey();
                var text = await session.FetchTextAsync(session.initialUri, cancellationToken).ConfigureAwait(false);
                session.Manifest = HlsMedia.Parse(text.Text, text.FinalUri);
                // From here on initialUri is the post-redirect URI that Manifest.SourceUri and
                // later relative resolution are based on.
                session.initialUri = text.FinalUri;
                // Resolving KeyUriMatch against the final playlist URI lets a relative match value
                // compare equal to the absolute key URI that FetchKeyAsync later receives.
                if (session.overrideKey != null && !request.OverrideAllKeys)
                    session.keyMatch = HlsMedia.Resolve(text.FinalUri, request.KeyUriMatch.Trim());
                session.SourceDisplay = HlsMedia.DisplaySource(request.Input);
                session.FriendlyName = "HLS · " + session.MakeFriendlyName();
                session.StartListener();
                // The default selection's URL; because it is created before any lease exists, it
                // belongs to the owner's reference.
                session.PlaybackUrl = session.GetSelectionUrl(new HlsSelection());
                return session;
            }
            catch (OperationCanceledException) { session.Dispose(); throw; }
            catch (HlsException) { session.Dispose(); throw; }
            catch (Exception) { session.Dispose(); throw new HlsException("HLS を開けませんでした。URL、有効期限、ネットワーク接続、ファイルの読み取り権限を確認してください。"); }
        }

        /// <summary>
        /// A null selection is checked as the default. VariantIndex -1 means any variant. A plain
        /// media playlist accepts only the defaults. On a master playlist, an audio-only choice
        /// with an explicit audio rendition that has its own URI passes at once; otherwise at least
        /// one variant must match the chosen variant, audio group and subtitle group together.
        /// </summary>
        public void ValidateSelection(HlsSelection selection)
        {
            if (selection == null) selection = new HlsSelection();
            if (selection.VariantIndex < -1 || selection.VariantIndex >= Manifest.Variants.Count) throw new HlsException("選択した HLS 画質が見つかりません。");
            var audio = FindRendition(selection.AudioRenditionId, "AUDIO");
            // "none" switches subtitles off; an empty id leaves the choice automatic because
            // FindRendition returns null for it, while an unknown id throws.
            var subtitle = selection.SubtitleRenditionId == "none" ? null : FindRendition(selection.SubtitleRenditionId, "SUBTITLES");
            if (!Manifest.IsMaster)
            {
                if (audio != null || subtitle != null || selection.VariantIndex != -1) throw new HlsException("この HLS は単一のメディアプレイリストです。");
                return;
            }
            if (selection.AudioOnly && audio != null && audio.Uri != null) return;
            if (Manifest.Variants.Count == 0)
            {
                // A master playlist with no variants can still play when audio-only finds a
                // rendition with its own URI.
                if (selection.AudioOnly && ChooseExternalAudio(selection) != null) return;
                throw new HlsException("再生できる HLS バリアントがありません。音声のみを選択してください。");
            }
            if (CompatibleVariants(selection, audio, subtitle).Count == 0) throw new HlsException("選択した画質・音声・字幕は同じレンディショングループに属していません。対応する組み合わせを選択してください。");
        }

        public string GetSelectionUrl(HlsSelection selection, bool includeSegmentedSubtitles = true) { return CreateSelectionUrl(selection, includeSegmentedSubtitles, null); }
        private string CreateSelectionUrl(HlsSelection selection, bool includeSegmentedSubtitles, LeaseContext lease)
        {
            ThrowIfOwnerDisposed();
            // Works on a copy, so later changes to the caller's selection object cannot alter what
            // gets registered.
            selection = (selection ?? new HlsSelection()).Clone();
            ValidateSelection(selection);
            // The anchor is read once under the lock and passed to Register, so the route keeps
            // the value that was current at this moment.
            double? anchor; lock (sync) anchor = subtitleTimestampAnchor;
            if (selection.AudioOnly)
            {
                var external = ChooseExternalAudio(selection);
                // Audio-only with a separate audio rendition serves that audio playlist directly;
                // unique=true makes every call register a fresh route instead of reusing a cached
                // one.
                if (external != null && external.Uri != null)
                    return Register(external.Uri, ResourceKind.Playlist, Manifest.Variables, null, null, true, true, null, anchor, lease);
            }
            // A master playlist or a finished (non-live) media playlist is served from memory; a
            // live media playlist gets no fixed copy, so each request refetches it and new
            // segments appear.
            var fixedManifest = (Manifest.IsMaster || !Manifest.IsLive) ? Manifest : null;
            return Register(Manifest.SourceUri, ResourceKind.Playlist, Manifest.Variables, fixedManifest,
                selection, true, includeSegmentedSubtitles, null, anchor, lease);
        }

        /// <summary>
        /// Rejects NaN and infinite values; only URLs created after this call carry the new anchor.
        /// </summary>
        public void SetSubtitleTimestampAnchor(double mediaStartTimeSeconds)
        {
            if (double.IsNaN(mediaStartTimeSeconds) || double.IsInfinity(mediaStartTimeSeconds))
                throw new HlsException("字幕の同期基準時刻を取得できませんでした。");
            lock (sync)
            {
                subtitleTimestampAnchor = mediaStartTimeSeconds;
            }
        }

        /// <summary>
        /// Returns null when audio-only, when subtitles are "none", or when no subtitle rendition
        /// with a URI is found. Otherwise it fetches the whole subtitle playlist, normalises every
        /// segment with timestamps rebased to the media start time, merges them into one WebVTT
        /// file, and serves that file from a standalone route. Results are cached per rendition and
        /// start time.
        /// </summary>
        public async Task<HlsSubtitleSource> PrepareSubtitleAsync(HlsSelection selection, double mediaStartTimeSeconds, CancellationToken cancellationToken)
        {
            ThrowIfOwnerDisposed(); cancellationToken.ThrowIfCancellationRequested();
            selection = (selection ?? new HlsSelection()).Clone();
            ValidateSelection(selection);
            if (selection.AudioOnly || selection.SubtitleRenditionId == "none") return null;
            var subtitle = ChooseExternalSubtitle(selection);
            if (subtitle == null || subtitle.Uri == null) return null;
            SetSubtitleTimestampAnchor(mediaStartTimeSeconds);
            // The "R" format round-trips the double, so two different start times never collapse
            // to the same cache key.
            var cacheKey = subtitle.Id + "|" + mediaStartTimeSeconds.ToString("R", CultureInfo.InvariantCulture);
            HlsSubtitleSource cached;
            lock (sync) if (preparedSubtitles.TryGetValue(cacheKey, out cached)) return cached;
            // Linked to lifetime so that a session shutdown also aborts a subtitle download still
            // in progress.
            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token))
            try
            {
                var fetched = await FetchTextAsync(subtitle.Uri, cancel.Token).ConfigureAwait(false);
                var manifest = HlsMedia.Parse(fetched.Text, fetched.FinalUri, Manifest.Variables);
                ValidateSubtitleManifest(manifest);
                var normalized = new System.Collections.Generic.List<string>();
                long totalBytes = 0; double elapsed = 0;
                // Segments are fetched four at a time; Task.WhenAll returns results in the order
                // the tasks were added, so normalized stays in playlist order.
                for (var start = 0; start < manifest.Segments.Count; start += 4)
                {
                    cancel.Token.ThrowIfCancellationRequested();
                    var batch = new System.Collections.Generic.List<Task<string>>();
                    for (var i = start; i < Math.Min(start + 4, manifest.Segments.Count); i++)
                    {
                        var segment = manifest.Segments[i];
                        // Expected start of this segment's cues. With a media start of 10 s and
                        // segment durations 6, 6 and 6, the three segments expect 10, 16 and 22 s.
                        // Durations come from the playlist, so elapsed advances before any fetch
                        // completes.
                        var expectedTimestamp = mediaStartTimeSeconds + elapsed;
                        batch.Add(FetchNormalizedSubtitleAsync(segment.Uri, expectedTimestamp, mediaStartTimeSeconds, cancel.Token));
                        elapsed += segment.DurationSeconds;
                    }
                    foreach (var text in await Task.WhenAll(batch).ConfigureAwait(false))
                    {
                        totalBytes += Encoding.UTF8.GetByteCount(text);
                        // 32L * 1024 * 1024 is 33,554,432 bytes, checked as a running total after
                        // each segment; the merged output is checked against the same limit again
                        // below.
                        if (totalBytes > 32L * 1024 * 1024) throw new HlsException("HLS 字幕の合計サイズが 32 MB を超えています。");
                        normalized.Add(text);
                    }
                }
                var bytes = Encoding.UTF8.GetBytes(HlsWebVtt.Merge(normalized));
                if (bytes.Length > 32 * 1024 * 1024) throw new HlsException("HLS 字幕の合計サイズが 32 MB を超えています。");
                var source = new HlsSubtitleSource
                {
                    Url = RegisterStandaloneSubtitle(bytes),
                    Name = subtitle.Name,
                    Language = subtitle.Language
                };
                lock (sync) preparedSubtitles[cacheKey] = source;
                return source;
            }
            catch (OperationCanceledException) { throw; }
            catch (HlsException) { throw; }
            catch { throw new HlsException("HLS 字幕を取得できませんでした。映像と音声はそのまま再生できます。"); }
        }

        /// <summary>
        /// A lighter check than PrepareSubtitleAsync: it applies the subtitle playlist rules and
        /// verifies only that the first segment normalises, registering and caching nothing.
        /// </summary>
        public async Task ValidateSelectedSubtitleAsync(HlsSelection selection, CancellationToken cancellationToken)
        {
            ThrowIfOwnerDisposed(); cancellationToken.ThrowIfCancellationRequested();
            selection = (selection ?? new HlsSelection()).Clone();
            ValidateSelection(selection);
            if (selection.AudioOnly || selection.SubtitleRenditionId == "none") return;
            var subtitle = ChooseExternalSubtitle(selection);
            if (subtitle == null || subtitle.Uri == null) return;
            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token))
            try
            {
                var fetched = await FetchTextAsync(subtitle.Uri, cancel.Token).ConfigureAwait(false);
                var manifest = HlsMedia.Parse(fetched.Text, fetched.FinalUri, Manifest.Variables);
                ValidateSubtitleManifest(manifest);
                if (manifest.Segments.Count > 0)
                {
                    fetched = await FetchTextAsync(manifest.Segments[0].Uri, cancel.Token).ConfigureAwait(false);
                    // A null expected timestamp and zero rebase are passed because the output is
                    // discarded; only whether normalisation throws matters.
                    HlsWebVtt.Normalize(fetched.Text, null, 0);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (HlsException) { throw; }
            catch { throw new HlsException("保存する HLS 字幕を確認できませんでした。字幕を無効にするか、配信元を確認してください。"); }
        }

        /// <summary>
        /// Subtitle playlists are accepted only as finished media playlists with unencrypted
        /// segments, no byte ranges, no EXT-X-MAP and no EXT-X-DISCONTINUITY; each other case
        /// throws its own HlsException.
        /// </summary>
        private static void ValidateSubtitleManifest(HlsManifest manifest)
        {
            if (manifest.IsMaster) throw new HlsException("HLS 字幕には WebVTT のメディアプレイリストを指定してください。");
            if (manifest.IsLive) throw new HlsException("ライブ HLS の分割字幕には対応していません。字幕なしで映像・音声を再生または保存してください。");
            if (manifest.Segments.Any(x => x.KeyMethod != "NONE")) throw new HlsException("暗号化された HLS 字幕には対応していません。字幕なしで映像・音声を再生または保存してください。");
            if (manifest.Segments.Any(x => !string.IsNullOrEmpty(x.ByteRange)) || manifest.Lines.Any(x => x.StartsWith("#EXT-X-MAP:", StringComparison.Ordinal)))
                throw new HlsException("範囲指定・初期化セグメント付きの HLS 字幕には対応していません。通常の WebVTT 字幕を使用してください。");
            if (manifest.Lines.Any(x => x == "#EXT-X-DISCONTINUITY"))
                throw new HlsException("時刻が不連続に切り替わる HLS 字幕には対応していません。字幕なしで映像・音声を再生または保存してください。");
        }
        /// <summary>
        /// Fetches one subtitle segment and hands it to HlsWebVtt.Normalize with the expected
        /// timestamp and the amount to rebase by.
        /// </summary>
        private async Task<string> FetchNormalizedSubtitleAsync(Uri uri, double? expectedTimestamp, double rebaseSeconds, CancellationToken cancellationToken)
        {
            var fetched = await FetchTextAsync(uri, cancellationToken).ConfigureAwait(false);
            return HlsWebVtt.Normalize(fetched.Text, expectedTimestamp, rebaseSeconds);
        }
        /// <summary>
        /// Not deduplicated through resourceUrls: each call adds a new route such as routePrefix +
        /// "7/subtitles.vtt", up to the same 100000-resource cap that Register enforces.
        /// </summary>
        private string RegisterStandaloneSubtitle(byte[] bytes)
        {
            lock (sync)
            {
                if (stopped != 0) throw new ObjectDisposedException("HlsSession");
                if (resources.Count >= 100000) throw new HlsException("HLS の参照先が多すぎます。新しいセッションで開き直してください。");
                var route = routePrefix + (++resourceSequence).ToString(CultureInfo.InvariantCulture) + "/subtitles.vtt";
                resources.Add(route, new Resource { Kind = ResourceKind.StandaloneSubtitle, Route = route, FixedBytes = bytes });
                return baseUrl + route;
            }
        }

        /// <summary>
        /// Holding the lock makes the disposed check, URL creation and reference increment one step
        /// with respect to ReleaseLease; CreateSelectionUrl re-enters the same monitor, which
        /// Monitor allows. references grows only after the URL is created, so an invalid selection
        /// leaves the count unchanged.
        /// </summary>
        public HlsSessionLease AcquireLease(HlsSelection selection)
        {
            lock (sync)
            {
                ThrowIfOwnerDisposed();
                var lease = new LeaseContext();
                var url = CreateSelectionUrl(selection, true, lease);
                references++;
                return new HlsSessionLease(this, url, lease.RequestEndOfInput);
            }
        }

        /// <summary>
        /// Returns the media playlist the current selection would play, fetching it fresh unless
        /// the session was opened on a finished media playlist.
        /// </summary>
        public async Task<HlsManifest> GetSelectedMediaManifestAsync(HlsSelection selection, CancellationToken cancellationToken)
        {
            ThrowIfOwnerDisposed(); cancellationToken.ThrowIfCancellationRequested();
            selection = (selection ?? new HlsSelection()).Clone();
            ValidateSelection(selection);
            // A non-live media playlist cannot change, so the copy parsed at open is returned
            // without a network request.
            if (!Manifest.IsMaster && !Manifest.IsLive) return Manifest;
            Uri target = Manifest.SourceUri;
            if (Manifest.IsMaster)
            {
                var external = selection.AudioOnly ? ChooseExternalAudio(selection) : null;
                if (external != null && external.Uri != null)
                {
                    target = external.Uri;
                }
                else
                {
                    var audio = FindRendition(selection.AudioRenditionId, "AUDIO");
                    var subtitle = selection.SubtitleRenditionId == "none" ? null : FindRendition(selection.SubtitleRenditionId, "SUBTITLES");
                    // Among variants that satisfy the selection, the highest BANDWIDTH one is
                    // fetched, matching what a player would pick first.
                    var variant = CompatibleVariants(selection, audio, subtitle)
                        .OrderByDescending(x => x.Bandwidth).FirstOrDefault();
                    if (variant == null) throw new HlsException("選択した HLS メディアプレイリストがありません。");
                    target = variant.Uri;
                }
            }
            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token))
            try
            {
                var fetched = await FetchTextAsync(target, cancel.Token).ConfigureAwait(false);
                var manifest = HlsMedia.Parse(fetched.Text, fetched.FinalUri, Manifest.Variables);
                // A variant URI that points at another master playlist is refused here rather than
                // nested.
                if (manifest.IsMaster) throw new HlsException("HLS バリアントの参照先はメディアプレイリストを指定してください。");
                return manifest;
            }
            catch (OperationCanceledException) { throw; }
            catch (HlsException) { throw; }
            catch { throw new HlsException("選択した HLS メディアの情報を取得できませんでした。"); }
        }

        /// <summary>
        /// An empty id means no explicit choice and yields null; a non-empty id must match both id
        /// and TYPE, otherwise it throws.
        /// </summary>
        private HlsRendition FindRendition(string id, string type)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var rendition = Manifest.Renditions.FirstOrDefault(x => x.Id == id && x.Type == type);
            if (rendition == null) throw new HlsException("選択した HLS 音声または字幕が見つかりません。");
            return rendition;
        }
        /// <summary>
        /// A constraint left null, or VariantIndex below zero, matches every variant; an empty list
        /// means the combination is impossible.
        /// </summary>
        private System.Collections.Generic.List<HlsVariant> CompatibleVariants(HlsSelection selection, HlsRendition audio, HlsRendition subtitle)
        {
            return Manifest.Variants.Where(v =>
                (selection.VariantIndex < 0 || v.Index == selection.VariantIndex) &&
                (audio == null || v.AudioGroup == audio.GroupId) &&
                (subtitle == null || v.SubtitleGroup == subtitle.GroupId)).ToList();
        }

        /// <summary>
        /// An explicit audio rendition wins. Otherwise, with variants at 800k in group A and 2M in
        /// group B and VariantIndex -1, the 2M variant is taken, then group B renditions that have
        /// a URI are ordered DEFAULT first, then AUTOSELECT. Returns null when no audio rendition
        /// has its own URI.
        /// </summary>
        private HlsRendition ChooseExternalAudio(HlsSelection selection)
        {
            var explicitAudio = FindRendition(selection.AudioRenditionId, "AUDIO");
            if (explicitAudio != null) return explicitAudio;
            var variant = selection.VariantIndex < 0
                ? Manifest.Variants.OrderByDescending(x => x.Bandwidth).FirstOrDefault()
                : Manifest.Variants[selection.VariantIndex];
            return Manifest.Renditions.Where(x => x.Type == "AUDIO" && x.Uri != null &&
                    (variant == null || x.GroupId == variant.AudioGroup))
                .OrderByDescending(x => x.IsDefault).ThenByDescending(x => x.AutoSelect).FirstOrDefault();
        }
        /// <summary>
        /// Unlike audio, the fallback variant comes from CompatibleVariants, so it respects the
        /// chosen audio rendition as well as VariantIndex before picking the highest bandwidth.
        /// </summary>
        private HlsRendition ChooseExternalSubtitle(HlsSelection selection)
        {
            var explicitSubtitle = FindRendition(selection.SubtitleRenditionId, "SUBTITLES");
            if (explicitSubtitle != null) return explicitSubtitle;
            var audio = FindRendition(selection.AudioRenditionId, "AUDIO");
            var variant = CompatibleVariants(selection, audio, null).OrderByDescending(x => x.Bandwidth).FirstOrDefault();
            return Manifest.Renditions.Where(x => x.Type == "SUBTITLES" && x.Uri != null &&
                    (variant == null || x.GroupId == variant.SubtitleGroup))
                .OrderByDescending(x => x.IsDefault).ThenByDescending(x => x.AutoSelect).FirstOrDefault();
        }
        /// <summary>
        /// Uses the unescaped file name of the playlist path; if that is empty, a fixed label for
        /// local files or the host name for URLs, cut by SafeLabel to at most 160 characters.
        /// </summary>
        private string MakeFriendlyName()
        {
            string name;
            try { name = Uri.UnescapeDataString(Path.GetFileName(Manifest.SourceUri.AbsolutePath)); }
            catch { name = "ストリーム"; }
            if (string.IsNullOrEmpty(name)) name = Manifest.SourceUri.IsFile ? "プレイリスト" : Manifest.SourceUri.Host;
            return HlsMedia.SafeLabel(name, 160);
        }

        /// <summary>
        /// Redirects are off because FetchResponseAsync follows them itself to apply its own rules;
        /// cookies and default credentials are never sent, and each request is limited to 35
        /// seconds.
        /// </summary>
        private static HttpClient CreateHttpClient(bool direct)
        {
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseCookies = false, UseDefaultCredentials = false,
                UseProxy = !direct
            };
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(35) };
        }

        /// <summary>
        /// An absolute http or https URI is returned after validation; a file URI or plain path
        /// must name an existing file, and its directory becomes localRoot.
        /// </summary>
        private Uri ParseInput(string input)
        {
            // Removes surrounding quotes, as in a pasted "C:\My Videos\a.m3u8".
            input = input.Trim().Trim('"');
            Uri uri;
            if (Uri.TryCreate(input, UriKind.Absolute, out uri) && HlsMedia.IsNetworkUri(uri))
            {
                ValidateNetworkUri(uri);
                return uri;
            }
            string path;
            if (uri != null && uri.IsFile) path = uri.LocalPath;
            else
            {
                // Anything else with a scheme separator, such as an ftp URL, is refused instead of
                // being treated as a relative path.
                if (input.Contains("://")) throw new HlsException("HLS は HTTP、HTTPS またはローカル m3u8 ファイルを指定してください。");
                path = Path.GetFullPath(input);
            }
            if (!File.Exists(path)) throw new HlsException("HLS プレイリストのファイルが見つかりません。");
            path = Path.GetFullPath(path);
            // For C:\v\list.m3u8 localRoot becomes C:\v\ with the trailing separator, so a sibling
            // folder like C:\vx\ cannot pass the StartsWith check later.
            localRoot = Path.GetDirectoryName(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return new Uri(path);
        }
        /// <summary>
        /// Referer and User-Agent are limited to 4096 characters with no control characters, so no
        /// line breaks reach the HTTP header; a non-blank Referer must also be an http or https
        /// URL.
        /// </summary>
        private void ValidateHeaders()
        {
            foreach (var value in new[] { request.Referer, request.UserAgent })
                if (value != null && (value.Length > 4096 || value.Any(char.IsControl)))
                    throw new HlsException("HTTP ヘッダーに改行または長すぎる値を指定できません。");
            if (!string.IsNullOrWhiteSpace(request.Referer))
            {
                Uri uri;
                if (!Uri.TryCreate(request.Referer.Trim(), UriKind.Absolute, out uri) || !HlsMedia.IsNetworkUri(uri))
                    throw new HlsException("Referer は HTTP または HTTPS の URL を指定してください。");
                ValidateNetworkUri(uri);
            }
        }
        /// <summary>
        /// Accepts the key either from a file or as hex, never both, and only when a key URI to
        /// replace is given or OverrideAllKeys is set; either way the result is exactly 16 bytes.
        /// </summary>
        private void LoadOverrideKey()
        {
            bool hasFile = !string.IsNullOrWhiteSpace(request.KeyFilePath), hasHex = !string.IsNullOrWhiteSpace(request.KeyHex);
            if (!hasFile && !hasHex) return;
            if (hasFile && hasHex) throw new HlsException("HLS 鍵はファイルまたは 16 進数のどちらか一方を指定してください。");
            if (!request.OverrideAllKeys && string.IsNullOrWhiteSpace(request.KeyUriMatch))
                throw new HlsException("鍵を置き換える URI を指定するか、『すべての鍵を置き換える』を明示的に選択してください。鍵ローテーションを保護するため自動適用はしません。");
            if (hasFile)
            {
                var info = new FileInfo(request.KeyFilePath);
                // Length is checked before reading and again after, since the file may change
                // between the two.
                if (!info.Exists || info.Length != 16L) throw new HlsException("HLS 鍵ファイルは 16 バイトのバイナリ鍵を指定してください。");
                overrideKey = File.ReadAllBytes(request.KeyFilePath);
                if (overrideKey.Length != 16) throw new HlsException("HLS 鍵ファイルが読み取り中に変更されました。16 バイトの鍵ファイルを指定してください。");
            }
            else
            {
                // Whitespace is removed and an optional 0x prefix dropped, so "0x A1B2 …" becomes
                // 32 hex digits; each pair is parsed as one byte, for example "a1" becomes 0xA1.
                var value = new string(request.KeyHex.Where(c => !char.IsWhiteSpace(c)).ToArray());
                if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) value = value.Substring(2);
                if (value.Length != 32 || value.Any(c => !Uri.IsHexDigit(c))) throw new HlsException("HLS 鍵は 32 桁の 16 進数（16 バイト）を指定してください。");
                overrideKey = new byte[16];
                for (var i = 0; i < overrideKey.Length; i++)
                    overrideKey[i] = byte.Parse(value.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            // The request's copies of the key source are cleared once overrideKey holds the bytes.
            request.KeyHex = null;
            request.KeyFilePath = null;
        }

        /// <summary>
        /// Must run before any Register call, which builds URLs from routePrefix and baseUrl.
        /// </summary>
        private void StartListener()
        {
            var bytes = new byte[24];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            // 24 random bytes become 48 lowercase hex characters, giving a prefix like "/3f…9a/"
            // that every route begins with.
            routePrefix = "/" + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant() + "/";
            // Port 0 lets the OS choose a free port; listening only on the loopback address keeps
            // the proxy off other interfaces.
            listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start(64);
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            baseUrl = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
            acceptTask = Task.Run(AcceptLoopAsync);
        }

        /// <summary>
        /// Returns the proxy URL for an upstream URI in a given context. The context, made of kind,
        /// URI, variables, selection, fixed-or-fetch, subtitle settings, timing and lease id, forms
        /// a cache key, so the same reference in the same context keeps one route while any
        /// difference produces a new one.
        /// </summary>
        private string Register(Uri uri, ResourceKind kind, System.Collections.Generic.IDictionary<string, string> variables,
            HlsManifest fixedManifest, HlsSelection selection, bool unique = false, bool includeSegmentedSubtitles = true,
            double? subtitleElapsedSeconds = null, double? subtitleAnchor = null, LeaseContext lease = null)
        {
            ValidateResourceUri(uri, kind);
            // Variables are sorted and joined with the ASCII record and unit separator characters,
            // so the same set in a different order yields the same key.
            var variableKey = variables == null || variables.Count == 0 ? "" :
                string.Join("\u001E", variables.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + "\u001F" + x.Value));
            var selectionKey = selection == null ? "" : selection.VariantIndex + "|" + selection.AudioRenditionId + "|" + selection.SubtitleRenditionId + "|" + selection.AudioOnly;
            var cacheKey = kind + "\n" + uri.AbsoluteUri + "\n" + variableKey + "\n" + selectionKey + "\n" + (fixedManifest == null ? "fetch" : "fixed") + "\n" + includeSegmentedSubtitles + "\n" + (subtitleElapsedSeconds.HasValue ? subtitleElapsedSeconds.Value.ToString("R", CultureInfo.InvariantCulture) : "") + "\n" + (subtitleAnchor.HasValue ? subtitleAnchor.Value.ToString("R", CultureInfo.InvariantCulture) : "") + "\n" + (lease == null ? "" : lease.Id);
            // A random GUID makes the key unique, forcing a new route even for an identical
            // context.
            if (unique) cacheKey += "\n" + Guid.NewGuid().ToString("N");
            lock (sync)
            {
                if (stopped != 0) throw new ObjectDisposedException("HlsSession");
                string existing;
                // Reusing the existing URL keeps a live playlist's segment URLs stable across
                // reloads instead of growing a new route each time.
                if (resourceUrls.TryGetValue(cacheKey, out existing)) return existing;
                if (resources.Count >= 100000) throw new HlsException("HLS の参照先が多すぎます。新しいセッションで開き直してください。");
                // Routes take the form routePrefix + sequence + "/media" + extension, for example
                // routePrefix + "12/media.ts".
                var route = routePrefix + (++resourceSequence).ToString(CultureInfo.InvariantCulture) + "/media" + ExtensionFor(uri, kind);
                // LastManifest starts as the fixed manifest or, for the top playlist URI, the
                // manifest parsed at open, so EndOfInputManifest has something to return even
                // before the first refetch.
                resources.Add(route, new Resource
                {
                    Uri = uri,
                    Kind = kind,
                    Variables = variables == null ? null : new System.Collections.Generic.Dictionary<string, string>(variables, StringComparer.Ordinal),
                    FixedManifest = fixedManifest,
                    Selection = selection == null ? null : selection.Clone(),
                    Route = route,
                    IncludeSegmentedSubtitles = includeSegmentedSubtitles,
                    SubtitleElapsedSeconds = subtitleElapsedSeconds,
                    SubtitleTimestampAnchor = subtitleAnchor,
                    Lease = lease,
                    LastManifest = fixedManifest ?? ((kind == ResourceKind.Playlist && uri == Manifest.SourceUri) ? Manifest : null)
                });
                var url = baseUrl + route;
                resourceUrls.Add(cacheKey, url);
                return url;
            }
        }
        /// <summary>
        /// Playlist kinds get .m3u8, subtitle segments .vtt and keys .key. Other kinds keep a known
        /// media extension from the URI path, so ".../seg.M4S" gives .m4s; otherwise Metadata gets
        /// .json, Map .mp4 and everything else .ts.
        /// </summary>
        private static string ExtensionFor(Uri uri, ResourceKind kind)
        {
            if (kind == ResourceKind.Playlist || kind == ResourceKind.SubtitlePlaylist) return ".m3u8";
            if (kind == ResourceKind.SubtitleSegment) return ".vtt";
            if (kind == ResourceKind.Key) return ".key";
            var extension = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
            if (new[] { ".ts", ".m4s", ".mp4", ".m4a", ".m4v", ".aac", ".mp3", ".ac3", ".ec3", ".eac3", ".vtt", ".webvtt", ".cmfa", ".cmfv", ".flac", ".ogg", ".wav" }.Contains(extension)) return extension;
            return kind == ResourceKind.Metadata ? ".json" : (kind == ResourceKind.Map ? ".mp4" : ".ts");
        }

        /// <summary>
        /// Network URIs only need ValidateNetworkUri; data URIs are allowed only for keys; file
        /// URIs require a local playlist and must resolve under localRoot after GetFullPath removes
        /// any ".." segments.
        /// </summary>
        private void ValidateResourceUri(Uri uri, ResourceKind kind)
        {
            if (HlsMedia.IsNetworkUri(uri)) { ValidateNetworkUri(uri); return; }
            if (uri.Scheme == "data" && kind == ResourceKind.Key) return;
            if (!uri.IsFile || localRoot == null) throw new HlsException("HLS 内の参照先は HTTP / HTTPS に対応しています。外部プロトコルやリモートからのローカルファイル参照は使用できません。");
            var full = Path.GetFullPath(uri.LocalPath);
            // Paths compare case-insensitively where the separator is a backslash, as on Windows,
            // and exactly elsewhere.
            var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (!full.StartsWith(localRoot, comparison)) throw new HlsException("ローカル HLS はプレイリストのフォルダーと、その下のファイルを参照できます。");
        }

        /// <summary>
        /// URIs carrying user name or password are refused, and absolute URIs longer than 32768
        /// characters are refused.
        /// </summary>
        private static void ValidateNetworkUri(Uri uri)
        {
            if (!string.IsNullOrEmpty(uri.UserInfo)) throw new HlsException("URL 内のユーザー名・パスワードには対応していません。署名付き URL を指定してください。");
            if (uri.AbsoluteUri.Length > 32768) throw new HlsException("HLS の URL が長すぎます。");
        }

        /// <summary>
        /// Runs until lifetime is cancelled or the listener is disposed by ReleaseLease; each
        /// accepted connection is handled without being awaited, so several are served at once.
        /// </summary>
        private async Task AcceptLoopAsync()
        {
            while (!lifetime.IsCancellationRequested)
            {
                System.Net.Sockets.TcpClient client;
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { break; }
                catch (System.Net.Sockets.SocketException) { if (lifetime.IsCancellationRequested) break; continue; }
                bool tracked;
                // At most 40 connections are tracked at once; beyond that, or after stop, a new
                // connection is closed straight away.
                lock (sync) { tracked = clients.Count < 40 && stopped == 0; if (tracked) clients.Add(client); }
                if (!tracked) client.Close(); else HandleClientAsync(client);
            }
        }

        /// <summary>
        /// Serves one HTTP request per connection and then closes it. Requests must be GET or HEAD,
        /// carry the exact loopback Host, and name a registered route. Errors become a status
        /// response only while no response headers have been sent; after that the connection is
        /// simply closed.
        /// </summary>
        private async Task HandleClientAsync(System.Net.Sockets.TcpClient client)
        {
            using (client)
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                // The whole connection, including a long media copy, is limited to five minutes
                // and also ends on shutdown.
                timeout.CancelAfter(TimeSpan.FromMinutes(5));
                System.Net.Sockets.NetworkStream stream = null;
                // Set just before any success header is written, so the error handlers below never
                // write a second status line into a response already under way.
                var headersSent = false;
                try
                {
                    stream = client.GetStream();
                    var header = await ReadRequestHeaderAsync(stream, timeout.Token).ConfigureAwait(false);
                    if (header == null) return;
                    var lines = header.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    // A request line such as "GET /…/3/media.m3u8?_HLS_msn=5 HTTP/1.1" must split
                    // into exactly three parts.
                    var parts = lines[0].Split(' ');
                    if (parts.Length != 3 || (parts[0] != "GET" && parts[0] != "HEAD")) { await SendErrorAsync(stream, 405, "Method not allowed", timeout.Token).ConfigureAwait(false); return; }
                    var head = parts[0] == "HEAD";
                    var headerMap = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Header names match case-insensitively, and a repeated header keeps its last
                    // value.
                    foreach (var line in lines.Skip(1)) { var colon = line.IndexOf(':'); if (colon > 0) headerMap[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim(); }
                    string host;
                    if (!headerMap.TryGetValue("Host", out host) || !string.Equals(host, baseUrl.Substring("http://".Length), StringComparison.OrdinalIgnoreCase))
                    { await SendErrorAsync(stream, 403, "Forbidden", timeout.Token).ConfigureAwait(false); return; }
                    var target = parts[1]; var query = "";
                    var questionMark = target.IndexOf('?');
                    // The query string is not part of the route; it is passed on as low-latency
                    // delivery directives to GetResourceManifestAsync.
                    if (questionMark >= 0) { query = target.Substring(questionMark + 1); target = target.Substring(0, questionMark); }
                    Resource resource; lock (sync) resources.TryGetValue(target, out resource);
                    if (resource == null) { await SendErrorAsync(stream, 404, "Not found", timeout.Token).ConfigureAwait(false); return; }
                    string range; headerMap.TryGetValue("Range", out range);
                    // Only a single well-formed byte range is accepted; anything else gets 416
                    // before any upstream work.
                    if (range != null && !IsValidRange(range)) { await SendErrorAsync(stream, 416, "Range not satisfiable", timeout.Token).ConfigureAwait(false); return; }
                    if (resource.Kind == ResourceKind.StandaloneSubtitle)
                    {
                        headersSent = true;
                        await SendBytesAsync(stream, 200, "OK", "text/vtt; charset=utf-8", resource.FixedBytes, head, timeout.Token).ConfigureAwait(false);
                    }
                    else if (resource.Kind == ResourceKind.SubtitleSegment)
                    {
                        var anchor = resource.SubtitleTimestampAnchor;
                        // With an anchor of 10 s and 12 s elapsed, the segment is expected to
                        // start at 22 s; without an anchor no expected timestamp is passed.
                        var subtitleTimestamp = anchor == null ? (double?)null : anchor.Value + (resource.SubtitleElapsedSeconds ?? 0);
                        var normalized = await FetchNormalizedSubtitleAsync(resource.Uri, subtitleTimestamp, 0, timeout.Token).ConfigureAwait(false);
                        headersSent = true;
                        await SendBytesAsync(stream, 200, "OK", "text/vtt; charset=utf-8", Encoding.UTF8.GetBytes(normalized), head, timeout.Token).ConfigureAwait(false);
                    }
                    else if (resource.Kind == ResourceKind.Playlist || resource.Kind == ResourceKind.SubtitlePlaylist)
                    {
                        var playlist = await GetResourceManifestAsync(resource, query, timeout.Token).ConfigureAwait(false);
                        // A segmented subtitle playlist must meet the same rules as prepared
                        // subtitles each time it is served.
                        if (resource.Kind == ResourceKind.SubtitlePlaylist) ValidateSubtitleManifest(playlist);
                        var rewritten = RewriteManifest(playlist, resource.Selection, resource.IncludeSegmentedSubtitles, resource.Kind == ResourceKind.SubtitlePlaylist, resource.SubtitleTimestampAnchor, resource.Lease);
                        var bytes = Encoding.UTF8.GetBytes(rewritten);
                        headersSent = true;
                        await SendBytesAsync(stream, 200, "OK", "application/vnd.apple.mpegurl", bytes, head, timeout.Token).ConfigureAwait(false);
                    }
                    else if (resource.Kind == ResourceKind.Key)
                    {
                        // The key comes back whole, either the override key or the fetched 16
                        // bytes, and is sent as one body.
                        var bytes = await FetchKeyAsync(resource.Uri, timeout.Token).ConfigureAwait(false);
                        headersSent = true;
                        await SendBytesAsync(stream, 200, "OK", "application/octet-stream", bytes, head, timeout.Token).ConfigureAwait(false);
                    }
                    else if (resource.Uri.IsFile)
                    {
                        headersSent = true;
                        // Local files are served here with Range support; other kinds with a file
                        // URI were already handled above.
                        await SendLocalFileAsync(stream, resource, range, head, timeout.Token).ConfigureAwait(false);
                    }
                    else
                    {
                        // Range and HEAD are forwarded upstream, and the upstream status, type,
                        // length and Content-Range are copied into the reply.
                        using (var response = await FetchResponseAsync(resource.Uri, range, head, timeout.Token).ConfigureAwait(false))
                        {
                            var sourceStatus = (int)response.StatusCode;
                            // A non-2xx upstream status is recorded as the last error and returned
                            // with the same status code.
                            if (sourceStatus < 200 || sourceStatus >= 300) { SetError("HLS のメディアを取得できませんでした（HTTP " + sourceStatus.ToString() + "）。URL の有効期限やアクセス権を確認してください。"); headersSent = true; await SendErrorAsync(stream, sourceStatus, "Upstream request failed", timeout.Token).ConfigureAwait(false); return; }
                            var contentType = response.Content.Headers.ContentType == null ? "application/octet-stream" : response.Content.Headers.ContentType.ToString();
                            var contentRange = response.Content.Headers.ContentRange == null ? null : response.Content.Headers.ContentRange.ToString();
                            headersSent = true;
                            // When upstream gives no length, no Content-Length is sent, and the
                            // body ends when the connection closes, as every reply carries
                            // Connection: close.
                            await SendHeaderAsync(stream, sourceStatus, sourceStatus == 206 ? "Partial Content" : "OK", contentType, response.Content.Headers.ContentLength, contentRange, timeout.Token).ConfigureAwait(false);
                            if (!head)
                            using (var upstream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                await CopyStreamAsync(upstream, stream, null, timeout.Token).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (System.IO.IOException) { if (!headersSent && !lifetime.IsCancellationRequested) { SetError("HLS のファイルまたはネットワークデータを読み取れませんでした。"); try { if (stream != null) await SendErrorAsync(stream, 502, "HLS resource unavailable", timeout.Token).ConfigureAwait(false); } catch { } } }
                catch (System.Net.Sockets.SocketException) { }
                catch (Exception ex) { var message = (ex is HlsException) ? ex.Message : "HLS の取得中にエラーが発生しました。接続やストリームの有効期限を確認してください。"; SetError(message); if (!headersSent && stream != null) { try { await SendErrorAsync(stream, 502, "HLS resource unavailable", timeout.Token).ConfigureAwait(false); } catch { } } }
                finally
                {
                    // A progressive Range may continue long after headers are sent.
                    // Releasing the 40-slot accept limit must therefore track the full
                    // connection lifetime, not only the request/response headers.
                    lock (sync) clients.Remove(client);
                }
            }
        }

        /// <summary>
        /// Returns the playlist to rewrite. A drained lease gets its last known playlist; a fixed
        /// manifest is used when no directives were sent; otherwise the upstream is fetched, with
        /// directives added to its query, and the parse is stored as LastManifest.
        /// </summary>
        private async Task<HlsManifest> GetResourceManifestAsync(Resource resource, string directives, CancellationToken cancellationToken)
        {
            if (resource.Lease != null && resource.Lease.EndOfInput.IsCancellationRequested) return EndOfInputManifest(resource);
            // Delivery directives always force a fetch, even for a fixed manifest, since they ask
            // the server for a specific playlist update.
            if (resource.FixedManifest != null && directives.Length == 0) return resource.FixedManifest;
            // Linking EndOfInput lets RequestEndOfInput abort a reload that the server is holding
            // open for new segments.
            using (var cancel = resource.Lease == null ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken) : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, resource.Lease.EndOfInput.Token))
            try
            {
                var target = ApplyDeliveryDirectives(resource.Uri, directives);
                var fetched = await FetchTextAsync(target, cancel.Token).ConfigureAwait(false);
                var manifest = HlsMedia.Parse(fetched.Text, fetched.FinalUri, resource.Variables);
                lock (sync) resource.LastManifest = manifest;
                return manifest;
            }
            catch (OperationCanceledException)
            {
                // Only a cancellation caused by end of input, while the caller's own token is
                // still live, becomes the last playlist; other cancellations propagate.
                if (resource.Lease != null && resource.Lease.EndOfInput.IsCancellationRequested && !cancellationToken.IsCancellationRequested) return EndOfInputManifest(resource);
                throw;
            }
        }

        /// <summary>
        /// If nothing was ever parsed for this resource, a minimal finished playlist with no
        /// segments is built so the player sees the stream end.
        /// </summary>
        private HlsManifest EndOfInputManifest(Resource resource)
        {
            lock (sync) if (resource.LastManifest != null) return resource.LastManifest;
            return HlsMedia.Parse("#EXTM3U\n#EXT-X-TARGETDURATION:1\n#EXT-X-ENDLIST\n", resource.Uri, resource.Variables);
        }

        /// <summary>
        /// Rebuilds the playlist line by line. For a master playlist with a selection, only
        /// compatible variants and the renditions of their groups are kept. Every URI, whether a
        /// bare line or a URI-style attribute, is replaced by a proxy route registered in the same
        /// lease and anchor context. Non-identity key lines are dropped, and drained live playlists
        /// lose low-latency tags and gain an ENDLIST.
        /// </summary>
        private string RewriteManifest(HlsManifest manifest, HlsSelection selection, bool includeSegmentedSubtitles = true, bool subtitlePlaylist = false, double? subtitleAnchor = null, LeaseContext lease = null)
        {
            System.Collections.Generic.HashSet<int> keptVariantLines = null, keptUriLines = null, keptMediaLines = null;
            System.Collections.Generic.HashSet<string> audioGroups = null, subtitleGroups = null, videoGroups = null, captionGroups = null;
            HlsRendition selectedAudio = null, selectedSubtitle = null;
            // Filtering applies only to master playlists served with a selection; a media playlist
            // or a route registered without one passes every line through.
            if (manifest.IsMaster && selection != null)
            {
                selectedAudio = FindRendition(selection.AudioRenditionId, "AUDIO");
                selectedSubtitle = selection.SubtitleRenditionId == "none" ? null : FindRendition(selection.SubtitleRenditionId, "SUBTITLES");
                var variants = CompatibleVariants(selection, selectedAudio, selectedSubtitle);
                keptVariantLines = new System.Collections.Generic.HashSet<int>(variants.Select(x => x.TagLine));
                keptUriLines = new System.Collections.Generic.HashSet<int>(variants.Select(x => x.UriLine));
                audioGroups = new System.Collections.Generic.HashSet<string>(variants.Select(x => x.AudioGroup).Where(x => !string.IsNullOrEmpty(x)), StringComparer.Ordinal);
                subtitleGroups = new System.Collections.Generic.HashSet<string>(variants.Select(x => x.SubtitleGroup).Where(x => !string.IsNullOrEmpty(x)), StringComparer.Ordinal);
                videoGroups = new System.Collections.Generic.HashSet<string>(variants.Select(x => x.VideoGroup).Where(x => !string.IsNullOrEmpty(x)), StringComparer.Ordinal);
                captionGroups = new System.Collections.Generic.HashSet<string>(variants.Select(x => x.ClosedCaptionsGroup).Where(x => !string.IsNullOrEmpty(x)), StringComparer.Ordinal);
                // Audio and subtitle renditions are kept only from groups used by kept variants
                // and, when one was chosen, only that rendition; subtitles also require segmented
                // subtitles to be on and not "none".
                keptMediaLines = new System.Collections.Generic.HashSet<int>(manifest.Renditions.Where(r =>
                    (r.Type == "AUDIO" && audioGroups.Contains(r.GroupId) && (selectedAudio == null || r.Id == selectedAudio.Id)) ||
                    (r.Type == "SUBTITLES" && includeSegmentedSubtitles && selection.SubtitleRenditionId != "none" && subtitleGroups.Contains(r.GroupId) && (selectedSubtitle == null || r.Id == selectedSubtitle.Id)) ||
                    (r.Type == "VIDEO" && videoGroups.Contains(r.GroupId)) ||
                    (r.Type == "CLOSED-CAPTIONS" && captionGroups.Contains(r.GroupId))).Select(x => x.TagLine));
            }
            var builder = new StringBuilder();
            var pendingStreamInf = false;
            // True only for a media playlist whose lease has requested end of input.
            var drainedLive = !manifest.IsMaster && lease != null && lease.EndOfInput.IsCancellationRequested;
            // Track each subtitle segment's start offset in playlist order, so each segment route
            // knows when its cues should begin.
            double subtitleElapsed = 0; var subtitleSegment = 0;
            for (var index = 0; index < manifest.Lines.Length; index++)
            {
                var line = manifest.Lines[index];
                if (line.Length == 0) continue;
                // Once drained, low-latency parts, hints, server control and rendition reports are
                // removed, so the player stops asking for partial segments.
                if (drainedLive && (line.StartsWith("#EXT-X-PRELOAD-HINT:", StringComparison.Ordinal) || line.StartsWith("#EXT-X-PART:", StringComparison.Ordinal) ||
                    line.StartsWith("#EXT-X-PART-INF:", StringComparison.Ordinal) || line.StartsWith("#EXT-X-SERVER-CONTROL:", StringComparison.Ordinal) ||
                    line.StartsWith("#EXT-X-RENDITION-REPORT:", StringComparison.Ordinal))) continue;
                // Content steering is always removed from the rewritten playlist.
                if (line.StartsWith("#EXT-X-CONTENT-STEERING:", StringComparison.Ordinal)) continue;
                if (manifest.IsMaster && line.StartsWith("#EXT-X-START:", StringComparison.Ordinal)) continue;
                // I-frame-only variants are removed whenever a selection filters the variants.
                if (line.StartsWith("#EXT-X-I-FRAME-STREAM-INF:", StringComparison.Ordinal) && keptVariantLines != null) continue;
                if (line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.Ordinal))
                {
                    // Marks that the next URI line is a variant playlist, even when this tag is
                    // skipped, so that URI line is also recognised and skipped.
                    pendingStreamInf = true;
                    if (keptVariantLines != null && !keptVariantLines.Contains(index)) continue;
                    var attributes = HlsMedia.ParseAttributes(HlsMedia.AfterColon(line));
                    // Passes a null SUBTITLES value to HlsMedia.SetAttribute so the variant does
                    // not point at a subtitle group whose MEDIA lines were removed above.
                    if (!includeSegmentedSubtitles || (selection != null && selection.SubtitleRenditionId == "none")) HlsMedia.SetAttribute(attributes, "SUBTITLES", null, true);
                    line = "#EXT-X-STREAM-INF:" + HlsMedia.FormatAttributes(attributes);
                }
                else if (line.StartsWith("#EXT-X-MEDIA:", StringComparison.Ordinal))
                {
                    if (keptMediaLines != null && !keptMediaLines.Contains(index)) continue;
                    var attributes = HlsMedia.ParseAttributes(HlsMedia.AfterColon(line));
                    // The kept rendition of the chosen type is marked DEFAULT and AUTOSELECT so
                    // the player picks it without further choice.
                    if ((selectedAudio != null && HlsMedia.Attribute(attributes, "TYPE") == "AUDIO") ||
                        (selectedSubtitle != null && HlsMedia.Attribute(attributes, "TYPE") == "SUBTITLES"))
                    {
                        HlsMedia.SetAttribute(attributes, "DEFAULT", "YES", false);
                        HlsMedia.SetAttribute(attributes, "AUTOSELECT", "YES", false);
                    }
                    line = "#EXT-X-MEDIA:" + HlsMedia.FormatAttributes(attributes);
                }
                // A non-comment line is a URI: the variant playlist after a STREAM-INF tag, or
                // otherwise a segment, which becomes a subtitle segment when rewriting a subtitle
                // playlist.
                if (line[0] != '#')
                {
                    var isVariantUri = pendingStreamInf;
                    pendingStreamInf = false;
                    // Variant URIs whose STREAM-INF was dropped are dropped too; segment URIs are
                    // always kept.
                    if (!isVariantUri || keptUriLines == null || keptUriLines.Contains(index))
                    {
                        builder.AppendLine(Register(HlsMedia.Resolve(manifest.SourceUri, line),
                            isVariantUri ? ResourceKind.Playlist : (subtitlePlaylist ? ResourceKind.SubtitleSegment : ResourceKind.Segment), manifest.Variables, null, null, unique: false,
                            includeSegmentedSubtitles: true, subtitleElapsedSeconds: subtitlePlaylist ? subtitleElapsed : (double?)null, subtitleAnchor: subtitleAnchor, lease: lease));
                        // Offsets accumulate per URI line; with durations 4 and 4 the first
                        // segment gets 0 s and the second 4 s.
                        if (subtitlePlaylist && subtitleSegment < manifest.Segments.Count) subtitleElapsed += manifest.Segments[subtitleSegment++].DurationSeconds;
                    }
                    continue;
                }
                var colon = line.IndexOf(':');
                if (colon > 0)
                {
                    var tagName = line.Substring(0, colon);
                    // Tags known to carry attributes, and any line containing URI=" or
                    // X-ASSET-LIST=", have their attributes parsed so URIs can be rewritten.
                    if (IsAttributeTag(tagName) || line.Contains("URI=\"") || line.Contains("X-ASSET-LIST=\""))
                    {
                        var attributes = HlsMedia.ParseAttributes(line.Substring(colon + 1));
                        // Key lines for which HlsMedia.IdentityKey returns false are left out of
                        // the output entirely.
                        if ((tagName == "#EXT-X-KEY" || tagName == "#EXT-X-SESSION-KEY" || (tagName == "#EXT-X-PRELOAD-HINT" && HlsMedia.Attribute(attributes, "TYPE") == "KEY")) && !HlsMedia.IdentityKey(attributes)) continue;
                        foreach (var attribute in attributes)
                        {
                            // Only URI, any attribute ending in -URI, and X-ASSET-LIST are
                            // rewritten; all other attributes pass through unchanged.
                            if (attribute.Name != "URI" && !attribute.Name.EndsWith("-URI", StringComparison.Ordinal) && attribute.Name != "X-ASSET-LIST") continue;
                            var kind = ResourceKind.Metadata;
                            // The kind follows the tag: key tags and key hints give Key, subtitle
                            // MEDIA gives SubtitlePlaylist, other MEDIA, STREAM-INF variants,
                            // rendition reports and X-ASSET-URI give Playlist, maps give Map,
                            // parts and other hints give Segment, and everything else is Metadata.
                            if (tagName == "#EXT-X-KEY" || tagName == "#EXT-X-SESSION-KEY" || (tagName == "#EXT-X-PRELOAD-HINT" && HlsMedia.Attribute(attributes, "TYPE") == "KEY")) kind = ResourceKind.Key;
                            else if (tagName == "#EXT-X-MEDIA" && HlsMedia.Attribute(attributes, "TYPE") == "SUBTITLES") kind = ResourceKind.SubtitlePlaylist;
                            else if (tagName == "#EXT-X-MEDIA" || tagName.EndsWith("-STREAM-INF", StringComparison.Ordinal) ||
                                tagName == "#EXT-X-RENDITION-REPORT" || attribute.Name == "X-ASSET-URI") kind = ResourceKind.Playlist;
                            else if (tagName == "#EXT-X-MAP" || (tagName == "#EXT-X-PRELOAD-HINT" && HlsMedia.Attribute(attributes, "TYPE") == "MAP")) kind = ResourceKind.Map;
                            else if (tagName == "#EXT-X-PART" || tagName == "#EXT-X-PRELOAD-HINT") kind = ResourceKind.Segment;
                            // Each value is resolved against the playlist's own source URI before
                            // registering, so relative paths keep working behind the proxy.
                            attribute.Value = Register(HlsMedia.Resolve(manifest.SourceUri, attribute.Value), kind, manifest.Variables, null, null, unique: false,
                                includeSegmentedSubtitles: true, subtitleElapsedSeconds: null, subtitleAnchor: subtitleAnchor, lease: lease);
                            attribute.Quoted = true;
                        }
                        line = tagName + ":" + HlsMedia.FormatAttributes(attributes);
                    }
                }
                builder.Append(line).Append('\n');
            }
            // Closing a drained live playlist with ENDLIST tells the player no more segments will
            // come.
            if (drainedLive && manifest.IsLive) builder.Append("#EXT-X-ENDLIST\n");
            return builder.ToString();
        }
        /// <summary>
        /// Tags whose value is an attribute list, parsed by RewriteManifest even when they hold no
        /// URI.
        /// </summary>
        private static bool IsAttributeTag(string tag) { return new[] { "#EXT-X-STREAM-INF", "#EXT-X-MEDIA", "#EXT-X-I-FRAME-STREAM-INF", "#EXT-X-KEY", "#EXT-X-SESSION-KEY", "#EXT-X-MAP", "#EXT-X-PART", "#EXT-X-PRELOAD-HINT", "#EXT-X-RENDITION-REPORT", "#EXT-X-SESSION-DATA", "#EXT-X-DATERANGE", "#EXT-X-START", "#EXT-X-SERVER-CONTROL", "#EXT-X-PART-INF", "#EXT-X-SKIP" }.Contains(tag); }

        /// <summary>
        /// Reads a playlist from disk or over HTTP, capped at HlsMedia.MaximumManifestBytes, and
        /// decodes it as strict UTF-8. The returned FinalUri is the file URI or the last URI after
        /// redirects.
        /// </summary>
        private async Task<FetchedText> FetchTextAsync(Uri uri, CancellationToken cancellationToken)
        {
            // Checked with the Playlist rules, which refuse data URIs and file paths outside
            // localRoot.
            ValidateResourceUri(uri, ResourceKind.Playlist);
            if (uri.IsFile)
            {
                using (var file = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 32768, true))
                {
                    var bytes = await ReadBoundedAsync(file, HlsMedia.MaximumManifestBytes, cancellationToken).ConfigureAwait(false);
                    return new FetchedText { Text = DecodeManifest(bytes), FinalUri = uri };
                }
            }
            using (var response = await FetchResponseAsync(uri, null, false, cancellationToken).ConfigureAwait(false))
            {
                var textStatus = (int)response.StatusCode;
                if (textStatus < 200 || textStatus >= 300) throw new HlsException("HLS プレイリストを取得できませんでした（HTTP " + textStatus.ToString() + "）。URL の有効期限やアクセス権を確認してください。");
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    var bytes = await ReadBoundedAsync(stream, HlsMedia.MaximumManifestBytes, cancellationToken).ConfigureAwait(false);
                    // FetchResponseAsync returns the response to the last request it sent, so
                    // RequestUri here is the final redirect target.
                    return new FetchedText { Text = DecodeManifest(bytes), FinalUri = response.RequestMessage.RequestUri };
                }
            }
        }
        /// <summary>
        /// Throwing on invalid bytes turns a playlist in another encoding into a clear HlsException
        /// rather than silently replaced characters.
        /// </summary>
        private static string DecodeManifest(byte[] bytes)
        {
            try { return new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { throw new HlsException("HLS プレイリストは UTF-8 形式で保存してください。"); }
        }
        /// <summary>
        /// The override key is returned when OverrideAllKeys is set or when the key URI exactly
        /// equals keyMatch. Otherwise the key is decoded from a data URI, read from a local file or
        /// fetched over HTTP, reading at most 32 bytes, and must be exactly 16 bytes.
        /// </summary>
        private async Task<byte[]> FetchKeyAsync(Uri uri, CancellationToken cancellationToken)
        {
            // A clone is returned so nothing outside this method holds the array that ReleaseLease
            // zeroes.
            if (overrideKey != null && (request.OverrideAllKeys || (keyMatch != null && string.Equals(uri.AbsoluteUri, keyMatch.AbsoluteUri, StringComparison.Ordinal))))
                return (byte[])overrideKey.Clone();
            byte[] bytes;
            if (uri.Scheme == "data") bytes = DecodeDataKey(uri);
            else if (uri.IsFile) { using (var file = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true)) bytes = await ReadBoundedAsync(file, 32, cancellationToken).ConfigureAwait(false); }
            else using (var response = await FetchResponseAsync(uri, null, false, cancellationToken).ConfigureAwait(false))
            {
                var keyStatus = (int)response.StatusCode;
                if (keyStatus < 200 || keyStatus >= 300) throw new HlsException("HLS の鍵を取得できませんでした（HTTP " + keyStatus.ToString() + "）。鍵の有効期限や指定内容を確認してください。");
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) bytes = await ReadBoundedAsync(stream, 32, cancellationToken).ConfigureAwait(false);
            }
            if (bytes.Length != 16) throw new HlsException("HLS の identity 鍵は 16 バイトである必要があります。");
            return bytes;
        }
        /// <summary>
        /// Decodes the part after the first comma: base64 when the header ends with ;base64,
        /// otherwise percent-decoding, where "%41" becomes byte 0x41 and plain ASCII characters
        /// pass through as bytes.
        /// </summary>
        private static byte[] DecodeDataKey(Uri uri)
        {
            var value = uri.OriginalString;
            var comma = value.IndexOf(',');
            // A URI without a comma, or longer than 2048 characters, is refused before any
            // decoding.
            if (comma < 0 || value.Length > 2048) throw new HlsException("HLS の埋め込み鍵が正しくありません。");
            try
            {
                if (value.Substring(0, comma).EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) return Convert.FromBase64String(value.Substring(comma + 1));
                var payload = value.Substring(comma + 1);
                using (var output = new MemoryStream())
                {
                    for (var i = 0; i < payload.Length; i++)
                    {
                        if (payload[i] == '%' && i + 2 < payload.Length) { output.WriteByte(byte.Parse(payload.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); i += 2; }
                        else if (payload[i] <= 127) output.WriteByte((byte)payload[i]);
                        else throw new HlsException("HLS の埋め込み鍵が正しくありません。");
                    }
                    return output.ToArray();
                }
            }
            catch (FormatException) { throw new HlsException("HLS の埋め込み鍵が正しくありません。"); }
        }

        /// <summary>
        /// Sends a GET or HEAD and follows redirects by hand: up to eight are followed, and a ninth
        /// redirect response throws. Every hop must be http or https, passes ValidateNetworkUri,
        /// and may not go from HTTPS to HTTP. The response is returned after its headers arrive,
        /// and the caller must dispose it.
        /// </summary>
        private async Task<HttpResponseMessage> FetchResponseAsync(Uri original, string range, bool head, CancellationToken cancellationToken)
        {
            // The Referer is sent only while every hop stays on the scheme, host and port of the
            // input URI.
            Uri current = original; var refererAllowed = SameOrigin(headerOrigin, original); var redirects = 0;
            while (redirects <= 8)
            {
                if (!HlsMedia.IsNetworkUri(current)) throw new HlsException("HLS のリダイレクト先は HTTP / HTTPS に対応しています。");
                ValidateNetworkUri(current);
                var message = new HttpRequestMessage(head ? HttpMethod.Head : HttpMethod.Get, current);
                // The configured User-Agent is used when present, otherwise a built-in default.
                message.Headers.TryAddWithoutValidation("User-Agent", string.IsNullOrWhiteSpace(request.UserAgent) ? "ZenneLia/1.2" : request.UserAgent);
                if (refererAllowed && !string.IsNullOrWhiteSpace(request.Referer)) message.Headers.TryAddWithoutValidation("Referer", request.Referer);
                if (range != null) message.Headers.TryAddWithoutValidation("Range", range);
                HttpResponseMessage response;
                // Loopback targets go through the proxy-free client; ResponseHeadersRead leaves
                // the body unread so media can be streamed.
                try { response = await (current.IsLoopback ? loopbackClient : remoteClient).SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false); }
                catch { message.Dispose(); throw; }
                var responseStatus = (int)response.StatusCode;
                if (responseStatus != 301 && responseStatus != 302 && responseStatus != 303 && responseStatus != 307 && responseStatus != 308) return response;
                var location = response.Headers.Location; if (location == null) { response.Dispose(); message.Dispose(); throw new HlsException("HLS のリダイレクト先がありません。"); }
                // A relative Location header is resolved against the URI that produced it.
                var next = location.IsAbsoluteUri ? location : new Uri(current, location);
                response.Dispose(); message.Dispose();
                // Once any hop leaves the current origin, the Referer is dropped for the rest of
                // the chain, even if a later hop comes back.
                if (!SameOrigin(current, next)) refererAllowed = false;
                if (current.Scheme == Uri.UriSchemeHttps && next.Scheme == Uri.UriSchemeHttp) throw new HlsException("HLS の HTTPS から HTTP へのリダイレクトは使用できません。");
                current = next; redirects++;
            }
            throw new HlsException("HLS のリダイレクト回数が多すぎます。");
        }
        /// <summary>
        /// Compares scheme, host and port; a null on either side never counts as the same origin.
        /// </summary>
        private static bool SameOrigin(Uri left, Uri right) { return left != null && right != null && left.Scheme == right.Scheme && left.Host == right.Host && left.Port == right.Port; }

        /// <summary>
        /// Merges low-latency playlist query parameters into the source URI. Only _HLS_msn and
        /// _HLS_part with up to 20 digits, and _HLS_skip with YES or v2, are accepted; anything
        /// else throws, and local files refuse any directive.
        /// </summary>
        private static Uri ApplyDeliveryDirectives(Uri source, string directives)
        {
            if (directives.Length == 0) return source;
            if (source.IsFile) throw new HlsException("ローカル HLS では配信サーバー用クエリを使用できません。");
            var added = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var item in directives.Split('&'))
            {
                var equals = item.IndexOf('='); if (equals <= 0) throw new HlsException("HLS 配信クエリが正しくありません。");
                var name = item.Substring(0, equals); var value = item.Substring(equals + 1);
                bool numeric = value.Length > 0 && value.Length <= 20 && value.All(c => c >= '0' && c <= '9');
                if ((name != "_HLS_msn" && name != "_HLS_part") || !numeric) { if (name != "_HLS_skip" || (value != "YES" && value != "v2")) throw new HlsException("未対応の HLS 配信クエリです。"); }
                added[name] = value;
            }
            // Existing parameters with the same names are replaced: "?token=a&_HLS_msn=3" with
            // "_HLS_msn=5&_HLS_part=1" becomes "token=a&_HLS_msn=5&_HLS_part=1".
            var parts = source.Query.TrimStart('?').Split('&').Where(x => x.Length > 0 && !added.ContainsKey(x.Split('=')[0])).ToList();
            parts.AddRange(added.Select(x => x.Key + "=" + x.Value));
            return new UriBuilder(source) { Query = string.Join("&", parts) }.Uri;
        }
        private async Task SendLocalFileAsync(System.IO.Stream output, Resource resource, string range, bool head, CancellationToken cancellationToken)
        {
            // Rechecked at serve time, since the route may outlive the moment it was registered.
            ValidateResourceUri(resource.Uri, resource.Kind);
            using (var file = new FileStream(resource.Uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, true))
            {
                var length = file.Length; long start = 0, count = length; var status = 200; string contentRange = null;
                if (range != null)
                {
                    var parts = range.Substring(6).Split('-'); long end;
                    // For a 1000-byte file, "bytes=-100" serves 900 through 999, "bytes=200-"
                    // serves 200 through 999, and "bytes=0-5000" is clamped to 0 through 999; a
                    // zero-length suffix gets 416.
                    if (parts[0].Length == 0) { var suffix = long.Parse(parts[1], CultureInfo.InvariantCulture); if (suffix == 0) { await SendErrorAsync(output, 416, "Range not satisfiable", cancellationToken).ConfigureAwait(false); return; } start = Math.Max(0, length - suffix); end = length - 1; }
                    else { start = long.Parse(parts[0], CultureInfo.InvariantCulture); end = parts[1].Length == 0 ? length - 1 : Math.Min(length - 1, long.Parse(parts[1], CultureInfo.InvariantCulture)); }
                    // A start at or past the end, which includes any range on an empty file, gets
                    // 416.
                    if (start >= length || end < start) { await SendErrorAsync(output, 416, "Range not satisfiable", cancellationToken).ConfigureAwait(false); return; }
                    count = end - start + 1; status = 206; contentRange = "bytes " + start.ToString() + "-" + end.ToString() + "/" + length.ToString(); file.Position = start;
                }
                await SendHeaderAsync(output, status, status == 206 ? "Partial Content" : "OK", "application/octet-stream", count, contentRange, cancellationToken).ConfigureAwait(false);
                if (!head) await CopyStreamAsync(file, output, count, cancellationToken).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Accepts one "bytes=start-end" range of at most 60 characters with at least one side
        /// present; "bytes=0-1,5-6" fails because it splits into three parts.
        /// </summary>
        private static bool IsValidRange(string range)
        {
            if (!range.StartsWith("bytes=", StringComparison.Ordinal) || range.Length > 60) return false;
            var parts = range.Substring(6).Split('-'); if (parts.Length != 2 || (parts[0].Length == 0 && parts[1].Length == 0)) return false;
            return parts.All(x => x.Length == 0 || (long.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out long value) && value >= 0));
        }
        /// <summary>
        /// Reads one byte at a time so it stops exactly at the blank line that ends the headers. It
        /// returns null if the peer closes first, and throws once 16384 bytes pass without one.
        /// </summary>
        private static async Task<string> ReadRequestHeaderAsync(System.IO.Stream stream, CancellationToken cancellationToken)
        {
            var buffer = new byte[16384]; int count = 0;
            while (count < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer, count, 1, cancellationToken).ConfigureAwait(false);
                if (read == 0) return null; count += read;
                if (count >= 4 && buffer[count - 4] == 13 && buffer[count - 3] == 10 && buffer[count - 2] == 13 && buffer[count - 1] == 10) return Encoding.ASCII.GetString(buffer, 0, count - 4);
            }
            throw new HlsException("HTTP リクエストが長すぎます。");
        }
        /// <summary>
        /// The buffer holds at most maximumBytes + 1 bytes, and the total is checked before each
        /// write, so a source even one byte over the limit throws instead of being cut short.
        /// </summary>
        private static async Task<byte[]> ReadBoundedAsync(System.IO.Stream stream, int maximumBytes, CancellationToken cancellationToken)
        {
            using (var output = new MemoryStream()) { var buffer = new byte[Math.Min(32768, maximumBytes + 1)]; int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0) { if (output.Length + read > maximumBytes) throw new HlsException("HLS プレイリストまたは鍵データが許容サイズを超えています。"); output.Write(buffer, 0, read); }
                return output.ToArray(); }
        }
        /// <summary>
        /// With no limit it copies until the input ends; with a limit it never asks for more than
        /// the bytes still owed.
        /// </summary>
        private static async Task CopyStreamAsync(System.IO.Stream input, System.IO.Stream output, long? maximumBytes, CancellationToken cancellationToken)
        {
            var buffer = new byte[65536]; long copied = 0;
            while (!maximumBytes.HasValue || copied < maximumBytes.Value) { var request = maximumBytes.HasValue ? (int)Math.Min(buffer.Length, maximumBytes.Value - copied) : buffer.Length; var read = await input.ReadAsync(buffer, 0, request, cancellationToken).ConfigureAwait(false); if (read == 0) break; await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false); copied += read; }
        }
        /// <summary>
        /// Writes a status line and headers for exactly one response; CR and LF are stripped from
        /// the content type because it may come from an upstream server.
        /// </summary>
        private static Task SendHeaderAsync(System.IO.Stream stream, int status, string reason, string contentType, long? length, string contentRange, CancellationToken cancellationToken)
        {
            var header = new StringBuilder("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n")
                .Append("Connection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n")
                .Append("Content-Security-Policy: default-src 'none'\r\nContent-Type: ").Append(contentType.Replace("\r", "").Replace("\n", "")).Append("\r\n");
            if (length.HasValue) header.Append("Content-Length: ").Append(length.Value.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            // Accept-Ranges is added only alongside a Content-Range, that is on partial responses.
            if (contentRange != null) header.Append("Content-Range: ").Append(contentRange).Append("\r\nAccept-Ranges: bytes\r\n");
            header.Append("\r\n"); var bytes = Encoding.ASCII.GetBytes(header.ToString()); return stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
        }
        private static async Task SendBytesAsync(System.IO.Stream stream, int status, string reason, string contentType, byte[] bytes, bool head, CancellationToken cancellationToken)
        {
            await SendHeaderAsync(stream, status, reason, contentType, bytes.Length, null, cancellationToken).ConfigureAwait(false);
            if (!head) await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Error bodies are plain text and consist of the reason phrase.
        /// </summary>
        private static Task SendErrorAsync(System.IO.Stream stream, int status, string reason, CancellationToken cancellationToken) { return SendBytesAsync(stream, status, reason, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(reason), false, cancellationToken); }
        /// <summary>
        /// The message is stored under the lock, but the callback runs after the lock is released,
        /// and any exception it throws is swallowed.
        /// </summary>
        private void SetError(string message) { Action<string> callback; lock (sync) { lastError = message; callback = Diagnostic; } if (callback != null) { try { callback(message); } catch { } } }
        /// <summary>
        /// Public entry points fail once the owner has disposed the session, even while leases
        /// still keep the proxy running.
        /// </summary>
        private void ThrowIfOwnerDisposed() { if (Volatile.Read(ref ownerDisposed) != 0 || Volatile.Read(ref stopped) != 0) throw new ObjectDisposedException("HlsSession"); }
        /// <summary>
        /// Only the first Dispose releases the owner's reference; open leases keep serving until
        /// they are released too.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref ownerDisposed, 1) == 0) ReleaseLease(); }
        /// <summary>
        /// Releases one reference, from the owner or a lease. When the count reaches zero, it runs
        /// the shutdown once: cancel lifetime, stop the listener so the accept loop ends, close
        /// open connections, clear every table, zero the key and null the request fields, then
        /// dispose both HTTP clients.
        /// </summary>
        internal void ReleaseLease()
        {
            bool shouldStop;
            lock (sync) { references--; shouldStop = references == 0; }
            // The Interchange on stopped makes the shutdown run at most once, even if ReleaseLease
            // is called again after the count reaches zero.
            if (!shouldStop || Interlocked.Exchange(ref stopped, 1) != 0) return;
            lifetime.Cancel(); if (listener != null) listener.Stop();
            lock (sync)
            {
                foreach (var client in clients.ToArray()) { try { client.Close(); } catch { } }
                clients.Clear(); resources.Clear(); resourceUrls.Clear(); preparedSubtitles.Clear();
                // The override key is overwritten in place, so the array no longer holds the key
                // bytes.
                if (overrideKey != null) Array.Clear(overrideKey, 0, overrideKey.Length);
                request.KeyHex = null; request.KeyFilePath = null; request.KeyUriMatch = null; request.Input = null; request.Referer = null; request.UserAgent = null;
            }
            remoteClient.Dispose(); loopbackClient.Dispose();
        }
    }
}
