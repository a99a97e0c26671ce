using System.Text.Json.Serialization;

namespace QuaneTo.Core.Model;

/// <summary>
/// One row of the routing: an input sent to an output on a MIDI channel. On the drum channel
/// the value range is split evenly among the row's pads.
/// </summary>
public sealed class MappingRow
{
    [JsonPropertyName("input")] public string? Input { get; set; }
    [JsonPropertyName("output")] public string? Output { get; set; }
    [JsonPropertyName("midichannel")] public string? MidiChannel { get; set; }
    [JsonPropertyName("pads")] public List<int>? Pads { get; set; }

    /// <summary>
    /// A missing or non-numeric channel is 0; numbers are clamped into 0..15.
    /// </summary>
    [JsonIgnore] public int Channel => int.TryParse(MidiChannel, out int c) ? Math.Clamp(c, 0, 15) : 0;
    [JsonIgnore] public bool IsActive => !string.IsNullOrEmpty(Input) && !string.IsNullOrEmpty(Output) && Output != "nothing";

    /// <summary>
    /// Channel index 9 is the General MIDI drum channel (channel 10 counted from 1).
    /// </summary>
    [JsonIgnore] public bool IsDrums => Channel == 9;

    /// <summary>The pad note this value lands on.</summary>
    public int DrumNote(int value)
    {
        IList<int> pads = Pads is { Count: > 0 } ? Pads : DefaultPads;
        // value*count/128 splits 0..127 evenly; with three pads, 0–42 → first, 43–85 → second,
        // 86–127 → third.
        return pads[Math.Clamp(value, 0, 127) * pads.Count / 128];
    }

    /// <summary>
    /// Pads is copied, so editing the clone's pads doesn't change this row.
    /// </summary>
    public MappingRow Clone() => new() { Input = Input, Output = Output, MidiChannel = MidiChannel, Pads = Pads?.ToList() };

    public static readonly int[] DefaultPads = { 36, 38, 42 }; // C1 D1 F♯1: kick, snare, closed hi-hat
}
