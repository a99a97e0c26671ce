using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaneTo.Core.Studio;

/// <summary>A playhead walking a piece in ticks, looping one scene on demand. Pure: the caller drives it on a
/// clock and renders each range it returns.</summary>
public sealed class PiecePlayhead
{
    public PiecePlayhead(Piece piece) => _piece = piece;

    private readonly Piece _piece;

    public long Tick { get; private set; }
    public (int From, int Bars)? Loop { get; set; }
    /// <summary>
    /// Only a playhead with no loop can reach the end; while a loop is set, AtEnd stays false even
    /// past the piece's last bar.
    /// </summary>
    public bool AtEnd => Loop is null && Tick >= (long)_piece.Bars * _piece.TicksPerBar;

    /// <summary>Jump to a bar line.</summary>
    public void Seek(int bar) => Tick = (long)Math.Max(0, bar) * _piece.TicksPerBar;

    /// <summary>Loop a scene's bars; a playhead outside the scene jumps to its start.</summary>
    public void LoopScene(Scene s)
    {
        Loop = (s.From, s.Bars);
        // The end is exclusive: with 96 ticks per bar and a scene at bar 4 of 2 bars, ticks 384 to
        // 575 stay put and 576 seeks back to 384.
        if (Tick < (long)s.From * _piece.TicksPerBar || Tick >= (long)(s.From + s.Bars) * _piece.TicksPerBar)
            Seek(s.From);
    }

    /// <summary>Advance <paramref name="ticks"/>, wrapping a scene loop at its end or stopping at the piece's —
    /// returns the tick ranges visited. Each range's end is exclusive, so ranges meet without double-playing.</summary>
    public List<(long From, long To)> Advance(long ticks)
    {
        var ranges = new List<(long From, long To)>();
        while (ticks > 0)
        {
            // The loop's end bounds each step even when it lies past the piece's last bar.
            var end = Loop is { } lp ? (long)(lp.From + lp.Bars) * _piece.TicksPerBar : (long)_piece.Bars*_piece.TicksPerBar;
            if (Tick >= end)
            {
                // Without a loop the walk stops here, so the returned ranges can cover fewer ticks
                // than asked.
                if (Loop is not { } l) break;              // the piece's end — still
                Tick = (long)l.From * _piece.TicksPerBar;  // the loop's end — wrap to its start
                // The wrap itself visits no ticks, so the range it skips is never reported.
                continue;
            }
            // A step never crosses the end, so a loop of 2 bars at 96 ticks each and 250 ticks
            // asked from its start returns 0-192 then 0-58 (offsets from the loop start).
            var step = Math.Min(ticks, end - Tick);
            ranges.Add((Tick, Tick + step));
            Tick += step;
            ticks -= step;
        }
        return ranges;
    }
}
