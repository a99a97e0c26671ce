using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace QuaneTo.Core.Loops;

/// <summary>
/// What a Logic Pro loop says about itself. The ACID tags are the useful part: they say how long
/// the loop is in beats and what tempo it was cut at, which is what stretching needs next.
/// </summary>
public sealed record LoopInfo
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";
    [JsonPropertyName("category")]
    public string Category { get; init; } = "";
    [JsonPropertyName("subcategory")]
    public string Subcategory { get; init; } = "";
    [JsonPropertyName("genre")]
    public string Genre { get; init; } = "";
    [JsonPropertyName("descriptors")]
    public string[] Descriptors { get; init; } = Array.Empty<string>();
    [JsonPropertyName("beats")]
    public int Beats { get; init; }
    [JsonPropertyName("beatsPerBar")]
    public int BeatsPerBar { get; init; } = 4;

    /// <summary>Pitch class 0..11, C = 0. Null when the loop has no key.</summary>
    [JsonPropertyName("key")]
    public int? Key { get; init; }
    [JsonPropertyName("keyType")]
    public string KeyType { get; init; } = "";
    [JsonPropertyName("bpm")]
    public double Bpm { get; init; }
    [JsonPropertyName("seconds")]
    public double Seconds { get; init; }
    [JsonPropertyName("source")]
    public string Source { get; init; } = "file";

    [JsonIgnore]
    public int Bars => Math.Max(1, (int)Math.Round(Beats / (double)Math.Max(1, BeatsPerBar)));
    [JsonIgnore]
    public bool LocalOnly => Source == "apple";

    /// <summary>
    /// Has a fixed pitch. Drums, percussion and sound effects are loops too, but transposing them
    /// would be destructive nonsense.
    /// </summary>
    [JsonIgnore]
    public bool Tonal => Key != null && Category is not ("Drums" or "Percussion" or "Sound Effect");
}

/// <summary>
/// Reads ACID metadata from Logic loops on disk.
///
/// Three containers carry it, and they all put the tags in different places:
///   AIFF  : a 'basc' chunk (big-endian ints) with the beat count and root note, no tempo.
///   CAF   : key/value strings in a 'uuid' or 'info' chunk; the duration comes from 'desc' and 'pakt'.
///   WAV   : an 'acid' chunk (little-endian), with tempo as a float and the root note as a MIDI
///           number.
///
/// A loop with no tags at all still has to work, so Complete() fills whatever is missing from the
/// filename and the duration.
/// </summary>
public static class LoopMeta
{
    public const bool AppleLoopsAllowed = false; // Logic's own loops. Use them locally, don't distribute.

