// Stands in for Overture Maps' tile bucket on S3: the ListObjectsV2 listing and PMTiles v3 archives (buildings, transportation, base) built from data/world, read by byte ranges.
using System.Text;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;

namespace StubServer
{
    public static class Overture
    {
        const string Host = "overturemaps-extras-us-west-2.s3.us-west-2.amazonaws.com";

        public static void Map(WebApplication app)
        {
            string release = World.Built.ToString("yyyy-MM-dd") + ".0";
            var objects = new Dictionary<string, byte[]>
            {
                [$"tiles/{release}/buildings.pmtiles"] = Archive("buildings", 14, Buildings()),
                [$"tiles/{release}/transportation.pmtiles"] = Archive("transportation", 14, Segments()),
                [$"tiles/{release}/base.pmtiles"] = Archive("base", 13, Barriers()),
            };
            // The listing ignores list-type, max-keys, continuation-token, start-after and
            // encoding-type, and it always answers IsTruncated false. S3 instead returns at most
            // max-keys entries per page and continues with a token.
            app.MapGet("/", (HttpContext ctx) => List(objects, ctx.Request.Query["prefix"].ToString(), ctx.Request.Query["delimiter"].ToString()))
                .RequireHost(Host);
            app.MapGet("/{**key}", (string key) => objects.TryGetValue(key, out var b)
                ? Results.Bytes(b, "application/vnd.pmtiles", enableRangeProcessing: true) : Results.NotFound()).RequireHost(Host);
        }

