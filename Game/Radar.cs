/*
 * Draws a heading-up radar disc on the HUD canvas and keeps it filled with nearby figures. Every
 * half second Update rebuilds the entry list from person and creature markers plus Wisps
 * positions. It converts positions to latitude and longitude through GameBootstrap.Frame and lets
 * FigureRadar.Scan choose up to MaxBlips within range. The nearest result sets the label and the
 * click target. Every frame, the last results are re-placed against the current camera yaw,
 * pulsed, and the sweep turns.
 */
using System.Collections.Generic;
using TelroRix.Shared;
using TelroRix.Shared.Game;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Radar vid minikartan: personer och fantasivarelser i närheten.
/// Redan hittade tonas ut. Klick på skivan går till den närmaste. Beräkningen ligger i
/// <see cref="TelroRix.Shared.Game.FigureRadar"/>.
/// </summary>
public class Radar : MonoBehaviour
{
    public static Radar Instance { get; private set; }
    /// <summary>
    /// Caps both the pooled blip images made in Build and the count asked of Scan, so every result
    /// has an image.
    /// </summary>
    private const int MaxBlips = 12;
    private struct Entry { public Vector3 World; public TelroRix.Shared.Game.PlaceKind Kind; public bool Seen; }

    private RectTransform _root, _disc, _sweep, _pill;
    private Text _label;
    /// <summary>
    /// World position of the nearest figure from the last scan. Null makes GoNearest do nothing.
    /// </summary>
    private Vector3? _target;
    private readonly List<RectTransform> _blips = new List<RectTransform>();
    private readonly List<Image> _blipImg = new List<Image>();
    private readonly List<Entry> _entries = new List<Entry>();
    /// <summary>
    /// Last scan's results, redrawn every frame until the next scan.
    /// </summary>
    private List<FigureRadar.Blip> _scan = new List<FigureRadar.Blip>();
    private float _nextScan;
    private Transform _player;

    public static Radar Create(Hud hud, Transform player)
    {
        var r = new GameObject("Radar").AddComponent<Radar>();
        Instance = r;
        r._player = player;
        r.Build(hud.Canvas);
        return r;
    }

    /// <summary>
    /// Disc diameter in canvas units. Build and the blip radius in Update both read it.
    /// </summary>
    private float Size => Dock.Mobile ? 250 : 300;

