/*
 * Tracks bike-share availability around a place using GBFS feeds. On the first fetch for a place
 * it loads a systems list (cached for a day and shared by all instances), probes up to 16 systems
 * in the place's country, and keeps one: most free bikes within the radius, ties going to the
 * nearer system. Later fetches reuse that system's feeds, either station information plus status
 * (summing available bikes at chosen stations) or a free-floating vehicle list. Moved turns the
 * count of changes between reads into a per-minute rate and a hit counter that Values drains one
 * step per call. A new place key clears the per-place state.
 */
using System.Text;
using System.Text.Json;

namespace QuaneTo.Core.Online;

public sealed class BikesSource : OnlineSource
{
   /// <summary>
   /// Static, so every instance waits on the same gate before reading or refreshing _systems and
   /// _systemsAt.
   /// </summary>
   static readonly SemaphoreSlim _systemsLock = new(1, 1);
   List<Station> _near = [];
   Feeds? _feeds;
   string? _placeKey;
   /// <summary>
   /// _nearest of -1 means unknown, and Lines then omits it; _hits is held at 30 or below.
   /// </summary>
   int _free, _capacity, _maxFree, _nearest = -1, _hits;
   DateTime _last;
   /// <summary>
   /// -1 until the first Moved call; HasData reads it.
   /// </summary>
   double _moves = -1;
   static List<Sys>? _systems;
   static DateTime _systemsAt;
   Sys? _system;

   public override string Prefix => "Bikes";
   public override string Name => "Bike share";
   public override string Group => "Movement";
   public override string Provider => _system is null ? "GBFS bike share" : "GBFS · " + _system.Name;
   public override TimeSpan FetchEvery => TimeSpan.FromMinutes(1);
   public override string WhyThisOften => "bike systems update about once a minute";

   public override bool HasData => _moves >= 0;

   /// <summary>
   /// _free, _capacity, _nearest and _last are not touched here.
   /// </summary>
   public override void Reset() { _system = null; _feeds = null; _placeKey = null; _near = []; _moves = -1; _maxFree = 0; _hits = 0; }

   static async Task<List<Sys>> SystemsAsync(HttpClient http, CancellationToken ct)
   {
      await _systemsLock.WaitAsync(ct);
      try
      {
         // A cached list younger than one day is returned without downloading.
         if (_systems is not null && DateTime.UtcNow - _systemsAt < TimeSpan.FromDays(1)) return _systems;
         string csv = await PortableShims.GetStringAsync(http, "https://raw.githubusercontent.com/MobilityData/gbfs/master/systems.csv", ct);
         List<Sys> systems = [];
         // Skip(1) drops the header row; trimming '\r' below lets CRLF files parse like LF files.
         foreach (string line in csv.Split('\n').Skip(1))
         {
            var f = Csv(line.TrimEnd('\r'));
            // Keeps rows with at least six fields and a non-empty field 5, which becomes the
            // discovery URL, and drops rows whose field 8 is non-empty.
            if (f.Count >= 6 && f[5] != "" && !(f.Count > 8 && f[8] != ""))
            systems.Add(new(f[1], f[2], f[0].ToUpperInvariant(), f[5]));
         }
         _systemsAt = DateTime.UtcNow;
         return _systems = systems;
      }
      finally { _systemsLock.Release(); }
   }

   /// <summary>
   /// Splits one CSV row: commas outside quotes end a field, a doubled quote inside quotes is a
   /// literal quote, and fields are trimmed. For a,"b,""c""",d the result is a, then b,"c", then d.
   /// </summary>
   static List<string> Csv(string line)
   {
      List<string> f = []; StringBuilder sb = new(); bool q = false;
      for (int i = 0; i < line.Length; i++)
      {
         char c = line[i];
         if (q)
         {
            if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
            else if (c == '"') q = false;
            else sb.Append(c);
         }
         else if (c == '"') q = true;
         else if (c == ',') { f.Add(sb.ToString().Trim()); sb.Clear(); }
         else sb.Append(c);
      }
      // The last field is added after the loop, so an empty line yields a single empty field.
      f.Add(sb.ToString().Trim());
      return f;
   }

   sealed record Sys(string Name, string City, string Country, string Url);

