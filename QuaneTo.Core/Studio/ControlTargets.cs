/*
 * Holds the fixed list of things a control can adjust, and looks targets up in it by name or by
 * the output they drive. Each entry gives a name, a group, a label, a kind and a low and high
 * bound, and some entries also give an output. Both lookups scan the whole list in order and
 * return the first match, or null when nothing matches. Nothing changes the list at run time.
 */
using QuaneTo.Core.Audio;

namespace QuaneTo.Core.Studio;

/// <summary>
/// What a control may adjust (at the piece level or in a scene) — what the Studio offers:
/// the “Changes” list in a scene’s Controls, and a piece control’s Target. A track-level
/// target also names the <see cref="ControlTarget.Output"/> it adjusts while performing.
/// Music structure (tracks, roles), not the software’s guts.
/// </summary>
public static class ControlTargets
{
    /// <summary>
    /// Order matters here because both lookups return the first match, so a repeated name or output
    /// would hide the later entry. Choice targets carry 0 and 1 as their bounds, while Range
    /// targets carry their real span, such as 20–400 for tempo or −2 to 2 for octave. Name and
    /// output are the same string for most entries that have one, but not for all: "key" drives
    /// "scalekey".
    /// </summary>
    public static readonly ControlTarget[] All =
    [
        new("key", "Harmony", "Key", ControlKind.Choice, 0, 1, "scalekey"),
        new("scale", "Harmony", "Scale", ControlKind.Choice, 0, 1, "scale"),
        new("chords", "Harmony", "Chord progression", ControlKind.Choice, 0, 1),
        new("scalemode", "Harmony", "Off-scale notes (drop / snap)", ControlKind.Choice, 0, 1),
        new("tempo", "Tempo", "Tempo (bpm)", ControlKind.Range, 20, 400, "tempo"),
        new("quant", "Tempo", "Quantize", ControlKind.Choice, 0, 1, "quant"),
        new("notelength", "Tempo", "Note length (ms)", ControlKind.Range, 20, 4000),
        new("variation", "Melody", "Variation within the scale", ControlKind.Range, 0, 1),
        new("density", "Melody", "Density (notes played)", ControlKind.Range, 0, 1),
        new("octave", "Melody", "Octave", ControlKind.Range, -2, 2),
        new("velocity", "Melody", "Velocity", ControlKind.Range, 0, 127, "velocity"),
        new("on", "Melody", "Track on / off", ControlKind.Choice, 0, 1),
        new("arp.pattern", "Arpeggio", "Pattern", ControlKind.Choice, 0, 1),
        new("arp.rate", "Arpeggio", "Rate", ControlKind.Choice, 0, 1),
        new("arp.octaves", "Arpeggio", "Octaves", ControlKind.Range, 1, 4),
        new("arp.gate", "Arpeggio", "Gate", ControlKind.Range, 0, 1),
        new("beat.on", "Beat", "Beat on / off", ControlKind.Choice, 0, 1),
        new("beatstyle", "Beat", "Style", ControlKind.Choice, 0, 1, "beatstyle"),
        new("beatintensity", "Beat", "Intensity", ControlKind.Range, 0, 127, "beatintensity"),
        new("beatvariation", "Beat", "Variation", ControlKind.Range, 0, 127, "beatvariation"),
        new("beatswing", "Beat", "Swing", ControlKind.Range, 0, 127, "beatswing"),
        new("beatfill", "Beat", "Fill", ControlKind.Range, 0, 127, "beatfill"),
        new("beatkick", "Beat", "Kick", ControlKind.Range, 0, 127, "beatkick"),
        new("beatsnare", "Beat", "Snare", ControlKind.Range, 0, 127, "beatsnare"),
        new("beathats", "Beat", "Hi-hats", ControlKind.Range, 0, 127, "beathats"),
        new("beatbreakdown", "Beat", "Breakdown", ControlKind.Range, 0, 127, "beatbreakdown"),
        new("beat.kit", "Beat", "Kit", ControlKind.Choice, 0, 1),
        new("drums.kit", "Drums", "Drum kit", ControlKind.Choice, 0, 1),
        new("patch", "Sound", "Sound preset", ControlKind.Choice, 0, 1),
        new("FrequencyCutoff", "Sound", "Filter", ControlKind.Range, 0, 127, "FrequencyCutoff"),
        new("Resonance", "Sound", "Resonance", ControlKind.Range, 0, 127, "Resonance"),
        new("synth.attack", "Sound", "Attack (s)", ControlKind.Range, 0, 5),
        new("synth.release", "Sound", "Release (s)", ControlKind.Range, 0, 10),
        new("synth.detune", "Sound", "Detune (cents)", ControlKind.Range, 0, 50),
        new("synth.lfo", "Sound", "LFO rate (Hz)", ControlKind.Range, 0, 20),
        new("synth.vibrato", "Sound", "Vibrato", ControlKind.Range, 0, 1),
        new("synth.echo", "Sound", "Synth echo", ControlKind.Range, 0, 1),
        new("volume", "Sound", "Volume", ControlKind.Range, 0, 1),
        new("delayamount", "Effects", "MIDI delay amount", ControlKind.Range, 0, 127, "delayamount"),
        new("delay.time", "Effects", "Delay time", ControlKind.Choice, 0, 1),
        new("delay.repeats", "Effects", "Delay repeats", ControlKind.Range, 0, 16),
        new("Modulation_Wheel", "MIDI", "Modulation wheel", ControlKind.Range, 0, 127, "Modulation_Wheel"),
        new("Expression", "MIDI", "Expression", ControlKind.Range, 0, 127, "Expression"),
        new("ccvalue", "MIDI", "CC value", ControlKind.Range, 0, 127, "ccvalue"),
        new("midipatch", "MIDI", "Program change", ControlKind.Range, 0, 127, "midipatch"),
        new("loop.volume", "Loop", "Loop volume", ControlKind.Range, 0, 1),
        new("temposound", "Loop", "Tempo sound", ControlKind.Choice, 0, 1),
    ];

    /// <summary>The target named <paramref name="name"/>, or null for an unknown one.</summary>
    public static ControlTarget? Find(string name)
    {
        // The == comparison is ordinal and case-sensitive, so Find("Tempo") returns null while
        // Find("tempo") returns the tempo entry. A null name finds nothing, because every name in
        // the list is non-null. Callers must use the exact spelling, including mixed-case names
        // such as "FrequencyCutoff" and "Modulation_Wheel".
        return System.Linq.Enumerable.FirstOrDefault(All, (ControlTarget t) => t.Name == name);
    }

    /// <summary>The target that drives <paramref name="output"/>, or null when none does.</summary>
    public static ControlTarget? ForOutput(string output)
    {
        // The null check skips targets that name no output, so ForOutput(null) returns null rather
        // than matching one of them. Matching is exact and case-sensitive. For example,
        // ForOutput("scalekey") returns the "key" target, and ForOutput("key") returns null
        // because no entry lists "key" as its output.
        return System.Linq.Enumerable.FirstOrDefault(All, (ControlTarget t) => t.Output != null && t.Output == output);
    }
}