    private void Build(RectTransform canvas)
    {
        float s = Size;

        _root = new GameObject("RadarPanel", typeof(RectTransform)).GetComponent<RectTransform>();
        _root.SetParent(canvas, false);
        float x = Dock.Mobile ? 40 : 24;
        float y = Dock.Mobile ? Dock.TopY : -160;
        // Anchored top-left. The height is the disc plus 70, room for the 58-high label pill at
        // the bottom.
        Ui.Place(_root, new Vector2(0, 1), new Vector2(x, y), new Vector2(s, s + 70));

        // Skivan sitter överst i panelen (pivot övre mitten).
        _disc = Ui.Circle(_root, "Disc", s, new Color(Ui.FrameColor.r, Ui.FrameColor.g, Ui.FrameColor.b, 0.88f));
        _disc.anchorMin = _disc.anchorMax = new Vector2(0.5f, 1);
        _disc.pivot = new Vector2(0.5f, 1);
        _disc.anchoredPosition = Vector2.zero;
        // Ett klick på skivan tar spelaren till närmaste figur.
        var discBtn = _disc.gameObject.AddComponent<Button>();
        // The disc image must accept raycasts for the button to get clicks. The overlays below
        // turn raycasts off so they don't block it.
        _disc.GetComponent<Image>().raycastTarget = true;
        discBtn.transition = Selectable.Transition.None;
        discBtn.onClick.AddListener(GoNearest);

        // Avståndsringar och en svepvisare.
        foreach (float frac in new[] { 0.667f, 0.333f })
        {
            // Rings at two thirds and one third of the disc diameter.
            var ring = Ui.Circle(_disc, "Ring", s * frac, new Color(1, 1, 1, 0.07f));
            ring.anchorMin = ring.anchorMax = new Vector2(0.5f, 0.5f);
            ring.anchoredPosition = Vector2.zero;
        }
        _sweep = Ui.Panel(_disc, "Sweep", new Color(1, 1, 1, 0.22f));
        _sweep.GetComponent<Image>().raycastTarget = false;
        _sweep.anchorMin = _sweep.anchorMax = new Vector2(0.5f, 0.5f);
        // The bottom-edge pivot makes rotation swing the sweep around the disc centre. At 0.48 of
        // the size it stops just inside the rim.
        _sweep.pivot = new Vector2(0.5f, 0f);
        _sweep.sizeDelta = new Vector2(4, s * 0.48f);
        _sweep.anchoredPosition = Vector2.zero;

        // A tick at the top edge marks the facing direction, since blips are drawn relative to
        // heading.
        var fwd = Ui.Panel(_disc, "Forward", new Color(1, 1, 1, 0.6f), false);
        fwd.GetComponent<Image>().raycastTarget = false;
        fwd.anchorMin = fwd.anchorMax = new Vector2(0.5f, 1f);
        fwd.pivot = new Vector2(0.5f, 1f);
        fwd.sizeDelta = new Vector2(6, 18);
        fwd.anchoredPosition = new Vector2(0, -6);

        // Spelaren i mitten.
        var dot = Ui.Circle(_disc, "Me", 18, Ui.Paper);
        dot.anchorMin = dot.anchorMax = new Vector2(0.5f, 0.5f); dot.anchoredPosition = Vector2.zero;

        // Every blip image is made once and hidden. Update then toggles and moves them instead of
        // creating objects.
        for (int i = 0; i < MaxBlips; i++)
        {
            var b = Ui.Circle(_disc, "Blip", 26, Color.white);
            b.anchorMin = b.anchorMax = new Vector2(0.5f, 0.5f);
            b.gameObject.SetActive(false);
            _blips.Add(b);
            _blipImg.Add(b.GetComponent<Image>());
        }

        _pill = Ui.Panel(_root, "Nearest", Ui.Paper, true);
        _pill.GetComponent<Image>().raycastTarget = false;
        _pill.anchorMin = _pill.anchorMax = new Vector2(0.5f, 0);
        _pill.pivot = new Vector2(0.5f, 0);
        _pill.anchoredPosition = Vector2.zero;
        _pill.sizeDelta = new Vector2(s, 58);
        _label = Ui.Label(_pill, "Text", "", 28, Ui.Ink, TextAnchor.MiddleCenter);
        _label.fontStyle = FontStyle.Bold;
        _label.horizontalOverflow = HorizontalWrapMode.Wrap;
        _label.verticalOverflow = VerticalWrapMode.Truncate;
        // Best fit shrinks long labels from 28 down to 20 before truncating.
        _label.resizeTextForBestFit = true;
        _label.resizeTextMinSize = 20;
        _label.resizeTextMaxSize = 28;
        Ui.Stretch(_label.rectTransform, 12);
    }

    private void Collect()
    {
        // Only Person and Creature markers enter the list. Seen marks discovered places, and Wisps
        // positions always count as unseen creatures.
        _entries.Clear();

        var pm = GameBootstrap.Instance != null ? GameBootstrap.Instance.Places : null;
        if (pm != null)
            foreach (var m in pm.Markers)
            {
                if (m == null) continue;
                if (m.Kind != TelroRix.Shared.Game.PlaceKind.Person && m.Kind != TelroRix.Shared.Game.PlaceKind.Creature) continue;
                _entries.Add(new Entry { World = m.transform.position, Kind = m.Kind, Seen = m.Place != null && PlaceManager.IsDiscovered(m.Place) });
            }

        // Fantasivarelserna ska också synas på radarn.
        if (Wisps.Instance != null)
            foreach (var p in Wisps.Instance.Positions)
                _entries.Add(new Entry { World = p, Kind = TelroRix.Shared.Game.PlaceKind.Creature, Seen = false });
    }

