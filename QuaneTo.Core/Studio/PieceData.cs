namespace QuaneTo.Core.Studio;

using System;
using System.Collections.Generic;
using System.Linq;
using QuaneTo.Core.Online;

/// <summary>An Input's name and range, from the piece that made it.</summary>
public static class PieceData
{
    /// <summary>
    /// Looked up in order: series, game inputs, Online catalog. Null when none knows the input.
    /// </summary>
    public static InputInfo? Of(Piece piece, string input)
    {
        // A data series comes from the piece itself
        if (input.StartsWith("Series."))
        {
            // "Series.abc" looks up id "abc". If there is no such series, the later lookups still
            // run.
            var s = piece.SeriesById(input["Series.".Length..]);
            if (s is not null)
                return new InputInfo(input, $"{s.Name} ({input})")
                {
                    Unit = s.Unit,
                    Min = s.Min,
                    Max = s.Max,
                    // The value the line travelled from, not merely the first one
                    Baseline = s.Baseline ?? s.Points.FirstOrDefault()?.Value,
                    // A stream of whole numbers should read as one.
                    Decimals = s.Points.All(p => p.Value == Math.Round(p.Value)) ? 0 : 1,
                    // The marks on it carry through, so a control that is driven by a
                    // stream can answer to them too
                    References = (s.References ?? new List<Reference>()).ToArray(),
                };
        }

        // Game-defined inputs come before the Online catalog; the catalog does
        // not own them.
        var gameInput = GameInputs.Find(input);
        // A game input wins over a catalog entry of the same name.
        if (gameInput is not null) return GameInputs.Info(gameInput);

        // The rest comes from the Online catalog.
        return OnlineCatalog.SourceOf(input)?.Info(input);
    }

    /// <summary>The goals the piece marks on an input: its series' references named "goal".</summary>
    public static IEnumerable<Reference> GoalsFor(Piece piece, string input) =>
        piece.Series.Where(s => s.Input == input).SelectMany(s => s.References ?? new List<Reference>())
            .Where(r => string.Equals(r.Name, TimelineEvent.Goal, StringComparison.OrdinalIgnoreCase));
}

/// <summary>A group's roles and who holds them.</summary>
public static class RoleCasting
{
    /// <summary>How many devices each role wants when there are this many people.</summary>
    public static Dictionary<string, int> Wanted(Piece piece, int players)
    {
        var want = new Dictionary<string, int>();
        // Counts repeats in the role list: ["a","b","a"] gives a:2, b:1.
        foreach (var r in piece.RolesFor(players)) want[r] = want.GetValueOrDefault(r) + 1;
        return want;
    }

    /// <summary>
    /// The role to hand to a device that just joined, or null to leave it playing.
    /// <para>
    /// The role furthest short of what it wants; a tie is drawn at random.
    /// </para>
    /// </summary>
    public static string? Draw(Piece piece, IReadOnlyDictionary<string, string> current, Random rng)
    {
        // The +1 counts the device that is joining.
        var want = Wanted(piece, current.Count + 1);
        if (want.Count == 0) return null;
        // Roles held but no longer wanted are ignored.
        var have = current.Values.GroupBy(r => r).ToDictionary(g => g.Key, g => g.Count());

        // Shortfall may be negative. Ordinal order makes the pick depend only on rng. Example:
        // want a:2, b:1, have a:1, b:1, so a is short by 1 and wins.
        var spare = want.Keys.Order(StringComparer.Ordinal)
            .Select(r => (r, by: want[r] - have.GetValueOrDefault(r))).ToList();
        var most = spare.Max(g => g.by);
        var short_ = spare.Where(g => g.by == most).ToList();
        return short_[rng.Next(short_.Count)].r;
    }

    /// <summary>
    /// Moves a device from the role most over its mark to each wanted role that has nobody.
    /// <para>Returns who changed to what. Empty when nothing is needed.</para>
    /// </summary>
    public static List<(string Who, string Role)> Rebalance(Piece piece, IReadOnlyDictionary<string, string> current, Random rng)
    {
        var moves = new List<(string, string)>();
        // A working copy, so each move counts for the next need and the caller's map is left as it
        // is.
        var roles = current.ToDictionary(k => k.Key, k => k.Value);
        // No +1 here: only the current devices are counted.
        var want = Wanted(piece, roles.Count);

        // A snapshot list, since roles changes inside the loop.
        foreach (var need in want.Keys.Order(StringComparer.Ordinal).Where(r => !roles.ContainsValue(r)).ToList())
        {
            // the role with the most devices over its mark, and a device of it
            var spare = roles.Values.GroupBy(r => r)
                .Select(g => (r: g.Key, by: g.Count() - want.GetValueOrDefault(g.Key)))
                .Where(x => x.by > 0).OrderByDescending(x => x.by).ThenBy(x => x.r, StringComparer.Ordinal)
                .FirstOrDefault();
            // The tuple default has a null role. Any later empty roles stay unfilled.
            if (spare.r is null) break;  // no role is over its mark, nothing can be taken

            // Sorted so the pick depends only on rng. Example: want a:1, b:1 with x and y both on
            // a, so one of them moves to b.
            var who = roles.Where(k => k.Value == spare.r).Select(k => k.Key).Order(StringComparer.Ordinal).ToList();
            var pick = who[rng.Next(who.Count)];
            roles[pick] = need;
            moves.Add((pick, need));
        }
        return moves;
    }
}
