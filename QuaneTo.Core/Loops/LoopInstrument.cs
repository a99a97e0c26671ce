using System;
using System.Threading;
using System.Threading.Tasks;
using QuaneTo.Core.Audio;
namespace QuaneTo.Core.Loops;

/// <summary>
/// A sampler loop: source pre-stretched to the session tempo and transposed,
/// triggered at a position in the loop and mixed into the output.
/// </summary>
public sealed class LoopInstrument : IAudioSource
{
    public string Name { get; }
    public LoopInfo Info { get; }

    DecodedAudio? _source;
    volatile Fitted? _fit;            // immutable render state, swapped atomically
    volatile int _trigger;            // 1 = fire on next render
    volatile bool _stop;
    double _sr = 48_000;
    double _pos = -1; float _fade;    // render-thread-only
    volatile float _gain = 0.8f;

    public float Gain { get => _gain; set => _gain = Math.Clamp(value, 0, 1); }
    public bool Ready => _fit is not null;
    public bool Playing => _pos >= 0;

    public LoopInstrument(string name, LoopInfo info) { Name = name; Info = info; }

    public void Prepare(double sampleRate)
    {
        // Sample-rate changes of a hertz or less are ignored; otherwise the old fit is dropped so
        // nothing plays at the wrong rate until the refit lands.
        if (Math.Abs(sampleRate - _sr) > 1) { _sr = sampleRate; _fit = null; Refit(); }
    }

    public void SetSource(DecodedAudio audio) { _source = audio; Refit(); }

    /// <summary>Re-time + re-pitch to the target. Small tempo changes only adjust the
    /// playback rate; a larger tempo move, a key change or a new sample rate redoes the fit.</summary>
    public void Want(double bpm, double semitones)
    {
        _wantBpm = bpm; _wantSemis = semitones;
        var f = _fit;
        // Within 2% of the fitted tempo only the playback rate moves: at 120 fitted and 122
        // wanted, rate is about 1.0167 and no refit runs.
        if (f is not null) _rate = bpm / f.Bpm;
        if (f is null || Math.Abs(bpm / f.Bpm - 1) > 0.02 || f.Semitones != semitones || Math.Abs(f.Rate - _sr) > 1)
            Refit();
    }

    double _wantBpm, _wantSemis, _rate = 1;
    int _fitting;

    void Refit()
    {
        var src = _source;
        if (src is null || _wantBpm <= 0 || Info.Beats <= 0) return;
        // Only one fit runs at a time; a request arriving meanwhile is caught by the check in the
        // finally block.
        if (Interlocked.Exchange(ref _fitting, 1) == 1) return;       // a fit is already running
        double bpm = _wantBpm, semis = _wantSemis, sr = _sr;
        Task.Run(() =>
        {
            try
            {
                // For example 8 beats at 120 bpm and 48 kHz gives 192,000 target frames.
                int targetFrames = (int)Math.Round(Info.Beats * 60.0 / bpm * sr);
                // fit only the loop's played length, not the decode's trailing slack
                int playLen = Info.Bpm > 0
                    ? Math.Min(src.L.Length, (int)Math.Round(Info.Beats * 60.0 / Info.Bpm * src.Rate))
                    : src.L.Length;
                var L = src.L.Length == playLen ? src.L : src.L[..playLen];
                var R = src.R is null ? null : src.R.Length == playLen ? src.R : src.R[..Math.Min(playLen, src.R.Length)];
                var (l, r) = TimeStretch.Fit(L, R, src.Rate, targetFrames, (int)sr, semis);
                _fit = new Fitted(l, r, bpm, semis, sr);
                // The rate is taken against the tempo wanted now, which may have moved during the
                // fit.
                _rate = _wantBpm / bpm;
            }
            finally
            {
                // The flag is cleared before the recheck so the recursive Refit can start.
                Interlocked.Exchange(ref _fitting, 0);
                // tempo may have moved while we were fitting
                if (_fit is { } f && (Math.Abs(_wantBpm / f.Bpm - 1) > 0.02 || f.Semitones != _wantSemis || Math.Abs(f.Rate - _sr) > 1))
                    Refit();
            }
        });
    }

    public void Trigger(double at = 0)
    {
        _stop = false;
        // Capped below 1 so the start position stays inside the loop.
        _at = Math.Clamp(at, 0, 0.999);
        _trigger = 1;
    }
    double _at { get => _atF; set => _atF = (float)value; }
    volatile float _atF;

    public void Stop() => _stop = true;

    public unsafe void Render(float* left, float* right, int frames)
    {
        var f = _fit;
        if (f is null) return;
        int len = f.L.Length;
        if (len == 0) return;

        if (Interlocked.Exchange(ref _trigger, 0) == 1)
        {
            double start = _at * len;
            // Distance is measured around the loop, so a point near the end counts as close to the
            // start.
            double d = _pos < 0 ? len : Math.Min(Math.Abs(_pos - start), len - Math.Abs(_pos - start));
            // 0.012 of the sample rate is 576 frames at 48 kHz.
            if (d > _sr * 0.012) // skip retrigger if we're already basically there
            {
                // retrigger over a running play: crossfade out of the old phase
                if (_pos >= 0) { _xPos = _pos; _xLeft = 256; }
                _pos = start;
            }
            // A silent voice starts its fade-in from just above zero, so it is not treated as
            // faded out.
            if (_fade <= 0) _fade = 0.001f;
        }
        if (_pos < 0) return;
        float g = _gain;
        double rate = _rate;               // 1.0 while the session is at the fitted tempo
        for (int n = 0; n < frames; n++)
        {
            _fade = _stop
                ? Math.Max(0, _fade - 1f / 480)      // 480-sample fade-out
                : Math.Min(1, _fade + 1f / 96);      // 96-sample fade-in
            float gg = g * _fade;
            float l = Read(f.L, _pos);
            float rr = f.R is not null ? Read(f.R, _pos) : l;
            if (_xLeft > 0)
            {
                float k = _xLeft / 256f;
                l = l * (1 - k) + Read(f.L, _xPos) * k;
                rr = rr * (1 - k) + (f.R is not null ? Read(f.R, _xPos) : Read(f.L, _xPos)) * k;
                _xPos += rate; if (_xPos >= len) _xPos -= len;
                _xLeft--;
            }
            left[n] += l * gg; right[n] += rr * gg;
            _pos += rate;
            if (_pos >= len) _pos -= len;          // loops
        }
        // Playback stops only after the full fade-out has reached zero.
        if (_stop && _fade <= 0) { _pos = -1; _stop = false; }
    }
    double _xPos = -1; int _xLeft;

    static float Read(float[] b, double p)
    {
        int i = (int)p; double fr = p - i;
        // Indices wrap so interpolation across the loop end reads the first sample.
        float a = b[i % b.Length]; float c = b[(i + 1) % b.Length];
        return (float)(a + (c - a) * fr);      // linear — the fit is already resampled
    }

    sealed record Fitted(float[] L, float[]? R, double Bpm, double Semitones, double Rate);
}
