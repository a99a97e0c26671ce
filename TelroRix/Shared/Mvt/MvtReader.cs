/*
 * Decodes a Mapbox Vector Tile byte buffer, gunzipping it first when it starts with the gzip magic
 * bytes, into layers keyed by name, each holding features with tag dictionaries and tile-space
 * point lists. Read walks the top-level message with the nested Pb cursor and hands each layer
 * submessage to ReadLayer. ReadLayer gathers raw feature records, keys and values, and only after
 * the whole layer is read does it resolve tag index pairs and run DecodeGeometry. Parent and child
 * cursors share one byte array; a bad length or a truncated field throws InvalidDataException,
 * which aborts the whole Read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TelroRix.Shared.Mvt
{
    /// <summary>
    /// Coordinates are running sums of zigzag deltas with no clamping, so a point can fall outside
    /// the tile's extent.
    /// </summary>
    public struct MvtPoint
    {
        public int X, Y;
        public MvtPoint(int x, int y) { X = x; Y = y; }
    }

    public sealed class MvtFeature
    {
        /// <summary>
        /// Stays 0 when the feature message has no id field.
        /// </summary>
        public ulong Id;
        public MvtGeomType Type;
        /// <summary>
        /// Values are whatever ReadValue produced: string, float, double, long, ulong or bool, or
        /// null for a value message with no recognized field.
        /// </summary>
        public readonly Dictionary<string, object> Tags = new Dictionary<string, object>();

        // Geometry interpretation: each ring is a closed polygon (outer CW, hole CCW
        // in the y-down tile space), each line is a polyline.
        public readonly List<List<MvtPoint>> Rings = new List<List<MvtPoint>>();

        /// <summary>
        /// Returns null both for a missing key and for a stored null; numeric tags come back
        /// through ToString.
        /// </summary>
        public string GetString(string key)
            => Tags.TryGetValue(key, out var v) && v != null ? v.ToString() : null;

        /// <summary>
        /// Numeric kinds are widened directly and bool maps to 1 or 0; anything else, such as the
        /// string "12.5", is parsed with the invariant culture, giving 12.5, and unparseable text
        /// yields the fallback.
        /// </summary>
        public double GetDouble(string key, double fallback = 0)
        {
            if (!Tags.TryGetValue(key, out var v) || v == null) return fallback;
            switch (v)
            {
                case double d: return d;
                case float f: return f;
                case long l: return l;
                case ulong u: return u;
                case bool b: return b ? 1 : 0;
            }
            return double.TryParse(v.ToString(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : fallback;
        }

        /// <summary>
        /// Group a polygon feature's rings into polygons (outer ring + its holes),
        /// using the spec's signed-area rule (tile coords, y down).
        /// </summary>
        public List<List<List<MvtPoint>>> Polygons()
        {
            var result = new List<List<List<MvtPoint>>>();
            if (Type != MvtGeomType.Polygon) return result;
            List<List<MvtPoint>> current = null;
            foreach (var ring in Rings)
            {
                double area = SignedArea(ring);
                if (area == 0) continue; // degenerate
                // A positive-area ring starts a new polygon and a negative one joins the latest
                // polygon as a hole; a negative first ring still opens a polygon so it is kept.
                if (area > 0 || current == null)
                {
                    current = new List<List<MvtPoint>>();
                    result.Add(current);
                }
                current.Add(ring);
            }
            return result;
        }

        /// <summary>
        /// Shoelace sum with the index wrapping to the first point, because decoded rings never
        /// repeat their start. For (0,0),(10,0),(10,10),(0,10) the terms are 0+100+100+0, giving
        /// area 100, which is clockwise on a y-down screen.
        /// </summary>
        public static double SignedArea(List<MvtPoint> ring)
        {
            double a = 0;
            for (int i = 0, n = ring.Count; i < n; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % n];
                a += (double)p.X * q.Y - (double)q.X * p.Y;
            }
            return a / 2;
        }
    }

    public sealed class MvtLayer
    {
        public string Name;
        /// <summary>
        /// Used when the layer message omits field 5.
        /// </summary>
        public uint Extent = 4096;
        public readonly List<MvtFeature> Features = new List<MvtFeature>();
    }

    /// <summary>
    /// Reader for Mapbox Vector Tiles (.pbf, MVT 2.1). Geometry is decoded to
    /// tile-local integer coordinates in [0, extent) — no projection, no
    /// world knowledge. Input is the tile body, optionally gzip-compressed.
    /// </summary>
    public static class MvtReader
    {
        public static Dictionary<string, MvtLayer> Read(byte[] data)
        {
            // The length check keeps a two-byte buffer from being treated as gzip.
            if (data.Length > 2 && data[0] == 0x1f && data[1] == 0x8b)
                data = Gunzip(data); // gzip magic

            var layers = new Dictionary<string, MvtLayer>();
            var r = new Pb(data, 0, data.Length);
            while (r.More)
            {
                var (field, wire) = r.Key();
                // Key 0x1A decodes to field 3 with wire type 2. Unnamed layers are dropped, and a
                // later layer with the same name replaces the earlier one.
                if (field == 3 && wire == 2) // Tile.layers
                {
                    var layer = ReadLayer(r.Sub());
                    if (layer.Name != null) layers[layer.Name] = layer;
                }
                else r.Skip(wire);
            }
            return layers;
        }

        static byte[] Gunzip(byte[] data)
        {
            using var src = new MemoryStream(data);
            using var gz = new GZipStream(src, CompressionMode.Decompress);
            using var dst = new MemoryStream();
            gz.CopyTo(dst);
            return dst.ToArray();
        }

        static MvtLayer ReadLayer(Pb r)
        {
            var layer = new MvtLayer();
            var keys = new List<string>();
            var values = new List<object>();
            // Features are parsed after keys/values are known.
            var featMsgs = new List<(ulong id, int type, List<uint> tags, List<uint> geom)>();

            while (r.More)
            {
                var (field, wire) = r.Key();
                switch (field)
                {
                    case 1: layer.Name = r.String(); break;
                    case 2: featMsgs.Add(ReadFeature(r.Sub())); break;
                    case 3: keys.Add(r.String()); break;
                    case 4: values.Add(ReadValue(r.Sub())); break;
                    case 5: layer.Extent = (uint)r.Varint(); break;
                    default: r.Skip(wire); break;
                }
            }

            foreach (var fm in featMsgs)
            {
                var feat = new MvtFeature { Id = fm.id, Type = (MvtGeomType)fm.type };
                // Tags are consumed as key-index/value-index pairs; a trailing odd index is
                // ignored, and a pair pointing past either table is skipped. A repeated key keeps
                // its last value.
                for (int i = 0; i + 1 < fm.tags.Count; i += 2)
                {
                    int ki = (int)fm.tags[i], vi = (int)fm.tags[i + 1];
                    if (ki < keys.Count && vi < values.Count)
                        feat.Tags[keys[ki]] = values[vi];
                }
                DecodeGeometry(fm.geom, feat);
                layer.Features.Add(feat);
            }
            return layer;
        }

        static (ulong id, int type, List<uint> tags, List<uint> geom) ReadFeature(Pb r)
        {
            ulong id = 0;
            int type = 0;
            var tags = new List<uint>();
            var geom = new List<uint>();
            while (r.More)
            {
                var (field, wire) = r.Key();
                switch (field)
                {
                    case 1: id = r.Varint(); break;
                    // Packed appends each occurrence in order, so a field split over several
                    // packed or single entries is concatenated.
                    case 2: r.Packed(tags, wire); break;
                    case 3: type = (int)r.Varint(); break;
                    case 4: r.Packed(geom, wire); break;
                    default: r.Skip(wire); break;
                }
            }
            return (id, type, tags, geom);
        }

        static object ReadValue(Pb r)
        {
            object value = null;
            while (r.More)
            {
                var (field, wire) = r.Key();
                switch (field)
                {
                    case 1: value = r.String(); break;
                    case 2: value = r.Float(); break;
                    case 3: value = r.Double(); break;
                    case 4: value = (long)r.Varint(); break;   // int_value
                    case 5: value = r.Varint(); break;         // uint_value
                    case 6: // sint_value
                        ulong z = r.Varint();
                        // Zigzag decode: z=3 gives 1 XOR all-ones, which is -2, and z=2 gives 1.
                        value = (long)((z >> 1) ^ (ulong)-(long)(z & 1));
                        break;
                    // If several value fields are present, the last one read wins.
                    case 7: value = r.Varint() != 0; break;    // bool_value
                    default: r.Skip(wire); break;
                }
            }
            return value;
        }

        /// <summary>Command-stream decoding: MoveTo/LineTo/ClosePath.</summary>
        static void DecodeGeometry(List<uint> g, MvtFeature feat)
        {
            // The cursor carries over between commands and paths because each delta is relative to
            // the previous point of the whole feature.
            int x = 0, y = 0, i = 0;
            List<MvtPoint> cur = null;
            while (i < g.Count)
            {
                uint cmd = g[i++];
                // The low three bits are the command and the rest is the repeat count, so 9 is one
                // MoveTo and 18 is two LineTo steps.
                uint id = cmd & 0x7, count = cmd >> 3;
                // ClosePath has no parameters, so nothing is consumed after it.
                if (id == 7) continue; // ClosePath (ring is closed implicitly)
                // Stops when fewer than two parameters remain.
                for (uint c = 0; c < count && i + 1 < g.Count; c++)
                {
                    x += ZigZag(g[i++]);
                    y += ZigZag(g[i++]);
                    if (id == 1) // MoveTo starts a new path
                    {
                        // For points, every MoveTo coordinate goes into one shared list; for lines
                        // and polygons each MoveTo opens a new path.
                        if (feat.Type != MvtGeomType.Point || cur == null)
                        {
                            cur = new List<MvtPoint>();
                            feat.Rings.Add(cur);
                        }
                    }
                    // Any command other than 7 appends here; before the first MoveTo the cursor
                    // still moves, but no point is stored.
                    cur?.Add(new MvtPoint(x, y));
                }
            }
        }

        /// <summary>
        /// 32-bit zigzag: 5 gives 2 XOR -1, which is -3.
        /// </summary>
        static int ZigZag(uint n) => (int)(n >> 1) ^ -(int)(n & 1);

        /// <summary>Minimal protobuf wire-format cursor (nested-message substreams).</summary>
        sealed class Pb
        {
            /// <summary>
            /// The array is shared by every nested cursor; _end bounds this cursor's view of it.
            /// </summary>
            readonly byte[] _b;
            int _pos;
            readonly int _end;

            public Pb(byte[] b, int start, int end) { _b = b; _pos = start; _end = end; }

            public bool More => _pos < _end;

            public ulong Varint()
            {
                ulong result = 0;
                int shift = 0;
                while (true)
                {
                    if (_pos >= _end) throw new InvalidDataException("truncated varint");
                    byte b = _b[_pos++];
                    result |= (ulong)(b & 0x7f) << shift;
                    if ((b & 0x80) == 0) break;
                    shift += 7;
                    // Allows at most ten bytes, since shift goes 0, 7, … 63 and the next step
                    // exceeds 63.
                    if (shift > 63) throw new InvalidDataException("varint too long");
                }
                return result;
            }

            public (int field, int wire) Key()
            {
                // The field number is in the upper bits and the wire type in the low three.
                ulong k = Varint();
                return ((int)(k >> 3), (int)(k & 0x7));
            }

            int Length()
            {
                ulong len = Varint();
                // The comparison is done in ulong before the cast, so a huge length cannot wrap
                // into a negative int.
                if (len > (ulong)(_end - _pos))
                    throw new InvalidDataException("length out of range");
                return (int)len;
            }

            void Need(int n)
            {
                if (_end - _pos < n) throw new InvalidDataException("truncated field");
            }

            /// <summary>A length-delimited field as a nested cursor.</summary>
            public Pb Sub()
            {
                int len = Length();
                // The child reads its own range while the parent jumps straight past it, so
                // reading the child never moves the parent.
                var sub = new Pb(_b, _pos, _pos + len);
                _pos += len;
                return sub;
            }

            public string String()
            {
                int len = Length();
                string s = Encoding.UTF8.GetString(_b, _pos, len);
                _pos += len;
                return s;
            }

            public float Float() { Need(4); float f = BitConverter.ToSingle(_b, _pos); _pos += 4; return f; }
            public double Double() { Need(8); double d = BitConverter.ToDouble(_b, _pos); _pos += 8; return d; }

            /// <summary>A repeated int field that may be packed (wire 2) or single (wire 0).</summary>
            public void Packed(List<uint> list, int wire)
            {
                if (wire == 2)
                {
                    int len = Length();
                    // Reads varints until the packed run's end.
                    int end = _pos + len;
                    while (_pos < end) list.Add((uint)Varint());
                }
                else list.Add((uint)Varint());
            }

            public void Skip(int wire)
            {
                // Wire types 3 and 4 (groups) and unknown types throw rather than being skipped.
                switch (wire)
                {
                    case 0: Varint(); break;
                    case 1: Need(8); _pos += 8; break;
                    case 2: _pos += Length(); break;
                    case 5: Need(4); _pos += 4; break;
                    default: throw new InvalidDataException("unknown wire type " + wire);
                }
            }
        }
    }
}
