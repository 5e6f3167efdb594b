using System.Diagnostics;
using System.Runtime.InteropServices;
using Aura.Logic;
using NAudio.Wave;

namespace Aura.Engine;

/// <summary>
/// System-audio loopback with a real ear: band-passed energy for the nebula and
/// OnsetDetector-confirmed hits for the effects. A kick drum triggers; arpeggiated
/// hats or reverb tails don't, because they don't clear a spacing and a ratio bar.
/// </summary>
public sealed class AudioMeter : IDisposable
{
    private readonly OnsetDetector _onsets = new();
    private readonly object _lock = new();
    private readonly List<(Band, float)> _hits = [];
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private WasapiLoopbackCapture? _cap;

    private float _lp1, _lp2, _lp3;
    private float _level, _bass, _mid, _high;

    public bool Running => _cap != null;
    /// <summary>
    /// The setter takes a multiplier clamped to 0.5..2 and stores its inverse as the onset
    /// threshold, so a higher value lowers the bar: 2 gives 0.8, 1 gives 1.6 and 0.5 gives 3.2.
    /// </summary>
    public float Sensitivity { set => _onsets.Sensitivity = 1.6f / Math.Clamp(value, 0.5f, 2f); }

    public string? Error { get; private set; }

    public void Start()
    {
        if (_cap != null) return;
        try
        {
            var cap = new WasapiLoopbackCapture();
            cap.DataAvailable += OnData;
            // A stop without an exception leaves Error untouched, so only a failed capture is
            // reported. A failed capture also gives up the field and its device, so Running turns
            // false and the next Start builds a new one.
            cap.RecordingStopped += (_, e) =>
            {
                if (e.Exception == null) return;
                Error = e.Exception.GetType().Name;
                if (Interlocked.CompareExchange(ref _cap, null, cap) == cap) cap.Dispose();
            };
            // The field is set before the start, so a capture that fails at once still finds it.
            _cap = cap;
            cap.StartRecording();
            Error = null;
        }
        catch (Exception e)
        {
            Error = e.GetType().Name;
            // A capture whose start threw is released here, since nothing else will.
            _cap?.Dispose();
            _cap = null;
        }
    }

    public void Stop()
    {
        // The field is cleared before stopping, so a late OnData sees a null format and returns
        // without analysing.
        var c = _cap; _cap = null;
        try { c?.StopRecording(); c?.Dispose(); } catch { }
        // Zeroing the meters keeps the last loud reading from lingering in Level, Bass, Mid and
        // High once capture is off.
        _level = _bass = _mid = _high = 0;
    }

    public float Level => Volatile.Read(ref _level);
    public float Bass => Volatile.Read(ref _bass);
    public float Mid => Volatile.Read(ref _mid);
    public float High => Volatile.Read(ref _high);

    /// <summary>Every confirmed onset since the last call, as (band, strength 0..1).</summary>
    public List<(Band, float)> TakeHits()
    {
        // The list is copied under the lock, so the caller gets hits the capture thread can no
        // longer change.
        lock (_lock) { var o = _hits.ToList(); _hits.Clear(); return o; }
    }

    private void OnData(object? s, WaveInEventArgs e)
    {
        var fmt = _cap?.WaveFormat;
        if (fmt == null || e.BytesRecorded == 0) return;
        int ch = fmt.Channels;
        float sr = fmt.SampleRate;
        // Loopback is whatever the mix format is; only 32-bit float is analysed.
        bool isFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat
                       || (fmt is WaveFormatExtensible ext && ext.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
        if (!isFloat || fmt.BitsPerSample != 32) return;

        // 1-pole lowpass corners; bass = lp1, mid = lp2 - lp1, high = x - lp3.
        float ak1 = 1 - MathF.Exp(-2 * MathF.PI * 150 / sr);
        float ak2 = 1 - MathF.Exp(-2 * MathF.PI * 1800 / sr);
        float ak3 = 1 - MathF.Exp(-2 * MathF.PI * 5000 / sr);

        double e0 = 0, e1 = 0, e2 = 0, e3 = 0;
        int n = 0;
        var span = MemoryMarshal.Cast<byte, float>(e.Buffer.AsSpan(0, e.BytesRecorded));
        // Only whole frames are read, so a trailing partial frame is dropped rather than read past
        // the end of the buffer.
        for (int i = 0; i + ch - 1 < span.Length; i += ch)
        {
            float m = 0;
            for (int c = 0; c < ch; c++) m += span[i + c];
            m /= ch;

            // The filter state lives in fields, so each band carries on smoothly across buffer
            // boundaries.
            _lp1 += (m - _lp1) * ak1;
            _lp2 += (m - _lp2) * ak2;
            _lp3 += (m - _lp3) * ak3;
            float bassS = _lp1;
            float midS = _lp2 - _lp1;
            float highS = m - _lp3;

            e0 += bassS * bassS;
            e1 += midS * midS;
            e2 += highS * highS;
            e3 += m * m;
            n++;
        }
        if (n == 0) return;

        // Per-band gains bring the RMS values to a roughly shared scale. A bass RMS of 0.2 becomes
        // 0.6.
        float bass = MathF.Sqrt((float)(e0 / n)) * 3f;
        float mid = MathF.Sqrt((float)(e1 / n)) * 4.0f;
        float high = MathF.Sqrt((float)(e2 / n)) * 8f;
        float lvl = MathF.Sqrt((float)(e3 / n)) * 2.5f;

        // Visual signal, smoothed and snappy for the nebula.
        _bass += (Math.Min(1f, bass) - _bass) * 0.5f;
        _mid += (Math.Min(1f, mid) - _mid) * 0.5f;
        _high += (Math.Min(1f, high) - _high) * 0.5f;
        _level += (Math.Min(1f, lvl) - _level) * 0.3f;

        var onsets = _onsets.Process(bass, mid, high, _clock.Elapsed.TotalSeconds);
        lock (_lock)
            for (int b = 0; b < 3; b++)
                if (onsets[b] > 0 && _hits.Count < 32) _hits.Add(((Band)b, onsets[b]));
    }

    public void Dispose() => Stop();
}
