using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using TelroRix.Shared.Models;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Bakgrundsmusiken i appen: ett fritt spår som rullar genom listan, ett quizspår
/// som spelar i loop medan quizet pågår, och QuaneTo som ett tredje skikt.
/// </summary>
public class MusicDirector : MonoBehaviour
{
    public static MusicDirector Instance { get; private set; }
    public static bool Enabled {
        get { try { return PlayerPrefs.GetInt("hh_music", 1) == 1; } catch { return true; } }
        set { try { PlayerPrefs.SetInt("hh_music", value ? 1 : 0); PlayerPrefs.Save(); } catch {} if (Instance != null) Instance.OnEnabledChanged(); }
    }
    public static bool QuizActive => Instance != null && Instance._quizOn;

    const string CacheKey = "hh_bgmusic", CacheTime = "hh_bgmusic_t";
    const float FreeVolume = 0.22f;
    List<BgTrack> _tracks = new List<BgTrack>();
    readonly List<string> _recent = new List<string>();
    readonly System.Random _rnd = new System.Random();
    AudioSource _free, _quiz;
    bool _quizOn;
    BgTrack _quizTrack;
    BgTrack _freeTrack;
    bool _loadingFree;
    string _freeGuide; // "id|period" när rundvandringen har egen musik
    Hud _hud;
    public bool Loaded => _tracks.Count > 0;

    /// <summary>Vad som för tillfället hörs.</summary>
    public BgTrack Now { get; private set; }
    public string NowSource { get; private set; }
    public event Action NowChanged;

    public static MusicDirector Create(Hud hud)
    {
        var go = new GameObject("MusicDirector");
        var md = go.AddComponent<MusicDirector>();
        md._hud = hud;
        md._free = go.AddComponent<AudioSource>();
        md._free.playOnAwake = false; md._free.loop = false;
        md._free.volume = 0f;
        md._quiz = go.AddComponent<AudioSource>();
        md._quiz.playOnAwake = false; md._quiz.loop = true;
        md._quiz.volume = 0.3f;
        Instance = md;
        return md;
    }

