/*
 * Immutable media-session snapshot. HasSong decides whether it describes a track, SongKey
 * identifies that track, and PositionAt estimates the live position from the last reported one.
 */
namespace Aura.Logic;

/// <summary>Session snapshot independent of the Windows SDK.</summary>
public sealed record TrackInfo
{
    public string Title { get; init; } = "";
    public string Artist { get; init; } = "";
    public string Album { get; init; } = "";
    public string AlbumArtist { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public int TrackNumber { get; init; }
    public int AlbumTrackCount { get; init; }
    public IReadOnlyList<string> Genres { get; init; } = Array.Empty<string>();
    public string PlaybackType { get; init; } = "";
    public string SourceAppId { get; init; } = "";

    public PlayState Status { get; init; } = PlayState.Closed;
    public bool? Shuffle { get; init; }
    public string Repeat { get; init; } = "";

    public double PlaybackRate { get; init; } = 1.0;
    public TimeSpan Position { get; init; }        // value at the time of PositionUpdated
    public TimeSpan Duration { get; init; }
    public DateTimeOffset PositionUpdated { get; init; }   // DateTimeOffset.MinValue means unknown
    public bool CanSeek { get; init; }

    public string ArtKey { get; init; } = "";

    /// <summary>
    /// A nonblank title counts only in the Playing, Paused, Stopped and Opened states.
    /// </summary>
    public bool HasSong => !string.IsNullOrWhiteSpace(Title)
        && Status is PlayState.Playing or PlayState.Paused or PlayState.Stopped or PlayState.Opened;

    /// <summary>
    /// The fields are joined with the U+001F control character, so text inside one field cannot
    /// shift the boundary into the next.
    /// </summary>
    public string SongKey => $"{Title}\u001F{Artist}\u001F{Album}\u001F{SourceAppId}";

    /// <summary>Playback position extrapolated to <paramref name="now"/>.</summary>
    public TimeSpan PositionAt(DateTimeOffset now)
    {
        var pos = Position;
        // Only a playing session with a known update time is extrapolated.
        if (Status == PlayState.Playing && PositionUpdated != default)
        {
            var elapsed = now - PositionUpdated;
            // An elapsed time that is negative or 6 hours or more is ignored. For example, 1:00
            // reported 10 s ago at rate 1.5 gives 1:15, and a rate of zero or below counts as 1.
            if (elapsed > TimeSpan.Zero && elapsed < TimeSpan.FromHours(6))
                pos += TimeSpan.FromTicks((long)(elapsed.Ticks * (PlaybackRate <= 0 ? 1 : PlaybackRate)));
        }
        // A zero duration skips the upper clamp.
        if (Duration > TimeSpan.Zero && pos > Duration) pos = Duration;
        return pos < TimeSpan.Zero ? TimeSpan.Zero : pos;
    }
}

public sealed record MetaField(string Icon, string Label, string Value);

public enum PlayState { Unknown, Closed, Opened, Changing, Stopped, Playing, Paused }
