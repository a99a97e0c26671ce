using System;

namespace QuaneTo.Core.Midi;

/// <summary>Anything that takes raw MIDI messages (built-in synth, drum machine, plug-in).</summary>
public interface IMidiSink
{
    void Send(ReadOnlySpan<byte> message);
}
