using System;
using System.Diagnostics;
using System.Threading;
namespace QuaneTo.Core.Engine;
/// <summary>
/// Records sensor and MIDI activity for display: a ring of the last 8192 events plus per-row and
/// per-channel latest values.
/// </summary>
public sealed class ActivityMonitor
{
    public const int MaxRows = 32;
    /// <summary>
    /// Must stay a power of two; slots are picked with a mask instead of a modulo.
    /// </summary>
    const int RingSize = 8192;
    long _written;    // events ever written (== index of next slot)
    long _sensorTotal, _midiTotal;
    readonly ActivityEvent[] _ring = new ActivityEvent[RingSize];
    readonly object _ringLock = new();
    readonly int[] _rowValue = new int[MaxRows];
    readonly long[] _rowSensorTicks = new long[MaxRows];
    readonly long[] _rowMidiTicks = new long[MaxRows];
    readonly int[] _rowMidi = new int[MaxRows];
    readonly int[] _rowState = new int[MaxRows];   // ActivityKind of the last outcome (-1 = none)
    readonly long[] _rowCount = new long[MaxRows];
    readonly byte[] _noteVel = new byte[16 * 128];
    readonly long[] _noteTicks = new long[16 * 128];
    readonly byte[] _cc = new byte[16 * 128];
    readonly long[] _ccTicks = new long[16 * 128];
    public ActivityMonitor() { Array.Fill(_rowMidi, -1); Array.Fill(_rowState, -1); }
    public static long Now => Stopwatch.GetTimestamp();
    public static double Seconds(long ticks) => ticks / (double)Stopwatch.Frequency;
    public long SensorTotal => Interlocked.Read(ref _sensorTotal);
    public long MidiTotal => Interlocked.Read(ref _midiTotal);
    private void Add(in ActivityEvent e)
    { lock (_ringLock) { _ring[_written & (RingSize - 1)] = e; _written++; } }

    /// <summary>A sensor reading for a row; the ring keeps it clamped to 0‥127.</summary>
    public void Sensor(int row, int value)
    {
        var now = Now; Interlocked.Increment(ref _sensorTotal);
        // Rows outside 0..31 still reach the ring and the totals, but not the per-row state.
        if ((uint)row < MaxRows) { _rowValue[row] = value; Volatile.Write(ref _rowSensorTicks[row], now); Interlocked.Increment(ref _rowCount[row]); }
        // Row is clamped into sbyte range, so checked cannot throw; values above 127 are kept as
        // 127.
        Add(new ActivityEvent(now, ActivityKind.Sensor, checked((sbyte)Math.Clamp(row, -1, 127)), 0,
            checked((byte)Math.Clamp(value, 0, 127)), 0));
    }
    public void Outcome(int row, ActivityKind kind, int status, int d1, int d2)
    {
        var now = Now;
        if ((uint)row < MaxRows)
        {
            // Packs the message into one int: status in bits 0-7, d1 in 8-15, d2 in 16-23.
            _rowState[row] = (byte)kind; _rowMidi[row] = status & 0xFF | (d1 & 0x7F) << 8 | (d2 & 0x7F) << 16;
            Volatile.Write(ref _rowMidiTicks[row], now);
        }
        if (kind != ActivityKind.Midi) // the MIDI event comes from Sent
            Add(new ActivityEvent(now, kind, checked((sbyte)Math.Clamp(row, -1, 127)), (byte)status, (byte)d1, (byte)d2));
    }
    /// <summary>A MIDI message that was sent: note on / note off / CC land in the
    /// per-channel maps; all but note offs and sustain / all-stop CCs reach the ring.</summary>
    public void Sent(ReadOnlySpan<byte> msg, int row)
    {
        if (msg.Length == 0) return;
        var now = Now; Interlocked.Increment(ref _midiTotal);
        byte status = msg[0], d1 = msg.Length > 1 ? msg[1] : (byte)0, d2 = msg.Length > 2 ? msg[2] : (byte)0;
        int ch = status & 0x0F;
        switch (status & 0xF0)
        {
            // Index is channel * 128 + note, for example channel 2 note 60 gives 316.
            case 0x90 when d2 > 0: _noteVel[ch * 128 + (d1 & 0x7F)] = d2; _noteTicks[ch * 128 + (d1 & 0x7F)] = now; break;
            case 0x90: // note-on velocity 0 = note off
            case 0x80: _noteVel[ch * 128 + (d1 & 0x7F)] = 0; break;
            case 0xB0:
                _cc[ch * 128 + (d1 & 0x7F)] = d2; _ccTicks[ch * 128 + (d1 & 0x7F)] = now;
                if (d1 == 120 || d1 == 123) Array.Clear(_noteVel, ch * 128, 128); // all sound off / all notes off
                break;
        }
        if (row >= 0) Outcome(row, ActivityKind.Midi, status, d1, d2);
        // Note offs, sustain (CC 64) and all-sound/notes-off CCs still update the maps and row
        // state above but add no ring event.
        if ((status & 0xF0) == 0x80 || ((status & 0xF0) == 0x90 && d2 == 0) || ((status & 0xF0) == 0xB0 && (d1 == 64 || d1 == 120 || d1 == 123))) return; // upkeep midi has no lane
        Add(new ActivityEvent(now, ActivityKind.Midi, checked((sbyte)Math.Clamp(row, -1, 127)), status, d1, d2));
    }
    /// <summary>Forgets every sounding note.</summary>
    public void ClearNotes() => PortableShims.Clear(_noteVel);
    public readonly record struct RowState(int Value, long SensorTicks, long MidiTicks, int Midi, int State, long Count);
    public RowState Row(int row) => (uint)row >= MaxRows ? default : new RowState(
        _rowValue[row], Volatile.Read(ref _rowSensorTicks[row]), Volatile.Read(ref _rowMidiTicks[row]), _rowMidi[row], _rowState[row], Interlocked.Read(ref _rowCount[row]));
    public (byte Velocity, long Ticks) Note(int channel, int note) => (_noteVel[channel * 128 + note], _noteTicks[channel * 128 + note]);
    /// <summary>Loudest sounding note of any channel, and where it is.</summary>
    public byte NoteAnyChannel(int note, out int channel)
    {
        byte best = 0; channel = -1;
        for (int ch = 0; ch < 16; ch++) { byte v = _noteVel[ch * 128 + note]; if (v > best) { best = v; channel = ch; } }
        return best;
    }
    public (byte Value, long Ticks) Cc(int channel, int cc) => (_cc[channel * 128 + cc], _ccTicks[channel * 128 + cc]);

    /// <summary>Events newer than <paramref name="sinceTicks"/>, oldest first, into
    /// <paramref name="buffer"/> — up to its length, the NEWEST ones. Returns how many were written.</summary>
    public int Recent(Span<ActivityEvent> buffer, long sinceTicks)
    {
        lock (_ringLock)
        {
            // Walks back from the newest event and stops at one no newer than sinceTicks, at the
            // oldest slot still held, or once the buffer is full.
            long count = Math.Min(_written, RingSize), first = _written - count, t = _written - 1;
            for (; t >= first && _ring[t & (RingSize - 1)].Ticks > sinceTicks && _written - t <= buffer.Length; t--) { }
            int n = 0;
            for (long g = t + 1; g < _written; g++) buffer[n++] = _ring[g & (RingSize - 1)];
            return n;
        }
    }
}