    private void Update()
    {
        var gb = GameBootstrap.Instance;
        var map = gb != null ? gb.Map : null;
        // Hidden unless the player, the frame and the small map are present and the map image is
        // active. A big map hides it.
        bool show = _player != null && GameBootstrap.Frame != null
                    && map != null && map.Visible && !map.IsBig
                    && map.ImageRect != null && map.ImageRect.gameObject.activeInHierarchy;
        if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
        if (!show) return;

        // Camera yaw drives the heading-up view, falling back to player yaw when there is no main
        // camera.
        float heading = Camera.main != null ? Camera.main.transform.eulerAngles.y : _player.eulerAngles.y;

        // Scans run every 0.5 s of scaled time, while the drawing below runs every frame on
        // unscaled time.
        if (Time.time >= _nextScan)
        {
            _nextScan = Time.time + 0.5f;
            Collect();
            TelroRix.Shared.Geo.LocalFrame frame = GameBootstrap.Frame;
            var (lat, lon) = frame.ToLatLon(_player.position.x, _player.position.z);
            // Range comes from the HH_RadarMeters rule, with 400 passed as the fallback.
            double range = HhRules.Int("HH_RadarMeters", 400);
            _scan = FigureRadar.Scan(_entries, e => frame.ToLatLon(e.World.x, e.World.z),
                e => e.Kind, e => e.Seen, lat, lon, heading, range, MaxBlips);
            var near = FigureRadar.Nearest(_scan);
            if (near != null)
            {
                // Scan hands back each chosen entry as Item, so the cast recovers its world
                // position for GoNearest.
                var e = (Entry)near.Value.Item;
                _target = e.World;
                _label.text = (near.Value.Kind == TelroRix.Shared.Game.PlaceKind.Person ? S.KindPerson : S.KindCreature) + " · " +
                              Mathf.RoundToInt((float)near.Value.Meters) + " m";
            }
            else _target = null;
            // The pill shows only while there is a nearest figure.
            if (_pill.gameObject.activeSelf != near.HasValue) _pill.gameObject.SetActive(near.HasValue);
        }

        // Radius is the blip's offset length times 44% of the size. On a 300 disc that is 132, so
        // a length of 1 sits inside the 150 rim.
        float dist = Size * 0.44f;
        float now = Time.unscaledTime;
        for (int i = 0; i < _blips.Count; i++)
        {
            bool used = i < _scan.Count;
            if (_blips[i].gameObject.activeSelf != used) _blips[i].gameObject.SetActive(used);
            if (!used) continue;
            var s = _scan[i];
            // Relative bearing: heading 90 and bearing 180 give 90 degrees, so sin places the blip
            // right. A bearing equal to the heading gives 0, and cos places it straight up.
            float ang = Mathf.DeltaAngle(heading, (float)s.Bearing) * Mathf.Deg2Rad;
            float r = Mathf.Sqrt(s.X * s.X + s.Y * s.Y) * dist;
            _blips[i].anchoredPosition = new Vector2(Mathf.Sin(ang) * r, Mathf.Cos(ang) * r);

            Color c = s.Kind == TelroRix.Shared.Game.PlaceKind.Person ? Palette.Hex("E3C35A") : Palette.EpicLight;
            // Figures within 60 meters pulse harder and faster. Adding i to the phase keeps the
            // blips out of step.
            bool near = s.Meters <= 60;
            // Ohittade prickar pulserar, snabbare när de är nära; hittade tonas ut.
            float pulse = s.Seen ? 1f : 1f + (near ? 0.35f : 0.15f) * Mathf.Sin(now * (near ? 9f : 4f) + i);
            // Unseen blips are 28 times the pulse, so near ones swing between about 18 and 38.
            // Seen ones stay at 16 with half alpha.
            _blips[i].sizeDelta = Vector2.one * (s.Seen ? 16 : 28) * pulse;
            _blipImg[i].color = s.Seen ? new Color(c.r, c.g, c.b, 0.5f) : c;
        }

        // Turns at 120 degrees per second, one turn every 3 seconds. The negative angle makes it
        // turn clockwise.
        _sweep.localRotation = Quaternion.Euler(0, 0, -((now * 120f) % 360f));
    }

    /// <summary>
    /// Uses the target from the last scan, so it can be up to half a second old. Without a target
    /// or Places, a click does nothing.
    /// </summary>
    private void GoNearest()
    {
        var pm = GameBootstrap.Instance != null ? GameBootstrap.Instance.Places : null;
        if (_target.HasValue && pm != null) pm.GoTo(_target.Value, false);
    }
}
