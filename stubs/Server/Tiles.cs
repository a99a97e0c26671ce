// Stands in for OpenFreeMap (tiles.openfreemap.org): the planet TileJSON and OpenMapTiles vector tiles encoded on request from data/world.
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;

namespace StubServer
{
    public static class Tiles
    {
        const string Host = "tiles.openfreemap.org";

        public static void Map(WebApplication app)
        {
            string build = World.Built.ToString("yyyyMMdd_HHmmss") + "_pt";
            app.MapGet("/planet", (HttpContext ctx) => Results.Json(new
            {
                tilejson = "3.0.0", name = "planet", minzoom = 0, maxzoom = 14,
                tiles = new[] { $"https://{ctx.Request.Host.Host}/planet/{build}/{{z}}/{{x}}/{{y}}.pbf" },
            })).RequireHost(Host);
            // Any build answers from the same data; a tile with nothing in it is sea (404).
            app.MapGet("/planet/{build}/{z:int}/{x:int}/{y:int}.pbf", (int z, int x, int y) =>
                World.Encode(z, x, y, OpenMapTiles(z)) is byte[] b ? Results.Bytes(b, "application/x-protobuf") : Results.NotFound())
                .RequireHost(Host);
        }

        /// <summary>
        /// The data set in the OpenMapTiles schema: country borders at every zoom, the rest from zoom 12.
        /// Buildings give their house numbers as points of "housenumber"; named roads repeat in "transportation_name".
        /// </summary>
        static IEnumerable<(string, Geometry, IAttributesTable)> OpenMapTiles(int z)
        {
            foreach (var f in World.Features)
            {
                string layer = World.Layer(f);
                if (layer == "barrier" || z < (layer == "boundary" ? 0 : 12)) continue;
                if (layer == "building")
                {
                    if (World.Get(f, "housenumber") is string nr)
                        yield return ("housenumber", f.Geometry.InteriorPoint, new AttributesTable { { "housenumber", nr } });
                    yield return (layer, f.Geometry, World.Copy(f, "tile_layer", "name", "housenumber", "bbr", "year", "levels", "roof"));
                    continue;
                }
                if (layer == "transportation" && f.Geometry is LineString && World.Get(f, "name") != null)
                {
                    yield return ("transportation_name", f.Geometry, World.Copy(f, "tile_layer", "surface", "layer"));
                    yield return (layer, f.Geometry, World.Copy(f, "tile_layer", "name"));
                    continue;
                }
                yield return (layer, f.Geometry, World.Copy(f, "tile_layer"));
            }
        }
    }
}
