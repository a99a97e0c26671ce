/*
 * Keeps pedestrians, era-styled vehicles and, before 1880, one stagecoach moving along road
 * segments near the player. Coroutines started in Start load the time-period table (cached first,
 * then from the server) and poll measured road traffic, which sets vehicle density and speed.
 * Every 2.5 s Update picks the era from nearby missions, dated finds or a default, rebuilds every
 * figure if it changed, and tops up or trims the crowd. Every frame, each walker slides along its
 * segment, stops short of the player and hops to a connected segment at either end. Planning,
 * spawning and NextSegment all share the segment list `_segs`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using TelroRix.Shared.Figures;

/// <summary>
/// Folk och era-specifika fordon som rör sig åt båda hållen
/// längs vägarna runt spelaren.
/// </summary>
public class AmbientLife : MonoBehaviour
{
  /// <summary>
  /// Update returns at once while this is null, so nothing is planned or moved until a player is
  /// assigned.
  /// </summary>
  public Transform Player;
  public PlaceManager Places;

  /// <summary>
  /// Search radius passed to RoadGraph.SegmentsNear when planning.
  /// </summary>
  const float Range = 160f;
  const int MaxPeople = 26;
  const int MaxVehicles = 8;

  /// <summary>
  /// Time.time after which Update runs CurrentEra and Plan again.
  /// </summary>
  float _nextPlan;

  // Har tidsperioderna laddats i den här körningen?
  static bool _periodsLoaded;

  // Uppmätt hastighet på vägarna runt spelaren (km/h).
  float _roadSpeed;

  // Stresstest/QA: tvinga tidsperiod utan att ändra spelet.
  public static int ForceEra;
  /// <summary>
  /// Time.time after which CurrentEra may log its vote summary, at most once a minute.
  /// </summary>
  float _nextEraLog;

  /// <summary>
  /// Multiplier on the vehicle target, derived from measured flow; stays 1 when no stations report.
  /// </summary>
  float _roadFactor = 1f;

  /// <summary>
  /// Live figures; Trim keeps the earliest entries of each kind and drops later ones.
  /// </summary>
  readonly List<Walker> _list = new List<Walker>();
  /// <summary>
  /// Road segments near the player, refilled by Plan and read by Spawn and NextSegment.
  /// </summary>
  readonly List<(Vector3, Vector3)> _segs = new List<(Vector3, Vector3)>();
  System.Random _rnd = new System.Random();
  /// <summary>
  /// Scratch list of dated years, reused by CurrentEra to avoid allocating.
  /// </summary>
  readonly List<int> _years = new List<int>();

  /// <summary>
  /// One moving figure: it travels between A and B, and S is its distance from A, kept within
  /// 0..Len.
  /// </summary>
  class Walker
  {
    public Transform T;
    public Vector3 A;
    public Vector3 B;
    public float S;
    public float Len;
    public float Speed;
    /// <summary>
    /// Lateral offset from the road centre; its sign is flipped when Forward is false.
    /// </summary>
    public float Side;
    public bool Vehicle;
    /// <summary>
    /// Animation phase advancing with speed, driving the leg swing or wheel spin.
    /// </summary>
    public float Phase;
    public Transform LegL;
    public Transform LegR;
    public Transform Wheel;
    public bool Forward = true;
  }

  /// <summary>
  /// Fallback era from HhRules under this key, with 1900 passed as the default.
  /// </summary>
  public static int DefaultEra => HhRules.Int("HH_DefaultEra", 1900);



  /// <summary>
  /// Creates a new GameObject carrying this component and wires in the player and places.
  /// </summary>
  public static AmbientLife Create(Transform player, PlaceManager places)
  {
    var go = new GameObject("AmbientLife");
    var a = go.AddComponent<AmbientLife>();
    a.Player = player;
    a.Places = places;
    return a;
  }

  void Start()
  {
    StartCoroutine(LoadPeriods());
    StartCoroutine(RoadLoop());
  }

  IEnumerator RoadLoop()
  {
    // First traffic poll comes 25 s after start, then every 120 s.
    yield return new WaitForSeconds(25);

    while (true)
    {
      if (Player != null)
      {
        var ll = GameBootstrap.Frame.ToLatLon(Player.position.x, Player.position.z);
        // Invariant culture keeps '.' as the decimal separator whatever the device locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var url = Net.TelroRix($"heritage-hunter-game/roads.php"
            + $"?lat={ll.lat.ToString("0.0000", inv)}&lon={ll.lon.ToString("0.0000", inv)}");

        using var req = UnityWebRequest.Get(url);
        req.timeout = 25;
        yield return req.SendWebRequest();
        if (req.result == UnityWebRequest.Result.Success)
          try
          {
            var o = JObject.Parse(req.downloadHandler.text);
            // n is the number of measuring stations; with zero, the factor falls back to 1 and
            // speed to 0.
            int n = (int?)o["n"] ?? 0;
            float flow = (float?)o["flow"] ?? 0f;
            float speed = (float?)o["speed"] ?? 0f;
            // Example: flow 300 vehicles/h gives 0.5; flow 2000 gives 3.33, clamped to 2.5.
            _roadFactor = n > 0 ? Mathf.Clamp(flow / 600f, 0.25f, 2.5f) : 1f;
            _roadSpeed = n > 0 ? speed : 0f;
            Debug.Log($"Vägtrafik: {n} mätstationer, {flow:0} fordon/h, {speed:0} km/h → bilar ×{_roadFactor:0.00}");
          }
          catch { }
      }
      yield return new WaitForSeconds(120);
    }
  }

  /// <summary>
  /// Cached periods are applied first so eras work offline; the download replaces the cache only
  /// when it parses into at least one period.
  /// </summary>
  IEnumerator LoadPeriods()
  {
    // Först: förra sessionens perioder direkt från enheten — offline räcker.
    try { Parse(PlayerPrefs.GetString("hh_timeperiods", "")); } catch { }

    yield return new WaitForSeconds(10);
    using var req = UnityWebRequest.Get(Net.TelroRix(
        "heritage-hunter-game/timeperiods.php"));
    req.timeout = 20;
    yield return req.SendWebRequest();
    if (req.result != UnityWebRequest.Result.Success) yield break;
    string raw = req.downloadHandler.text;
    try
    {
      if (Parse(raw))
      {
        PlayerPrefs.SetString("hh_timeperiods", raw);
        PlayerPrefs.Save();
      }
    }
    catch { }
  }

  /// <summary>
  /// Static, so the table outlives this instance; parsed entries are added or overwritten, never
  /// removed.
  /// </summary>
  static readonly Dictionary<int, (int Start, int Stop)> Periods
      = new Dictionary<int, (int Start, int Stop)>();

  /// <summary>
  /// Expects {"ok":1,"p":[[id,start,stop],...]}; returns false on empty input or ok not 1, and
  /// throws on malformed JSON, which callers swallow.
  /// </summary>
  static bool Parse(string json)
  {
    if (string.IsNullOrEmpty(json)) return false;
    var o = JObject.Parse(json);
    if ((int?)o["ok"] != 1) return false;
    foreach (var p in (JArray)o["p"])
    {
      int s = (int)p[1]; int e = (int)p[2];
      // Periods spanning more than 300 years are skipped as too vague to pick an era from.
      if (e - s <= 300)
        Periods[(int)p[0]] = (s, e);
    }
    _periodsLoaded = Periods.Count > 0;
    return _periodsLoaded;
  }

  /// <summary>
  /// Picks the era year in priority order: forced QA era, mission period (from GuidePass or a vote
  /// of nearby places), median of dated years nearby, and finally DefaultEra.
  /// </summary>
  int CurrentEra()
  {
    if (ForceEra > 0) return ForceEra;

    // With a mission period set but no table to look it up in, the default is used instead of
    // guessing.
    if (!_periodsLoaded && GuidePass.CurrentPeriod > 0) return DefaultEra;

    // 1) Plats- och byggnadsuppdrag bär egen tidsperiod.
    int pid = GuidePass.CurrentPeriod;
    if (pid <= 0 && Places != null && Player != null)
    {
      var perVotes = new Dictionary<int, int>();
      foreach (var m in Places.Markers)
      {
        if (m == null || m.Place == null) continue;
        var d = (m.transform.position - Player.position).sqrMagnitude;
        // 90000 is 300 squared, so only markers within 300 m vote.
        if (d > 90000f) continue;
        if (!int.TryParse(m.Place.TimePeriodId, out int tp) || tp <= 0) continue;
        if (!Periods.ContainsKey(tp)) continue;
        perVotes[tp] = (perVotes.TryGetValue(tp, out int v) ? v : 0) + 1;
      }
      // Väljaren: FLEST uppdrag inom 300 m vinner — inte närmaste.
      int best = 0;
      // Ties keep whichever period the dictionary enumerates first.
      foreach (var kv in perVotes)
        if (kv.Value > best) { best = kv.Value; pid = kv.Key; }

      if (Time.time > _nextEraLog)
      {
        _nextEraLog = Time.time + 60;
        var s = new System.Text.StringBuilder();
        foreach (var kv in perVotes) s.Append(kv.Key).Append(':').Append(kv.Value).Append(' ');
        int fynd = 0, k = 0;
        if (SmallFinds.Instance != null)
        {
          SmallFinds.Instance.YearsNear(Player.position, 250, _years);
          fynd = _years.Count;
        }
        foreach (var m in Places.Markers)
        {
          if (m == null || m.Place == null) continue;
          if (m.Place.StoryId == null || !GameKsam.Years.ContainsKey(m.Place.StoryId)) continue;
          if ((m.transform.position - Player.position).sqrMagnitude < 90000f) k++;
        }
        Debug.Log($"Tidsperiod runt spelaren: {s} (perioder kända {Periods.Count})"
            + $" → {(best >= 3 ? pid : 0)}; årtal: fynd {fynd}, K-samsök {k}");
      }
      // Fewer than three votes for the winner discards the result, so the code falls through to
      // dated years.
      if (best < 3) pid = 0;   // för tunn bas ska inte stansa fel era
    }
    if (pid > 0 && Periods.TryGetValue(pid, out var tp2))
      return Mathf.Clamp((tp2.Start + tp2.Stop) / 2, 800, 2026);

    // 2) Daterade småfynd och uppdragsbeskrivningar runt spelaren.
    if (SmallFinds.Instance != null && Player != null && GuidePass.CurrentPeriod <= 0)
    {
      SmallFinds.Instance.YearsNear(Player.position, 250, _years);
      if (GameKsam.Years.Count > 0 && Places != null)
      {
        foreach (var m in Places.Markers)
        {
          if (m == null) continue;
          if (m.Place?.StoryId != null && GameKsam.Years.TryGetValue(m.Place.StoryId, out int y)
              && (m.transform.position - Player.position).sqrMagnitude < 90000f) _years.Add(y);
        }
      }
      if (_years.Count >= 3)
      {
        _years.Sort();
        // Medianåret signerar platsen.
        int n = _years.Count, i = _years[n / 2];
        return Mathf.Clamp(i, 800, 2026);
      }
    }
    return DefaultEra;
  }

  int _era = 1900;
  int _builtEra = -1;

  void Update()
  {
    if (Player == null) return;
    float now = Time.time;
    if (now > _nextPlan)
    {
      _nextPlan = now + 2.5f;
      // Era is re-evaluated only at plan time, every 2.5 s, not every frame.
      _era = CurrentEra();
      if (_era != _builtEra)
      {
        // Ny era: riv alla figurer så att de byggs om med rätt utseende.
        foreach (var w in _list)
        {
          if (w.T != null) Destroy(w.T.gameObject);
        }
        _list.Clear();
        _builtEra = _era;
      }
      Plan();
    }
    Move(Time.deltaTime);
    Diligence(Time.deltaTime);
  }

  /// <summary>QA: tvingar fram en era.</summary>
  public static void TestSetEra(int era)
  {
    ForceEra = era;
    if (Instance != null) Instance._era = era;
  }

  /// <summary>QA: bygger diligensen även om vagnarna inte spawnar här.</summary>
  public Transform TestDiligence() => BuildDiligence();

  Transform _dil;
  List<Vector3> _dilRoute;
  int _dilIdx;
  float _dilWait;
  float _dilNextPlan;
  string _dilInn;

  /// <summary>Var diligensen är just nu och vilket värdshus den kör till eller från.</summary>
  public bool DiligenceAt(out Vector3 pos, out string inn)
  {
    pos = _dil != null ? _dil.position : default;
    inn = _dilInn;
    return _dil != null;
  }

  /// <summary>
  /// Runs the stagecoach: it exists only while the era is before 1880 and an inn lies within 2500 m
  /// of the player.
  /// </summary>
  void Diligence(float dt)
  {
    if (_era >= 1880)
    {
      if (_dil != null) { Destroy(_dil.gameObject); _dil = null; _dilRoute = null; }
      return;
    }

    if (_dilRoute == null || _dilIdx >= _dilRoute.Count)
    {
      // Replanning is throttled to once per 20 s, including after a failed route.
      if (Time.time < _dilNextPlan) return;
      _dilNextPlan = Time.time + 20;
      if (!WorldDecor.NearestInn(Player.position, 2500, out var inn, out var innName))
      {
        if (_dil != null) { Destroy(_dil.gameObject); _dil = null; }
        return;
      }

      // Långt från värdshuset: kör dit. Framme: kör ut till en slumpad punkt 700 m bort.
      bool outward = _dil == null || (_dil.position - inn).sqrMagnitude > 900f;
      // Random compass direction around the inn, 700 m away.
      var rb = inn + Quaternion.Euler(0, (float)_rnd.NextDouble() * 360, 0)
          * Vector3.forward * 700;
      var fromP = outward ? (_dil != null ? _dil.position : rb) : inn;
      var toP = outward ? inn : rb;
      var route = RoadGraph.Route(fromP, toP, 0);
      // A route needs a start and at least one target; otherwise nothing changes until the next
      // plan slot.
      if (route == null || route.Count < 2) return;
      _dilRoute = route;
      // Index 0 is the starting point, so driving begins towards point 1.
      _dilIdx = 1;
      _dilInn = innName;
      _dilWait = outward ? 0 : 0;

      if (_dil == null)
      {
        _dil = BuildDiligence();
        _dil.position = route[0];
      }
      Debug.Log($"Diligens: {(outward ? "till" : "från")} {innName}, {route.Count} punkter");
    }

    if (_dil == null) return;
    const float DilSpeed = 4.5f;
    if (_dilWait > 0) { _dilWait -= dt; return; }
    var target = _dilRoute[_dilIdx];
    // Height is flattened so the coach moves only in the horizontal plane.
    target.y = 0;
    var p = _dil.position;
    var d = target - p;
    d.y = 0;
    // Snaps to the waypoint when it can be reached this frame, avoiding overshoot and jitter.
    if (d.magnitude <= DilSpeed * dt)
    {
      _dil.position = target; _dilIdx++;
      if (_dilIdx >= _dilRoute.Count) _dilWait = 25;   // 25 s vid porten
    }
    else
    {
      _dil.position = p + d.normalized * DilSpeed * dt;
      _dil.rotation = Quaternion.RotateTowards(_dil.rotation,
          Quaternion.LookRotation(d), 90 * dt);
    }
  }

  /// <summary>QA: bygger en person med fast slumpfrö.</summary>
  public Transform TestPerson(int seed)
  {
    // Replaces the shared generator, so later spawns also follow this seed.
    _rnd = new System.Random(seed);
    var w = new Walker { A = Vector3.zero, B = Vector3.forward, Len = 1f };
    return BuildPerson(w);
  }

  /// <summary>QA: bygger ett fordon med fast slumpfrö.</summary>
  public Transform TestVehicle(int seed)
  {
    _rnd = new System.Random(seed);
    var w = new Walker { A = Vector3.zero, B = Vector3.forward, Len = 1f, Vehicle = true };
    return BuildVehicle(w);
  }

  Transform BuildDiligence() =>
    FigureBuilder.Build(VehicleFigures.Diligence(), transform, true, PlaceMarker.WorldOnlyLayer).Root;

  /// <summary>
  /// Sets target counts from segment count, time of day and road factor, removes figures beyond 200
  /// m, spawns the shortfall and trims any excess.
  /// </summary>
  void Plan()
  {
    int count = RoadGraph.SegmentsNear(Player.position, Range, _segs, 300);
    if (_segs.Count == 0) { Trim(0, 0); return; }

    // Tid på dygnet: färre ute på kvällar och nätter.
    int hour = WorldWeather.AlwaysDaylight ? 13 : DateTime.Now.Hour;
    // Full activity 07–20, 0.55 in the fringe hours 06–07 and 20–23, 0.15 at night.
    float paceDay = hour >= 7 && hour < 20 ? 1f
        : hour >= 6 && hour < 23 ? 0.55f : 0.15f;

    // Example: 50 segments by day gives 11 people; with road factor 1.5, vehicles are round(3.75)
    // = 4, capped at 12.
    int targetP = Mathf.Clamp(Mathf.RoundToInt(count * 0.22f * paceDay), 0, MaxPeople);
    int targetV = Mathf.Clamp(Mathf.RoundToInt(count * 0.05f * paceDay * _roadFactor), 0, 12);

    // Det som blivit för långt bort tas bort.
    for (int i = _list.Count - 1; i >= 0; i--)
    {
      var w = _list[i];
      // 40000 is 200 squared: figures farther than 200 m, or already destroyed, are dropped.
      if (w.T == null || (w.T.position - Player.position).sqrMagnitude > 40000f)
      {
        if (w.T != null) Destroy(w.T.gameObject);
        _list.RemoveAt(i);
      }
    }

    int p = 0, v = 0;
    foreach (var w in _list) if (w.Vehicle) v++; else p++;

    for (int i = p; i < targetP; i++) Spawn(false);
    for (int i = v; i < targetV; i++) Spawn(true);

    Trim(targetP, targetV);
  }

  void Trim(int people, int vehicles)
  {
    int p = 0, v = 0;
    for (int i = _list.Count - 1; i >= 0; i--)
    {
      var w = _list[i];
      // Counts from the end of the list, so the newest figures of each kind beyond the limit are
      // destroyed.
      if (w.Vehicle ? ++v > vehicles : ++p > people)
      {
        if (w.T != null) Destroy(w.T.gameObject);
        _list.RemoveAt(i);
      }
    }
  }

  /// <summary>
  /// Tries up to six random points on random segments; the first five reject points within 35 m of
  /// the player, and the sixth accepts any.
  /// </summary>
  void Spawn(bool vehicle)
  {
    if (_segs.Count == 0) return;
    for (int tries = 0; tries < 6; tries++)
    {
      var (a, b) = _segs[_rnd.Next(_segs.Count)];
      float len = Vector3.Distance(a, b);
      float s = (float)(_rnd.NextDouble() * len);
      // Inte på spelaren.
      if ((Vector3.Lerp(a, b, s / len) - Player.position).magnitude < 35f && tries < 5) continue;

      var w = new Walker
      {
        A = a, B = b, S = s, Len = len,
        Vehicle = vehicle,
        Forward = _rnd.NextDouble() < 0.5,
        // Moderna bilar följer vägens uppmätta hastighet, om den finns.
        Speed = vehicle
            ? (_era < 1900 ? 2.2f : _era < 1950 ? 6f
                : (_roadSpeed > 5 ? Mathf.Clamp(_roadSpeed / 3.6f * 0.6f, 4f, 14f) : 8f))
                  + (float)_rnd.NextDouble() * 2f
            : 1.1f + (float)_rnd.NextDouble() * 0.5f,
        Side = vehicle ? 1.6f : (_rnd.NextDouble() < 0.5 ? -1 : 1) * (3.2f + (float)_rnd.NextDouble() * 0.8f),
        Phase = (float)_rnd.NextDouble() * 10f,
      };
      w.T = vehicle ? BuildVehicle(w) : BuildPerson(w);
      _list.Add(w);
      return;
    }
  }

  /// <summary>
  /// Advances each figure along its segment, smooths its transform towards the computed point and
  /// animates legs or wheel.
  /// </summary>
  void Move(float dt)
  {
    var player = Player.position;

    foreach (var w in _list)
    {
      if (w.T == null) continue;
      // Max guards against division by a near-zero length.
      var dir = (w.B - w.A) / Mathf.Max(0.01f, w.Len);
      // Perpendicular to travel, flipped with direction so each figure keeps to its own side of
      // the road as it travels.
      var side = Vector3.Cross(Vector3.up, dir) * w.Side * (w.Forward ? 1 : -1);
      var pos = Vector3.Lerp(w.A, w.B, w.S / w.Len) + side;

      // Stanna innan spelaren om denne står i vägen.
      var toP = player - pos; toP.y = 0;
      float speed = w.Speed;
      var d = w.Forward ? dir : -dir;
      // Halts when the player is ahead within 6 m (vehicles) or 2 m (people); the dot test ignores
      // a player who is behind.
      if (toP.sqrMagnitude < (w.Vehicle ? 36f : 4f) && Vector3.Dot(toP, d) > 0) speed = 0;

      w.S += (w.Forward ? 1 : -1) * speed * dt;
      if (w.S > w.Len || w.S < 0) NextSegment(w);

      // Position is eased with factor dt×8 rather than set, hiding jumps when the figure changes
      // segment.
      w.T.position = Vector3.Lerp(w.T.position, pos, Mathf.Clamp01(dt * 8));
      w.T.rotation = Quaternion.RotateTowards(w.T.rotation,
          Quaternion.LookRotation(d), 180 * dt);

      w.Phase += dt * speed * (w.Vehicle ? 2f : 5f);
      if (w.LegL != null)
      {
        // Swing scales with speed up to 1, so a halted walker's legs stop moving.
        float sw = Mathf.Sin(w.Phase) * 28f * Mathf.Clamp01(speed);
        w.LegL.localRotation = Quaternion.Euler(sw, 0, 0);
        w.LegR.localRotation = Quaternion.Euler(-sw, 0, 0);
      }
      if (w.Wheel != null)
        w.Wheel.localRotation = Quaternion.Euler(w.Phase * 40f, 0, 90);
    }
  }

  /// <summary>
  /// Continues from the end just passed onto a segment starting within 3 m of it and not leading
  /// back to the far end; connecting segments are oriented to start at that end.
  /// </summary>
  void NextSegment(Walker w)
  {
    // Välj en ny sträcka som ansluter vid där denna slutar, åt valfritt håll.
    var endNow = w.S > w.Len ? w.B : w.A;
    var from = w.S > w.Len ? w.A : w.B;
    var next = new List<(Vector3, Vector3)>();
    foreach (var s in _segs)
    {
      if ((s.Item1 - endNow).sqrMagnitude < 3f * 3f && (s.Item2 - from).sqrMagnitude > 3f * 3f)
        next.Add((s.Item1, s.Item2));
      else if ((s.Item2 - endNow).sqrMagnitude < 3f * 3f && (s.Item1 - from).sqrMagnitude > 3f * 3f)
        next.Add((s.Item2, s.Item1));
    }
    if (next.Count > 0)
    {
      var pick = next[_rnd.Next(next.Count)];
      w.A = pick.Item1; w.B = pick.Item2;
      w.Len = Mathf.Max(1f, Vector3.Distance(pick.Item1, pick.Item2));
      w.S = 0; w.Forward = true;
    }
    else
    {
      // Dead end: the figure turns around on the same segment with S clamped back into range.
      w.Forward = !w.Forward;
      w.S = Mathf.Clamp(w.S, 0, w.Len);
    }
  }

  Transform BuildPerson(Walker w)
  {
    // The legs are looked up by name and may be absent, in which case Move skips the swing.
    var built = FigureBuilder.Build(VehicleFigures.Pedestrian(_era, _rnd), transform, true, PlaceMarker.WorldOnlyLayer);
    w.LegL = built.Find("LegL");
    w.LegR = built.Find("LegR");
    built.Root.position = Vector3.Lerp(w.A, w.B, w.S / w.Len);
    return built.Root;
  }

  Transform BuildVehicle(Walker w)
  {
    var built = FigureBuilder.Build(VehicleFigures.StreetVehicle(_era, _rnd), transform, true, PlaceMarker.WorldOnlyLayer);
    w.Wheel = built.Find("Wheel");
    built.Root.position = Vector3.Lerp(w.A, w.B, w.S / w.Len);
    return built.Root;
  }

  /// <summary>Näraste vandrande, om spelaren ska snacka med någon.</summary>
  public bool NearestPerson(Vector3 from, out Vector3 pos, out Vector3 dir)
  {
    pos = default; dir = Vector3.forward;
    float best = float.MaxValue;
    bool found = false;
    foreach (var w in _list)
    {
      if (w.Vehicle || w.T == null) continue;
      var d = (w.T.position - from).sqrMagnitude;
      if (d >= best) continue;
      best = d;
      pos = w.T.position;
      dir = (w.B - w.A).normalized * (w.Forward ? 1 : -1);
      found = true;
    }
    return found;
  }

  public static AmbientLife Instance { get; private set; }

  /// <summary>Aktuell era (år).</summary>
  public static int Era => Instance != null ? Instance._era : DefaultEra;

  public string Status
  {
    get
    {
      int p = 0, v = 0;
      foreach (var w in _list) if (w.Vehicle) v++; else p++;
      return $"folk {p} fordon {v} år {_era}";
    }
  }

  /// <summary>
  /// Registers the latest created instance as the static Instance used by Era and TestSetEra.
  /// </summary>
  void Awake() { Instance = this; }
}
