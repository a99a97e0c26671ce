/*
 * Runs an admin-only test mode whose admin flag and on/off state are kept in per-account
 * PlayerPrefs keys built from Session.Cid. Update starts one server sync after login and shows or
 * hides a badge over the HUD to match On. Switching On persists the flag, posts the change to the
 * server and, when turning on, places test objects fetched for the player's position, with fixed
 * placements near the player as the fallback. A modal menu, built on the first Open, toggles the
 * mode, cycles find-count and era overrides, teleports the player and opens the mission card.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TelroRix.Shared.Game;
using TelroRix.Shared.Models;
using TelroRix.Shared.World;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Testläge för superadmin: visar ett märke på skärmen och gör att poäng, upptäckter,
/// erövringar och småfynd inte sparas på kontot. När testläget slås på läggs testobjekt
/// ut i området.
/// </summary>
public class TestMode : MonoBehaviour
{
    /// <summary>
    /// Set by Create. On's setter needs it to start coroutines; while it is null, a change is
    /// stored locally but not posted and nothing is placed.
    /// </summary>
    public static TestMode Instance { get; private set; }

    /// <summary>Tillåten att slå på testläget? Bara superadmin (servern svarar admin: 1).</summary>
    public static bool Allowed => Session.LoggedIn && PlayerPrefs.GetInt("hh_admin_" + Session.Cid, 0) == 1;

    /// <summary>Servern säger att kontot är superadmin – visa knappen i Mer.</summary>
    public static void SetAdmin(bool admin)
    {
        // Without a login there is no Cid to build the key from, so nothing is stored.
        if (!Session.LoggedIn) return;
        PlayerPrefs.SetInt("hh_admin_" + Session.Cid, admin ? 1 : 0);
        // Revoking admin also clears the stored test-mode flag, so if admin is granted again the
        // mode starts off.
        if (!admin) PlayerPrefs.SetInt("hh_testmode_" + Session.Cid, 0);
        PlayerPrefs.Save();
    }
    public static bool On
    {
        // Even a stored 1 reads as off when Allowed is false.
        get => Allowed && PlayerPrefs.GetInt("hh_testmode_" + Session.Cid, 0) == 1;
        set
        {
            if (!Allowed) return;
            // Captured before the write so the setter can tell a real transition from setting the
            // same value again.
            bool was = On;
            PlayerPrefs.SetInt("hh_testmode_" + Session.Cid, value ? 1 : 0);
            PlayerPrefs.Save();
            // Every set to false resets the overrides to their defaults (-1 = account's own finds,
            // 0 = automatic era), even if the mode was already off.
            if (!value) { CraftFinds = -1; AmbientLife.ForceEra = 0; }
            // The server is told only on a change; setting the current value again posts nothing.
            if (was != value && Instance != null) Instance.StartCoroutine(Instance.PostServer(value));
            // Objects are placed only on the off-to-on transition.
            if (value && !was) Instance?.PlaceTestObjects();
        }
    }

    /// <summary>−1 = kontots egna småfynd; ett tal = så här många småfynd i testläget.</summary>
    public static int CraftFinds = -1;
    /// <summary>
    /// With the mode on and CraftFinds 250 this gives 250; with CraftFinds -1 it gives 100000; with
    /// the mode off it is SmallFinds.Total, whatever CraftFinds holds.
    /// </summary>
    public static int Finds => On ? (CraftFinds < 0 ? 100000 : CraftFinds) : SmallFinds.Total;

    private Hud _hud;
    private Text _badge;
    private RectTransform _panel;
    private Text _state;
    private Text _craft;
    private Text _era;
    /// <summary>
    /// Set as soon as the sync starts, so SyncServer runs at most once per component even if the
    /// request fails.
    /// </summary>
    private bool _synced;
    private UiStack _st;

    /// <summary>
    /// Must run before the static members can reach an instance; a later call replaces Instance.
    /// </summary>
    public static TestMode Create(Hud hud)
    {
        var tm = hud.gameObject.AddComponent<TestMode>();
        tm._hud = hud;
        Instance = tm;
        return tm;
    }

    /// <summary>
    /// The server's answer overrides the local state. It writes the test-mode key directly rather
    /// than through On, so nothing is posted back and the overrides are not reset.
    /// </summary>
    IEnumerator SyncServer()
    {
        using (var req = UnityEngine.Networking.UnityWebRequest.Get(Net.TelroRix("api/testmode.php")))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            try
            {
                // A null body parses as an empty object. Parse errors are swallowed by the catch,
                // and then nothing changes.
                var json = JObject.Parse(req.downloadHandler.text ?? "{}");
                if ((int?)json["ok"] != 1) yield break;
                bool admin = (int?)json["admin"] == 1;
                bool on = (int?)json["on"] == 1;
                SetAdmin(admin);
                // The stored flag is touched only for admins and only when it differs from the
                // server's value.
                if (admin
                    && PlayerPrefs.GetInt("hh_testmode_" + Session.Cid, 0) != (on ? 1 : 0))
                {
                    PlayerPrefs.SetInt("hh_testmode_" + Session.Cid, on ? 1 : 0);
                    PlayerPrefs.Save();
                    // The server turned the mode on, so objects are placed just as for a local
                    // switch-on.
                    if (on) PlaceTestObjects();
                }
                Debug.Log("Testläge från servern: admin " + admin + ", på " + on);
            }
            catch { }
        }
    }

    /// <summary>
    /// Sends the new state once. The response code is only logged, and local state is not rolled
    /// back if the request fails.
    /// </summary>
    IEnumerator PostServer(bool on)
    {
        var form = new WWWForm();
        form.AddField("on", on ? 1 : 0);
        using (var req = UnityEngine.Networking.UnityWebRequest.Post(Net.TelroRix("api/testmode.php"), form))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            Debug.Log("Testläge till servern: " + on + " → " + req.responseCode);
        }
    }

    /// <summary>Lägger ut testobjekt i närheten. Objektkatalogen finns på servern, så
    /// platserna hämtas därifrån; går det inte (nätet), läggs de nära spelaren ändå så
    /// att testningen kan pågå utan objektkatalogen.</summary>
    public void PlaceTestObjects()
    {
        StartCoroutine(FetchTestObjects());
    }

    IEnumerator FetchTestObjects()
    {
        var gb = GameBootstrap.Instance;
        // Placing needs the player and the coordinate frame; without them nothing is placed, not
        // even the local fallback.
        if (gb == null || gb.Player == null || GameBootstrap.Frame == null) yield break;
        Vector3 pos = gb.Player.transform.position;
        // Coordinates go out with invariant culture and six decimals, so the decimal separator is
        // a dot whatever the device locale.
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(pos.x, pos.z);
        var ci = CultureInfo.InvariantCulture;
        string url = Net.TelroRix("heritage-hunter-game/underworld.php?action=testobjects&lat="
            + lat.ToString("0.000000", ci) + "&lon=" + lon.ToString("0.000000", ci));
        JArray objects = null;
        using (var req = UnityWebRequest.Get(url))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            try
            {
                var json = JObject.Parse(req.downloadHandler.text ?? "{}");
                objects = json["objects"] as JArray;
            }
            catch { }
        }
        // Network errors, unparsable JSON, and a missing or empty objects array all fall back to
        // PlaceLocal.
        if (objects == null || objects.Count == 0) { PlaceLocal(); yield break; }

        var finds = SmallFinds.Instance;
        var guidePlaces = new List<HhPlace>();
        foreach (var o in objects)
        {
            string kind = (string)o["kind"], id = (string)o["id"], name = (string)o["title"] ?? "";
            // Missing coordinates default to the player's own position.
            double olat = (double?)o["lat"] ?? lat, olon = (double?)o["lon"] ?? lon;
            var (lx, lz) = GameBootstrap.Frame.ToLocal(olat, olon);
            var pos2 = new Vector3((float)lx, 0f, (float)lz);
            // An absent year becomes 0. Wells replace it with 1750 (oldwell) or 1920 (well);
            // wrecks receive the raw value, 0 included.
            int year = (int?)o["year"] ?? 0;
            // Unrecognised kinds are skipped but still counted in the toast below.
            switch (kind)
            {
                case "oldwell":
                    finds?.AddTest(pos2, "well", id, name, year > 0 ? year : 1750);
                    break;
                case "well":
                    finds?.AddTest(pos2, "well", id, name, year > 0 ? year : 1920);
                    break;
                case "manhole":
                    finds?.AddTest(pos2, "manhole", id, name, 0);
                    break;
                case "midden":
                    finds?.AddTest(pos2, "under", id, string.IsNullOrEmpty(name) ? "Stadslager" : name, 0);
                    break;
                case "wreck":
                {
                    var wrecks = Wrecks.Instance;
                    if (wrecks != null)
                        wrecks.AddTest(pos2, id, name, (string)o["text"] ?? "", year);
                    break;
                }
                // Creatures are only collected here and added in one batch after the loop. Their
                // item type defaults to 44.
                case "creature":
                    guidePlaces.Add(new HhPlace
                    {
                        Name = name,
                        StoryId = id,
                        ProviderName = "Isof (test)",
                        Description = (string)o["text"] ?? "",
                        LatitudeRaw = olat.ToString("0.000000", ci),
                        LongitudeRaw = olon.ToString("0.000000", ci),
                        ItemType = new HhItemType { Id = ((int?)o["itemtype"] ?? 44).ToString(), ItemName = "Vattenväsen" },
                    });
                    break;
                case "stream":
                {
                    // A stream needs at least two points; otherwise it is skipped.
                    if (o["points"] is not JArray pts || pts.Count < 2) break;
                    var pts2 = new StreetGraph.P[pts.Count];
                    for (int pi = 0; pi < pts.Count; pi++)
                    {
                        var (x, z) = GameBootstrap.Frame.ToLocal(
                            (double)pts[pi][0], (double)pts[pi][1]);
                        pts2[pi] = new StreetGraph.P((float)x, (float)z);
                    }
                    // Every stream uses the fixed key (-1, -1), so a later stream in the same
                    // response replaces an earlier one.
                    TileWorld.HiddenStreamTiles[(-1, -1)] = new List<TelroRix.Shared.World.HiddenStreams.Stream>
                    {
                        new TelroRix.Shared.World.HiddenStreams.Stream
                        {
                            Points = pts2,
                            Name = name,
                            Class = "stream",
                            Id = id,
                        },
                    };
                    break;
                }
            }
        }
        if (guidePlaces.Count > 0 && gb.Places != null) gb.Places.AddGuidePlaces(guidePlaces);
        // The count is the size of the server's array, not the number of objects actually placed.
        _hud?.Toast("TEST: " + objects.Count + " testobjekt utplacerade här (servern)", 3.5f);
    }

    /// <summary>Reserv utan objektkatalogen: lägger testobjekten nära spelaren.</summary>
    private void PlaceLocal()
    {
        var gb = GameBootstrap.Instance;
        // Same guard as the server path: no player or frame means nothing is placed.
        if (gb == null || gb.Player == null || GameBootstrap.Frame == null) return;
        Vector3 pos = gb.Player.transform.position;
        Vector3 f = gb.Player.transform.forward;
        f.y = 0f;
        // Forward is flattened onto the ground. If it was nearly vertical (squared length ≤ 0.01),
        // world forward is used instead.
        f = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
        // Cross(up, forward) is the player's right. For example, facing +z gives side = +x.
        Vector3 side = Vector3.Cross(Vector3.up, f);

        var finds = SmallFinds.Instance;
        if (finds != null)
        {
            // The ids include the account's Cid, so test finds differ per account. The well goes 8
            // units ahead, the manhole 8 ahead and 10 right, and the midden 22 ahead and 8 left.
            finds.AddTest(pos + f * 8f, "well", "raa:test-well-" + Session.Cid, "Testbrunn", 1750);
            finds.AddTest(pos + f * 8f + side * 10f, "manhole", "osm:ntest" + Session.Cid, "", 0);
            finds.AddTest(pos + f * 22f - side * 8f, "under", "raa:test-midden-" + Session.Cid, "Stadslager", 0);
        }

        // The creature goes 30 units ahead. Guide places take latitude and longitude as strings,
        // so the point is converted and formatted like the server path.
        var (lat, lon) = GameBootstrap.Frame.ToLatLon((pos + f * 30f).x, (pos + f * 30f).z);
        var ci = CultureInfo.InvariantCulture;
        gb.Places?.AddGuidePlaces(new List<HhPlace>
        {
            new HhPlace
            {
                Name = "Näcken i bäcken",
                StoryId = "test-vasen-" + Session.Cid,
                ProviderName = "Isof (test)",
                Description = "Näcken spelade fiol vid kvarnfallet och lockade den som lyssnade ner i forsen. Testväsen för gåtan i djupet.",
                LatitudeRaw = lat.ToString("0.000000", ci),
                LongitudeRaw = lon.ToString("0.000000", ci),
                ItemType = new HhItemType { Id = "44", ItemName = "Vattenväsen" },
            },
        });
        _hud?.Toast("TEST: brunn, gatulock, stadslager och väsen utplacerade här", 3.5f);
    }

    private void Update()
    {
        if (_hud == null) return;
        // Sync only once the player is logged in, so the request runs for a known account.
        if (!_synced && Session.LoggedIn) { _synced = true; StartCoroutine(SyncServer()); }
        bool on = On;
        // The badge is built lazily, the first frame the mode is on.
        if (on && _badge == null)
        {
            _badge = Ui.Label(_hud.Canvas, "TestBadge", "TEST · inga poäng", 30, Color.white, TextAnchor.MiddleCenter);
            _badge.fontStyle = FontStyle.Bold;
            var bg = new GameObject("TestBadgeBg", typeof(RectTransform), typeof(Image));
            var bgRt = (RectTransform)bg.transform;
            bgRt.SetParent(_hud.Canvas, false);
            bg.GetComponent<Image>().color = new Color(.78f, .18f, .14f, .92f);
            // Not a raycast target, so the badge does not block taps on what lies beneath it.
            bg.GetComponent<Image>().raycastTarget = false;
            // Anchored at the top centre, 8 units below the edge, 300 × 52 in size.
            Ui.Place(bgRt, new Vector2(.5f, 1f), new Vector2(0f, -8f), new Vector2(300f, 52f));
            // The label lives inside the background, so toggling the background shows or hides
            // both.
            _badge.transform.SetParent(bgRt, false);
            Ui.Stretch(_badge.rectTransform, 0f);
        }
        if (_badge != null)
        {
            var holder = _badge.transform.parent.gameObject;
            if (holder.activeSelf != on) holder.SetActive(on);
            // Re-raised every frame while on, so the badge stays drawn above panels opened later.
            if (on) holder.transform.SetAsLastSibling();
        }
    }

    public void Open()
    {
        // Non-admins get nothing. The panel is built once and reused, and refreshed before every
        // showing.
        if (!Allowed) return;
        if (_panel == null) Build();
        Refresh();
        _panel.gameObject.SetActive(true);
        _panel.SetAsLastSibling();
    }

    private void Close()
    {
        if (_panel != null) _panel.gameObject.SetActive(false);
    }

    public void TestClose() => Close();

    void Build()
    {
        float width = Ui.ModalW(_hud.Canvas, 780f);
        _panel = Ui.Framed(_hud.Canvas, "TestMenu");
        // The height of 1000 is provisional; the end of Build resizes the panel to the stacked
        // content.
        Ui.Place(_panel, new Vector2(.5f, .5f), Vector2.zero, new Vector2(width, 1000));
        _panel.pivot = new Vector2(.5f, .5f);
        Ui.Popup(_panel, Close, true);
        _st = UiStack.WithHeader(_panel, width, "Testläge (superadmin)", out _);
        var info = Ui.Label(_panel, "Info", "Inga poäng, upptäckter, erövringar eller småfynd sparas på kontot medan testläget är på.",
            24, Palette.Roslagen2, TextAnchor.UpperCenter);
        _st.Text(info, 0f, 16f);
        // The toggle goes through On's setter, so posting and placement happen here too.
        _state = Row("", () => { On = !On; Refresh(); });
        _craft = Row("", () =>
        {
            int[] opts = { -1, 60, 250, 600 };
            int i = System.Array.IndexOf(opts, CraftFinds);
            // Cycles -1 → 60 → 250 → 600 → -1. A value not in the list gives IndexOf -1, so (−1+1)
            // % 4 = 0 and it restarts at -1.
            CraftFinds = opts[(i + 1) % opts.Length];
            Refresh();
        });
        _era = Row("", () =>
        {
            int[] opts = { 0, 1850, 1920, 1970 };
            int i = System.Array.IndexOf(opts, AmbientLife.ForceEra);
            // Cycles 0 → 1850 → 1920 → 1970 → 0, where 0 means automatic era, as Refresh shows.
            AmbientLife.ForceEra = opts[(i + 1) % opts.Length];
            Refresh();
        });

        _st.Space(8);
        var goTitle = Ui.Label(_panel, "Go", "Res till", 28, Palette.Roslagen2, TextAnchor.MiddleLeft);
        goTitle.fontStyle = FontStyle.Bold;
        _st.Add(goTitle, 44f, 8f, -1f);
        var vaxholm = Place2("Vaxholm (färja, ubåt)", 59.4025, 18.351,
            "Gamla stan", 59.3249, 18.0707);
        var mariefred = Place2("Mariefred (diligens)", 59.2585, 17.2240,
            "Grisslehamn (vrak)", 60.1035, 18.824);
        ButtonRow.Link(vaxholm, mariefred);
        _st.Space(8);
        Row("Placera ut testobjekt här", () => { Close(); PlaceTestObjects(); });
        Row("Visa Ditt uppdrag", () => { Close(); MissionCard.Instance?.Open(); });
        Row("Stäng", Close);
        _panel.sizeDelta = new Vector2(width, _st.Height);
    }

    Text Row(string text, System.Action click)
    {
        // The button name uses the stack's current Y, which gives each row a distinct name. The
        // Text is returned so Refresh can rewrite labels created empty.
        var b = Ui.Button(_panel, "B" + _st.Y, text, Palette.Hex("F5EBD4"), click,
            28, Palette.Roslagen0, true);
        _st.Row(Ui.RowH, b);
        return b.GetComponentInChildren<Text>();
    }

    /// <summary>Två flyttknappar sida vid sida.</summary>
    RectTransform Place2(string a, double alat, double alon,
        string b, double blat, double blon)
    {
        // Each lambda captures its own name and coordinates, so the two buttons travel to
        // different places.
        var ba = Ui.Button(_panel, "P" + a, a, Palette.Roslagen2, () => Go(a, alat, alon), 28, null, false);
        var bb = Ui.Button(_panel, "P" + b, b, Palette.Roslagen2, () => Go(b, blat, blon), 28, null, false);
        return _st.Row(Ui.RowH, ba, bb);
    }

    void Go(string name, double lat, double lon)
    {
        // The panel is closed first. The travel coroutine runs on GameBootstrap, not on this
        // component.
        Close();
        if (GameBootstrap.Instance != null)
            GameBootstrap.Instance.StartCoroutine(GameBootstrap.Instance.TravelTo(
                new Destination("custom", name, "Sverige", lat, lon, 3, name)));
    }

    void Refresh()
    {
        // Before Build there are no labels to update.
        if (_state == null) return;
        _state.text = "Testläge: " + (On ? "PÅ (inga poäng)" : "AV");
        // For example, CraftFinds -1 with 42 account finds shows "kontots (42 småfynd)". While the
        // mode is off, a suffix notes that the override needs test mode.
        _craft.text = "Farkoster: " + (CraftFinds < 0 ? "kontots (" + SmallFinds.Total + " småfynd)"
            : CraftFinds + " småfynd") + (On ? "" : " – kräver testläge");
        _era.text = "Tidsperiod: " + (AmbientLife.ForceEra == 0 ? "automatisk (" + AmbientLife.Era + ")"
            : AmbientLife.ForceEra.ToString());
    }
}
