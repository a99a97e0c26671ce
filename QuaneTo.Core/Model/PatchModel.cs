using System.Collections.Generic;
using QuaneTo.Core.Audio;
using QuaneTo.Core.Engine;

namespace QuaneTo.Core.Model;

/// <summary>Numbered with the wire codes of SensorMessage.SensorType.</summary>
public enum SensorType
{
    Compass = 1, Gyro = 2, GPS = 5, Colors = 6, MagneticData = 7, Barometer = 8, Accelerometer = 9,
    Orientation = 11, Microphone = 13, Touch = 14, Stick = 15, Steps = 16, Face = 17, Weather = 18,
    Sky = 19, Air = 20, Flights = 21, Space = 22, Quakes = 23, Sea = 24, Bikes = 25, Power = 26,
    Iss = 27, Plates = 28, Carbon = 29, Warming = 30, Ice = 31, Clock = 32, Grid = 33, Pulse = 34,
    Move = 35, Game = 36,
}

/// <summary>Off drops out-of-scale notes, Snap moves them to the nearest scale note.</summary>
public enum ScaleMode { Off, Snap }

/// <summary>A patch's mapping rows.</summary>
public sealed class DropdownData
{
    /// <summary>Slots a patch always shows.</summary>
    public const int Slots = 20;
    public List<MappingRow> Rows { get; set; } = new();

    /// <summary>Replaces null rows with empty ones and pads the list to Slots.</summary>
    public void Normalize()
    {
        Rows ??= new();
        for (int i = 0; i < Rows.Count; i++) Rows[i] ??= new MappingRow();
        while (Rows.Count < Slots) Rows.Add(new MappingRow());
    }
}

public sealed class ScaleKeyData
{
    public List<string> Scales { get; set; } = new();
    public List<string> Keys { get; set; } = new();
    public string SelectedScale { get; set; } = "Major";
    public string SelectedKey { get; set; } = "C";
}

public sealed class MidiQuantData
{
    /// <summary>Quantize grid in 24-ppqn ticks: off, 1/32, 1/16, 1/8 triplet, 1/8, 1/4 triplet, 1/4, 1/2, bar.</summary>
    public static IReadOnlyList<int> Levels { get; } = new[] { 0, 3, 6, 8, 12, 16, 24, 48, 96 };
    public int SelectedQuantLevel { get; set; } = 12;
}

/// <summary>The MIDI program (0..127) a patch sends on selection.</summary>
public sealed class ProgramData
{
    public int SelectedPatch { get; set; }
}

public sealed class QuaneToPatchesData
{
    public List<PatchInfo> Patches { get; set; } = new();
    public int SelectedPatchId { get; set; }
    public string SelectedPatchName { get; set; } = "";
}

public sealed class PatchInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class MidiOutputData
{
    public List<string> MidiOutputs { get; set; } = new();
    public string SelectedMidiOutput { get; set; } = "";
}

/// <summary>A phone's sensor packet: 0..127 per input slot of its sensor type, or colour notes for type 6.</summary>
public sealed class SensorMessage
{
    public int SensorType { get; set; }
    public int[]? MidiValues { get; set; }
    public List<ColorNote>? MidiNoteColorData { get; set; }

    public sealed class ColorNote
    {
        public int MidiNumber { get; set; }
    }
}

/// <summary>The per-patch host settings.</summary>
public sealed class HostOptions
{
    public bool SendToMidiPort { get; set; } = true;
    public bool NoteonMonophonic { get; set; } = true;
    public bool Quantize { get; set; } = true;
    public bool QuantizeCc { get; set; }
    public bool ChordLatch { get; set; }
    public bool ShowSoundControls { get; set; } = true;
    public ScaleMode ScaleMode { get; set; }
    public TempoSound TempoSound { get; set; } = TempoSound.Click;
    public double TempoVolume { get; set; } = 0.7;
    public double InternalBpm { get; set; } = 120;
    public double TempoMinBpm { get; set; } = 60;
    public double TempoMaxBpm { get; set; } = 180;
    public double LoopBpm { get; set; } = 120;
    /// <summary>Octave shift, -2..2.</summary>
    public int Octave { get; set; }
    public int NoteLengthMs { get; set; } = 250;
    public int OutputDelayMs { get; set; }
    /// <summary>Held notes of a phone silent this long are released; 0 turns it off.</summary>
    public int ReleaseIdleMs { get; set; } = 5000;
    public string LoopFile { get; set; } = "";
    public string MidiOutput { get; set; } = "";
    public IEnumerable<string> MidiInputs { get; set; } = new List<string>();
    public ClockMode ClockMode { get; set; } = ClockMode.Idle;
    public BeatSettings Beat { get; set; } = new();
    public DelaySettings Delay { get; set; } = new();
    public InstrumentSettings Synth { get; set; } = InstrumentSettings.DefaultSynth();
    public InstrumentSettings Sampler { get; set; } = InstrumentSettings.DefaultSampler();
    public DrumSettings Drums { get; set; } = new();
    public ArpSettings Arp { get; set; } = new();
}
