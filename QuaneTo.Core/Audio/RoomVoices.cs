using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneTo.Core.Audio;

/// <summary>
/// Per-player instruments for a room, added into the room's single stereo
/// mix. A player's messages go to their sampler when one is set, and to
/// their own synth unless it has been switched off for the sampler; a player
/// without a synth gets one from <see cref="Fallback"/>.
/// </summary>
public sealed class RoomVoices : IAudioSource
{
    private readonly object _lock = new();
    private readonly Dictionary<string, PolyInstrument> _byPlayer = new();
    private readonly Dictionary<string, PolyInstrument> _samplerOf = new();
    private readonly HashSet<string> _synthOff = new();
    /// <summary>
    /// The render thread reads this array without the lock. Mix replaces the whole array under the
    /// lock, never editing one in place.
    /// </summary>
    private volatile PolyInstrument[] _mix = System.Array.Empty<PolyInstrument>();
    private double _sampleRate;

    /// <summary>
    /// The synth settings for a player who has none yet, asked for under the
    /// lock when their first message arrives. Null, or returning null, means
    /// no synth for them.
    /// </summary>
    public System.Func<InstrumentSettings?>? Fallback { get; set; }

    /// <summary>Install or update a player's instrument (called on the receive thread).</summary>
    public void Set(string player, InstrumentSettings settings)
    {
        lock (_lock)
        {
            if (_byPlayer.TryGetValue(player, out var p)) p.Settings = Synth(settings);
            else Add(player, settings);
        }
    }

    /// <summary>
    /// A sampler patch for a player: null settings or a null set removes it.
    /// The player's synth keeps sounding alongside only when `synthOn` is
    /// set.
    /// </summary>
    public void SetSampler(string player, InstrumentSettings? settings, SampleSet? set, bool synthOn)
    {
        lock (_lock)
        {
            if (settings == null || set == null)
            {
                // An all-notes-off is queued to the removed sampler, even though it also drops out
                // of the mix below.
                if (_samplerOf.Remove(player, out var old)) old.Send(new byte[] { 0xB0, 123, 0 });
                _synthOff.Remove(player);
            }
            else
            {
                if (!_samplerOf.TryGetValue(player, out var p))
                {
                    // Room instruments are forced to omni and enabled by Synth, so SkipDrumChannel
                    // is what keeps channel-10 drums out of them.
                    p = new PolyInstrument("Room sampler " + player, true, Synth(settings))
                    { SkipDrumChannel = true };
                    // A sample rate of 0 means Prepare hasn't been called yet. The instrument
                    // keeps its 48 kHz default until the room's Prepare reaches it.
                    if (_sampleRate > 0) p.Prepare(_sampleRate);
                    _samplerOf[player] = p;
                }
                else p.Settings = Synth(settings);
                p.Samples = set;
                _synthOff.Remove(player);
                if (!synthOn) _synthOff.Add(player);
            }
            Mix();
        }
    }

    /// <summary>Deliver one played message (called on the MIDI receive thread).</summary>
    public void Send(string player, ReadOnlySpan<byte> m)
    {
        PolyInstrument? p;
        PolyInstrument? s;
        bool synth;
        lock (_lock)
        {
            _samplerOf.TryGetValue(player, out s);
            // The synth is skipped only when the player has a sampler and it was installed with
            // synthOn false.
            synth = s == null || !_synthOff.Contains(player);
            if (!_byPlayer.TryGetValue(player, out p) && synth)
            {
                // no synth yet: create one from the fallback settings;
                // without any, only the sampler gets the message
                var f = Fallback?.Invoke();
                // Without fallback settings and without a sampler the message is dropped. With a
                // sampler, only the sampler plays it.
                if (f is null) { if (s is null) return; synth = false; }
                else p = Add(player, f);
            }
        }
        // The sends happen outside the lock, since PolyInstrument.Send only enqueues and is safe
        // to call from any thread.
        if (synth) p?.Send(m);
        s?.Send(m);
    }

    /// <summary>Cut one player's notes on both their synth and their sampler.</summary>
    public void Silence(string player)
    {
        PolyInstrument? p;
        PolyInstrument? s;
        lock (_lock) { _byPlayer.TryGetValue(player, out p); _samplerOf.TryGetValue(player, out s); }
        p?.Send(new byte[] { 0xB0, 123, 0 });
        s?.Send(new byte[] { 0xB0, 123, 0 });
    }

    /// <summary>Remove a player's instrument, or all of them.</summary>
    public void Remove(string? player = null)
    {
        lock (_lock)
        {
            // ToList takes a snapshot, so entries can be removed from the dictionary while looping
            // over it.
            foreach (var (k, p) in _byPlayer.ToList()) if (player == null || k == player)
            {
                p.Send(new byte[] { 0xB0, 123, 0 });
                _byPlayer.Remove(k);
            }
            foreach (var (k, p) in _samplerOf.ToList()) if (player == null || k == player)
            {
                p.Send(new byte[] { 0xB0, 123, 0 });
                _samplerOf.Remove(k);
                _synthOff.Remove(k);
            }
            Mix();
        }
    }

    private PolyInstrument Add(string player, InstrumentSettings settings)
    {
        var inst = new PolyInstrument("Room " + player, false, Synth(settings)) { SkipDrumChannel = true };
        if (_sampleRate > 0) inst.Prepare(_sampleRate);
        _byPlayer[player] = inst;
        Mix();
        return inst;
    }

    /// <summary>
    /// Synths come first, then samplers. A fresh array is built on each change so Render never sees
    /// a half-updated list.
    /// </summary>
    private void Mix() => _mix = _byPlayer.Values.Concat(_samplerOf.Values).ToArray();

    private static InstrumentSettings Synth(InstrumentSettings s)
    {
        // Every room instrument listens on all channels and is enabled, whatever the incoming
        // patch says.
        var c = s.Clone(); c.Enabled = true; c.Channel = -1; return c;
    }

    public void Prepare(double sampleRate)
    {
        lock (_lock)
        {
            _sampleRate = sampleRate;
            foreach (var v in _byPlayer.Values) v.Prepare(sampleRate);
            foreach (var s in _samplerOf.Values) s.Prepare(sampleRate);
        }
    }

    public unsafe void Render(float* left, float* right, int frames)
    {
        // The volatile field is read once into the loop, so a concurrent Mix does not affect a
        // block already being rendered.
        foreach (var v in _mix) v.Render(left, right, frames);
    }
}
