/*
 * Keeps a list of places around the player and turns those within reach into PlaceMarker pins. The
 * list starts from a bundled or downloaded file, and LoadArea adds to it by running several area
 * sources one after another, with AddPlaces removing duplicates. Every frame, Update spawns and
 * retires pins, fetches again when the player leaves the loaded area, spots a stop on a pin, and
 * keeps the action button pointed at the nearest pin, user or note. Interact discovers a place,
 * starts a quiz on someone else's pin, or opens the card. A claim quiz runs through QuizRoutine
 * and then Answer, which claims, posts a challenge or locks claiming for 15 seconds. _open is the
 * place that the quiz, the card and sharing all act on.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelroRix.Shared.Game;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Models;

/// <summary>Spawns markers around the player, picks up approached ones and asks quiz questions.</summary>
public class PlaceManager : MonoBehaviour
{
    /// <summary>
    /// Only the x and z of this transform are compared with pin positions. Update does no pin work
    /// while it is null.
    /// </summary>
    public Transform Player;
    /// <summary>
    /// Once places are loaded, Update overwrites this every frame with 1.5 times the view distance,
    /// clamped to 450–1500. Places with numeric story ids use at least 10000 m instead.
    /// </summary>
    public float SpawnRadius = 450f;
    /// <summary>
    /// A discovered pin within this horizontal distance becomes the action-button target and can be
    /// opened by a tap or by the gamepad.
    /// </summary>
    public float InteractRadius = 20f;
    /// <summary>
    /// An undiscovered pin must be this close to be discovered by stopping on it or by tapping it.
    /// </summary>
    public float DiscoverRadius = 3f;

    /// <summary>
    /// OnWorldTap raises this when the nearest tapped collider with a known component belongs to a
    /// HubMarker, and tap handling ends there.
    /// </summary>
    public System.Action<HubMarker> OnHubTap;
    /// <summary>
    /// Passed to GameState.Discover. When logged in, -1 goes to RaiseDiscovered instead of this
    /// value.
    /// </summary>
    public const int DiscoverXp = 20;
    /// <summary>
    /// Given locally on every right claim answer. It appears in the result text whether or not the
    /// player is logged in.
    /// </summary>
    public const int ClaimXp = 100;
    public Hud Hud;
    /// <summary>
    /// Radius of the separate "geostories" request in LoadArea. It does not change with the camera
    /// distance.
    /// </summary>
    public const int OwnStoryMeters = 10000;

    /// <summary>
    /// All known places: the base list plus every area result accepted by AddPlaces. Pins are keyed
    /// by these object references.
    /// </summary>
    readonly List<HhPlace> _places = new List<HhPlace>();

    /// <summary>True while an area fetch is running.</summary>
    public bool Loading { get; private set; } = true;

    /// <summary>Own stories from the places list, kept to refill the pool on reload.</summary>
    readonly List<HhPlace> _telroRix = new List<HhPlace>();
    /// <summary>
    /// Fetch radius of the most recent LoadArea. It feeds the refetch test, the Wikipedia radius
    /// and the events radius, and stays at 500 until the first fetch sets it.
    /// </summary>
    int _fetchedMeters = 500;
    /// <summary>
    /// -1 means no level has been recorded yet, so the first RefreshStatus stores a level without
    /// raising a level-up.
    /// </summary>
    int _level = -1;
    /// <summary>
    /// Game time in seconds before the first mover refresh can start. After that, refreshes come at
    /// most every 120 s.
    /// </summary>
    float _nextMoverRefresh = 120f;

    /// <summary>
    /// Holds only places that currently have a pin. Update adds and removes entries on its
    /// once-a-second pass.
    /// </summary>
    readonly Dictionary<HhPlace, PlaceMarker> _markers = new Dictionary<HhPlace, PlaceMarker>();
    int _quizCorrect;
    /// <summary>
    /// Time of the next StackSigns run, so signs are restacked at most once a second.
    /// </summary>
    float _nextStack;
    /// <summary>
    /// Sign slots run from 0 to MaxStack - 1. StackSigns clamps higher slots to the top one.
    /// </summary>
    const int MaxStack = 4;
    /// <summary>
    /// Reused by every StackSigns run so the list is not allocated again each second.
    /// </summary>
    readonly List<PlaceMarker> _stackTmp = new List<PlaceMarker>();
    /// <summary>
    /// The shuffled options shown in the current quiz. _quizCorrect indexes into this array.
    /// </summary>
    string[] _answers;
    /// <summary>
    /// float.MaxValue means the quiz has no time limit, and Update then draws no timer.
    /// </summary>
    float _quizEnds;
    /// <summary>
    /// The CMS question id sent with claims and challenges. It is 0 for generated questions.
    /// </summary>
    int _quizId;
    /// <summary>
    /// Set once the quiz is shown and cleared by the first Answer call, so a tap and the timeout
    /// cannot both score.
    /// </summary>
    bool _quizActive;
    /// <summary>
    /// Set from the area response when it names a town, then passed to the quiz and events queries.
    /// _country falls back to "Sverige" when the destination has no country.
    /// </summary>
    string _town, _county, _country;
    string _quizExplain;        // CMS follow-up line, shown as a toast once the answer is in
    string _quizSource;         // CMS source line, only for questions without a template
    /// <summary>
    /// Used both for the full length of the timer bar and for the whole seconds sent with a claim
    /// or a challenge.
    /// </summary>
    float _quizStarted;
    /// <summary>
    /// When set, Answer reports right or wrong through this callback and skips claiming. StartQuiz
    /// clears it.
    /// </summary>
    System.Action<bool> _clueDone;

    /// <summary>Index of the right answer in the last quiz.</summary>
    public int QuizCorrectIndex => _quizCorrect;

    /// <summary>Seconds left before a new claim quiz may start.</summary>
    public static float ClaimLockLeft =>
        Mathf.Max(0f, _quizLockedUntil - Time.time);

    /// <summary>Greys out the claim button and shows the seconds left while claiming is locked.</summary>
    public static void ShowClaimLock(UnityEngine.UI.Button b)
    {
        // Buttons that are not active in the hierarchy are left untouched.
        if (b == null || !b.gameObject.activeInHierarchy) return;
        float left = ClaimLockLeft;
        bool unlocked = left <= 0f;
        // The interactable flag and the label are written only when they differ from the wanted
        // values.
        if (b.interactable != unlocked) b.interactable = unlocked;
        // With 7.3 s left, CeilToInt gives 8, so the label reads the claim text, two spaces, then
        // 8.
        string want = unlocked ? S.Claim : S.Claim + "  " + Mathf.CeilToInt(left);
        var t = b.GetComponentInChildren<UnityEngine.UI.Text>();
        if (t != null && t.text != want) t.text = want;
    }

    /// <summary>Number of places loaded.</summary>
    public int Count => _places.Count;

    /// <summary>Every pin currently spawned.</summary>
    public IEnumerable<PlaceMarker> Markers => _markers.Values;

    /// <summary>Every place fetched around you.</summary>
    public IReadOnlyList<HhPlace> Places => _places;

    public string Town => _town;

    /// <summary>
    /// Starts at 10. LoadArea replaces it with any positive TopListRows value found in an area
    /// response.
    /// </summary>
    public static int TopListRows { get; private set; } = 10;

    /// <summary>Where the last area fetch centred. Empty until the first one lands.</summary>
    Vector3 _areaCenter;
    /// <summary>
    /// True for the whole of LoadArea. It blocks both the refetch test and the mover refresh in
    /// Update.
    /// </summary>
    bool    _areaLoading;
    /// <summary>
    /// Throttles refetching: at most one new LoadArea starts every 20 s.
    /// </summary>
    float   _nextRefetch;

    /// <summary>Optional pin predicate; places it rejects get no pin.</summary>
    public static System.Func<HhPlace, bool> Filter;
    /// <summary>
    /// The discovered pin currently offered on the action button. CloseLater clears it so Update
    /// offers it again.
    /// </summary>
    PlaceMarker _nearest;

    /// <summary>Last seen position and time of the nearest creature, to estimate its speed.</summary>
    readonly Dictionary<PlaceMarker, (Vector3 at, float t)> _creatureLast = new Dictionary<PlaceMarker, (Vector3 at, float t)>();
    PlaceMarker _open;     // card is open for this place

    const float StepPause = 0.35f;    // arrival is when you stop and look
    const float StepRearm = 0.6f;     // forget the last stop only after really leaving; jitter must not re-arm
    /// <summary>
    /// False after MarkInside. It turns true again once the player is StepRearm metres from
    /// _triggerPos, and only then can a stop trigger a pin.
    /// </summary>
    bool    _stepArmed;
    bool    _sceneWasOpen;
    /// <summary>
    /// Seconds since the last frame that counted as walking.
    /// </summary>
    float   _stillTime;
    /// <summary>
    /// The player's horizontal position in the previous frame, used to measure this frame's step.
    /// </summary>
    Vector3 _lastPlayerPos;
    /// <summary>
    /// The horizontal point where the last walk-in or scene close happened.
    /// </summary>
    Vector3 _triggerPos;
    /// <summary>
    /// Time of the next spawn pass. Reload sets it to 0 so the next Update spawns at once.
    /// </summary>
    float   _nextSpawn;

    /// <summary>A wrong answer locks claiming until this time.</summary>
    static float _quizLockedUntil;
    /// <summary>
    /// Set when a quiz starts on someone else's pin. A right answer then reopens that pin's card
    /// after the result is closed, and a wrong answer clears it.
    /// </summary>
    bool _enterAfterQuiz;   // open the card after the quiz on someone else's pin
    const float NoteRadius = 4f;
    NoteTag _nearNote;
    const float UserRadius = 6f;
    UserTag _nearUser;
    /// <summary>
    /// Starts at -10 so the first ground tap can never count as a double tap.
    /// </summary>
    float _lastGroundTap = -10f;
    Vector2 _lastGroundTapPos;

    /// <summary>
    /// Walks with an arrival distance of 2. It does nothing when the player has no
    /// PlayerController.
    /// </summary>
    public void GoTo(Vector3 world, bool fast)
    {
        if (Walker != null) Walker.WalkTo(world, null, 2f, fast);
    }

    /// <summary>
    /// The fallback base list, used by Start when no local places.json could be read.
    /// </summary>
    static string PlacesUrl => Net.TelroRix("api/getAllVisitedPlaces.php?slim=1");

    /// <summary>Drops all pins and loads the area around a new destination.</summary>
    public void Reload(Destination dest)
    {
        // Destroys every pin and clears the nearest and open place before the place list is
        // rebuilt.
        foreach (var m in _markers.Values)
            if (m != null) Destroy(m.gameObject);
        _markers.Clear();
        _nearest = null;
        _open = null;
        _places.Clear();
        // Only the base list survives. Places from the previous area are dropped and come back
        // only if LoadArea fetches them again.
        _places.AddRange(_telroRix);
        _nextSpawn = 0f;
        Hud.SetPlace(dest.Name, dest.Country);
        // The HUD first shows the destination's own name. LoadArea replaces it with the area's
        // town when the response has one.
        StartCoroutine(LoadArea(dest.Lat, dest.Lon, dest));
    }

    /// <summary>Fetches the area again so moving pins get their new positions.</summary>
    IEnumerator RefreshMovers()
    {
        // Fetches around the player's current position and view, not around _areaCenter, so
        // _areaCenter and _fetchedMeters stay unchanged.
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(Player.position.x, Player.position.z);
        int view = ViewMeters();
        using (var req = UnityWebRequest.Get(Net.TelroRix(TelroRixArea.Query(lat, lon, ViewLimits.FetchMeters(view), GeoLang.Lang, ViewLimits.ActivityMeters(view)))))
        {
            req.timeout = 60;
            yield return req.SendWebRequest();
            // A failure is dropped quietly. The next attempt comes no sooner than 120 s later.
            if (req.result != UnityWebRequest.Result.Success) yield break;
            TelroRixArea area = null;
            try { area = TelroRixArea.Parse(req.downloadHandler.text); }
            catch { }
            // For places already known, AddPlaces writes new coordinates only into movers and
            // creatures. Other new places are simply appended.
            if (area != null) AddPlaces(area.Places);
        }
    }

    /// <summary>
    /// Falls back to a camera distance of 12 when there is no main camera or it has no
    /// FollowCamera.
    /// </summary>
    int ViewMeters()
    {
        var cam = Camera.main != null ? Camera.main.GetComponent<FollowCamera>() : null;
        return ViewLimits.ViewMeters(cam != null ? cam.Distance : 12f);
    }

    /// <summary>Loads all sources around a point: stories, own stories, K-samsök, Svenska kyrkan, Europeana, Wikipedia, guides and events.</summary>
    IEnumerator LoadArea(double lat, double lon, Destination dest)
    {
        // Sources are requested one after another, and each waits for the previous one. A failed
        // request or parse is logged and skipped, so the remaining sources still load.
        _areaLoading = true;
        Loading = true;
        var (cx, cz) = GameBootstrap.Frame.ToLocal(lat, lon);
        // The centre is stored in the local frame at height 0. Update measures the player's
        // distance from it to decide on a refetch.
        _areaCenter = new Vector3((float)cx, 0, (float)cz);
        int view = ViewMeters();
        _fetchedMeters = ViewLimits.FetchMeters(view);
        // Half the side of the square used by the K-samsök and Europeana box queries.
        int half = ViewLimits.BoxHalfSide(view);
        Debug.Log(string.Format("Hämtar runt {0:0.0000},{1:0.0000}: syn {2} m, fetchmeters {3}, ruta ±{4} m", lat, lon, view, _fetchedMeters, half));

        // The main area query asks for at least 2000 m, even when the view-based fetch radius is
        // smaller.
        using (var req = UnityWebRequest.Get(Net.TelroRix(TelroRixArea.Query(lat, lon, Mathf.Max(2000, _fetchedMeters), GeoLang.Lang, ViewLimits.ActivityMeters(view)))))
        {
            req.timeout = 60;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                TelroRixArea area = null;
                try { area = TelroRixArea.Parse(req.downloadHandler.text); }
                catch (System.Exception e) { Debug.LogWarning("storiesfromlocation: " + e.Message); }
                if (area != null)
                {
                    int added = AddPlaces(area.Places);
                    // An area town and county override the destination's name on the HUD.
                    // Otherwise the destination name is shown again.
                    if (!string.IsNullOrEmpty(area.Town))
                    {
                        Hud.SetPlace(area.Town, area.County);
                        _town = area.Town;
                        _county = area.County;
                    }
                    else if (dest != null) Hud.SetPlace(dest.Name, dest.Country);
                    _country = dest == null || string.IsNullOrEmpty(dest.Country) ? "Sverige" : dest.Country;
                    // New score limits change how XP maps to levels, so the status and avatar
                    // level are refreshed right away.
                    if (area.ScoreLimits != null)
                    {
                        Levels.SetLimits(area.ScoreLimits);
                        RefreshStatus();
                    }
                    // Rules and the top-list row count are read from the raw response text, not
                    // from the parsed area, so keys that TelroRixArea ignores still take effect.
                    HhRules.ReadFrom(req.downloadHandler.text);
                    // Quizzes without their own time fall back to QuizDefaultSeconds, or 20 when
                    // the rules do not set it.
                    QuizCms.DefaultSeconds = HhRules.Int("QuizDefaultSeconds", 20);
                    // For a response containing "TopListRows": 25, the group gives 25. A value of
                    // 0, or no match, keeps the previous count.
                    var top = System.Text.RegularExpressions.Regex.Match(req.downloadHandler.text, "\"TopListRows\":\\s*(\\d+)");
                    if (top.Success && int.TryParse(top.Groups[1].Value, out int rows) && rows > 0)
                        TopListRows = rows;
                    // One news item is chosen at random, and none is shown while a guide pass is
                    // running.
                    if (area.News.Count > 0 && !GuidePass.Running)
                    {
                        var news = area.News[Random.Range(0, area.News.Count)];
                        string body = (news.Text ?? "").Replace("\n", " ").Trim();
                        // A 300-character body becomes its first 239 characters plus an ellipsis,
                        // 240 in all.
                        if (body.Length > 240) body = body.Substring(0, 239) + "…";
                        Hud.News(news.Title, body, 14f);
                    }
                    Debug.Log($"storiesfromlocation: {added} nya platser");
                }
            }
            else Debug.LogWarning("storiesfromlocation: " + req.error);
        }

        using (var req = UnityWebRequest.Get(Net.TelroRix(TelroRixArea.SourceQuery("geostories", lat, lon, OwnStoryMeters, GeoLang.Lang))))
        {
            req.timeout = 60;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                TelroRixArea own = null;
                try { own = TelroRixArea.Parse(req.downloadHandler.text); }
                catch (System.Exception e) { Debug.LogWarning("TelroRix 10 km: " + e.Message); }
                if (own != null)
                    Debug.Log($"TelroRix inom {OwnStoryMeters} m: {AddPlaces(own.Places)} nya platser");
            }
        }

        // The K-samsök box gets the longest timeout of all the requests, 90 s.
        using (var req = UnityWebRequest.Get(Net.TelroRix(TelroRixArea.BoxQuery("ksam", lat, lon, half, GeoLang.Lang))))
        {
            req.timeout = 90;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                string text = req.downloadHandler.text;
                List<HhPlace> ksam = null;
                // Work.Run receives the parse, a callback that stores the list and one that logs
                // an error. After a failure, ksam stays null and nothing is added.
                yield return Work.Run<List<HhPlace>>(() => GameKsam.Parse(text), r => ksam = r,
                    e => Debug.LogWarning("K-samsök: " + e.Message));
                if (ksam != null)
                    Debug.Log($"K-samsök: {AddPlaces(ksam)} nya platser av {ksam.Count}");
            }
            else Debug.LogWarning("K-samsök: " + req.error);
        }

        // The church source uses a radius like the main query, at least 2000 m, rather than the
        // box.
        using (var req = UnityWebRequest.Get(Net.TelroRix(TelroRixArea.SourceQuery("svenskakyrkan", lat, lon, Mathf.Max(2000, _fetchedMeters), GeoLang.Lang))))
        {
            req.timeout = 30;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                string text = req.downloadHandler.text;
                List<HhPlace> svk = null;
                yield return Work.Run<List<HhPlace>>(() => GameKsam.ParseKyrkan(text), r => svk = r,
                    e => Debug.LogWarning("Svenska kyrkan: " + e.Message));
                if (svk != null)
                    Debug.Log($"Svenska kyrkan: {AddPlaces(svk)} nya platser av {svk.Count}");
            }
            else Debug.LogWarning("Svenska kyrkan: " + req.error);
        }

        using (var req = UnityWebRequest.Get(Net.TelroRix(TelroRixArea.BoxQuery("europeana", lat, lon, half, GeoLang.Lang))))
        {
            req.timeout = 60;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                string text = req.downloadHandler.text;
                List<HhPlace> eu = null;
                yield return Work.Run<List<HhPlace>>(() => GameKsam.ParseEuropeana(text, lat, lon), r => eu = r,
                    e => Debug.LogWarning("Europeana: " + e.Message));
                if (eu != null)
                    Debug.Log($"Europeana: {AddPlaces(eu)} nya platser av {eu.Count}");
            }
            else Debug.LogWarning("Europeana: " + req.error);
        }

        // Guides and events come after Wikipedia. The events radius and town use _fetchedMeters
        // and _town, which were set earlier in this coroutine.
        yield return LoadWiki(dest, lat, lon);
        yield return LoadGuidesAndEvents(lat, lon);
        // Both flags clear only after every source has finished, so refetching and mover refreshes
        // wait for the whole chain.
        _areaLoading = false;
        Loading = false;
        // The hint is measured from the fetch centre and uses every loaded place, not only the
        // spawned pins.
        HintNearest(lat, lon);
    }

    void ShareOpenPlace()
    {
        // Uses the place whose card or quiz was last opened. Without one, nothing is shared.
        if (_open == null) return;
        var p = _open.Place;
        var inv = CultureInfo.InvariantCulture;
        // Coordinates use five decimals in the invariant culture so the decimal separator is
        // always a point, and the name is URL-escaped. A toast appears only when Share returns
        // false.
        if (!Session.Share("https://www.heritage-share.example/heritage-hunter-game/?plats=" + p.Latitude.ToString("0.00000", inv) + "," +
                           p.Longitude.ToString("0.00000", inv) + "&namn=" + System.Uri.EscapeDataString(p.Name ?? ""), p.Name ?? "Heritage Hunter"))
            Hud.Toast(S.ShareCopied, 3.5f);
    }

    void ShareHere(string town)
    {
        // Shares the player's own position, with the given town as both name and title, or a fixed
        // title when the town is empty.
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(Player.position.x, Player.position.z);
        var inv = CultureInfo.InvariantCulture;
        if (!Session.Share("https://www.heritage-share.example/heritage-hunter-game/?plats=" + lat.ToString("0.00000", inv) + "," +
                           lon.ToString("0.00000", inv) + "&namn=" + System.Uri.EscapeDataString(town ?? ""), string.IsNullOrEmpty(town) ? "Heritage Hunter" : town))
            Hud.Toast(S.ShareCopied, 3.5f);
    }

    /// <summary>When nothing is in view, tells the player how far and in which direction the nearest place is.</summary>
    void HintNearest(double lat, double lon)
    {
        // Distances are compared as squares in the local frame. Only places with a position are
        // considered.
        var (x0, z0) = GameBootstrap.Frame.ToLocal(lat, lon);
        HhPlace best = null;
        double bestSq = double.MaxValue, dx = 0, dz = 0;
        foreach (var p in _places)
        {
            if (!p.HasPosition) continue;
            var (x, z) = GameBootstrap.Frame.ToLocal(p.Latitude, p.Longitude);
            double sq = (x - x0) * (x - x0) + (z - z0) * (z - z0);
            if (sq < bestSq) { bestSq = sq; best = p; dx = x - x0; dz = z - z0; }
        }
        // With no positioned place at all, a general toast replaces the hint.
        if (best == null)
        {
            Hud.Toast(S.NoPlacesNear, 5f);
            return;
        }
        float dist = Mathf.Sqrt((float)bestSq);
        // No hint is given when the nearest place is already within the view distance.
        if (dist < ViewMeters()) return;
        string[] dirs = { "norr", "nordost", "öster", "sydost", "söder", "sydväst", "väster", "nordväst" };
        // Atan2(dx, dz) measures the angle from +z toward +x, and the direction names list +z as
        // north and +x as east. For dx = 100 and dz = -100, the bearing is 135°, 135 / 45 = 3, and
        // the hint says "sydost".
        float bearing = Mathf.Atan2((float)dx, (float)dz) * Mathf.Rad2Deg;
        if (bearing < 0f) bearing += 360f;
        // Distance is rounded to tens, so 347 m is shown as 350. RoundToInt(bearing / 45) can
        // reach 8 near 360°, and % 8 wraps that back to north.
        Hud.Toast(string.Format(S.NearestPlace, Short(best.Name, 30), Mathf.RoundToInt(dist / 10f) * 10, dirs[Mathf.RoundToInt(bearing / 45f) % 8]), 6f);
    }

    public int AddGuidePlaces(List<HhPlace> list) => AddPlaces(list);

    /// <summary>Adds new places, skipping duplicates; known movers get their new position. Returns the number added.</summary>
    int AddPlaces(List<HhPlace> list)
    {
        // Each incoming place is compared with every place already held, including ones added
        // earlier from the same list, so duplicates within one response are skipped too.
        int added = 0;
        foreach (var p in list)
        {
            // Names containing '<' lose their tags and are then HTML-decoded. For example,
            // "<b>Kyrka</b> &amp; gård" becomes "Kyrka & gård".
            if (p.Name != null && p.Name.IndexOf('<') >= 0)
                p.Name = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(p.Name, "<[^>]*>", "")).Trim();
            bool known = false;
            foreach (var have in _places)
            {
                // A matching non-null story id and provider means the same place.
                if (have.StoryId != null && have.StoryId == p.StoryId && have.ProviderName == p.ProviderName)
                {
                    var kind = PlaceKinds.FromItemType(p.ItemType);
                    // Only movers and creatures with a position get new coordinates. Because the
                    // existing object is updated in place, its pin key stays valid.
                    if ((kind == PlaceKind.Mover || kind == PlaceKind.Creature) && p.HasPosition)
                    {
                        have.LatitudeRaw = p.LatitudeRaw;
                        have.LongitudeRaw = p.LongitudeRaw;
                    }
                    known = true;
                    break;
                }
                // Without an id match, the same name inside a small box (0.0003° of latitude by
                // 0.0005° of longitude) also counts as already known.
                if (System.Math.Abs(have.Latitude - p.Latitude) < 0.0003 && System.Math.Abs(have.Longitude - p.Longitude) < 0.0005 && have.Name == p.Name)
                {
                    known = true;
                    break;
                }
            }
            if (!known)
            {
                _places.Add(p);
                added++;
            }
        }
        return added;
    }

    IEnumerator LoadGuidesAndEvents(double lat, double lon)
    {
        using (var req = UnityWebRequest.Get(Net.TelroRix(GsEventsGuides.GuidesQuery(lat, lon, GeoLang.Lang))))
        {
            req.timeout = 30;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                List<HhPlace> guides = null;
                try { guides = GsEventsGuides.ParseGuides(req.downloadHandler.text); }
                catch (System.Exception e) { Debug.LogWarning("Guider: " + e.Message); }
                if (guides != null)
                    Debug.Log($"Guider: {AddPlaces(guides)} nya av {guides.Count}");
            }
            else Debug.LogWarning("Guider: " + req.error);
        }

        // Events use twice the fetch radius, at least 2000 m. A fetch radius of 1500 gives 3000 m.
        double radius = Mathf.Max(2000, _fetchedMeters * 2);
        using (var req = UnityWebRequest.Get(Net.TelroRix(GsEventsGuides.EventsQuery(lat, lon, _town, _county, radius))))
        {
            req.timeout = 30;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                string text = req.downloadHandler.text;
                List<HhPlace> ev = null;
                yield return Work.Run<List<HhPlace>>(() => GsEventsGuides.ParseEvents(text, lat, lon, radius), r => ev = r,
                    e => Debug.LogWarning("Evenemang: " + e.Message));
                if (ev != null)
                    Debug.Log($"Evenemang: {AddPlaces(ev)} nya av {ev.Count}");
            }
            else Debug.LogWarning("Evenemang: " + req.error);
        }
    }

    IEnumerator LoadWiki(Destination dest, double lat, double lon)
    {
        // With a Swedish UI, Swedish Wikipedia is used only for destinations in Sverige and
        // English elsewhere. Other UI languages are used as they are.
        string lang = GeoLang.Lang == "sv" ? (dest.Country == "Sverige" ? "sv" : "en") : GeoLang.Lang;
        using (var req = UnityWebRequest.Get(Net.TelroRix(TelroRixArea.SourceQuery("wikipedia", lat, lon, _fetchedMeters, lang))))
        {
            req.timeout = 30;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                string text = req.downloadHandler.text;
                List<HhPlace> wiki = null;
                yield return Work.Run<List<HhPlace>>(() => GameKsam.ParseWikipedia(text, lat, lon, lang), r => wiki = r,
                    e => Debug.LogWarning("Wikipedia: " + e.Message));
                if (wiki != null)
                    Debug.Log($"Wikipedia {lang}: {AddPlaces(wiki)} nya platser av {wiki.Count}");
            }
            else Debug.LogWarning("Wikipedia: " + req.error);
        }
    }

    IEnumerator Start()
    {
        string json = null;
        // Outside the web build, a places.json in StreamingAssets is tried first.
        if (!Net.IsWeb)
        {
            string path = Application.streamingAssetsPath + "/places.json";
            if (!path.Contains("://")) path = "file://" + path;
            using (var req = UnityWebRequest.Get(path))
            {
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) json = req.downloadHandler.text;
            }
        }
        // The server list is used only when no local file was read.
        if (json == null)
        {
            using (var req = UnityWebRequest.Get(PlacesUrl))
            {
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) json = req.downloadHandler.text;
                else Debug.LogWarning("Places: " + req.error);
            }
        }
        // Without any base list, the coroutine stops here: no area is loaded and none of the HUD
        // callbacks below are hooked.
        if (json == null) yield break;

        // Positioned places, and the positioned stories inside their clusters, make up the base
        // list that Reload restores.
        foreach (var p in JsonConvert.DeserializeObject<List<HhPlace>>(json))
        {
            if (p.HasPosition) _telroRix.Add(p);
            if (p.ClusterStories != null)
                _telroRix.AddRange(System.Linq.Enumerable.Where(p.ClusterStories, c => c.HasPosition));
        }
        _places.AddRange(_telroRix);
        Debug.Log($"Places loaded: {_places.Count}");
        // The HUD callbacks are hooked only after the first full area load has finished.
        yield return LoadArea(GameBootstrap.Current.Lat, GameBootstrap.Current.Lon, GameBootstrap.Current);
        Hud.OnClaim = StartQuiz;
        StartCoroutine(LoadProgress());
        Hud.OnShare = ShareOpenPlace;
        Hud.OnShareHere = ShareHere;
        // OnDestroy removes this handler from the WorldTap event.
        WorldTap.OnTap += OnWorldTap;
        Hud.OnAnswer = Answer;
        RefreshStatus();
    }

    /// <summary>Quiz from a clue; done gets whether the answer was right.</summary>
    public void StartClueQuiz(System.Action<bool> done)
    {
        // Needs an open place. While claiming is locked, the wrong-answer toast is shown instead.
        if (_open == null) return;
        if (Time.time < _quizLockedUntil) { Hud.Toast(S.WrongAnswer, 2.2f); return; }
        // Stored before the quiz starts, so Answer routes the result to this callback instead of
        // claiming.
        _clueDone = done;
        StartCoroutine(QuizRoutine(_open.Place));
    }

    void StartQuiz()
    {
        // Cleared first, so a claim started through the HUD never reports to a callback left by an
        // earlier clue quiz.
        _clueDone = null;
        if (_open == null) return;
        if (Time.time < _quizLockedUntil) { Hud.Toast(S.WrongAnswer, 2.2f); return; }
        StartCoroutine(QuizRoutine(_open.Place));
    }

    IEnumerator QuizRoutine(HhPlace p)
    {
        // An item type id that is not a number is sent as -1. A story id is sent only when it is
        // numeric, and as "" otherwise.
        int itemTypeId = int.TryParse(p.ItemType?.Id, out int itr) ? itr : -1;
        string storyId = long.TryParse(p.StoryId, out _) ? p.StoryId : "";
        QuizCms cms = null;
        using (var req = UnityWebRequest.Get(Net.TelroRix(QuizCms.Query(_town, _county, _country, itemTypeId, storyId))))
        {
            // The CMS lookup waits at most 15 s. After a failure, cms stays null and a question is
            // built locally.
            req.timeout = 15;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                try { cms = QuizCms.Parse(req.downloadHandler.text); }
                catch (System.Exception e2) { Debug.LogWarning("quizcms: " + e2.Message); }
            }
            else Debug.LogWarning("quizcms: " + req.error);
        }

        // If another card was opened while waiting, or none is open, no quiz is shown.
        if (_open == null || _open.Place != p) yield break;   // player walked off while waiting
        var rnd = new System.Random();

        _quizId = cms != null ? cms.Id : 0;
        _quizExplain = cms != null && !string.IsNullOrEmpty(cms.Explanation) ? cms.Explanation : null;
        // The source line is kept only for CMS questions without a template kind. Answer shows it
        // in preference to the explanation.
        _quizSource = cms != null && !string.IsNullOrEmpty(cms.QuizSource) && string.IsNullOrEmpty(cms.TemplateKind)
            ? cms.QuizSource : null;
        _quizStarted = Time.time;

        string q; List<string> answers; string correct; int seconds;
        if (cms != null)
        {
            // leave the headline out when one of the answers already says it
            bool rubrikInOptions = !string.IsNullOrEmpty(cms.Rubrik) && cms.Answers != null
                && System.Linq.Enumerable.Any(cms.Answers, a => string.Equals((a ?? "").Trim(), cms.Rubrik.Trim(), System.StringComparison.OrdinalIgnoreCase));
            q = (string.IsNullOrEmpty(cms.Rubrik) || rubrikInOptions ? "" : cms.Rubrik + "\n") + cms.Question;
            correct = cms.Right; answers = cms.Answers; seconds = cms.Seconds;
        }
        else
        {
            // no CMS question: ask about the type or the source, wrong answers come from the loaded places
            IEnumerable<string> pool;
            // A coin flip chooses a question about the item type, when the place has a type name,
            // or about the provider.
            if (rnd.Next(2) == 0 && p.ItemType?.ItemName != null)
            {
                correct = p.ItemType.ItemName;
                pool = System.Linq.Enumerable.Select(_places, x => x.ItemType?.ItemName);
                q = string.Format(S.QuizTypeQuestion, p.Name);
            }
            else
            {
                // A place without a provider has "TelroRix" as its right answer.
                correct = p.ProviderName ?? "TelroRix";
                pool = System.Linq.Enumerable.Select(_places, x => x.ProviderName);
                q = string.Format(S.QuizSourceQuestion, p.Name);
            }
            var others = System.Linq.Enumerable.Where(pool, x => !string.IsNullOrEmpty(x) && x != correct);
            // Distinct non-empty values other than the right one are shuffled with random sort
            // keys, and the first two become wrong options.
            var options = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Distinct(others), _ => rnd.Next()), 2));
            // pool can be empty; still have to answer something
            while (options.Count < 2) options.Add(options.Count == 0 ? "Europeana" : "Wikipedia");
            answers = new List<string> { correct };
            answers.AddRange(options);
            seconds = QuizCms.DefaultSeconds;
        }
        // All options, the right one included, are shuffled. The right answer's index is then
        // looked up in the shuffled array.
        _answers = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(answers, _ => rnd.Next()));
        _quizCorrect = System.Array.IndexOf(_answers, correct);
        Hud.ShowQuiz(q, _answers);

        MusicDirector.Instance?.StartQuiz(cms != null ? cms.TimePeriodId : 0);

        // A time of zero or less means no limit. float.MaxValue tells Update to skip the timer.
        _quizEnds = seconds > 0 ? Time.time + seconds : float.MaxValue;
        // The quiz becomes active only after it is shown, so Answer ignores taps until then.
        _quizActive = true;
    }

    void Answer(int i)
    {
        // Cleared before anything else, so a second tap or the timeout in Update, which passes -1,
        // cannot answer again.
        if (_open == null || !_quizActive) return;
        _quizActive = false;
        Hud.MarkAnswers(i, _quizCorrect);
        // CMS source line; tappable when it holds a link (first URL in the line)
        if (!string.IsNullOrEmpty(_quizSource))
        {
            // Only the first http or https address in the source line is used. Trailing '.', ','
            // and ')' are trimmed, so an address ending in ")." loses both characters.
            var m = System.Text.RegularExpressions.Regex.Match(_quizSource, @"https?://\S+");
            string url = m.Success ? m.Value.TrimEnd('.', ',', ')') : null;
            Hud.Toast(S.Source + ": " + _quizSource, 6f, url != null && !Tv.Active ? (System.Action)(() => Application.OpenURL(url)) : null);
        }
        else if (!string.IsNullOrEmpty(_quizExplain))
        {
            // explanation; tappable only when the place carries a web link
            if (_open?.Place != null)
            {
                // The explanation toast opens the place's web link when tapped, but only when that
                // link starts with "http".
                string url = _open.Place.Wplink;
                Hud.Toast(_quizExplain + (string.IsNullOrEmpty(_open.Place.ProviderName) ? "" : "  ·  " + S.Source + ": " + _open.Place.ProviderName), 6f,
                    !string.IsNullOrEmpty(url) && url.StartsWith("http") && !Tv.Active ? (System.Action)(() => Application.OpenURL(url)) : null);
            }
        }
        if (_clueDone != null)
        {
            // The callback is cleared before it is invoked, so it fires once even if it starts
            // another quiz.
            var once = _clueDone; _clueDone = null;
            bool clueRight = i == _quizCorrect;
            // A wrong clue answer locks claiming for 15 s, the same as a wrong claim answer.
            if (!clueRight) _quizLockedUntil = Time.time + 15f;
            StartCoroutine(CloseLater(clueRight ? 1.2f : 3f));
            once(clueRight);
            return;
        }
        string placeName = _open.Place?.Name ?? "";
        // The guardian word is lowercased so that it reads inside a sentence.
        string current = GeoLang.T("Väktare", "Väktare").ToLowerInvariant();

        // right answer on someone else's pin: post the time as a challenge
        int pass;
        // A right answer on someone else's pin becomes a challenge only when Progress.CanChallenge
        // allows it and gives a pass. Otherwise it falls through to an ordinary claim below.
        if (i == _quizCorrect && _open.ClaimedByOther && Progress.CanChallenge(_open.Place, out pass))
        {
            // The posted time is at least 1 s. An answer after 0.4 s rounds to 0 and is sent as 1.
            int secs = Mathf.Max(1, Mathf.RoundToInt(Time.time - _quizStarted));
            string owner = OwnerName(_open.Place) ?? "";
            var chPlace = _open.Place;
            StartCoroutine(Progress.Challenge(chPlace, pass, _quizId, secs,
                ok => { if (!ok) Hud.Toast(GeoLang.T("InternetProblem", "Problem med funktionen, verifiera din internetkoppling"), 3f); }));
            Hud.QuizResult(GeoLang.T("ClaimStateTexts_ChallengedWonAndWaiting", "Bravo! Du klarade utmaningen på %SecondsElapsed; sekunder, Väntar på hur snabb %OwnerName; är",
                ("SecondsElapsed", secs.ToString()), ("OwnerName", owner), ("StoryName", placeName), ("CurrentGuarder", current)));
            StartCoroutine(CloseLater(3.5f));
            if (_enterAfterQuiz)
            {
                _enterAfterQuiz = false;
                // The card reopens at 3.7 s, just after CloseLater closes the quiz at 3.5 s.
                StartCoroutine(ShowCardLater(_open, 3.7f));
            }
            return;
        }

        if (i == _quizCorrect)
        {
            // Claiming locally always happens. The server claim is skipped for someone else's pin
            // that could not be challenged.
            GameState.Claim(Key(_open.Place), ClaimXp);
            ObjectScene.Instance?.MarkClaimed();
            if (!_open.ClaimedByOther)
            {
                var claimed = _open.Place;
                var cm = _open;
                StartCoroutine(Progress.Claim(claimed, _quizId, Mathf.RoundToInt(Time.time - _quizStarted),
                    (stored, reason, owner) => { if (!stored && reason == "owned") Hud.Toast(string.Format(S.ClaimOwnedInApp, owner), 4f); },
                    p => GameEvents.RaisePoints(cm, p)));
            }
            // Because this flag is cleared first, the next call passes -1 when logged in and
            // ClaimXp otherwise.
            _open.ClaimedByOther = false;
            _open.SetState(true, true);   // 'claimed' beam
            GameEvents.RaiseClaimed(_open, Session.LoggedIn && !_open.ClaimedByOther ? -1 : ClaimXp);
            Hud.QuizResult(GeoLang.T("ClaimStateTexts_ChallengingAndWonNoUser", "Grattis du är nu %CurrentGuarder; över %StoryName;. Snyggt jobbat!",
                ("CurrentGuarder", current), ("StoryName", placeName)) + $"  +{ClaimXp} " + S.XpWord);
            RefreshStatus();
            StartCoroutine(CloseLater(3f));
            if (_enterAfterQuiz)
            {
                _enterAfterQuiz = false;
                // The card reopens at 3.2 s, after the close at 3 s.
                StartCoroutine(ShowCardLater(_open, 3.2f));
            }
        }
        else
        {
            // A wrong answer locks claiming for 15 s and never reopens the card.
            _enterAfterQuiz = false;
            _quizLockedUntil = Time.time + 15f;
            Hud.QuizResult(GeoLang.T("ClaimStateTexts_ChallengedAndLostDueToMeFailed", "Du blev tyvärr inte %CurrentGuarder; över %StoryName; eftersom du inte klarade utmaningen",
                ("CurrentGuarder", current), ("StoryName", placeName)));
            StartCoroutine(CloseLater(3f));
        }
    }

    IEnumerator CloseLater(float s)
    {
        yield return new WaitForSeconds(s);
        // Stops the quiz music and closes the card. Clearing _nearest makes Update offer the
        // nearest pin again on its next frame.
        MusicDirector.Instance?.StopQuiz();
        Hud.CloseCard();
        _nearest = null;
    }
    void Update()
    {
        // Gamepad A interacts with the nearest pin in reach.
        if (!Tv.Active && !Hud.CardOpen && !ObjectScene.IsOpen && Player != null)
            foreach (var pad in Gamepad.all)
                if (pad.buttonSouth.wasPressedThisFrame)
                {
                    // Only the first pad pressed this frame counts. The nearest pin by full
                    // distance is checked against InteractRadius horizontally, and an out-of-reach
                    // press does nothing.
                    var near = NearestMarker(Player.position);
                    if (near != null && Vector3.Distance(new Vector3(near.transform.position.x, 0, near.transform.position.z),
                                                         new Vector3(Player.position.x, 0, Player.position.z)) <= InteractRadius)
                        Interact(near);
                    break;
                }

        if (_quizActive)
        {
            float left = _quizEnds - Time.time;
            if (_quizEnds != float.MaxValue)
            {
                // On timeout, Update calls Answer with -1, the same entry point as a tap.
                // Otherwise the timer shows the seconds left against the full length.
                if (left <= 0f) Answer(-1);
                else Hud.QuizTimer(left, _quizEnds - _quizStarted);
            }
        }

        // Everything below needs places and a player.
        if (_places.Count == 0 || Player == null) return;
        var frame = GameBootstrap.Frame;

        // spawn nearby ones, retire distant ones
        if (Time.time > _nextSpawn)
        {
            // Every place is converted to local coordinates once a second.
            _nextSpawn = Time.time + 1f;
            var pp = Player.position;
            foreach (var p in _places)
            {
                var (lx, lz) = frame.ToLocal(p.Latitude, p.Longitude);
                var pos = new Vector3((float)lx, 0, (float)lz);
                float dist = new Vector2(pos.x - pp.x, pos.z - pp.z).magnitude;
                bool have = _markers.TryGetValue(p, out var existing);
                // own stories (numeric ids) show up from further away
                float reach = long.TryParse(p.StoryId, out _) ? Mathf.Max(SpawnRadius, 10000f) : SpawnRadius;
                bool shown = Filter == null || Filter(p);
                if (dist < reach && !have && shown)
                {
                    var m = PlaceMarker.Create(p, pos, transform, IsDiscovered(p), IsClaimedByMe(p),
                        !IsInfoOnly(p) && ClaimedByOther(p, out var owner), ClaimedByOther(p, out var owner2) ? owner2 : null);
                    _markers[p] = m;
                    if (m.ClaimedByOther) Debug.Log($"Stängsel: {p.Name} ({m.OtherOwner})");
                }
                else if (have && (dist > reach + 80f || !shown))
                {
                    Destroy(existing.gameObject);
                    _markers.Remove(p);
                }
            }
        }

        // Every 120 s, and only when some spawned pin is a walker, the area is fetched again to
        // move those pins.
        if (!_areaLoading && Time.time > _nextMoverRefresh)
        {
            _nextMoverRefresh = Time.time + 120f;
            bool busy = false;
            foreach (var m in _markers.Values) if (m != null && m.Walker) { busy = true; break; }
            if (busy) StartCoroutine(RefreshMovers());
        }

        // spawn radius follows the camera distance
        SpawnRadius = Mathf.Clamp(ViewMeters() * 1.5f, 450f, 1500f);

        // fetch again when the player leaves the loaded area
        if (!_areaLoading && Time.time > _nextRefetch &&
            ViewLimits.NeedsRefetch((double)(Player.position - _areaCenter).magnitude, _fetchedMeters, ViewMeters()))
        {
            _nextRefetch = Time.time + 20f;
            var (lat, lon) = frame.ToLatLon(Player.position.x, Player.position.z);
            StartCoroutine(LoadArea(lat, lon, GameBootstrap.Current));
        }

        if (Time.time > _nextStack) { _nextStack = Time.time + 1f; StackSigns(); }
        int settleBudget = 8;       // a few per frame, so a crowd settles over several frames
        foreach (var sm in _markers.Values)
            if (sm != null && !sm.Settled && settleBudget > 0) { sm.TrySettle(); settleBudget--; }

        PlaceMarker nearest = null;
        float best = InteractRadius;

        // walk-in: stopping on a pin discovers or opens it
        PlaceMarker walkAway = null, walkIn = null;
        var flat = new Vector3(Player.position.x, 0, Player.position.z);
        // The step is the horizontal movement since the previous frame.
        var step = flat - _lastPlayerPos;
        _lastPlayerPos = flat;

        // Scene closed via its own button: don't walk back into an instant reopen.
        if (ObjectScene.IsOpen) _sceneWasOpen = true;
        else if (_sceneWasOpen)
        {
            _sceneWasOpen = false;
            MarkInside();
        }

        // Squared thresholds: 0.0004 is a step of 2 cm and 25 is 5 m. A longer jump in one frame
        // counts as standing still.
        bool walking = step.sqrMagnitude > 0.0004f   // jitter stays below this
                    && step.sqrMagnitude < 5f * 5f;  // jumps above this don't count as walking
        _stillTime = walking ? 0f : _stillTime + Time.deltaTime;
        if (!_stepArmed && (flat - _triggerPos).magnitude >= StepRearm)
            _stepArmed = true;
        // A trigger needs the player armed and standing still for at least 0.35 s.
        bool pause = _stepArmed && _stillTime >= StepPause;
        float inDist = float.MaxValue;
        // During a pause, the closest pin within DiscoverRadius is chosen and the other candidate
        // cleared, so at most one of walkIn and walkAway is set. Separately, the nearest
        // discovered pin within InteractRadius becomes the button target.
        foreach (var m in _markers.Values)
        {
            float d = Vector3.Distance(new Vector3(m.transform.position.x, 0, m.transform.position.z), flat);
            bool disc = IsDiscovered(m.Place);
            if (pause && d <= DiscoverRadius && d < inDist)
            { inDist = d; if (disc) { walkIn = m; walkAway = null; } else { walkAway = m; walkIn = null; } }

            if (disc && d < best) { best = d; nearest = m; }
        }

        // While the scene is open, all action targets are dropped and the button is hidden.
        if (ObjectScene.IsOpen)
        {
            if (_nearest != null || _nearUser != null || _nearNote != null)
            { _nearest = null; _nearUser = null; _nearNote = null; Hud.HideAction(); }
            return;
        }
        // MarkInside runs before the interaction so the same stop cannot trigger again next frame.
        if (walkAway != null && !Hud.CardOpen) { MarkInside(); Interact(walkAway); return; }
        if (walkIn != null && !Hud.CardOpen) { MarkInside(); Interact(walkIn); return; }

        if (nearest != _nearest)
        {
            _nearest = nearest;
            if (nearest == null) Hud.HideAction();
            else
            {
                bool disc = IsDiscovered(nearest.Place);
                Hud.ShowAction((disc ? S.Open : S.Discover) + ": " + Short(nearest.Place.Name, 28),
                    () => Interact(nearest));
            }
        }
        else if (_nearest != null && !Hud.CardOpen)
        {
            bool disc = IsDiscovered(_nearest.Place);
            var target = _nearest;
            Hud.ShowAction((disc ? S.Open : S.Discover) + ": " + Short(_nearest.Place.Name, 28),
                () => Interact(target));
        }

        // nearby users and notes use the same action button; pins come first
        UserTag nearUser = nearest == null && !Hud.CardOpen ? NearestUser(UserRadius) : null;
        bool userChanged = nearUser != _nearUser;
        if (userChanged)
        {
            _nearUser = nearUser;
            if (nearUser != null)
                Hud.ShowAction(S.Open + ": " + Short(nearUser.Name, 28),
                    () => ObjectScene.Instance?.OpenUser(nearUser.Name, nearUser.Level, nearUser.Online, nearUser.Info, nearUser.Cid));
            else if (nearest == null) Hud.HideAction();
        }

        NoteTag nearNote = nearest == null && nearUser == null && !Hud.CardOpen ? NoteTag.Nearest(Player.position, NoteRadius) : null;
        // When the user target goes away, the code above hides the button, so an unchanged note is
        // shown again.
        if (nearNote != _nearNote || (userChanged && nearNote != null))
        {
            _nearNote = nearNote;
            if (nearNote != null)
                Hud.ShowAction(S.Open + ": " + (nearNote.Mine ? S.NoteMine : S.NoteTitle),
                    () => ObjectScene.Instance?.OpenNote(nearNote));
            else if (nearest == null && nearUser == null) Hud.HideAction();
        }
    }

    UserTag NearestUser(float max)
    {
        // Compares squared horizontal distances, starting from max squared. Null tags are skipped.
        UserTag best = null; float bestSq = max * max;
        var pp = Player.position;
        foreach (var t in UserTag.All)
        {
            if (t == null) continue;
            var p = t.transform.position;
            float d = (p.x - pp.x) * (p.x - pp.x) + (p.z - pp.z) * (p.z - pp.z);
            if (d < bestSq) { bestSq = d; best = t; }
        }
        return best;
    }

    void OnDestroy() => WorldTap.OnTap -= OnWorldTap;

    /// <summary>Tap in the world: opens users and notes, interacts with pins in reach or walks to them, otherwise walks to the tapped ground.
    /// Distances are horizontal only.</summary>
    void OnWorldTap(Vector2 screen)
    {
        // Taps are ignored while a card is open, while the scene covers the view, or without a
        // main camera.
        if (Hud.CardOpen || ObjectScene.Covering || Camera.main == null) return;
        // All hits up to 400 m, triggers included, sorted nearest first because RaycastAll returns
        // them in no set order.
        var hits = Physics.RaycastAll(Camera.main.ScreenPointToRay(screen), 400f, ~0, QueryTriggerInteraction.Collide);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        // The nearest hit carrying a user, note, hub or pin decides the tap. Hits carrying none of
        // these are skipped.
        foreach (var hit in hits)
        {
            var user = hit.collider.GetComponentInParent<UserTag>();
            if (user != null) { ObjectScene.Instance?.OpenUser(user.Name, user.Level, user.Online, user.Info, user.Cid); return; }
            var note = hit.collider.GetComponentInParent<NoteTag>();
            if (note != null)
            {
                float nd = Vector3.Distance(new Vector3(note.transform.position.x, 0, note.transform.position.z),
                                            new Vector3(Player.position.x, 0, Player.position.z));
                // A note within 4 m opens at once. Otherwise the player walks to it and it opens
                // on arrival, or the toast gives the metres left: at 9.3 m that is CeilToInt(5.3)
                // = 6.
                if (nd <= NoteRadius) ObjectScene.Instance?.OpenNote(note);
                else if (Walker != null)
                {
                    var target = note;
                    Walker.WalkTo(note.transform.position, () =>
                    {
                        if (target != null) ObjectScene.Instance?.OpenNote(target);
                    }, 1.2f, false);
                    TapRing.Show(note.transform.position);
                }
                else Hud.Toast(string.Format(S.GoCloser, Mathf.CeilToInt(nd - NoteRadius)), 2.2f);
                return;
            }
            var hub = hit.collider.GetComponentInParent<HubMarker>();
            if (hub != null) { OnHubTap?.Invoke(hub); return; }
            var marker = hit.collider.GetComponentInParent<PlaceMarker>();
            if (marker == null) continue;
            float d = Vector3.Distance(new Vector3(marker.transform.position.x, 0, marker.transform.position.z),
                                       new Vector3(Player.position.x, 0, Player.position.z));
            bool disc = IsDiscovered(marker.Place);
            // The reach depends on state: InteractRadius for discovered pins and DiscoverRadius
            // for undiscovered ones.
            float reach = disc ? InteractRadius : DiscoverRadius;
            if (d <= reach) Interact(marker);
            else if (Walker != null) { WalkToMarker(marker, false); TapRing.Show(marker.transform.position); }
            else Hud.Toast(string.Format(disc ? S.GoCloser : S.WalkInto, Mathf.CeilToInt(d - reach)), 2.2f);
            return;
        }
        // Only taps that hit no pin, user, note or hub reach ground walking.
        if (Walker == null) return;
        // the first solid hit that isn't the player is the walk target
        foreach (var hit in hits)
            if (!hit.collider.isTrigger && !hit.collider.transform.IsChildOf(Player))
            {
                var dir = hit.point - Player.position; dir.y = 0;
                // too far away to be a walkable target
                if (dir.magnitude > 150f) break;
                // A second tap within 0.45 s and 90 px walks fast. Resetting the time to -10 makes
                // a third quick tap walk slowly again.
                bool fast = Time.unscaledTime - _lastGroundTap < 0.45f && (screen - _lastGroundTapPos).magnitude < 90f;
                _lastGroundTap = fast ? -10f : Time.unscaledTime;
                _lastGroundTapPos = screen;
                Walker.WalkTo(hit.point, null, 0.5f, fast);
                TapRing.Show(hit.point);
                break;
            }
    }

    void WalkToMarker(PlaceMarker m, bool fast)
    {
        // Both reaches give a stopping distance of 1.5 with the default radii: half of 20 and half
        // of 3 are both capped at 1.5.
        float reach = IsDiscovered(m.Place) ? InteractRadius : DiscoverRadius;
        var target = m;
        Walker.WalkTo(m.transform.position, () =>
        {
            // On arrival, only a discovered pin is opened. An undiscovered one is left to the
            // walk-in stop in Update.
            if (target != null && IsDiscovered(target.Place)) Interact(target);
        }, Mathf.Min(reach * 0.5f, 1.5f), fast);
    }

    /// <summary>Tap on the map: walk to the nearest note or pin within the pick radius, otherwise to the point.</summary>
    public void MapTap(Vector3 world, float pickRadius, bool fast)
    {
        // Notes win over pins. A pin is chosen only by horizontal distance within pickRadius, and
        // otherwise the player walks to the point at their own height.
        if (Hud.CardOpen || ObjectScene.IsOpen || Walker == null) return;
        var note = NoteTag.Nearest(world, pickRadius);
        if (note != null)
        {
            var target = note;
            Walker.WalkTo(note.transform.position, () =>
            {
                if (target != null) ObjectScene.Instance?.OpenNote(target);
            }, 1.2f, fast);
            return;
        }
        PlaceMarker best = null;
        float bd = pickRadius;
        foreach (var m in _markers.Values)
        {
            if (m == null) continue;
            var d = m.transform.position - world; d.y = 0;
            if (d.magnitude < bd) { bd = d.magnitude; best = m; }
        }
        if (best != null) WalkToMarker(best, fast);
        else Walker.WalkTo(new Vector3(world.x, Player.position.y, world.z), null, 0.5f, fast);
    }

    PlayerController _walker;
    /// <summary>
    /// Looked up lazily and cached once found. It is looked up again while it is still null.
    /// </summary>
    PlayerController Walker => _walker != null ? _walker : _walker = Player != null ? Player.GetComponent<PlayerController>() : null;

    IEnumerator LoadProgress()
    {
        // When progress changes, pins known to progress are refreshed and the status is redrawn.
        Progress.Changed = () =>
        {
            foreach (var m in _markers.Values)
                if (m != null && (Progress.Has(m.Place) || Progress.HasClaim(m.Place)))
                    m.SetState(true, IsClaimedByMe(m.Place));
            RefreshStatus();
        };
        // The cached state is shown first, then replaced when Progress.Load finishes.
        Progress.LoadCached();      // last known state, before the request comes back
        RefreshStatus();
        yield return Progress.Load();
    }

    /// <summary>
    /// Info-only places always count as discovered, so they never need walk-in discovery.
    /// </summary>
    public static bool IsDiscovered(HhPlace p) => IsInfoOnly(p) || GameState.IsDiscovered(Key(p)) || Progress.Has(p);
    /// <summary>Activities and people are information only; they take no quiz.</summary>
    public static bool IsInfoOnly(HhPlace p)
    {
        var t = PlaceKinds.FromItemType(p?.ItemType);
        return t == PlaceKind.Event || t == PlaceKind.Person;
    }
    /// <summary>Mine if this run already claimed it, the loaded progress has the claim, or the logged-in account is the claim user.</summary>
    public static bool IsClaimedByMe(HhPlace p)
    {
        // Checks run from the cheapest to the most costly: this run's claims, then loaded
        // progress, then the raw claim user.
        if (GameState.IsClaimed(Key(p))) return true;
        if (Progress.HasClaim(p)) return true;
        if (!Session.LoggedIn || !(p.ClaimUserRaw is JObject jo)) return false;
        return IsMe(jo);
    }

    /// <summary>Same account? cid beats the displayed name.</summary>
    static bool IsMe(JObject jo)
    {
        if (!Session.LoggedIn) return false;
        // "cid" is read first and "Id" only when "cid" is missing. A positive id decides by
        // itself.
        int.TryParse((string)jo["cid"] ?? (string)jo["Id"], out int id);
        if (id > 0) return id == Session.Cid;
        string owner = (string)jo["ClaimOwnerName"];
        // Without an id, the names must both be non-empty and match after trimming, ignoring case,
        // so " Abc " matches "abc".
        return !string.IsNullOrEmpty(owner) && !string.IsNullOrEmpty(Session.Name)
            && string.Equals(owner.Trim(), Session.Name.Trim(), System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Provider "Wikipedia" with no story id and the name "Slott" gives "Wikipedia:Slott". This key
    /// is what GameState stores discoveries and claims under.
    /// </summary>
    public static string Key(HhPlace p) => p.ProviderName + ":" + (p.StoryId ?? p.Name);

    public PlaceMarker NearestMarker(Vector3 pos, bool undiscoveredOnly = false)
    {
        PlaceMarker best = null; float bestD = float.MaxValue;
        foreach (var m in _markers.Values)
        {
            // With undiscoveredOnly, pins that are discovered, info-only or walkers are skipped.
            // Distance here includes height.
            if (undiscoveredOnly && (IsDiscovered(m.Place) || IsInfoOnly(m.Place) || m.Walker)) continue;
            float d = Vector3.Distance(m.transform.position, pos);
            if (d < bestD) { bestD = d; best = m; }
        }
        return best;
    }

    public static bool IsWreckPlace(HhPlace p) =>
        p is { } hp && (hp.ItemType?.ItemName ?? "").Contains("båtlämning")
        || (p?.Name ?? "").StartsWith("Fartygs-/båtlämning");

    /// <summary>Discovers a place reached from below, e.g. a wreck while diving.</summary>
    public void DiscoverFromDepth(HhPlace p, Vector3 at)
    {
        // Discovers a place the same way Interact does, but without the step-in hint and without
        // setting _open. The pin is optional.
        if (p == null || IsDiscovered(p)) return;
        string key = Key(p);
        bool gainedXp = GameState.Discover(key, DiscoverXp);
        _markers.TryGetValue(p, out var m);
        if (m != null) { m.Reveal(); m.SetState(true, GameState.IsClaimed(key)); }
        StartCoroutine(Progress.Report(p,
            firstDiscoverer => { if (firstDiscoverer) Hud.Toast(S.FirstDiscoverer, 3.5f); },
            pts => { if (m != null) GameEvents.RaisePoints(m, pts); }));
        MusicDirector.LcEvent("find"); Celebrate.Instance?.FloatText(at + Vector3.up * 3f, S.Discovered, Color.white);
        if (gainedXp) Hud.Toast(S.TicketEarned, 2.5f);
        if (m != null) GameEvents.RaiseDiscovered(m, Session.LoggedIn ? -1 : DiscoverXp);
        RefreshStatus();
    }

    static int MaxSigns => Dock.Mobile ? 5 : 8;

    /// <summary>Gives close pins distinct sign slots, nearest first; pins past the slot or sign limit are marked crowded.</summary>
    void StackSigns()
    {
        // Walkers are excluded from the list. Only pins within 250 m of the player, in full 3D
        // distance, are sorted nearest first.
        var pp = Player != null ? Player.position : Vector3.zero;
        _stackTmp.Clear();
        foreach (var m in _markers.Values)
            if (m != null && !m.Walker && (m.transform.position - pp).sqrMagnitude < 250f * 250f)
                _stackTmp.Add(m);
        _stackTmp.Sort((a, b) => {
            var ad = a.transform.position - pp; float da = ad.sqrMagnitude;
            return da.CompareTo((b.transform.position - pp).sqrMagnitude); });
        var taken = new HashSet<int>();
        for (int i = 0; i < _stackTmp.Count; i++)
        {
            var m = _stackTmp[i];
            taken.Clear();
            for (int j = 0; j < i; j++)
            {
                var n = _stackTmp[j];
                var d = m.transform.position - n.transform.position; d.y = 0;
                // Because nearer pins come first in the list, their slots were set earlier in this
                // pass, and pins within 2.5 m horizontally block those slots.
                if (d.sqrMagnitude < 2.5f * 2.5f) taken.Add(n.SignStack);
            }
            int st = 0; while (taken.Contains(st)) st++;
            // Example: five pins on one spot get slots 0, 1, 2 and 3, and the fifth finds slot 4,
            // is marked crowded and is clamped to 3. Pins past the MaxSigns-th nearest are crowded
            // whatever their slot.
            m.SignCrowded = st >= 4 || i >= MaxSigns;
            m.SignStack = Mathf.Min(st, MaxStack - 1);
        }
        // walkers never take a slot
        foreach (var m in _markers.Values) if (m != null && m.Walker) { if (m.SignStack != 0 || m.SignCrowded) { m.SignStack = 0; m.SignCrowded = false; } }
    }

    // no walk-in trigger until the player has moved away from here
    void MarkInside()
    {
        // Stores the player's horizontal position as the point to move StepRearm away from before
        // walk-in can trigger again.
        _stepArmed = false; _stillTime = 0f;
        _triggerPos = new Vector3(Player.position.x, 0, Player.position.z);
    }

    /// <summary>Discovers an undiscovered place, starts the quiz on someone else's, otherwise opens the card.</summary>
    public void Interact(PlaceMarker m)
    {
        // While flying, undiscovered pins cannot be discovered, though discovered ones can still
        // open.
        if (m != null && Flight.Active && !IsDiscovered(m.Place)) return;   // no discoveries while flying
        // a covered wreck is reached by diving
        if (m != null && !IsDiscovered(m.Place) && IsWreckPlace(m.Place) && !Craft.Diving
            && Physics.Raycast(m.transform.position + Vector3.up * 5f, Vector3.down, 10f, 1 << 27, QueryTriggerInteraction.Ignore))
        { Hud.Toast(S.SubHint, 4f); return; }
        string key = Key(m.Place);
        // Discovery reveals the pin and sets _open so a claim can follow, but no card is opened.
        if (!IsDiscovered(m.Place))
        {
            // First arrival: glow + give the immediate XP. The full quiz runs when "Claim" is tapped.
            bool gainedXp = GameState.Discover(key, DiscoverXp);
            m.Reveal();
            StartCoroutine(Progress.Report(m.Place,
                firstDiscoverer => { if (firstDiscoverer) Hud.Toast(S.FirstDiscoverer, 3.5f); },
                pts => GameEvents.RaisePoints(m, pts)));
            MusicDirector.LcEvent("find"); m.SetState(true, GameState.IsClaimed(key));
            Celebrate.Instance?.FloatText(m.transform.position + Vector3.up * 6f, S.Discovered, Color.white);
            if (gainedXp) Hud.Toast(S.TicketEarned, 2.5f);
            GameEvents.RaiseDiscovered(m, Session.LoggedIn ? -1 : DiscoverXp);
            RefreshStatus();
            _open = m;
            Hud.Toast(S.StepInHint, 3f);
            return;
        }
        // Someone else's pin that this run has not claimed, and that is not info-only, starts the
        // quiz before any card is shown.
        if (m.ClaimedByOther && !GameState.IsClaimed(key) && !IsInfoOnly(m.Place))
        {
            // someone else's pin: the quiz comes first, the text names the current guardian
            _open = m;
            _enterAfterQuiz = true;
            Hud.Toast(string.Format(S.FenceOther, string.IsNullOrEmpty(m.OtherOwner) ? "?" : m.OtherOwner), 3.5f);
            StartQuiz();
            return;
        }
        ShowCardFor(m);
    }

    IEnumerator ShowCardLater(PlaceMarker m, float s)
    {
        yield return new WaitForSeconds(s);
        // A pin destroyed during the wait compares equal to null and is skipped.
        if (m != null) ShowCardFor(m);
    }

    /// <summary>Open a loaded place by its story id, the same card the pin opens. False if the place isn't loaded.</summary>
    public bool OpenStory(string storyId)
    {
        // Searches only spawned pins, matching either id, so a place that is loaded but far away
        // returns false.
        if (string.IsNullOrEmpty(storyId) || ObjectScene.IsOpen) return false;
        foreach (var m in _markers.Values)
            if (m != null && m.Place is { } pl && (pl.StoryId == storyId || pl.TelroRixId == storyId))
                { ShowCardFor(m); return true; }
        return false;
    }

    void ShowCardFor(PlaceMarker m)
    {
        string key = Key(m.Place);
        _open = m;
        var pl = m.Place;
        // The meta line is only used for the HUD card, when there is no ObjectScene.
        string meta = ContentTag(pl) + "   ·   " + pl.ItemType?.ItemName + "   ·   " + S.Source + ": " + SourceWithLicense(pl) +
                      (string.IsNullOrEmpty(pl.Description) ? "" : "\n" + pl.Description);
        string ownerLine;
        string owner;
        if (!IsClaimedByMe(m.Place))
        {
            owner = OwnerName(pl);
            ownerLine = !string.IsNullOrEmpty(owner) ? S.Guardian + ": " + owner : S.NoGuardian;
        }
        else ownerLine = S.Guardian + ": " + S.You;
        string site = !string.IsNullOrEmpty(pl.Wplink) ? pl.Wplink : null;
        // info-only places open too, but without a claim row
        bool canClaim = !IsInfoOnly(pl) && !IsClaimedByMe(pl);
        if (IsInfoOnly(pl)) ownerLine = null;
        if (ObjectScene.Instance != null)
            ObjectScene.Instance.Open(pl, m.Kind, PlaceMarker.KindColor(m.Kind), canClaim, ownerLine);
        else
            Hud.ShowCard(pl.Name, meta, ownerLine, pl.Image, site, !GameState.IsClaimed(key));
    }

    /// <summary>Claimed by someone who isn't the current player. Response is claimuser{cid,ClaimOwnerName}.</summary>
    static bool ClaimedByOther(HhPlace p, out string owner)
    {
        owner = null;
        if (p.ClaimUserRaw is not JObject jo) return false;
        // Example: a claim user whose "cid" is "0" and whose name is missing counts as no claim.
        // With a name, or with a positive id that is not mine, it counts as someone else's.
        int.TryParse((string)jo["cid"] ?? (string)jo["Id"], out int id);
        owner = (string)jo["ClaimOwnerName"];
        if (id <= 0 && string.IsNullOrEmpty(owner)) return false;
        return !IsMe(jo);
    }

    static string OwnerName(HhPlace p)
    {
        // Returns null when the claim user is not a JSON object or has no name.
        if (p.ClaimUserRaw is not JObject jo) return null;
        return (string)jo["ClaimOwnerName"];
    }

    public string County => _county;

    /// <summary>Country of the current area fetch.</summary>
    public string CountryName => _country;

    /// <summary>What surrounds a point: pins in range, their types, the nearest one and the nearest creature.</summary>
    public struct LcSnap
    {
        public int objects, kind;
        public List<int> types;      // story type per object, at most 500; kind/objectDistance are the nearest one's
        public float objectDistance, visited, creature, creatureSpeed;
    }

    public LcSnap Snapshot(Vector3 p, float radius = 60f)
    {
        // -1 marks no nearest object and no creature, and a kind of -1 means nothing in range.
        var s = new LcSnap { kind = -1, types = new List<int>(), objectDistance = -1f, creature = -1f, creatureSpeed = 0f, };
        float nearest = float.MaxValue, nearestCreature = float.MaxValue; int found = 0; PlaceMarker creature = null;
        foreach (var m in _markers.Values)
        {
            if (m == null) continue;
            var o = m.transform.position - p; o.y = 0;
            float d = o.magnitude;
            // Creatures are searched across all pins, before the radius test, so the nearest one
            // can lie outside the radius.
            if (m.Kind == PlaceKind.Creature && d < nearestCreature) { nearestCreature = d; creature = m; }
            if (d > radius) continue;
            s.objects++;
            int t = StoryType(m);
            if (s.types.Count < 500) s.types.Add(t);
            if (IsDiscovered(m.Place)) found++;
            if (d < nearest) { nearest = d; s.kind = t; s.objectDistance = d; }
        }
        // Example: 3 discovered out of 4 in range gives 0.75, and no objects gives 0.
        s.visited = s.objects > 0 ? (float)found / s.objects : 0f;
        // nearest creature within 500 m, with its speed since the last snapshot
        if (creature != null && nearestCreature < 500f)
        {
            s.creature = nearestCreature;
            // Speed is measured only when the same creature was the nearest one in the previous
            // snapshot, and it is capped at 30. After a change of creature the speed is 0.
            if (_creatureLast.TryGetValue(creature, out var was) && Time.time > was.t)
                s.creatureSpeed = Mathf.Min(30f, (creature.transform.position - was.at).magnitude / (Time.time - was.t));
            // only the current nearest creature is tracked
            _creatureLast.Clear();
            _creatureLast[creature] = (creature.transform.position, Time.time);
        }
        return s;
    }

    /// <summary>Provider name plus its licence, when the source has one.</summary>
    public static string SourceWithLicense(HhPlace p)
    {
        string provider = p?.ProviderName ?? "";
        string owner = provider.ToLowerInvariant();
        // Maps the provider name to the type ids 9, 11 and 17, the same numbers StoryType uses. A
        // licence is added only for those three.
        int itemType = owner.Contains("wikipedia") ? 9
            : (owner.Contains("isof") || owner.Contains("institutet för språk")) ? 11
            : (owner.Contains("kungliga biblioteket") || owner == "kb" || owner.Contains("svenska dagstidningar")) ? 17
            : -1;
        string license = itemType > 0 ? ContentLabel.SourceLicense(itemType) : null;
        return license != null ? provider + " (" + license + ")" : provider;
    }

    /// <summary>Content label for a place: Spel / Fakta / Sägen, with licence and approximate-place notes.</summary>
    public static string ContentTag(HhPlace p, bool gameFigure = false)
    {
        if (p == null) return "";
        var owner = (p.ProviderName ?? "").ToLowerInvariant();
        // Only the ISOF providers pass a source type. All others classify by item type id and
        // period, which are 0 when unparsable.
        int itemType = (owner.Contains("isof") || owner.Contains("institutet för språk")) ? 11 : -1;
        int.TryParse(p.ItemType?.Id, out int itemTypeId);
        int.TryParse(p.TimePeriodId, out int period);
        var kind = ContentLabel.Classify(itemType, itemTypeId, period, gameFigure);
        string fallback = kind == ContentLabel.Kind.Close ? "Spel"
            : kind == ContentLabel.Kind.Legend ? "Sägen"
            : "Fakta";
        string back = GeoLang.T(ContentLabel.LangKey(kind), fallback);
        // For sources without a licence of their own, a licence recorded by GameKsam for the story
        // id is appended.
        if (ContentLabel.SourceLicense(itemType) == null && p.StoryId != null && GameKsam.Licenses.TryGetValue(p.StoryId, out var fig)) back += " · " + fig;
        if (ContentLabel.ApproximatePlace(itemType, false)) back += " · " + GeoLang.T("ContentApproxPlace", "Ungefärlig plats");
        return back;
    }

    /// <summary>Story type id from the pin kind and its provider.</summary>
    static int StoryType(PlaceMarker m)
    {
        // Events and own pins are checked first. After that, the first provider substring that
        // matches wins, and "kb" must match exactly.
        if (m.Kind == PlaceKind.Event) return 15;
        if (m.Own) return 0;
        string p = (m.Place?.ProviderName ?? "").ToLowerInvariant();
        if (p.Contains("k-samsök") || p.Contains("ksam")) return 1;
        if (p.Contains("musikverket")) return 2;
        if (p.Contains("europeana")) return 4;
        if (p.Contains("wikipedia")) return 9;
        if (p.Contains("isof") || p.Contains("institutet för språk")) return 11;
        if (p.Contains("kyrka")) return 13;
        if (p.Contains("kungliga biblioteket") || p == "kb") return 17;
        return -1;
    }

    public void RefreshStatus()
    {
        // logged in shows the account's score
        int xp = Progress.Loaded ? Progress.Score : GameState.Xp;
        int found = Progress.Loaded ? Progress.Discovered : GameState.DiscoveredCount;
        // Negative server claim counts are treated as 0, and this run's local claims are added on
        // top.
        int claim = Progress.Loaded ? Mathf.Max(Progress.Claims, 0) + GameState.ClaimedCount : GameState.ClaimedCount;
        Hud.SetStatus(xp, found, claim);
        int level = Levels.FromXp(xp);
        var walker = Player != null ? Player.GetComponent<PlayerController>() : null;
        if (walker != null && walker.Avatar != null) walker.Avatar.SetLevel(level);
        // A level-up is raised only after the first call, and only when the level rises.
        if (_level >= 0 && level > _level) GameEvents.RaiseLevelUp(level);
        _level = level;
    }

    /// <summary>
    /// With max 28, a 40-character name becomes 27 characters plus an ellipsis. Null or short
    /// strings are returned unchanged.
    /// </summary>
    static string Short(string s, int max) => string.IsNullOrEmpty(s) || s.Length <= max ? s : s.Substring(0, max - 1) + "…";
}
