using System.Threading;
using Aura.Logic;
using Windows.Graphics.Imaging;
using Windows.Media.Control;
using Windows.Storage.Streams;
namespace Aura.Engine;

// Now-playing from anywhere. The SMTC session follows the active media app (a player toolbar, a browser tab, a phone); when the system has no current
// session, take the first one that is playing. Each session's media PROPERTIES are fetched with ITS OWN timing: art belongs with its own pixels.
public sealed class MediaWatcher : IDisposable
{
    private readonly object _lock = new();

    public string? Error { get; private set; }
    private GlobalSystemMediaTransportControlsSessionManager? _mgr;
    private GlobalSystemMediaTransportControlsSession? _session;
    private TrackInfo _track = new();
    private (byte[] Pixels, int W, int H, string Key)? _art;
    private string _lastThumbKey = "";
    private int _version;
    private Timer? _poll;
    /// <summary>
    /// Readers compare Version to detect changes, then read Track and Art, each under the lock.
    /// </summary>
    public int Version => Volatile.Read(ref _version);
    public TrackInfo Track { get { lock (_lock) return _track; } }
    public (byte[] Pixels, int W, int H, string Key)? Art { get { lock (_lock) return _art; } }

    public async Task StartAsync()
    {
        try
        {
            _mgr = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            // Event handlers discard the task; exceptions inside RefreshAsync are caught and
            // stored in Error instead of surfacing.
            _mgr.CurrentSessionChanged += OnSessions;
            _mgr.SessionsChanged += OnSessions;
            await HookAsync();
            // Poll as a backstop: the events above can miss a page whose first session pauses before its metadata loads.
            _poll = new Timer(_ => _ = RefreshAsync(false), null, 1000, 1000);
        }
        catch (Exception ex) { Error = ex.GetType().Name; }
    }

    // Follow the system's current session; without one, fall back to the first session that reports Playing.
    private async Task HookAsync()
    {
        // A session is Playing only by its own report; if none plays and there is no current
        // session, s is null and the track is cleared.
        var s = _mgr?.GetCurrentSession()
                ?? _mgr?.GetSessions().FirstOrDefault(x => x.GetPlaybackInfo()?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing);
        // The swap runs under the lock, because the manager's two events can call this at once on
        // different threads.
        lock (_lock)
            if (s != _session)
            {
                // Handlers come off the old session before the switch so its events stop triggering
                // refreshes for a session no longer followed.
                if (_session != null) { _session.MediaPropertiesChanged -= OnProps; _session.PlaybackInfoChanged -= OnInfo; _session.TimelinePropertiesChanged -= OnInfo; }
                _session = s;
                if (s != null) { s.MediaPropertiesChanged += OnProps; s.PlaybackInfoChanged += OnInfo; s.TimelinePropertiesChanged += OnInfo; }
            }
        // Always refresh with properties, even when the session is unchanged, because the events
        // that call this may mean its metadata changed.
        await RefreshAsync(props: true);
    }
    private void OnSessions(GlobalSystemMediaTransportControlsSessionManager m, object e) => _ = HookAsync();
    private void OnProps(GlobalSystemMediaTransportControlsSession s, MediaPropertiesChangedEventArgs e) => _ = RefreshAsync(true);
    private void OnInfo(GlobalSystemMediaTransportControlsSession s, object e) => _ = RefreshAsync(false);

