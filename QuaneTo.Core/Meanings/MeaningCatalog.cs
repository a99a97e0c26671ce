/*
 * Turns a JSON catalog of meaning dimensions into an object with init-only properties, either from
 * text passed to Parse or from the copy embedded in the assembly, and then applies it. Add and
 * Shaped accumulate controller inputs into a per-meaning vector, LoopTags turns a loop's
 * descriptor tags into a clamped vector, Position projects a component onto a vector, and Nearest
 * picks a bank sound by weighted distance with hysteresis. The order of the "meanings" array fixes
 * every index. Inputs, components, profiles, banks and descriptor pairs name meanings by id,
 * resolved to that position during parsing, and unknown ids are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace QuaneTo.Core.Meanings;

/// <summary>
/// Parsed sensor-meanings.json: the named dimensions of meaning, the inputs, the
/// components and their part in those dimensions. Pure data and pure functions.
/// </summary>
public sealed class MeaningCatalog
{
    /// <summary>
    /// Taken from the root "version" number, or 0 when it is absent.
    /// </summary>
    public int Version { get; private init; }
    public int Count => Meanings.Count;
    /// <summary>
    /// Linear scan returning the first meaning whose id matches exactly, or -1 when none does.
    /// </summary>
    public int IndexOf(string id)
    {
        for (int i = 0; i < Meanings.Count; i++) if (Meanings[i].Id == id) return i;
        return -1;
    }

    /// Loop meaning tags derived from the input tags the loop was tagged with, using the
    /// descriptor pairs: for each pair, add its weights if `after` is present, subtract them if
    /// only `before` is present; each result is clamped to [-1, 1]. Pure data + arithmetic.
    public double[] LoopTags(IEnumerable<string> descriptors)
    {
        // One slot per catalog meaning, so the result lines up with the meaning indices stored in
        // the descriptor weights.
        var v = new double[Count];
        // The input is enumerated once here because Contains runs twice per pair. A
        // caller-supplied collection, such as a set, keeps its own Contains.
        var present = descriptors as ICollection<string> ?? [.. descriptors];
        foreach (var (before, after, ws) in LoopDescriptors)
        {
            // `after` wins when both ends are present (+1), `before` alone gives -1, and neither
            // skips the pair. Tags that belong to no pair have no effect, so empty input returns
            // all zeros.
            double f = present.Contains(after) ? 1 : present.Contains(before) ? -1 : 0;
            if (f != 0) foreach (var (i, w) in ws) v[i] += f * w;
        }
        // Clamping happens once, after every pair has been summed: two pairs adding 0.8 each to
        // one meaning give 1.6, which becomes 1.
        for (int i = 0; i < v.Length; i++) v[i] = Math.Clamp(v[i], -1, 1);
        return v;
    }
    // Descriptor pairs (before, after) with the meaning weights they contribute.
    public IReadOnlyList<(string Before, string After, (int Index, double Weight)[] Weights)> LoopDescriptors { get; private init; }
        = Array.Empty<(string, string, (int, double)[])>();

    /// Declarative layer types, each with its label, the layer it grows from and what it builds.
    /// Read from `layers.types` in sensor-meanings.json.
    public IReadOnlyDictionary<string, LayerType> Layers { get; private init; } = new Dictionary<string, LayerType>();

    // Arranger settings; these defaults apply when sensor-meanings.json has no `arranger` section.
    public ArrangerSettings Arranger { get; private init; }
        = new(1, 2, 2, 4, 1, 1, 0.15, 1, new[] { "bass", "pad", "drone" },
              new Dictionary<string, (int, double)[]>(), 0.15, 0.08);

    /// Banks: per layer, the sounds it may play, each with its position on some meanings' axes
    /// (`{"sound": "rec/02", "beauty": 0.3, "movement": 0.2}`). `Nearest` picks the sound
    /// closest to the current meanings.
    public IReadOnlyDictionary<string, BankSound[]> Banks { get; private init; } = new Dictionary<string, BankSound[]>();
    public double BankHysteresis { get; private init; } = 0.15; // distance gain needed to call a change

    /// `layer`'s bank sound nearest the current meanings: distance = √Σ `f[m] × (position[m] − meanings[m])²`
    /// over the sound's tagged meanings `m`, where `f[m]` is the absolute weight of the "sound.choice"
    /// component on `m` (1 when there is no such component). `current` = the layer's current sound:
    /// it is kept unless another sound is closer by more than `BankHysteresis`. Null when the layer has no bank.
    public string? Nearest(string layer, ReadOnlySpan<double> meanings, string? current)
    {
        // An unknown layer and an empty bank both yield null, so bank[0] below is always valid.
        if (!Banks.TryGetValue(layer, out var bank) || bank.Length == 0) return null;
        // `choice` stays null when the catalog has no "sound.choice" component, and every tagged
        // meaning then counts with factor 1.
        Components.TryGetValue("sound.choice", out var choice);
        // `kept` stays at MaxValue unless `current` is found in the bank, which is how a missing
        // or unknown current sound is detected below.
        var best = bank[0]; double bestD = double.MaxValue, kept = double.MaxValue;
        foreach (var c in bank)
        {
            double d = 0;
            foreach (var (m, wi) in c.Tags)
            {
                double f = 1;
                // When the component exists but has no weight for meaning m, f stays 0 and that
                // axis is ignored. If m is listed more than once, the last weight wins.
                if (choice is not null) { f = 0; foreach (var (_, t, w) in choice.Meanings) if (t == m) f = Math.Abs(w); }
                // Only meanings the sound is tagged with are measured, so a sound with no tags has
                // distance 0 and can win.
                d += f * (wi - meanings[m]) * (wi - meanings[m]);
            }
            d = Math.Sqrt(d);
            // The strict comparison makes the earlier sound in the bank win a tie.
            if (d < bestD) { best = c; bestD = d; }
            if (c.Sound == current) kept = d;
        }
        // The current sound is kept when the best improves on it by no more than the hysteresis.
        // With kept 0.5, best 0.4 and hysteresis 0.15, the gain of 0.1 keeps current. With kept
        // 0.6, the gain of 0.2 switches to best. A null or absent current always returns best.
        return !(kept - bestD > BankHysteresis) && current is not null && kept != double.MaxValue ? current : best.Sound;
    }

    /// <summary>
    /// The list order defines the meaning index used by every vector and span in this class.
    /// </summary>
    public IReadOnlyList<Meaning> Meanings { get; private init; } = Array.Empty<Meaning>();
    public IReadOnlyDictionary<string, InputMeaning> Inputs { get; private init; } = new Dictionary<string, InputMeaning>();
    public IReadOnlyDictionary<string, MusicComponent> Components { get; private init; } = new Dictionary<string, MusicComponent>();
    public IReadOnlyDictionary<string, string> Events { get; private init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> Levels { get; private init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> TrackTypes { get; private init; } = new Dictionary<string, string>();

    // Lazy default: the catalog embedded in the assembly.
    private static readonly Lazy<MeaningCatalog> _default = new(() =>
    {
        // A missing resource throws here, on first access to Default, rather than when the type
        // loads.
        using var s = typeof(MeaningCatalog).Assembly.GetManifestResourceStream("QuaneTo.Core.sensor-meanings.json")
                      ?? throw new InvalidOperationException("sensor-meanings.json is not built into QuaneTo.Engine");
        using var r = new StreamReader(s);
        return Parse(r.ReadToEnd());
    });
    public static MeaningCatalog Default => _default.Value;

    public static MeaningCatalog Parse(string json)
    {
        // Trailing commas and comments are accepted. Malformed JSON, or a missing required section
        // ("meanings", "inputs", "components"), throws, because GetProperty is used for those.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        var root = doc.RootElement;

        var meanings = root.GetProperty("meanings").EnumerateArray().Select(m => new Meaning(
                Str(m, "id"), Str(m, "label"), Str(m, "low"), Str(m, "high"))).ToList();

        var inputs = new Dictionary<string, InputMeaning>();
        foreach (var p in root.GetProperty("inputs").EnumerateObject())
        {
            // A missing or unknown shape name falls back to Lin through ShapeOf.
            var shape = ShapeOf(Str(p.Value, "shape"));
            var links = new List<MeaningLink>();
            if (p.Value.TryGetProperty("meanings", out var ms))
                foreach (var m in ms.EnumerateObject())
                {
                    int mi = meanings.FindIndex(x => x.Id == m.Name);
                    // A link to a meaning id not in the catalog is silently skipped.
                    if (mi < 0) continue;
                    // A link value is either a bare number or an object with "weight". Any other
                    // form, or an object without "weight", gives weight 0, and the link is still
                    // added.
                    double weight = m.Value.ValueKind == JsonValueKind.Number ? m.Value.GetDouble() : m.Value.TryGetProperty("weight", out var w) ? w.GetDouble() : 0;
                    // A per-link "shape" overrides the input's shape only when the link is an
                    // object that has one.
                    MeaningShape s = m.Value is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("shape", out var sh) ? ShapeOf(sh.GetString()) : shape;
                    links.Add(new MeaningLink(m.Name, mi, weight, s));
                }
            inputs[p.Name] = new InputMeaning(p.Name, shape, links.ToArray(),
                Opt(p.Value, "event"), Opt(p.Value, "direct"), Str(p.Value, "note"));
        }

        var components = new Dictionary<string, MusicComponent>();
        foreach (var p in root.GetProperty("components").EnumerateObject())
        {
            var c = p.Value;
            // Component meaning values must be numbers, since GetDouble is called on each. Unknown
            // ids are filtered out after their index resolves to -1.
            var meanings2 = c.TryGetProperty("meanings", out var ms)
                ? ms.EnumerateObject().Select(m => (m.Name, meanings.FindIndex(x => x.Id == m.Name), m.Value.GetDouble()))
                      .Where(x => x.Item2 >= 0).ToArray() : Array.Empty<(string, int, double)>();
            // The engine field is a comma list: "a, b,,c" gives ["a","b","c"], and an absent field
            // gives an empty array.
            var engine = (Opt(c, "engine") ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            var tracks = c.TryGetProperty("tracks", out var ts) ? ts.EnumerateArray().Select(t => t.GetString() ?? "").ToArray() : Array.Empty<string>();
            components[p.Name] = new MusicComponent(p.Name, Str(c, "category"), Str(c, "label"), Str(c, "steps"), Str(c, "level"),
                tracks, meanings2, engine, Str(c, "note"));
        }

        var layers = new Dictionary<string, LayerType>();
        // Layers are optional. Without a "layers" object holding "types", the dictionary stays
        // empty.
        if (root.TryGetProperty("layers", out var l) && l.ValueKind == JsonValueKind.Object
            && l.TryGetProperty("types", out var lt))
            foreach (var p in lt.EnumerateObject())
                layers[p.Name] = new LayerType(p.Name, Str(p.Value, "label"), Str(p.Value, "from"), Str(p.Value, "builds"));

        // These defaults repeat the Arranger property initializer, so both places need the same
        // values.
        var settings = new ArrangerSettings(
            1, 2, 2, 4, 1, 1, 0.15, 1, new[] { "bass", "pad", "drone" },
            new Dictionary<string, (int, double)[]>(), 0.15, 0.08);
        if (root.TryGetProperty("arranger", out var a) && a.ValueKind == JsonValueKind.Object)
        {
            // Each arranger key falls back to its default when it is missing or not a number. Both
            // helpers capture the "arranger" element `a`.
            int AI(string n, int d) => a.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : d;
            double AD(string n, double d) => a.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : d;
            var profiles = new Dictionary<string, (int, double)[]>();
            // A profile maps meaning ids to weights. Ids not in the catalog are dropped, so a
            // profile can end up empty.
            if (a.TryGetProperty("profiles", out var profs))
                foreach (var p in profs.EnumerateObject())
                    profiles[p.Name] = p.Value.EnumerateObject()
                        .Select(m => (Index: meanings.FindIndex(x => x.Id == m.Name), Weight: m.Value.GetDouble()))
                        .Where(m => m.Index >= 0).ToArray();
            settings = new ArrangerSettings(
                AI("maxChanges", 1), AI("maxChangesAtTheme", 2), AI("minLayers", 2), AI("maxLayers", 4),
                AI("minRoundsIn", 1), AI("minRoundsOut", 1), AD("fatigue", 0.15), AI("fadeBars", 1),
                a.TryGetProperty("base", out var b) ? b.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : new[] { "bass", "pad", "drone" },
                profiles, AD("minGain", 0.15), AD("drumHysteresis", 0.08));
        }

        var banks = new Dictionary<string, BankSound[]>();
        // Used when "banks" has no numeric "hysteresis". It matches the BankHysteresis property
        // default.
        double bankHyst = 0.15;
        if (root.TryGetProperty("banks", out var bks) && bks.ValueKind == JsonValueKind.Object)
        {
            if (bks.TryGetProperty("hysteresis", out var h) && h.ValueKind == JsonValueKind.Number) bankHyst = h.GetDouble();
            // Every key of a bank entry that names a catalog meaning and holds a number becomes a
            // tag. NaN marks "absent" and is filtered out, so tags come out in meaning order.
            if (bks.TryGetProperty("types", out var bt))
                foreach (var p in bt.EnumerateObject())
                    banks[p.Name] = p.Value.EnumerateArray().Select(x => new BankSound(
                        Str(x, "sound"),
                        meanings.Select((m, i) => (Index: i, Position: x.TryGetProperty(m.Id, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN))
                                .Where(t => !double.IsNaN(t.Position)).ToArray())).ToArray();
        }

        var loopDescriptors = new List<(string, string, (int, double)[])>();
        // Each pair needs a "pair" array of exactly two strings, otherwise it is skipped, and a
        // "meanings" object, which GetProperty requires.
        if (root.TryGetProperty("loopDescriptors", out var ld) && ld.TryGetProperty("pairs", out var pairs))
            foreach (var p in pairs.EnumerateArray())
            {
                var ends = p.GetProperty("pair").EnumerateArray().Select(e => e.GetString() ?? "").ToArray();
                if (ends.Length == 2)
                    loopDescriptors.Add((ends[0], ends[1], p.GetProperty("meanings").EnumerateObject()
                        .Select(m => (Index: meanings.FindIndex(x => x.Id == m.Name), Weight: m.Value.GetDouble()))
                        .Where(m => m.Index >= 0).ToArray()));
            }

        return new MeaningCatalog
        {
            LoopDescriptors = loopDescriptors,
            Layers = layers, Arranger = settings,
            Banks = banks, BankHysteresis = bankHyst,
            Version = root.TryGetProperty("version", out var v) ? v.GetInt32() : 0,
            Meanings = meanings, Inputs = inputs, Components = components,
            Events = Map(root, "events"), Levels = Map(root, "levels"), TrackTypes = Map(root, "tracks"),
        };
    }

    /// <summary>
    /// Yields "" for a missing or non-string property, so required-looking text fields never come
    /// back null.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static string? Opt(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Values must be JSON strings. A missing section gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> Map(JsonElement root, string name)
        => root.TryGetProperty(name, out var o)
            ? o.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "")
            : new Dictionary<string, string>();

    /// <summary>
    /// Exact, case-sensitive names; null and anything unrecognised map to Lin.
    /// </summary>
    private static MeaningShape ShapeOf(string? s) => s switch
    {
        "center" => MeaningShape.Center, "cos" => MeaningShape.Cos, "sin" => MeaningShape.Sin, _ => MeaningShape.Lin,
    };

    /// <summary>A value (0–127) mapped into [-1, 1] by the input's shape.</summary>
    public static double Shaped(double value, MeaningShape shape)
    {
        // Out-of-range input is clamped first, so every shape's result stays within [-1, 1].
        double v = Math.Clamp(value, 0, 127);
        return shape switch
        {
            MeaningShape.Center => Math.Abs(v - 63.5) / 63.5,      // 0 at the middle, 1 at the extremes
            MeaningShape.Cos => Math.Cos(v / 127.0 * 2 * Math.PI),
            MeaningShape.Sin => Math.Sin(v / 127.0 * 2 * Math.PI),
            _ => v / 63.5 - 1,                                     // low 0→−1, high 127→+1
        };
    }

    /// Add one input's contribution onto `meanings`.
    public void Add(string input, double value, Span<double> meanings)
    {
        // Inputs missing from the catalog are ignored. The span must hold at least Count entries
        // for the stored link indices.
        if (!Inputs.TryGetValue(input, out var inp)) return;
        foreach (var link in inp.Links)
            meanings[link.Index] += link.Weight * Shaped(value, link.Shape);
    }

    /// A component's position on the heard spectrum, weighted by its meanings.
    public static double Position(MusicComponent c, ReadOnlySpan<double> meanings)
    {
        double p = 0;
        // A weighted sum over the component's meanings: weights 0.6 and 0.8 with both meanings at
        // 1 give 1.4, which is clamped to 1.
        foreach (var (_, idx, w) in c.Meanings) p += w * meanings[idx];
        return Math.Clamp(p, -1, 1);
    }
}
