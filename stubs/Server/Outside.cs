// Stands in for the outside APIs the game calls itself: Nominatim place search over the data set's towns and places, and SMHI's point forecast computed from position and time.
using System.Globalization;
using System.Text.Json.Nodes;

namespace StubServer
{
    public static class Outside
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/search", (string q, int? limit) => Backend.Json(Search(q ?? "", limit ?? 10))).RequireHost("nominatim.openstreetmap.org");
            app.MapGet("/api/category/snow1g/version/1/geotype/point/lon/{lon}/lat/{lat}/data.json", (string lon, string lat) =>
                Backend.Json(Forecast(Backend.D(lat), Backend.D(lon), DateTime.UtcNow))).RequireHost("opendata-download-metfcst.smhi.se");
        }

        /// <summary>Towns, then places, whose name holds the text; names starting with it first.</summary>
        static JsonArray Search(string q, int limit)
        {
            q = q.Trim();
            var inv = CultureInfo.InvariantCulture;
            string Full(string name, Backend.Town t) => string.Join(", ", new[] { name, t?.Name, t?.County, "Sverige" }.Where(s => s != null).Distinct());
            var hits = Backend.Towns.Select(t => (t.Name, Full: Full(t.Name, t), t.La, t.Lo))
                .Concat(Backend.Places.Select(p => (p.Name, Full: Full(p.Name, Backend.NearestTown(p.La, p.Lo)), p.La, p.Lo)))
                .Where(h => q.Length > 0 && h.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                .OrderBy(h => h.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1);
            return new JsonArray(hits.Take(limit).Select(h => (JsonNode)new JsonObject
            {
                ["display_name"] = h.Full, ["lat"] = h.La.ToString(inv), ["lon"] = h.Lo.ToString(inv),
            }).ToArray());
        }

        /// <summary>
        /// 24 hourly values from the current hour: temperature from latitude, season and hour of day; clouds, rain and wind
        /// from a slow wave over position and time, so the same place and hour always give the same weather.
        /// </summary>
        internal static JsonObject Forecast(double lat, double lon, DateTime now)
        {
            var t0 = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
            var series = new JsonArray();
            for (int i = 0; i < 24; i++)
            {
                var t = t0.AddHours(i);
                double season = -Math.Cos(2 * Math.PI * (t.DayOfYear - 15) / 365.0);            // -1 mid-January, +1 mid-July
                double local = t.Hour + lon / 15.0;
                double temp = 37.6 - 0.5 * lat + 10 * season + 3 * Math.Cos(2 * Math.PI * (local - 15) / 24);
                double wave = Math.Sin(t.Ticks / TimeSpan.TicksPerHour / 9.0 + lat * 3 + lon * 2);   // -1..1, changes over hours
                int clouds = (int)Math.Round(4 + 4 * wave);
                double rain = clouds >= 7 ? Math.Round((wave - 0.5) * 2, 1) : 0;
                int ptype = rain <= 0 ? 0 : temp < 0 ? 1 : temp < 2 ? 2 : 3;
                series.Add(new JsonObject
                {
                    ["time"] = t.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                    ["data"] = new JsonObject
                    {
                        ["air_temperature"] = Math.Round(temp, 1), ["cloud_area_fraction"] = clouds, ["precipitation_amount_mean"] = rain,
                        ["predominant_precipitation_type_at_surface"] = ptype, ["visibility_in_air"] = rain > 0 ? 8.0 : 30.0,
                        ["wind_speed"] = Math.Round(4 + 3 * Math.Cos(wave * 2), 1), ["wind_from_direction"] = (int)(225 + 90 * wave + 360) % 360,
                    },
                });
            }
            string made = t0.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            return new JsonObject { ["createdTime"] = made, ["referenceTime"] = made, ["timeSeries"] = series };
        }
    }
}