    System.Collections.IEnumerator Start()
    {
        try
        {
            // A missing or unparsable timestamp falls to the catch or to 0, so the cache is
            // treated as expired and the list is fetched again.
            var cachedAt = long.Parse(PlayerPrefs.GetString(CacheTime, "0"));
            // Cached list is used for at most 24 hours.
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - cachedAt < 24 * 3600)
                _tracks = BgMusic.Deserialize(PlayerPrefs.GetString(CacheKey, ""));
        }
        catch { }
        if (_tracks.Count == 0)
        {
            while (GameBootstrap.Current == null) yield return null;
            var d = GameBootstrap.Current;
            var url = TelroRixArea.SourceQuery("geostories", d.Lat, d.Lon, 100, GeoLang.Lang) + "&usebgmusic=1";
            using (var req = UnityWebRequest.Get(Net.TelroRix(url)))
            {
                req.timeout = 60;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try { _tracks = BgMusic.Parse(req.downloadHandler.text); }
                    catch (Exception e) { Debug.LogWarning("bgmusic: " + e.Message); }
                    // Only a non-empty result is cached, so a failed or empty response is fetched
                    // again next start.
                    if (_tracks.Count > 0) { try { PlayerPrefs.SetString(CacheKey, BgMusic.Serialize(_tracks)); PlayerPrefs.SetString(CacheTime, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()); } catch { } }
                }
                else Debug.LogWarning("bgmusic: " + req.error);
            }
        }
        Debug.Log($"Musikbiblioteket: {_tracks.Count} spår");
    }

    void Remember(BgTrack t)
    {
        if (t == null) return;
        // Removing first moves a repeated id to the newest end; only the last three ids are kept.
        _recent.Remove(t.Id); _recent.Add(t.Id);
        while (_recent.Count > 3) _recent.RemoveAt(0);
    }

    /// <summary>Vilket spår som hör till platsen (visningsceremoni, berättelse).</summary>
    public BgTrack ForPlace(HhPlace p)
    {
        if (p == null || !Loaded) return null;
        // Rundvandringen med egen musik styr — platsernas egna spår hörs inte förbi.
        if (GuidePass.Running && GuidePass.IgnoreSpecificMusic) return null;
        var t = BgMusic.ForStory(_tracks, p.StoryId, p.TimePeriodId, p.HideBgMusic, p.HasOwnBackroundMusic, _recent, _rnd);
        Remember(t);
        return t;
    }

    /// <summary>Ett spår ur rundvandringens musiklista.</summary>
    public BgTrack ForGuide(string bgMusicId)
    {
        var t = BgMusic.ForGuide(_tracks, bgMusicId, _recent, _rnd);
        Remember(t);
        return t;
    }

    public void StartQuiz(int quizTimePeriodId)
    {
        _quizOn = true;
        // The quiz flag is set before the checks so free music and QuaneTo stay quiet during
        // the quiz even when no quiz track plays.
        if (!Enabled || !Loaded) return;
        if (GuidePass.Running && !string.IsNullOrEmpty(GuidePass.MusicId)) return; // rundvandringens egen musik
        var t = BgMusic.ForQuiz(_tracks, quizTimePeriodId, _recent, _rnd);
        if (t == null) return;
        Remember(t);
        StartCoroutine(PlayQuiz(t));
    }
    public void StopQuiz() { _quizOn = false; _quiz.Stop(); }

    System.Collections.IEnumerator PlayQuiz(BgTrack t)
    {
        using (var req = UnityWebRequestMultimedia.GetAudioClip(Net.Image(t.Url), AudioType.MPEG))
        {
            ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = true;
            yield return req.SendWebRequest();
            // The quiz may have ended during the download; then the clip is not played.
            if (!_quizOn || req.result != UnityWebRequest.Result.Success) yield break;
            var clip = DownloadHandlerAudioClip.GetContent(req);
            if (clip == null) yield break;
            _quizTrack = t;
            _quiz.clip = clip;
            _quiz.volume = 0.3f * t.VolumeFactor;
            _quiz.Play();
            Debug.Log($"Musik (quiz, tidsperiod {t.TimePeriodId}): {t.Credit}");
        }
    }

    void OnEnabledChanged()
    {
        if (!Enabled) { _free.Stop(); _freeTrack = null; _quiz.Stop(); }
        // Listening is only requested after a user gesture, since audio playback in the embedded
        // room needs one.
        LcPost(new JObject { ["op"] = "listen", ["on"] = Enabled && _lcUserGesture });
    }

    void UpdateNow()
    {
        BgTrack t = null; string src = null;
        var story = ObjectScene.Instance;
        if (_quizOn && _quiz.isPlaying) { t = _quizTrack; src = S.MusicSrcQuiz; }
        else if (ObjectScene.IsOpen && story != null && story.MusicPlaying) { t = story.MusicTrack; src = S.MusicSrcStory; }
        // QuaneTos eget stycke visas med namn och länk när det lyssnas på det.
        // Rundvandringens egen musik vinner.
        else if (_lcListening && _lcPiece != null && Enabled && !_quizOn && !ObjectScene.IsOpen
                 && (!GuidePass.Running || string.IsNullOrEmpty(GuidePass.MusicId))) { t = _lcPiece; src = S.MusicSrcFree + " · " + S.MusicQuaneTo; }
        else if (_free.isPlaying && _free.volume > 0.01f) { t = _freeTrack; src = _freeGuide != null ? S.KindGuide : S.MusicSrcFree; }
        // Compares by reference and source, so NowChanged fires only on a real change and not
        // every frame.
        if (!ReferenceEquals(t, Now) || src != NowSource)
        {
            Now = t; NowSource = src;
            NowChanged?.Invoke();
        }
    }

    void Update()
    {
        UpdateNow();
        UpdateQuaneTo();
        var gid = GuidePass.Running && !string.IsNullOrEmpty(GuidePass.MusicId) ? GuidePass.MusicId + "|" + GuidePass.MusicPeriod : null;
        // A changed guide id or period drops the current free track so the next one is picked from
        // the new guide's list.
        if (gid != _freeGuide) { _freeGuide = gid; _free.Stop(); _freeTrack = null; }
        bool musicOff = !ObjectScene.IsOpen || ObjectScene.Instance == null || !ObjectScene.Instance.MusicPlaying;
        // With a guide track, free music only has to yield to an open story that is actually
        // playing; otherwise it also yields to quiz, open story, QuaneTo listening, and
        // QuaneTo while it is still starting or ready.
        bool allow = Enabled && Loaded && (gid != null ? musicOff : (!ObjectScene.IsOpen && !_quizOn && !_lcListening && !LcInUse));
        // Example: volume factor 1.5 while guide news plays gives 0.22 × 1.5 × 0.3 = 0.099.
        float target = allow && _freeTrack != null ? FreeVolume * _freeTrack.VolumeFactor * (GuidePass.NewsPlaying ? 0.3f : 1f) : 0f;
        // Fades at 0.25 per second, so going from silence to the full 0.22 takes just under a
        // second.
        _free.volume = Mathf.MoveTowards(_free.volume, target, Time.deltaTime * 0.25f);
        if (!allow)
        {
            // Pause only once the fade has reached silence, so leaving the allowed state fades out
            // instead of cutting off.
            if (_free.isPlaying && _free.volume <= 0.001f) _free.Pause();
            return;
        }
        // Pausad — fortsätt där spåret stod, inte från början
        if (_freeTrack != null && !_free.isPlaying && _free.clip != null && _free.time > 0 && _free.time < _free.clip.length - 0.5f)
        { _free.UnPause(); return; }
        if (!_free.isPlaying && !_loadingFree) StartCoroutine(NextFree());
    }

    System.Collections.IEnumerator NextFree()
    {
        _loadingFree = true;
        try
        {
            var forGuide = _freeGuide;
            BgTrack t;
            if (_freeGuide == null) t = BgMusic.Generic(_tracks, _recent, _rnd);
            else if (GuidePass.MusicPeriod > 0) t = BgMusic.ForQuiz(_tracks, GuidePass.MusicPeriod, _recent, _rnd);
            else t = BgMusic.ForGuide(_tracks, GuidePass.MusicId, _recent, _rnd);
            // Waits 30 seconds for the same reason when no track can be picked.
            if (t == null) { yield return new WaitForSeconds(30); yield break; }
            Remember(t);
            using (var req = UnityWebRequestMultimedia.GetAudioClip(Net.Image(t.Url), AudioType.MPEG))
            {
                ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = true;
                yield return req.SendWebRequest();
                // Waits 20 seconds before giving up so Update, which restarts this when nothing
                // plays, does not retry a failing URL every frame.
                if (req.result != UnityWebRequest.Result.Success) { Debug.LogWarning($"bgmusic {t.Url}: {req.error}"); yield return new WaitForSeconds(20); yield break; }
                var clip = DownloadHandlerAudioClip.GetContent(req);
                // Läget kan ha ändrats medan vi hämtade — då spelas inte spåret som inte längre hör till.
                if (clip == null || !Enabled || forGuide != _freeGuide) yield break;
                _freeTrack = t;
                _free.clip = clip;
                _free.volume = 0f;
                _free.Play();
                Debug.Log($"Musik (fritt): {t.Credit}");
            }
        }
        finally { _loadingFree = false; }
    }

    // ===================================================================
    // QuaneTo — ett tredje skikt under alltihop. Appen skickar ett
    // sensorsnapshot en gång per sekund och sänker volymen när quiz,
    // berättelse, nyheter eller rundvandringens egen musik hörs.
    // ===================================================================
    const bool LcOn = true;
    const string LcUrl = "https://quanetoapp.com/rooms/?geo=1&embed=1&compact=1&lang=";
    bool _lcStarted, _lcReady, _lcListening, _lcUserGesture, _lcListenSent, _lcFailed;
    float _lcStartedAt;
    string _lcJoinedAdmin;
    float _lcNextSensor, _lcNextJoin, _lcNextEncounter;
    float _lcVolume = -1f;
    BgTrack _lcPiece; // senaste stycket, i samma BgTrack-skal som resten

    static void LcInit(string url) {
#if HH_QUANETO
        QuaneToNative.Init(url);
#endif
    }
    static void LcPost(string json) {
#if HH_QUANETO
        QuaneToNative.Post(json);
#endif
    }
    static void LcShow(int on) { }

    /// <summary>
    /// Counts as in use until it fails: when ready, before it has started, and for the first 20
    /// seconds after starting, so the free track does not start up and then get cut when the room
    /// comes online.
    /// </summary>
    bool LcInUse => !_lcFailed && (_lcReady || !_lcStarted || Time.time - _lcStartedAt < 20f);

    static void LcPost(JObject o) => LcPost(o.ToString(Newtonsoft.Json.Formatting.None));

    /// <summary>Skickar en händelse till QuaneTo när rummet är redo.</summary>
    public static void LcEvent(string kind)
    {
        if (Instance == null || !Instance._lcReady) return;
        LcPost(new JObject { ["op"] = "event", ["kind"] = kind });
    }

    /// <summary>Appens landstext → QuaneTos landskod.</summary>
    static string CountryCode(string c) => (c ?? "").Trim() switch
    {
        "Danmark" => "DK", "Norge" => "NO", "Finland" => "FI", "Tyskland" => "DE", "Estland" => "EE",
        "Lettland" => "LV", "Litauen" => "LT", "Polen" => "PL", "Nederländerna" => "NL", "Belgien" => "BE",
        "Frankrike" => "FR", "Storbritannien" => "GB", "Tjeckien" => "CZ", "Österrike" => "AT",
        "Italien" => "IT", "Spanien" => "ES", "Portugal" => "PT", "Grekland" => "GR",
        _ => "SE"
    };

    void UpdateQuaneTo()
    {
        if (LcOn && !_lcStarted && Loaded) { _lcStarted = true; _lcStartedAt = Time.time; LcInit(LcUrl + GeoLang.Lang); }
        // The gesture flag is sticky; once any key, click or touch is seen it stays set.
        if (!_lcUserGesture && UserGesture()) _lcUserGesture = true;
        if (!_lcReady) return;
        // Sent once per ready; a new ready clears the flag so listening is requested again after
        // the room reloads.
        if (_lcUserGesture && !_lcListenSent && Enabled) { _lcListenSent = true; LcPost(new JObject { ["op"] = "listen", ["on"] = true }); }

        var pm = GameBootstrap.Instance != null ? GameBootstrap.Instance.Places : null;
        var pc = GameBootstrap.Instance != null ? GameBootstrap.Instance.Player : null;
        if (pm == null || pc == null) return;

        var county = pm.County;
        // A county change triggers a new join, retried at most every 10 seconds until the join is
        // recorded.
        if (!string.IsNullOrEmpty(county) && county != _lcJoinedAdmin && Time.time > _lcNextJoin)
        {
            _lcNextJoin = Time.time + 10f;
            SendJoin(county, pm, pc.transform.position);
        }

        var modal = _quizOn || ObjectScene.IsOpen || GuidePass.NewsPlaying || (GuidePass.Running && !string.IsNullOrEmpty(GuidePass.MusicId));
        float vol = (Enabled && !modal) ? 1f : 0f;
        // Volume is only posted on change; the -1 start value forces the first post.
        if (!Mathf.Approximately(vol, _lcVolume)) { _lcVolume = vol; LcPost(new JObject { ["op"] = "volume", ["volume"] = vol }); }

        if (Time.time < _lcNextSensor) return;
        _lcNextSensor = Time.time + 1f;

        var pos = pc.transform.position;
        var snap = pm.Snapshot(pos, 60f);
        // Converts the player's x and z position in the scene to latitude and longitude; rounding
        // to 5 decimals gives roughly metre precision.
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(pos.x, pos.z);
        var av = pc.Avatar;

        LcPost(new JObject
        {
            ["op"] = "sensor",
            ["here"]           = false,
            ["speed"]          = av != null ? Mathf.Min(50f, av.Speed) : 0f,
            ["swim"]           = av != null && av.Swimming,
            ["creature"]       = snap.creature,
            ["creatureSpeed"]  = snap.creatureSpeed,
            ["year"]           = 0,
            ["objects"]        = snap.objects,
            ["kind"]           = snap.kind,
            ["types"]          = new JArray(snap.types),
            ["objectDistance"] = snap.objectDistance,
            ["visited"]        = snap.visited,
            ["guide"]          = -1,
            ["popular"]        = -1,
            ["limit"]          = -1,
            ["lat"]            = System.Math.Round(lat, 5),
            ["lon"]            = System.Math.Round(lon, 5),
        });

        // Only creature indexes 0 to 5 count as encounters; the 20-second gap keeps this from
        // sending an event every second.
        if (Time.time > _lcNextEncounter && snap.creature >= 0 && snap.creature < 6)
        {
            _lcNextEncounter = Time.time + 20f; // inget meddelande varje sekund nära varje djur
            LcEvent("encounter");
        }
    }

    void SendJoin(string admin, PlaceManager pm, Vector3 p)
    {
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(p.x, p.z);
        LcPost(new JObject
        {
            ["op"]      = "join",
            ["key"]     = "telrorix-heritage-hunter",
            ["country"] = CountryCode(pm.CountryName),
            ["admin"]   = admin,
            ["lat"]     = System.Math.Round(lat, 4),
            ["lon"]     = System.Math.Round(lon, 4),
            ["tz"]      = "Europe/Stockholm",
            ["here"]    = false,
        });
        // Recorded after posting, so a later ready, which clears it, makes the same county be
        // joined again.
        _lcJoinedAdmin = admin;
    }

    static bool UserGesture()
    {
        return (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame)
            || (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
            || (Touchscreen.current != null && Touchscreen.current.primaryTouch.press.wasPressedThisFrame);
    }

    public void OnLc(string json)
    {
        JObject d;
        // Messages that are not valid JSON are ignored.
        try { d = JObject.Parse(json); } catch { return; }
        switch ((string)d["op"])
        {
            case "ready":
                // A ready resets join, volume and listen state so everything is sent anew to a
                // fresh room.
                _lcReady = true; _lcJoinedAdmin = null; _lcNextJoin = 0; _lcVolume = -1; _lcListenSent = false;
                return;
            case "joined":
                var piece = d["piece"] as JObject;
                var page = (string)d["page"];
                _lcPiece = new BgTrack { Id = "lc", Title = (string)piece?["title"] ?? "QuaneTo", Artist = (string)piece?["composer"], InfoUrl = page, VolumeFactorRaw = "1" };
                MusicPanel.QuaneToUrl = page;
                Debug.Log($"QuaneTo: rummet {(string)d["code"]} för {(string)d["municipality"]}, stycket {_lcPiece.Title} av {_lcPiece.Artist}");
                if (MusicPanel.Instance != null) MusicPanel.Instance.Refresh();
                return;
            case "listening":
                _lcListening = (bool?)d["on"] ?? false;
                var tap = (bool?)d["tap"] ?? false;
                LcShow(tap && !_lcListening ? 1 : 0);
                // An error while not listening marks QuaneTo as failed, which lets free music
                // take over.
                if (d["error"] != null && !_lcListening) _lcFailed = true;
                if (_lcListening) { _free.Stop(); _freeTrack = null; } // fria spåret stoppas — två lager musik samtidigt blir bara bråk
                return;
            case "tapped":
                LcShow(0);
                return;
            case "error":
                if (!_lcListening) _lcFailed = true;
                Debug.LogWarning("QuaneTo: " + json);
                return;
        }
    }
}