   public override async Task FetchAsync(HttpClient http, GeoPlace p, CancellationToken ct)
   {
      if (_placeKey != p.Key) { Reset(); _placeKey = p.Key; }
      // FindAsync can leave _feeds null, in which case this fetch changes nothing.
      if (_feeds is null) await FindAsync(http, p, ct);
      Feeds? feeds = _feeds;
      if (feeds is null) return;
      double r = Settings.BikeRadiusKm;
      int free, capacity, nearest;
      if (feeds.Info is not null && feeds.Status is not null)
      {
         // Stations are picked once per place: those within the radius, or the five nearest
         // overall if fewer than three are inside it.
         if (_near.Count == 0)
         {
            var all = await StationsAsync(http, feeds, p, ct);
            _near = all.Where(s => s.Km <= r).ToList();
            if (_near.Count < 3) _near = all.OrderBy(s => s.Km).Take(5).ToList();
         }
         using JsonDocument st = await GetJsonAsync(http, feeds.Status, ct);
         // Duplicate station ids in the information feed would make ToDictionary throw here.
         var byId = _near.ToDictionary(s => s.Id);
         int moves = 0;
         foreach (var x in st.RootElement.GetProperty("data").GetProperty("stations").EnumerateArray())
         {
            if (!byId.TryGetValue(x.GetProperty("station_id").ToString(), out Station? s)) continue;
            // Prefers num_vehicles_available and falls back to num_bikes_available; the cast
            // truncates.
            int n = (int)(x.TryGetProperty("num_vehicles_available", out _) ? D(x, "num_vehicles_available") : D(x, "num_bikes_available"));
            // Free starts at -1, so the first read adds no moves. Afterwards each station's
            // absolute change counts, e.g. 4→2 at one and 1→3 at another gives 4.
            if (s.Free >= 0) moves += Math.Abs(n - s.Free);
            s.Free = n;
            // Only when the information feed gave no positive capacity: bikes plus free docks
            // stand in.
            if (s.Capacity <= 0) s.Capacity = n + (int)D(x, "num_docks_available");
         }
         // Stations absent from the status feed still hold -1 and count as 0.
         free = _near.Sum(s => Math.Max(0, s.Free));
         capacity = _near.Sum(s => s.Capacity);
         // A capacity not above the free count is treated as unknown, so Values falls back to
         // _maxFree.
         if (capacity <= free) capacity = 0;
         // -1 if the list is empty or the nearest station never appeared in a status read.
         nearest = PortableShims.MinBy(_near, s => s.Km)?.Free ?? -1;
         Moved(moves);
      }
      else
      {
         // Reached with feeds lacking Info or Status; FindAsync keeps such feeds only when a
         // free-vehicle URL was present.
         List<double> km = await FreeBikesAsync(http, feeds.Free!, p, ct);
         free = km.Count(k => k <= r);
         capacity = 0;
         // Here "nearest" is the count of bikes within 0.3 km.
         nearest = km.Count(k => k <= 0.3);
         // Vehicles are not tracked individually, so moves is the net change in the count within
         // the radius between reads.
         Moved(_moves >= 0 || _free > 0 ? Math.Abs(free - _free) : 0);
      }
      _free = free;
      _capacity = capacity;
      _nearest = nearest;
      // Peak free count since the last Reset, used as the in-use denominator when capacity is
      // unknown.
      _maxFree = Math.Max(_maxFree, free);
   }

