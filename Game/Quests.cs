/*
 * Keeps a per-player set of three daily quests and a day-completion streak, both stored as
 * PlayerPrefs strings keyed by Session.Cid. Create wires the instance to GameEvents, and each
 * event feeds Add, which advances matching quests, calls Completed on finish and saves. Update
 * also turns horizontal player movement into Walk progress. EnsureDay runs before every read, so
 * the day rolls over at local midnight and the day's quests are regenerated deterministically.
 * Sync reports the day's work to the server, and the reply's streak takes precedence over the
 * locally stored one; Changed tells listeners when any of this moves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TelroRix.Shared.Game;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

public class Quests : MonoBehaviour
{

    /// <summary>
    /// Discover is never drawn from the generation pool. It is always added first, so each
    /// generated day holds one Discover quest plus two other distinct kinds.
    /// </summary>
    public enum Kind { Discover, Variety, Walk, Claim, Photo, Room, GuideStop }

    /// <summary>
    /// Add clamps progress to target and sets done once progress reaches it. Add never advances a
    /// done quest again.
    /// </summary>
    [Serializable]
    public class Quest { public Kind kind; public int target; public int progress; public bool done; }

    /// <summary>
    /// One local day's quest state, stored whole as JSON under Key. Its date decides whether it is
    /// still current.
    /// </summary>
    [Serializable]
    private class Day
    {
        public string date;
        public List<Quest> quests = new List<Quest>();
        /// <summary>
        /// Set when every quest is done, so the ticket and the streak update happen at most once
        /// per day.
        /// </summary>
        public bool rewarded;
        public int seen;   // hur många klara uppdrag spelaren redan sett
        // Arbetet dagen bidrog med, skickas med till servern.
        public int discovers;
        public int claims;
        /// <summary>
        /// Comma-separated PlaceKind names discovered today. The Variety quest counts distinct
        /// kinds, not discoveries.
        /// </summary>
        public string kinds = "";
    }

    /// <summary>
    /// Serverns syn på spelarens svit.
    /// </summary>
    [Serializable]
    private class DayReply
    {
        /// <summary>
        /// JsonUtility matches by exact field name, so these must keep the casing of the reply's
        /// keys.
        /// </summary>
        public int Streak;
        public int BestStreak;
        public int StreakMeters;
        /// <summary>
        /// Only its length is read. A non-empty array with a streak above 1 triggers the
        /// saved-streak toast in Sync.
        /// </summary>
        public string[] Frozen;
        public string Today;
        public string error;
    }

    /// <summary>
    /// Static, so listeners hear from whichever instance is live. It is raised on day load or
    /// rollover, on progress, on MarkSeen and when the server streak changes.
    /// </summary>
    public static Action Changed;
    private Day _day;

    /// <summary>Antal klara uppdrag som spelaren ännu inte sett.</summary>
    public int Unseen
    {
        get
        {
            EnsureDay();
            return Mathf.Max(0, DoneCount - _day.seen);
        }
    }

    /// <summary>
    /// Returns early when nothing new was completed, which avoids a write and a Changed event.
    /// </summary>
    public void MarkSeen()
    {
        EnsureDay();
        if (_day.seen == DoneCount) return;
        _day.seen = DoneCount;
        Save();
        Changed?.Invoke();
    }
    /// <summary>
    /// Returns the live list, so its quests reflect progress as it changes. The day may roll over
    /// during this call.
    /// </summary>
    public IReadOnlyList<Quest> Today { get { EnsureDay(); return _day.quests; } }
    public int DoneCount
    {
        get { EnsureDay(); int n = 0; foreach (var q in _day.quests) if (q.done) n++; return n; }
    }

    // ---------------- skapa ----------------

    private Transform _player;
    private Vector3 _last;
    private bool _hasLast;
    /// <summary>
    /// Horizontal distance built up since the last whole-unit hand-off to Add. Fractions carry
    /// over.
    /// </summary>
    private float _walkAcc;
    private float _nextSave;
    /// <summary>
    /// Set when Walk progress changed without completing a quest, so Update saves at most every 30
    /// seconds instead of on every step.
    /// </summary>
    private bool _dirty;
    private DayReply _server;   // serverns syn på sviten
    private float _syncAt;      // när nästa dagsuppdatering ska skickas
    /// <summary>
    /// Stops requests from overlapping. It is cleared once a response arrives.
    /// </summary>
    private bool _syncing;

    public static Quests Instance { get; private set; }

    /// <summary>
    /// Sets the player for walk tracking, the singleton and the event subscriptions that OnDestroy
    /// removes. It then fetches the server streak with a read-only request.
    /// </summary>
    public static Quests Create(Transform player)
    {
        var q = new GameObject("Quests").AddComponent<Quests>();
        q._player = player;
        Instance = q;
        GameEvents.Discovered += q.OnDiscovered;
        GameEvents.Claimed += q.OnClaimed;
        GameEvents.PhotoShown += q.OnPhoto;
        GameEvents.RoomOpened += q.OnRoom;
        GameEvents.GuideStopVisited += q.OnGuideStop;
        q.EnsureDay();

        q.StartCoroutine(q.Sync(add: false));
        return q;
    }

    private void OnDestroy()
    {
        GameEvents.Discovered -= OnDiscovered;
        GameEvents.Claimed -= OnClaimed;
        GameEvents.PhotoShown -= OnPhoto;
        GameEvents.RoomOpened -= OnRoom;
        GameEvents.GuideStopVisited -= OnGuideStop;
        // Writes out any walk progress that Update had not yet saved.
        Save();
    }

    // ---------------- dag och lagring ----------------

    private static string Today8 => DateTime.Now.ToString("yyyy-MM-dd");
    /// <summary>
    /// Keyed per Session.Cid, so each player keeps separate quests and a separate streak.
    /// </summary>
    private static string Key => "hh_quests_" + Session.Cid;
    private static string StreakKey => "hh_streak_" + Session.Cid;

    /// <summary>
    /// Called at the top of every accessor, so rollover happens lazily on first use after midnight.
    /// A stored day is kept only if it parses, matches today and has quests. Otherwise a fresh day
    /// is generated and saved, and the old progress is dropped.
    /// </summary>
    private void EnsureDay()
    {
        if (_day != null && _day.date == Today8) return;
        // Nollställningen sker i lokal tid.
        _day = null;
        try
        {
            string json = PlayerPrefs.GetString(Key, "");
            if (!string.IsNullOrEmpty(json)) _day = JsonUtility.FromJson<Day>(json);
        }
        catch { }
        if (_day == null || _day.date != Today8 || _day.quests == null || _day.quests.Count == 0)
        {
            _day = Generate(Today8, Session.Cid);
            Save();
        }
        // Raised on every reload, including rollover, so UI can redraw the new quests.
        Changed?.Invoke();
    }

    /// <summary>
    /// Seeded from a hash of the date and Cid, so a player gets the same quests all day even if the
    /// stored day is lost. Only GuidesNear can change the draw. For the text "a|1", h =
    /// ((17*31+'a')*31+'|')*31+'1', and overflow wraps because of unchecked.
    /// </summary>
    private static Day Generate(string date, int cid)
    {
        int h = 17;
        foreach (char c in (date + "|" + cid)) h = unchecked(h * 31 + c);
        var rng = new System.Random(h);

        // The Discover target is 3 plus Next(3), which is 0 to 2, so it ranges from 3 to 5. Walk
        // appears twice in the pool, so on a draw it is twice as likely as each other kind.
        var d = new Day { date = date };
        // Alltid ett upptäcktsmål.
        d.quests.Add(new Quest { kind = Kind.Discover, target = 3 + rng.Next(3) });
        // Två från mängden, inte samma slag två gånger.
        var pool = new List<Kind> { Kind.Variety, Kind.Walk, Kind.Claim, Kind.Photo, Kind.Room, Kind.Walk };
        // Guidemål bara där guider finns inom räckhåll.
        if (GuidesNear) { pool.Add(Kind.GuideStop); pool.Add(Kind.GuideStop); }
        // Five distinct kinds are always in the pool, so the two draws always succeed and each day
        // has exactly three quests.
        while (d.quests.Count < 3 && pool.Count > 0)
        {
            var k = pool[rng.Next(pool.Count)];
            // Removes every copy of the drawn kind, which stops Walk or GuideStop from being
            // picked a second time.
            pool.RemoveAll(x => x == k);
            // Variety and Room get 2 or 3, Walk 500 to 1500 in steps of 100, GuideStop 2, and
            // Claim and Photo 1.
            int target = k == Kind.Variety ? 2 + rng.Next(2) :
                         k == Kind.Walk ? 500 + 100 * rng.Next(11) :
                         k == Kind.Room ? 2 + rng.Next(2) :
                         k == Kind.GuideStop ? 2 : 1;
            d.quests.Add(new Quest { kind = k, target = target });
        }
        return d;
    }

    // ---------------- texter ----------------

    public static string Text(Quest q)
    {
        switch (q.kind)
        {
            case Kind.Discover:  return string.Format(S.QuestDiscover, q.target);
            case Kind.Variety:   return string.Format(S.QuestVariety, q.target);
            case Kind.Walk:      return string.Format(S.QuestWalk, q.target);
            // Claim and Photo always have a target of 1, so their texts take no number.
            case Kind.Claim:     return S.QuestClaim;
            case Kind.Photo:     return S.QuestPhoto;
            case Kind.Room:      return string.Format(S.QuestRoom, q.target);
            case Kind.GuideStop: return string.Format(S.QuestGuideStops, q.target);
        }
        return "";
    }

    /// <summary>
    /// Advances every open quest of kind k and clamps at target, so overshoot is discarded. For
    /// example, Walk with target 500 at 480 plus 30 becomes 500 and done. Completed runs inside the
    /// loop, and because newlyDone then forces Save, the rewarded flag it sets is stored.
    /// </summary>
    private void Add(Kind k, int amount)
    {
        EnsureDay();
        bool changed = false, newlyDone = false;
        foreach (var q in _day.quests)
        {
            if (q.kind != k || q.done) continue;
            q.progress = Mathf.Min(q.target, q.progress + amount);
            changed = true;
            if (q.progress >= q.target) { q.done = true; newlyDone = true; Completed(q); }
        }
        if (!changed) return;
        if (k == Kind.Walk && !newlyDone) _dirty = true; // sparas senare under promenad
        else Save();
        Changed?.Invoke();
    }

    // ---------------- belöning ----------------

    private void Completed(Quest q)
    {
        // Every completion schedules a sync half a second out. Only the completion that finishes
        // the whole day with rewarded unset grants the ticket and bumps the local streak.
        Debug.Log("Uppdrag klart: " + Text(q));
        Celebrate.Instance?.Banner(S.QuestDone + "  ·  " + Text(q), Palette.Warning);
        SyncSoon(0.5f);
        bool all = true;
        foreach (var x in _day.quests) if (!x.done) { all = false; break; }
        if (!all || _day.rewarded) return;
        _day.rewarded = true;
        GameState.Tickets++;
        int streak = UpdateStreak();
        Debug.Log(string.Format("Alla dagens uppdrag klara (svit {0})", streak));
        StartCoroutine(AllDoneLater(streak));
    }

    private IEnumerator AllDoneLater(int streak)
    {
        yield return new WaitForSecondsRealtime(2.4f);
        // Bannern hinner komma efter serversvaret, annars visas gårdagens tal.
        if (_server != null) streak = Mathf.Max(streak, _server.Streak);
        Celebrate.Instance?.Banner(S.QuestsAllDone + "  ·  " + string.Format(S.StreakDays, streak),
            Palette.Primary);
    }

    /// <summary>
    /// Antal dagar i rad med alla uppdrag klara. Serversvaret har företräde.
    /// </summary>
    public int Streak
    {
        get
        {
            if (_server != null) return _server.Streak;
            var (n, last) = ReadStreak();
            // A local streak counts only if it was last completed today or yesterday. Anything
            // older reads as 0, though the stored number stays until UpdateStreak overwrites it.
            if (last == Today8 || last == DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd")) return n;
            return 0;
        }
    }

    /// <summary>
    /// Stored as count|date. Any other shape or a non-numeric count reads as (0, empty).
    /// </summary>
    private static (int, string) ReadStreak()
    {
        try
        {
            var p = PlayerPrefs.GetString(StreakKey, "").Split('|');
            if (p.Length == 2 && int.TryParse(p[0], out int n)) return (n, p[1]);
        }
        catch { }
        return (0, "");
    }

    /// <summary>
    /// A repeat call on the same day returns the stored count unchanged. A streak last completed
    /// yesterday grows by one, so 4 becomes 5; any gap restarts it at 1. The new count is stamped
    /// with today's date.
    /// </summary>
    private static int UpdateStreak()
    {
        var (n, last) = ReadStreak();
        if (last == Today8) return n;
        n = last == DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") ? n + 1 : 1;
        try { PlayerPrefs.SetString(StreakKey, n + "|" + Today8); PlayerPrefs.Save(); } catch { }
        return n;
    }

    // ---------------- händelser ----------------

    private void OnDiscovered(PlaceMarker m, int xp)
    {
        // Discovers counts every discovery and goes out on the next sync, 20 seconds away unless
        // an earlier sync is already pending.
        Add(Kind.Discover, 1);
        EnsureDay();
        _day.discovers++;
        Save();
        SyncSoon(20f);
        // A null marker skips only Variety, because the Discover progress and count are already
        // recorded.
        if (m == null) return;
        string kind = m.Kind.ToString();
        // With kinds "Person", a Creature discovery gives "Person,Creature" and one Variety step.
        // A second Person adds nothing.
        var kinds = new HashSet<string>(_day.kinds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        if (kinds.Add(kind))
        {
            _day.kinds = string.Join(",", kinds);
            Add(Kind.Variety, 1);
        }
    }

    private void OnClaimed(PlaceMarker m, int xp)
    {
        // Mirrors OnDiscovered for claims: it records progress, bumps a day counter sent to the
        // server and schedules a delayed sync.
        Add(Kind.Claim, 1);
        EnsureDay();
        _day.claims++;
        Save();
        SyncSoon(20f);
    }

    private void OnPhoto()
    {
        Add(Kind.Photo, 1);
    }

    private void OnRoom(HhPlaceRef p)
    {
        Add(Kind.Room, 1);
    }

    private void OnGuideStop(int guideId)
    {
        Add(Kind.GuideStop, 1);
    }

    /// <summary>
    /// Finns guider nära spelaren? Styr om guidemål ingår i dagens uppdrag.
    /// </summary>
    public static bool GuidesNear
    {
        get { try { return PlayerPrefs.GetInt("hh_guides_near", 0) == 1; } catch { return false; } }
        // Writes only when the value changes. Generate reads it, so a change affects only days
        // generated afterwards.
        set { try { if (GuidesNear != value) { PlayerPrefs.SetInt("hh_guides_near", value ? 1 : 0); PlayerPrefs.Save(); } } catch { } }
    }

    // ---------------- promenad ----------------

    private void Update()
    {
        // Walk tracking compares positions across frames, and the first frame only records a
        // starting point.
        if (_player == null) return;
        Vector3 p = _player.position;
        if (_hasLast)
        {
            // y is zeroed, so climbing or falling adds no distance.
            Vector3 d = p - _last; d.y = 0f;
            // The cap is 25 units per second of frame time, with frame time floored at 0.02 s. At
            // 60 fps the cap is 0.5 per frame, and at 10 fps it is 2.5. Moves of 0.01 or less are
            // ignored.
            float m = d.magnitude;
            // Hopp och alltför snabb förflyttning räknas inte.
            if (m > 0.01f && m < 25f * Mathf.Max(Time.deltaTime, 0.02f) && !ObjectScene.IsOpen)
                _walkAcc += m;
        }
        _last = p; _hasLast = true;

        // Distance is handed over in whole units once 10 have built up. For example, 12.7 adds 12
        // and keeps 0.7, which keeps Add and its saves off every frame.
        if (_walkAcc >= 10f)
        {
            int whole = Mathf.FloorToInt(_walkAcc);
            _walkAcc -= whole;
            Add(Kind.Walk, whole);
        }

        // A _syncAt of 0 means no sync is pending. Unscaled time means time scaling does not delay
        // it.
        if (_syncAt > 0f && Time.unscaledTime >= _syncAt)
        {
            _syncAt = 0f;
            StartCoroutine(Sync(add: true));
        }
        if (Time.unscaledTime > _nextSave)
        {
            _nextSave = Time.unscaledTime + 30f;
            // Calling EnsureDay here lets the day roll over within 30 seconds even when nothing
            // else touches the quests.
            EnsureDay();
            if (_dirty) { _dirty = false; Save(); }
        }
    }

    // ---------------- server ----------------

    private void SyncSoon(float delay = 20f)
    {
        // Keeps the earliest pending time. A 0.5 s request overrides a pending 20 s one, but a
        // later request never postpones an earlier one.
        if (!Session.LoggedIn) return;
        float at = Time.unscaledTime + delay;
        if (_syncAt <= 0f || at < _syncAt) _syncAt = at;
    }

    /// <summary>
    /// With add false it fetches 60 days of server activity; with add true it reports today's done
    /// count, discoveries and claims. Either reply replaces _server, which then drives Streak.
    /// </summary>
    private IEnumerator Sync(bool add)
    {
        if (!Session.LoggedIn) yield break;
        // Demospelaren ska inte skriva fram en riktig svit till servern.
        if (add && TestMode.On) yield break;
        // An overlapping add is retried 5 seconds later. An overlapping read is dropped.
        if (_syncing) { if (add) SyncSoon(5f); yield break; }
        _syncing = true;
        EnsureDay();
        string q = add
            ? "action=add&Source=hh&Day=" + Today8 + "&Quests=" + DoneCount +
              "&Discovers=" + _day.discovers + "&Claims=" + _day.claims
            : "action=get&days=60";
        using (var req = UnityWebRequest.Get(Net.TelroRix("api/dayactivity.php?" + q)))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            // Cleared before the result is checked, so a failed request does not block later
            // syncs.
            _syncing = false;
            if (req.result != UnityWebRequest.Result.Success) yield break;
            DayReply d = null;
            try { d = JsonUtility.FromJson<DayReply>(req.downloadHandler.text); } catch { }
            if (d == null || !string.IsNullOrEmpty(d.error) || string.IsNullOrEmpty(d.Today)) yield break;
            // Räddad svit sägs en gång per dag, och bara när sviten faktiskt är > 1.
            if (d.Frozen != null && d.Frozen.Length > 0 && d.Streak > 1)
            {
                string k = "hh_streakfrozen_" + Session.Cid + "_" + d.Today;
                if (PlayerPrefs.GetInt(k, 0) == 0)
                {
                    PlayerPrefs.SetInt(k, 1); PlayerPrefs.Save();
                    FindFirstObjectByType<Hud>()?.Toast(string.Format(GeoLang.T("HH_StreakSaved", "Sviten räddad – {0} dagar i rad trots en missad dag!"), d.Streak), 4.5f);
                }
            }
            // Changed fires only when the streak number moved, not on every successful reply.
            bool changed = _server == null || _server.Streak != d.Streak;
            _server = d;
            if (changed) Changed?.Invoke();
        }
    }

    /// <summary>
    /// Does nothing before the first day exists. Storage errors are swallowed.
    /// </summary>
    private void Save()
    {
        if (_day == null) return;
        try { PlayerPrefs.SetString(Key, JsonUtility.ToJson(_day)); PlayerPrefs.Save(); } catch { }
    }
}
