using System.Collections.Generic;
using System.Linq;
using QuaneTo.Core.Engine;

namespace QuaneTo.Core.Studio;

/// <summary>
/// What makes the piece do something — every <see cref="Control"/> rolled into the few kinds of
/// outside force (a key from the keyboard, phones in the room, something the room heard, a live
/// feed, the date), kept apart from what it acts on — the <see cref="TrackKind"/>s and the
/// musical properties of a track.
///
/// And the table of what each input looks like: the glyph its source is drawn with and the glyph
/// of the target it writes.
/// </summary>
public static class Influences
{
    /// <summary>How long, in seconds, a change keeps pulsing after it happened.</summary>
    public const double PulseSeconds = 1.2;

    /// <summary>
    /// One line per distinct influence in the piece, from the piece's own controls and those of
    /// every scene. Fixed controls are left out.
    /// </summary>
    public static List<Influence> For(Piece piece)
    {
        // Controls are deduplicated by Key, so the first one met, piece before scenes, decides
        // Track, Many and the glyphs.
        var result = new List<Influence>();
        foreach (var c in piece.Controls.Concat(piece.Scenes.SelectMany(s => s.Controls)))
        {
            if (c.IsFixed) continue;   // fixed as the piece was written; nothing can reach it
            var inf = Of(c);
            // A linear scan per control makes this quadratic in the number of controls.
            if (!result.Any(x => x.Key == inf.Key)) result.Add(inf);
        }
        return result;
    }

    /// <summary>
    /// The same table read from a patch's own rows rather than from a piece's controls. The
    /// target is rendered through <c>ControlTargets</c> so a raw output name reads the same way
    /// it does everywhere else; rows that write nothing are skipped.
    /// </summary>
    /// <param name="rows">Per patch row, its input name and the target it writes.</param>
    public static List<Influence> ForPatch(IEnumerable<(string Name, string Target)> rows)
    {
        var result = new List<Influence>();
        foreach (var (name, sheet) in rows)
        {
            // A row without an input or a target, or one writing "nothing", yields no influence.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(sheet) || sheet == "nothing") continue;
            // An output name that ControlTargets does not know is used as the target unchanged.
            var target = ControlTargets.ForOutput(sheet)?.Name ?? sheet;
            var i = Of(new Control { Target = target, Input = name });
            if (!result.Any(x => x.Key == i.Key)) result.Add(i);
        }
        return result;
    }

    /// <summary>
    /// One <see cref="Control"/>, as the graph reads it. The role is kept only for a keyboard
    /// control, the one kind that is played per player.
    /// </summary>
    public static Influence Of(Control c)
    {
        InfluenceKind kind = KindOf(c.Input);
        return new Influence(
            Key: c.PropertyKey + "|" + c.Input + "|" + c.Role,
            Kind: kind,
            Input: c.Input ?? "",
            Role: kind == InfluenceKind.Keyboard ? c.Role : null,
            Target: c.Target,
            Track: c.Track,
            Many: c.Many,
            SourceGlyph: SourceGlyph(c.Input),
            TargetGlyph: TargetGlyph(c.Target));
    }

    /// <summary>
    /// Which kind of influence an input is, from the input name alone. A name that is not
    /// known is a keyboard input, not an error; a data input spelt <c>Series.…</c> is a date.
    /// </summary>
    public static InfluenceKind KindOf(string input)
    {
        switch (Sensors.SourceOf(input))
        {
            case InputSource.Phones:   return InfluenceKind.People;
            case InputSource.Internet: return InfluenceKind.Data;
            // Series inputs are split out of data only when the source is Data; an Internet input
            // spelt the same way stays Data.
            case InputSource.Data:     return input.StartsWith("Series.") ? InfluenceKind.Date : InfluenceKind.Data;
            case InputSource.Room:     return InfluenceKind.Room;
            default:                   return InfluenceKind.Keyboard;
        }
    }

    /// <summary>What a source looks like — one glyph per place an influence comes from.</summary>
    public static string SourceGlyph(string input)
        => KindOf(input) switch
        {
            InfluenceKind.People   => "\uF0C0",
            InfluenceKind.Date     => "\uF073",
            InfluenceKind.Data     => input.StartsWith("Series.") ? "\uF080"
                                    : PatchSensors.InputGlyph(input) is { Length: > 0 } g ? g : "\uF0AC",
            InfluenceKind.Room     => GameInputs.Find(input)?.Glyph ?? "\uF015",
            _                      => "\uF11C",
        };

    /// <summary>What a track is, drawn by its kind.</summary>
    public static string TrackGlyph(TrackKind kind)
        => kind switch
        {
            TrackKind.Melody => "\uF52D",
            TrackKind.Chords => "\uF001",
            TrackKind.Bass   => "\uF027",
            TrackKind.Arp    => "\uF0EB",
            // Drums and Beat are one kind under two names, and one glyph
            TrackKind.Beat or TrackKind.Drums => "\uF569",
            TrackKind.Loop   => "\uF01E",
            _                => "\uF001",
        };

    /// <summary>
    /// What something writes, as a glyph — every <c>Control</c> writes something, so there is
    /// no card without one. A target is keyed by the group it belongs to; a target in no known
    /// group gets the default.
    /// </summary>
    public static string TargetGlyph(string target)
    {
        // the tempo itself, ahead of the groups
        if (target == "tempo") return "\uF625";
        // A target ControlTargets cannot find reaches the default arm through a null group.
        return ControlTargets.Find(target)?.Group switch
        {
            "Harmony"  => "\uF001",
            "Tempo"    => "\uF2F2",
            "Melody"   => "\uF83E",
            "Arpeggio" => "\uF7A6",
            "Drums" or "Beat" => "\uF569",
            "Sound"    => "\uF1DE",
            "Effects"  => "\uF028",
            "MIDI"     => "\uF11C",
            "Loop"     => "\uF01E",
            _          => "\uF001",
        };
    }
}
