using System.Text.Json;
using QuaneTo.Core.Audio;
using QuaneTo.Core.Model;

namespace QuaneTo.Core.Engine;

/// <summary>
/// One machine's whole sound engine. Audio does not synchronise — it is
/// composed locally from gestures that do, so every machine needs its own
/// oscillators, its own drums and its own brief renderer. This record is
/// what the host hands such a machine once: in memory from the host app,
/// or as JSON.
/// </summary>
public sealed class RoomSound
{
    public InstrumentSettings Synth { get; set; } = InstrumentSettings.DefaultSynth();
    public DrumSettings Drums { get; set; } = new();
    public BeatSettings Beat { get; set; } = new();
    public DelaySettings Delay { get; set; } = new();
    public TempoSound TempoSound { get; set; } = TempoSound.Click;
    public double TempoVolume { get; set; } = 0.7;

    /// <summary>
    /// Round-tripping through JSON gives a separate copy, so later edits to the host options don't
    /// reach this instance.
    /// </summary>
    public static RoomSound Of(HostOptions o) => FromJson(JsonSerializer.Serialize(
        new RoomSound
        {
            Synth = o.Synth, Drums = o.Drums, Beat = o.Beat, Delay = o.Delay,
            TempoSound = o.TempoSound, TempoVolume = o.TempoVolume
        }, Opts));

    public string ToJson() => JsonSerializer.Serialize(this, Opts);

    /// Never throws: empty or malformed JSON gives null.
    public static RoomSound FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Only JsonException is caught; a literal "null" document also yields null.
        try { return JsonSerializer.Deserialize<RoomSound>(json, Opts); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Web defaults: camelCase names and case-insensitive reading, so the JSON form differs from
    /// the C# property names.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new(JsonSerializerDefaults.Web);
}
