/*
 * Binds a player to a comparison group and keeps it to one loaded media, and builds the player
 * window with its state. A comparison target is identified by two counters: the form's load
 * generation and the engine's media generation captured after a load.
 * CaptureComparisonLoadedIdentityAsync records them along with the id of the playing playlist
 * entry. Every comparison command is checked against that pair before and after it runs.
 * SendComparisonAwareAsync and ReestablishComparisonIdentityAsync carry the identity forward when
 * a playlist command bumps the engine generation but the same entry keeps playing. The constructor
 * wires settings, layout and event handlers for either a standalone window or a tile embedded in a
 * MultiPlayerForm host.
 */
namespace ZenneLia;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// Three things must all match: the group target, the engine's live media generation, and the
    /// generation recorded as loaded for comparison. If any of them has moved on since the caller
    /// took its snapshot, the target is stale.
    /// </summary>
    internal bool IsComparisonTargetCurrent(int generation, long engineGeneration)
    {
        return IsGroupTargetCurrent(generation) && player!.MediaGeneration == engineGeneration &&
               comparisonLoadedEngineGeneration == engineGeneration;
    }

    /// <summary>
    /// Returns false without recording anything if the query is cancelled, or if the form is
    /// closing, reloaded, swapped to another engine or on other media once the query returns.
    /// Otherwise it records engineGeneration as the loaded comparison generation.
    /// </summary>
    private async Task<bool> CaptureComparisonLoadedIdentityAsync(int generation, long engineGeneration)
    {
        var engine = player;
        if (engine is null)
            return false;
        // If the engine rejects the playlist query, the identity is still recorded, but with no
        // playing entry id. Later playlist commands then skip the carry-forward check.
        long? entry = null;
        try
        {
            entry = ComparisonPlayingEntry(await engine.CommandForMediaAsync(engineGeneration, lifetime.Token,
                new object[] { "get_property", "playlist" }));
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (MpvCommandException)
        {
        }
        // This check runs after the await because loadGeneration, player and the engine's media
        // generation can all change while the playlist query is pending.
        if (closing || generation != loadGeneration || !ReferenceEquals(engine, player) ||
            engine.MediaGeneration != engineGeneration)
            return false;
        comparisonLoadedEngineGeneration = engineGeneration;
        comparisonPlayingEntryId = entry;
        return true;
    }

    /// <summary>
    /// Finds the id of the one playlist entry flagged as playing. Zero or several playing entries,
    /// or an id that does not parse as an integer, yield null.
    /// </summary>
    private static long? ComparisonPlayingEntry(object? playlistValue)
    {
        var playing = Dictionaries(playlistValue).Where(entry => Bool(Value(entry, "playing"))).ToArray();
        if (playing.Length != 1)
            return null;
        if (!long.TryParse(Convert.ToString(Value(playing[0], "id"), CultureInfo.InvariantCulture),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
            return null;
        return id;
    }

    /// <summary>
    /// Sends a command to the engine unchanged and returns its result or rethrows its
    /// MpvCommandException. Playlist commands on a current, fully identified comparison target get
    /// an extra step in the finally block.
    /// </summary>
    private async Task<object?> SendComparisonAwareAsync(object[] command)
    {
        var engine = player!;
        // An empty command array gives an empty name, so it is never treated as a playlist move.
        string name = command.Length == 0 ? "" : Convert.ToString(command[0], CultureInfo.InvariantCulture);
        bool playlistMove = name == "playlist-remove" || name == "playlist-next" || name == "playlist-prev";
        long before = engine.MediaGeneration;
        int generation = loadGeneration;
        long? entry = comparisonPlayingEntryId;
        // The snapshot is taken before the command so the finally block compares against the state
        // the command started from. stable is false unless the target was current and a playing
        // entry id was known.
        bool stable = playlistMove && entry.HasValue && IsComparisonTargetCurrent(generation, before);
        bool succeeded = false, rejected = false;
        try
        {
            var result = await engine.CommandAsync(command);
            succeeded = true;
            return result;
        }
        catch (MpvCommandException)
        {
            rejected = true;
            throw;
        }
        finally
        {
            // Re-checks identity after a playlist-remove that succeeded, or after a playlist-next
            // or playlist-prev the engine rejected. In these cases the media generation may have
            // moved on while the same entry keeps playing. The check runs before any exception
            // propagates to the caller.
            if (stable && (name == "playlist-remove" && succeeded ||
                           (name == "playlist-next" || name == "playlist-prev") && rejected))
                await ReestablishComparisonIdentityAsync(engine, generation, before, entry!.Value);
        }
    }

    /// <summary>
    /// Moves the comparison generation from before to before + 1 only when the engine advanced by
    /// exactly one generation and the same playlist entry is still playing. Any failure leaves the
    /// identity unchanged, and every exception is swallowed.
    /// </summary>
    private async Task ReestablishComparisonIdentityAsync(MpvClient engine, int generation, long before, long entry)
    {
        // A jump of more than one generation, or none at all, means something other than the
        // single command happened, so no carry-forward is attempted.
        if (closing || !IsGroupTargetCurrent(generation) || !ReferenceEquals(engine, player) ||
            engine.MediaGeneration != before + 1)
            return;
        try
        {
            long? playing = ComparisonPlayingEntry(await engine.CommandForMediaAsync(before + 1, lifetime.Token,
                new object[] { "get_property", "playlist" }));
            // State is checked again after the await. The final clause stops the update if another
            // capture already replaced the recorded generation.
            if (playing == entry && !closing && IsGroupTargetCurrent(generation) && ReferenceEquals(engine, player) &&
                engine.MediaGeneration == before + 1 && comparisonLoadedEngineGeneration == before)
                comparisonLoadedEngineGeneration = before + 1;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Snapshots the player for the comparison group. Unavailable holds the first failing
    /// requirement, in this order: ready, has video, not a disc or HLS, known duration over 0.05 s,
    /// and an existing local file.
    /// </summary>
    internal ComparisonMediaState ReadComparisonState()
    {
        var result = new ComparisonMediaState
        {
            Player = this,
            Generation = loadGeneration,
            EngineGeneration = comparisonLoadedEngineGeneration,
            Title = mediaTitle,
            Position = position,
            Duration = duration,
            Paused = paused,
            FrameRate = Number(InfoValue("container-fps"), 0d)
        };
        if (!CanUseGroupControls || !result.IsCurrent)
            result.Unavailable = "準備中、または未再生";
        else if (!HasSelectedVideo)
            result.Unavailable = "音声のみ・静止画は対象外";
        else if (currentDisc is not null || currentHls is not null)
            result.Unavailable = "ディスク・HLSは対象外";
        else if (!PlayerTime.IsFinite(duration) || duration <= 0.05)
            result.Unavailable = "長さが不明な動画は対象外";
        else if (string.IsNullOrWhiteSpace(currentPath) || !File.Exists(currentPath))
            result.Unavailable = "ローカル動画ファイルが対象";
        // An unavailable state is returned without QualitySource. An available one may also return
        // without it, below.
        if (!result.Available)
            return result;

        // Only embedded video tracks count. They are ordered by ff-index, and tracks without one
        // sort last through the double.MaxValue fallback.
        var videoTracks = tracks.Where(t => StringValue(t, "type", "") == "video" && !Bool(Value(t, "external")))
            .OrderBy(t => Number(Value(t, "ff-index"), double.MaxValue)).ToList();
        var selected = videoTracks.FirstOrDefault(t => Bool(Value(t, "selected")));
        // With several embedded video tracks, every one needs an ff-index; otherwise the selected
        // track's position among them could not be trusted.
        if (selected is null || videoTracks.Count > 1 &&
            videoTracks.Any(t => Value(t, "ff-index") is null))
            return result;

        // VideoStreamIndex is the selected track's position among embedded video tracks, not its
        // ff-index. For example, with video tracks at ff-index 1 and 3 and the second selected,
        // the index is 1.
        result.QualitySource = new VideoQualitySource
        {
            Path = Path.GetFullPath(currentPath),
            VideoStreamIndex = videoTracks.IndexOf(selected),
            Width = (int)Number(Value(videoParams, "w"), 0d),
            Height = (int)Number(Value(videoParams, "h"), 0d),
            FrameRate = result.FrameRate,
            Duration = duration,
            PixelAspect = Number(Value(videoParams, "par"), 1d),
            Rotation = (int)Number(Value(videoParams, "rotate"), 0d),
            ColorTransfer = StringValue(videoParams, "gamma", ""),
            ColorMatrix = StringValue(videoParams, "colormatrix", ""),
            ColorPrimaries = StringValue(videoParams, "primaries", ""),
            ColorRange = StringValue(videoParams, "colorlevels", ""),
            PixelFormat = StringValue(videoParams, "hw-pixelformat", StringValue(videoParams, "pixelformat", ""))
        };
        return result;
    }

    /// <summary>
    /// Raises OperationCanceledException both for a cancelled token and for a target that stopped
    /// being current, so callers handle a media change exactly like cancellation.
    /// </summary>
    private void CheckComparison(int generation, long engineGeneration, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!IsComparisonTargetCurrent(generation, engineGeneration))
            throw new OperationCanceledException("対象の動画が変更されました。");
    }

    /// <summary>
    /// Checks before and after the engine call, so a result that arrives after the media changed is
    /// discarded instead of returned.
    /// </summary>
    private async Task<object?> ComparisonCommandAsync(int generation, long engineGeneration, CancellationToken token,
                                                       params object[] command)
    {
        CheckComparison(generation, engineGeneration, token);
        var result = await player!.CommandForMediaAsync(engineGeneration, token, command);
        CheckComparison(generation, engineGeneration, token);
        return result;
    }

    internal async Task<double> ReadComparisonPositionAsync(int generation, long engineGeneration,
                                                           CancellationToken token)
    {
        var value = await ComparisonCommandAsync(generation, engineGeneration, token, "get_property", "time-pos");
        // If time-pos does not yield a number, the cached position is passed as the fallback.
        return Number(value, position);
    }

    internal async Task ValidateComparisonSeekAsync(int generation, long engineGeneration, CancellationToken token)
    {
        bool seekable = Bool(await ComparisonCommandAsync(generation, engineGeneration, token, "get_property", "seekable"));
        if (!seekable) throw new InvalidOperationException("シークできない動画が含まれています。");
    }

    internal async Task ValidateComparisonResumeAsync(int generation, long engineGeneration, CancellationToken token)
    {
        bool ended = Bool(await ComparisonCommandAsync(generation, engineGeneration, token, "get_property", "eof-reached"));
        if (ended) throw new InvalidOperationException("終端の動画があります。「先頭へ揃える」または「揃えて再生」を使ってください。");
    }

    internal async Task SetComparisonPausedAsync(int generation, long engineGeneration, bool value,
                                                 CancellationToken token)
    {
        // Any timeline drag in progress is finished first, so it cannot seek or change pause state
        // after this call.
        await FinishTimelineScrubAsync();
        await ComparisonCommandAsync(generation, engineGeneration, token, "set_property", "pause", value);
        // The local paused flag changes only after the engine accepted the command.
        paused = value;
        lastActivity = DateTime.UtcNow;
        UpdatePlaybackPowerState();
        RefreshControls();
    }

    internal async Task<double> SeekComparisonAsync(int generation, long engineGeneration, double target,
                                                   CancellationToken token)
    {
        await FinishTimelineScrubAsync();
        CheckComparison(generation, engineGeneration, token);
        // The target must lie in [0, duration). A target equal to duration is rejected along with
        // negative and non-finite values.
        if (!PlayerTime.IsFinite(target) || target < 0d || target >= duration)
            throw new ArgumentOutOfRangeException(nameof(target), "移動先が動画の範囲外です。");
        // An active A-B loop is switched off before seeking so the loop cannot pull playback back
        // from the target. loopVersion is bumped before loopGate is taken, and the flag is cleared
        // while the gate is held.
        if (loopEnabled)
        {
            loopVersion++;
            await loopGate.WaitAsync(token);
            try
            {
                CheckComparison(generation, engineGeneration, token);
                loopEnabled = false;
                await ComparisonCommandAsync(generation, engineGeneration, token, "set_property", "ab-loop-b", "no");
                await ComparisonCommandAsync(generation, engineGeneration, token, "set_property", "ab-loop-a", "no");
            }
            finally { loopGate.Release(); }
        }
        // Speed is forced to 1 on the engine before the seek, and the local and saved speed follow
        // only after the seek finishes.
        await ComparisonCommandAsync(generation, engineGeneration, token, "set_property", "speed", 1);
        // The linked source also aborts the seek when the form's lifetime token is cancelled, not
        // only when the caller cancels.
        using (var operation = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token))
        {
            await player!.SeekAbsoluteAndWaitAsync(target, engineGeneration, operation.Token);
        }
        CheckComparison(generation, engineGeneration, token);
        // Position is read back from the engine rather than set to target, since the landed
        // position can differ.
        position = await ReadComparisonPositionAsync(generation, engineGeneration, token);
        speed = settings.Speed = 1.0;
        UpdateTime(); RefreshControls();
        return position;
    }

    public MainForm(string[] args) : this(args, null)
    {
    }

    /// <summary>
    /// With a host, the form becomes a borderless child tile that has no minimum size, taskbar
    /// entry, saved window placement or always-on-top setting.
    /// </summary>
    internal MainForm(string[] args, MultiPlayerForm? host)
    {
        this.host = host;
        // A non-blank VALVIRIA_TEST_SETTINGS redirects the settings store. When it is blank, null
        // selects the default location.
        string? testSettings = Environment.GetEnvironmentVariable("VALVIRIA_TEST_SETTINGS");
        store = new SettingsStore(string.IsNullOrWhiteSpace(testSettings) ? null : testSettings);
        settings = store.Load();
        InitializeEnhancement();
        speed = settings.Speed;
        zoom = settings.Zoom;
        // Arguments starting with "--" are dropped, and the rest are kept as files to open.
        initialFiles = args.Where(a => !string.IsNullOrWhiteSpace(a) && !a.StartsWith("--", StringComparison.Ordinal))
            .ToArray();
        Text = "ZenneLia";
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = new Font("Yu Gothic UI", 9.25f);
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = host is null ? new Size(860, 480) : Size.Empty;
        ClientSize = new Size(1100, 700);
        StartPosition = FormStartPosition.Manual;
        KeyPreview = true;
        AllowDrop = true;
        if (host is not null)
        {
            TopLevel = false;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
        }
        // A failed icon extraction leaves the default icon in place.
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
        }
        BuildInterface();
        if (host is not null)
            ConfigureTileInterface();
        // Registers this form as an application-wide message filter for every window's messages.
        Application.AddMessageFilter(this);
        if (host is null)
        {
            RestoreWindow();
            TopMost = settings.AlwaysOnTop;
        }
        // Handlers are attached after RestoreWindow, so the size and location changes it makes do
        // not reach them.
        SizeChanged += HandleSizeChanged;
        LocationChanged += HandleLocationChanged;
        ResizeEnd += HandleResizeEnd;
        DragEnter += FileDragEnter;
        DragOver += FileDragOver;
        DragLeave += FileDragLeave;
        DragDrop += FileDragDrop;
        Shown += HandleShown;
        timer.Tick += OnTick;
        FormClosing += OnClosing;
        FormClosed += HandleFormClosed;
    }

    /// <summary>
    /// Scales a 96-DPI logical size to the current display DPI. Before the handle exists it assumes
    /// 96 DPI. For example, D(10) at 144 DPI gives 15.
    /// </summary>
    private int D(int value)
    {
        float dpi = 96f;
        if (IsHandleCreated)
        {
            using var graphics = CreateGraphics();
            dpi = graphics.DpiX;
        }
        return (int)Math.Round(value * dpi / 96f);
    }

    private long? comparisonPlayingEntryId;
    /// <summary>
    /// -1 until a comparison identity has been captured.
    /// </summary>
    private long comparisonLoadedEngineGeneration = -1L;
    private readonly SettingsStore store;
    private readonly PlayerSettings settings;
    private readonly string[] initialFiles;
    /// <summary>
    /// Cancelled when the form's lifetime ends. Engine queries and seeks use it so pending work
    /// stops.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// openGate and loopGate each admit one holder at a time. SeekComparisonAsync holds loopGate
    /// while it clears the A-B loop.
    /// </summary>
    private readonly SemaphoreSlim openGate = new(1, 1), loopGate = new(1, 1);
    /// <summary>
    /// Drives OnTick every 200 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 200 };
    private readonly ToolTip tips = new() { AutoPopDelay = 7000, InitialDelay = 450 };
    private readonly List<PlaylistItem> playlist = new();
    private List<Dictionary<string, object?>> tracks = new(), chapters = new();
    private Dictionary<string, object?> videoParams = new();
    private readonly ABLoopRange range = new();
    private MpvClient? player;
    private Task? engineTask;
    private bool paused = true, loopEnabled, mediaLoaded, closing, restoring = true, controlsShown = true;
    private bool fullScreen, geometryDirty, updatingList;
    private int loadGeneration, loadedGeneration, loopVersion;
    private HlsBinding? currentHls, loadingHls, requestedHls;
    private int hlsMutations;
    private CancellationTokenSource? hlsSubtitlePreparation;
    private readonly Dictionary<string, HlsBinding> hlsBindings = new(StringComparer.Ordinal);
    private readonly Dictionary<long, string> nativePlaylistPaths = [];
    private readonly HashSet<HlsSession> hlsSessions = [];
    private int playlistIndex = -1, tickCount;
    private double position, duration, speed = 1d, zoom = 1d;
    private string? currentPath;
    private string mediaTitle = "ZenneLia";
    private string hardwareDecoder = "—";
    private DateTime lastResumeSave = DateTime.MinValue, statusUntil = DateTime.MinValue;
    private DateTime lastActivity = DateTime.UtcNow;
    private DateTime geometryChanged;
    private Point lastMouse;
    private Rectangle normalBounds, beforeFullBounds;
    private FormWindowState beforeFullState;
    private MenuStrip? menu;
    private ContextMenuStrip? videoMenu;
    private Panel? footer, videoContainer, videoSurface, playlistPanel, mediaInfoPanel, recordingPanel;
    private EmptySurface? empty;
    private Label? timeLabel, statusLabel, volumeLabel, playlistTitle, recordingLabel, hardwareStatusLabel;
    private TextBox? mediaInfoText;
    private Button? playButton, muteButton, repeatButton, zoomButton, speedButton, listButton, topButton;
    private Button? hardwareCpuButton, hardwareGpuButton, recordingStopButton, recordingCancelButton;
    private TimelineControl? timeline;
    private VolumeControl? volume;
    private ListBox? playlistBox;
    private ToolStripMenuItem? recentMenu, audioMenu, subtitleMenu, chapterMenu, discTitleMenu, topMenuItem;
    private ToolStripMenuItem? listMenuItem, repeatMenuItem, playlistRepeatItem, resumeMenuItem, hwMenuItem;
    private ToolStripMenuItem? infoMenuItem;
    private ToolStripMenuItem? saveStreamMenu, stopStreamMenu, cancelStreamMenu;
    private AudioSurface? audioSurface;
    private DiscSource? currentDisc, loadingDisc, requestedDisc;
    private bool supportsDvd, supportsBluRay;
    private string? lastBluRayError;
    private TimelineScrubSession? timelineScrub;
    private SeekThumbnailService? seekThumbnails;
    private SeekPreviewWindow? seekPreview;
    private HlsSessionLease? seekThumbnailLease;
    private CancellationTokenSource? thumbnailSourcePreparation;
    private string? seekThumbnailMediaPath, seekThumbnailSourceKey;
    private bool seekThumbnailSourceReady;
    private int seekPreviewVersion;
    private double? seekPreviewTarget;
    private bool seekPreviewFetching;
    private int seekPreviewNotificationPending;
    private long seekPreviewBucket = -1;
    private double subtitleDelay;
    private readonly SemaphoreSlim decoderGate = new(1, 1);
    private readonly Dictionary<long, DiscSource> discEntries = [];
    private List<Dictionary<string, object?>> editions = [];
    private int currentEdition = -1;
    private bool loadFileHasIndex = true;
    private string videoCodec = "", videoDecoderDescription = "";
    private int decoderRequestVersion, decoderObservationVersion;
    private bool decoderSwitching, decoderRefreshPending, decoderRefreshBusy;
    private EnhancementSettings enhancement = new();
    private EnhancementDialog? enhancementDialog;
    /// <summary>
    /// The serializer accepts at most 1 MiB of JSON.
    /// </summary>
    private readonly JavaScriptSerializer enhancementJson = new() { MaxJsonLength = 1024 * 1024 };
    private System.Windows.Forms.Timer? enhancementDebounce;
    private bool enhancementDirty, enhancementApplying;
    private readonly Dictionary<string, object?> mediaInfoValues = new(StringComparer.Ordinal);
    private bool mediaInfoRefreshBusy;
    private StreamRecorder? recorder;
    private Task? recordingTask;
    private CancellationTokenSource? recordingPreparation;
    private StreamRecordingProgress? recordingProgress;
    private StreamRecordingResult? lastRecordingResult;
    private string? lastRecordingError;
    private bool finishingBeforeClose, naturalRepeatPending;
    private int naturalRepeatGeneration, naturalRepeatLoopVersion;
    private readonly MultiPlayerForm? host;
    private PlayerOverlayWindow? tileOverlay;
    private VideoInputWindow? tileInput;
    private ToolStripItem[]? hostedMenuItems;
    private int wheelRemainder, zoomWheelRemainder;
    private long tileLoadSubmission;
    private bool tilePlaybackEstablished;
    private Dictionary<string, object?> tileVideoOutput = [];
    private double tilePixelAspect = 1d, tilePanX, tilePanY, panStartX, panStartY;
    private double panWidth = 1d, panHeight = 1d, pendingPanX, pendingPanY;
    private bool panWriteBusy, panWritePending;
    private bool tileClosing;
    private Task? tileCloseTask;
    private bool standaloneWindowMoving;

    /// <summary>
    /// VkKeyScanExW and GetKeyboardLayout are the Win32 calls that map a character to a virtual key
    /// and read a thread's keyboard layout.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern short VkKeyScanExW(char character, nint keyboardLayout);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern nint GetKeyboardLayout(uint threadId);

    // Upscaling
    private UpscalingMode upscalingMode;
    private Dictionary<string, object?>? scalingOsdDimensions;
    private readonly SemaphoreSlim upscalingGate = new(1, 1);
    private const string VsrFilterName = "@valviria-vsr";
}
