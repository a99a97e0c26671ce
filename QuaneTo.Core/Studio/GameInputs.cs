using System;
using System.Linq;
using QuaneTo.Core.Online;

namespace QuaneTo.Core.Studio;

/// <summary>
/// The live game's signals, as selectable inputs — the description and range of
/// every quantity that doesn't come from a device (“Game.Online”… “Game.Danger”), and the
/// story kinds. <see cref="Scale"/> maps the real units onto the 0–127 a control range
/// works in; <see cref="Info"/> describes an input so setting one up reads as plain words.
/// </summary>
public static class GameInputs
{
    /// <summary>One game signal: its input name and what it shows — label, unit,
    /// real-world range, precision, and the icon drawn with it.</summary>
    /// <param name="Input">“Game.Online”, “Game.Here”, “Game.Speed” …</param>
    /// <param name="Unit">Shown beside the live value ("" for counts and pulses).</param>
    /// <param name="Min">Where <see cref="Scale"/> takes 0 from.</param>
    /// <param name="Max">Where <see cref="Scale"/> takes 127 from.</param>
    /// <param name="Decimals">Decimal places in the readout.</param>
    /// <param name="Glyph">The icon, as its font codepoint.</param>
    public sealed record Def(
        string Input, string Label, string Unit,
        double Min, double Max, int Decimals, string Glyph);

    /// <summary>
    /// Min and Max must differ, or Scale divides by zero. Only Game.Year and the two coordinate
    /// entries have Min above 0.
    /// </summary>
    public static readonly Def[] All =
    [
        new("Game.Online", "players in the game here", "", 0, 50, 0, "\uF0C0"),
        new("Game.Here", "players on site", "", 0, 20, 0, "\uF3C5"),
        new("Game.Creature", "the nearest creature, how close", "%", 0, 100, 0, "\uF6D5"),
        new("Game.CreatureSpeed", "the creatures' speed", "m/s", 0, 8, 1, "\uF70C"),
        new("Game.Finds", "discoveries a minute", "/min", 0, 20, 0, "\uF002"),
        new("Game.News", "news and notices (a pulse)", "", 0, 1, 0, "\uF0A1"),
        new("Game.Speed", "the players' speed", "km/h", 0, 30, 0, "\uF554"),
        new("Game.Swim", "players swimming", "%", 0, 100, 0, "\uF5C4"),

        new("Game.Hour", "the time of day there", "h", 0, 24, 1, "\uF017"),
        new("Game.Year", "the stories' time (year)", "", 1000, 2030, 0, "\uF1DA"),
        new("Game.Objects", "objects near the players (stories, places)", "", 0, 100, 0, "\uF279"),
        new("Game.Kind", "the kind of object (TelroRix, K-samsök, Wikipedia …)", "", 0, 10, 0, "\uF02C"),
        new("Game.Variety", "kinds of objects nearby", "", 0, 11, 0, "\uF5FD"),
        new("Game.Limit", "how near a game limit", "%", 0, 100, 0, "\uF625"),
        new("Game.Lat", "where the players are, north–south (latitude)", "°", 55, 69, 1, "\uF7A2"),
        new("Game.Lon", "where the players are, west–east (longitude)", "°", 11, 24.5, 1, "\uF7A2"),
        new("Game.Near", "the nearest object (story, place), how close", "%", 0, 100, 0, "\uF124"),
        new("Game.Visited", "of the objects nearby, already discovered", "%", 0, 100, 0, "\uF00C"),
        new("Game.Guide", "along a guide (0 = not on one)", "%", 0, 100, 0, "\uF4D7"),
        new("Game.Popular", "how visited the objects nearby are", "%", 0, 100, 0, "\uF004"),

        new("Game.Encounter", "meeting a creature or a guardian (a pulse)", "", 0, 1, 0, "\uF0E7"),
        new("Game.Kommun", "the municipality where most players are (its own number)", "", 0, 127, 0, "\uF5A0"),
        new("Game.Danger", "danger: a creature near, a limit in the game, an encounter", "%", 0, 100, 0, "\uF54C"),
    ];

    /// <summary>The input names alone, in <see cref="All"/>’s order.</summary>
    public static readonly string[] Inputs = [.. All.Select(d => d.Input)];

    /// <summary>The game signal named <paramref name="input"/>; null for anything that
    /// isn't a game input.</summary>
    public static Def? Find(string input)
    {
        // The prefix check also handles null, so Find returns null for it instead of throwing.
        return input != null && input.StartsWith("Game.")
               ? All.FirstOrDefault(d => d.Input == input)
               : null;
    }

    /// <summary>The real value as a 0–127 control range, linear across the signal's range
    /// (0 on a non-finite value).</summary>
    public static int Scale(Def d, double real)
    {
        // The value is clamped before rounding. For example, Game.Speed at 15 km/h gives 15/30 ×
        // 127 = 63.5, which rounds to 64 (to even). Out-of-range values pin to 0 or 127.
        return double.IsFinite(real)
            ? (int)Math.Round(Math.Clamp((real - d.Min) / (d.Max - d.Min), 0, 1) * 127.0)
            : 0;
    }

    /// <summary>
    /// The label embeds the input name, so two signals that share a label can still be told apart.
    /// </summary>
    public static InputInfo Info(Def d)
    {
        return new InputInfo(d.Input, $"Heritage Hunter: {d.Label} ({d.Input})")
        {
            Unit = d.Unit,
            Min = d.Min,
            Max = d.Max,
            Decimals = d.Decimals,
        };
    }

    /// <summary>“Game.Kind”: the kinds of story, by their type number.</summary>
    public static readonly (int Type, string Name)[] Kinds =
    [
        (0, "TelroRix"), (1, "K-samsök"), (2, "Musikverket"), (4, "Europeana"), (9, "Wikipedia"),
        (11, "Isof"), (13, "Svenska kyrkan"), (14, "Players' own"), (15, "Events"), (16, "Podcasts"), (17, "KB"),
    ];

    /// <summary>Where <paramref name="storyType"/> sits in <see cref="Kinds"/>; 0 for an
    /// unknown one.</summary>
    public static int KindIndex(int storyType)
    {
        // FindIndex returns -1 when nothing matches. That is lifted to 0, so an unknown type reads
        // the same as the first kind. The result is the position in Kinds, not the type number:
        // type 9 gives 4.
        return Math.Max(0, Array.FindIndex(Kinds, (k) => k.Type == storyType));
    }

    /// <summary>This kommun's number, 0–127 — a stable hash of its id.</summary>
    public static int KommunNumber(string municipalityId)
    {
        // FNV-1a, folded to 0–127
        uint hash = 2166136261;
        // The id is hashed one UTF-16 code unit at a time, not byte by byte. Changing this alters
        // every stored number.
        foreach (char c in municipalityId)
        {
            // The xor comes before the multiply, which is the FNV-1a order. Swapping the two lines
            // changes every result.
            hash ^= c;
            // uint arithmetic wraps on overflow, which the hash relies on. This holds only in an
            // unchecked context.
            hash *= 16777619;
        }

        // The result always falls in 0–127.
        return (int)(hash % 128);
    }

    /// <summary>A kommun's transposition in semitones, −5…+6 — its number mod 12,
    /// folded around zero.</summary>
    public static int Transpose(int kommunNumber)
    {
        // The input is assumed non-negative. A negative number would give a negative remainder.
        int step = kommunNumber % 12;
        // Remainders 0–6 stay as they are and 7–11 become −5…−1. For example, 19 gives 7, which
        // maps to −5.
        return step <= 6 ? step : step - 12;
    }
}