    static readonly string[] KeyNames =
        { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

    /// <summary>
    /// Only the first two characters count: a letter A to G, then an optional sharp or flat in
    /// ASCII or Unicode. Anything after them is ignored, so "Ebm" and "Eb major" both give 3.
    /// </summary>
    public static int? PitchClass(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        string s = key.Trim();
        int pc = char.ToUpperInvariant(s[0]) switch
        {
            'C' => 0, 'D' => 2, 'E' => 4, 'F' => 5, 'G' => 7, 'A' => 9, 'B' => 11, _ => -1,
        };
        if (pc < 0) return null;
        if (s.Length > 1 && (s[1] == '#' || s[1] == '♯')) pc++;
        else if (s.Length > 1 && (s[1] == 'b' || s[1] == '♭')) pc--;
        // Wraps the result back into 0..11 after a sharp or flat moves it past an edge: "Cb" gives
        // -1, which becomes 11, and "B#" gives 12, which becomes 0.
        return ((pc % 12) + 12) % 12;
    }

    /// <summary>
    /// Takes any integer, negatives included, so a MIDI note or a transposed value can be passed as
    /// it is.
    /// </summary>
    public static string KeyName(int pc) => KeyNames[((pc % 12) + 12) % 12];

    /// <summary>Null for anything that is not an audio container with ACID data.</summary>
    public static LoopInfo? Read(string path, bool appleLibrary = false)
    {
        // The check runs before the file is opened, so a refused path is never read at all.
        if (appleLibrary || IsAppleLoopsPath(path)) return null; // Logic's own loops stay out
        try
        {
            using var f = File.OpenRead(path);
            byte[] head = new byte[4];
            // A file shorter than four bytes has no container tag and is not a loop.
            if (f.Read(head, 0, 4) < 4) return null;
            f.Position = 0;
            string fourcc = Encoding.ASCII.GetString(head);
            var info = fourcc switch
            {
                "caff" => ReadCaf(f, path),
                "RIFF" => ReadWav(f, path),
                "FORM" => ReadAiff(f, path),
                _ => null,
            };
            if (info is null) return null;
            // This only runs when the check above let the path through.
            if (appleLibrary || IsAppleLoopsPath(path)) info = info with { Source = "apple" };
            return Complete(info);
        }
        catch { return null; }
    }

    public static bool IsAppleLoopsPath(string path) =>
        path.Replace('\\', '/').Contains("/Audio/Apple Loops/", StringComparison.OrdinalIgnoreCase);

    static LoopInfo Complete(LoopInfo i)
    {
        string stem = System.IO.Path.GetFileNameWithoutExtension(i.Path);
        if (i.Name.Length == 0) i = i with { Name = stem };

        double? bpmFromName = null;
        // The lookbehind keeps the match from starting in the middle of a longer number or
        // decimal. "Beat_120bpm" and "120 - BPM" both give 120, and "1120bpm" gives nothing.
        var bpm = Regex.Match(stem, @"(?<![\d.])(\d{2,3}(?:\.\d+)?)\s*-?\s*bpm", RegexOptions.IgnoreCase);
        if (bpm.Success) bpmFromName = double.Parse(bpm.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        if (i.Key == null)
        {
            // Only a single capital letter standing alone between separators counts as a key. "Am"
            // is read as minor, "Amaj" as major, and a bare "A" leaves the key type empty.
            var m = Regex.Match(stem, @"(?:^|[\s_\-])([A-G](?:#|b)?)(m|min|maj|minor|major)?(?=$|[\s_\-])");
            if (m.Success)
                i = i with
                {
                    Key = PitchClass(m.Groups[1].Value),
                    KeyType = m.Groups[2].Value.StartsWith('m') && !m.Groups[2].Value.StartsWith("maj")
                        ? "minor" : m.Groups[2].Success ? "major" : "",
                };
        }

        // With a known duration, whichever of beats and tempo is missing follows from the other,
        // or from a tempo in the filename.
        if (i.Seconds <= 0) return i;
        // The tags take precedence over the filename: if the beat count is known, the tempo comes
        // from it even when the name says otherwise. 8 beats over 4 s gives 120 bpm.
        if (i.Beats > 0 && i.Bpm <= 0) return i with { Bpm = Math.Round(i.Beats * 60 / i.Seconds, 2) };
        if (i.Bpm <= 0 && bpmFromName is { } bf)
            return i with { Bpm = bf, Beats = Math.Max(1, (int)Math.Round(i.Seconds * bf / 60)) };
        if (i.Bpm > 0 && i.Beats <= 0)
            return i with { Beats = Math.Max(1, (int)Math.Round(i.Seconds * i.Bpm / 60)) };
        if (i.Bpm <= 0)
        {
            // Nothing to anchor on: assume the loop is a power-of-two number of bars at a sane
            // tempo, which is almost always what it is.
            (int b, double t) best = (4, 0);
            foreach (int bars in new[] { 1, 2, 4, 8, 16 })
            {
                // Tries 4 beats per bar whatever the meter says and keeps the candidate nearest
                // 110 bpm, within 60..180. 4.36 s gives 2 bars at about 110 bpm.
                double beats = bars * 4, t = beats * 60 / i.Seconds;
                if (t >= 60 && t <= 180 && (best.t == 0 || Math.Abs(t - 110) < Math.Abs(best.t - 110)))
                    best = ((int)beats, t);
            }
            if (best.t > 0) return i with { Beats = best.b, Bpm = Math.Round(best.t, 2) };
        }
        // Falls through unchanged when both values were tagged, or when no candidate length gives
        // a tempo in range.
        return i;
    }

    // ---- CAF ----
    // Every CAF chunk is a big-endian 4-letter type and a big-endian Int64 length; 'data' runs to
    // the end of the file when its length is -1. 'pakt' is an AudioPacketTable.

    static LoopInfo? ReadCaf(Stream f, string path)
    {
        byte[] buf = new byte[12];
        // Skips the 8-byte file header: the "caff" tag, a version and flags.
        f.Position = 8;
        double hz = 0;
        long frames = 0, framesPerPacket = 0, bytesPerPacket = 0, dataBytes = 0;
        var kv = new Dictionary<string, string>();

        while (f.Read(buf, 0, 12) == 12)
        {
            string type = Encoding.ASCII.GetString(buf, 0, 4);
            // An unsigned read cast to long: an all-ones length becomes -1, the "runs to end of
            // file" marker.
            long len = (long)BinaryPrimitives.ReadUInt64BigEndian(buf.AsSpan(4));
            if (type == "data")
            {
                dataBytes = len < 0 ? f.Length - f.Position : len;
                if (len < 0) break; // ran to the end of the file
                f.Position += len;
                continue;
            }
            // Any other chunk with a negative length or a body over 16 MB ends the scan rather
            // than being allocated.
            if (len < 0 || len > 16_000_000) break;
            var body = new byte[len];
            if (f.Read(body, 0, (int)len) < len) break;

            switch (type)
            {
                case "desc":
                    // The desc chunk begins with the sample rate, stored as a big-endian IEEE
                    // double.
                    hz = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(body));
                    bytesPerPacket = BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(16));
                    framesPerPacket = BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(20));
                    break;
                case "pakt":
                    // Skips the packet count to reach the number of valid frames.
                    frames = (long)BinaryPrimitives.ReadUInt64BigEndian(body.AsSpan(8));
                    break;
                case "uuid" or "info":
                    // A uuid chunk starts with its 16-byte UUID; an info chunk holds the pairs directly.
                    ReadPairs(body, type == "uuid" ? 16 : 0, kv);
                    break;
            }
        }
        if (frames == 0 && framesPerPacket > 0 && bytesPerPacket > 0 && dataBytes > 4)
            frames = (dataBytes - 4) / bytesPerPacket * framesPerPacket;

