using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneTo.Core.Engine;

/// <summary>
/// Plays the room's performance stream locally. The engine clock maps one
/// room clock onto every machine and a common grid is derived from it, so
/// scheduling a note onto the room's quant grid in that shared space lands
/// every performer's note on the same instant. Control and program changes
/// play at once.
///
/// A NoteOff gets the same shift as its NoteOn, so the note keeps the
/// duration it was played with.
/// </summary>
public sealed class RoomMidiPlayer
{
    private readonly RoomTimeline _timeline;
    private readonly Action<string, double, byte[]> _play; // (from, delayMs, msg)
    private readonly object _lock = new();

    // Per-owner, per-note: the shift applied to its NoteOn, so the NoteOff
    // releases precisely the note it rang. Keyed per owner so a NoteOff never
    // releases another performer's note; keyed per note so several in flight
    // from one performer never cross.
    private readonly Dictionary<(string From, int Channel, int Note), double> _shift = new();

    public RoomMidiPlayer(RoomTimeline timeline, Action<string, double, byte[]> play)
    {
        _timeline = timeline;
        _play = play;
    }

    /// <summary>
    /// A ReceiveMidi batch from a peer: room time t, monotonic "now" ms.
    /// </summary>
    public void Receive(string from, double t, ReadOnlySpan<byte> data, double now)
    {
        // Lead is added before scheduling, so both the grid lookup and the delay use the shifted
        // now.
        now += LeadMs; // a little headstart: the machine responds late
        foreach (var msg in RoomMidi.Split(data))
        {
            double target = now;

            int status = msg[0] & 0xF0, ch = msg[0] & 0x0F;
            lock (_lock)
            {
                // A NoteOn with velocity 0 counts as a NoteOff, as in MIDI.
                if (status == 0x90 && msg[2] > 0)
                {
                    target = _timeline.NextStep(now);
                    // The shift is measured from the sender's room time t, so the matching NoteOff
                    // lands the same distance after its own t.
                    _shift[(from, ch, msg[1])] = target - t;
                }
                else if (status is 0x80 or 0x90)
                {
                    // A NoteOff without a recorded NoteOn plays at once with no shift.
                    if (_shift.Remove((from, ch, msg[1]), out double s))
                        // hold the exact duration, but never release before now
                        target = Math.Max(now, t + s);
                }
            }

            // Delay is relative to the lead-shifted now and never negative.
            _play(from, Math.Max(0, target - now), msg);
        }
    }

    /// <summary>
    /// Machine lead allowance in ms, added to "now" before scheduling.
    /// </summary>
    public double LeadMs { get; set; }

    /// <summary>
    /// Release the sounding notes: the named performer's, or all of them,
    /// with an immediate NoteOff each.
    /// </summary>
    public void Release(string from = null)
    {
        List<(string From, int Channel, int Note)> keys;
        lock (_lock)
        {
            // Keys are copied and removed under the lock, but NoteOffs are sent outside it so the
            // callback can't deadlock against Receive.
            keys = _shift.Keys.Where(k => from == null || k.From == from).ToList();
            foreach (var k in keys) _shift.Remove(k);
        }
        foreach (var (f, ch, note) in keys)
            _play(f, 0, [(byte)(0x80 | ch), (byte)note, 0]);
    }

    public int Sounding { get { lock (_lock) return _shift.Count; } }
}
