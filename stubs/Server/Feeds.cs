// Stands in for the music library's online data feeds (Open-Meteo, SMHI sea level, OpenSky, GBFS, elprisetjustnu, NOAA SWPC/GML, USGS, wheretheiss, Nevada GPS, ERA5, NSIDC, Climate Clock, Energy-Charts, Elexon, Digitraffic trains and roads), computed from the request's place and time and data/feeds-online/*.tsv.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace StubServer
{
    public static class Feeds
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly TimeZoneInfo Sweden = TimeZoneInfo.FindSystemTimeZoneById("Europe/Stockholm"), Finland = TimeZoneInfo.FindSystemTimeZoneById("Europe/Helsinki");
        const string Gbfs = "gbfs.example";

        static List<string[]> Rows(string file) =>
            File.ReadLines(Path.Combine(Server.DataDir, "feeds-online", file)).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t')).ToList();

        static readonly List<string[]> Series = Rows("series.tsv"), Sea = Rows("sea.tsv"), Bikes = Rows("bikes.tsv"), Quakes = Rows("quakes.tsv"), Gps = Rows("gps.tsv"),
            Power = Rows("power.tsv"), Clock = Rows("clock.tsv"), Grid = Rows("grid.tsv"), Pollen = Rows("pollen.tsv"), Trains = Rows("trains.tsv"), Tms = Rows("tms.tsv");

        static double D(string s) => Backend.D(s);
        static string F(double v, int decimals) => Math.Round(v, decimals).ToString(Inv);
        static double Hours(DateTime t) => t.Ticks / (double)TimeSpan.TicksPerHour;
        static long Unix(DateTime t) => new DateTimeOffset(t, TimeSpan.Zero).ToUnixTimeSeconds();
        static string Iso(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv);
        static IResult Text(string s, string type = "text/plain") => Results.Text(s, type + "; charset=utf-8");
        static JsonArray Arr<T>(IEnumerable<T> xs) => new(xs.Select(x => (JsonNode)JsonValue.Create(x)).ToArray());
        static JsonArray Arr(IEnumerable<JsonNode> xs) => new(xs.ToArray());

        /// <summary>-1..1, the same for the same k.</summary>
        static double Noise(long k)
        {
            ulong h = (ulong)k * 0x9E3779B97F4A7C15UL; h ^= h >> 29; h *= 0xBF58476D1CE4E5B9UL; h ^= h >> 32;
            return h % 20001 / 10000.0 - 1;
        }

        /// <summary>The sun's height in degrees at a place and UTC time.</summary>
        static double Sun(double lat, double lon, DateTime t)
        {
            double dec = 23.44 * Math.Sin(2 * Math.PI * (t.DayOfYear - 81) / 365.0) * Math.PI / 180, ha = (t.TimeOfDay.TotalHours + lon / 15 - 12) * 15 * Math.PI / 180, la = lat * Math.PI / 180;
            return Math.Asin(Math.Sin(la) * Math.Sin(dec) + Math.Cos(la) * Math.Cos(dec) * Math.Cos(ha)) * 180 / Math.PI;
        }

        /// <summary>A series of series.tsv on a UTC day.</summary>
        static double Value(string name, DateTime day)
        {
            var r = Series.First(r => r[0] == name);
            double years = (day - new DateTime(2024, 1, 1)).TotalDays / 365.25;
            return D(r[1]) + D(r[2]) * years + D(r[3]) * Math.Cos(2 * Math.PI * (day.DayOfYear - D(r[4])) / 365.25) + D(r[5]) * Noise(day.Ticks / TimeSpan.TicksPerDay + name.Length * 7919);
        }

        /// <summary>The days of a series' file: n days up to its latest (today less its lateness).</summary>
        static IEnumerable<DateTime> Days(string name, int n)
        {
            var last = DateTime.UtcNow.Date.AddDays(-int.Parse(Series.First(r => r[0] == name)[6]));
            return Enumerable.Range(0, n).Select(i => last.AddDays(i - n + 1));
        }

        public static void Map(WebApplication app)
        {
            // Open-Meteo: places by name from towns.tsv; the weather at the point, from the forecast stand-in's hour; air and pollen from the sun and season.
            app.MapGet("/v1/search", (string name, int? count) => Backend.Json(new JsonObject
            {
                ["results"] = Arr(Backend.Towns.Where(t => t.Name.Contains(name ?? "", StringComparison.OrdinalIgnoreCase)).Take(count ?? 10).Select(t => (JsonNode)new JsonObject
                {
                    // Every result here carries country code SE and the Stockholm time zone,
                    // because only towns.tsv is searched; the real Open-Meteo geocoding API
                    // searches places worldwide and gives each its own country and time zone.
                    ["name"] = t.Name, ["admin1"] = t.County, ["country_code"] = "SE", ["latitude"] = t.La, ["longitude"] = t.Lo, ["timezone"] = "Europe/Stockholm",
                })),
            })).RequireHost("geocoding-api.open-meteo.com");

            // This stub has no current parameter and always returns the same fixed set of current
            // fields. The real Open-Meteo forecast API returns a current block only for the
            // variables named in its current parameter.
            app.MapGet("/v1/forecast", (double latitude, double longitude) =>
            {
                var now = DateTime.UtcNow;
                var d = Outside.Forecast(latitude, longitude, now)["timeSeries"][0]["data"];
                double w = Math.Sin(Hours(now) / 7 + latitude + longitude), wind = (double)d["wind_speed"];
                return Backend.Json(new JsonObject
                {
                    ["latitude"] = latitude, ["longitude"] = longitude,
                    ["current"] = new JsonObject
                    {
                        ["time"] = now.ToString("yyyy-MM-ddTHH:mm", Inv), ["temperature_2m"] = (double)d["air_temperature"], ["relative_humidity_2m"] = Math.Round(72 + 20 * w),
                        ["precipitation"] = (double)d["precipitation_amount_mean"], ["cloud_cover"] = (int)d["cloud_area_fraction"] * 100 / 8,
                        ["surface_pressure"] = Math.Round(1012 - 12 * w, 1), ["wind_speed_10m"] = wind, ["wind_direction_10m"] = (int)d["wind_from_direction"],
                        ["wind_gusts_10m"] = Math.Round(wind * (1.4 + 0.3 * (w + 1)), 1),
                    },
                });
            }).RequireHost("api.open-meteo.com");

            app.MapGet("/v1/air-quality", (double latitude, double longitude, string current) =>
            {
                var now = DateTime.UtcNow;
                double sun = Math.Max(0, Sun(latitude, longitude, now)), w = Math.Sin(Hours(now) / 11 + latitude * 2 + longitude);
                double? Of(string n)
                {
                    if (Pollen.FirstOrDefault(p => p[0] == n) is { } p)
                        return latitude < D(p[4]) || latitude > D(p[5]) ? 0 : Math.Round(D(p[3]) * Math.Exp(-Math.Pow((now.DayOfYear - D(p[1])) / D(p[2]), 2)) * (0.4 + sun / 60), 1);
                    return n switch
                    {
                        "european_aqi" => Math.Round(30 + 15 * w + sun / 3), "pm2_5" => Math.Round(8 + 6 * w, 1), "ozone" => Math.Round(50 + sun * 1.2 + 10 * w, 1),
                        "uv_index" => Math.Round(sun > 0 ? 11 * Math.Pow(Math.Sin(sun * Math.PI / 180), 2) : 0, 2), _ => null,
                    };
                }
                var c = new JsonObject { ["time"] = now.ToString("yyyy-MM-ddTHH:00", Inv) };
                foreach (var n in (current ?? "").Split(',')) if (Of(n) is { } v) c[n] = v;
                return Backend.Json(new JsonObject { ["latitude"] = latitude, ["longitude"] = longitude, ["current"] = c });
            }).RequireHost("air-quality-api.open-meteo.com");

            // SMHI: the gauges of sea.tsv, and a gauge's last day hour by hour: wind surge over days and a small tide.
            app.MapGet("/api/version/1.0/parameter/6.json", () => Backend.Json(new JsonObject
            {
                ["key"] = "6", ["title"] = "Havsvattenstånd",
                ["station"] = Arr(Sea.Select(s => (JsonNode)new JsonObject { ["key"] = s[0], ["name"] = s[1], ["latitude"] = D(s[2]), ["longitude"] = D(s[3]), ["active"] = s[4] == "true" })),
            })).RequireHost("opendata-download-ocobs.smhi.se");
            app.MapGet("/api/version/1.0/parameter/6/station/{key}/period/latest-day/data.json", (string key) =>
            {
                if (Sea.FirstOrDefault(s => s[0] == key) is not { } s) return Results.NotFound();
                var hour = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour);
                var v = Enumerable.Range(0, 24).Select(i => hour.AddHours(i - 23)).Select(t => (JsonNode)new JsonObject
                {
                    ["date"] = Unix(t) * 1000, ["value"] = Math.Round(D(s[5]) + 18 * Math.Sin(Hours(t) / 20 + int.Parse(key)) + 4 * Math.Sin(2 * Math.PI * Hours(t) / 12.42)), ["quality"] = "G",
                });
                return Backend.Json(new JsonObject { ["station"] = new JsonObject { ["key"] = key, ["name"] = s[1] }, ["value"] = Arr(v) });
            }).RequireHost("opendata-download-ocobs.smhi.se");

            // OpenSky: the aircraft of the adsb.lol stand-in inside the box.
            app.MapGet("/api/states/all", (double lamin, double lomin, double lamax, double lomax) =>
            {
                // All four box bounds are required here, so a request without them fails to bind.
                // The real OpenSky states endpoint makes the box optional and, without it, returns
                // every aircraft it tracks.
                double la = (lamin + lamax) / 2, lo = (lomin + lomax) / 2;
                var ac = Traffic.Planes(la, lo, Backend.Meters(la, lo, lamax, lomax) / 1852)["ac"].AsArray()
                    .Where(a => (double)a["lat"] is var y && y >= lamin && y <= lamax && (double)a["lon"] is var x && x >= lomin && x <= lomax);
                // Each state's origin country is fixed to Sweden, and its time position and last
                // contact are both set to now. The real OpenSky feed derives the country from the
                // aircraft's transponder address and reports when each was last heard.
                return Backend.Json(new JsonObject
                {
                    ["time"] = Unix(DateTime.UtcNow),
                    ["states"] = Arr(ac.Select(a => (JsonNode)new JsonArray((string)a["hex"], (string)a["flight"], "Sweden", Unix(DateTime.UtcNow), Unix(DateTime.UtcNow), (double)a["lon"], (double)a["lat"],
                        Math.Round((int)a["alt_baro"] * 0.3048, 1), false, Math.Round((double)a["gs"] * 0.5144, 1), (double)a["track"], 0, null, Math.Round((int)a["alt_geom"] * 0.3048, 1), null, false, 0))),
                });
            }).RequireHost("opensky-network.org");

            // GBFS: the systems list, then each system's feeds; free bikes at a station rise and fall over minutes.
            app.MapGet("/MobilityData/gbfs/master/systems.csv", () => Text("Country Code,Name,Location,System ID,URL,Auto-Discovery URL,Supported Versions,Authentication Info URL,Authentication Type\n"
                + string.Concat(Bikes.DistinctBy(b => b[0]).Select(b => $"{b[3]},{b[1]},\"{b[2]}, {b[3]}\",{b[0]},https://{Gbfs}/{b[0]},https://{Gbfs}/{b[0]}/gbfs.json,2.3,,\n")), "text/csv"))
               .RequireHost("raw.githubusercontent.com");
            app.MapGet("/{id}/{feed}.json", (string id, string feed) =>
            {
                var st = Bikes.Where(b => b[0] == id).ToList();
                if (st.Count == 0) return Results.NotFound();
                long minute = Unix(DateTime.UtcNow) / 60;
                int Free(string[] b) => (int)Math.Round(int.Parse(b[8]) * (0.5 + 0.45 * Math.Sin(minute / 7.0 + int.Parse(b[4]))));
                JsonNode data = feed switch
                {
                    "gbfs" => new JsonObject { ["en"] = new JsonObject { ["feeds"] = Arr(new[] { "system_information", "station_information", "station_status" }.Select(n => (JsonNode)new JsonObject { ["name"] = n, ["url"] = $"https://{Gbfs}/{id}/{n}.json" })) } },
                    "system_information" => new JsonObject { ["system_id"] = id, ["name"] = st[0][1], ["language"] = "en", ["timezone"] = "Europe/Stockholm" },
                    "station_information" => new JsonObject { ["stations"] = Arr(st.Select(b => (JsonNode)new JsonObject { ["station_id"] = b[4], ["name"] = b[5], ["lat"] = D(b[6]), ["lon"] = D(b[7]), ["capacity"] = int.Parse(b[8]) })) },
                    "station_status" => new JsonObject
                    {
                        ["stations"] = Arr(st.Select(b => (JsonNode)new JsonObject
                        {
                            ["station_id"] = b[4], ["num_bikes_available"] = Free(b), ["num_docks_available"] = int.Parse(b[8]) - Free(b), ["is_installed"] = true, ["is_renting"] = true, ["is_returning"] = true, ["last_reported"] = minute * 60,
                        })),
                    },
                    _ => null,
                };
                return data == null ? Results.NotFound() : Backend.Json(new JsonObject { ["last_updated"] = minute * 60, ["ttl"] = 60, ["version"] = "2.3", ["data"] = data });
            }).RequireHost(Gbfs);

            // elprisetjustnu.se: the day's 96 quarter-hour prices of an area, dearest in the morning and the evening.
            app.MapGet("/api/v1/prices/{year}/{file}", (int year, string file) =>
            {
                var m = System.Text.RegularExpressions.Regex.Match(file, @"^(\d\d)-(\d\d)_(SE\d)\.json$");
                if (!m.Success || Power.FirstOrDefault(p => p[0] == m.Groups[3].Value) is not { } area) return Results.NotFound();
                var day = new DateTime(year, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
                double mean = D(area[1]) * (1 + 0.3 * Noise(day.Ticks / TimeSpan.TicksPerDay));
                var slots = Enumerable.Range(0, 96).Select(i =>
                {
                    var t = day.AddMinutes(15 * i); double h = i / 4.0;
                    var off = Sweden.GetUtcOffset(t);
                    double sek = Math.Max(0.01, mean * (1 + D(area[2]) * (Math.Exp(-Math.Pow((h - 8) / 2, 2)) + Math.Exp(-Math.Pow((h - 18) / 2.5, 2)) - 0.45)));
                    return (JsonNode)new JsonObject
                    {
                        // The exchange rate is fixed at 11.2 for every day here, whereas the real
                        // elprisetjustnu.se EXR field follows the rate of the day asked for.
                        ["SEK_per_kWh"] = Math.Round(sek, 5), ["EUR_per_kWh"] = Math.Round(sek / 11.2, 5), ["EXR"] = 11.2,
                        ["time_start"] = new DateTimeOffset(t, off).ToString("yyyy-MM-ddTHH:mm:sszzz", Inv), ["time_end"] = new DateTimeOffset(t.AddMinutes(15), off).ToString("yyyy-MM-ddTHH:mm:sszzz", Inv),
                    };
                });
                return Backend.Json(Arr(slots));
            }).RequireHost("www.elprisetjustnu.se");

            // NOAA SWPC: Kp over the last hour, the solar wind and its field now, all slow waves over days.
            static double Kp(DateTime t) => Math.Clamp(2.3 + 2.2 * Math.Sin(Hours(t) / 17) + 1.2 * Math.Sin(Hours(t) / 3.1), 0, 9);
            app.MapGet("/json/planetary_k_index_1m.json", () =>
            {
                var min = DateTime.UtcNow.AddSeconds(-DateTime.UtcNow.Second);
                return Backend.Json(Arr(Enumerable.Range(0, 60).Select(i => min.AddMinutes(i - 59)).Select(t => (JsonNode)new JsonObject
                {
                    ["time_tag"] = t.ToString("yyyy-MM-ddTHH:mm:ss", Inv), ["kp_index"] = (int)Kp(t), ["estimated_kp"] = Math.Round(Kp(t), 2), ["kp"] = $"{(int)Kp(t)}M",
                })));
            }).RequireHost("services.swpc.noaa.gov");
            app.MapGet("/products/summary/{file}", (string file) =>
            {
                double h = Hours(DateTime.UtcNow);
                var o = new JsonObject { ["time_tag"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", Inv) };
                if (file == "solar-wind-speed.json") o["proton_speed"] = Math.Round(420 + 60 * Kp(DateTime.UtcNow) / 3 + 40 * Math.Sin(h / 5));
                else if (file == "solar-wind-mag-field.json") { o["bt"] = Math.Round(5 + Kp(DateTime.UtcNow), 1); o["bz_gsm"] = Math.Round(-Kp(DateTime.UtcNow) * 1.5 + 3 * Math.Sin(h * 1.7), 1); }
                else return Results.NotFound();
                return Backend.Json(new JsonArray(o));
            }).RequireHost("services.swpc.noaa.gov");

            // USGS: one quake each 40 minutes, its place from quakes.tsv and its magnitude mostly small, the last day's of at least the feed's magnitude.
            app.MapGet("/earthquakes/feed/v1.0/summary/{file}", (string file) =>
            {
                // Only the two past-day magnitude feeds are served, and every other file name
                // gives 404. The real USGS summary feeds also offer other magnitude levels and the
                // past hour, week and month.
                if (!new[] { "2.5_day.geojson", "4.5_day.geojson" }.Contains(file)) return Results.NotFound();
                double min = D(file[..3]);
                long now = Unix(DateTime.UtcNow), slot = now / 2400;
                var f = Enumerable.Range(0, 37).Select(j => slot - j).Select(k =>
                {
                    var q = Quakes[(int)((Noise(k) + 1) / 2 * (Quakes.Count - 1) + 0.5)];
                    double u = (Noise(k * 31) + 1) / 2, mag = Math.Round(2.5 + (D(q[4]) - 2.5) * u * u, 1);
                    long t = k * 2400 + (long)((Noise(k * 17) + 1) * 1200);
                    return (k, q, mag, t);
                }).Where(x => x.mag >= min && x.t <= now && x.t > now - 86400).Select(x => (JsonNode)new JsonObject
                {
                    ["type"] = "Feature", ["id"] = "sx" + x.k,
                    ["properties"] = new JsonObject { ["mag"] = x.mag, ["place"] = x.q[0], ["time"] = x.t * 1000, ["updated"] = x.t * 1000, ["type"] = "earthquake", ["title"] = $"M {x.mag.ToString(Inv)} - {x.q[0]}" },
                    ["geometry"] = new JsonObject { ["type"] = "Point", ["coordinates"] = new JsonArray(Math.Round(D(x.q[2]) + Noise(x.k * 5) * 0.3, 3), Math.Round(D(x.q[1]) + Noise(x.k * 7) * 0.3, 3), D(x.q[3])) },
                });
                return Backend.Json(new JsonObject { ["type"] = "FeatureCollection", ["metadata"] = new JsonObject { ["generated"] = now * 1000, ["title"] = $"USGS Magnitude {file[..3]}+ Earthquakes, Past Day" }, ["features"] = Arr(f) });
            }).RequireHost("earthquake.usgs.gov");

            // wheretheiss.at: a circular orbit of 51.6° under a turning earth.
            app.MapGet("/v1/satellites/{id}", (int id) =>
            {
                // As on the real wheretheiss.at service, only satellite 25544 is known.
                if (id != 25544) return Results.NotFound();
                var now = DateTime.UtcNow; double min = (now - new DateTime(2024, 1, 1)).TotalMinutes, ph = 2 * Math.PI * min / 92.68, inc = 51.64 * Math.PI / 180;
                double lat = Math.Asin(Math.Sin(inc) * Math.Sin(ph)) * 180 / Math.PI, lon = Math.Atan2(Math.Cos(inc) * Math.Sin(ph), Math.Cos(ph)) * 180 / Math.PI - 360 * min / 1436.07;
                lon = ((lon % 360) + 540) % 360 - 180;
                // Altitude and velocity are fixed values here, and the reply lacks the footprint
                // and solar-position fields the real wheretheiss.at service sends. The real
                // service also reports altitude and velocity changing along the orbit.
                return Backend.Json(new JsonObject
                {
                    ["name"] = "iss", ["id"] = 25544, ["latitude"] = Math.Round(lat, 6), ["longitude"] = Math.Round(lon, 6), ["altitude"] = 420.5, ["velocity"] = 27580.0,
                    ["visibility"] = Sun(lat, lon, now) > -20 ? "daylight" : "eclipsed", ["timestamp"] = Unix(now), ["units"] = "kilometers",
                });
            }).RequireHost("api.wheretheiss.at");

            // Nevada Geodetic Lab: the stations of gps.tsv, each with data up to two weeks ago, and its daily positions drifting at its velocity.
            app.MapGet("/NGLStationPages/DataHoldings.txt", () =>
            {
                var end = DateTime.UtcNow.Date.AddDays(-14);
                return Text("Sta Lat(deg) Long(deg) Hgt(m) X(m) Y(m) Z(m) Dtbeg Dtend Dtmod NumSol StaOrigName\n" + string.Concat(Gps.Select(g =>
                {
                    double la = D(g[1]) * Math.PI / 180, lo = D(g[2]) * Math.PI / 180, r = 6371000 + D(g[3]);
                    var beg = DateTime.Parse(g[4], Inv);
                    return $"{g[0]} {g[1]} {g[2]} {g[3]} {F(r * Math.Cos(la) * Math.Cos(lo), 3)} {F(r * Math.Cos(la) * Math.Sin(lo), 3)} {F(r * Math.Sin(la), 3)} {beg:yyyy-MM-dd} {end:yyyy-MM-dd} {end:yyyy-MM-dd} {(end - beg).Days} {g[0]}\n";
                })));
            }).RequireHost("geodesy.unr.edu");
            app.MapGet("/gps_timeseries/IGS20/tenv3/IGS20/{file}", (string file) =>
            {
                if (Gps.FirstOrDefault(g => g[0] + ".tenv3" == file) is not { } g) return Results.NotFound();
                var end = DateTime.UtcNow.Date.AddDays(-14); var beg = new DateTime(Math.Max(DateTime.Parse(g[4], Inv).Ticks, end.AddDays(-2000).Ticks));
                var sb = new StringBuilder("site YYMMMDD yyyy.yyyy __MJD week d reflon _e0(m) __east(m) ____n0(m) _north(m) u0(m) ____up(m) _ant(m) sig_e(m) sig_n(m) sig_u(m) __corr_en __corr_eu __corr_nu\n");
                for (var day = beg; day <= end; day = day.AddDays(1))
                {
                    double t = day.Year + (day.DayOfYear - 0.5) / (DateTime.IsLeapYear(day.Year) ? 366 : 365), y = t - 2000; long n = day.Ticks / TimeSpan.TicksPerDay;
                    double e = D(g[5]) / 1000 * y + 0.001 * Noise(n), no = D(g[6]) / 1000 * y + 0.001 * Noise(n * 3), u = D(g[3]) + D(g[7]) / 1000 * y + 0.003 * Math.Sin(2 * Math.PI * t) + 0.003 * Noise(n * 5);
                    int gw = (day - new DateTime(1980, 1, 6)).Days;
                    sb.Append($"{g[0]} {day.ToString("yyMMMdd", Inv).ToUpperInvariant()} {t.ToString("0.0000", Inv)} {(day - new DateTime(1858, 11, 17)).Days} {gw / 7} {gw % 7} {g[2]} {F(Math.Floor(e), 0)} {F(e - Math.Floor(e), 6)} {F(Math.Floor(no), 0)} {F(no - Math.Floor(no), 6)} {F(Math.Floor(u), 0)} {F(u - Math.Floor(u), 6)} 0.0000 0.00080 0.00090 0.00350 0.0200 -0.0100 0.0300\n");
                }
                // The library asks for the file's end only (Range: bytes=-n).
                return Results.Bytes(Encoding.UTF8.GetBytes(sb.ToString()), "text/plain", enableRangeProcessing: true);
            }).RequireHost("geodesy.unr.edu");

            // NOAA GML: CO₂ daily at Mauna Loa for two years, methane monthly; both from series.tsv.
            app.MapGet("/webdata/ccgg/trends/{gas}/{file}", (string gas, string file) =>
            {
                if (gas == "co2" && file == "co2_daily_mlo.csv")
                    return Text("# Daily averages of CO2 at Mauna Loa (stand-in)\n# year,month,day,decimal,value\n"
                        + string.Concat(Days("co2", 760).Select(d => $"{d:yyyy,MM,dd},{(d.Year + d.DayOfYear / 365.25).ToString("0.0000", Inv)},{F(Value("co2", d), 2)}\n")), "text/csv");
                if (gas == "ch4" && file == "ch4_mm_gl.csv")
                    return Text("# Globally averaged marine surface monthly mean methane (stand-in)\nyear,month,decimal,average,average_unc,trend,trend_unc\n"
                        + string.Concat(Days("ch4", 760).Where(d => d.Day == 15).Select(d => $"{d.Year},{d.Month},{(d.Year + (d.Month - 0.5) / 12).ToString("0.000", Inv)},{F(Value("ch4", d), 2)},0.9,{F(Value("ch4", d) - 10 * Math.Cos(2 * Math.PI * (d.DayOfYear - 300) / 365.25), 2)},0.7\n")), "text/csv");
                return Results.NotFound();
            }).RequireHost("gml.noaa.gov");

            // Copernicus Climate Pulse: the climatology and the anomaly against 1991–2020, a row a day.
            app.MapGet("/data/climatepulse/data/series/{file}", (string file) =>
            {
                string s = file switch { "era5_daily_series_2t_global.csv" => "2t", "era5_daily_series_sst_60S-60N_ocean.csv" => "sst", _ => null };
                if (s == null) return Results.NotFound();
                return Text("# ERA5 daily series (stand-in)\ndate,clim_91-20,ano_91-20,status\n"
                    + string.Concat(Days(s + "-ano", 760).Select(d => $"{d:yyyy-MM-dd},{F(Value(s + "-clim", d), 3)},{F(Value(s + "-ano", d), 3)},preliminary\n")), "text/csv");
            }).RequireHost("sites.ecmwf.int");

            // NSIDC Sea Ice Index: daily extent (the normal plus the gap) and the 1981–2010 normal by day of year.
            app.MapGet("/NOAA/G02135/{hemi}/daily/data/{file}", (string hemi, string file) =>
            {
                string h = hemi == "north" ? "N" : hemi == "south" ? "S" : null;
                if (h == null) return Results.NotFound();
                if (file == $"{h}_seaice_extent_daily_v4.0.csv")
                    return Text("Year, Month, Day,     Extent,    Missing, Source Data\nYYYY,    MM,  DD, 10^6 sq km, 10^6 sq km, Source data product web sites\n"
                        + string.Concat(Days($"ice-{h}-gap", 400).Select(d => $"{d:yyyy},    {d:MM},  {d:dd},     {(Value($"ice-{h}", d) + Value($"ice-{h}-gap", d)).ToString("0.000", Inv)},      0.000, ['stand-in']\n")), "text/csv");
                if (file == $"{h}_seaice_extent_climatology_1981-2010_v4.0.csv")
                    return Text("DOY, Average Extent, Std Deviation,     10th,       25th,       50th,       75th,       90th\n" + string.Concat(Enumerable.Range(1, 366).Select(doy =>
                    {
                        double v = Value($"ice-{h}", new DateTime(2024, 1, 1).AddDays(doy - 1));
                        return $"{doy}, {F(v, 3)}, 0.350, {F(v - 0.45, 3)}, {F(v - 0.22, 3)}, {F(v, 3)}, {F(v + 0.22, 3)}, {F(v + 0.45, 3)}\n";
                    })), "text/csv");
                return Results.NotFound();
            }).RequireHost("noaadata.apps.nsidc.org");

            // Climate Clock: the deadline and the renewables of clock.tsv; a new headline every six hours, in turn.
            app.MapGet("/v2/clock.json", () =>
            {
                var row = (string k) => Clock.First(c => c[0] == k);
                var news = Clock.Where(c => c[0] == "news").ToList();
                long slot = Unix(DateTime.UtcNow) / 21600;
                var feed = Enumerable.Range(0, news.Count).Select(i => (n: news[(int)((slot - i) % news.Count)], at: DateTimeOffset.FromUnixTimeSeconds((slot - i) * 21600)))
                    .Select(x => (JsonNode)new JsonObject { ["date"] = x.at.ToString("yyyy-MM-ddTHH:mm:sszzz", Inv), ["headline"] = x.n[1], ["source"] = x.n[2], ["link"] = x.n[3] });
                return Backend.Json(new JsonObject
                {
                    ["status"] = "success",
                    ["data"] = new JsonObject
                    {
                        ["modules"] = new JsonObject
                        {
                            ["carbon_deadline_1"] = new JsonObject { ["type"] = "timer", ["flavor"] = "deadline", ["timestamp"] = row("deadline")[1] },
                            ["renewables_1"] = new JsonObject { ["type"] = "value", ["flavor"] = "lifeline", ["initial"] = D(row("renewables")[1]), ["timestamp"] = row("renewables")[2], ["rate"] = D(row("renewables")[3]), ["unit_labels"] = new JsonArray("%") },
                            ["newsfeed_1"] = new JsonObject { ["type"] = "newsfeed", ["flavor"] = "lifeline", ["newsfeed"] = Arr(feed) },
                        },
                    },
                });
            }).RequireHost("api.climateclock.world");

            // Energy-Charts: a country's power by kind every 15 minutes of the day of three hours ago, until then; the grid frequency each second.
            app.MapGet("/public_power", (string country) =>
            {
                // A missing country fails to bind here, while the real Energy-Charts public_power
                // endpoint falls back to Germany.
                if (Grid.FirstOrDefault(g => g[0] == country) is not { } g) return Results.NotFound();
                var until = DateTime.UtcNow.AddHours(-3);
                var times = Enumerable.Range(0, 96).Select(i => until.Date.AddMinutes(15 * i)).Where(t => t <= until).ToList();
                double Load(DateTime t) => D(g[1]) * (0.85 + 0.15 * Math.Sin(Math.PI * (t.TimeOfDay.TotalHours - 5) / 12));
                double WindOn(DateTime t) => D(g[2]) * (0.55 + 0.4 * Math.Sin(Hours(t) / 13));
                double WindOff(DateTime t) => D(g[3]) * (0.55 + 0.4 * Math.Sin(Hours(t) / 11 + 1));
                // Every country's solar output here follows the sun at one fixed point, 50°N 10°E,
                // rather than the country's own measured production.
                double Solar(DateTime t) => D(g[4]) * Math.Max(0, Math.Sin(Sun(50, 10, t) * Math.PI / 180));
                double Renew(DateTime t) => WindOn(t) + WindOff(t) + Solar(t) + D(g[5]) + D(g[6]);
                double Fossil(DateTime t) => Math.Max(0, Load(t) - Renew(t) - D(g[7]));
                (string, Func<DateTime, double>)[] kinds =
                [
                    ("Load", Load), ("Wind onshore", WindOn), ("Wind offshore", WindOff), ("Solar", Solar), ("Hydro Run-of-River", _ => D(g[5])), ("Biomass", _ => D(g[6])),
                    ("Nuclear", _ => D(g[7])), ("Fossil gas", t => Fossil(t) * 0.5), ("Fossil hard coal", t => Fossil(t) * 0.2), ("Fossil brown coal / lignite", t => Fossil(t) * 0.3),
                    ("Renewable share of load", t => Math.Min(100, 100 * Renew(t) / Load(t))),
                ];
                return Backend.Json(new JsonObject
                {
                    ["unix_seconds"] = Arr(times.Select(Unix)),
                    ["production_types"] = Arr(kinds.Select(k => (JsonNode)new JsonObject { ["name"] = k.Item1, ["data"] = Arr(times.Select(t => Math.Round(k.Item2(t), 1))) })),
                });
            }).RequireHost("api.energy-charts.info");
            static double Hz(long s, int grid) => Math.Round(50 + 0.03 * Math.Sin(s / 37.0 + grid) + 0.015 * Math.Sin(s / 7.3) + 0.004 * Noise(s * 13 + grid), 4);
            // The region only enters the series through its name length, so regions whose names
            // are equally long get the same values. The real Energy-Charts frequency endpoint
            // returns measured values for the region named.
            app.MapGet("/frequency", (string region, long start, long end) => Backend.Json(new JsonObject
            {
                ["unix_seconds"] = Arr(Enumerable.Range(0, (int)Math.Clamp(end - start + 1, 0, 3600)).Select(i => start + i)),
                ["data"] = Arr(Enumerable.Range(0, (int)Math.Clamp(end - start + 1, 0, 3600)).Select(i => Hz(start + i, region.Length))),
            })).RequireHost("api.energy-charts.info");

            // Elexon: Britain's frequency every 15 seconds between from and to.
            app.MapGet("/bmrs/api/v1/system/frequency", (HttpRequest q) =>
            {
                long from = Unix(DateTime.Parse(q.Query["from"], Inv, DateTimeStyles.AdjustToUniversal)), to = Unix(DateTime.Parse(q.Query["to"], Inv, DateTimeStyles.AdjustToUniversal));
                var rows = Enumerable.Range(0, (int)Math.Clamp((to - from) / 15 + 1, 0, 960)).Select(i => (from / 15 + i) * 15).Where(s => s >= from && s <= to)
                    .Select(s => (JsonNode)new JsonObject { ["measurementTime"] = Iso(DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime), ["frequency"] = Math.Round(Hz(s, 99) * 1.5 - 25, 3) });
                return Backend.Json(new JsonObject { ["data"] = Arr(rows) });
            }).RequireHost("data.elexon.co.uk");

            // Digitraffic: the trains of trains.tsv, each stopping and running over minutes; the road stations of tms.tsv, busiest at the rush hours.
            app.MapGet("/api/v1/train-locations/latest", () =>
            {
                var now = DateTime.UtcNow;
                return Backend.Json(Arr(Trains.Select(t => (JsonNode)new JsonObject
                {
                    // The departure date is always today and the accuracy is fixed at 10. The real
                    // Digitraffic feed reports each train's own departure date and position
                    // accuracy.
                    ["trainNumber"] = int.Parse(t[0]), ["departureDate"] = now.ToString("yyyy-MM-dd", Inv), ["timestamp"] = Iso(now),
                    ["location"] = new JsonObject { ["type"] = "Point", ["coordinates"] = new JsonArray(D(t[2]), D(t[1])) },
                    ["speed"] = (int)Math.Round(D(t[3]) * Math.Clamp(1.3 * Math.Sin(Hours(now) * 9 + int.Parse(t[0])), 0, 1)), ["accuracy"] = 10,
                })));
            }).RequireHost("rata.digitraffic.fi");
            app.MapGet("/api/tms/v1/stations/data", () =>
            {
                var now = DateTime.UtcNow; double h = TimeZoneInfo.ConvertTimeFromUtc(now, Finland).TimeOfDay.TotalHours;
                double busy = 0.08 + Math.Exp(-Math.Pow((h - 8) / 1.5, 2)) + Math.Exp(-Math.Pow((h - 16.5) / 2, 2)) + 0.4 * Math.Exp(-Math.Pow((h - 12) / 4, 2));
                return Backend.Json(new JsonObject
                {
                    ["dataUpdatedTime"] = Iso(now),
                    ["stations"] = Arr(Tms.Select(s =>
                    {
                        double vph = D(s[4]) * busy;
                        JsonNode V(string name, double v, string unit) => new JsonObject { ["stationId"] = int.Parse(s[0]), ["name"] = name, ["value"] = Math.Round(v), ["unit"] = unit, ["measuredTime"] = Iso(now) };
                        return (JsonNode)new JsonObject
                        {
                            ["id"] = int.Parse(s[0]), ["dataUpdatedTime"] = Iso(now),
                            ["sensorValues"] = new JsonArray(V("OHITUKSET_5MIN_LIUKUVA_SUUNTA1", vph * 0.52, "kpl/h"), V("OHITUKSET_5MIN_LIUKUVA_SUUNTA2", vph * 0.48, "kpl/h"),
                                V("KESKINOPEUS_5MIN_LIUKUVA_SUUNTA1_VVAPAAS1", 104 - 30 * vph / D(s[4]), "***"), V("KESKINOPEUS_5MIN_LIUKUVA_SUUNTA2_VVAPAAS1", 102 - 25 * vph / D(s[4]), "***")),
                        };
                    })),
                });
            }).RequireHost("tie.digitraffic.fi");
        }
    }
}