        // A missing or zero sample rate gives a duration of 0, which leaves Complete unable to
        // derive beats or tempo.
        return Tagged(path, kv, hz > 0 ? frames / hz : 0);
    }

    /// <summary>
    /// After a 4-byte count the chunk holds NUL-terminated key and value strings, one after the
    /// other. Split on NUL and pair neighbours up, which is all the structure it has.
    /// </summary>
    static void ReadPairs(byte[] body, int at, Dictionary<string, string> into)
    {
        if (body.Length < at + 4) return;
        var strings = Encoding.UTF8.GetString(body, at + 4, body.Length - at - 4).Split('\0');
        for (int i = 0; i + 1 < strings.Length; i += 2)
        {
            int klen = strings[i].Length;
            // Keys that are empty or 40 characters and longer are dropped, which keeps stray or
            // misaligned strings out of the map. A repeated key keeps its last value.
            if (klen > 0 && klen < 40) into[strings[i]] = strings[i + 1];
        }
    }

    static LoopInfo Tagged(string path, Dictionary<string, string> kv, double seconds)
    {
        string G(string k) => kv.TryGetValue(k, out string? v) ? v : "";
        int beats = int.TryParse(G("beat count"), out int b) ? b : 0;
        // Only the numerator is used: "6/8" gives 6 beats per bar, and anything unparsable gives
        // 4.
        int perBar = G("time signature").Contains('/') && int.TryParse(G("time signature").Split('/')[0], out int p) ? p : 4;
        string type = G("key type") is "major" or "minor" ? G("key type") : "";
        return new LoopInfo
        {
            Path = path,
            Category = G("category"),
            Subcategory = G("subcategory"),
            Genre = G("genre"),
            Descriptors = G("descriptors").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray(),
            Beats = beats,
            BeatsPerBar = perBar,
            Key = PitchClass(G("key signature")),
            KeyType = type,
            Seconds = seconds,
        };
    }

    // ---- WAV ----
    // Standard RIFF: little-endian chunk tags and lengths, every chunk padded to an even size.
    // AIFF is the same shape in big-endian, so it gets its own reader.

    static LoopInfo? ReadWav(Stream f, string path)
    {
        using var r = new BinaryReader(f, Encoding.ASCII, true);
        // Skips the "RIFF" tag, the file size and the "WAVE" form type.
        r.ReadBytes(12);
        int chans = 0, rate = 0, bits = 16;
        long dataBytes = 0;
        float tempo = 0;
        int beats = 0, midiRoot = -1;
        bool unknown = false;

        while (f.Position + 8 <= f.Length)
        {
            string type = Encoding.ASCII.GetString(r.ReadBytes(4));
            int len = r.ReadInt32();
            // Chunk bodies are padded to an even length, so a 13-byte chunk is followed by the
            // next one 14 bytes on.
            long next = f.Position + len + (len & 1);
            if (type == "fmt ")
            {
                r.ReadInt16();
                chans = r.ReadInt16();
                rate = r.ReadInt32();
                r.ReadInt32();
                r.ReadInt16();
                bits = r.ReadInt16();
            }
            else if (type == "data")
            {
                dataBytes = len;
            }
            else if (type == "acid" && len >= 24)
            {
                // typeOfFile, root note, two unknowns, beat count, meter, meter denom, tempo.
                int flags = r.ReadInt32();
                midiRoot = r.ReadInt16();
                r.ReadInt16();
                r.ReadSingle();
                beats = r.ReadInt32();
                r.ReadInt16();
                r.ReadInt16();
                tempo = r.ReadSingle();
                // When flag bit 1 is set, the tags below are discarded and the beat count and
                // tempo are left for Complete to derive.
                unknown = (flags & 1) != 0;
                // The root note only counts when flag bit 2 is set.
                if ((flags & 2) == 0) midiRoot = -1;
            }
            if (len < 0) break;
            // Seeks by the declared length whether or not the chunk was read, so a partly read fmt
            // or acid body doesn't throw the parse off.
            f.Position = Math.Min(next, f.Length);
        }
        if (rate == 0 || chans == 0) return null;
        // 2 channels of 16-bit audio at 44100 Hz is 176400 bytes a second. Bits under 8 are
        // treated as one byte per sample.
        double seconds = (double)dataBytes / (chans * Math.Max(1, bits / 8)) / rate;
        return new LoopInfo
        {
            Path = path,
            Seconds = seconds,
            Beats = unknown ? 0 : beats,
            Bpm = unknown ? 0 : tempo,
            Key = midiRoot < 0 ? null : midiRoot % 12,
        };
    }

    static LoopInfo? ReadAiff(Stream f, string path)
    {
        byte[] buf = new byte[8];
        // Skips "FORM", the size and the "AIFF" or "AIFC" form type.
        f.Position = 12;
        double hz = 0;
        var kv = new Dictionary<string, string>();
        while (f.Read(buf, 0, 8) == 8)
        {
            string type = Encoding.ASCII.GetString(buf, 0, 4);
            int len = BinaryPrimitives.ReadInt32BigEndian(buf.AsSpan(4));
            if (len < 0) break;
            long next = f.Position + len + (len & 1);
            if (type == "COMM" && len >= 18)
            {
                var b = new byte[18];
                f.Read(b, 0, 18);
                uint frames = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(2));
                // The sample rate is an 80-bit extended float, 10 bytes starting at offset 8.
                double rate = Extended(b.AsSpan(8, 10));
                // Despite its name, hz holds the duration in seconds: the frame count divided by
                // the rate.
                if (rate > 0) hz = frames / rate;
            }
            else if (type == "basc" && len >= 12)
            {
                var b = new byte[12];
                f.Read(b, 0, 12);
                // Four unknown bytes, then the beat count and the root note.
                kv["beat count"] = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(4)).ToString();
                int midiRoot = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(8));
                // Root notes outside 48..72 are ignored and the loop is treated as having no key.
                if (midiRoot is >= 48 and <= 72) kv["key signature"] = KeyName(midiRoot % 12);
            }
            // Reading stops at the sound data, so chunks placed after it are never seen.
            if (type == "SSND") break;
            f.Position = Math.Min(next, f.Length);
        }
        return Tagged(path, kv, hz) with { Path = path };
    }

    static double Extended(ReadOnlySpan<byte> b)
    {
        int exp = ((b[0] & 0x7F) << 8) | b[1];
        ulong man = BinaryPrimitives.ReadUInt64BigEndian(b[2..]);
        if (exp == 0 && man == 0) return 0;
        // The exponent bias is 16383, and 63 more is subtracted because the mantissa's integer bit
        // sits at bit 63.
        return man * Math.Pow(2, exp - 16383 - 63) * ((b[0] & 0x80) != 0 ? -1 : 1);
    }
}
