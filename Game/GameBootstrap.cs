using System.Collections;
using UnityEngine;
using TelroRix.Shared.Game;
using TelroRix.Shared.Geo;

/// <summary>
/// Assembles the game at runtime: local frame, tile world, player, camera, HUD, destinations, NPCs.
/// </summary>
public class GameBootstrap : MonoBehaviour
{
    /// <summary>
    /// Set in Awake before any other work, so systems created during Build can reach the bootstrap
    /// through this property.
    /// </summary>
    public static GameBootstrap Instance { get; private set; }
    /// <summary>
    /// Rebuilt on every trip; world coordinates are relative to the current destination's origin,
    /// so anything cached from an older frame points at the wrong ground.
    /// </summary>
    public static LocalFrame Frame { get; private set; }

    /// <summary>Currently selected destination</summary>
    public static Destination Current { get; private set; }

    public TileWorld World { get; private set; }
    public PlayerController Player { get; private set; }
    public FollowCamera Cam { get; private set; }
    public Hud Hud { get; private set; }
    public PlaceManager Places { get; private set; }
    public Minimap Map { get; private set; }
    public TravelMap TravelMap { get; private set; }

    FakePlayers _npcs;
    LivePlayers _live;
    OnlinePlayers _online;

    /// <summary>JS callback - the Photo Library plugin called us back with picked images.</summary>
    public void OnPhotosPicked(string paths) => DebugReport.Instance?.OnPicked(paths);
    bool _farZoomCheck;
    bool _travelling;

    /// <summary>
    /// World.Radius is written every frame once Build has finished. It is 2 when the camera is
    /// farther than 90 units, otherwise 1, and flight can raise it to Flight.Tiles.
    /// </summary>
    void Update()
    {
        // Widen the rendered ground area when zooming out
        if (_farZoomCheck && World != null && Cam != null)
            World.Radius = Mathf.Max(Cam.Distance > 90f ? 2 : 1, Flight.Active ? Flight.Tiles : 1);
    }

    void Awake()
    {
        // Assigned first so that callbacks arriving during the native login can already find this
        // instance.
        Instance = this;
        DebugReport.Install();             // feedback pipeline and platform plugins
        Session.Load();                    // handed-off session must be visible to the build
        TvNav.Create();                    // D-pad/remote focus (only does anything on TV)
        gameObject.name = "GameBootstrap";
        // End-to-end shots and demo tours always skip the native login and build straight away.
        if (NativeLogin.Enabled && !AutoShot.Requested && !DemoTour.Requested)
        {
            // The native authorization flow (system sheet/Custom Tabs) can't run while
            // the game is running fullscreen - it freezes the game underneath. So we show
            // the login FIRST, in its own process, and only start the game once signed in.
            NativeLogin.Begin(this, Build);
        }
        else Build();
    }