   /// <summary>Picks the system for the place: the one with the most free bikes within the radius, then the nearest.</summary>
   async Task FindAsync(HttpClient http, GeoPlace p, CancellationToken ct)
   {
      // Text before any '(' in the place name, e.g. "Lyon (Rhône)" gives "Lyon".
      string city = p.Name.Split('(')[0].Trim();
      // The name filters are case-insensitive substring tests, so any name containing "car" is
      // dropped.
      List<Sys> national = (await SystemsAsync(http, ct)).Where(s => s.Country == p.CountryCode && !s.Name.Contains("Getaround", StringComparison.OrdinalIgnoreCase) && !s.Name.Contains("car", StringComparison.OrdinalIgnoreCase)).ToList();
      // Systems naming the city in City or Name come first, then up to 12 others, capped at 16. An
      // empty city matches every system.
      var ranked = national.Where(s => s.City.Contains(city, StringComparison.OrdinalIgnoreCase) || s.Name.Contains(city, StringComparison.OrdinalIgnoreCase))
         .Concat(national.Where(s => !s.City.Contains(city, StringComparison.OrdinalIgnoreCase) && !s.Name.Contains(city, StringComparison.OrdinalIgnoreCase))
                         .Take(12)).Take(16).ToList();

      Sys? chosen = null; Feeds? chosenFeeds = null;
      int chosenFree = 0; double chosenNearest = double.MaxValue;
      foreach (Sys s in ranked)
      {
         // Any failure for one system skips it, unless cancellation was requested, in which case
         // it propagates.
         try
         {
            var feeds = await FeedsAsync(http, s.Url, ct);
            int free = 0; double nearest = double.MaxValue;
            if (feeds.Info is not null && feeds.Status is not null)
            {
               var all = await StationsAsync(http, feeds, p, ct);
               // Only stations inside the radius are summed, but the nearest distance uses all
               // stations.
               var stations = all.Where(x => x.Km <= Settings.BikeRadiusKm).ToDictionary(x => x.Id);
               if (all.Count > 0) nearest = all.Min(x => x.Km);
               if (stations.Count > 0)
               {
                  using JsonDocument st = await GetJsonAsync(http, feeds.Status, ct);
                  foreach (var x in st.RootElement.GetProperty("data").GetProperty("stations").EnumerateArray())
                  if (stations.ContainsKey(x.GetProperty("station_id").ToString()))
                     free += (int)(x.TryGetProperty("num_vehicles_available", out _) ? D(x, "num_vehicles_available") : D(x, "num_bikes_available"));
               }
            }
            if (free is 0 && feeds.Free is not null)
            {
               var freeKm = await FreeBikesAsync(http, feeds.Free, p, ct);
               var near = freeKm.Count(k => k <= Settings.BikeRadiusKm);
               // Switches to the free list when it has bikes within the radius or the system has
               // no stations at all; clearing Info and Status sends FetchAsync down its free-list
               // branch.
               if (near > 0 || nearest == double.MaxValue)
               {
                  feeds = feeds with { Info = null, Status = null };            // free list is enough
                  free = near;
                  if (freeKm.Count > 0) nearest = freeKm.Min();
               }
            }
            if (nearest == double.MaxValue) continue;                 // nothing near – keep looking
            // The first system with any distance is taken even with 0 free; later ones must beat
            // its count, or tie it while being nearer.
            if (chosen is null || free > chosenFree || (free == chosenFree && nearest < chosenNearest))
            (chosen, chosenFeeds, chosenFree, chosenNearest) = (s, feeds, free, nearest);
         }
         catch (Exception) when (!ct.IsCancellationRequested) { }
      }
      if (chosen is null || chosenNearest > 15)          // a chosen system 15km+ from the place says nothing about here
      {
         // Up to five distinct city names; the ellipsis depends on the number of systems, not
         // cities.
         var cities = national.Select(s => s.City).Where(c => c != "").Distinct().Take(5).ToList();
         NotHere = cities.Count == 0
            ? $"no open bike share data in {CountryName(p.CountryCode)}"
            : $"no open bike share data near {city} – in {CountryName(p.CountryCode)}: {string.Join(", ", cities)}" + (national.Count > 5 ? " …" : "");
         // _system and _feeds stay null, so the next FetchAsync runs the search again.
         return;
      }
      NotHere = null;
      _system = chosen; _feeds = chosenFeeds!;
   }

   /// <summary>
   /// Finds the feed list either directly under data.feeds, or inside a per-language object tried
   /// in the listed order, then the first property of data.
   /// </summary>
   static async Task<Feeds> FeedsAsync(HttpClient http, string url, CancellationToken ct)
   {
      using JsonDocument doc = await GetJsonAsync(http, url, ct);
      var data = doc.RootElement.GetProperty("data");
      // A default JsonElement is Undefined, so urlOf returns null for every name when no feed list
      // was found.
      JsonElement feeds = new();
      if (data.TryGetProperty("feeds", out JsonElement f)) feeds = f;
      else foreach (JsonElement l in new[] { "en", "sv", "de", "fr", "nb", "da", "fi", "es", "it", "nl" }
                                        .Select(lang => data.TryGetProperty(lang, out var e) ? e : default)
                                        .Append(data.EnumerateObject().Select(o => o.Value).FirstOrDefault()))
      if (l.ValueKind == JsonValueKind.Object && l.TryGetProperty("feeds", out var lf)) { feeds = lf; break; }
      // Names are tried in order, so vehicle_status wins over free_bike_status when both exist.
      string? urlOf(params string[] names)
      {
         if (feeds.ValueKind != JsonValueKind.Array) return null;
         foreach (string n in names)
         foreach (var x in feeds.EnumerateArray())
         if (x.TryGetProperty("name", out var name) && name.GetString() == n)
         {
            // An entry with the right name but no url property throws.
            var url = x.GetProperty("url");
            return url.GetString();
         }
         return null;
      }
      return new(urlOf("station_information"), urlOf("station_status"), urlOf("vehicle_status", "free_bike_status"));
   }