    // SMTC bounces the same properties and timeline events many times per play/pause/next. Coalesce through an async gate
    // so we don't re-read the thumbnail and rewrite `_track` on every burst.
    // A transport-only refresh that finds one already in flight is dropped; a property refresh waits its turn.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private async Task RefreshAsync(bool props)
    {
        // A zero-timeout wait tests the gate without blocking; if busy, only a property refresh
        // queues behind it, so a new track's metadata is never lost while transport ticks are
        // simply skipped.
        if (!await _gate.WaitAsync(0)) { if (!props) return; await _gate.WaitAsync(); }
        try
        {
            var session = _session;
            // With no session, publish an empty track and clear the art, since keepArt defaults to
            // false.
            if (session is null) { Set(new TrackInfo(), null); return; }
            // Keep the cached properties between events: if this refresh wasn't caused by a property change and we already have them, don't re-fetch.
            // That's what stops a _props:false refresh from nulling out the title/artist/art while the user is just pressing play/pause.
            if (props || _props is null)  { try { _props = await session.TryGetMediaPropertiesAsync(); } catch { _props = null; } }
            var info  = session.GetPlaybackInfo();
            var timeline = session.GetTimelineProperties();
            var pr = _props;
            var t = new TrackInfo
            {
                Title = pr?.Title ?? "", Artist = pr?.Artist ?? "", Album = pr?.AlbumTitle ?? "",
                AlbumArtist = pr?.AlbumArtist ?? "", Subtitle = pr?.Subtitle ?? "",
                Genres = pr?.Genres?.ToArray() ?? Array.Empty<string>(),
                PlaybackType = (pr?.PlaybackType ?? info?.PlaybackType)?.ToString() is {} playbackType and not "Unknown" ? playbackType : "",
                TrackNumber = pr?.TrackNumber ?? 0, AlbumTrackCount = pr?.AlbumTrackCount ?? 0,
                SourceAppId = session.SourceAppUserModelId ?? "",
                Status = info?.PlaybackStatus switch
                {
                    GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing => PlayState.Playing,
                    GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused  => PlayState.Paused,
                    GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped => PlayState.Stopped,
                    GlobalSystemMediaTransportControlsSessionPlaybackStatus.Opened  => PlayState.Opened,
                    GlobalSystemMediaTransportControlsSessionPlaybackStatus.Changing=> PlayState.Changing,
                    GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed  => PlayState.Closed,
                    _ => PlayState.Unknown
                },
                Shuffle = info?.IsShuffleActive, Repeat = info?.AutoRepeatMode?.ToString(),
                PlaybackRate = info?.PlaybackRate ?? 1.0,
                Position = timeline?.Position ?? TimeSpan.Zero,
                Duration = timeline is null ? TimeSpan.Zero : timeline.EndTime - timeline.StartTime,
                PositionUpdated = timeline?.LastUpdatedTime ?? DateTimeOffset.Now,
                CanSeek = info?.Controls?.IsPlaybackPositionEnabled == true,
            };
            (byte[] Pixels, int W, int H, string Key)? img = null; bool keep = true;
            var key = t.SongKey;
            // Decode only on a property refresh whose song key differs from the last decoded one,
            // so repeated property bursts for one track reuse the existing pixels.
            if (props && pr?.Thumbnail is not null && key != _lastThumbKey)
            {
                // A failed decode records no key, so the next property refresh tries the cover again.
                img = await DecodeAsync(pr.Thumbnail, key); keep = false; _lastThumbKey = img is null ? "" : key;
            }
            else if (pr?.Thumbnail is null && props) { keep = false; _lastThumbKey = ""; }
            // With keep, ArtKey mirrors the art already published; otherwise it takes the freshly
            // decoded key, or empty when there is no thumbnail or decoding returned null.
            t = t with { ArtKey = keep ? Art?.Key ?? "" : img?.Key ?? "" };
            Set(t, img, keep);
        }
        catch (Exception ex) { Error = ex.GetType().Name; }
        finally { _gate.Release(); }
    }

    // Cached across refreshes so a transport-only event (play/pause/seek) keeps the title/artist/art until a new track starts.
    private GlobalSystemMediaTransportControlsSessionMediaProperties? _props;

    void Set(TrackInfo t, (byte[], int, int, string)? art, bool keepArt = false)
    {
        // Track and art change together under the lock so readers never pair a new track with
        // half-swapped art; keepArt leaves the current art untouched.
        lock (_lock) { _track = t; if (!keepArt) _art = art; }
        // The version bump comes after the lock releases the new values, so a reader that sees the
        // higher version also finds the matching track.
        Interlocked.Increment(ref _version);
    }

    // Album art arrives as a bitmap STREAM, not a URL, and covers are often huge (multi-megapixel PNGs) - never hand those straight to the GPU. Decode
    // with a scaled transform capped at 512 px to keep the texture small, then copy the pixels out.
    private static async Task<(byte[] Pixels, int W, int H, string Key)?> DecodeAsync(IRandomAccessStreamReference r, string key)
    {
        try
        {
            using var st = await r.OpenReadAsync();
            var dec = await BitmapDecoder.CreateAsync(st);
            uint w = dec.PixelWidth, h = dec.PixelHeight; uint maxDim = 512;
            // Scale never exceeds 1, so small covers are not enlarged; e.g. 3000x2000 gives
            // 512/3000 ≈ 0.1707, producing 512x341.
            var scale = Math.Min(1f, maxDim / (float)Math.Max(w, h));
            // Math.Max keeps each side at least 1 pixel, since a very thin image could otherwise
            // truncate to zero.
            uint dw = Math.Max(1, (uint)(w * scale)), dh = Math.Max(1, (uint)(h * scale));
            var px = await dec.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                new BitmapTransform { ScaledWidth = dw, ScaledHeight = dh, InterpolationMode = BitmapInterpolationMode.Fant },
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
            // The random suffix makes each decode's key distinct even for the same song, so a
            // renderer comparing keys will reload the texture after every fresh decode.
            return (px.DetachPixelData(), (int)dw, (int)dh, key + "#" + Guid.NewGuid().ToString("N")[..6]);
        }
        catch { return null; }
    }
    /// <summary>Stops the 1-second poll timer and takes the handlers off the manager and the followed session.</summary>
    public void Dispose()
    {
        _poll?.Dispose(); _poll = null;
        if (_mgr != null) { _mgr.CurrentSessionChanged -= OnSessions; _mgr.SessionsChanged -= OnSessions; }
        lock (_lock)
        {
            if (_session != null) { _session.MediaPropertiesChanged -= OnProps; _session.PlaybackInfoChanged -= OnInfo; _session.TimelinePropertiesChanged -= OnInfo; }
            _session = null;
        }
    }
}