        /// <summary>ListObjectsV2: the keys under prefix, rolled up at the delimiter into common prefixes.</summary>
        static IResult List(Dictionary<string, byte[]> objects, string prefix, string delimiter)
        {
            var keys = objects.Keys.Where(k => k.StartsWith(prefix)).Order().ToList();
            var common = new SortedSet<string>();
            var sb = new StringBuilder();
            foreach (var k in keys)
            {
                int at = delimiter == "" ? -1 : k.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal);
                if (at >= 0) common.Add(k[..(at + delimiter.Length)]);
                else sb.Append($"<Contents><Key>{k}</Key><LastModified>{World.Built:yyyy-MM-ddTHH:mm:ss.000Z}</LastModified><Size>{objects[k].Length}</Size><StorageClass>STANDARD</StorageClass></Contents>");
            }
            foreach (var c in common) sb.Append($"<CommonPrefixes><Prefix>{c}</Prefix></CommonPrefixes>");
            // KeyCount counts every key under the prefix, including those rolled into
            // CommonPrefixes, and MaxKeys is fixed at 1000. S3 counts the Contents and
            // CommonPrefixes entries it actually returns and echoes the max-keys that was asked
            // for.
            return Results.Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ListBucketResult xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\">" +
                $"<Name>overturemaps-extras-us-west-2</Name><Prefix>{prefix}</Prefix><KeyCount>{keys.Count}</KeyCount><MaxKeys>1000</MaxKeys>" +
                (delimiter == "" ? "" : $"<Delimiter>{delimiter}</Delimiter>") + $"<IsTruncated>false</IsTruncated>{sb}</ListBucketResult>", "application/xml");
        }

        static IEnumerable<IFeature> Of(string layer) => World.Features.Where(f => World.Layer(f) == layer);

        static AttributesTable Attrs(IFeature f, params (string Key, object Value)[] pairs)
        {
            var a = new AttributesTable { { "id", World.Get(f, "id") } };
            foreach (var (k, v) in pairs) if (v != null) a.Add(k, v);
            return a;
        }

        /// <summary>Buildings theme, layer "building".</summary>
        static List<(string, Geometry, IAttributesTable)> Buildings() => Of("building").Select(f => ("building", f.Geometry, (IAttributesTable)Attrs(f,
            ("height", World.Get(f, "render_height")), ("num_floors", World.Get(f, "levels")), ("roof_shape", World.Get(f, "roof")),
            ("facade_color", World.Get(f, "colour")), ("@name", World.Get(f, "name"))))).ToList();

        /// <summary>Transportation theme, layer "segment": the roads and paths, with Overture's classes.</summary>
        static List<(string, Geometry, IAttributesTable)> Segments() => Of("transportation").Where(f => f.Geometry is LineString)
            .Select(f => (f, cls: (World.Get(f, "subclass") as string) == "pedestrian" ? "pedestrian" : World.Get(f, "class") switch
            {
                "minor" => "residential",
                "path" => World.Get(f, "subclass") as string ?? "path",
                "rail" or "transit" or "ferry" => null,
                var c => c as string,
            }))
            .Where(s => s.cls != null)
            .Select(s => ("segment", s.f.Geometry, (IAttributesTable)Attrs(s.f, ("subtype", "road"), ("class", s.cls), ("road_surface", World.Get(s.f, "surface")),
                ("road_flags", World.Get(s.f, "brunnel") is "bridge" ? "[\"is_bridge\"]" : World.Get(s.f, "brunnel") is "tunnel" ? "[\"is_tunnel\"]" : null),
                ("level_rules", World.Get(s.f, "layer")), ("@name", World.Get(s.f, "name"))))).ToList();

        /// <summary>Base theme, layer "infrastructure": fences, walls and hedges.</summary>
        static List<(string, Geometry, IAttributesTable)> Barriers() => Of("barrier").Select(f => ("infrastructure", f.Geometry,
            (IAttributesTable)Attrs(f, ("subtype", "barrier"), ("class", World.Get(f, "class")), ("height", World.Get(f, "height"))))).ToList();

        /// <summary>
        /// A PMTiles v3 archive of every zoom-z tile the features reach: 127-byte header, root directory
        /// (uncompressed, one entry per tile), metadata, then the tiles (plain MVT), ordered by tile id.
        /// </summary>
        static byte[] Archive(string name, int z, List<(string, Geometry, IAttributesTable)> features)
        {
            var tiles = new SortedDictionary<ulong, byte[]>();
            foreach (var (_, g, _) in features)
                foreach (var (x, y) in World.Cover(g.EnvelopeInternal, z))
                    if (!tiles.ContainsKey(TileId(z, x, y)) && World.Encode(z, x, y, features) is byte[] b) tiles[TileId(z, x, y)] = b;
            var dir = new List<byte>();
            Varint(dir, (ulong)tiles.Count);
            ulong last = 0, offset = 0;
            foreach (var id in tiles.Keys) { Varint(dir, id - last); last = id; }
            foreach (var _ in tiles) Varint(dir, 1);
            foreach (var t in tiles.Values) Varint(dir, (ulong)t.Length);
            foreach (var t in tiles.Values) { Varint(dir, offset + 1); offset += (ulong)t.Length; }
            var layers = features.Select(f => f.Item1).Distinct().Select(l => $"{{\"id\":\"{l}\",\"fields\":{{}}}}");
            byte[] meta = Encoding.UTF8.GetBytes($"{{\"name\":\"{name}\",\"vector_layers\":[{string.Join(",", layers)}]}}");
            var env = new Envelope();
            foreach (var (_, g, _) in features) env.ExpandToInclude(g.EnvelopeInternal);

            var h = new BinaryWriter(new MemoryStream());
            ulong rootLen = (ulong)dir.Count, metaOff = 127 + rootLen, dataOff = metaOff + (ulong)meta.Length;
            h.Write("PMTiles"u8); h.Write((byte)3);
            foreach (ulong v in new ulong[] { 127, rootLen, metaOff, (ulong)meta.Length, dataOff, 0UL, dataOff, offset,
                         (ulong)tiles.Count, (ulong)tiles.Count, (ulong)tiles.Count }) h.Write(v);
            h.Write(new byte[] { 1, 1, 1, 1, (byte)z, (byte)z }); // clustered, no internal/tile compression, MVT, zooms
            foreach (double d in new[] { env.MinX, env.MinY, env.MaxX, env.MaxY }) h.Write((int)(d * 1e7));
            h.Write((byte)z); h.Write((int)(env.Centre.X * 1e7)); h.Write((int)(env.Centre.Y * 1e7));
            h.Write(dir.ToArray()); h.Write(meta);
            foreach (var t in tiles.Values) h.Write(t);
            return ((MemoryStream)h.BaseStream).ToArray();
        }

        static void Varint(List<byte> o, ulong v)
        {
            for (; v >= 0x80; v >>= 7) o.Add((byte)(v | 0x80));
            o.Add((byte)v);
        }

        /// <summary>PMTiles tile id: the tiles of all lower zooms, then the position along the Hilbert curve.</summary>
        static ulong TileId(int z, int x, int y)
        {
            ulong id = ((1UL << 2 * z) - 1) / 3;
            for (int s = (1 << z) / 2; s > 0; s /= 2)
            {
                int rx = (x & s) > 0 ? 1 : 0, ry = (y & s) > 0 ? 1 : 0;
                id += (ulong)s * (ulong)s * (ulong)((3 * rx) ^ ry);
                if (ry == 0)
                {
                    if (rx == 1) { x = s - 1 - x; y = s - 1 - y; }
                    (x, y) = (y, x);
                }
            }
            return id;
        }
    }
}