   sealed record Feeds(string? Info, string? Status, string? Free);
   /// <summary>
   /// Free of -1 means the station has not yet appeared in a status read.
   /// </summary>
   sealed class Station { public string Id = ""; public double Km; public int Capacity, Free = -1; }

   /// <summary>
   /// Returns an empty list when Info is null; distances are measured from the place.
   /// </summary>
   static async Task<List<Station>> StationsAsync(HttpClient http, Feeds feeds, GeoPlace p, CancellationToken ct)
   {
      List<Station> out_ = [];
      if (feeds.Info is not null)
      {
         using JsonDocument doc = await GetJsonAsync(http, feeds.Info, ct);
         foreach (var x in doc.RootElement.GetProperty("data").GetProperty("stations").EnumerateArray())
         out_.Add(new()
         {
            Id = x.GetProperty("station_id").ToString(),
            Km = Km(p.Lat, p.Lon, D(x, "lat"), D(x, "lon")),
            Capacity = (int)D(x, "capacity")
         });
      }
      return out_;
   }

   /// <summary>GBFS 1.x calls it "bikes"; 2.x "vehicles".</summary>
   static async Task<List<double>> FreeBikesAsync(HttpClient http, string url, GeoPlace p, CancellationToken ct)
   {
      using JsonDocument doc = await GetJsonAsync(http, url, ct);
      var data = doc.RootElement.GetProperty("data");
      // With neither array present, the default element leaves the result empty.
      JsonElement bikes =
         data.TryGetProperty("vehicles", out var v) ? v :
         data.TryGetProperty("bikes", out var b) ? b : default;
      List<double> out_ = [];
      if (bikes.ValueKind == JsonValueKind.Array)
      foreach (var x in bikes.EnumerateArray())
      {
         // Only a JSON true excludes a vehicle; a missing flag or a false keeps it.
         if (x.TryGetProperty("is_reserved", out var r) && r.ValueKind == JsonValueKind.True) continue;
         if (x.TryGetProperty("is_disabled", out var d) && d.ValueKind == JsonValueKind.True) continue;
         out_.Add(Km(p.Lat, p.Lon, D(x, "lat"), D(x, "lon")));
      }
      return out_;
   }

   void Moved(int moves)                                      // rate per minute since the last read
   {
      DateTime now = DateTime.UtcNow;
      // The first call assumes one minute; later ones use elapsed minutes but at least 0.5. Four
      // moves after 2 minutes give 2.0, after 10 seconds 8.0.
      double mins = _last == default ? 1 : Math.Max(0.5, (now - _last).TotalMinutes);
      _last = now;
      bool first = _moves < 0;
      // The first call sets 0, which makes HasData true without counting a rate.
      _moves = first ? 0 : moves / mins;
      if (!first) _hits = Math.Min(30, _hits + moves);
   }

   public override int[] Values()
   {
      // Each call spends one hit, so a burst of N moves yields the 127 pulse on up to N calls.
      bool hit = _hits > 0; if (hit) _hits--;
      // Capacity 40 with 10 free gives 0.75; with no capacity, a peak of 8 and 6 free gives 0.25.
      double inUse = _capacity > 0 ? 1 - (double)_free / _capacity : _maxFree > 0 ? 1 - (double)_free / _maxFree : 0;
      // Order matches Inputs; free is scaled against at least 20.
      return [Scale(inUse, 0, 1), Scale(_free, 0, Math.Max(20, _maxFree)), Scale(_moves, 0, 20), hit ? 127 : 0, Scale(Math.Max(0, _nearest), 0, 20)];
   }

   public override IEnumerable<string> Lines()
   {
      if (_system is null) yield break;
      yield return $"{_system.Name}: {_free} free bikes nearby · {_moves:0.#} taken/returned per min" + (_nearest >= 0 ? $" · {_nearest} at the nearest" : "");
   }

   /// <summary>
   /// Labels in the same order as the array returned by Values.
   /// </summary>
   public override InputInfo[] Inputs { get; } = Labels.Of("Bikes.InUse", "Bikes.Free", "Bikes.Moves", "Bikes.Hit", "Bikes.Near");
}
