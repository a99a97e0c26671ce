using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneTo.Core.Engine;

/// <summary>
/// The room's performance stream — what healthy peers send so every machine
/// renders the SAME sound, not N independent local ones.
/// </summary>
public static class RoomMidi
{
    /// <summary>
    /// What a player may write: a per-player control channel only when that
    /// player owns it; any other output except the room settings, which stay
    /// with the host.
    /// </summary>
    public static bool MayPlay(string output, IReadOnlyDictionary<string, string> owners,
        string player)
    {
        // Owned channels need an exact owner match; a null player or an unowned channel is
        // refused.
        if (Controllers.Contains(output))
            return player != null && owners.GetValueOrDefault(output) == player;
        // the room settings stay with the host
        return output switch
        {
            "quant" or "scale" or "tempo" or "scalekey" or "beatfill" or "beatkick" or "beathats"
                or "delayamount" or "beatintensity" or "beatvariation" or "beatbreakdown"
                or "beatswing" or "beatstyle" or "beatsnare" => false,
            _ => true
        };
    }

    /// <summary>The per-player control channels — followed live, last writer wins.</summary>
    public static readonly string[] Controllers =
        ["FrequencyCutoff", "Resonance", "Modulation_Wheel", "Expression", "ccvalue", "midipatch"];

    /// <summary>
    /// Which control channel a message steers — by CC number for CC messages,
    /// or midipatch for a program change; null for anything else.
    /// </summary>
    public static string ControllerOf(byte[] msg)
    {
        // Only the status high nibble matters here; the low nibble is the MIDI channel.
        var status = msg[0] & 0xF0;
        if (status == 0xB0)
            return msg[1] switch { 1 => "Modulation_Wheel", 11 => "Expression",
                71 => "Resonance", 74 => "FrequencyCutoff", _ => "ccvalue" };
        return status == 0xC0 ? "midipatch" : null;
    }

    /// <summary>
    /// Split a ReceiveMidi blob into channel messages, dropping truncated
    /// or overlong ones (live streams spanning buffer boundaries can split).
    /// </summary>
    public static List<byte[]> Split(ReadOnlySpan<byte> data)
    {
        var msgs = new List<byte[]>();
        int i = 0;
        while (i < data.Length)
        {
            byte s = data[i];
            // Running status is not supported: stray data bytes and system messages (0xF0 and up)
            // are skipped one byte at a time.
            if (s < 0x80 || s >= 0xF0) { i++; continue; }
            // Program change and channel pressure carry one data byte; every other channel message
            // carries two.
            int mlen = (s & 0xF0) is 0xC0 or 0xD0 ? 2 : 3;
            // A message cut off at the end of the blob is dropped, not carried over to the next
            // batch.
            if (i + mlen > data.Length) break; // truncated tail
            var m = data.Slice(i, mlen).ToArray();
            i += mlen;
            // A status byte inside a data slot means the message was cut short; the whole slice is
            // skipped, so that status byte is not re-read.
            if (m.Skip(1).Any(b => b >= 0x80)) continue; // overlong — no status at a data slot
            switch (s & 0xF0)
            {
                case 0x80 or 0x90: // NoteOff / NoteOn
                case 0xC0:         // program change (group patch switch)
                    msgs.Add(m);
                    break;
                // CC numbers 120 to 127 are channel mode messages and are filtered out.
                case 0xB0 when m[1] < 120: // CC, channel mode messages excluded
                    msgs.Add(m);
                    break;
            }
            // pitch bend / channel pressure / poly aftertouch stay out entirely
        }
        return msgs;
    }

    public static byte[] Join(IEnumerable<byte[]> msgs) => [.. msgs.SelectMany(m => m)];
}
