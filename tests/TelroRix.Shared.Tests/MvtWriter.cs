/*
 * Builds MVT tile bytes by hand for tests. Each Layer call encodes one layer message and appends
 * it to _tile as field 3, and ToArray returns everything appended so far. Within a layer, tag keys
 * and values are collected into per-layer tables while features are encoded. The tables are
 * written after the features, followed by the extent. Geometry turns coordinate paths into command
 * integers with zigzag deltas, and Varint, Bytes and Packed supply the protobuf framing.
 */
using System.Text;
using TelroRix.Shared.Mvt;

namespace TelroRix.Shared.Tests;

/// <summary>Minimal MVT 2.1 encoder for building test tiles: layers with name, extent and key/value tables,
/// features with id, type, tags and MoveTo/LineTo/ClosePath geometry (zigzag deltas).</summary>
public sealed class MvtWriter
{
    /// <summary>
    /// The fields map one-to-one onto the feature message, except that Id 0 is left out entirely.
    /// </summary>
    public sealed class Feature
    {
        public ulong Id;
        public MvtGeomType Type;
        public (string Key, object Value)[] Tags = [];
        /// <summary>Key/value index pairs written as they stand instead of <see cref="Tags"/>.</summary>
        public uint[] RawTags;
        public uint[] Geometry = [];
    }

    /// <summary>
    /// Holds the concatenated layer messages. The tile has no header, so these repeated fields are
    /// the whole tile.
    /// </summary>
    readonly List<byte> _tile = new();

    /// <summary>Paths are flat x,y runs in tile units; polygon rings are written without the closing point.</summary>
    public static Feature F(MvtGeomType type, ulong id, int[][] paths, params (string, object)[] tags) =>
        new() { Type = type, Id = id, Tags = tags, Geometry = Geometry(type, paths) };

    public static Feature Line(ulong id, int[] path, params (string, object)[] tags) => F(MvtGeomType.LineString, id, [path], tags);
    public static Feature Polygon(ulong id, int[] ring, params (string, object)[] tags) => F(MvtGeomType.Polygon, id, [ring], tags);
    public static Feature Point(ulong id, int x, int y, params (string, object)[] tags) => F(MvtGeomType.Point, id, [[x, y]], tags);

    /// <summary>
    /// Puts the command id in the low three bits and the count above them, so Cmd(2, 3) is 2 | 24 =
    /// 26.
    /// </summary>
    public static uint Cmd(int id, int count) => (uint)(id & 7 | count << 3);
    /// <summary>
    /// Maps signed to unsigned so that small magnitudes stay short as varints: 0 becomes 0, -1
    /// becomes 1, 1 becomes 2 and -3 becomes 5.
    /// </summary>
    public static uint Zig(int v) => (uint)(v << 1 ^ v >> 31);

    public static uint[] Geometry(MvtGeomType type, int[][] paths)
    {
        var g = new List<uint>();
        // The cursor carries across all paths, so each path's first point is a delta from the
        // previous path's last point.
        int cx = 0, cy = 0;
        // Writes the delta from the cursor, then moves the cursor to the point.
        void Pt(int[] p, int i) { g.Add(Zig(p[i] - cx)); g.Add(Zig(p[i + 1] - cy)); cx = p[i]; cy = p[i + 1]; }
        // Points from every path go into one MoveTo. For [[1,1],[4095,4095]] this writes Cmd(1,2),
        // then the deltas (1,1) and (4094,4094).
        if (type == MvtGeomType.Point)
        {
            var all = paths.SelectMany(p => p).ToArray();
            g.Add(Cmd(1, all.Length / 2));
            for (int i = 0; i < all.Length; i += 2) Pt(all, i);
            return g.ToArray();
        }
        // Each path gets a MoveTo to its first point and a LineTo for the rest. Polygon rings end
        // with a ClosePath that has no coordinates, instead of repeating the first point.
        foreach (var p in paths)
        {
            g.Add(Cmd(1, 1)); Pt(p, 0);
            // A one-point path still writes a LineTo, with count 0.
            g.Add(Cmd(2, p.Length / 2 - 1));
            for (int i = 2; i < p.Length; i += 2) Pt(p, i);
            if (type == MvtGeomType.Polygon) g.Add(Cmd(7, 1));
        }
        return g.ToArray();
    }

    public MvtWriter Layer(string name, params Feature[] features) => Layer(name, 4096, features);

