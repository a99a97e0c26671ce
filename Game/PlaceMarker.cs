/*
 * Builds and animates the in-world and on-map marker for one HhPlace. Create assembles the child
 * geometry: the kind's model, a veil over undiscovered non-walkers, a gem, a beam, a crown, a name
 * sign, a map token and, for own places, an extra mark. It ends by calling SetState. SetState
 * swaps colours, the crown, and the fence or chain for the discovered and claimed state, then
 * calls ApplyScale, which lays out every size-dependent piece from _scale, _discovered and
 * SignStack. Each frame, Update moves walkers through Walk, animates the bobbing parts, grows far
 * markers and turns the sign toward the camera. Fence raising and sinking, spark bursts and the
 * discovery reveal run as coroutines on this component.
 */
using System.Linq;
using UnityEngine;
using TelroRix.Shared.Game;
using TelroRix.Shared.Models;

/// <summary>
/// A quest target out in the world: a distinctive "model", a crown while the
/// adventurer holds it, and a smoky beam when it's still undiscovered.
/// </summary>
public class PlaceMarker : MonoBehaviour
{
    /// <summary>
    /// The data the marker was built from; for walkers, Walk reads its Latitude and Longitude every
    /// frame, so updated coordinates move the figure.
    /// </summary>
    public HhPlace Place;
    /// <summary>
    /// Set by TrySettle once ground was found, whether or not the marker had to move.
    /// </summary>
    public bool Settled;
    /// <summary>
    /// True for WalkingObject and UnfriendlyNpc kinds. Such markers get no veil, hide gem and beam,
    /// keep a fixed scale of 1 and move in Walk.
    /// </summary>
    public bool Walker;
    /// <summary>
    /// Set in Create when the StoryId parses as a long. It adds a ground ring, an outer sign frame,
    /// the pin mark, a stronger undiscovered beam and a map token 1.3 times the normal size.
    /// </summary>
    public bool Own;
    private const float SignStep = 0.55f; // spacing between stacked signs

    // Places near each other stack their signs instead of overlapping.
    private int _signStack;
    /// <summary>
    /// The setter re-lays out only when the level changes. Each level lifts the sign and the pin by
    /// SignStep times the sign scale: level 2 at sign scale 2 gives 2 × 0.55 × 2 = 2.2 units.
    /// </summary>
    public int SignStack
    {
        get => _signStack;
        set { if (_signStack == value) return; _signStack = value; ApplyScale(); }
    }

    /// <summary>
    /// Unity layer numbers, so cameras can include or exclude them by culling mask. The beam, sign
    /// parts, name plates, guardian text, sparks and own ground ring use 29; the map token and its
    /// rings use 30.
    /// </summary>
    public const int WorldOnlyLayer = 29;
    public const int MapOnlyLayer = 30;

    /// <summary>
    /// Puts the place where it can be seen and stepped on: never inside a
    /// building if there's an outdoor spot within 60 m.
    /// Returns false when there's nothing to stand on yet, so the caller can
    /// retry once the scene has more to hit.
    /// </summary>
    public bool TrySettle()
    {
        // The probe ring is centred on the current position. The y value hardly matters, because
        // Ground casts from 400 above it.
        var pos = transform.position;
        // Returns before Settled is set, so the caller sees an unsettled marker and can try again.
        if (!Ground(pos, out bool inside)) return false; // nothing to stand on
        if (inside)
        {
            // Searches rings of radius 4, 8 … 60 (15 rings), nearest first, in 16 directions 22.5°
            // apart, and takes the first outdoor hit. For example, r = 4 and i = 4 give a = π/2,
            // so the offset is (0, 0, 4).
            for (float r = 4; r <= 60; r += 4)
                for (int i = 0; i < 16; i++)
                {
                    float a = i * Mathf.PI / 8;
                    var c = pos + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
                    // A walker's anchor and wander target move too; otherwise Walk would steer it
                    // straight back to the indoor spot.
                    if (Ground(c, out bool inB) && !inB) { transform.position = c; if (Walker) { _anchor = c; _wanderTarget = c; } Settled = true; return true; }
                }
        }
        // Reached when the spot was outdoors already or no outdoor spot lies within 60; in both
        // cases the marker stays where it is.
        Settled = true;
        return true;
    }

