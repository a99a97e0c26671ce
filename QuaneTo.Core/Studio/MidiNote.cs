namespace QuaneTo.Core.Studio;

/// <summary>
/// A MIDI note: when it starts, how long it holds, its pitch, how hard and on which channel.
/// </summary>
public readonly record struct MidiNote(long Tick, int Len, int Pitch, int Velocity, int Channel);
