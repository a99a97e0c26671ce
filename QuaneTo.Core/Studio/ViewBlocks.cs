namespace QuaneTo.Core.Studio;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using QuaneTo.Core.Online;

/// <summary>
/// One box on a device's view. These are the things a player gets to see.
/// </summary>
public sealed record ViewBlock(
    [property: JsonPropertyName("kind")]   BlockKind Kind,
    [property: JsonPropertyName("title")]  string Title,
    [property: JsonPropertyName("inputs")] IReadOnlyList<string> Inputs,
    [property: JsonPropertyName("rank")]   int Rank);

/// <summary>
/// Which blocks a device gets.
/// </summary>
public static class ViewBlocks
{
    /// <summary>
    /// Builds the blocks in display order. The featured input comes first, hidden inputs are
    /// dropped, and stream inputs with no control sit after the used ones.
    /// </summary>
    public static List<ViewBlock> For(Piece piece, System.Func<string, InputInfo?> info, bool phonesMayJoin = true,
        string? featured = null, IReadOnlySet<string>? hidden = null)
    {
        // The featured input goes to the top; hidden inputs get no block.
        var selected = piece.Controls.Concat(piece.Scenes.SelectMany(s => s.Controls)).Where(c => !c.IsFixed).ToList();

        // Which inputs, from Internet and Data sources only, and how many controls use each.
        var sourceOf = selected
            .Where(c => c.Source is InputSource.Internet or InputSource.Data)
            .GroupBy(c => c.Input).Select(g => (input: g.Key, used: g.Count()))
            .ToList();

        // A stream nothing uses is still info worth showing — at the bottom.
        foreach (var s in piece.Series)
            if (!sourceOf.Any(u => u.input == s.Input)) sourceOf.Add((s.Input, 0));

        // The most used first, then by name.
        var used = sourceOf.Where(u => hidden is null || !hidden.Contains(u.input))
            .OrderByDescending(u => u.input == featured).ThenByDescending(u => u.used).ThenBy(u => u.input, StringComparer.Ordinal)
            .Select(u => u.input).ToList();

        var blocks = new List<ViewBlock>();
        // Rank is the list count at the time of adding, so it always equals the block's index. The
        // order of the Add calls is the display order.
        void Add(BlockKind k, string title, IReadOnlyList<string> inputs) => blocks.Add(new ViewBlock(k, title, inputs, blocks.Count));
        string ShortLabel(string input)
        {
            // Falls back to the raw input name when nothing is known about it.
            var d = info(input);
            return d is null ? input : QuaneTo.Core.Studio.ViewBlocks.ShortLabel(d.Label);
        }
        foreach (var input in used)
        {
            // An input with no info still gets a Value block, unless it is one of the event inputs
            // below.
            var d = info(input);
            // event inputs nothing is known about get no block
            if (d is null && (input.StartsWith("Event.") || input == "Events.Next")) continue;
            // A unitless 0..1 value (a confidence or presence) is not worth a block.
            if (d is { Unit: "", Min: 0, Max: 1 }) continue;
            Add(BlockKind.Value, ShortLabel(input), new[] { input });
            // A Level block needs a known Min and something to measure against: references or
            // goals.
            if (d is { Min: not null }
                && (d.References.Length > 0 || PieceData.GoalsFor(piece, input).Any()))
                Add(BlockKind.Level, ShortLabel(input), new[] { input });
        }

        // If two things are limited by this game, their limits sit together.
        var ruled = used.Where(x => info(x) is { References.Length: > 0 } d && d.References.Any(r => r.Value != 0.0)).ToList();
        // One limited input alone gets no Limits block; it takes two or more with a nonzero
        // reference.
        if (ruled.Count >= 2) Add(BlockKind.Limits, "Limits", ruled);

        // The next three events still to come.
        var now = DateTime.UtcNow;
        // Only events that have not started yet, earliest first. Each block carries that event's
        // "Near" input.
        foreach (var e in piece.Events.Where(e => e.Start > now).OrderBy(e => e.Start).Take(3))
            Add(BlockKind.Pulse, e.Title, new[] { e.InputFor("Near") });

        // The piece itself is always there.
        Add(BlockKind.Music, piece.Name, Array.Empty<string>());

        // A piece that is all scripted has nobody in it
        bool people = piece.Roles.Any(r => r.Kind == RoleKind.Player);

        // Players are a number
        if (people)
        {
            // Both blocks appear only when the piece has a Player role.
            Add(BlockKind.Participants, "Playing now", Array.Empty<string>());
            Add(BlockKind.Engagement, "Engagement", Array.Empty<string>());
        }

        Add(BlockKind.Events, "What happens", Array.Empty<string>());

        // Every control answers for itself, when there are any.
        if (selected.Count > 0) Add(BlockKind.Why, "Why it sounds like this", Array.Empty<string>());

        // Joining needs a PLAYER role to stand in.
        if (people && phonesMayJoin) Add(BlockKind.Join, "Play in the app", Array.Empty<string>());

        return blocks;
    }

    /// <summary>
    /// Blocks for a set of inputs with no piece, for live play.
    /// </summary>
    public static List<ViewBlock> ForInputs(IEnumerable<string> inputs, System.Func<string, InputInfo?> info, bool people = true)
    {
        // A throwaway piece. Duplicate inputs give one control each, and each control is unfixed,
        // so any input also brings the Why block.
        var patch = new Piece { Name = "Patch" };
        // the inputs as controls, as live play builds them
        foreach (var input in inputs.Distinct())
            patch.Controls.Add(new Control { Target = "velocity", Input = input, Range = new[] { 0.0, 127 } });
        if (people) patch.Roles.Add(new Role { Id = "player" });
        // The same flag decides both the role and whether a Join block may appear.
        return For(patch, info, people);
    }