    public MvtWriter Layer(string name, uint extent, params Feature[] features)
    {
        var keys = new List<string>();
        var values = new List<object>();
        var l = new List<byte>();
        // The version field (15, value 2) comes first in every layer.
        Varint(l, 15 << 3); Varint(l, 2); // version
        // A null name writes no name field at all, which lets the reader tests produce a nameless
        // layer.
        if (name != null) Bytes(l, 1, Encoding.UTF8.GetBytes(name));
        foreach (var f in features)
        {
            // When RawTags is set, it is copied as is: Tags is ignored and the tables gain
            // nothing.
            var tags = f.RawTags?.ToList() ?? new List<uint>();
            if (f.RawTags == null)
                foreach (var (k, v) in f.Tags)
                {
                    if (!keys.Contains(k)) keys.Add(k);
                    // A value is reused only when its runtime type also matches, so the same
                    // number given as int and as long gets two entries with different encodings.
                    int vi = values.FindIndex(o => o.GetType() == v.GetType() && o.Equals(v));
                    if (vi < 0) { vi = values.Count; values.Add(v); }
                    tags.Add((uint)keys.IndexOf(k)); tags.Add((uint)vi);
                }
            var fm = new List<byte>();
            // Id 0 is omitted, so the reader sees a feature with no id.
            if (f.Id != 0) { Varint(fm, 1 << 3); Varint(fm, f.Id); }
            // Field 2 is written even when there are no tags, as a zero-length packed field.
            Packed(fm, 2, tags);
            Varint(fm, 3 << 3); Varint(fm, (ulong)f.Type);
            Packed(fm, 4, f.Geometry);
            Bytes(l, 2, fm.ToArray());
        }
        // The key (3) and value (4) tables can only be written once every feature has added its
        // entries. Extent (5) comes last.
        foreach (var k in keys) Bytes(l, 3, Encoding.UTF8.GetBytes(k));
        foreach (var v in values) Bytes(l, 4, Value(v));
        Varint(l, 5 << 3); Varint(l, extent);
        Bytes(_tile, 3, l.ToArray());
        return this;
    }

    public byte[] ToArray() => _tile.ToArray();

    /// <summary>string, float, double, long (int_value), ulong (uint_value), int (sint_value), bool.</summary>
    static byte[] Value(object v)
    {
        var b = new List<byte>();
        // A type not listed here writes nothing, which leaves an empty value message.
        switch (v)
        {
            case string s: Bytes(b, 1, Encoding.UTF8.GetBytes(s)); break;
            // Float uses wire type 5 and double uses wire type 1. BitConverter writes in the
            // host's byte order, which matches protobuf's little-endian fixed fields on
            // little-endian hosts.
            case float f: Varint(b, 2 << 3 | 5); b.AddRange(BitConverter.GetBytes(f)); break;
            case double d: Varint(b, 3 << 3 | 1); b.AddRange(BitConverter.GetBytes(d)); break;
            // A negative long becomes its two's-complement ulong, which takes a ten-byte varint.
            case long n: Varint(b, 4 << 3); Varint(b, (ulong)n); break;
            case ulong u: Varint(b, 5 << 3); Varint(b, u); break;
            // An int is zigzag-encoded over 64 bits, so -3 is stored as 5.
            case int i: Varint(b, 6 << 3); Varint(b, (ulong)((long)i << 1 ^ (long)i >> 63)); break;
            case bool t: Varint(b, 7 << 3); Varint(b, t ? 1UL : 0); break;
        }
        return b.ToArray();
    }

    /// <summary>
    /// The varints are gathered first so that their total length can be written before them.
    /// </summary>
    static void Packed(List<byte> b, int field, IEnumerable<uint> items)
    {
        var p = new List<byte>();
        foreach (var i in items) Varint(p, i);
        Bytes(b, field, p.ToArray());
    }

    /// <summary>
    /// Writes a wire-type-2 key, then the length, then the payload.
    /// </summary>
    static void Bytes(List<byte> b, int field, byte[] data) { Varint(b, (ulong)(field << 3 | 2)); Varint(b, (ulong)data.Length); b.AddRange(data); }

    /// <summary>
    /// Writes seven bits per byte, lowest group first, with the high bit set on all but the last
    /// byte: 300 becomes 0xAC 0x02.
    /// </summary>
    static void Varint(List<byte> b, ulong v)
    {
        for (; v >= 0x80; v >>= 7) b.Add((byte)(v | 0x80));
        b.Add((byte)v);
    }
}
