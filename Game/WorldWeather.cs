/*
 * Fetches the current-hour SMHI point forecast for the player's real latitude and longitude and
 * turns it, together with a computed sun position, into lighting, sky, fog, ambient colour,
 * seasonal foliage and ground tints, and rain or snow particles. Update converts the player
 * position to lat/lon through GameBootstrap.Frame and starts the Fetch coroutine when the player
 * has moved far enough or the refresh time has passed. Each frame it then derives a day mask, a
 * sunset weight and cloud cover and applies them. Parse fills the shared weather fields that
 * Update reads. Wind, rain amount and the static fog multiplier are exposed for other code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>True world weather: fetches SMHI current-hour forecast for the player's real
/// position (real temperature, cloud cover, precipitation) and drives the sky, lighting,
/// fog and all foliage accordingly. Also keeps a live sun position.</summary>
public class WorldWeather : MonoBehaviour
{
    /// <summary>
    /// Assigned only by Create, so it stays null if the component is added any other way.
    /// </summary>
    public static WorldWeather Instance { get; private set; }
    /// <summary>When set, the sun is placed as at 13:00 local solar time, so the world is always lit.</summary>
    public static bool AlwaysDaylight { get { return HhRules.Int("HH_AlwaysDaylight", 1) == 1; } }
    public string Summary { get; private set; } = "";
    public float Daylight { get; private set; } = 1f;       // 0 night … 1 midday
    /// <summary>
    /// Weather fallbacks used until the first successful parse; clouds are in eighths of the sky
    /// (0–8) and precipitation in mm/h.
    /// </summary>
    private float _temp = 8f, _clouds = 0f, _precip = 0f, _visKm = 30f;
    /// <summary>
    /// 999 is outside any real coordinate, so the first Update always passes the distance test and
    /// fetches.
    /// </summary>
    private double _lastLat = 999, _lastLon = 999;
    private float _nextFetch;
    private Light _sun;
    private float _wind = 3f, _windFrom = 225f;             // m/s, meteorological "from" direction
    private ParticleSystem _rain, _snow;
    private readonly Dictionary<Material, Color> _base = new Dictionary<Material, Color>();
    private int _seasonKey = -1;
    private float _snowCover;
    private bool _fetching;
    // "tid 13"-testläge: -hhhour N låser klockan till kl N.
    private static readonly float _testHour = TestHour();
    private static float TestHour()
    {
        // Returns -1 when the flag is missing, is the last argument, or is followed by a value
        // that does not parse as an invariant-culture float.
        string[] a = AutoShot.AllArgs();
        int i = Array.IndexOf(a, "-hhhour");
        float v;
        return i < 0 || i + 1 >= a.Length || !float.TryParse(a[i + 1],
            NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? -1f : v;
    }

    public static WorldWeather Create()
    {
        return Instance = new GameObject("WorldWeather").AddComponent<WorldWeather>();
    }

    void Start()
    {
        // Takes the first directional light found as the sun; with none, the lighting block in
        // Update is skipped.
        foreach (Light l in FindObjectsByType<Light>(FindObjectsSortMode.None))
            if (l.type == LightType.Directional) { _sun = l; break; }
        _rain = MakeParticles("Rain", new Color(0.75f, 0.82f, 0.9f, 0.55f), true);
        _snow = MakeParticles("Snow", new Color(1f, 1f, 1f, 0.9f), false);
    }

    private ParticleSystem MakeParticles(string name, Color c, bool rain)
    {
        // Builds a looping emitter with zero emission; Rate later sets the rate and starts or
        // stops it. World simulation space keeps falling particles in place while the emitter
        // follows the camera.
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true; main.playOnAwake = false;
        main.startLifetime = rain ? 1.1f : 6f;
        main.startSpeed = rain ? 22f : 1.6f;
        main.startSize = rain ? 0.05f : 0.12f;
        main.startColor = c;
        main.maxParticles = rain ? 1600 : 1400;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = rain ? 0.6f : 0.05f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        // A 60×60 box rotated 90° about X, which gives a horizontal emission area above the
        // viewer.
        shape.scale = new Vector3(60f, 60f, 1f);
        shape.rotation = new Vector3(90f, 0f, 0f);
        var em = ps.emission;
        em.rateOverTime = 0f;
        if (!rain)
        {
            var noise = ps.noise;
            noise.enabled = true; noise.strength = 0.6f; noise.frequency = 0.3f;
        }
        var rend = go.GetComponent<ParticleSystemRenderer>();
        rend.sharedMaterial = Look.Particles(c);
        if (rain) { rend.renderMode = ParticleSystemRenderMode.Stretch; rend.velocityScale = 0.06f; rend.lengthScale = 2f; }
        go.layer = PlaceMarker.WorldOnlyLayer;
        return ps;
    }

    void Update()
    {
        if (Underworld.Active) return;
        var bs = GameBootstrap.Instance;
        if (bs == null || bs.Player == null || GameBootstrap.Frame == null) return;

        Vector3 p = bs.Player.transform.position;
        var ll = GameBootstrap.Frame.ToLatLon(p.x, p.z);
        double lat = ll.Item1, lon = ll.Item2;
        // A refetch happens after moving more than 0.2° in latitude or 0.3° in longitude, or once
        // the 1200-second timer set in Fetch runs out.
        if (Math.Abs(lat - _lastLat) > 0.2 || Math.Abs(lon - _lastLon) > 0.3 || Time.time > _nextFetch)
        {
            // The flag stops a second request from starting while one is in flight.
            if (!_fetching) StartCoroutine(Fetch(lat, lon));
        }

        // With the object scene open, precipitation stops and the lighting updates are skipped,
        // though the fetch check above still runs.
        if (ObjectScene.IsOpen) { SetParticles(0f, 0f); return; }
        DateTime now = DateTime.UtcNow;
        if (_testHour >= 0f) now = now.Date.AddHours(_testHour); // tid 13-testläge: sol + ljus stämmer
        else if (AlwaysDaylight) now = now.Date.AddHours(13.0 - lon / 15.0); // sim-regel: alltid dagsljus
        var sun = SunPosition(now, lat, lon);
        double elevation = sun.Item1; double azimuth = sun.Item2;
        // Rises smoothly from 0 at −6° elevation to 1 at 8°; at 1° it is InverseLerp = 0.5, and
        // SmoothStep also gives 0.5.
        float dayMask = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-6f, 8f, (float)elevation));
        // Peaks at 1 when elevation is 2° and falls to 0 at 12° or at −8°. It is forced to 0 at
        // −6° and below, so at −5° it is 0.3.
        float sunset = Mathf.Clamp01(1f - Mathf.Abs((float)elevation - 2f) / 10f) * (elevation > -6 ? 1 : 0);
        float cover = Mathf.Clamp01(_clouds / 8f);
        Daylight = dayMask;
        float intensity = Mathf.Clamp01(_precip / 2f);

        // Sun light
        if (_sun != null)
        {
            if (dayMask > 0.02f)
            {
                // Pitch is clamped to at least 8° so daytime light never skims the horizon. The
                // +180° yaw makes the light point away from the sun's azimuth.
                _sun.transform.rotation = Quaternion.Euler(Mathf.Max(8f, (float)elevation), (float)azimuth + 180f, 0f);
                Color warm = Color.Lerp(new Color(1f, 0.92f, 0.8f), new Color(1f, 0.62f, 0.38f), sunset);
                _sun.color = Color.Lerp(warm, new Color(0.86f, 0.88f, 0.92f), cover * 0.7f);
                _sun.intensity = Mathf.Lerp(0.25f, 1.35f, dayMask) * Mathf.Lerp(1f, 0.45f, cover);
                _sun.shadowStrength = Mathf.Lerp(0.6f, 0.25f, cover);
            }
            else
            {
                // Below the day threshold a fixed 38° bluish light stands in for the sun, so the
                // scene keeps shadows and stays readable.
                _sun.transform.rotation = Quaternion.Euler(38f, (float)azimuth + 180f, 0f);
                _sun.color = new Color(0.62f, 0.72f, 0.95f);
                _sun.intensity = 0.75f * Mathf.Lerp(1f, 0.7f, cover);
                _sun.shadowStrength = 0.35f;
            }
        }

        // Sky / fog
        Color night = new Color(0.3f, 0.36f, 0.48f);
        Color sky = Color.Lerp(night, Look.Sky, dayMask);
        sky = Color.Lerp(sky, new Color(0.96f, 0.72f, 0.55f), sunset * 0.35f * (1 - cover));
        Color overcast = Color.Lerp(new Color(0.2f, 0.22f, 0.26f), new Color(0.66f, 0.69f, 0.72f), dayMask);
        // Pulls the sky toward a grey overcast colour by up to 60% for full cloud and another 20%
        // for heavy precipitation (2 mm/h or more).
        sky = Color.Lerp(sky, overcast, cover * 0.6f + intensity * 0.2f);
        RenderSettings.fogColor = sky;
        var cam = Camera.main;
        if (cam != null) cam.backgroundColor = sky;
        var skyMat = Look.SkyMaterial;
        if (skyMat != null)
        {
            skyMat.SetFloat("_Exposure", Mathf.Lerp(0.12f, 1.25f, dayMask) * Mathf.Lerp(1f, 0.8f, cover));
            skyMat.SetColor("_SkyTint", Color.Lerp(new Color(0.48f, 0.52f, 0.58f), new Color(0.62f, 0.63f, 0.66f), cover));
            skyMat.SetFloat("_AtmosphereThickness", Mathf.Lerp(0.9f, 1.7f, cover) + sunset * 0.4f);
            skyMat.SetFloat("_SunSize", Mathf.Lerp(0.035f, 0.01f, cover));
        }
        float ambient = Mathf.Lerp(0.7f, 1.15f, dayMask) * Mathf.Lerp(1f, 0.9f, cover);
        RenderSettings.ambientSkyColor = new Color(0.62f, 0.66f, 0.72f) * ambient + new Color(0.04f, 0.05f, 0.1f) * (1f - dayMask);
        RenderSettings.ambientEquatorColor = new Color(0.58f, 0.55f, 0.5f) * ambient;
        RenderSettings.ambientGroundColor = new Color(0.36f, 0.32f, 0.28f) * ambient;
        Look.RefreshEnvironment(false);   // reflections track the sky too
        float vis = Mathf.Clamp(_visKm, 0.3f, 30f);
        // Poor visibility thickens fog: 10 km or more gives 1, 0.3 km gives 1.8, and 5 km gives
        // about 1.41, before precipitation adds up to 15%.
        FogMul = Mathf.Lerp(1f, 1.8f, Mathf.InverseLerp(10f, 0.3f, vis)) * Mathf.Lerp(1f, 1.15f, intensity);

        // Street lamps by night
        if (Look.LampGlow != null) Look.LampGlow.SetColor("_EmissionColor",
            new Color(1f, 0.82f, 0.48f) * Mathf.Lerp(2.4f, 0.15f, dayMask));

        // Seasonality for trees + snow on frozen ground/rooftops
        int month = System.DateTime.Now.Month;
        // Types 1 and 2 are treated as snow, matching the codes noted in Parse.
        bool snowing = _have && _precip > 0.05f && (_ptype == 1 || _ptype == 2);
        // The month comes from the local clock, so cold snow cover is only possible from December
        // to March.
        bool coldSnow = _have && _temp < -1.5f && (month == 12 || month <= 3);
        float targetCover = _have && _temp < 1f && (snowing || coldSnow) ? 1f : 0f;
        // Moves 0.02 per second, so a full change between bare and snow-covered ground takes 50
        // seconds.
        _snowCover = Mathf.MoveTowards(_snowCover, targetCover, Time.deltaTime * 0.02f);
        ApplySeason(month, _snowCover);

        // Precipitation particles
        float tAmount = _have ? Mathf.Clamp(_precip, 0f, 6f) : 0f;
        // Precipitation of type 0 below 0.5 °C also counts as snow; only rain and drizzle types
        // stay rain in the cold.
        bool snowy = _ptype == 1 || _ptype == 2 || (_temp < 0.5f && _ptype != 3 && _ptype != 4);
        // At the 6 mm/h cap this gives 1560 rain or 1320 snow particles per second.
        SetParticles(snowy ? 0f : tAmount * 260f, snowy ? tAmount * 220f : 0f);
        RainAmount = snowy ? 0f : Mathf.Clamp01(tAmount / 3f);

        // Follow particles around the player
        Vector3 focus = (cam != null ? cam.transform.position : p) + Vector3.up * 14f;
        if (_rain != null) _rain.transform.position = focus;
        if (_snow != null) _snow.transform.position = focus;
    }

    private bool _have;
    private int _ptype;
    private void SetParticles(float rain, float snow) { Rate(_rain, rain); Rate(_snow, snow); }

    private static void Rate(ParticleSystem ps, float r)
    {
        if (ps == null) return;
        var em = ps.emission; em.rateOverTime = r;
        // Rates at or below 0.5 stop emission without clearing, so particles already falling
        // finish their life.
        if (r > 0.5f && !ps.isPlaying) ps.Play();
        else if (r <= 0.5f && ps.isPlaying) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    private void ApplySeason(int month, float cover)
    {
        // The key combines the month and the cover in whole percent, e.g. January at 0.37 gives
        // 1037, so materials are retinted only when either one changes.
        int key = month * 1000 + Mathf.RoundToInt(cover * 100f);
        if (key == _seasonKey) return;
        _seasonKey = key;
        Color leafBase = month >= 6 && month <= 8 ? Palette.Hex("6E9B4F")
                       : month >= 4 && month <= 5 ? Palette.Hex("8DBA5E")
                       : month == 9 ? Palette.Hex("A3A64A")
                       : month == 10 ? Palette.Hex("C8843A")
                       : Palette.Hex("7B6E60");
        Color white = new Color(0.93f, 0.95f, 0.97f);
        Tint(Look.Leaves, Color.Lerp(leafBase, white, cover * 0.6f), true);
        Tint(Look.Bush, Color.Lerp(month >= 11 || month <= 3 ? Palette.Hex("6D6A55") : Palette.Hex("5F8A47"), white, cover * 0.7f), true);
        Tint(Look.Needles, Color.Lerp(Palette.Hex("3E6B4A"), white, cover * 0.35f), true);
        foreach (var m in new[] { Look.Ground, Look.Roads, Look.Asphalt, Look.Green, Look.Lawn,
                 Look.ForestFloor, Look.Field, Look.Paved, Look.Paths, Look.Sand })
            if (m != null) Tint(m, Color.Lerp(Original(m), white, cover * 0.8f), false);
        if (Look.Roofs != null) foreach (var m in Look.Roofs) Tint(m, Color.Lerp(Original(m), white, cover * 0.85f), false);
    }

    private Color Original(Material m)
    {
        Color c;
        // The first colour read for a material is kept for the life of the component and serves as
        // its unseasoned base.
        if (!_base.TryGetValue(m, out c)) _base[m] = c = Look.WorldColor(m);
        return c;
    }

    private void Tint(Material m, Color c, bool fixedBase)
    {
        if (m == null) return;
        // Called before the colour is overwritten so the untouched colour is cached first.
        Original(m);
        Look.SetWorldColor(m, c);   // mutates the shared material in place; seasons restore from _base
    }

    private IEnumerator Fetch(double lat, double lon)
    {
        _fetching = true;
        // Position and timer are recorded before the request, so a failed request is not retried
        // until the player moves or 20 minutes pass.
        _lastLat = lat; _lastLon = lon;
        _nextFetch = Time.time + 1200f;
        string url = "https://opendata-download-metfcst.smhi.se/api/category/snow1g/version/1/geotype/point/lon/" +
                     lon.ToString("0.0000", CultureInfo.InvariantCulture) + "/lat/" +
                     lat.ToString("0.0000", CultureInfo.InvariantCulture) + "/data.json";
        using (var req = UnityWebRequest.Get(url))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            // Cleared as soon as the request completes, before the result check, so later fetches
            // are possible whether it succeeded or failed.
            _fetching = false;
            if (req.result != UnityWebRequest.Result.Success)
            {
                // Without data, snow cover, particles and wind fall back to their no-weather
                // defaults.
                _have = false;
                Summary = "väder: inget (" + req.responseCode + ")";
                Debug.Log("Väder: SMHI " + req.responseCode + " – klart väder");
                yield break;
            }
            try { Parse(req.downloadHandler.text); }
            catch (Exception e) { _have = false; Debug.LogWarning("Väder: " + e.Message); }
        }
    }

    /// <summary>Current conditions = the first forecast hour no more than 30 minutes past,
    /// not simply the first entry, which can be long past.</summary>
    private void Parse(string json)
    {
        JArray series = JObject.Parse(json)["timeSeries"] as JArray;
        // A missing or empty series marks the data unavailable and leaves the previous values in
        // place.
        if (series == null || series.Count == 0) { _have = false; return; }
        DateTime now = DateTime.UtcNow;
        if (_testHour >= 0f) now = now.Date.AddHours(_testHour);
        JToken cur = series[0];
        // If every entry is more than 30 minutes old, the first entry is kept. Example: at 14:20
        // with entries at 13:00, 14:00 and 15:00, 14:00 is chosen, since it is after 13:50.
        foreach (var t in series)
        {
            DateTime vt;
            if (DateTime.TryParse((string)t["time"], inv(), DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out vt)
                && vt >= now.AddMinutes(-30)) { cur = t; break; }
        }
        JToken d = cur["data"];
        // Returns the default when the data block, the key or its value is missing or null.
        float F(string k, float def) { return d?[k] == null || d[k].Type == JTokenType.Null ? def : (float)d[k]; }
        _temp = F("air_temperature", 8f);
        _clouds = Mathf.Clamp(F("cloud_area_fraction", 0f), 0f, 8f);
        _precip = Mathf.Max(0f, F("precipitation_amount_mean", 0f));
        _visKm = F("visibility_in_air", 30f);
        _ptype = (int)F("predominant_precipitation_type_at_surface", 0f); // 0 ingen 1 snö 2 snöblandat 3 regn 4 duggregn
        _wind = F("wind_speed", 3f);
        _windFrom = F("wind_from_direction", 225f);
        _have = true;
        Summary = string.Format(inv(), "väder: {0:0.0} °C, moln {1}/8, nederbörd {2:0.0} mm/h typ {3}, sikt {4:0.#} km",
                                _temp, _clouds, _precip, _ptype, _visKm);
        Debug.Log("Väder (SMHI): " + Summary);
    }

    /// <summary>
    /// Without a successful parse these return 3 m/s from 225°, the same as the field defaults.
    /// </summary>
    public float WindMs { get { return _have ? _wind : 3f; } }
    public float WindFromDeg { get { return _have ? _windFrom : 225f; } }
    public float RainAmount { get; private set; }

    private static CultureInfo inv() { return CultureInfo.InvariantCulture; }

    // Meeus solar position (UTC time, observer lat/lon).
    private static Tuple<double, double> SunPosition(DateTime utc, double lat, double lon)
    {
        // Days since the J2000 epoch, 2000-01-01 12:00 UTC, which the mean-anomaly and longitude
        // terms below are based on.
        double jd = (utc - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
        double M = Rad(357.529 + 0.98560028 * jd);
        double L = Rad(280.459 + 0.98564736 * jd + 1.915 * Math.Sin(M) + 0.020 * Math.Sin(2 * M));
        double eps = Rad(23.439 - 3.6e-7 * jd);
        double ra = Math.Atan2(Math.Cos(eps) * Math.Sin(L), Math.Cos(L));
        double dec = Math.Asin(Math.Sin(eps) * Math.Sin(L));
        // Greenwich sidereal time in hours, reduced modulo 24 and converted to degrees; adding the
        // longitude gives local sidereal angle.
        double gmst = (18.697374558 + 24.06570982441908 * jd) % 24.0 * 15.0;
        // The hour angle is local sidereal angle minus right ascension, in radians.
        double ha = Rad((gmst + lon) % 360.0) - ra;
        double phi = Rad(lat);
        double alt = Math.Asin(Math.Sin(phi) * Math.Sin(dec) + Math.Cos(phi) * Math.Cos(dec) * Math.Cos(ha));
        double az = Math.Atan2(-Math.Sin(ha), Math.Tan(dec) * Math.Cos(phi) - Math.Sin(phi) * Math.Cos(ha));
        // Returns elevation in degrees, then azimuth normalised to 0–360°.
        return new Tuple<double, double>(Deg(alt), (Deg(az) + 360.0) % 360.0);
    }
    private static double Rad(double x) { return x * Math.PI / 180.0; }
    private static double Deg(double x) { return x * 180.0 / Math.PI; }

    // world fog multiplier
    public static float FogMul = 1f;
}
