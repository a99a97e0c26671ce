/*
 * Lets the player climb onto and off building roofs once enough finds are collected, through a
 * round button placed in CornerRow. Update probes every 0.2 s with raycasts on layer 26, looking
 * either for a roof under the player or for a wall ahead whose top lies between 2.2 and 40 m, and
 * shows the button only when one of them applies. The wall probe stores its hit in fields that
 * ClimbUp reads. ClimbUp and ClimbDown work out the foot and top points, build a primitive ladder
 * and run Move, which takes over the player's position. ClimbDown reuses the points from the last
 * climb up when that ladder is still within 12 m.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Stige opp på og ned fra hustak.
/// </summary>
public class Ladder : MonoBehaviour {
    public static Ladder Instance { get; private set; }

    public Transform Player;
    public Hud Hud;

    /// <summary>
    /// Raycast mask with only bit 26 set, so every probe here hits only colliders on layer 26.
    /// </summary>
    private const int _buildings = 1 << 26;

    private Button _btn;
    private Transform _ladder;
    /// <summary>Stigens fot, punktet spilleren ender på øverst, og veggens normal.</summary>
    private Vector3 _foot, _top, _wallNormal;
    private bool _onRoof;
    /// <summary>
    /// Time.time of the next probe, which throttles the raycasts to five per second.
    /// </summary>
    private float _nextCheck;
    private bool _canUp;
    /// <summary>
    /// Wall hit, flattened normal and roof height from the last probe; they are only meaningful
    /// while _canUp is true, and ClimbUp uses them without probing again.
    /// </summary>
    private Vector3 _hitPoint, _hitNormal;
    private float _roofY;

    /// <summary>Stigeknappen, for dem som trenger å finne den.</summary>
    public Button LadderButton => _btn;

    // Antall funn som trengs før stigen låses opp.
    public static int LadderAt => HhRules.Int("HH_CraftLadder", 25);
    /// <summary>
    /// With the default of 25, the ladder becomes available at the 25th find.
    /// </summary>
    public static bool HasLadder => TestMode.Finds >= LadderAt;

    public static bool Climbing { get; private set; }

    /// <summary>
    /// Player and Hud are set before BuildButton runs, because it needs Hud.Canvas; Instance points
    /// at the newest ladder.
    /// </summary>
    public static Ladder Create(Transform player, Hud hud) {
        var go = new GameObject("Ladder"); var c = go.AddComponent<Ladder>();
        c.Player = player; c.Hud = hud; Instance = c; c.BuildButton(); return c;
    }

    private void BuildButton() {
        if (Hud == null || Hud.Canvas == null) return;
        // The click picks its direction from _onRoof as it stood at the last probe, not at the
        // moment of the click.
        _btn = Hud.RoundIcon(Hud.Canvas, "LadderBtn", "dock_ladder", Palette.Hex("6B4A32"), Ui.Paper,
            () => StartCoroutine(_onRoof ? ClimbDown() : ClimbUp()), S.Ladder);
        CornerRow.Add(Hud.Canvas, _btn, 4);
        // The button starts hidden; Update shows it only when a climb is possible.
        _btn.gameObject.SetActive(false);
    }

    private void Update() {
        if (Player == null || _btn == null) return;
        CheckUnlock();
        // While climbing, probing stops, so the stored hit and roof state stay as they were when
        // the climb began.
        if (Climbing) { if (_btn.gameObject.activeSelf) _btn.gameObject.SetActive(false); return; }

        if (Time.time > _nextCheck) {
            _nextCheck = Time.time + 0.2f;
            var pc = Player.GetComponent<PlayerController>();
            var av = pc != null ? pc.Avatar : null;
            bool earned = HasLadder && !Flight.Active && !Avatar.OnDeck && !Craft.Diving
                         && av != null && !av.Swimming && !ObjectScene.IsOpen && !MuseumRoom.IsOpen
                         && !(Hud != null && Hud.CardOpen);

            // Står du på taket av et hus: tilby å klatre ned igjen.
            var p = Player.position;
            // On a roof means above 2.5 m and a 2 m ray cast down from 0.5 m above the feet hits a
            // building, so the building surface is at most 1.5 m below.
            _onRoof = earned && p.y > 2.5f &&
                      Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, 2.0f, _buildings, QueryTriggerInteraction.Ignore);
            if (_onRoof) { _canUp = false; }
            else {
                // vegg rett foran med tak mellom 2,2 og 40 m: sett stigen mot den
                _canUp = false;
                // A ray at 1.2 m height reaching 1.6 m forward must hit a near-vertical surface,
                // with a normal whose y part is under 0.3.
                if (earned && p.y < 2f &&
                    Physics.Raycast(p + Vector3.up * 1.2f, Player.forward, out var wh, 1.6f, _buildings, QueryTriggerInteraction.Ignore) &&
                    Mathf.Abs(wh.normal.y) < 0.3f) {
                    // The normal is flattened to the ground plane so the ladder stands upright
                    // against slanted hits.
                    var n = wh.normal; n.y = 0; n.Normalize();
                    // A second ray falls 80 m from a point 0.8 m inside the wall to find the roof;
                    // a roof found at 12 m gives _roofY of 12.
                    if (Physics.Raycast(wh.point - n * 0.8f + Vector3.up * 80, Vector3.down, out var rh, 80f, _buildings, QueryTriggerInteraction.Ignore) &&
                        rh.point.y > 2.2f && rh.point.y < 40f) {
                        _canUp = true; _hitPoint = wh.point; _hitNormal = n; _roofY = rh.point.y;
                    }
                }
            }
            bool want = _canUp || _onRoof;
            if (_btn.gameObject.activeSelf != want) _btn.gameObject.SetActive(want);
        }
    }

    private void CheckUnlock() {
        // Nothing is checked until find totals are loaded and a session exists, or while test mode
        // overrides the craft finds.
        if (!SmallFinds.TotalLoaded || !Session.LoggedIn || (TestMode.On && TestMode.CraftFinds >= 0)) return;
        // The PlayerPrefs flag is kept per Session.Cid, so the unlock banner appears once for each
        // player.
        if (HasLadder && PlayerPrefs.GetInt("hh_unlock_ladder_" + Session.Cid, 0) == 0) {
            PlayerPrefs.SetInt("hh_unlock_ladder_" + Session.Cid, 1); PlayerPrefs.Save();
            Celebrate.Instance?.Banner(string.Format(S.CraftUnlocked, S.Ladder), Palette.Yellow);
            Hud?.Toast(S.LadderHint, 5f);
        }
    }

    /// <summary>Test: stå vendt mot en bygning og klatre opp.</summary>
    public bool TestUp() { _nextCheck = 0; Update(); if (!_canUp) return false; StartCoroutine(ClimbUp()); return true; }
    public void TestDown() { if (_onRoof || Player.position.y > 2.5f) StartCoroutine(ClimbDown()); }

    private IEnumerator ClimbUp() {
        if (!_canUp || Climbing) yield break;
        // The foot stands on the ground, 0.45 m out from the wall, and the landing point lies 0.9
        // m in from the roof edge.
        _foot = new Vector3(_hitPoint.x, 0, _hitPoint.z) + _hitNormal * 0.45f;
        _top = new Vector3(_hitPoint.x, _roofY, _hitPoint.z) - _hitNormal * 0.9f;
        _wallNormal = _hitNormal;
        if (_ladder != null) Destroy(_ladder.gameObject);
        // The ladder is made 1 m taller than the roof.
        _ladder = Build(_foot, _roofY + 1f, _hitNormal);
        if (PlayerPrefs.GetInt("hh_ladderhint_" + Session.Cid, 0) == 0) {
            PlayerPrefs.SetInt("hh_ladderhint_" + Session.Cid, 1); PlayerPrefs.Save();
            Hud?.Toast(S.LadderHint, 5f);
        }
        // The climb goes straight up to 0.2 m above the roof, then steps across onto it.
        yield return Move(_foot, new Vector3(_foot.x, _roofY + 0.2f, _foot.z), _top);
        // stigen blir stående til spilleren går ned
    }

    private IEnumerator ClimbDown() {
        if (Climbing) yield break;
        var sp = Player.position;
        Vector3 foot, door;
        // The existing ladder is reused only if its top lies within 12 m horizontally of the
        // player.
        if (_ladder == null || (new Vector3(sp.x, 0, sp.z) - new Vector3(_top.x, 0, _top.z)).magnitude > 12f) {
            // ingen stige i nærheten: sett en ny mot fasaden nærmest gata
            if (!RoadGraph.SnapToStreet(sp, 120f, out var street)) yield break;
            var dir = street - sp; dir.y = 0; dir.Normalize();
            var wallPt = street;
            // Walks from the street point back toward the player in 0.5 m steps; the first point
            // where a 6 m downward ray, starting 3 m above the player, hits a building is the
            // facade. If none is found within 120 m, the street point itself is used.
            for (float t = 0f; t < 120f; t += 0.5f) {
                var p = street - dir * t;
                if (Physics.Raycast(new Vector3(p.x, sp.y + 3, p.z), Vector3.down, 6f, _buildings, QueryTriggerInteraction.Ignore)) {
                    wallPt = p; break; // fasaden er der bygningen når opp til spillerens høyde
                }
            }
            // Fotpunkt: på bakken, 0,6 m ut mot gata
            foot = new Vector3(wallPt.x, 0, wallPt.z) + dir * 0.6f;
            // toppen: 0,5 m inn fra fasaden, i spillerens høyde
            door = new Vector3(wallPt.x, sp.y, wallPt.z) - dir * 0.5f;
            // These are stored so that Move faces the player along dir during the descent.
            _foot = foot; _top = door; _wallNormal = dir;
            if (_ladder != null) Destroy(_ladder.gameObject);
            _ladder = Build(foot, sp.y + 1f, dir);
        }
        var ladderTop = new Vector3(_foot.x, _top.y + 0.2f, _foot.z);
        // Since b and c are equal here, the step-across phase holds still and the player only
        // moves to the ladder top.
        yield return Move(Player.position, ladderTop, ladderTop);
        yield return Move(ladderTop, _foot, _foot);
        // The ladder is removed 8 seconds after the player lands.
        if (_ladder != null) Destroy(_ladder.gameObject, 8f);
    }

    /// <summary>
    /// The first phase eases from a to b over at least 1.2 s, or the height divided by 1.8, so a 12
    /// m rise takes about 6.7 s; the second phase moves linearly from b to c in 0.5 s. Both
    /// controllers are switched off so they do not overwrite the position, and Climbing stays true
    /// until they are switched back on.
    /// </summary>
    private IEnumerator Move(Vector3 a, Vector3 b, Vector3 c) {
        Climbing = true;
        var pc = Player.GetComponent<PlayerController>();
        var cc = Player.GetComponent<CharacterController>();
        if (pc != null) pc.enabled = false;
        if (cc != null) cc.enabled = false;
        var av = pc != null ? pc.Avatar : null;
        float dist = Mathf.Abs(b.y - a.y), t = 0f;
        float dur = Mathf.Max(1.2f, dist / 1.8f);
        // The tiny forward term keeps LookRotation from getting a zero vector when the stored
        // normal is zero.
        var face = Quaternion.LookRotation(-new Vector3(_wallNormal.x, 0, _wallNormal.z).normalized
                                           + Vector3.forward * 0.0001f);
        while (t < 1f) {
            t += Time.deltaTime / dur;
            float e = Mathf.SmoothStep(0f, 1f, t);
            Player.position = Vector3.Lerp(a, b, e);
            Player.rotation = Quaternion.Slerp(Player.rotation, face, 8f * Time.deltaTime);
            if (av != null) av.Speed = 2.2f;
            yield return null;
        }
        // liten horisontal bevegelse til slutt
        t = 0f;
        while (t < 1f) {
            t += Time.deltaTime / 0.5f;
            Player.position = Vector3.Lerp(b, c, t);
            if (av != null) av.Speed = 1.5f;
            yield return null;
        }
        if (av != null) av.Speed = 0;
        if (cc != null) cc.enabled = true;
        if (pc != null) pc.enabled = true;
        Climbing = false;
    }

    private static Transform Build(Vector3 foot, float height, Vector3 outward) {
        // Før 1950 en stige av tre, ellers av galvanisert metall.
        bool old = AmbientLife.Era < 1950;
        var mat = Look.Solid(Palette.Hex(old ? "8C6A3E" : "B8BEC4"), old ? 0.2f : 0.6f, old ? 0 : 0.7f);
        var root = new GameObject("Stege").transform;
        root.position = foot;
        root.rotation = Quaternion.LookRotation(-new Vector3(outward.x, 0, outward.z).normalized) *
                        Quaternion.Euler(-8, 0, 0);
        // The ladder leans back 8 degrees, so its length is stretched to keep the given vertical
        // reach; a height of 13 gives about 13.13.
        float h = height / Mathf.Cos(8f * Mathf.Deg2Rad);
        foreach (float x in new[] { -0.25f, 0.25f }) { // sider
            // Each cube's collider is destroyed, so the ladder never blocks the player.
            var r = GameObject.CreatePrimitive(PrimitiveType.Cube); Destroy(r.GetComponent<Collider>());
            r.transform.SetParent(root, false); r.transform.localPosition = new Vector3(x, h / 2f, 0);
            r.transform.localScale = new Vector3(0.06f, h, 0.06f); r.GetComponent<MeshRenderer>().sharedMaterial = mat;
        }
        // Rungs are placed every 0.32 m, starting 0.3 m above the foot.
        for (float y = 0.3f; y < h; y += 0.32f) { // trinn
            var r = GameObject.CreatePrimitive(PrimitiveType.Cube); Destroy(r.GetComponent<Collider>());
            r.transform.SetParent(root, false); r.transform.localPosition = new Vector3(0, y, 0);
            r.transform.localScale = new Vector3(0.5f, 0.04f, 0.05f); r.GetComponent<MeshRenderer>().sharedMaterial = mat;
        }
        return root;
    }
}
