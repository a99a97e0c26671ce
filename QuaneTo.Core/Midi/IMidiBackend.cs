using System;
using System.Collections.Generic;

namespace QuaneTo.Core.Midi;

/// <summary>
/// The platform's MIDI device layer, handed to the engine by the host: output ports to pick from,
/// raw messages out, and every message from the connected input ports in.
/// </summary>
public interface IMidiBackend
{
    IEnumerable<string> Outputs { get; }
    string SelectedOutput { get; set; }
    void Send(byte[] message);
    void ConnectInput(string name, bool connect);
    event Action<MidiInputEvent> Received;
}

/// <summary>One incoming MIDI message; Timestamp is in Stopwatch ticks.</summary>
public readonly record struct MidiInputEvent(byte Status, byte Data1, byte Data2, long Timestamp)
{
    /// <summary>Status without the channel, e.g. 0x90 for a note-on on any channel.</summary>
    public int Kind => Status & 0xF0;
}