    /// <summary>Nearest outdoor spot at or near a point (turfing a place that's
    /// inside a building would leave you with a banner on the roof).</summary>
    public static Vector3? FreeSpot(Vector3 p)
    {
        // The same ring search as TrySettle, but nothing is moved. The result is null only when
        // nothing at all lies under p.
        if (!Ground(p, out bool inside)) return null;
        if (!inside) return p;
        for (float r = 4; r <= 60; r += 4)
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI / 8;
                var c = p + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
                if (Ground(c, out bool inB) && !inB) return c;
            }
        return p; // a compound with nowhere free — leave it be
    }

    /// <summary>What's directly under this spot: is there floor, and is it
    /// under a building? (Ray from well above, so a roof leaves no doubt.)
    /// Triggers are ignored.</summary>
    public static bool Ground(Vector3 p, out bool insideBuilding)
    {
        // Assigned first so the out value is defined on the no-hit path.
        insideBuilding = false;
        // The ray starts 400 above p and runs 450, so it reaches 50 below p. It hits all layers
        // but skips triggers, so markers' own trigger boxes never count as ground. RaycastAll
        // keeps hits beneath a roof as well as the roof.
        var hits = Physics.RaycastAll(p + Vector3.up * 400, Vector3.down, 450f, ~0, QueryTriggerInteraction.Ignore);
        bool any = false;
        foreach (var h in hits)
        {
            any = true;
            // Indoors means a collider whose name starts with "Roofs", or one starting with
            // "Walls" that is hit above world height 1. The height is absolute y, not relative to
            // p.
            if (h.collider.name.StartsWith("Roofs")
                || (h.collider.name.StartsWith("Walls") && h.point.y > 1)) insideBuilding = true;
        }
        // Any hit counts as something to stand on, roof and wall hits included.
        return any;
    }

    /// <summary>
    /// This colour tints the model, orb, gem, beam, map token and reveal ring. Kinds not listed
    /// fall back to Gray3.
    /// </summary>
    public static Color KindColor(PlaceKind k) => k switch
    {
        PlaceKind.Place => Palette.Primary,
        PlaceKind.Quest => Palette.Rare,
        PlaceKind.Mystery => Palette.Epic,
        PlaceKind.Treasure => Palette.Legendary,
        PlaceKind.Nature => Palette.Roslagen3,
        PlaceKind.Story => Palette.Uncommon,
        PlaceKind.Shop => Palette.Coral,
        PlaceKind.WalkingObject => Palette.Hex("E3C35A"),
        PlaceKind.UnfriendlyNpc => Palette.EpicLight,
        PlaceKind.FriendlyNpc => Palette.Hex("E06C4F"),
        PlaceKind.Guide => Palette.Hex("2A4F6C"),
        _ => Palette.Gray3,
    };

    /// <summary>
    /// Sets Place, Kind, Walker and Own before building anything, because later parts depend on
    /// them. pos is applied after parenting, so it is a world position. SetState comes last because
    /// it and ApplyScale touch the beam material, crown, sign, collider, gem, model and map
    /// material.
    /// </summary>
    public static PlaceMarker Create(HhPlace p, Vector3 pos, Transform parent, bool discovered, bool claimed,
        bool claimedByOther = false, string otherOwner = null)
    {
        var go = new GameObject("Place " + p.Name);
        go.transform.SetParent(parent, false);
        go.transform.position = pos; // scene-anchored in world mode
        var m = go.AddComponent<PlaceMarker>();
        m.Place = p;
        m.Kind = PlaceKinds.FromItemType(p.ItemType);
        m.Walker = m.Kind == PlaceKind.WalkingObject || m.Kind == PlaceKind.UnfriendlyNpc;
        m.ClaimedByOther = claimedByOther;
        m.OtherOwner = otherOwner;
        m.Own = long.TryParse(p.StoryId, out _); // the app stamps every place it creates with its story #
        m._color = KindColor(m.Kind);
        // A per-marker time offset of 0 to 10 that Update adds to Time.time, so neighbouring
        // markers don't bob in step.
        m._seed = Random.value * 10;
        // BuildFence and SinkFence animate only when they run more than 2 s after this moment.
        m._born = Time.time;
        go.transform.rotation = Quaternion.Euler(0, Random.value * 360, 0);

        // The model lives under its own child, so ApplyScale and RevealRoutine can scale and hide
        // it apart from the gem, beam and sign.
        var modelGo = new GameObject("Model").transform;
        modelGo.SetParent(go.transform, false);
        PlaceModels.Build(m.Kind, modelGo, m._color, p.Name + " " + p.ItemType?.ItemName + " " + p.Description);
        m._model = modelGo;
        // Only guides load an image, and only if the built model carries a GuidePortal.
        if (m.Kind == PlaceKind.Guide)
            modelGo.GetComponent<GuidePortal>()?.LoadImage(p.Image);

        if (!m.Walker) // walkers have no veil
        {
            // The veil is a stone plinth, a cap and a glowing orb. ApplyScale shows it only while
            // undiscovered, and RevealRoutine shrinks it away.
            m._veil = new GameObject("Veil").transform;
            m._veil.SetParent(go.transform, false);
            var stone = Palette.Hex("8F8B84");
            Avatar.Prim(PrimitiveType.Cylinder, m._veil, new Vector3(0, 0.18f, 0), new Vector3(0.7f, 0.18f, 0.7f), Look.Solid(stone, 0.3f), default);
            Avatar.Prim(PrimitiveType.Cylinder, m._veil, new Vector3(0, 0.38f, 0), new Vector3(0.5f, 0.04f, 0.5f), Look.Solid(Palette.Hex("6E6A63"), 0.3f), default);
            // A soft light above a sealed place — nothing amber, it isn't claimed.
            m._orb = Avatar.Prim(PrimitiveType.Sphere, m._veil, new Vector3(0f, 0.75f, 0), Vector3.one * 0.5f,
                Look.Lit(m._color, m._color * 0.7f, 0.85f), default);
            if (m.Own) // yours alone: a faint ring on the ground, the way the map draws it
            {
                Avatar.Prim(PrimitiveType.Cylinder, m._veil, new Vector3(0, 0.03f, 0), new Vector3(1.6f, 0.02f, 1.6f), Look.Glow(Palette.Primary, 1.3f), default)
                    .GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Avatar.Prim(PrimitiveType.Cylinder, m._veil, new Vector3(0, 0.04f, 0), new Vector3(1.3f, 0.02f, 1.3f), Look.Solid(Palette.Hex("8F8B84"), 0.3f), default);
            }
        }

        // A figure with an outline pass keeps that material so it can pulse.
        m._figure = modelGo.Find("Figure");
        // Find looks only at direct children of the model. The first renderer whose last shared
        // material has a _Width property supplies _auraMat, which Update pulses.
        if (m._figure != null)
            foreach (var mr in m._figure.GetComponentsInChildren<MeshRenderer>())
            {
                var ms = mr.sharedMaterials;
                if (ms.Length > 1 && ms[ms.Length - 1] != null && ms[ms.Length - 1].HasProperty("_Width"))
                { m._auraMat = ms[ms.Length - 1]; break; }
            }
        // _ghostly makes Update float the figure instead of bobbing it. It applies only to
        // UnfriendlyNpc kinds with a figure, and only when the lowercased name and description
        // contain one of four fixed words.
        var ln = (p.Name + " " + p.Description).ToLowerInvariant();
        m._ghostly = m._figure != null && m.Kind == PlaceKind.UnfriendlyNpc
            && (ln.Contains("spök") || ln.Contains("gast") || ln.Contains("gengångare") || ln.Contains("vit dam"));

        // The box is 3 × 3.5 × 3, centred 1.5 up. ApplyScale enlarges it for distant markers.
        var col = go.AddComponent<BoxCollider>();
        col.isTrigger = true;
        col.center = new Vector3(0, 1.5f, 0);
        col.size = new Vector3(3, 3.5f, 3);
        m._col = col;

        // Update overrides this position and rotation every frame.
        m._gem = Avatar.Prim(PrimitiveType.Cube, go.transform, new Vector3(0, 3.3f, 0), Vector3.one * 0.38f, Look.Lit(m._color, m._color * 0.9f, 0.8f), new Vector3(45, 0, 45));

        // The alpha given here is replaced by SetState straight away.
        m._beamMat = Look.Transparent(new Color(m._color.r, m._color.g, m._color.b, 0.2f));
        m._beam = Avatar.Prim(PrimitiveType.Cylinder, go.transform, new Vector3(0, 33, 0), new Vector3(0.35f, 30, 0.35f), m._beamMat);
        m._beam.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // The beam goes on the world-only layer, so the map view never shows it.
        m._beam.gameObject.layer = WorldOnlyLayer;

        // A band plus five teeth. SetState shows the crown only while the place is claimed by this
        // player.
        m._crown = new GameObject("Crown").transform;
        m._crown.SetParent(go.transform, false);
        m._crown.localPosition = new Vector3(0, 3.85f, 0);
        var gold = Look.Lit(Palette.Hex("E3C35A"), Palette.Hex("E3C35A") * 0.4f, 0.85f);
        Avatar.Prim(PrimitiveType.Cylinder, m._crown, Vector3.zero, new Vector3(0.5f, 0.06f, 0.5f), gold);
        // Tooth i sits at angle i·72° on radius 0.22 and is turned −i·72° about y.
        for (int i = 0; i < 5; i++) { float a = i * 72 * Mathf.Deg2Rad; Avatar.Prim(PrimitiveType.Cube, m._crown, new Vector3(Mathf.Cos(a) * 0.22f, 0.12f, Mathf.Sin(a) * 0.22f), new Vector3(0.07f, 0.18f, 0.07f), gold, new Vector3(0, -i * 72, 0)); }

        m._sign = new GameObject("Sign").transform;
        m._sign.gameObject.layer = WorldOnlyLayer; // world view only
        m._sign.SetParent(go.transform, false);
        // Walker signs sit lower (2.35) than others (4.3). ApplyScale recomputes this height with
        // scale and stack.
        m._sign.localPosition = new Vector3(0, m.Walker ? 2.35f : 4.3f, 0);
        var labelGo = new GameObject("Label");
        labelGo.layer = WorldOnlyLayer;
        labelGo.transform.SetParent(m._sign, false);
        m._label = labelGo.AddComponent<TextMesh>();
        m._label.font = Ui.Font;
        labelGo.GetComponent<MeshRenderer>().sharedMaterial = Ui.WorldTextMaterial;
        // Names over 30 characters become 29 characters plus an ellipsis, so 30 in all. A null
        // name shows as empty.
        string nm = p.Name != null && p.Name.Length > 30 ? p.Name[..29] + "…" : p.Name ?? "";
        if (m.Kind == PlaceKind.Guide) // guides are labelled as such
            nm = GeoLang.T("GuideGuide", "Guide") + ": " + nm;
        m._label.characterSize = 0.058f; m._label.fontSize = 48; m._label.anchor = TextAnchor.MiddleCenter;
        m._label.fontStyle = FontStyle.Bold;
        // The glyphs are requested in the dynamic font atlas at the label's size and style before
        // the text is set, so the mesh can use them.
        Ui.Font.RequestCharactersInTexture(nm, 48, FontStyle.Bold);
        m._label.text = nm;
        m._label.color = Palette.Hex("FFF8EA");
        m._sign.rotation = Quaternion.identity; // measure the label's size flat-on…
        var lb = labelGo.GetComponent<MeshRenderer>().bounds.size; // …and only then lay the backing behind it
        // The backing is at least 0.6 × 0.32; otherwise it is the label plus 0.28 across and 0.16
        // high. A label 1.0 × 0.2 gives a 1.28 × 0.36 panel.
        float panelW = Mathf.Max(0.6f, lb.x + 0.28f); float panelH = Mathf.Max(0.32f, lb.y + 0.16f);
        var board = Avatar.Prim(PrimitiveType.Cube, m._sign, new Vector3(0, 0, 0.02f), new Vector3(panelW, panelH, 0.01f), Look.Glow(Palette.Hex("1E2A28"), 1f));
        m._signFrameMat = Look.Glow(Ui.FrameColor, 1f); // so the claiming loop can recolour it
        // The frame is 0.08 larger and sits just behind the board (z 0.03 against 0.02), so it
        // shows only as a rim.
        var frame = Avatar.Prim(PrimitiveType.Cube, m._sign, new Vector3(0, 0, 0.03f), new Vector3(panelW + 0.08f, panelH + 0.08f, 0.01f), m._signFrameMat);
        var signParts = new System.Collections.Generic.List<Transform> { board, frame };
        if (m.Own) signParts.Add(Avatar.Prim(PrimitiveType.Cube, m._sign, new Vector3(0, 0, 0.04f),
            new Vector3(panelW + 0.2f, panelH + 0.2f, 0.01f), Look.Glow(Palette.Primary, 1.2f))); // a frame around the sign's own frame, your place's
        // Every sign part goes on the world-only layer and casts no shadow.
        foreach (var t in signParts)
        { t.gameObject.layer = WorldOnlyLayer; t.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }

        // Map-only token, coloured by kind.
        m._mapMat = Look.Glow(m._color, 1.0f);
        // The token floats 80 above the place. Update sets its width from MapIconSize every frame.
        m._mapIcon = Avatar.Prim(PrimitiveType.Cylinder, go.transform, new Vector3(0, 80, 0), new Vector3(1, 0.1f, 1), m._mapMat);
        m._mapIcon.gameObject.layer = MapOnlyLayer;
        m._mapIcon.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        if (m.Own) m.BuildTelroRixMark(); // yours come from *this* app, the map tells the difference
        // The next statements set up a walker's movement state.
        if (m.Walker)
        {
            // A walker's figure is its whole body — no gem or beam — and its
            // crown hangs lower.
            m._gem.gameObject.SetActive(false);
            m._beam.gameObject.SetActive(false);
            // The same lower crown height that ApplyScale uses for walkers.
            m._crown.localPosition = new Vector3(0, 2.05f, 0);
            // Live location: the walker's place is positioned from data, so a
            // map update just re-points the anchor — it picks up walking from
            // there on its own. Wander is relative to that anchor.
            m._anchor = pos; m._dataLast = pos; m._wanderTarget = pos; m._lastAnchorTime = Time.time;
        }

        // Applies the initial discovered and claimed look now that every part exists.
        m.SetState(discovered, claimed);
        return m;
    }

    public bool SignCrowded; // mutual nudging hit its cap: keep the world, hide the words
    public bool ClaimedByOther;
    public string OtherOwner; // whose name to show on the gate (null: nobody's)
    /// <summary>
    /// _fenceMine and _fenceOwner record what the current fence was built for, so SetState rebuilds
    /// it only on a change.
    /// </summary>
    private Transform _fence;
    private bool _fenceMine;
    public PlaceKind Kind;
    private Transform _gem, _beam, _crown, _mapIcon, _model, _figure, _aura;
    private Material _auraMat;
    private bool _ghostly;
    private BoxCollider _col;
    private bool _discovered;
    private Material _beamMat, _mapMat;
    private Color _color;
    private float _seed;
    /// <summary>
    /// Shared by all markers and read every frame. The token uses 1× (1.3× for own places), the own
    /// rim 2× and the own ring 1.6×.
    /// </summary>
    public static float MapIconSize = 8f;
    private readonly System.Collections.Generic.List<Transform> _motes = new System.Collections.Generic.List<Transform>();
    private TextMesh _label;
    private Transform _veil, _orb;
    private bool _revealing;
    private Transform _sign, _chain;
    private Material _signFrameMat;
    private string _fenceOwner;
    private Transform _gate, _guardianSign;
    /// <summary>
    /// Gate progress from 0 (shut) to 1 (open). UpdateGate moves it at 1.6 per second, so a full
    /// swing takes 0.625 s.
    /// </summary>
    private float _gateOpen;
    /// <summary>
    /// Update sets it between 1 and 6 for non-walkers; walkers keep 1.
    /// </summary>
    private float _scale = 1f; // distance scale of the visuals
    /// <summary>
    /// Also sets how many sparks Sparkle throws.
    /// </summary>
    private const int FenceN = 14; // posts around the ring
    private const float FenceR = 2.3f;
    /// <summary>
    /// Holds each fence part's resting local pose and start delay. BuildFence clears it, FencePart
    /// fills it and RaiseFence copies it.
    /// </summary>
    private readonly System.Collections.Generic.List<(Transform t, Vector3 pos, Vector3 scale, float delay)> _fenceParts
        = new System.Collections.Generic.List<(Transform, Vector3, Vector3, float)>();
    /// <summary>
    /// Stays −1 until Create sets it.
    /// </summary>
    private float _born = -1f;
    /// <summary>
    /// _anchor is the data-driven centre a walker wanders around, _dataLast the last data position
    /// seen, _vel the estimated speed used for dead reckoning, and _wanderTarget the current goal.
    /// </summary>
    private Vector3 _anchor, _dataLast, _vel, _wanderTarget;
    private float _lastAnchorTime, _nextWander;
    private bool _moving;
    private const float WalkSpeed = 1.2f;
    private const float WanderRadius = 7f;
    /// <summary>
    /// The own-place mark's parts. They stay null unless Own, and UpdateTelroRixMark returns early
    /// when _gsPin is null.
    /// </summary>
    private Transform _gsPin, _gsRing, _gsMapRing, _gsMapRim;
    private Material _gsRingMat;
    private readonly System.Collections.Generic.List<Transform> _gsSparks = new System.Collections.Generic.List<Transform>();

    /// <summary>
    /// Can be called again whenever the discovered or claimed state changes. The beam alpha is 0.07
    /// when discovered, 0.42 when undiscovered and own, and 0.3 otherwise. An own beam is tinted
    /// halfway to Primary.
    /// </summary>
    public void SetState(bool discovered, bool claimed)
    {
        var baseColor = _color;
        var beamColor = Own ? Color.Lerp(baseColor, Palette.Primary, 0.5f) : baseColor;
        _beamMat.SetColor("_BaseColor", new Color(beamColor.r, beamColor.g, beamColor.b, discovered ? 0.07f : Own ? 0.42f : 0.3f));
        _discovered = discovered;
        ApplyScale();
        _crown.gameObject.SetActive(claimed);
        // Only non-walkers get a fence, whether this player or someone else holds the place;
        // walkers wear a chain instead.
        bool fenced = !Walker && (claimed || ClaimedByOther);
        // If the place is claimed by this player, that wins over ClaimedByOther. The name falls
        // back to S.You or "?", and owner is null when nobody holds the place.
        string owner = claimed ? (string.IsNullOrEmpty(Session.Name) ? S.You : Session.Name)
            : ClaimedByOther ? (string.IsNullOrEmpty(OtherOwner) ? "?" : OtherOwner) : null;
        // The references are cleared before the sink starts, so UpdateGate stops turning the old
        // gate and a later BuildFence starts fresh.
        if (!fenced && _fence != null)
        {
            var old = _fence; _fence = null; _gate = null;
            StartCoroutine(SinkFence(old));
        }
        if (fenced)
        {
            // BuildFence runs only when the side (own or foreign) or the owner name changed;
            // BuildFence sinks any old fence itself.
            if (_fence == null || _fenceMine != claimed || _fenceOwner != owner)
                BuildFence(claimed, owner);
        }
        // For walkers, _fenceOwner tracks the chain's owner so that a change of name rebuilds the
        // plates.
        if (Walker)
        {
            if (owner == null && _chain != null) { Destroy(_chain.gameObject); _chain = null; }
            if (owner != null)
            {
                if (_chain == null || _fenceOwner != owner) BuildChain(claimed, owner);
            }
            _fenceOwner = owner;
        }
        if (_signFrameMat != null)
            _signFrameMat.SetColor("_BaseColor", claimed ? Palette.Hex("C9A445") : discovered ? Palette.Hex("4E9A5B") : Palette.Hex("5A8FC0"));
        // The map token uses the crown's colour when claimed, the kind colour 60% of the way to
        // gray when discovered, and the plain kind colour otherwise.
        _mapMat.SetColor("_BaseColor", claimed ? Palette.Hex("E3C35A") : discovered ? Color.Lerp(baseColor, Color.gray, 0.6f) : baseColor);
    }

    /// <summary>
    /// Lays out the size-dependent pieces. It is called from SetState, the SignStack setter and
    /// Update whenever _scale moves.
    /// </summary>
    private void ApplyScale()
    {
        float s = Walker ? 1f : _scale;
        // Skipped during a reveal, so RevealRoutine's growing model and shrinking veil aren't
        // reset mid-animation.
        if (!_revealing) _model.localScale = Vector3.one;
        if (_veil != null && !_revealing)
        {
            // Only non-walkers have a veil, so only their model is hidden while undiscovered.
            _veil.gameObject.SetActive(!_discovered);
            _model.gameObject.SetActive(_discovered);
        }
        _gem.localScale = Vector3.one * 0.38f * s;
        _crown.localScale = Vector3.one;
        _crown.localPosition = new Vector3(0, Walker ? 2.05f : 3.85f, 0);
        // The sign scale stops at 2.5 even though s reaches 6. At s = 4 and stack 0, the sign is
        // 2.5 times its size and sits 4.3 × 4 = 17.2 up.
        float signScale = Mathf.Min(s, 2.5f);
        _sign.localScale = Vector3.one * signScale;
        _sign.localPosition = new Vector3(0, (Walker ? 2.35f : 4.3f) * s + _signStack * SignStep * signScale, 0);
        _col.center = new Vector3(0, 1.5f, 0);
        // The collider grows only once s passes about 1.67 (1 / 0.6); at s = 6 it is 3.6 times
        // larger.
        _col.size = new Vector3(3, 3.5f, 3) * Mathf.Max(1f, s * 0.6f);
        // The base width is 0.2 when discovered, 0.6 for own undiscovered places and 0.4
        // otherwise, times max(1, 0.8s). An undiscovered foreign place at s = 6 gets 0.4 × 4.8 =
        // 1.92.
        float beamW = (_discovered ? 0.2f : Own ? 0.6f : 0.4f) * Mathf.Max(1f, s * 0.8f);
        _beam.localScale = new Vector3(beamW, 30, beamW);
    }

    /// <summary>A claimed walker wears a golden chain with its owner's name plate.</summary>
    private void BuildChain(bool mine, string owner)
    {
        if (_chain != null) Destroy(_chain.gameObject);
        if (_figure == null) return;
        _chain = new GameObject("Chain").transform;
        _chain.SetParent(_figure.parent, false);
        var gold = Look.Lit(Palette.Hex("E3C35A"), Palette.Hex("E3C35A") * 0.35f, 0.85f);
        // 18 beads on radius 0.27 at height 1.45, sagging by up to 0.12 where |cos a| is 1. Bead
        // 0, at a = 0, lands at (0, 1.33, 0.27).
        for (int i = 0; i < 18; i++)
        {
            float a = i / 18f * Mathf.PI * 2;
            float sag = Mathf.Abs(Mathf.Cos(a)) * 0.12f;
            Avatar.Prim(PrimitiveType.Sphere, _chain, new Vector3(Mathf.Sin(a) * 0.27f, 1.45f - sag, Mathf.Cos(a) * 0.27f), Vector3.one * 0.045f, gold);
        }
        var plate = Look.Solid(mine ? Palette.Hex("F5EBD4") : Palette.Hex("3A3734"), 0.3f);
        // Two one-sided plates, front and back at z ±0.29; the front one is turned 180° so both
        // read outward.
        for (int side = 0; side < 2; side++)
            NamePlate(_chain, new Vector3(0, 1.21f, side == 0 ? 0.29f : -0.29f), Quaternion.Euler(0, side == 0 ? 180 : 0, 0),
                owner, 0.016f, plate, gold, mine ? Palette.Roslagen0 : Palette.Hex("E3C35A"), false);
        // Recorded so SetState can tell when the owner changes.
        _fenceOwner = owner;
    }

    /// <summary>
    /// Text over 26 characters becomes 25 plus an ellipsis. The backing is sized from the first
    /// text mesh in charSize units: at 0.016, the board adds 0.128 across and 0.08 high to the
    /// text, and the rim adds another 0.048.
    /// </summary>
    private static void NamePlate(Transform parent, Vector3 pos, Quaternion rot, string text, float charSize,
        Material board, Material rim, Color textColor, bool twoSided)
    {
        var plate = new GameObject("Plate").transform;
        plate.SetParent(parent, false);
        plate.localPosition = pos;
        plate.localRotation = rot;
        string shown = text.Length > 26 ? text.Substring(0, 25) + "…" : text;
        // Newlines are stripped only for the glyph request; the shown text keeps them.
        Ui.Font.RequestCharactersInTexture(shown.Replace("\n", ""), 48, FontStyle.Bold);
        TextMesh first = null;
        for (int face = 0; face < (twoSided ? 2 : 1); face++)
        {
            var textGo = new GameObject("Text") { layer = WorldOnlyLayer };
            textGo.transform.SetParent(plate, false);
            textGo.transform.localPosition = new Vector3(0, 0, face == 0 ? -0.03f : 0.03f);
            textGo.transform.localRotation = Quaternion.Euler(0, face == 0 ? 0 : 180, 0);
            var tm = textGo.AddComponent<TextMesh>();
            tm.font = Ui.Font; textGo.GetComponent<MeshRenderer>().sharedMaterial = Ui.WorldTextMaterial;
            tm.text = shown; tm.fontSize = 48; tm.characterSize = charSize;
            tm.anchor = TextAnchor.MiddleCenter; tm.alignment = TextAlignment.Center; tm.fontStyle = FontStyle.Bold;
            tm.color = textColor;
            if (first == null) first = tm;
        }
        // Renderer bounds are world-aligned, so the plate is turned flat to read the true text
        // width, then its rotation is restored.
        var q0 = plate.rotation; plate.rotation = Quaternion.identity; // measure flat-on
        var size = first.GetComponent<MeshRenderer>().bounds.size;
        plate.rotation = q0;
        float w = size.x + charSize * 8, h = size.y + charSize * 5;
        var rimT = Avatar.Prim(PrimitiveType.Cube, plate, Vector3.zero, new Vector3(w + charSize * 3, h + charSize * 3, 0.03f), rim);
        var boardT = Avatar.Prim(PrimitiveType.Cube, plate, Vector3.zero, new Vector3(w, h, 0.045f), board);
        foreach (var t in new[] { rimT, boardT })
            t.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    /// <summary>Records a fence part's resting pose so it can be raised into it.</summary>
    private Transform FencePart(Transform t, float delay)
    {
        // Returns the same transform, so callers can wrap an Avatar.Prim call in it.
        _fenceParts.Add((t, t.localPosition, t.localScale, delay));
        return t;
    }

    /// <summary>A territory place: posts around the place with wire strung
    /// between them. A foreign fence is dark and warning. Replacing a fence
    /// sinks the old one; a fence placed live rises out of the ground.</summary>
    private void BuildFence(bool mine, string owner)
    {
        // A marker that has existed for over 2 s animates its fence in; one built with the world
        // shows it already standing.
        bool raising = _born >= 0 && Time.time - _born > 2f; // placed live → it rises; arrived with the world → already there
        if (_fence != null) { var old = _fence; _fence = null; StartCoroutine(SinkFence(old)); }
        _fenceMine = mine; _fenceOwner = owner;
        _fenceParts.Clear();
        _fence = new GameObject("Fence").transform;
        _fence.SetParent(transform, false);
        var wood = mine ? Look.Solid(Palette.Hex("6E4A2C"), 0.3f) : Look.Solid(Palette.Hex("2E2C2A"), 0.6f, 0.6f);
        var tip = mine ? Look.Solid(Palette.Hex("C9A445"), 0.7f, 0.8f) : Look.Solid(Palette.Hex("8E2620"), 0.5f, 0.3f);
        // stalks in a circle, every gap but one (the gate), wire between them
        for (int i = 1; i < FenceN; i++)
        {
            float a = i / (float)FenceN * Mathf.PI * 2, b = (i + 1) / (float)FenceN * Mathf.PI * 2;
            var p = new Vector3(Mathf.Cos(a) * FenceR, 0, Mathf.Sin(a) * FenceR);
            float delay = i * 0.06f;
            FencePart(Avatar.Prim(PrimitiveType.Cylinder, _fence, p + Vector3.up * 0.5f, new Vector3(0.09f, 0.5f, 0.09f), wood), delay);
            FencePart(Avatar.Prim(PrimitiveType.Sphere, _fence, p + Vector3.up * 1.03f, Vector3.one * 0.14f, tip), delay + 0.05f);
            if (i < FenceN - 1) // no wire across the gate
            {
                var q = new Vector3(Mathf.Cos(b) * FenceR, 0, Mathf.Sin(b) * FenceR);
                // Each rail is centred between two posts, as long as the chord between them (about
                // 1.02 on radius 2.3), with its z axis turned along that chord.
                var mid = (p + q) / 2; float len = (q - p).magnitude;
                var rot = Quaternion.LookRotation(q - p).eulerAngles;
                FencePart(Avatar.Prim(PrimitiveType.Cube, _fence, mid + Vector3.up * 0.8f, new Vector3(0.05f, 0.07f, len), wood, rot), delay + 0.1f);
                FencePart(Avatar.Prim(PrimitiveType.Cube, _fence, mid + Vector3.up * 0.4f, new Vector3(0.05f, 0.07f, len), wood, rot), delay + 0.1f);
            }
        }

        // The gate across the open gap: rails, pickets and a brace, on a leaf
        // that swings open as its owner approaches.
        float a0 = Mathf.PI * 2 / FenceN, a1 = (FenceN - 1) * Mathf.PI * 2 / FenceN;
        // The gate hinges at post 1 and points toward post 13. The gap chord is 4.6·sin(π/7) ≈
        // 2.0, so the leaf is about 1.92 wide.
        var g0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)) * FenceR;
        var g1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)) * FenceR;
        _gate = new GameObject("Gate").transform;
        _gate.SetParent(_fence, false);
        _gate.localPosition = g0;
        _gate.localRotation = Quaternion.LookRotation(g1 - g0);
        float w = (g1 - g0).magnitude - 0.08f;
        // Two rails, four pickets at fifths of the width, and a brace tilted 28°, all in the
        // leaf's own frame so it swings as one.
        foreach (float hgt in new[] { 0.35f, 0.8f })
            Avatar.Prim(PrimitiveType.Cube, _gate, new Vector3(0, hgt, w / 2), new Vector3(0.05f, 0.08f, w), wood);
        for (int i = 1; i <= 4; i++)
            Avatar.Prim(PrimitiveType.Cube, _gate, new Vector3(0, 0.6f, w * i / 5), new Vector3(0.04f, 0.6f, 0.06f), wood);
        Avatar.Prim(PrimitiveType.Cube, _gate, new Vector3(0, 0.58f, w / 2), new Vector3(0.04f, 0.04f, w * 0.95f), wood, new Vector3(28, 0, 0));
        FencePart(_gate, 0.9f); // rises as part of the fence; swung on its own in UpdateGate
        // Each new gate starts closed.
        _gateOpen = 0;

        // The sign sits at 2.5 steps round (between posts 2 and 3), 0.9 outside the ring. Its
        // delay of 1.05 is the only one over 1, which is how RaiseFence picks it out for the
        // bigger bounce and the sparks.
        if (!string.IsNullOrEmpty(owner))
        {
            // Guardian sign standing just outside the ring.
            float aSign = 2.5f * Mathf.PI * 2 / FenceN;
            var aim = new Vector3(Mathf.Cos(aSign), 0, Mathf.Sin(aSign));
            var sign = new GameObject("GuardianSign").transform;
            sign.SetParent(_fence, false);
            sign.localPosition = aim * (FenceR + 0.9f);
            sign.localRotation = Quaternion.LookRotation(aim);
            GuardianBoard(sign, owner, mine, wood, tip);
            FencePart(sign, 1.05f);
            _guardianSign = sign;
        }

        // A freshly marked territory: the stakes rise out of the ground one
        // after another, then sparks burst over the guardian sign.
        if (raising) StartCoroutine(RaiseFence(_fence, mine));
    }

    /// <summary>The guardian's sign: a board with the title and the owner's
    /// name, between two posts and under a small crown.</summary>
    private static void GuardianBoard(Transform h, string owner, bool mine,
        Material post, Material cap)
    {
        string owner1 = owner.Length > 22 ? owner.Substring(0, 21) + "…" : owner;
        // The glyphs are requested at the exact sizes the two meshes use.
        Ui.Font.RequestCharactersInTexture(owner1, 64, FontStyle.Bold);
        Ui.Font.RequestCharactersInTexture(S.Guardian.ToUpperInvariant(), 48, FontStyle.Bold);
        var gold = Look.Lit(Palette.Hex("E3C35A"), Palette.Hex("E3C35A") * 0.35f, 0.85f);
        var board = mine
            ? Look.Lit(Palette.Hex("F5EBD4"), Palette.Hex("F5EBD4") * 0.15f, 0.2f) // your own sign stands out a little
            : Look.Solid(Palette.Hex("2E2C2A"), 0.5f, 0.4f);
        var ink = mine ? Palette.Roslagen0 : Palette.Hex("E3C35A");
        // Both faces carry the label (a board readable only from one side
        // is useless from most AR angles); the back face is turned round so
        // it reads the right way too.
        TextMesh title = null;
        for (int face = 0; face < 2; face++)
        {
            // The front face sits at z −0.04 unturned; the back face sits at +0.04, turned 180°.
            float z = face == 0 ? -0.04f : 0.04f;
            var rot = Quaternion.Euler(0, face == 0 ? 0 : 180, 0);
            var lt = new GameObject("Title").AddComponent<TextMesh>();
            lt.gameObject.layer = WorldOnlyLayer;
            lt.transform.SetParent(h, false);
            lt.transform.localPosition = new Vector3(0, 2.08f, z);
            lt.transform.localRotation = rot;
            lt.font = Ui.Font; lt.GetComponent<MeshRenderer>().sharedMaterial = Ui.WorldTextMaterial;
            lt.text = S.Guardian.ToUpperInvariant();
            lt.fontSize = 48; lt.characterSize = 0.028f;
            lt.anchor = TextAnchor.MiddleCenter; lt.fontStyle = FontStyle.Bold;
            lt.color = mine ? Palette.Hex("6E4A2C") : Palette.Hex("E3C35A");

            // The owner's name on its own line.
            var nameMesh = new GameObject("Name").AddComponent<TextMesh>();
            nameMesh.gameObject.layer = WorldOnlyLayer;
            nameMesh.transform.SetParent(h, false);
            nameMesh.transform.localPosition = new Vector3(0, 1.82f, z);
            nameMesh.transform.localRotation = rot;
            nameMesh.font = Ui.Font; nameMesh.GetComponent<MeshRenderer>().sharedMaterial = Ui.WorldTextMaterial;
            nameMesh.text = owner1; nameMesh.fontSize = 64; nameMesh.characterSize = 0.05f;
            nameMesh.anchor = TextAnchor.MiddleCenter; nameMesh.fontStyle = FontStyle.Bold; nameMesh.color = ink;
            // Only the front name mesh is kept, for measuring the panel.
            if (face == 0) title = nameMesh;
        }
        var q0 = h.rotation; h.rotation = Quaternion.identity; // panel sized to the name
        // The width is at least 1.3, else the name plus 0.4: a name 1.5 wide gives 1.9, with posts
        // at ±1.0.
        float pw = Mathf.Max(1.3f, title.GetComponent<MeshRenderer>().bounds.size.x + 0.4f);
        h.rotation = q0;
        foreach (float offsetX in new[] { -pw / 2 - 0.05f, pw / 2 + 0.05f })
        {
            Avatar.Prim(PrimitiveType.Cylinder, h, new Vector3(offsetX, 1.1f, 0), new Vector3(0.09f, 1.1f, 0.09f), post);
            Avatar.Prim(PrimitiveType.Sphere, h, new Vector3(offsetX, 2.25f, 0), Vector3.one * 0.16f, cap);
        }
        Avatar.Prim(PrimitiveType.Cube, h, new Vector3(0, 1.95f, 0), new Vector3(pw + 0.12f, 0.66f, 0.05f), gold);
        Avatar.Prim(PrimitiveType.Cube, h, new Vector3(0, 1.95f, 0), new Vector3(pw, 0.54f, 0.07f), board);
        var crown = new GameObject("Crown").transform;
        crown.SetParent(h, false);
        crown.localPosition = new Vector3(0, 2.36f, 0);
        Avatar.Prim(PrimitiveType.Cube, crown, Vector3.zero, new Vector3(0.42f, 0.08f, 0.08f), gold);
        // Five teeth 0.09 apart; the middle one is taller and set higher.
        for (int p = -2; p <= 2; p++)
            Avatar.Prim(PrimitiveType.Cube, crown, new Vector3(p * 0.09f, 0.10f + (p == 0 ? 0.05f : 0), 0), new Vector3(0.05f, 0.14f + (p == 0 ? 0.1f : 0), 0.05f), gold);
        Avatar.Prim(PrimitiveType.Sphere, crown, new Vector3(0, 0.28f, 0), Vector3.one * 0.07f, Look.Glow(mine ? Palette.Primary : Palette.Hex("8E2620"), 1.5f));
    }

    /// <summary>The stakes rise out of the ground (each one a beat later than
    /// the last, each ~0.45 s long), then sparks burst above the guardian
    /// sign once it stands.</summary>
    private System.Collections.IEnumerator RaiseFence(Transform fence, bool mine)
    {
        // Iterates a copy, because a later BuildFence clears _fenceParts while this coroutine may
        // still run.
        var parts = new System.Collections.Generic.List<(Transform t, Vector3 pos, Vector3 scale, float delay)>(_fenceParts);
        foreach (var (t, pos, scale, delay) in parts)
        {
            // Every part starts 1.4 below its rest and squashed to 5% height before the first
            // frame.
            t.localPosition = pos - Vector3.up * 1.4f;
            t.localScale = new Vector3(scale.x, scale.y * 0.05f, scale.z);
        }
        float t0 = Time.time, dur = 0.45f;
        bool done = false, sparked = false;
        // Ends once every part has finished or the fence has been destroyed.
        while (!done && fence != null)
        {
            done = true;
            float t = Time.time - t0;
            foreach (var (tr, pos, scale, delay) in parts)
            {
                if (tr == null) continue;
                // Each part takes 0.45 s after its own delay, on an ease-out cubic: k = 0.5 gives
                // e = 0.875.
                float k = Mathf.Clamp01((t - delay) / dur);
                if (k < 1) done = false;
                float e = 1 - Mathf.Pow(1 - k, 3);
                float bounce = delay > 1 ? Mathf.Sin(k * Mathf.PI) * 0.25f : Mathf.Sin(k * Mathf.PI) * 0.06f; // the sign pops up, the rest just settles
                tr.localPosition = Vector3.Lerp(pos - Vector3.up * 1.4f, pos, e) + Vector3.up * bounce;
                tr.localScale = new Vector3(scale.x, scale.y * Mathf.Lerp(0.05f, 1, e), scale.z);
                // The sparks fire once, 2 above the sign, as soon as the sign finishes rising.
                if (!sparked && delay > 1 && k >= 1) { sparked = true; StartCoroutine(Sparkle(tr.position + Vector3.up * 2f, mine)); }
            }
            yield return null;
        }
    }

    /// <summary>One-shot world-space spark burst; flies apart and shrinks
    /// away over ~1 s.</summary>
    private System.Collections.IEnumerator Sparkle(Vector3 at, bool mine)
    {
        // Each burst creates FenceN unparented spheres, so they keep their world spot if the
        // marker moves.
        var mat = Look.Glow(mine ? Palette.Hex("E3C35A") : Palette.Hex("C9A445"), 2f);
        var sp = new System.Collections.Generic.List<(Transform t, Vector3 vel)>();
        for (int i = 0; i < FenceN; i++)
        {
            var s = Avatar.Prim(PrimitiveType.Sphere, null, at, Vector3.one * 0.1f, mat);
            s.gameObject.layer = WorldOnlyLayer;
            // Velocity is a random direction at 1.5–3 plus 1.5 upward. Sizes shrink linearly to
            // nothing over 1.1 s, after which every sphere is destroyed.
            sp.Add((s, Random.onUnitSphere * Random.Range(1.5f, 3f) + Vector3.up * 1.5f));
        }
        float t0 = Time.time;
        while (Time.time - t0 < 1.1f)
        {
            float k = (Time.time - t0) / 1.1f;
            foreach (var (t, v) in sp)
            {
                if (t == null) continue;
                t.position += v * Time.deltaTime;
                t.localScale = Vector3.one * 0.1f * (1 - k);
            }
            yield return null;
        }
        foreach (var (t, v) in sp) if (t != null) Destroy(t.gameObject);
    }

    /// <summary>Shrink the stakes into the ground, then remove them (abandon
    /// / takeover / a new claim replacing the old one).</summary>
    private System.Collections.IEnumerator SinkFence(Transform fence)
    {
        // Handles a fence that is already gone.
        if (fence == null) yield break;
        // Fences on markers younger than 2 s are removed at once. Older ones sink 1.6 over 0.8 s
        // with an ease-in, reaching 0.4 down halfway.
        if (_born >= 0 && Time.time - _born > 2f)
        {
            float t0 = Time.time, dur = 0.8f;
            var start = fence.localPosition;
            while (Time.time - t0 < dur && fence != null)
            {
                float k = (Time.time - t0) / dur;
                fence.localPosition = start - Vector3.up * 1.6f * k * k;
                yield return null;
            }
        }
        if (fence != null) Destroy(fence.gameObject);
    }

    /// <summary>Each frame the guardian sign turns towards the camera, and the
    /// gate leaf swings 95° aside on an ease curve while its owner is within
    /// 4 m of the gate, closing again otherwise.</summary>
    private void UpdateGate()
    {
        // Guardian sign always faces the player.
        if (_guardianSign != null && Camera.main != null)
        {
            // The direction to the camera is flattened to the ground plane. The sign's z axis is
            // turned away from the camera, so the front face at negative z, where the front text
            // sits, is the one seen.
            var away = Camera.main.transform.position - _guardianSign.position;
            away.y = 0;
            // Skipped when the camera is almost straight above, where the direction would be near
            // zero. It turns at a rate of 6 × deltaTime.
            if (away.sqrMagnitude > 0.01f)
                _guardianSign.rotation = Quaternion.Slerp(_guardianSign.rotation, Quaternion.LookRotation(-away), 6 * Time.deltaTime);
        }

        // No fence means no gate.
        if (_gate == null) return;
        bool near = false;
        var pl = GameBootstrap.Instance != null ? GameBootstrap.Instance.Player : null;
        if (_fenceMine && pl != null) // only the owner gets a say over the gate
        {
            // Measured on the ground plane from local (FenceR, 0, 0), the middle of the gate gap
            // at angle 0.
            var c = transform.TransformPoint(new Vector3(FenceR, 0, 0));
            near = Vector2.Distance(new Vector2(c.x, c.z), new Vector2(pl.transform.position.x, pl.transform.position.z)) < 4f;
        }
        // Moves toward open or shut at 1.6 per second, whoever is nearby.
        _gateOpen = Mathf.MoveTowards(_gateOpen, near ? 1 : 0, Time.deltaTime * 1.6f);
        float a0 = Mathf.PI * 2 / FenceN;
        float a1 = (FenceN - 1) * Mathf.PI * 2 / FenceN;
        var g0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)) * FenceR;
        var g1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)) * FenceR;
        float e = _gateOpen * _gateOpen * (3 - 2 * _gateOpen); // smoothstep: slow → brisk → soft stop
        // Swings up to −95° about the hinge post. Half open (e = 0.5) gives −47.5°.
        _gate.localRotation = Quaternion.LookRotation(g1 - g0) * Quaternion.Euler(0, -95f * e, 0);
    }

    public void Reveal()
    {
        // Calls made while a reveal is already running are ignored.
        if (!_revealing) StartCoroutine(RevealRoutine());
    }

    /// <summary>Discovery: a flash and a widening ring while the veil shrinks
    /// away and the model grows in with a small overshoot.</summary>
    private System.Collections.IEnumerator RevealRoutine()
    {
        // While set, ApplyScale leaves the model's scale and the veil's visibility to this
        // animation.
        _revealing = true;
        var flashMat = Look.Transparent(new Color(1f, 0.97f, 0.85f, 0.8f));
        var flash = Avatar.Prim(PrimitiveType.Sphere, transform, new Vector3(0, 0.8f, 0), Vector3.one * 0.4f, flashMat);
        flash.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        var ringMat = Look.Transparent(new Color(_color.r, _color.g, _color.b, 0.7f));
        var ring = Avatar.Prim(PrimitiveType.Cylinder, transform, new Vector3(0, 0.05f, 0), new Vector3(0.5f, 0.01f, 0.5f), ringMat);
        ring.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _model.gameObject.SetActive(true);
        _model.localScale = Vector3.zero;
        float t = 0, dur = 1.2f;
        while (t < dur)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / dur);
            // The veil is gone after the first third (k ≥ 1/3).
            if (_veil != null) _veil.localScale = Vector3.one * Mathf.Max(0, 1 - k * 3);
            // The flash grows to 4.5 and fades over the first half; the ring widens to 7 and fades
            // over the whole 1.2 s.
            float fk = Mathf.Clamp01(k / 0.5f);
            flash.localScale = Vector3.one * Mathf.Lerp(0.4f, 4.5f, fk);
            var fc = flashMat.GetColor("_BaseColor");
            fc.a = 0.8f * (1 - fk);
            flashMat.SetColor("_BaseColor", fc);
            float r = Mathf.Lerp(0.5f, 7f, k);
            ring.localScale = new Vector3(r, 0.01f, r);
            var rc = ringMat.GetColor("_BaseColor");
            rc.a = 0.7f * (1 - k);
            ringMat.SetColor("_BaseColor", rc);
            // Growth starts at k = 0.15. It smooth-steps up to 1.15 by g = 0.7, then settles back
            // to 1. At k ≈ 0.745, g = 0.7 and the scale peaks at 1.15.
            float g = Mathf.Clamp01((k - 0.15f) / 0.85f);
            float s = g < 0.7f ? Mathf.SmoothStep(0, 1.15f, g / 0.7f) : Mathf.Lerp(1.15f, 1f, (g - 0.7f) / 0.3f);
            _model.localScale = Vector3.one * s;
            yield return null;
        }
        Destroy(flash.gameObject);
        Destroy(ring.gameObject);
        _model.localScale = Vector3.one;
        // The veil is hidden and reset to full size, so a later ApplyScale finds it intact.
        if (_veil != null)
        {
            _veil.gameObject.SetActive(false);
            _veil.localScale = Vector3.one;
        }
        // Reveal does not change _discovered. Until SetState(true, …) runs, the next ApplyScale
        // would show the veil again and hide the model.
        _revealing = false;
    }

    /// <summary>Walkers follow their data position (with a little dead
    /// reckoning between updates) and wander around it, turning back at
    /// anything in the way.</summary>
    private void Walk(float tt)
    {
        // Frame turns latitude and longitude into local x and z.
        var frame = GameBootstrap.Frame;
        if (frame == null || Place == null) return;
        var (x, z) = frame.ToLocal(Place.Latitude, Place.Longitude);
        var data = new Vector3((float)x, 0, (float)z);
        // Only a change of more than 0.5 m (0.25 squared) counts as new data.
        if ((data - _dataLast).sqrMagnitude > 0.25f)
        {
            var step = data - _dataLast;
            // The time since the last update counts as at least 1 s, and speed is capped at 1.5. A
            // 6 m step after 4 s gives 1.5; a 2 m step after 4 s gives 0.5. A step over 200 zeroes
            // the speed but still moves the anchor.
            float dt = Mathf.Max(1f, Time.time - _lastAnchorTime);
            _vel = step.magnitude > 200f ? Vector3.zero : Vector3.ClampMagnitude(step / dt, 1.5f); // a jump is a teleport, not a walk
            // The anchor moves by the step rather than jumping to the data, which keeps any offset
            // TrySettle added.
            _anchor += step;
            _dataLast = data;
            _lastAnchorTime = Time.time;
            // Forces a fresh wander target on this frame.
            _nextWander = 0;
        }
        // Dead reckoning stops after 60 s, so the centre drifts at most 90 m past the last fix.
        var center = _anchor + _vel * Mathf.Min(Time.time - _lastAnchorTime, 60f);
        var here = transform.position;
        if (Time.time > _nextWander)
        {
            // A new target every 4–9 s, inside a 14 × 14 square around the centre. A spot with no
            // ground, or an indoor one, falls back to the centre.
            _nextWander = Time.time + Random.Range(4f, 9f);
            var c = center + new Vector3(Random.Range(-WanderRadius, WanderRadius), 0, Random.Range(-WanderRadius, WanderRadius));
            _wanderTarget = Ground(c, out bool inside) && !inside ? c : center;
        }
        var to = _wanderTarget - here;
        to.y = 0;
        float dist = to.magnitude;
        // Within 0.3 counts as arrived. _moving also drives the figure's bob and sway in Update.
        _moving = dist > 0.3f;
        if (_moving)
        {
            float speed = (here - center).magnitude > 25f ? 3f : WalkSpeed; // hurry back when far behind
            var move = to / dist * Mathf.Min(dist, speed * Time.deltaTime);
            // Probes 0.8 ahead at 1 m height. When blocked, the walker stops this frame and picks
            // a new target on the next.
            if (Physics.Raycast(here + Vector3.up * 1f, to / dist, 0.8f, ~0, QueryTriggerInteraction.Ignore))
            {
                _nextWander = 0;
                _moving = false;
                return;
            }
            transform.position = here + move;
            var look = Quaternion.LookRotation(to / dist);
            // Turning eases by 1 − e^(−6·dt), so it is the same speed at any frame rate.
            transform.rotation = Quaternion.Slerp(transform.rotation, look, 1 - Mathf.Exp(-6f * Time.deltaTime));
        }
    }

    /// <summary>Marks a place made in this app: a floating pin above the sign,
    /// a pulsing ring on the ground with rising sparks, and a double ring on
    /// the map.</summary>
    private void BuildTelroRixMark()
    {
        var pinMat = Look.Lit(Palette.Primary, Palette.Primary * 0.6f, 0.7f);
        var dotMat = Look.Glow(Color.white, 1.1f);
        _gsPin = new GameObject("TelroRixPin").transform;
        _gsPin.SetParent(transform, false);
        Avatar.Prim(PrimitiveType.Sphere, _gsPin, new Vector3(0, 0.3f, 0), Vector3.one * 0.55f, pinMat);
        Avatar.Prim(PrimitiveType.Cylinder, _gsPin, new Vector3(0, -0.05f, 0), new Vector3(0.16f, 0.3f, 0.16f), pinMat);
        Avatar.Prim(PrimitiveType.Sphere, _gsPin, new Vector3(0, 0.33f, 0.22f), Vector3.one * 0.2f, dotMat);
        Avatar.Prim(PrimitiveType.Sphere, _gsPin, new Vector3(0, 0.33f, -0.22f), Vector3.one * 0.2f, dotMat);
        foreach (var mr in _gsPin.GetComponentsInChildren<MeshRenderer>())
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // UpdateTelroRixMark rewrites this alpha every frame.
        _gsRingMat = Look.Transparent(new Color(Palette.Primary.r, Palette.Primary.g, Palette.Primary.b, 0.35f));
        _gsRing = Avatar.Prim(PrimitiveType.Cylinder, transform, new Vector3(0, 0.03f, 0), new Vector3(5f, 0.005f, 5f), _gsRingMat);
        _gsRing.gameObject.layer = WorldOnlyLayer;
        _gsRing.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        var sparkMat = Look.Glow(Color.Lerp(Palette.Primary, Color.white, 0.35f), 1.6f);
        // Six sparks; UpdateTelroRixMark places them every frame.
        for (int i = 0; i < 6; i++)
        {
            var s = Avatar.Prim(PrimitiveType.Sphere, transform, Vector3.zero, Vector3.one * 0.09f, sparkMat);
            s.gameObject.layer = WorldOnlyLayer;
            s.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _gsSparks.Add(s);
        }

        // Both rings sit just under the map token's height of 80, so they show around its edge.
        _gsMapRim = Avatar.Prim(PrimitiveType.Cylinder, transform, new Vector3(0, 79.6f, 0), new Vector3(1, 0.1f, 1), Look.Glow(Palette.Primary, 1.2f));
        _gsMapRing = Avatar.Prim(PrimitiveType.Cylinder, transform, new Vector3(0, 79.8f, 0), new Vector3(1, 0.1f, 1), Look.Glow(Color.white, 1.2f));
        foreach (var t in new[] { _gsMapRim, _gsMapRing })
        {
            t.gameObject.layer = MapOnlyLayer;
            t.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    /// <summary>
    /// The pin floats above the sign (5.1, or 2.95 for walkers), bobs 0.12, scales and stacks like
    /// the sign, and spins 70° a second. The ground ring pulses between radius 4.6 and 5.2 and is
    /// most opaque when smallest.
    /// </summary>
    private void UpdateTelroRixMark(float tt)
    {
        if (_gsPin == null) return;
        float s = Walker ? 1f : _scale;
        float signScale = Mathf.Min(s, 2.5f);
        _gsPin.localPosition = new Vector3(0, ((Walker ? 2.95f : 5.1f) + Mathf.Sin(tt * 1.8f) * 0.12f) * s + _signStack * SignStep * signScale, 0);
        _gsPin.localScale = Vector3.one * signScale;
        _gsPin.rotation = Quaternion.Euler(0, tt * 70f, 0);
        float pulse = 0.5f + 0.5f * Mathf.Sin(tt * 2.2f);
        float r = 4.6f + 0.6f * pulse;
        _gsRing.localScale = new Vector3(r, 0.005f, r);
        _gsRingMat.SetColor("_BaseColor", new Color(Palette.Primary.r, Palette.Primary.g, Palette.Primary.b, 0.2f + 0.25f * (1 - pulse)));
        for (int i = 0; i < _gsSparks.Count; i++)
        {
            // Each spark rises 3.2 over a cycle of about 2.86 s (1 / 0.35), staggered by i/6.
            // Sparks sit about 60° apart, drift 0.4 rad/s, and shrink to 30% at the top.
            float rise = Mathf.Repeat(tt * 0.35f + (float)i / _gsSparks.Count, 1f);
            float a = i * 1.047f + tt * 0.4f;
            float rad = 1.3f + 0.4f * Mathf.Sin(i * 2.1f);
            _gsSparks[i].localPosition = new Vector3(Mathf.Cos(a) * rad, 0.2f + rise * 3.2f, Mathf.Sin(a) * rad);
            _gsSparks[i].localScale = Vector3.one * 0.09f * (1 - rise * 0.7f);
        }
        _gsMapRim.localScale = new Vector3(MapIconSize * 2f, 0.1f, MapIconSize * 2f);
        _gsMapRing.localScale = new Vector3(MapIconSize * 1.6f, 0.1f, MapIconSize * 1.6f);
    }

    private void Update()
    {
        // The seeded time keeps each marker's animations out of step with its neighbours.
        float tt = Time.time + _seed;
        // Walking goes first, so everything else this frame uses the new position.
        if (Walker) Walk(tt);
        // The gem's height follows _scale, which stays 1 for walkers, whose gem is hidden anyway.
        _gem.localPosition = new Vector3(0, (3.3f + Mathf.Sin(tt * 1.6f) * 0.12f) * _scale, 0);
        if (_orb != null) _orb.localPosition = new Vector3(0, 0.75f + Mathf.Sin(tt * 2f) * 0.06f, 0);
        _gem.localRotation = Quaternion.Euler(45, tt * 50, 45);
        float icon = Own ? MapIconSize * 1.3f : MapIconSize;
        _mapIcon.localScale = new Vector3(icon, 0.1f, icon);
        UpdateTelroRixMark(tt);
        UpdateGate();

        if (_figure != null)
        {
            // A moving figure bobs up to 0.05 and sways ±2.5°. A ghostly one floats between 0.18
            // and 0.42 whether or not it moves.
            float bob = _moving ? Mathf.Abs(Mathf.Sin(tt * 7f)) * 0.05f : 0f;
            _figure.localPosition = new Vector3(0, _ghostly ? 0.3f + Mathf.Sin(tt * 1.3f) * 0.12f : bob, 0);
            _figure.localRotation = Quaternion.Euler(0, 0, _moving ? Mathf.Sin(tt * 7f) * 2.5f : 0f);
            // The chain follows the figure's bob and sway.
            if (_chain != null)
            {
                _chain.localPosition = _figure.localPosition;
                _chain.localRotation = _figure.localRotation;
            }
            if (_auraMat != null)
            {
                // The outline width pulses between 0.025 and 0.045 while its colour moves toward
                // white.
                float pulse = 0.5f + 0.5f * Mathf.Sin(tt * 2.2f);
                _auraMat.SetFloat("_Width", 0.025f + 0.02f * pulse);
                _auraMat.SetColor("_Color", Color.Lerp(Palette.EpicLight, Color.white, 0.15f + 0.35f * pulse));
            }
        }

        var cam = Camera.main;
        if (cam != null)
        {
            float dist = Vector3.Distance(cam.transform.position, transform.position);
            // At 22 m the scale is 1, at 66 m it is 3, and from 132 m on it is 6. Changes under
            // 0.05 skip the re-layout.
            float s = Mathf.Clamp(dist / 22f, 1f, 6f); // far places grow so they stay visible
            // Walkers never grow.
            if (!Walker && Mathf.Abs(s - _scale) > 0.05f)
            {
                _scale = s;
                ApplyScale();
            }
            // At scale 1 the sign shows within 45 m. Because the limit grows with the scale cap of
            // 2.5, far signs stay visible out to 112.5 m. SignCrowded hides the sign at any
            // distance.
            _sign.gameObject.SetActive(dist < 45f * Mathf.Min(_scale, 2.5f) && !SignCrowded);
            // The sign's z axis points away from the camera, so its front, text-side face is
            // toward the viewer.
            _sign.rotation = Quaternion.LookRotation(_sign.position - cam.transform.position);
        }
    }
}
