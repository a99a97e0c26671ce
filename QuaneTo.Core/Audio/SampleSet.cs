using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuaneTo.Core.Audio;

/// <summary>
/// A folder of samples spread over the 128 MIDI notes. A pitched set names each file's root note
/// at the end of its name ("piano C4.wav", "marimba_A#3.wav", "chime-72.wav"; C4 = 60) and every
/// note plays the zone with the nearest root. A drum kit (a folder with the "kit" marker) maps one
/// file to one note: the note its name ends in, else the next free note from 36 (GM kick) in name
/// order.
/// </summary>
public sealed class SampleSet
{
    public SampleZone?[] ByNote { get; } = new SampleZone?[128];

    /// <summary>Null when no file in the folder decodes.</summary>
    public static SampleSet? Load(string dir, Func<string, DecodedAudio> decode, Log? log)
    {
        bool kit = File.Exists(Path.Combine(dir, "kit"));
        var zones = new List<SampleZone>();
        int next = 36;
        foreach (var f in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(f);
            if (name == "kit" || name.StartsWith('.') || name.EndsWith(".part")) continue;
            DecodedAudio a;
            try { a = decode(f); }
            catch (Exception e) { log?.Warn("samples", $"{name}: {e.Message}"); continue; }
            if (a == null || a.L.Length < 2) continue;
            int? root = RootOf(Path.GetFileNameWithoutExtension(name));
            if (kit && root == null) { while (next < 127 && zones.Any(z => z.Root == next)) next++; root = next; }
            root ??= 60;
            if (zones.Any(z => z.Root == root)) { log?.Warn("samples", $"{name}: note {root} already taken"); continue; }
            zones.Add(new SampleZone(a.L, a.R, a.L.Length, root.Value, a.Rate));
        }
        if (zones.Count == 0) return null;
        var set = new SampleSet();
        if (kit) foreach (var z in zones) set.ByNote[z.Root] = z;
        else
            for (int n = 0; n < 128; n++)
                set.ByNote[n] = zones.MinBy(z => Math.Abs(z.Root - n));
        return set;
    }

    static readonly Regex Tail = new(@"(?:^|[^A-Za-z0-9#])(?:([A-Ga-g])([#b]?)(-?\d)|(\d{1,3}))$");

    /// <summary>MIDI note named by the end of a file name: "C4" = 60, "A#3" = 58, "Db5" = 73, "72".</summary>
    static int? RootOf(string name)
    {
        var m = Tail.Match(name);
        if (!m.Success) return null;
        int n = m.Groups[4].Success
            ? int.Parse(m.Groups[4].Value)
            : "C D EF G A B".IndexOf(char.ToUpperInvariant(m.Groups[1].Value[0])) + (m.Groups[2].Value == "#" ? 1 : m.Groups[2].Value == "b" ? -1 : 0)
              + 12 * (int.Parse(m.Groups[3].Value) + 1);
        return n is >= 0 and <= 127 ? n : null;
    }
}