    /// <summary>How big a block is on a given device.</summary>
    public static BlockSize SizeOn(ViewBlock b, ViewPlatform p, bool first = false) => (b.Kind, p) switch
    {
        // A value is detail: small, except the first one on Web and Stage.
        (BlockKind.Value, ViewPlatform.Studio) => BlockSize.Small,
        (BlockKind.Value, ViewPlatform.Phone)             => BlockSize.Small,
        (BlockKind.Value, ViewPlatform.Web)               => first ? BlockSize.Medium : BlockSize.Small,
        (BlockKind.Value, ViewPlatform.Stage)             => first ? BlockSize.Medium : BlockSize.Hidden,
        // On Phone, limits/level goals are tuning detail — prefer music + actions.
        (BlockKind.Level, ViewPlatform.Phone)             => BlockSize.Hidden,
        (BlockKind.Limits, ViewPlatform.Phone)            => BlockSize.Hidden,
        (BlockKind.Pulse, ViewPlatform.Phone)             => BlockSize.Hidden,
        (BlockKind.Limits, ViewPlatform.Studio)           => BlockSize.Small,
        (BlockKind.Level, ViewPlatform.Studio)            => BlockSize.Small,
        (BlockKind.Pulse, ViewPlatform.Studio)            => BlockSize.Small,
        (BlockKind.Level, _)                              => BlockSize.Large,
        (BlockKind.Limits, _)                             => BlockSize.Large,
        (BlockKind.Pulse, _)                              => BlockSize.Large,
        (BlockKind.Music, ViewPlatform.Phone)             => BlockSize.Small,
        (BlockKind.Music, ViewPlatform.Studio)            => BlockSize.Medium,
        (BlockKind.Music, _)                              => BlockSize.Large,
        (BlockKind.Participants, ViewPlatform.Studio)     => BlockSize.Small,
        (BlockKind.Participants, ViewPlatform.Phone)      => BlockSize.Small,
        (BlockKind.Participants, _)                       => BlockSize.Large,
        (BlockKind.Engagement, ViewPlatform.Studio)       => BlockSize.Small,
        (BlockKind.Engagement, ViewPlatform.Phone)        => BlockSize.Small,
        (BlockKind.Engagement, _)                         => BlockSize.Large,
        (BlockKind.Events, ViewPlatform.Phone)            => BlockSize.Small,
        (BlockKind.Events, ViewPlatform.Stage)            => BlockSize.Large,
        (BlockKind.Events, _)                             => BlockSize.Medium,
        (BlockKind.Why, ViewPlatform.Stage)               => BlockSize.Large,
        (BlockKind.Why, _)                                => BlockSize.Small,
        (BlockKind.Join, ViewPlatform.Web)                => BlockSize.Medium,
        (BlockKind.Join, ViewPlatform.Stage)              => BlockSize.Medium,
        (BlockKind.Join, _) => BlockSize.Hidden,
        _ => BlockSize.Small,
    };

    /// <summary>
    /// The word for an input, without the paren and the clutter.
    /// </summary>
    public static string ShortLabel(string label)
    {
        // Only the last " (" cuts. "Wind (m/s)" becomes "Wind". A label that starts with " (" is
        // kept whole.
        var cut = label.LastIndexOf(" (", StringComparison.Ordinal);
        if (cut > 0) label = label[..cut];

        // Anything before a colon is a prefix, not the name.
        var colon = label.IndexOf(": ", StringComparison.Ordinal);
        // The first ": " splits. "Station: Wind speed" becomes "Wind speed".
        if (colon > 0) label = label[(colon + 2)..];

        // A trailing ", 17" is a value, not part of the name.
        var comma = label.LastIndexOf(", ", StringComparison.Ordinal);
        // The tail is cut only if it holds a digit. "Gust, 17" becomes "Gust", but "Rock, roll"
        // stays.
        if (comma > 0 && label[(comma + 2)..].Any(char.IsDigit)) label = label[..comma];

        // Guards label[0]; an empty result is returned as it is.
        return label.Length == 0 ? label : char.ToUpper(label[0], CultureInfo.InvariantCulture) + label[1..];
    }

    /// <summary>
    /// A sentence that says WHY this control has the effect it has, in the
    /// vocabulary that is on screen.
    /// </summary>
    public static string Why(Control c, InputInfo? info, double? real, double? controlValue)
    {
        // May be null; the raw target name is then used below.
        var target = ControlTargets.Find(c.Target);

        var said = info is null ? c.Input ?? "" : ShortLabel(info.Label);

        // The reading, with where it sits in its range.
        var reading = "";
        // A reading appears only when both the info and a value are known.
        if (info is not null && real is { } r)
        {
            reading = info.Format(r);
            // hi > lo keeps the division below from using a zero or negative span.
            if (info.Min is { } lo && info.Max is { } hi && hi > lo)
            {
                // With range 0..100: 20 gives 0.2 " (low)", 50 gives no tag, 80 gives " (high)".
                // Values outside the range still count as low or high.
                var at = (r - lo) / (hi - lo);
                reading += at < 0.33 ? " (low)" : at > 0.67 ? " (high)" : "";
            }
        }

        var to = target?.Label ?? c.Target;

        // 42.7 shows as "43", 0.456 as "0.46", and 2.0 as "2".
        var value = controlValue is { } v ? " " + v.ToString(Math.Abs(v) >= 10 ? "0" : "0.##", CultureInfo.InvariantCulture) : "";

        return reading == "" ? $"{said} → {to}{value}" : $"{said}: {reading} → {to}{value}";
    }
}
