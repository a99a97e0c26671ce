/*
 * Holds the travel data: a fixed table of destinations, each opening at a minimum level, and the
 * transit hubs found in one map tile. Find looks a destination up by id and falls back to the
 * first entry. HubsFromTile filters the tile's poi layer down to stations, subway stops and ferry
 * terminals. It keeps at most one per kind and name and converts each point to scene metres
 * through the given LocalFrame.
 */
using System;
using System.Collections.Generic;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;

namespace TelroRix.Shared.Game
{
    /// <summary>
    /// A station, subway stop or ferry terminal read from a map tile.
    /// </summary>
    public sealed class TravelHub
    {
        public string Name;
        /// <summary>
        /// Set from the tile feature's class and subclass in HubsFromTile.
        /// </summary>
        public HubKind Kind;
        /// <summary>The scene's metres.</summary>
        public double East;
        /// <summary>
        /// Metres north, paired with East; both come from LocalFrame.TilePointToLocal.
        /// </summary>
        public double North;
    }

    /// <summary>
    /// A place the player can travel to, open from a given level.
    /// </summary>
    public sealed class Destination
    {
        /// <summary>
        /// Key used by Find and compared with ordinal equality, so case must match; the table's
        /// keys are all lowercase.
        /// </summary>
        public string Id;
        public string Name;
        public string Country;
        /// <summary>
        /// Latitude and longitude in decimal degrees. West longitudes are negative, as for
        /// Edinburgh and Lisbon.
        /// </summary>
        public double Lat;
        public double Lon;
        /// <summary>
        /// Runs from 0 to 4 in the table, the same range as the level index LevelRules.FromScore
        /// returns.
        /// </summary>
        public int MinLevel;
        /// <summary>Where the player arrives at the destination.</summary>
        public string Arrival;

        public Destination(string id, string name, string country, double lat, double lon,
            int minLevel, string arrival)
        {
            Id = id;
            Name = name;
            Country = country;
            Lat = lat;
            Lon = lon;
            MinLevel = minLevel;
            Arrival = arrival;
        }
    }

    public static class Travel
    {
        /// <summary>
        /// Every destination, with its coordinates and the level it opens at.
        /// </summary>
        public static readonly Destination[] All =
        {
            new Destination("stockholm", "Stockholm – Gamla stan", "Sverige", 59.32505, 18.07070, 0,
                "Stortorget"),
            new Destination("norrtalje", "Norrtälje", "Sverige", 59.75800, 18.70400, 0,
                "Norrtälje busstation"),
            new Destination("uppsala", "Uppsala", "Sverige", 59.85810, 17.64540, 1,
                "Uppsala centralstation"),
            new Destination("visby", "Visby", "Sverige", 57.64000, 18.28700, 1,
                "Visby hamn"),
            new Destination("goteborg", "Göteborg", "Sverige", 57.70880, 11.97370, 1,
                "Göteborgs centralstation"),
            new Destination("kalmar", "Kalmar", "Sverige", 56.66110, 16.36410, 1,
                "Kalmar centralstation"),
            new Destination("kobenhavn", "Köpenhamn", "Danmark", 55.67260, 12.56460, 2,
                "Københavns Hovedbanegård"),
            new Destination("oslo", "Oslo", "Norge", 59.91090, 10.75270, 2,
                "Oslo S"),
            new Destination("helsinki", "Helsingfors", "Finland", 60.17100, 24.94140, 2,
                "Helsingfors centralstation"),
            new Destination("tallinn", "Tallinn", "Estland", 59.43900, 24.75000, 2,
                "Tallinns gamla stad"),
            new Destination("riga", "Riga", "Lettland", 56.94680, 24.10560, 2,
                "Rigas centralstation"),
            new Destination("berlin", "Berlin", "Tyskland", 52.52080, 13.40950, 3,
                "Alexanderplatz"),
            new Destination("lubeck", "Lübeck", "Tyskland", 53.86600, 10.68700, 3,
                "Lübeck Hauptbahnhof"),
            new Destination("amsterdam", "Amsterdam", "Nederländerna", 52.37890, 4.90000, 3,
                "Amsterdam Centraal"),
            new Destination("brugge", "Brygge", "Belgien", 51.20850, 3.22470, 3,
                "Markt"),
            new Destination("praha", "Prag", "Tjeckien", 50.08700, 14.42100, 3,
                "Staroměstské náměstí"),
            new Destination("krakow", "Kraków", "Polen", 50.06170, 19.93730, 3,
                "Rynek Główny"),
            new Destination("wien", "Wien", "Österrike", 48.20850, 16.37210, 3,
                "Stephansplatz"),
            new Destination("edinburgh", "Edinburgh", "Storbritannien", 55.95200, -3.18900, 3,
                "Waverley"),
            new Destination("paris", "Paris", "Frankrike", 48.85300, 2.34990, 4,
                "Île de la Cité"),
            new Destination("roma", "Rom", "Italien", 41.89580, 12.48220, 4,
                "Piazza Venezia"),
            new Destination("barcelona", "Barcelona", "Spanien", 41.38360, 2.17640, 4,
                "Barri Gòtic"),
            new Destination("lisboa", "Lissabon", "Portugal", 38.71040, -9.13750, 4,
                "Baixa"),
            new Destination("athina", "Aten", "Grekland", 37.97150, 23.72570, 4,
                "Monastiraki"),
        };

