/*
 * Runs one guided walk per HUD. Opening a guide place fetches the guide's description and the
 * account's pass state, then shows a panel to start, stop, buy or redeem a code; starting
 * downloads each stop's story and tracks the walk. The walk state (Active) is saved in PlayerPrefs
 * after each change, pushed to the server a few seconds later, merged back from the server's copy,
 * and restored at startup. Update drives panel hiding, the compass arrow, phone GPS arrival, group
 * sync, the delayed push and, every half second, stop arrival, path, prologs and quest text. A
 * coroutine plays newsflashes between stops, and static members expose the running guide to other
 * code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TelroRix.Shared.Game;
using TelroRix.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>Guide pass: buy a pass for the guide nearby and follow its stops
/// in story order. The pass is bound to the game account and checked on the
/// server.</summary>
public class GuidePass : MonoBehaviour
{
    /// <summary>
    /// The one instance made by Create. Every static member reads through it, and returns a default
    /// or does nothing while it is null.
    /// </summary>
    static GuidePass _inst;
    Hud _hud;
    Transform _player;

    RectTransform _panel;
    Text _title, _status;
    /// <summary>
    /// Three buttons reused for every panel state; SetButtons relabels them, rewires their clicks
    /// and hides those it is not given.
    /// </summary>
    Button _b1, _b2, _b3;
    InputField _codeInput;
    RectTransform _codeRow;

    /// <summary>
    /// The guide as the location API describes it for the opened place, with pass state laid over
    /// it by LoadAccess. It lives until the next Load clears it, and StartGuide copies it into an
    /// Active.
    /// </summary>
    sealed class Info
    {
        public int GuideId;
        public string Name;
        public bool RequireAccess;
        public bool HasAccess;
        public bool IamAdmin;
        public DateTime Until;
        public string AccessUntil;
        /// <summary>
        /// Fallback prices, shown only when neither the location reply nor pay.php gives a usable
        /// price and the store has no localized price.
        /// </summary>
        public int Price = 19, DayPrice = 49;
        /// <summary>
        /// In test mode nothing is locked; otherwise GuideLock decides from the flags passed as 0
        /// or 1, the raw AccessUntil string and the current UTC time. Refresh picks its panel state
        /// from this.
        /// </summary>
        public bool Locked { get { return !TestMode.On && GuideLock.NeedsUnlock(RequireAccess ? 1 : 0, HasAccess ? 1 : 0, AccessUntil, IamAdmin, DateTimeOffset.UtcNow); } }
        /// <summary>
        /// Stop story ids in walk order; StartGuide fetches them in this order, so this list sets
        /// the order of Active.Stops.
        /// </summary>
        public List<string> StoryIds = new List<string>();
        public bool Stripe, Test;            // betal direkt via Stripe
        public int StartMap;                 // 1 = starta i historiskt kartläge
        public string HistLayer;             // historiskt kartlager, standard "hek"
        public string BgMusicId;
        /// <summary>
        /// Defaults to true so that a reply without the UseBgMusic field keeps music on; Load only
        /// reads the flag when the field is present.
        /// </summary>
        public bool UseBgMusic = true;
        public bool IgnoreSpecificBgMusic;
        public bool MultipleTimePeriods;
        public bool IsSequential = true;
        public int TimePeriodId;
        /// <summary>
        /// True by default, but LoadAccess overwrites it with Buyable == 1, so a successful access
        /// reply without the field makes the guide not buyable.
        /// </summary>
        public bool Buyable = true;
        public bool UseNewsFlash;
        public int GuideType;                 // 2 = mysteriespel
        public List<Flash> Flashes = new List<Flash>();
        public List<Clue> Clues = new List<Clue>();
        public List<Prolog> Prologs = new List<Prolog>();
    }
    /// <summary>
    /// One stop of the walk, saved with JsonUtility inside Active, so only its public fields
    /// survive a restart. Code that marks a stop visited either clears Skipped or only acts on
    /// stops that are not skipped.
    /// </summary>
    [Serializable] class Stop
    {
        public string Id, Name;
        public double Lat, Lon;
        /// <summary>
        /// Visited is set by in-game proximity in Update, by GPS, by a group member's report or by
        /// the server copy; Skipped is set by SkipNext and by the server copy.
        /// </summary>
        public bool Visited, Skipped;
        public bool Physical;                 // har passerat platsen fysiskt
        public int TimePeriod;                // 0 = gäller alltid
    }
    /// <summary>
    /// Intro pages for the walk. TryProlog pairs Texts[k] with Images[k] and Audios[k] by index, so
    /// the image and audio lists may be shorter than the texts.
    /// </summary>
    [Serializable] class Prolog
    {
        public string Id, StoryId, Title;
        public List<string> Texts = new List<string>();
        public List<string> Images = new List<string>();
        public List<string> Audios = new List<string>();
    }
    /// <summary>
    /// A mystery guide's clue, matched to the stop whose Id equals StoryId.
    /// </summary>
    [Serializable] class Clue
    {
        public string StoryId, Title, Text;
    }
    /// <summary>
    /// A newsflash. Played is saved with the walk and merged with the server copy, so a played
    /// flash is not picked again; Volume is scaled by 0.9 and clamped at playback.
    /// </summary>
    [Serializable] class Flash
    {
        public string Id, StoryId;            // StoryId 0 = allmän nyhet
        public string Url, Title, Desc, Town, Year;
        public int DelaySec, TimePeriod;
        public bool Played;
        public float Volume = 1f;
    }
    /// <summary>
    /// The running walk. The whole object is serialized with JsonUtility into PlayerPrefs under
    /// PActive, so public fields added here become part of the saved format, while properties and
    /// methods are not saved. A GuideId of -1 marks a smoke-test walk that is neither written nor
    /// synced.
    /// </summary>
    [Serializable] class Active
    {
        public int GuideId;
        public string Name;
        public string HistLayer;
        public string BgMusicId;
        public bool UseBgMusic = true;
        public bool IgnoreSpecificBgMusic;
        public bool MultipleTimePeriods;
        public bool IsSequential = true;
        public int TimePeriodId;
        public bool UseNewsFlash;
        public int GuideType;                 // 2 = mysteriespel
        /// <summary>
        /// Set once the ending panel has been shown, so Update shows it only once; ToProgress also
        /// reports the walk as done when this is set.
        /// </summary>
        public bool DoneShown;
        public bool Mystery { get { return GuideType == 2; } }
        /// <summary>Tidsåldern för senast besökta stopp, annars för nästa; saknar
        /// det en egen gäller guidens.</summary>
        public int CurrentTimePeriod()
        {
            // One pass in list order: done ends as the last visited stop, next as the first stop
            // that is not visited (skipped stops count as not visited here). Example: A visited
            // with period 3, B open with period 0 gives 3; if A had period 0, the guide's
            // TimePeriodId is returned.
            Stop done = null, next = null;
            foreach (var s in Stops)
            {
                if (s.Visited) done = s;
                else if (next == null) next = s;
            }
            var here = done ?? next;
            return here == null || here.TimePeriod <= 0 ? TimePeriodId : here.TimePeriod;
        }
        public List<Stop> Stops = new List<Stop>();
        /// <summary>
        /// Each fetched stop's HhPlace as JSON, so ApplyFilter can hand the places to the place
        /// manager without a network.
        /// </summary>
        public List<string> PlacesJson = new List<string>();   // platserna så de finns offline
        public List<Flash> Flashes = new List<Flash>();
        public List<Clue> Clues = new List<Clue>();
        public List<string> Solved = new List<string>();        // rätt gissade ledtrådar
        public List<Prolog> Prologs = new List<Prolog>();
        /// <summary>
        /// Ids of prologs already shown; TryProlog adds to it and saves before showing, so each
        /// prolog appears once per walk.
        /// </summary>
        public List<string> PrologsShown = new List<string>();
    }
    Info _info;
    HhPlace _place;
    /// <summary>
    /// Keeps purchase, code, earned-code and stop-fetch operations from overlapping; each clears it
    /// once its network step has returned.
    /// </summary>
    bool _busy;
    RectTransform _quest;
    Text _questText;
    Active _active;
    /// <summary>
    /// Unscaled time of the next half-second walk update in Update; setting it to 0 forces the
    /// update on the next frame.
    /// </summary>
    float _nextUpdate;
    /// <summary>
    /// Whether GuidePath is on screen, which decides between GuidePath.Show and GuidePath.Refresh.
    /// </summary>
    bool _pathShown;
    /// <summary>
    /// PlayerPrefs key for the saved walk; unlike the done-flag key it does not include the account
    /// id.
    /// </summary>
    const string PActive = "hh_guide_active";
    /// <summary>
    /// While true, Update leaves the panel visible outside the object scene; set by the
    /// command-line auto-start and while the ending panel is up.
    /// </summary>
    bool _forced;
    /// <summary>
    /// Lets Refresh show the purchase buttons even when nobody is logged in.
    /// </summary>
    bool _showBuy;
    /// <summary>
    /// Id of the checkout session being polled; PollPayment stops as soon as this no longer matches
    /// its own id.
    /// </summary>
    string _paySession;
    /// <summary>
    /// Next-stop index the path was last drawn for. -1 means no stop left, so -2 matches no real
    /// state and setting it forces the path to be redrawn.
    /// </summary>
    int _pathNext = -2;

    public static bool Running { get { return _inst != null && _inst._active != null; } }

    /// <summary>The active guide's time period, or 0 without a guide.</summary>
    public static int CurrentPeriod
    {
        get
        {
            // With several time periods the period follows the walker's position through
            // CurrentTimePeriod; otherwise it is the guide's fixed TimePeriodId, which may itself
            // be 0.
            if (_inst?._active != null)
                return _inst._active.MultipleTimePeriods ? _inst._active.CurrentTimePeriod() : _inst._active.TimePeriodId;
            return 0;
        }
    }
    /// <summary>Guidens egen bakgrundsmusik, om guiden har en. Null = ordinarie.</summary>
    public static string MusicId
    {
        // Null without a walk, when the guide turns music off, or when it has no BgMusicId.
        get { return _inst?._active != null && _inst._active.UseBgMusic ? _inst._active.BgMusicId : null; }
    }
    /// <summary>Guidens egen bakgrundsmusikålder. 0 = ordinarie.</summary>
    public static int MusicPeriod
    {
        // Unlike CurrentPeriod, a guide with a single time period gives 0 here rather than its
        // TimePeriodId.
        get { return _inst?._active != null && _inst._active.MultipleTimePeriods ? _inst._active.CurrentTimePeriod() : 0; }
    }
    /// <summary>True when the current guide ignores place-specific background music.</summary>
    public static bool IgnoreSpecificMusic
    {
        get { return _inst?._active != null && _inst._active.IgnoreSpecificBgMusic; }
    }

    /// <summary>
    /// A second call returns at once, so only one component exists. The UI is built before
    /// LoadActive because the restored walk immediately drives the filter and Update, and
    /// PullProgress starts only when a saved walk was restored.
    /// </summary>
    public static void Create(Hud hud, Transform player)
    {
        if (_inst != null) return;
        _inst = hud.gameObject.AddComponent<GuidePass>();
        _inst._hud = hud;
        _inst._player = player;
        _inst.BuildPanel();
        _inst.BuildQuest();
        _inst.LoadActive();
        _inst.StartCoroutine(_inst.NewsLoop());
        if (_inst._active != null) _inst.StartCoroutine(_inst.PullProgress());
        Haptics.Hook();
        // The store is only initialized for a logged-in account.
        if (Session.LoggedIn) GameStore.Init(_inst);

        // Auto-start a guide for testing: -hhguide <GuideId> -hhguidell lat,lon
        // (or the same two via PlayerPrefs, which survive where args do not).
        string auto = null, auto_ll = null;
        // The loop stops one short of the end so each flag has a value after it; a repeated flag
        // keeps its last value. Example: "-hhguide 12 -hhguidell 1.5,2.5" gives auto "12" and
        // auto_ll "1.5,2.5".
        string[] a = Environment.GetCommandLineArgs();
        for (int i = 0; i < a.Length - 1; i++)
        {
            if (a[i] == "-hhguide") auto = a[i + 1];
            if (a[i] == "-hhguidell") auto_ll = a[i + 1];
        }
        // Stored preferences are read only when no guide came from the command line.
        if (auto == null && PlayerPrefs.HasKey("hhguide"))
        {
            auto = PlayerPrefs.GetString("hhguide");
            auto_ll = PlayerPrefs.GetString("hhguidell", "");
        }
        if (!string.IsNullOrEmpty(auto))
        {
            // Without a comma the whole string becomes the latitude and the longitude is "0"; an
            // empty value splits into one empty latitude.
            var ll = (auto_ll ?? "").Split(',');
            // A made-up place with the "guide:" prefix, so OnOpen treats it as a real guide place.
            var p = new HhPlace
            {
                Name = "Guide " + auto, StoryId = "guide:" + auto,
                LatitudeRaw = ll[0], LongitudeRaw = ll.Length > 1 ? ll[1] : "0"
            };
            _inst._forced = true;
            _inst._showBuy = PlayerPrefs.GetString("hhshowbuy", "") == "1" || Array.IndexOf(a, "-hhshowbuy") >= 0;              // visa köpdialogen direkt
            _inst.StartCoroutine(_inst.Later(4f, () => OnOpen(p)));
        }
    }

    /// <summary>
    /// Runs the action after s seconds of scaled time, as a coroutine on this component.
    /// </summary>
    IEnumerator Later(float s, Action a) { yield return new WaitForSeconds(s); a(); }

    /// <summary>The guide id of a guide place, or 0.</summary>
    public static int GuideIdOf(HhPlace p)
    {
        int id;
        // "guide:" is six characters, so Substring(6) is the number; "guide:abc", "guide:0" and
        // "guide:-3" all give 0.
        if (p == null || p.StoryId == null || !p.StoryId.StartsWith("guide:")
            || !int.TryParse(p.StoryId.Substring(6), out id) || id <= 0) return 0;
        return id;
    }

    // ---------- done flags and guide group ----------

    static int _doneCid = -1;
    /// <summary>
    /// Cached set of completed guide ids for the account in _doneCid; DoneSet reloads it when
    /// Session.Cid differs.
    /// </summary>
    static HashSet<int> _done;
    /// <summary>
    /// Per-account key, so completions of one account are not shown for another on the same device.
    /// </summary>
    static string DoneKey { get { return "hh_guides_done_" + Session.Cid; } }
    float _nextGroup;
    bool _groupBusy;
    /// <summary>
    /// Member ids already announced, so each companion is toasted once per walk; StopGuide clears
    /// it.
    /// </summary>
    readonly HashSet<int> _groupSeen = new HashSet<int>();
    int _together;
    public static int Together { get { return _inst == null ? 0 : _inst._together; } }

    void UpdateGroup()
    {
        // Needs a real guide (id above 0), a login, a player and a map frame; test walks therefore
        // never sync.
        if (_active == null || _active.GuideId <= 0 || !Session.LoggedIn || _groupBusy
            || _player == null || GameBootstrap.Frame == null) return;
        if (Time.unscaledTime < _nextGroup) return;
        // At most one request per eight unscaled seconds, counted from when the request starts,
        // and never two at once because of _groupBusy.
        _nextGroup = Time.unscaledTime + 8f;
        StartCoroutine(GroupSync());
    }

    /// <summary>Skicka var du är till guidgruppen och räkna hur många som går
    /// med i samma guide.</summary>
    IEnumerator GroupSync()
    {
        _groupBusy = true;
        // The walk is captured so a reply that arrives after the guide was stopped or switched can
        // be recognized and dropped.
        var act = _active;
        var loc = _player.position;
        // The player's local x and z are turned into latitude and longitude by the map frame.
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(loc.x, loc.z);

        var done = new List<string>();
        foreach (var s in act.Stops) if (s.Visited && !string.IsNullOrEmpty(s.Id)) done.Add(s.Id);

        var f = new WWWForm();
        f.AddField("GuideId", act.GuideId);
        // Invariant culture with six decimals keeps a dot as decimal separator whatever the device
        // locale.
        f.AddField("lat", lat.ToString("0.000000", CultureInfo.InvariantCulture));
        f.AddField("lon", lon.ToString("0.000000", CultureInfo.InvariantCulture));
        f.AddField("visited", string.Join(",", done));
        string body = null;
        using (var req = UnityWebRequest.Post(Net.TelroRix("heritage-hunter-game/guidegroup.php"), f))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success) body = req.downloadHandler.text;
        }
        // Cleared before parsing, so a bad reply does not block later syncs.
        _groupBusy = false;
        if (body == null || _active != act) yield break;        // bytte guide under tiden
        JArray members;
        try { members = JObject.Parse(body)["members"] as JArray; }
        catch { yield break; }
        if (members == null) yield break;

        // n counts members other than the player with a positive id; it becomes the value of
        // Together.
        int n = 0;
        bool changed = false;
        foreach (JToken m in members)
        {
            int uid = (int?)m["Id"] ?? 0;
            if (uid <= 0 || uid == Session.Cid) continue;     // inte du själv
            n++;
            string name = ((string)m["Name"])?.Trim();
            if (string.IsNullOrEmpty(name)) name = "?";
            // HashSet.Add is false for an id already seen, which limits the toast and tick to the
            // first sighting.
            if (_groupSeen.Add(uid)) { _hud.Toast(string.Format(S.GuideTogether, name), 4f); Haptics.Tick(); }

            // De har gått hit de stegen; följ efter.
            var theirs = m["Visited"] as JArray;
            // Their visited stops are adopted: each of our open stops they report becomes visited
            // but not Physical. UpdatePhysical only checks the next open stop, so such a stop
            // stays non-physical and counts against the physical ending message.
            if (theirs == null) continue;
            var hit = new HashSet<string>();
            foreach (JToken t in theirs) hit.Add((string)t);
            foreach (var s in act.Stops)
            {
                if (s.Visited || string.IsNullOrEmpty(s.Id) || !hit.Contains(s.Id)) continue;
                s.Visited = true;
                s.Skipped = false;
                changed = true;
                _hud.Toast(string.Format(S.GuideStopByFriend, name, s.Name), 4f);
            }
        }
        if (n != _together) Debug.Log("Guide tillsammans: " + n + " till i gruppen");
        _together = n;
        // On any adoption the walk is saved and the next Update recomputes the next stop and
        // redraws the path.
        if (changed) { SaveActive(); _nextUpdate = 0; _pathNext = -2; }
    }

    /// <summary>
    /// Tells the group service the player left; the reply is not read.
    /// </summary>
    IEnumerator GroupLeave(int guideId)
    {
        var f = new WWWForm();
        f.AddField("GuideId", guideId);
        f.AddField("action", "leave");
        using (var req = UnityWebRequest.Post(Net.TelroRix("heritage-hunter-game/guidegroup.php"), f))
        {
            req.timeout = 10;
            yield return req.SendWebRequest();
        }
    }

    /// <summary>
    /// Parses the stored comma list; entries that are not integers are skipped, and an empty string
    /// gives an empty set. The catch keeps whatever was parsed before a failure.
    /// </summary>
    static HashSet<int> DoneSet()
    {
        if (_done != null && _doneCid == Session.Cid) return _done;
        _doneCid = Session.Cid;
        _done = new HashSet<int>();
        try
        {
            string csv = PlayerPrefs.GetString(DoneKey, "");
            foreach (string p in (csv ?? "").Split(','))
            {
                int id;
                if (int.TryParse(p, out id)) _done.Add(id);
            }
        }
        catch { }
        return _done;
    }

    /// <summary>Har den inloggade spelaren klarat guiden minst en gång?</summary>
    public static bool IsDone(int guideId)
    {
        // Ids of 0 or below, such as test walks, never count as done.
        return guideId > 0 && DoneSet().Contains(guideId);
    }

    static void MarkDone(int guideId)
    {
        if (guideId <= 0) return;
        // Add is false when the id is already there, so nothing is rewritten; otherwise the whole
        // set is stored again as a comma list.
        if (!DoneSet().Add(guideId)) return;
        try
        {
            PlayerPrefs.SetString(DoneKey, string.Join(",", _done));
            PlayerPrefs.Save();
        }
        catch { }
    }

    /// <summary>Called by the hook when any place is opened. If it is a guide
    /// place, ask the server whether the player has a valid pass.</summary>
    public static void OnOpen(HhPlace p)
    {
        // Places without a "guide:" story id are ignored. The place is kept so purchases and codes
        // can reload the same guide through Load.
        if (_inst == null || p == null) return;
        if (p.StoryId == null || !p.StoryId.StartsWith("guide:")) return;
        int gid;
        if (!int.TryParse(p.StoryId.Substring(6), out gid) || gid <= 0) return;
        _inst._place = p;
        _inst.StartCoroutine(_inst.Load(gid, p));
    }

    IEnumerator Load(int guideId, HhPlace p)
    {
        // Clearing _info makes Refresh a no-op until the reply arrives, and SetButtons with no
        // arguments hides every button while checking.
        _info = null;
        Show(p.Name, S.GuideChecking);
        SetButtons();
        // Fetch earned codes first.
        yield return AccountExtras.RefreshCodes();

        // The guides near the place's own coordinates are requested; the reply is a JSON array
        // that is filtered by GuideId below.
        string url = Net.TelroRix("api/guidesfromlocation.php?lat=" + F(p.Latitude) +
                                  "&lon=" + F(p.Longitude) + "&course=0&speed=0&pguides=0&UserId=0&lang=" +
                                  GeoLang.Lang + "&functionversion=5&usekb=0");
        using (var req = UnityWebRequest.Get(url))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
            {
                Show(p.Name, S.GuideNoNet);
                yield break;
            }
            else
            {
                try
                {
                    var arr = JArray.Parse(req.downloadHandler.text);
                    foreach (JToken t in arr)
                    {
                        var o = t as JObject;
                        if (o == null) continue;
                        // Entries for other guides are skipped and the first match wins, through
                        // the break after it is stored.
                        if ((int?)o["GuideId"] != guideId) continue;
                        var info = new Info
                        {
                            GuideId = guideId,
                            Name = ((string)o["Rubrik"])?.Trim() ?? p.Name,
                            RequireAccess = (int?)o["RequireAccess"] == 1,
                            HasAccess = (int?)o["HasAccess"] == 1,
                            IamAdmin = Truthy(o["IamAdmin"]),
                            StartMap = (int?)o["StartMap"] ?? 0,
                            HistLayer = ((string)o["HistMapLayer"])?.Trim(),
                            BgMusicId = ((string)o["BgMusicId"])?.Trim(),
                            UseBgMusic = o["UseBgMusic"] == null ? true : Truthy(o["UseBgMusic"]),
                            IgnoreSpecificBgMusic = Truthy(o["IgnoreSpecificBgMusic"]),
                            MultipleTimePeriods = Truthy(o["MultipleTimePeriods"]),
                            IsSequential = o["IsSequential"] == null ? true : Truthy(o["IsSequential"]),
                            TimePeriodId = int.TryParse((string)o["TimePeriodId"], out int pd) ? pd : 0,
                            AccessUntil = (string)o["AccessUntil"]
                        };
                        // An unparseable date leaves ua at DateTime.MinValue, which Refresh treats
                        // as no expiry to show.
                        DateTime.TryParse((string)o["AccessUntil"], null,
                            System.Globalization.DateTimeStyles.AdjustToUniversal, out var ua);
                        info.Until = ua;
                        // Prices are replaced only when the field is numeric; otherwise the
                        // defaults stay.
                        if (o["Price"] != null && int.TryParse((string)o["Price"], out int pr)) info.Price = pr;
                        if (o["DayPassPrice"] != null && int.TryParse((string)o["DayPassPrice"], out int dp)) info.DayPrice = dp;
                        info.UseNewsFlash = Truthy(o["UseNewsFlash"]);
                        info.GuideType = int.TryParse((string)o["GuideTypeD"], out int gt) ? gt : 0;
                        // Each intro entry that is an object becomes a prolog through ParseProlog.
                        if (o["guideIntroText"] is JArray ip)
                            foreach (JToken t2 in ip)
                                if (t2 is JObject po) info.Prologs.Add(ParseProlog(po));
                        if (o["guideClueText"] is JArray cl)
                            foreach (JToken t2 in cl)
                            {
                                var c = t2 as JObject;
                                if (c == null) continue;
                                // Clue title and text prefer the current language's fields and
                                // fall back to the other language's.
                                bool sv = GeoLang.Lang == "sv";
                                info.Clues.Add(new Clue
                                {
                                    StoryId = (string)c["clueStoryId"],
                                    Title = Pick(c, sv ? "cluerubrik_sv" : "cluerubrik_en", sv ? "cluerubrik_en" : "cluerubrik_sv"),
                                    Text = First(c, sv ? "cluetexts_sv" : "cluetexts_en", sv ? "cluetexts_en" : "cluetexts_sv")
                                });
                            }
                        if (o["NewsFlashes"] is JArray nf)
                            foreach (JToken t2 in nf)
                                if (t2 is JObject fo) info.Flashes.Add(ParseFlash(fo));
                        // Stop ids arrive either as a JSON array or as one string split on commas
                        // and semicolons with empty parts dropped; "12;15,,20" gives 12, 15 and
                        // 20.
                        var ids = o["StoryIds"];
                        if (ids is JArray ia)
                            foreach (JToken t2 in ia) info.StoryIds.Add((string)t2);
                        else if (ids != null)
                            info.StoryIds.AddRange(((string)ids ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
                        _info = info;
                        break;
                    }
                }
                catch (Exception e) { Debug.LogWarning("Guide: " + e.Message); }
            }
        }
        if (_info == null) { Show(p.Name, S.GuideNotFound); yield break; }
        // Pass status is tied to the account.
        if (Session.LoggedIn) yield return LoadAccess(_info);
        Refresh();
    }

    /// <summary>The first non-empty value of the key, else of the fallback key.</summary>
    static string Pick(JObject o, string key, string fallback)
    {
        // Whitespace counts as empty; the fallback is returned as it is and may be null.
        string s = (string)o[key];
        if (!string.IsNullOrWhiteSpace(s)) return s;
        return (string)o[fallback];
    }

    /// <summary>The first entry of the key's array, else of the fallback key's.</summary>
    static string First(JObject o, string key, string fallback)
    {
        // Only the first element of each array is used.
        var arr = o[key] as JArray;
        string s = arr != null && arr.Count > 0 ? (string)arr[0] : null;
        if (string.IsNullOrWhiteSpace(s))
        {
            arr = o[fallback] as JArray;
            s = arr != null && arr.Count > 0 ? (string)arr[0] : null;
        }
        return s;
    }

    /// <summary>The guide's pass state for the signed-in account, from pay.php.</summary>
    IEnumerator LoadAccess(Info i)
    {
        // A failed request or a reply without ok == 1 leaves the values from the location reply
        // untouched.
        using (var req = UnityWebRequest.Get(
            Net.TelroRix("heritage-hunter-game/pay.php?action=access&guideid=" + i.GuideId)))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success) yield break;
            AccessReply a = null;
            // JsonUtility gives 0 for missing int fields, so missing flags read as false.
            try { a = JsonUtility.FromJson<AccessReply>(req.downloadHandler.text); } catch { }
            if (a == null || a.ok != 1) yield break;
            i.RequireAccess = a.RequireAccess == 1;
            i.HasAccess = a.HasAccess == 1;
            i.IamAdmin = a.IamAdmin == 1;
            // Prices from pay.php win only when positive.
            i.Price = a.Price > 0 ? a.Price : i.Price;
            i.DayPrice = a.DayPassPrice > 0 ? a.DayPassPrice : i.DayPrice;
            i.Stripe = a.Stripe == 1;
            i.Test = a.Test == 1;
            i.Buyable = a.Buyable == 1;
            // Reset first, so an unparseable AccessUntil means no expiry is shown.
            i.Until = DateTime.MinValue;
            i.AccessUntil = a.AccessUntil;
            if (DateTime.TryParse(a.AccessUntil, null,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var u)) i.Until = u;
        }
    }

    /// <summary>
    /// Picks one of three panel states: unlocked (start or stop, or the clue for a running
    /// mystery), locked without a login (log in) and locked (earned code, purchase or code entry).
    /// </summary>
    void Refresh()
    {
        Info i = _info;
        if (i == null) return;
        // Only a walk of this very guide counts as running here.
        bool running = _active != null && _active.GuideId == i.GuideId;
        if (!i.Locked)
        {
            // The expiry is shown only for guides that need a pass, not for admins, and only when
            // it lies ahead of UTC now; it is displayed in local time.
            string until = i.RequireAccess && !i.IamAdmin && i.Until > DateTime.UtcNow
                ? string.Format(S.GuideOpenUntil, i.Until.ToLocalTime().ToString("d MMM HH:mm")) : S.GuideOpen;
            Show(i.Name, string.Format(S.GuideStops, i.StoryIds.Count) + " · " + until);
            if (running && _active.Mystery) ShowClue(true);
            else SetButtons((running ? S.GuideStop : S.GuideStart, Palette.Primary, () =>
            {
                if (running) { StopGuide(); return; }
                StartCoroutine(StartGuide(i));
            }));
        }
        else if (!Session.LoggedIn && !_showBuy)
        {
            Show(i.Name, S.GuideLockedLogin);
            SetButtons((S.AccountLogin, Palette.Primary, NativeLogin.Restart));
        }
        else
        {
            // The store's localized price is used when it has one, otherwise the server price with
            // " kr".
            string day = GameStore.Price("com.syderex.heritagehunter.daypass24h") ?? (i.DayPrice + " kr");
            string guide = GameStore.Price("com.syderex.heritagehunter.guide24h") ?? (i.Price + " kr");
            bool noStore = !GameStore.Available;
            // The test note appears only when no store is available and the server marks the web
            // payment as test.
            Show(i.Name, string.Format(S.GuideStops, i.StoryIds.Count) + " · " + S.GuideLocked
                + (noStore && i.Test ? " " + S.PayTestNote : ""));
            // A code earned from progress will open exactly this guide.
            var earned = AccountExtras.FirstGuideCode;
            // An earned code takes precedence over buying; the code entry stays available beside
            // it.
            if (earned != null)
            {
                SetButtons((GeoLang.T("UseEarnedCode", "Använd intjänad kod"), Palette.Primary,
                    () => { if (!_busy) StartCoroutine(UseEarned(earned, i)); }),
                    (S.GuideCode, Palette.Gray3, ToggleCode));
            }
            else if (i.Buyable)
                SetButtons((string.Format(S.GuideBuy, guide), Palette.Primary,
                    () => Buy("com.syderex.heritagehunter.guide24h", i.GuideId)),
                    (string.Format(S.GuideDayPass, day), Ui.FrameColor,
                    () => Buy("com.syderex.heritagehunter.daypass24h", 0)),
                    (S.GuideCode, Palette.Gray3, ToggleCode));
            else
                SetButtons((S.GuideCode, Palette.Primary, ToggleCode));
        }
    }

    /// <summary>
    /// Null means no reply and an Errmsg means refusal; on success the place is reloaded so Refresh
    /// shows the new pass state.
    /// </summary>
    IEnumerator UseEarned(AccountExtras.EarnedPass pass, Info i)
    {
        // Say something immediately, or a spent code looks like a dead button.
        _busy = true;
        Status(S.LoginWorking);
        AccountExtras.ActivateReply reply = null;
        yield return AccountExtras.Activate(pass, i.GuideId, r => reply = r);
        _busy = false;
        if (reply == null)
        { Status(GeoLang.T("InternetProblem", "Problem med funktionen, verifiera din internetkoppling")); yield break; }
        if (!string.IsNullOrWhiteSpace(reply.Errmsg))
        { Status(GeoLang.T("PurchaseFailed", "Köpet kunde inte genomföras")); yield break; }
        _hud.Toast(string.IsNullOrEmpty(reply.Infomsg) ? S.GuideUnlocked : reply.Infomsg, 4f);
        if (_place != null) StartCoroutine(Load(i.GuideId, _place));
    }

    /// <summary>Start the store purchase. Where the store is unavailable
    /// (web, desktop), pay through Stripe instead.</summary>
    void Buy(string product, int guideId)
    {
        if (_busy) return;
        if (!GameStore.Available) { StartCoroutine(PayStripe(product == "com.syderex.heritagehunter.daypass24h" ? "day" : "guide", guideId)); return; }
        _busy = true;
        Status(S.LoginWorking);
        GameStore.Buy(product, guideId, (GameStore.Result r) =>
        {
            _busy = false;
            if (!r.Ok) { Status(r.Message); return; }
            _hud.Toast(S.GuideUnlocked, 3f);
            // Reloads with the current guide's id if there is one, otherwise with the id given to
            // Buy.
            if (_place != null) StartCoroutine(Load(_info?.GuideId ?? guideId, _place));
        });
    }

    /// <summary>Stripe Checkout: opens the payment page, holds the player here
    /// until the site has recorded the pass against this account.</summary>
    IEnumerator PayStripe(string type, int guideId)
    {
        // Needs a login; if the guide is known and does not offer web payment it stops, while an
        // unknown guide proceeds.
        if (!Session.LoggedIn) { Status(S.StoreLogin); yield break; }
        if (_info != null && !_info.Stripe) { Status(S.StoreNotReady); yield break; }
        _busy = true;
        Status(S.LoginWorking);

        var f = new WWWForm();
        f.AddField("action", "create");
        f.AddField("type", type);
        f.AddField("guideid", guideId);
        CreateReply created = null;
        using (var req = UnityWebRequest.Post(Net.TelroRix("heritage-hunter-game/pay.php"), f))
        {
            req.timeout = 30;
            yield return req.SendWebRequest();
            // The reply text is parsed whatever the request result; anything short of ok with a
            // url is reported below.
            try { created = JsonUtility.FromJson<CreateReply>(req.downloadHandler.text); } catch { }
        }
        _busy = false;
        if (created == null || created.ok != 1 || string.IsNullOrEmpty(created.url))
        { Status(created?.error == "wait" ? S.LoginWait : S.StoreNotReady); yield break; }

        // Storing the id lets PollPayment tell this session apart; a later payment replaces it and
        // ends this poll.
        _paySession = created.id;
        if (Net.IsWeb)
        {
            // A new tab as the direct answer to the click; the link waits on
            // the first button.
            Status(S.PayReady);
            // The first button does nothing by itself; WebOpen.Arm attaches the url to it
            // afterwards. SetButtons detaches WebOpen from that button, so Arm has to come after
            // it.
            SetButtons((S.PayOpen, Palette.Primary, () => { }), (S.Close, Palette.Gray3, Refresh));
            WebOpen.Arm(_b1.gameObject, created.url);
        }
        else
        {
            Application.OpenURL(created.url);   // leaves the app
            Status(S.PayInBrowser);
            SetButtons((S.Close, Palette.Gray3, Refresh));
        }
        // Polling goes on even if the player closes the panel meanwhile.
        yield return PollPayment(created.id);
    }

    /// <summary>Wait until the site reports the session paid, then unlock.</summary>
    IEnumerator PollPayment(string sid)
    {
        // Through the Stripe checkout and back, on a slow phone.
        float deadline = Time.realtimeSinceStartup + 900f;
        while (Time.realtimeSinceStartup < deadline && _paySession == sid)
        {
            yield return new WaitForSecondsRealtime(4f);
            using (var req = UnityWebRequest.Get(
                Net.TelroRix("heritage-hunter-game/pay.php?action=status&session=" + UnityWebRequest.EscapeURL(sid))))
            {
                req.timeout = 20;
                yield return req.SendWebRequest();
                StatusReply st = null;
                try { st = JsonUtility.FromJson<StatusReply>(req.downloadHandler.text); } catch { }
                // Only an ok reply that says paid unlocks; every other reply, including failures,
                // keeps polling.
                if (st != null && st.ok == 1 && st.paid == 1)
                {
                    _paySession = null;
                    WebOpen.Disarm();
                    _hud.Toast(S.GuideUnlocked, 3f);
                    if (_place != null && _info != null) StartCoroutine(Load(_info.GuideId, _place));
                    yield break;
                }
            }
        }
    }

    void ToggleCode()
    {
        // Toggles the code row and focuses the field when it appears.
        bool show = !_codeRow.gameObject.activeSelf;
        _codeRow.gameObject.SetActive(show);
        if (show) _codeInput.ActivateInputField();
    }

    IEnumerator UseCode()
    {
        // Input is trimmed; an empty code or a busy panel does nothing.
        string code = _codeInput.text.Trim();
        if (code.Length == 0 || _busy) yield break;
        if (!Session.LoggedIn) { Status(S.StoreLogin); yield break; }
        _busy = true;
        Status(S.LoginWorking);
        using (var req = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/code.php?code=" + UnityWebRequest.EscapeURL(code))))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            // Cleared right after the request, before the reply is checked, so every exit below
            // leaves the panel usable.
            _busy = false;
            if (req.result != UnityWebRequest.Result.Success) { Status(S.GuideNoNet); yield break; }
            CodeReply r = null;
            try { r = JsonUtility.FromJson<CodeReply>(req.downloadHandler.text); } catch { }
            // The server's Errmsg is shown as it is; an unreadable reply shows the wrong-code
            // message.
            if (r == null || !string.IsNullOrEmpty(r.Errmsg)) { Status(r != null ? r.Errmsg : S.GuideCodeWrong); yield break; }
            _codeRow.gameObject.SetActive(false);
            _codeInput.text = "";
            _hud.Toast(string.IsNullOrEmpty(r.Infomsg) ? S.GuideUnlocked : r.Infomsg, 4f);
            // A redeemed code reloads the guide so the panel reflects the new pass.
            if (_place != null && _info != null) StartCoroutine(Load(_info.GuideId, _place));
        }
    }

    /// <summary>Fetch every stop, in story order, to start the walk.</summary>
    IEnumerator StartGuide(Info i)
    {
        if (_busy) yield break;
        _busy = true;
        Status(S.GuideLoadingStops);
        // Flashes, Clues and Prologs are the same list objects as in the Info, not copies, until
        // the walk is saved and reloaded.
        var act = new Active { GuideId = i.GuideId, Name = i.Name,
            BgMusicId = i.BgMusicId, UseBgMusic = i.UseBgMusic,
            IgnoreSpecificBgMusic = i.IgnoreSpecificBgMusic, MultipleTimePeriods = i.MultipleTimePeriods,
            IsSequential = i.IsSequential, TimePeriodId = i.TimePeriodId, UseNewsFlash = i.UseNewsFlash,
            Flashes = i.Flashes, GuideType = i.GuideType,
            Clues = i.Clues, Prologs = i.Prologs,
            HistLayer = i.StartMap == 1 ? (string.IsNullOrEmpty(i.HistLayer) ? "hek" : i.HistLayer) : null };
        var stopPlaces = new List<HhPlace>();
        foreach (string id in i.StoryIds)
        {
            string url = Net.TelroRix("api/getstory.php?storyid=" + UnityWebRequest.EscapeURL(id));
            using (var req = UnityWebRequest.Get(url))
            {
                req.timeout = 20;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) continue;
                HhPlace p = null;
                try { p = JsonConvert.DeserializeObject<HhPlace>(req.downloadHandler.text); }
                catch { }
                if (p == null || !p.HasPosition) continue;
                act.Stops.Add(new Stop { Id = id, Name = p.Name?.Trim(),
                    Lat = p.Latitude, Lon = p.Longitude,
                    TimePeriod = int.TryParse(p.TimePeriodId, out int stp) ? stp : 0 });
                stopPlaces.Add(p);
            }
            yield return new WaitForSecondsRealtime(0.4f);
        }
        _busy = false;
        // With no usable stop nothing starts and any earlier walk stays as it was.
        if (act.Stops.Count == 0) { Status(S.GuideNoStops); yield break; }

        foreach (var p in stopPlaces) act.PlacesJson.Add(JsonConvert.SerializeObject(p));
        // _active is set first because PullProgress, ApplyFilter, SaveActive and Refresh all read
        // it.
        _active = act;
        StartCoroutine(PullProgress());
        HistoricGround.GuideLayer = act.HistLayer;
        ApplyFilter();
        SaveActive();
        Refresh();
        _hud.Toast(string.Format(S.GuideStarted, act.Name, act.Stops.Count), 4f);
    }

    void StopGuide()
    {
        // The group is left while the guide id is still known. Afterwards every piece of walk
        // state is cleared and the saved walk deleted; the server copy is not touched.
        if (_active != null && _active.GuideId > 0 && Session.LoggedIn)
            StartCoroutine(GroupLeave(_active.GuideId));
        _together = 0;
        _groupSeen.Clear();

        _active = null;
        HistoricGround.GuideLayer = null;
        PlaceManager.Filter = null;
        if (_newsSrc != null) _newsSrc.Stop();
        GuidePath.Hide();
        _pathShown = false;
        PlayerPrefs.DeleteKey(PActive);
        PlayerPrefs.Save();
        _quest.gameObject.SetActive(false);
        Refresh();
    }

    /// <summary>Smoke test: start a guide from a list of coordinates.
    /// Stops without a story id get a test id.</summary>
    public static void TestStart(string name, List<(double lat, double lon, string sid)> stops)
    {
        if (_inst == null) return;
        // Id -1 keeps the test walk from being saved or synced; stops without a story id get
        // "test0", "test1" and so on.
        var act = new Active { GuideId = -1, Name = name };
        for (int i = 0; i < stops.Count; i++)
            act.Stops.Add(new Stop { Id = stops[i].sid ?? "test" + i, Name = name + " " + (i + 1),
                                     Lat = stops[i].lat, Lon = stops[i].lon });
        _inst._active = act;
        _inst._pathShown = false;
        HistoricGround.GuideLayer = "hek";
        _inst.ApplyFilter();
    }

    /// <summary>Smoke test: give the test guide a prolog and reset its visited stops.</summary>
    public static void TestProlog()
    {
        if (_inst?._active == null) return;
        // StoryId "0" makes this a start prolog, and clearing visited makes the walk count as at
        // its start again, which TryProlog requires.
        _inst._active.Prologs.Add(new Prolog
        {
            Id = "t1", StoryId = "0", Title = "1600-talet",
            Texts = { "Du befinner dig i Norrtälje i början av 1623. Staden ser mest ut som alla andra småstäder i Roslagen.",
                      "Andra sidan av prologen." },
            Images = { "https://media.example/uploads/P15_1.jpg" }
        });
        foreach (var s in _inst._active.Stops) s.Visited = false;
    }

    /// <summary>Smoke test: mark every stop done, so the ending panel can be shown.</summary>
    public static void TestFinish()
    {
        if (_inst?._active == null) return;
        foreach (var s in _inst._active.Stops) s.Visited = true;
        // With DoneShown cleared, Update shows the ending panel on its next round.
        _inst._active.DoneShown = false;
    }

    /// <summary>Smoke test: mark the current guide as mystery, with one clue
    /// per stop.</summary>
    public static void TestMystery()
    {
        if (_inst?._active == null) return;
        _inst._active.GuideType = 2;
        foreach (var s in _inst._active.Stops)
            _inst._active.Clues.Add(new Clue { StoryId = s.Id, Title = s.Name,
                Text = "Gå vidare och sök efter ett blått hus på höjden" });
        // Setting _pathShown makes the next Update hide the drawn path, since mystery walks show
        // none.
        _inst._pathShown = true;
        _inst.ApplyFilter();
    }

    /// <summary>Smoke test: give the running guide a general newsflash.</summary>
    public static void TestNews(string town, string year, string title, string desc)
    {
        if (_inst?._active == null) return;
        _inst._active.UseNewsFlash = true;
        // StoryId "0" marks the flash as general rather than tied to a stop.
        _inst._active.Flashes.Add(new Flash { Id = "t", StoryId = "0", Town = town, Year = year,
            Title = title, Desc = desc });
    }

    /// <summary>Arriving at a stop, and having its details closed again, shows
    /// the heritage object's old photograph, if there is one.</summary>
    private IEnumerator Arrive(Stop s)
    {
        // Wait for the details panel to open, then for it to close again.
        float t0 = Time.time;
        while (!ObjectScene.IsOpen && Time.time - t0 < 10 * 60) yield return null;
        while (ObjectScene.IsOpen && Time.time - t0 < 25 * 60) yield return null;
        if (_active == null) yield break;
        // After a short pause the old photo appears only if the projector has one, is not already
        // showing it, and no panel has reopened.
        yield return new WaitForSeconds(0.6f);
        var ph = PhotoProjector.Instance;
        if (ph == null || !ph.HasPhoto || ph.Showing || ObjectScene.IsOpen) yield break;
        ph.Toggle();
    }

    /// <summary>
    /// Installs a predicate that reads the captured walk live, so visited stops and period changes
    /// apply without calling this again, though the set of stop ids is fixed when it is built.
    /// </summary>
    void ApplyFilter()
    {
        if (_active == null) { PlaceManager.Filter = null; return; }
        var ids = new HashSet<string>();
        foreach (var s in _active.Stops) if (!string.IsNullOrEmpty(s.Id)) ids.Add(s.Id);
        var act = _active;
        PlaceManager.Filter = p =>
        {
            if (p == null) return false;
            // A place counts as a stop when either of its id fields is one of the stop ids.
            if ((p.StoryId != null && ids.Contains(p.StoryId)) ||
                (p.TelroRixId != null && ids.Contains(p.TelroRixId)))
            {
                // Mysteriespel: platsen syns först när man är nära den, och
                // förblir synlig när den är besökt.
                if (!act.Mystery) return true;
                foreach (var s in act.Stops)
                    if ((s.Id == p.StoryId || s.Id == p.TelroRixId) && s.Visited) return true;
                var gb = GameBootstrap.Instance;
                if (gb == null || gb.Player == null || GameBootstrap.Frame == null) return false;
                var (sx, sz) = GameBootstrap.Frame.ToLocal(p.Latitude, p.Longitude);
                Vector3 from = gb.Player.transform.position;
                // Distance is measured in the local x-z plane; a stop 40 m east and 50 m north is
                // about 64 m away and stays hidden until within 60 m.
                return new Vector2((float)sx - from.x, (float)sz - from.z).magnitude < MysteryRevealMeters;
            }
            // A mystery walk hides every place that is not one of its stops.
            if (act.Mystery) return false;
            // Annars visas bara historiska hus och föremål från guidens
            // aktuella tidsålder.
            var kind = TelroRix.Shared.Game.PlaceKinds.FromItemName(p.ItemType?.ItemName);
            if (kind != TelroRix.Shared.Game.PlaceKind.Building &&
                kind != TelroRix.Shared.Game.PlaceKind.Artifact) return false;
            // Only buildings and artifacts of exactly the current period show; with period 3 a
            // place marked "3" shows and "4" or "" does not, and period 0 hides them all.
            int a = act.MultipleTimePeriods ? act.CurrentTimePeriod() : act.TimePeriodId;
            return a > 0 && int.TryParse(p.TimePeriodId, out int pa) && pa == a;
        };
        // Guidens sparade platser läggs till, så de finns även offline.
        var stored = new List<HhPlace>();
        // Stored stop places are read back for offline use; unreadable entries are skipped.
        foreach (var json in act.PlacesJson)
        {
            try { var p = JsonConvert.DeserializeObject<HhPlace>(json); if (p != null) stored.Add(p); }
            catch { }
        }
        var places = GameBootstrap.Instance != null ? GameBootstrap.Instance.Places : null;
        if (places != null && stored.Count > 0) places.AddGuidePlaces(stored);
    }

    static Flash ParseFlash(JObject f)
    {
        bool sv = TelroRix.Shared.Models.GeoLang.Lang == "sv";
        // The Swedish field has the bare name and the English one ends in "_en"; the current
        // language's field is tried first, then the other.
        string Pick(string a, string b)
        {
            string v = sv ? (string)f[a] : (string)f[b];
            if (!string.IsNullOrWhiteSpace(v)) return v;
            return sv ? (string)f[b] : (string)f[a];
        }
        // A missing or non-numeric value gives 0.
        int I(string k) { return int.TryParse((string)f[k], out int n) ? n : 0; }
        return new Flash
        {
            Id = (string)f["FlashId"], StoryId = (string)f["FlashStoryId"],
            Url = Pick("FlashUrl", "FlashUrl_en"),
            Title = Pick("FlashRubrik", "FlashRubrik_en"),
            Desc = Pick("FlashDesc", "FlashDesc_en"),
            Town = (string)f["FlashOmTown"], Year = (string)f["FlashYear"],
            DelaySec = I("FlashDelaySec"), TimePeriod = I("FlashTimePeriod"),
            Volume = float.TryParse((string)f["FlashVF"], System.Globalization.NumberStyles.Float,
                CultureInfo.InvariantCulture, out var vf) && vf > 0 ? vf : 1f
        };
    }

    /// <summary>True while a newsflash is on air, so the ledtrådsquiz waits.</summary>
    public static bool NewsPlaying
    {
        // The && binds tighter than ||, so this is also true whenever a prolog is speaking, even
        // without an instance.
        get { return _inst != null && _inst._newsSrc != null && _inst._newsSrc.isPlaying || GuideProlog.Speaking; }
    }

    IEnumerator NewsLoop()
    {
        var rnd = new System.Random();
        // The first general flash comes no sooner than 10 to 30 seconds after start.
        float nextGeneral = Time.time + 10 + (float)rnd.NextDouble() * 20;
        while (true)
        {
            yield return new WaitForSeconds(1f);
            var act = _active;
            bool inRoom = ObjectScene.IsOpen;
            // Just efter att man lämnat ett rum får nästa stopps egen nyhet
            // spelas utan att vänta ut pausen.
            bool justOpened = _wasInRoom && !inRoom;
            _wasInRoom = inRoom;
            // Nothing plays while in a room, during a quiz, while a flash or prolog speaks, or
            // while a prolog is open.
            if (act == null || !act.UseNewsFlash || act.Flashes.Count == 0 || inRoom
                || MusicDirector.QuizActive || NewsPlaying || GuideProlog.IsOpen) continue;
            Stop next = null;
            // The next stop is the first one neither visited nor skipped.
            foreach (var s in act.Stops) if (!s.Visited && !s.Skipped) { next = s; break; }

            // En nyhet som hör till nästa stopp går före de allmänna.
            Flash own = null;
            if (next != null)
                foreach (var f in act.Flashes)
                    if (!f.Played && f.StoryId == next.Id) { own = f; break; }
            if (own != null)
            {
                if (!justOpened && Time.time < nextGeneral) continue;   // väntar ut paus
                string stopId = next.Id;
                // The delay is scaled seconds. Afterwards the next stop is found again, and only
                // if the same walk is running; otherwise now stays null and the flash waits for a
                // later tick.
                if (own.DelaySec > 0) yield return new WaitForSeconds(own.DelaySec);
                Stop now = null;
                if (_active == act)
                    foreach (var s in act.Stops) if (!s.Visited && !s.Skipped) { now = s; break; }
                if (now == null || now.Id != stopId) continue;   // rundan runnit ifrån
                if (ObjectScene.IsOpen || NewsPlaying) continue; // hann öppna ett rum
                yield return PlayFlash(own);
                nextGeneral = Time.time + 10 + (float)rnd.NextDouble() * 20;
                continue;
            }

            if (Time.time < nextGeneral) continue;
            // The pause restarts whether or not a general flash is found.
            nextGeneral = Time.time + 10 + (float)rnd.NextDouble() * 20;   // paus mellan evenemang
            int period = act.MultipleTimePeriods ? act.CurrentTimePeriod() : 0;
            var general = new List<Flash>();
            foreach (var f in act.Flashes)
            {
                if (f.Played) continue;
                // A flash is general when its StoryId is empty or "0".
                bool own2 = !string.IsNullOrEmpty(f.StoryId) && f.StoryId != "0";
                if (own2) continue;   // egen-flash hör till sin plats
                // Med flera tidsåldrar visas bara de som hör till den aktuella.
                if (period != 0 && f.TimePeriod != period) continue;
                general.Add(f);
            }
            if (general.Count > 0)
                yield return PlayFlash(general[rnd.Next(general.Count)]);
        }
    }

    IEnumerator PlayFlash(Flash f)
    {
        // Marked and saved before anything else, so a failed audio download does not replay it.
        f.Played = true;
        SaveActive();
        // The town is added when present and the year unless it is empty or "0"; with neither the
        // heading is just the label.
        string head = GeoLang.T("HistoricalNews", "Historisk nyhet") +
                      (string.IsNullOrWhiteSpace(f.Town) ? "" : " " + f.Town) +
                      (string.IsNullOrWhiteSpace(f.Year) || f.Year == "0" ? "" : " " + f.Year);
        string body = (f.Title ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(f.Desc))
            body = body + (body.Length > 0 ? " – " : "") + f.Desc.Trim();
        _hud.News(head, body);
        Debug.Log("Guidens nyhet: " + f.Title);

        // Without a url, or with music off, only the text is shown.
        if (string.IsNullOrEmpty(f.Url)) yield break;
        if (!MusicDirector.Enabled) yield break;        // musik av: bara texten
        using (var req = UnityWebRequestMultimedia.GetAudioClip(Net.Image(f.Url), AudioType.MPEG))
        {
            ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = true;
            req.timeout = 30;
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
            { Debug.LogWarning("Guidens nyhet, ljud: " + req.error); yield break; }
            var clip = DownloadHandlerAudioClip.GetContent(req);
            // The clip is dropped if the walk was stopped during the download.
            if (clip == null || _active == null) yield break;
            // One AudioSource is created on first use and reused; StopGuide stops it.
            if (_newsSrc == null)
            {
                _newsSrc = gameObject.AddComponent<AudioSource>();
                _newsSrc.playOnAwake = false;
            }
            _newsSrc.clip = clip;
            // Volume 1 plays at 0.9, volume 2 is clamped to 1.
            _newsSrc.volume = Mathf.Clamp01(0.9f * f.Volume);
            _newsSrc.Play();
        }
    }

    AudioSource _newsSrc;
    bool _wasInRoom;  // var i ett rum vid förra varvet

    /// <summary>Hur nära en mysterieplats man måste vara för att se den.</summary>
    const float MysteryRevealMeters = 60f;
    public static void OnOpenStop(HhPlace p)
    {
        // Only mystery walks react, and only to places that are their own stops; the clue is then
        // shown without the stop-guide button.
        if (_inst?._active == null || !_inst._active.Mystery || p == null) return;
        bool ours = false;
        foreach (var s in _inst._active.Stops)
            if (s.Id == p.StoryId || s.Id == p.TelroRixId) { ours = true; break; }
        if (!ours) return;
        _inst.ShowClue(false);
    }

    /// <summary>
    /// Same rule as everywhere else in the walk: the first stop neither visited nor skipped, or
    /// null when none remains.
    /// </summary>
    Stop NextStop()
    {
        if (_active == null) return null;
        foreach (var s in _active.Stops)
            if (!s.Visited && !s.Skipped) return s;
        return null;
    }

    /// <summary>
    /// Shows the clue for the next stop. withStop adds the stop-guide button; without a clue,
    /// something is shown only when withStop is set.
    /// </summary>
    void ShowClue(bool withStop)
    {
        var next = NextStop();
        Clue clue = null;
        if (next != null)
            foreach (var c in _active.Clues)
                if (c.StoryId == next.Id) { clue = c; break; }
        var stopBtn = (S.GuideStop, Palette.Gray3, new Action(() => { StopGuide(); _panel.gameObject.SetActive(false); }));
        if (clue == null)
        {
            if (!withStop) return;
            Show(_active.Name, "");
            SetButtons(stopBtn);
            return;
        }
        // A solved clue shows its text at once; an unsolved one shows a button that starts the
        // clue quiz.
        bool known = _active.Solved.Contains(clue.StoryId);
        string head = GeoLang.T("ClueToNextPlace", "Ledtråd till nästa plats");
        if (known)
        {
            Show(head, (string.IsNullOrWhiteSpace(clue.Title) ? "" : clue.Title + ": ") + clue.Text);
            if (withStop) SetButtons(stopBtn);
            else SetButtons();
            return;
        }
        Show(head, "");
        var quiz = (GeoLang.T("GetClue", "Få ledtråd"), Palette.Primary, new Action(() =>
        {
            var pm = GameBootstrap.Instance != null ? GameBootstrap.Instance.Places : null;
            if (pm == null) return;
            _panel.gameObject.SetActive(false);
            // A right answer records the clue's story id as solved and saves; either way the clue
            // is shown again after a short wait if a room is still open.
            pm.StartClueQuiz(right =>
            {
                if (right && _active != null && !_active.Solved.Contains(clue.StoryId))
                { _active.Solved.Add(clue.StoryId); SaveActive(); }
                StartCoroutine(ReshowClue(withStop));
            });
        }));
        if (withStop) SetButtons(quiz, stopBtn);
        else SetButtons(quiz);
    }

    IEnumerator ReshowClue(bool withStop)
    {
        yield return new WaitForSeconds(1.4f);
        if (_active != null && ObjectScene.IsOpen) ShowClue(withStop);
    }

    static Prolog ParseProlog(JObject o)
    {
        // Accepts a JSON array, a string holding a JSON array or a plain string as one entry,
        // dropping blank entries; "hello" gives one entry, while "[bad" fails to parse and gives
        // none.
        List<string> L(string key)
        {
            var t = o[key];
            var list = new List<string>();
            var arr = t as JArray;
            if (arr == null && t != null && t.Type == JTokenType.String)
            {
                string s = ((string)t ?? "").Trim();
                if (s.StartsWith("["))
                {
                    try { arr = JArray.Parse(s); } catch { }
                }
                else if (s.Length > 0) list.Add(s);
            }
            if (arr != null)
                foreach (JToken x in arr)
                {
                    string v = (string)x;
                    if (!string.IsNullOrWhiteSpace(v)) list.Add(v);
                }
            return list;
        }
        bool sv = TelroRix.Shared.Models.GeoLang.Lang == "sv";
        var texts = L(sv ? "introtexts_sv" : "introtexts_en");
        // Texts fall back to the other language when empty; audios do not.
        if (texts.Count == 0) texts = L(sv ? "introtexts_en" : "introtexts_sv");
        var audios = L(sv ? "introaudios_sv" : "introaudios_en");
        string title = (string)o[sv ? "introrubrik_sv" : "introrubrik_en"];
        // The title falls back to the Swedish field, not to the other language in general.
        if (string.IsNullOrWhiteSpace(title)) title = (string)o["introrubrik_sv"];
        return new Prolog
        {
            Id = (string)o["PrologId"],
            StoryId = (string)o["PrologStoryId"] ?? "0",
            Title = title,
            Texts = texts,
            Images = L("introimages"),
            Audios = audios
        };
    }

    bool AnySkipped()
    {
        foreach (var s in _active.Stops) if (s.Skipped) return true;
        return false;
    }

    /// <summary>Visar en prolog före det stopp den hör till, eller en gång vid
    /// starten. En sida per textstycke, med bild och ljud om sådana finns.</summary>
    void TryProlog(Stop next, bool atStart)
    {
        // Shows at most one prolog per call: the first unshown one with text that belongs to the
        // next stop or, at the start, to the whole walk. It is marked and saved before it opens.
        foreach (var pr in _active.Prologs)
        {
            if (pr.Texts.Count == 0 || _active.PrologsShown.Contains(pr.Id)) continue;
            bool ours = pr.StoryId == next.Id;          // always before its own story
            bool first = atStart && (pr.StoryId == "0" || string.IsNullOrEmpty(pr.StoryId));   // once, at the very start
            if (!ours && !first) continue;
            _active.PrologsShown.Add(pr.Id);
            SaveActive();
            var pages = new List<GuideProlog.Page>();
            for (int k = 0; k < pr.Texts.Count; k++)
                pages.Add(new GuideProlog.Page
                {
                    Text = pr.Texts[k],
                    Image = k < pr.Images.Count ? pr.Images[k] : null,
                    Audio = k < pr.Audios.Count ? pr.Audios[k] : null
                });
            // Without its own title the prolog takes the guide's name.
            GuideProlog.Show(_hud, string.IsNullOrWhiteSpace(pr.Title) ? _active.Name : pr.Title, pages);
            return;
        }
    }

    /// <summary>Skip the current stop and move to the next.</summary>
    void SkipNext()
    {
        // Does nothing when no stop is left; afterwards the next Update recomputes the next stop
        // and redraws the path.
        var next = NextStop();
        if (next == null) return;
        next.Skipped = true;
        SaveActive();
        _pathNext = -2;
        _nextUpdate = 0;
    }

    /// <summary>All stops visited: show the ending and offer to end the guide.</summary>
    void ShowDone()
    {
        // DoneShown is saved first, so the ending is not shown again after a restart.
        _active.DoneShown = true;
        SaveActive();
        // A guide only counts as done when no stop was skipped.
        if (_active.GuideId > 0 && !AnySkipped())
        {
            MarkDone(_active.GuideId);
            GameEvents.RaiseGuideFinished(_active.GuideId);
        }
        string kind = (S.KindGuide ?? "guide").ToLowerInvariant();
        bool phys = true;
        // Physical only when every stop was physically reached.
        foreach (var s in _active.Stops) if (!s.Physical) { phys = false; break; }
        // A skip gives the no-more-places message; otherwise all-physical gives the congratulation
        // and anything less the watched-only message, with %GUIDE; replaced by the lowercase kind
        // name.
        string msg = AnySkipped()
            ? GeoLang.T("NoMorePlacesLeft", "Det finns inga mer platser att besöka")
            : phys
                ? GeoLang.T("GuideDone", "Grattis du har klarat denna %GUIDE; och varit fysiskt på alla platser, Bra jobbat. Vad vill du göra nu?").Replace("%GUIDE;", kind)
                : GeoLang.T("GuideDoneWatching", "Du har tittat på alla platser för denna %GUIDE; men inte varit fysiskt på plats så du har inte fått några poäng eller avklarat guiden. Vad vill du göra nu?").Replace("%GUIDE;", kind);
        // Keeps the ending panel up even outside the object scene until one of its buttons is
        // pressed.
        _forced = true;
        Show(_active.Name, msg);
        LayoutPanel();
        SetButtons(
            (S.GuideStop, Palette.Primary, () => { StopGuide(); _panel.gameObject.SetActive(false); _forced = false; }),
            (S.Close, Palette.Gray3, () => { _panel.gameObject.SetActive(false); _forced = false; }));
    }

    /// <summary>Real GPS on a phone: the next stop counts as physically visited
    /// once the position comes within its radius.</summary>
    void UpdatePhysical()
    {
        // GPS is wanted only for a real guide on a mobile device outside TV mode; the location
        // service is started or stopped only when that changes.
        bool wantGps = _active != null && _active.GuideId > 0 && Application.isMobilePlatform
                       && !Tv.Active;
        if (wantGps != _gpsOn)
        {
            _gpsOn = wantGps;
            if (wantGps)
            {
                // On iPhone the service is started even when it does not report being enabled by
                // the user.
                if (Input.location.isEnabledByUser || Application.platform == RuntimePlatform.IPhonePlayer)
                    Input.location.Start(5, 5);
            }
            else if (Input.location.status != LocationServiceStatus.Stopped)
                Input.location.Stop();
        }
        // Checked every two unscaled seconds, and only once the service is running.
        if (!wantGps || Time.unscaledTime < _gpsNext) return;
        if (Input.location.status != LocationServiceStatus.Running) return;
        _gpsNext = Time.unscaledTime + 2f;
        var li = Input.location.lastData;
        // Fixes within 0.01 degrees of 0,0 are ignored.
        if (Math.Abs(li.latitude) < 0.01 && Math.Abs(li.longitude) < 0.01) return;
        AreaCells.Report(li.latitude, li.longitude, li.horizontalAccuracy);
        AreaCells.Tick(this);
        var s = NextStop();
        if (s == null || s.Physical) return;
        // The arrival radius is the reported accuracy held between 30 and 50 m: accuracy 12 gives
        // 30, 42 gives 42, 80 gives 50.
        float radius = Mathf.Clamp(li.horizontalAccuracy, 30f, 50f);
        // Only the next stop is checked, so stops are reached by GPS in order.
        if (Meters(li.latitude, li.longitude, s.Lat, s.Lon) > radius) return;
        bool was = s.Visited;
        s.Physical = true;
        s.Visited = true;
        s.Skipped = false;
        if (!was)
        {
            _hud.Toast(string.Format(S.GuideReached, s.Name), 4f);
            StartCoroutine(Arrive(s));
        }
        Haptics.Tick();
        SaveActive();
        _pathNext = -2;
        _nextUpdate = 0;
    }

    /// <summary>
    /// Great-circle distance in metres on a sphere of radius 6371 km; 0.001 degrees of latitude is
    /// about 111 m.
    /// </summary>
    static double Meters(double la1, double lo1, double la2, double lo2)
    {
        const double R = 6371000;
        double p1 = la1 * System.Math.PI / 180, p2 = la2 * System.Math.PI / 180;
        double dp = (la2 - la1) * System.Math.PI / 180, dl = (lo2 - lo1) * System.Math.PI / 180;
        double h = System.Math.Sin(dp / 2) * System.Math.Sin(dp / 2) +
                   System.Math.Cos(p1) * System.Math.Cos(p2) * System.Math.Sin(dl / 2) * System.Math.Sin(dl / 2);
        return 2 * R * System.Math.Atan2(System.Math.Sqrt(h), System.Math.Sqrt(1 - h));
    }

    bool _gpsOn;
    float _gpsNext;

    // ---------- progress on the account ----------

    bool CanSync { get { return _active != null && _active.GuideId > 0 && Session.LoggedIn && (Net.IsWeb || !string.IsNullOrEmpty(Session.Token)); } }

    static string ProgressUrl(string q) { return Net.TelroRix("api/guideprogress.php?" + q); }

    /// <summary>Fetch the server copy when a walk starts: restores skipped
    /// stops and played newsflashes across installs and platforms.</summary>
    IEnumerator PullProgress()
    {
        if (!CanSync) yield break;
        var act = _active;
        using (var req = UnityWebRequest.Get(ProgressUrl("action=get&GuideId=" + act.GuideId)))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success || _active != act) yield break;
            var p = GuideProgress.Parse(req.downloadHandler.text);
            if (p == null || p.Error != null) yield break;
            MergeProgress(act, p);
            // Saved locally only, so merging server data does not schedule another push.
            SaveActiveLocal();
            _pathNext = -2;
            _nextUpdate = 0;
        }
    }

    /// <summary>Fold a server version into the running guide; "done" only ever
    /// rises, a stop done on either side stays done.</summary>
    static void MergeProgress(Active a, GuideProgress p)
    {
        // Server-visited stops become visited, lose their skip and gain Physical when the server
        // says so; a server skip applies only to stops not visited here, and nothing visited
        // locally is undone.
        if (p == null) return;
        if (p.Done == 1) MarkDone(a.GuideId);
        foreach (var s in a.Stops)
        {
            if (p.IsVisited(s.Id)) { s.Visited = true; s.Skipped = false; if (p.IsPhysical(s.Id)) s.Physical = true; }
            else if (p.Skipped.Contains(s.Id) && !s.Visited) s.Skipped = true;
        }
        foreach (var f in a.Flashes)
            if (int.TryParse(f.Id, out int fid) && p.PlayedNews.Contains(fid)) f.Played = true;
        // Solved clues become the union of both sides.
        foreach (string sid in p.Solved)
            if (!a.Solved.Contains(sid)) a.Solved.Add(sid);
    }

    static GuideProgress ToProgress(Active a)
    {
        // Each stop lands in exactly one of visited, skipped or open. Done is 1 when no stop is
        // open or the ending was shown; visited, skipped, visited gives Done 1.
        var p = new GuideProgress { GuideId = a.GuideId.ToString(), Started = 1 };
        bool allDone = true;
        foreach (var s in a.Stops)
        {
            if (s.Visited) p.Visit(s.Id, s.Physical, s.TimePeriod);
            else if (s.Skipped) p.Skipped.Add(s.Id);
            else allDone = false;
        }
        foreach (var f in a.Flashes)
            if (f.Played && int.TryParse(f.Id, out int fid)) p.PlayedNews.Add(fid);
        p.Solved.AddRange(a.Solved);
        p.Done = allDone || a.DoneShown ? 1 : 0;
        return p;
    }

    /// <summary>
    /// Unscaled time for the pending push, -1 when none is pending.
    /// </summary>
    float _pushAt = -1;

    /// <summary>Local saves stay immediate (the walk runs offline); the server
    /// copy follows a few seconds later.</summary>
    void SchedulePush()
    {
        // Each save moves the deadline to three seconds from now, so a burst of saves gives one
        // push three seconds after the last.
        if (CanSync) _pushAt = Time.unscaledTime + 3f;
    }

    IEnumerator PushProgress()
    {
        // Sends the state JSON of the current walk, then merges the server's answer and saves it
        // locally only; in test mode nothing is sent.
        var act = _active;
        if (act == null) yield break;
        if (TestMode.On) yield break;              // test: report nothing
        var f = new WWWForm();
        f.AddField("state", ToProgress(act).ToStateJson());
        using (var req = UnityWebRequest.Post(ProgressUrl("action=save&GuideId=" + act.GuideId), f))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success || _active != act) yield break;
            var p = GuideProgress.Parse(req.downloadHandler.text);
            if (p != null && p.Error == null) { MergeProgress(act, p); SaveActiveLocal(); }
        }
    }

    /// <summary>
    /// Local save at once, server copy later.
    /// </summary>
    void SaveActive() { SaveActiveLocal(); SchedulePush(); }

    void SaveActiveLocal()
    {
        // Test walks, with a negative id, are never written.
        if (_active != null && _active.GuideId < 0) return;    // test runs stay unwritten
        PlayerPrefs.SetString(PActive, JsonUtility.ToJson(_active));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// An unreadable saved walk gives none, and a saved test walk is dropped and its key deleted;
    /// then the historic layer and the place filter follow whatever was restored.
    /// </summary>
    void LoadActive()
    {
        try
        {
            string s = PlayerPrefs.GetString(PActive, "");
            if (s.Length > 0) _active = JsonUtility.FromJson<Active>(s);
        }
        catch { _active = null; }
        if (_active != null && _active.GuideId < 0) { _active = null; PlayerPrefs.DeleteKey(PActive); }
        HistoricGround.GuideLayer = string.IsNullOrEmpty(_active?.HistLayer) ? null : _active.HistLayer;
        ApplyFilter();
    }

    void Update()
    {
        // The panel and code row hide once the object scene closes, unless _forced keeps them.
        if (_panel.gameObject.activeSelf && !ObjectScene.IsOpen && !_forced)
        { _panel.gameObject.SetActive(false); _codeRow.gameObject.SetActive(false); }
        LayoutPanel();
        UpdateArrow();
        UpdatePhysical();
        UpdateGroup();
        // The pending push fires once its deadline has passed.
        if (_pushAt > 0 && Time.unscaledTime > _pushAt) { _pushAt = -1; StartCoroutine(PushProgress()); }
        // The work above runs every frame; the walk itself is recomputed at most every half
        // second, and without a walk the quest box is hidden.
        if (_active == null || GameBootstrap.Frame == null || _player == null || Time.unscaledTime < _nextUpdate)
        {
            if (_active == null && _quest.gameObject.activeSelf) _quest.gameObject.SetActive(false);
            return;
        }
        _nextUpdate = Time.unscaledTime + 0.5f;

        Vector3 pos = _player.position;
        Stop next = null;
        float dist = 0, dx = 0, dz = 0;
        int visited = 0;
        bool reached = false;
        // One pass in stop order handles arrival, counts visited stops and finds the next stop
        // with its offset from the player.
        foreach (var s in _active.Stops)
        {
            var (sx, sz) = GameBootstrap.Frame.ToLocal(s.Lat, s.Lon);
            float x = (float)sx - pos.x, z = (float)sz - pos.z, d = Mathf.Sqrt(x * x + z * z);
            // In-game arrival: an open stop within 30 m is marked visited (not Physical) only
            // while no earlier stop is still open. If the first open stop is reached, a following
            // one within 30 m is reached in the same pass; if it is farther, later stops wait.
            if (!s.Visited && !s.Skipped && next == null && d < 30f)
            {
                s.Visited = true;
                reached = true;
                _hud.Toast(string.Format(S.GuideReached, s.Name), 4f);
                Haptics.Tick();
                StartCoroutine(Arrive(s));
                // Raised once for each stop reached this way.
                GameEvents.RaiseGuideStop(_active.GuideId);
            }
            if (s.Visited || s.Skipped) { if (s.Visited) visited++; continue; }
            if (next == null) { next = s; dist = d; dx = x; dz = z; }
        }
        if (reached)
        {
            SaveActive();
            // The current stop may change the time period, and with it the filter.
            if (_active.MultipleTimePeriods) ApplyFilter();
        }

        // -1 when every stop is visited or skipped.
        int nextIdx = next == null ? -1 : _active.Stops.IndexOf(next);
        if (_active.Mystery)
        {
            // Inget spår: i ett mysteriespel ska man själv hitta fram.
            if (_pathShown) GuidePath.Hide();
            _pathShown = false;
        }
        else if (!_pathShown || reached || nextIdx != _pathNext)
        {
            var path = new List<GuidePath.StopInfo>();
            foreach (var s in _active.Stops)
                path.Add(new GuidePath.StopInfo { Lat = s.Lat, Lon = s.Lon, Visited = s.Visited || s.Skipped });
            if (!_pathShown) GuidePath.Show(_player, path, nextIdx);
            else GuidePath.Refresh(path, nextIdx);
            _pathShown = true;
            _pathNext = nextIdx;
        }
        _quest.gameObject.SetActive(true);
        if (next == null)
        {
            // Aiming the arrow at the player itself hides it, since UpdateArrow needs more than a
            // metre of offset.
            _nextPos = pos;
            _questText.text = string.Format(S.GuideDone, _active.Name);
            if (_skip != null) _skip.gameObject.SetActive(false);
            // The ending appears once, and not over a room or an open prolog.
            if (!_active.DoneShown && !ObjectScene.IsOpen && !GuideProlog.IsOpen) ShowDone();
        }
        else
        {
            if (_skip != null) _skip.gameObject.SetActive(true);
            // No prolog while a quiz is on the screen, or it lands under it.
            if (!ObjectScene.IsOpen && !GuideProlog.IsOpen && !MusicDirector.QuizActive)
                TryProlog(next, visited == 0 && !AnySkipped());
            if (_active.Mystery)
            {
                // Inget avstånd och ingen pil, bara antalet besökta.
                _nextPos = pos;
                _questText.text = _active.Name + ": " + visited + "/" + _active.Stops.Count;
            }
            else
            {
                _nextPos = new Vector3(dx + pos.x, 0f, dz + pos.z);
                // From 1000 m on, kilometres with one decimal in the current culture; below that,
                // rounded to 5 m, so 237 m gives 47.4, rounded to 47, times 5 is 235 m.
                string d = dist >= 1000f ? (dist / 1000f).ToString("0.0") + " km" : (Mathf.RoundToInt(dist / 5f) * 5).ToString() + " m";
                // Arguments are name, visited count, total, next stop name, distance and an empty
                // {5}; NextFormat cuts the text after {4}.
                _questText.text = string.Format(NextFormat(), _active.Name, visited, _active.Stops.Count, next.Name, d, "");
            }
        }
    }

    // ---------- UI ----------

    void BuildPanel()
    {
        // Builds the framed panel with title, status, three buttons and the hidden code row; the
        // panel starts hidden.
        _panel = Ui.Framed(_hud.Canvas, "GuidePass");
        _title = Ui.Label(_panel, "Title", "", 38, Palette.Roslagen0, TextAnchor.UpperCenter);
        _title.fontStyle = FontStyle.Bold;
        Ui.Place(_title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -26f), new Vector2(720, 56));
        _status = Ui.Label(_panel, "Status", "", 28, Palette.Roslagen2, TextAnchor.UpperCenter);
        Ui.Place(_status.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -86f), new Vector2(720, 80));

        _b1 = Ui.Button(_panel, "B1", "", Palette.Primary, () => { }, 30);
        _b2 = Ui.Button(_panel, "B2", "", Ui.FrameColor, () => { }, 30);
        _b3 = Ui.Button(_panel, "B3", "", Palette.Gray3, () => { }, 30);

        // Code redemption row: hidden until asked for, so the default panel still
        // shows the three pass buttons clearly on a small phone.
        _codeRow = new GameObject("CodeRow", typeof(RectTransform)).GetComponent<RectTransform>();
        _codeRow.SetParent(_panel, false);
        Ui.Place(_codeRow, new Vector2(0.5f, 1f), new Vector2(0, 110f), new Vector2(720, 100));
        var box = Ui.Panel(_codeRow, "Box", Color.white, true);
        Ui.Place(box, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(500, 90));
        var val = Ui.Label(box, "Text", "", 34, Palette.Roslagen0, TextAnchor.MiddleLeft);
        Ui.Stretch(val.rectTransform, 18f);
        var ph = Ui.Label(box, "Placeholder", S.GuideCodePlaceholder, 34, Palette.Gray3, TextAnchor.MiddleLeft);
        ph.fontStyle = FontStyle.Italic;
        Ui.Stretch(ph.rectTransform, 18f);
        // The field uses the two labels as text and placeholder and takes at most 40 characters.
        _codeInput = box.gameObject.AddComponent<InputField>();
        _codeInput.shouldHideMobileInput = true;
        Ui.StyleInput(_codeInput);
        _codeInput.textComponent = val;
        _codeInput.placeholder = ph;
        _codeInput.characterLimit = 40;
        // The Ok button redeems whatever is typed through UseCode.
        var ok = Ui.Button(_codeRow, "Ok", S.GuideCodeUse, Palette.Primary, () => StartCoroutine(UseCode()), 30);
        Ui.Place(ok.transform as RectTransform, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(200, 90));
        _codeRow.gameObject.SetActive(false);

        _panel.gameObject.SetActive(false);
    }

    /// <summary>The running quest box along the bottom edge.</summary>
    void BuildQuest()
    {
        // Builds the quest box along the bottom edge, hidden until a walk runs.
        _quest = Ui.Framed(_hud.Canvas, "GuideQuest");
        Ui.Place(_quest, new Vector2(0.5f, 0f), new Vector2(0, 24f), new Vector2(960, 120));
        _questText = Ui.Label(_quest, "Text", "", 28, Palette.Roslagen0, TextAnchor.MiddleCenter);
        Ui.Stretch(_questText.rectTransform, 22f);
        // The text is inset 110 on the left for the arrow and 190 on the right for the skip
        // button.
        _questText.rectTransform.offsetMin = new Vector2(110f, _questText.rectTransform.offsetMin.y);
        _questText.rectTransform.offsetMax = new Vector2(-190f, _questText.rectTransform.offsetMax.y);
        _skip = Ui.Button(_quest, "Skip", GeoLang.T("Skip", "Hoppa över"), Palette.Gray3, SkipNext, 24);
        Ui.Place(_skip.transform as RectTransform, new Vector2(1f, 0.5f), new Vector2(-100f, 0f), new Vector2(170, 70));

        // A compass arrow beside the text, pointing at the next stop.
        _arrowUi = new GameObject("Arrow", typeof(RectTransform)).GetComponent<RectTransform>();
        _arrowUi.SetParent(_quest, false);
        Ui.Place(_arrowUi, new Vector2(0f, 0.5f), new Vector2(72f, 0f), new Vector2(64, 64));
        Ui.Stretch(Ui.Panel(_arrowUi, "Disc", Palette.Primary, true), 0);
        // Two white bars mirrored 9 px left and right and tilted 35 degrees either way, over a
        // disc, form the arrow.
        foreach (int s in new[] { -1, 1 })
        {
            var bar = Ui.Panel(_arrowUi, "Bar", Color.white, true);
            Ui.Place(bar, new Vector2(0.5f, 0.5f), new Vector2(s * 9f, 4f), new Vector2(10, 36));
            bar.localEulerAngles = new Vector3(0, 0, s * 35);
        }
        _quest.gameObject.SetActive(false);
    }

    Button _skip;
    RectTransform _arrowUi;
    Vector3 _nextPos;

    /// <summary>The next-stop format, cut after the distance placeholder.</summary>
    static string NextFormat()
    {
        // Keeps everything up to and including {4} when {5} follows it: "{3}, {4} left {5}"
        // becomes "{3}, {4}". Otherwise only "{5}" is removed.
        string s = S.GuideNext;
        int a = s.IndexOf("{4}"), b = s.IndexOf("{5}");
        if (a >= 0 && b > a) return s.Substring(0, a + 3);
        return s.Replace("{5}", "");
    }

    void UpdateArrow()
    {
        // Shown only while the quest box is up, there is a camera, the target is more than a metre
        // away and no room is open.
        if (_arrowUi == null || !_quest.gameObject.activeSelf || _player == null) return;
        Camera cam = Camera.main;
        Vector3 d = _nextPos - _player.position;
        d.y = 0;
        bool show = cam != null && d.sqrMagnitude > 1f && !ObjectScene.IsOpen;
        if (_arrowUi.gameObject.activeSelf != show) _arrowUi.gameObject.SetActive(show);
        if (!show) return;
        Vector3 fwd = cam.transform.forward;
        fwd.y = 0;
        // The signed angle about the up axis is positive to the right seen from above, while a UI
        // z rotation turns the other way, hence the minus.
        float ang = Vector3.SignedAngle(fwd, d, Vector3.up);
        _arrowUi.localEulerAngles = new Vector3(0, 0, -ang);
    }

    void LayoutPanel()
    {
        // Runs every frame while the panel is visible. A canvas 1800 or more wide puts it in the
        // bottom-right corner, a narrower one at bottom centre.
        if (!_panel.gameObject.activeSelf) return;
        if (_hud.Canvas.rect.width >= 1800)
            Ui.Place(_panel, new Vector2(1f, 0f), new Vector2(-40, 40), new Vector2(780, 330));
        else
            Ui.Place(_panel, new Vector2(0.5f, 0f), new Vector2(0, 20), new Vector2(780, 330));
        // Moving it last draws it above the rest of the HUD.
        _panel.SetAsLastSibling();
    }

    void Show(string title, string status)
    {
        _title.text = title ?? "";
        Status(status);
        _panel.gameObject.SetActive(true);
    }

    void Status(string s) { _status.text = s ?? ""; }

    void SetButtons(params (string text, Color color, Action click)[] bs)
    {
        // Any web link armed on the first button is removed before it is reused.
        WebOpen.Remove(_b1.gameObject);
        var all = new[] { _b1, _b2, _b3 };
        int n = bs.Length;
        // Up to three buttons share 720 units with 12-unit gaps; two buttons get 354 each, at x 30
        // and 396, and three get 232 each. Tuples beyond three are ignored.
        float w = n == 0 ? 0 : (720f - (n - 1) * 12f) / n;
        for (int i = 0; i < all.Length; i++)
        {
            var b = all[i];
            b.gameObject.SetActive(i < n);
            if (i >= n) continue;
            Ui.SetText(b, bs[i].text);
            b.GetComponent<Image>().color = bs[i].color;
            b.onClick.RemoveAllListeners();
            // Copied to a local so each listener keeps its own action instead of reading bs
            // through the loop index.
            var click = bs[i].click;
            b.onClick.AddListener(() => click());
            Ui.Place(b.transform as RectTransform, new Vector2(0, 0), new Vector2(30 + i * (w + 12f), 30), new Vector2(w, 100));
        }
    }

    static bool Truthy(JToken t)
    {
        // Trimmed and case-insensitive; " True " and 1 are true, "yes" and null are false.
        string s = ((string)t ?? "").Trim().ToLowerInvariant();
        return s == "1" || s == "true";
    }

    /// <summary>
    /// Six decimals with a dot in any locale, so 1.5 becomes "1.500000".
    /// </summary>
    static string F(double v) { return v.ToString("0.000000", CultureInfo.InvariantCulture); }

    /// <summary>
    /// Reply shapes for JsonUtility: field names must match the server's keys exactly, and missing
    /// ones read as 0 or null.
    /// </summary>
    [Serializable] class AccessReply
    {
        public int ok, RequireAccess, HasAccess, Price, DayPassPrice, IamAdmin, Buyable, Stripe, Test;
        public string AccessUntil;
    }
    [Serializable] class CreateReply { public int ok; public int Test; public string url, id, error; }
    [Serializable] class StatusReply  { public int ok, paid; public string AccessUntil, error; }
    [Serializable] class CodeReply    { public string Errmsg, Infomsg, PassType, AccessUntil; }
}
