using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using QuaneTo.Core.Audio;
using QuaneTo.Core.Engine;
using QuaneTo.Core.Loops;

namespace QuaneTo.Core.Studio;

/// <summary>What a track carries. Drums and Beat are one kind under two names; a Layer track makes
/// its notes from its <see cref="Track.Layer"/> type, an Arp from its source's chords.</summary>
public enum TrackKind { Melody, Chords, Bass, Arp, Drums, Beat, Loop, Layer }

public sealed class Track
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public TrackKind Kind { get; set; }
    /// <summary>The track an arp or layer takes its chords or melody from.</summary>
    public string? Source { get; set; }
    /// <summary>The layer type (drone, pad, bass …) of an arranged layer track.</summary>
    public string? Layer { get; set; }
    /// <summary>The MIDI channel as written, 0..15.</summary>
    public int Channel { get; set; }
    /// <summary>The channel its notes go out on: drums on the General MIDI drum channel (9).</summary>
    [JsonIgnore]
    public int MidiChannel => Kind is TrackKind.Drums or TrackKind.Beat ? 9 : Math.Clamp(Channel, 0, 15);
    public InstrumentSettings? Sound { get; set; }
    public bool FollowScale { get; set; } = true;
    public List<Note> Notes { get; set; } = new();
    public LoopInfo? Loop { get; set; }
    public ArpSettings? Arp { get; set; }
}

/// <summary>A written note, in ticks of 24 per quarter.</summary>
public sealed class Note
{
    public Note(long tick, int len, int pitch, int velocity)
    {
        Tick = tick;
        Len = len;
        Pitch = pitch;
        Velocity = velocity;
    }

    public long Tick { get; set; }
    public int Len { get; set; }
    public int Pitch { get; set; }
    public int Velocity { get; set; }
}