        /// <summary>The radius of a travel hub, in metres.</summary>
        public const double HubRadius = 25.0;

        /// <summary>How many discoveries make one ticket.</summary>
        public const int DiscoveriesPerTicket = 5;

        public static Destination Find(string id)
        {
            // The first entry whose id matches exactly wins.
            foreach (var d in All) if (d.Id == id) return d;
            // An unknown or null id falls back to the first entry, Stockholm, so callers never
            // receive null.
            return All[0];
        }

        /// <summary>
        /// Stations, subway stops and ferry terminals in a tile's poi layer: one entry per kind
        /// and name, at the feature's first point, skipping points outside the tile.
        /// </summary>
        public static List<TravelHub> HubsFromTile(Dictionary<string, MvtLayer> layers,
            LocalFrame frame, int z, int x, int y)
        {
            var hubs = new List<TravelHub>();

            MvtLayer layer;
            // A tile without a poi layer yields an empty list, not null.
            if (!layers.TryGetValue("poi", out layer)) return hubs;

            var seen = new HashSet<string>();
            foreach (MvtFeature f in layer.Features)
            {
                // Only point features with at least one coordinate can become hubs; the first
                // point of the first ring is used below.
                if (f.Type != MvtGeomType.Point || f.Rings.Count == 0 || f.Rings[0].Count == 0) continue;

                string cls = f.GetString("class");
                string subclass = f.GetString("subclass");
                string name = f.GetString("name");

                HubKind kind;
                // A railway station or halt is a Station and a railway subway is a Subway. Any
                // ferry_terminal is a Ferry, whatever its subclass; every other class is skipped.
                if (cls == "railway" && (subclass == "station" || subclass == "halt"))
                    kind = HubKind.Station;
                else if (cls == "railway" && subclass == "subway")
                    kind = HubKind.Subway;
                else if (cls == "ferry_terminal")
                    kind = HubKind.Ferry;
                else
                    continue;

                // Unnamed hubs are dropped before deduplication, so they never take a key.
                if (string.IsNullOrEmpty(name)) continue;

                // The key joins the kind's name with the hub name. One stop tagged as both station
                // and subway gives two hubs, while repeated features of one kind and name give at
                // most one.
                if (!seen.Add(kind + name)) continue;

                MvtPoint p = f.Rings[0][0];
                // Tile coordinates run from 0 to the layer extent inclusive; points in the buffer
                // around the tile are dropped.
                if (p.X < 0 || p.Y < 0 || p.X > layer.Extent || p.Y > layer.Extent) continue;

                // Converts the tile point to scene metres from the tile's zoom and position and
                // the layer extent.
                var (east, north) = frame.TilePointToLocal(z, x, y, p.X, p.Y, layer.Extent);
                hubs.Add(new TravelHub { Name = name, Kind = kind, East = east, North = north });
            }

            return hubs;
        }
    }
}
