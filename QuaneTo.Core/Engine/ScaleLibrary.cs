using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaneTo.Core.Engine;

/// <summary>
/// The pitch-class allowed-key bitmask for a scale + key, built from the
/// embedded allScales data. Pure: the transposer asks this at decision time.
///
/// A room running an unknown scale falls back to the chromatic entry for the
/// key, or all twelve pitch classes allowed — note untouched.
/// </summary>
public sealed class ScaleLibrary
{
    private static readonly string[] NoteNames =
        ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    private readonly Dictionary<(string Type, string Key), bool[]> _table = new();

    public IReadOnlyList<string> ScaleTypes { get; }
    public IReadOnlyList<string> Keys => NoteNames;

    public ScaleLibrary()
    {
        // The resource name follows the assembly's default namespace plus file name; renaming
        // either breaks loading with this exception.
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneTo.Core.allScales.json")
            ?? throw new InvalidOperationException("allScales.json resource missing");
        var entries = JsonSerializer.Deserialize<List<Entry>>(s) ?? new();

        var types = new List<string>();
        foreach (var e in entries)
        {
            // Scale types keep their first-seen order from the data file, without duplicates.
            if (!types.Contains(e.ScaleType)) types.Add(e.ScaleType);
            var mask = new bool[12];
            foreach (var n in e.Notes)
            {
                int pc = PitchClass(n);
                // Note names that can't be parsed are ignored rather than failing the whole entry.
                if (pc >= 0) mask[pc] = true;
            }
            // A repeated scale type and key pair keeps the last entry's mask.
            _table[(e.ScaleType, e.Key)] = mask;
        }
        ScaleTypes = types;
    }

    /// <summary>Pitch class of a note name, sharp or flat, -1 if unknown.</summary>
    public static int PitchClass(string note)
    {
        // Only the sharp sign is normalised; a flat sign character is not, so it returns -1.
        string n = note.Trim().Replace("♯", "#");
        int i = Array.IndexOf(NoteNames, n);
        if (i >= 0) return i;
        // a flat is the natural note a semitone down
        if (n.Length == 2 && n[1] == 'b' &&
            Array.IndexOf(NoteNames, n[..1]) is var d && d >= 0)
            return (d + 11) % 12;
        return -1;
    }

    /// <summary>
    /// Allowed-pitch-class mask. Unknown scale → the chromatic entry for the
    /// key, or permissive (all true).
    /// </summary>
    public bool[] Mask(string scale, string key)
        => _table.TryGetValue((scale, key), out var m)
            ? m
            : _table.GetValueOrDefault(("Chromatic", key))
              ?? Enumerable.Repeat(true, 12).ToArray();

    private sealed class Entry
    {
        [JsonPropertyName("scaleType")] public string ScaleType { get; set; } = "";
        [JsonPropertyName("key")] public string Key { get; set; } = "";
        [JsonPropertyName("notes")] public List<string> Notes { get; set; } = new();
    }
}