    /// <summary>
    /// Runs exactly once, either straight from Awake or after native sign-in. It is
    /// order-sensitive: destination and Frame must exist before any world or player object, and Hud
    /// must exist before everything that gets it passed in.
    /// </summary>
    void Build()
    {
        Application.targetFrameRate = 60;
        Application.runInBackground = true;

        // E2E shots/tours prove per-account behavior, so they must run on a BLANK slate -
        // otherwise leftovers from the last real session change what the shot shows.
        if (AutoShot.Requested || DemoTour.Requested) GameState.Reset();

        // Test override: start at a given location - -hhstart <id> or -hhstartll <lat>,<lon>
        string[] testArgs = AutoShot.AllArgs();
        // Stops one short of the end because each flag reads the following argument. A flag given
        // as the last argument is ignored.
        for (int i = 0; i < testArgs.Length - 1; i++)
        {
            if (testArgs[i] == "-hhstart") PlayerPrefs.SetString("hh_dest", testArgs[i + 1]);
            if (testArgs[i] == "-hhstartll")
            {
                string[] ll = testArgs[i + 1].Split(',');
                PlayerPrefs.SetString("hh_dest", "custom");
                PlayerPrefs.SetString("hh_custom_name", "Testplats");
                // An invariant parse so that "59.3" reads the same on every device locale. A value
                // without a comma throws here, because ll[1] would be out of range.
                PlayerPrefs.SetFloat("hh_custom_lat", float.Parse(ll[0], System.Globalization.CultureInfo.InvariantCulture));
                PlayerPrefs.SetFloat("hh_custom_lon", float.Parse(ll[1], System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        // Session handoff from natively web-added places (iOS/Android). Fires once,
        // overriding the last used place.
        if (Session.HasStart && !AutoShot.Requested && !DemoTour.Requested)
        {
            // A link start lands on a custom place and leaves the saved home alone. Any other
            // source is treated as the account's home and overwrites it.
            if (Session.StartSource == "link")
            {
                // A shared place is explicit: land there, and don't let it replace
                // the account's real home.
                PlayerPrefs.SetString("hh_dest", "custom");
                PlayerPrefs.SetString("hh_custom_name",
                    string.IsNullOrEmpty(Session.StartName) ? S.SharedPlace : Session.StartName);
                PlayerPrefs.SetFloat("hh_custom_lat", (float)Session.StartLat);
                PlayerPrefs.SetFloat("hh_custom_lon", (float)Session.StartLon);
            }
            else
            {
                // The saved PlayerPrefs below are what LoadDestination reads a few lines later.
                // Writing them here is how the handoff reaches the start position.
                SaveHome(Session.StartLat, Session.StartLon);
                PlayerPrefs.SetString("hh_dest", "home");
            }
        }

        // Must come before Frame and before anything that asks for GameBootstrap.Current.
        Current = LoadDestination();
        TripHistory.Add(Current);                 // remembered once logged in
        Frame = new LocalFrame(Current.Lat, Current.Lon);

        Look.Setup();
        WorldWeather.Create();                 // rain/cloud/crowds follow the live weather
        if (Application.platform != RuntimePlatform.WebGLPlayer) AmbientSound.Create();
        Player = PlayerController.Create();
        // The player component must not run before the ground exists - otherwise it falls
        // through the world and every clamp puts it on the edge.
        Player.enabled = false;

        var worldGo = new GameObject("World");
        World = worldGo.AddComponent<TileWorld>();
        // The tile world streams around this transform, so it must follow the same player object
        // that travel later moves.
        World.Target = Player.transform;
        HistoricGround.Create(World);

        Cam = FollowCamera.Create(Player.transform);
        Hud = global::Hud.Create();
        Player.Joystick = Hud.Joystick;
        if (Tv.Active) Hud.Joystick.gameObject.SetActive(false);   // the D-pad moves you instead
        Cam.Look = Hud.LookArea;

        Places = new GameObject("Places").AddComponent<PlaceManager>();
        Places.Player = Player.transform;
        Places.Hud = Hud;
        Places.OnHubTap = OnHubTap;
        PhotoProjector.Create(Hud, Player, Places);     // framed photos in the window
        SmallFinds.Create(Player.transform, Places);     // charity-shop knickknacks inside
        LiveTraffic.Create(Player.transform);
        AmbientLife.Create(Player.transform, Places);    // dogs and cats around the live scene
        Wisps.Create(Player.transform, Hud);
        RoadInfo.Create(Player.transform, Hud);          // live speed limit + temporary road closures
        Craft.Create(Player.transform, Hud);
        Flight.Create(Player.transform, Hud);
        Ladder.Create(Player.transform, Hud);            // climb with the extendable ladder
        Flashlight.Create(Player.transform, Hud);
        HhFeatures.Create(Hud);
        HhThanks.Create(Hud);
        HhCollections.Hook();
        StartCoroutine(HhCollections.Load());
        ContextHints.Create(Player.transform, Hud);      // short discoverable teaching
        Wrecks.Create(Player.transform, Hud);

        _npcs = new GameObject("FakePlayers").AddComponent<FakePlayers>();
        _npcs.Init(Player.transform.position);

        Map = Minimap.Create(Hud.Canvas, Player.transform, World);
        Underworld.Create(Player.transform, Hud);
        Radar.Create(Hud, Player.transform);
        _live = new GameObject("LivePlayers").AddComponent<LivePlayers>();
        _live.Player = Player.transform;
        _online = new GameObject("OnlinePlayers").AddComponent<OnlinePlayers>();
        _online.Player = Player.transform;
        PlaceNotes.Create(Hud, Player.transform);

        var scene = ObjectScene.Create(Hud, Player, Cam);
        scene.OnClaim = () => { Hud.OnClaim?.Invoke(); };

        ChatPanel.Create(Hud);
        MusicDirector.Create(Hud);
        MusicPanel.Create(Hud);
        var help = HelpPanel.Create(Hud);
        ControlWizard.Create(Hud);
        PlayCoach.Create(Hud, Player.transform);
        TestMode.Create(Hud);
        MissionCard.Create(Hud);
        SettingsPanel.Create(Hud, help);
        Celebrate.Create(Hud);
        Quests.Create(Player.transform);
        Push.Init();
        BenchSit.Create(Player, Hud);
        Defense.Create(Hud);
        UpdateCheck.Create(Hud);
        AlbumPanel.Create(Hud, Places);
        FogOfWar.Create(Map, Player.transform);
        Dock.Create(Hud, Map, help);
        // Set after the Hud exists because the handler captures it.
        PlayerController.OnPassWall = () => { Hud.Toast(S.PassWall, 2.5f); };
        var debugReport = DebugReport.Create(Hud);
        Hud.OnReport = debugReport.Open;

        TravelMap = global::TravelMap.Create(Hud.Canvas);
        TravelMap.OnTravel = (dest) => StartCoroutine(TravelTo(dest));
        TravelMap.OnHome = () => StartCoroutine(TravelHome());
        Hud.OnTravelButton = OnTravelButton;
        Hud.OnZoom = (f) => { Cam.Zoom(f); };
        // Enables the zoom-dependent radius in Update only now, because World and Cam were null
        // until this point.
        _farZoomCheck = true;

        if (AutoShot.Requested)
            gameObject.AddComponent<AutoShot>().Boot = this;
        else if (DemoTour.Requested)
            gameObject.AddComponent<DemoTour>().Boot = this;
        // "Byt konto" - native builds only. The browser build already has its own sign-out,
        // which clears the page URL so a refresh doesn't walk straight back in.
        if (NativeLogin.Enabled) NativeLogin.AddAccountButton(Hud);

        // The guide pass is created only in native-login or web builds.
        if (NativeLogin.Enabled || Net.IsWeb)
            GuidePass.Create(Hud, Player.transform);

        // Start polls this flag, so it must be the last statement. Setting it earlier would let
        // Start touch Places before Build finishes.
        _built = true;
    }

    bool _built;

    /// <summary>
    /// Unity runs Start even while the native login is still open, so Start waits until Build has
    /// run.
    /// </summary>
    IEnumerator Start()
    {
        while (!_built) yield return null;          // wait for native login when running it
        Places.RefreshStatus();
        yield return WaitForGround();
    }

    static IEnumerator Later(float seconds, System.Action a)
    {
        yield return new WaitForSeconds(seconds);
        a();
    }

    IEnumerator WaitForGround()
    {
        Hud.SetLoading(true);
        while (World.TilesReady == 0) yield return null;
        Hud.SetLoading(false);
        int hints = PlayerPrefs.GetInt("hh_zoomhint", 0);
        // The hint counter goes up once per session for three sessions. AutoShot runs never show
        // the hints and never count toward them.
        if (hints < 3 && !AutoShot.Requested)
        {
            PlayerPrefs.SetInt("hh_zoomhint", hints + 1);   // three sessions, then trust the player
            Hud.Toast(S.DiscoverHint, 5f);
            StartCoroutine(Later(5.5f, () => Hud.Toast(
                Dock.Mobile ? S.ZoomHintTouch : S.ZoomHint, 5f)));
        }
        // Now it is safe to let gravity and movement loose
        Player.enabled = true;
    }

    /// <summary>Where the player was last - home, a custom place or a named destination.</summary>
    static Destination LoadDestination()
    {
        // Falls back to "stockholm" when nothing has been saved. A "home" or "custom" id whose
        // coordinates are missing also drops through to Travel.Find.
        string id = PlayerPrefs.GetString("hh_dest", "stockholm");
        if (id == "home" && PlayerPrefs.HasKey("hh_home_lat"))
            return Home(PlayerPrefs.GetFloat("hh_home_lat"), PlayerPrefs.GetFloat("hh_home_lon"));
        if (id == "custom" && PlayerPrefs.HasKey("hh_custom_lat"))
            return Custom(PlayerPrefs.GetString("hh_custom_name", "Vald plats"),
                PlayerPrefs.GetFloat("hh_custom_lat"), PlayerPrefs.GetFloat("hh_custom_lon"));
        return Travel.Find(id);
    }

    /// <summary>The account's own home as a destination - tagged with the country when it
    /// lies inside Sweden.</summary>
    public static Destination Home(double lat, double lon)
    {
        // A rough latitude/longitude box around Sweden, for example 59.33,18.07 is inside. Border
        // areas of neighbouring countries can fall inside it as well.
        bool inSweden = lat > 55.2 && lat < 69.1 && lon > 10.9 && lon < 24.2;
        return new Destination("home", S.HomeName, inSweden ? "Sverige" : "", lat, lon, 0, "");
    }

    public static void SaveHome(double lat, double lon)
    {
        PlayerPrefs.SetFloat("hh_home_lat", (float)lat);
        PlayerPrefs.SetFloat("hh_home_lon", (float)lon);
    }

    /// <summary>JS callback after sharing a trip - clipboard outcome.</summary>
    public void OnShared(string v)
    {
        if (v == "copied") { Hud.Toast(S.ShareCopied, 3.5f); return; }
        // The text after "fail:" is passed into the manual-share message. For example, "fail:abc"
        // shows "abc".
        if (v != null && v.StartsWith("fail:")) Hud.Toast(string.Format(S.ShareManual, v.Substring(5)), 8f);
    }

    /// <summary>JS callback with the web page's location as "lat,lon", or anything else when there is none.</summary>
    public void OnWebLocation(string v)
    {
        // Null becomes an empty string, which then fails the two-part check. Any reply that isn't
        // exactly "lat,lon" falls through to the app home or a toast.
        string[] parts = (v ?? "").Split(',');
        double la, lo;
        if (parts.Length == 2
            && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out la)
            && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lo))
        {
            // Remember it as home, then go there.
            SaveHome(la, lo);
            StartCoroutine(TravelTo(Home(la, lo)));
        }
        else if (Session.HasAppHome)
        {
            // No web location, so fall back to the account's address from the app
            // that handed the session over.
            Hud.Toast(S.HomeFromApp, 3f);
            SaveHome(Session.AppHomeLat, Session.AppHomeLon);
            StartCoroutine(TravelTo(Home(Session.AppHomeLat, Session.AppHomeLon)));
        }
        else Hud.Toast(S.NoLocation, 3f);
    }

    /// <summary>
    /// Unlike Home, this passes 3 and the name as the last two Destination arguments.
    /// </summary>
    public static Destination Custom(string name, double lat, double lon)
    {
        // A chosen place keeps its real position; inside Sweden it is tagged with the country.
        bool inSweden = lat > 55.2 && lat < 69.1 && lon > 10.9 && lon < 24.2;
        return new Destination("custom", name, inSweden ? "Sverige" : "", lat, lon, 3, name);
    }

    /// <summary>Remote/test switch - HH_FreeTravel = 1 turns on free travel for everyone.
    /// TestMode's own toggle remains local to that device.</summary>
    public static bool DemoFreeTravel => TestMode.On || HhRules.Int("HH_FreeTravel", 0) == 1;

    /// <summary>Map button: open the travel map when close to a hub (or when travel is free);
    /// otherwise point the player to the nearest hub.</summary>
    public void OnTravelButton()
    {
        // Checked first so a second tap during a trip can't open the map again.
        if (_travelling) return;                             // a journey is already running
        if (DemoFreeTravel) { OpenTravelMap(); return; }
        float d;
        var hub = HubMarker.Nearest(Player.transform.position, out d);
        // The same 25-unit reach as OnHubTap. Keep the two values equal so that the button and a
        // tap on the hub agree.
        if (hub != null && d <= 25f) { OpenTravelMap(); return; }
        if (hub != null)
            Hud.Toast(string.Format(S.TravelGoToHub, hub.Hub.Name, Mathf.RoundToInt(d)), 3.5f);
        else
            Hud.Toast(S.TravelNoHub, 3f);
    }

    void OnHubTap(HubMarker hub)
    {
        // Measured on the ground plane only, so standing on a roof or flying doesn't count against
        // the reach.
        float d = Vector2.Distance(
            new Vector2(hub.transform.position.x, hub.transform.position.z),
            new Vector2(Player.transform.position.x, Player.transform.position.z));
        if (d <= 25f) OpenTravelMap();
        else Hud.Toast(string.Format(S.GoCloser, Mathf.CeilToInt(d - 25f)), 2.2f);
    }

    public void OpenTravelMap()
    {
        Hud.CloseCard();
        TravelMap.Open(Current);
    }

    /// <summary>Travel to any destination: pay the trip, animation, new tiles, new places,
    /// fresh NPCs, then the new scene opens.</summary>
    public IEnumerator TravelTo(Destination dest)
    {
        // Checked before payment so a duplicate call never charges a second ticket.
        if (_travelling) yield break;                        // already travelling
        // Remote/test override: free trips without changing the normal economy;
        // personal test mode remains local.
        if (!DemoFreeTravel && !GameState.PayTrip())
        {
            Hud.Toast(S.TravelNoTicket, 3f);
            yield break;
        }
        _travelling = true;
        TravelMap.Close();
        Hud.HideAction();

        Player.enabled = false;
        // The harbour variant is used for arrival text containing "hamn" or for departure from a
        // port hub.
        bool harbour = dest.Arrival.ToLowerInvariant().Contains("hamn") ||
                      (HubMarker.Nearest(Player.transform.position, out _)?.Hub.Kind == HubKind.Port);
        // Started without waiting, so the world reload below runs while the animation plays. It is
        // awaited further down.
        var anim = StartCoroutine(Hud.TravelAnimation(dest.Name, harbour, 2.6f));

        // New frame before the world starts generating
        Current = dest;
        // Current, the saved destination and Frame are all set before World.ResetWorld. Tiles
        // generated afterwards use the new origin.
        TripHistory.Add(dest);
        PlayerPrefs.SetString("hh_dest", dest.Id);
        if (dest.Id == "custom")
        {
            PlayerPrefs.SetString("hh_custom_name", dest.Name);
            PlayerPrefs.SetFloat("hh_custom_lat", (float)dest.Lat);
            PlayerPrefs.SetFloat("hh_custom_lon", (float)dest.Lon);
        }
        // Saved explicitly so that a crash during the load still reopens at the new destination.
        PlayerPrefs.Save();
        Frame = new LocalFrame(dest.Lat, dest.Lon);
        World.ResetWorld();
        Places.Reload(dest);

        // Put the player at the new origin
        var cc = Player.GetComponent<CharacterController>();
        // CharacterController overrides transform moves while it is enabled, so it is turned off
        // for the teleport.
        cc.enabled = false;
        // Placed 0.1 units above the new origin so the player doesn't start inside the ground.
        Player.transform.position = new Vector3(0f, 0.1f, 0f);
        cc.enabled = true;

        _npcs.Init(Player.transform.position);
        _live.Reset();
        _online.Reset();
        PlaceNotes.Instance?.Reset();

        yield return anim;
        while (World.TilesReady == 0 || Places.Loading) yield return null;

        Hud.HideTravelOverlay();
        Player.enabled = true;
        // Only the part before an en dash is shown. For example, "Visby – hamnen" arrives as
        // "Visby".
        string arrived = dest.Name.Split('–')[0].Trim();
        Hud.Toast(string.Format(S.TravelArrived, arrived), 3f);
        Places.RefreshStatus();
        _travelling = false;
    }

    /// <summary>Travel home - to the web page's location, the device's location, or the
    /// address handed over from the app.</summary>
    IEnumerator TravelHome()
    {
        // On the web the location arrives later through OnWebLocation, which does the travelling
        // itself. This coroutine stops there.
        if (Session.RequestWebLocation()) yield break;
        bool ok = false;
        double la = 0, lo = 0;
        // Waits at most 12 seconds for a device fix. If there is none, the app home is used, and
        // failing that, the trip is not made.
        yield return DeviceLocation.Get((k, a, b) => { ok = k; la = a; lo = b; }, 12f);
        if (!ok)
        {
            if (Session.HasAppHome)
            {
                Hud.Toast(S.HomeFromAppNative, 3f);
                la = Session.AppHomeLat; lo = Session.AppHomeLon;
            }
            else { Hud.Toast(S.NoLocation, 3f); yield break; }
        }
        SaveHome(la, lo);     // keep the account home current
        yield return TravelTo(Home(la, lo));
    }
}

/// <summary>Game-wide events - fired by Places/beacons/discovery so other systems
/// (songs, museum room) can react without a scene change.
/// Handler exceptions are logged, never passed on to the caller.</summary>
public static class GameEvents
{
    public static System.Action<PlaceMarker, int> Discovered;    // a place was discovered (xp)
    public static System.Action<PlaceMarker, int> Claimed;       // first discovery + beacon (xp)
    public static System.Action<int> LevelUp;                     // new level number

    /// <summary>A place's room was opened (payload: the place).</summary>
    public static System.Action<HhPlaceRef> RoomOpened;

    /// <summary>Account points awarded for this place (not XP).</summary>
    public static System.Action<PlaceMarker, int> PointsAwarded;

    /// <summary>A framed photo finished its first on-screen fill.</summary>
    public static System.Action PhotoShown;

    /// <summary>The player reached the next stop of a stop-guide (payload: guide id).</summary>
    public static System.Action<int> GuideStopVisited;

    /// <summary>The player reached the last stop of a stop-guide (payload: guide id).</summary>
    public static System.Action<int> GuideFinished;

    /// <summary>
    /// Each raise catches and logs exceptions, so one failing subscriber never breaks the discovery
    /// or claim that fired the event. The other subscribers on the same delegate after the thrower
    /// are still skipped.
    /// </summary>
    public static void RaiseDiscovered(PlaceMarker m, int xp) { try { Discovered?.Invoke(m, xp); } catch (System.Exception e) { Debug.LogException(e); } }
    public static void RaiseClaimed(PlaceMarker m, int xp) { try { Claimed?.Invoke(m, xp); } catch (System.Exception e) { Debug.LogException(e); } }
    public static void RaiseLevelUp(int level) { try { LevelUp?.Invoke(level); } catch (System.Exception e) { Debug.LogException(e); } }
    public static void RaiseRoomOpened(TelroRix.Shared.Models.HhPlace p) { try { RoomOpened?.Invoke(new HhPlaceRef(p)); } catch (System.Exception e) { Debug.LogException(e); } }
    public static void RaisePoints(PlaceMarker m, int points) { try { PointsAwarded?.Invoke(m, points); } catch (System.Exception e) { Debug.LogException(e); } }
    public static void RaisePhotoShown() { try { PhotoShown?.Invoke(); } catch (System.Exception e) { Debug.LogException(e); } }
    public static void RaiseGuideStop(int guideId) { try { GuideStopVisited?.Invoke(guideId); } catch (System.Exception e) { Debug.LogException(e); } }
    public static void RaiseGuideFinished(int guideId) { try { GuideFinished?.Invoke(guideId); } catch (System.Exception e) { Debug.LogException(e); } }
}

/// <summary>Payload for GameEvents.RoomOpened.</summary>
public readonly struct HhPlaceRef
{
    public readonly TelroRix.Shared.Models.HhPlace Place;
    public HhPlaceRef(TelroRix.Shared.Models.HhPlace p) => Place = p;
}
