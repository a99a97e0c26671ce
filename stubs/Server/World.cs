// Stands in for the map data behind the tile services: the small GeoJSON world under data/world, clipped and encoded as vector tiles.
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using NetTopologySuite.IO.VectorTiles;
using NetTopologySuite.IO.VectorTiles.Mapbox;

namespace StubServer
{
    public static class World
    {
        static string Dir => Path.Combine(Server.DataDir, "world");

        /// <summary>Every feature of data/world/*.geojson; "tile_layer" names the layer it belongs to.</summary>
        public static readonly List<IFeature> Features = Directory.GetFiles(Dir, "*.geojson").Order()
            .SelectMany(f => new GeoJsonReader().Read<FeatureCollection>(File.ReadAllText(f))).ToList();

        /// <summary>When the data set last changed: names the tile build and the archive release.</summary>
        public static readonly DateTime Built = Directory.GetFiles(Dir, "*.geojson").Max(File.GetLastWriteTimeUtc);

        static readonly GeometryFactory Factory = new();

        public static string Layer(IFeature f) => Get(f, "tile_layer") as string;
        public static object Get(IFeature f, string key) => f.Attributes.Exists(key) ? f.Attributes[key] : null;

        /// <summary>The feature's attributes less the given keys.</summary>
        public static AttributesTable Copy(IFeature f, params string[] skip)
        {
            var a = new AttributesTable();
            foreach (var k in f.Attributes.GetNames()) if (!skip.Contains(k)) a.Add(k, f.Attributes[k]);
            return a;
        }

        /// <summary>A tile's bounds in degrees (x lon, y lat).</summary>
        public static Envelope Bounds(int z, int x, int y)
        {
            double n = 1 << z;
            return new Envelope(x / n * 360 - 180, (x + 1) / n * 360 - 180, Lat((y + 1) / n), Lat(y / n));
        }

        static double Lat(double t) => Math.Atan(Math.Sinh(Math.PI * (1 - 2 * t))) * 180 / Math.PI;

        /// <summary>The tiles of zoom z that an envelope touches.</summary>
        public static IEnumerable<(int X, int Y)> Cover(Envelope e, int z)
        {
            double n = 1 << z;
            int Tx(double lon) => (int)Math.Floor((lon + 180) / 360 * n);
            int Ty(double lat) => (int)Math.Floor((1 - Math.Log(Math.Tan(lat * Math.PI / 180) + 1 / Math.Cos(lat * Math.PI / 180)) / Math.PI) / 2 * n);
            for (int x = Tx(e.MinX); x <= Tx(e.MaxX); x++)
                for (int y = Ty(e.MaxY); y <= Ty(e.MinY); y++) yield return (x, y);
        }

        /// <summary>
        /// One Mapbox vector tile (extent 4096) of the features that reach tile z/x/y: lines and areas
        /// clipped to the tile and a small buffer, points kept inside the tile. Null when nothing is left.
        /// </summary>
        public static byte[] Encode(int z, int x, int y, IEnumerable<(string Layer, Geometry Geom, IAttributesTable Attrs)> features)
        {
            var tileBox = Bounds(z, x, y);
            var clip = new Envelope(tileBox);
            clip.ExpandBy(tileBox.Width / 64, tileBox.Height / 64);
            var box = Factory.ToGeometry(clip);
            var tile = new VectorTile { TileId = new NetTopologySuite.IO.VectorTiles.Tiles.Tile(x, y, z).Id };
            foreach (var (name, g, a) in features)
            {
                if (!g.EnvelopeInternal.Intersects(clip)) continue;
                var part = g is Point p ? (tileBox.Contains(p.Coordinate) ? g : null) : Keep(g.Intersection(box), g.Dimension);
                if (part == null) continue;
                var layer = tile.Layers.FirstOrDefault(l => l.Name == name);
                if (layer == null) tile.Layers.Add(layer = new Layer { Name = name });
                layer.Features.Add(new Feature(part, a));
            }
            if (tile.Layers.Count == 0) return null;
            using var ms = new MemoryStream();
            tile.Write(ms, extent: 4096, minLinealExtent: 1, minPolygonalExtent: 1);
            return ms.ToArray();
        }

        /// <summary>The parts of a clipped geometry of the source's own dimension (a clip can leave stray points or edges).</summary>
        static Geometry Keep(Geometry g, Dimension d)
        {
            var parts = Enumerable.Range(0, g.NumGeometries).Select(g.GetGeometryN).Where(p => p.Dimension == d && !p.IsEmpty).ToArray();
            return parts.Length == 0 ? null : Factory.BuildGeometry(parts);
        }
    }
}
