/*
 * Keeps the map's place notes in step with the server and lets the player write new ones. Update
 * starts the Fetch coroutine when logged in and not already fetching, once the refetch time has
 * passed or the player has moved far from the last fetch point. It also ticks every tag. Fetch
 * updates, spawns or removes NoteTag objects in _tags, keyed by server id, so the map matches each
 * successful reply. A writing panel, built on first use, posts a plain note, riddle or time
 * capsule and spawns the new tag at once. A separate panel for sealed capsules toggles following
 * through its own request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Platslappar (gs_notes.php): hämtar lapparna inom 1,5 km och ställer ut dem på
/// sina platser på kartan. Här skrivs också nya lappar, gåtor och tidskapslar.
/// </summary>
public class PlaceNotes : MonoBehaviour
{
    /// <summary>
    /// Update does nothing while this is null. Fetch and Leave read its position to get the
    /// coordinates they send.
    /// </summary>
    public Transform Player;

    /// <summary>Teckengräns för en lapp — uppdateras av servern.</summary>
    public static int MaxChars = 500;

    /// <summary>
    /// One tag per server note id. Every loop over it checks each value for null before use, and
    /// Remove drops the key even when the value is null.
    /// </summary>
    private readonly Dictionary<int, NoteTag> _tags = new Dictionary<int, NoteTag>();
    private Hud _hud;
    /// <summary>
    /// Starts 1e6 units out on x, so the first Update with a nearby player sees a distance over 600
    /// and fetches at once. Reset puts it back to the same value.
    /// </summary>
    private Vector3 _lastFetchPos = new Vector3(1e6f, 0, 0);

    /// <summary>
    /// Set by Create, so the most recent call wins.
    /// </summary>
    public static PlaceNotes Instance { get; private set; }
    // ----------------------------------------------------------------------

    public static PlaceNotes Create(Hud hud, Transform player)
    {
        // The HUD must be set here before ShowLeave or ShowSealed is called, because both read
        // _hud.Canvas.
        var go = new GameObject("PlaceNotes");
        var p = go.AddComponent<PlaceNotes>();
        p._hud = hud;
        p.Player = player;
        Instance = p;
        return p;
    }

    /// <summary>Gåtor visas bara när servern svarar "riddles":1.</summary>
    public static bool RiddlesAllowed;

    /// <summary>
    /// Every request shares the fixed query prefix, with q appended after "&amp;". The POSTs pass
    /// an empty q, so their URL ends in "&amp;" and their parameters travel in the form body.
    /// </summary>
    private static string Api(string q)
    {
        return Net.TelroRix("api/gs_notes.php?caps=riddle&src=hh&" + q);
    }

    /// <summary>
    /// Six fixed decimals in the invariant culture, so the separator is always a point whatever the
    /// device locale. For example, 59.3293 becomes "59.329300".
    /// </summary>
    private static string F(double v)
    {
        return v.ToString("0.000000", CultureInfo.InvariantCulture);
    }

    // ----------------------------------------------------------------------
    // Hämta och placera ut
    // ----------------------------------------------------------------------

    private float _nextFetch;
    /// <summary>
    /// Sent as the integer query value r=1500.
    /// </summary>
    private const float FetchRadius = 1500f;
    /// <summary>
    /// Seconds until the next timed fetch. The wait is counted from the end of each request,
    /// whether it succeeded or not.
    /// </summary>
    private const float Refetch = 60f;
    /// <summary>
    /// Stops overlapping Fetch coroutines. Fetch clears it on both of its exit paths.
    /// </summary>
    private bool _fetching;

    private void Update()
    {
        // Without Frame there is no lat/lon conversion, so fetching and ticking both wait.
        if (Player == null || GameBootstrap.Frame == null)
        {
            return;
        }
        Vector3 me = Player.position;
        // Height is zeroed so only horizontal movement counts, matching _lastFetchPos, which is
        // also stored with y = 0.
        me.y = 0;
        // Example: a fetch that ends at Time.time 100 sets _nextFetch to 160. Walking 601 units
        // from the fetch point at time 130 fetches early.
        if (Session.LoggedIn && !_fetching
            && (Time.time > _nextFetch || (me - _lastFetchPos).magnitude > 600))
        {
            StartCoroutine(Fetch());
        }
        // Read once per frame and passed to every tag.
        float size = PlaceMarker.MapIconSize;
        foreach (NoteTag t in _tags.Values)
        {
            if (t != null)
            {
                t.Tick(size);
            }
        }
    }

    private IEnumerator Fetch()
    {
        _fetching = true;
        // Captured before the request and stored as _lastFetchPos afterwards, so movement during
        // the request is measured from where it started.
        Vector3 pos = Player.position;
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(pos.x, pos.z);
        string url = Api("action=near&r=" + (int)FetchRadius + "&lat=" + F(lat) + "&lon=" + F(lon));
        using (var req = UnityWebRequest.Get(url))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            // Scheduled before the result is checked, so a failed request also waits 60 s unless
            // the player moves 600 units.
            _nextFetch = Time.time + Refetch;
            _lastFetchPos = new Vector3(pos.x, 0, pos.z);
            NearReply reply = null;
            if (req.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    // JsonUtility throws on malformed text. The empty catch leaves reply null,
                    // which then takes the failure path below.
                    reply = JsonUtility.FromJson<NearReply>(req.downloadHandler.text);
                }
                catch { }
            }
            // On any failure the existing tags are left untouched. A warning is logged only for a
            // transport failure, not for a reply with ok other than 1.
            if (reply == null || reply.ok != 1 || reply.notes == null)
            {
                // Servern kan vara borta för tillfället.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[Lappar] " + req.error);
                }
                _fetching = false;
                yield break;
            }
            // A missing or zero maxchars keeps the previous limit. ShowLeave copies MaxChars into
            // the input's character limit.
            if (reply.maxchars > 0)
            {
                MaxChars = reply.maxchars;
            }
            // Becomes false whenever the reply lacks riddles:1. SetRiddle reads it to show or hide
            // the riddle toggle.
            RiddlesAllowed = reply.riddles == 1;

            // Every id in this reply. Tags whose id is absent are removed below, which drops notes
            // that are no longer near.
            var keep = new HashSet<int>();
            foreach (Item it in reply.notes)
            {
                keep.Add(it.id);
                NoteTag tag;
                if (_tags.TryGetValue(it.id, out tag) && tag != null)
                {
                    // Opened is OR-ed, so once true it stays true even if a later reply sends 0.
                    // The other flags are overwritten. Id, Cid, Name, Mine and Ts are not
                    // refreshed for an existing tag.
                    tag.Opened |= it.opened == 1;
                    tag.Fading = it.fading == 1;
                    // Counts as a riddle only when it is unsolved and not the player's own. Spawn
                    // uses the same rule.
                    tag.Riddle = it.kind == "riddle" && it.solved != 1 && it.mine != 1;
                    tag.OpenDate = it.open;
                    tag.Sealed = it.@sealed == 1;
                    tag.Official = it.official == 1;
                    tag.Lit = it.lit;
                    continue;
                }
                // A key whose value is null falls through to here and gets a fresh tag.
                _tags[it.id] = Spawn(it);
            }
            // Ids are collected first because Remove changes _tags, and a Dictionary cannot be
            // modified while it is being enumerated.
            var gone = new List<int>();
            foreach (KeyValuePair<int, NoteTag> kv in _tags)
            {
                if (!keep.Contains(kv.Key))
                {
                    gone.Add(kv.Key);
                }
            }
            foreach (int id in gone)
            {
                Remove(id);
            }
            if (reply.notes.Length > 0)
            {
                Debug.Log("[Lappar] " + reply.notes.Length + " i närheten");
            }
        }
        _fetching = false;
    }

    private NoteTag Spawn(Item it)
    {
        // Server lat/lon become local x and z, and the tag is placed at y = 0.
        var (x, z) = GameBootstrap.Frame.ToLocal(it.lat, it.lon);
        var go = new GameObject("Note " + it.id);
        // Parented under this object, keeping local values, so all tags sit beneath the PlaceNotes
        // object.
        go.transform.SetParent(transform, false);
        var tag = go.AddComponent<NoteTag>();
        tag.Id = it.id;
        tag.Cid = it.cid;
        tag.Name = it.name;
        tag.Mine = it.mine == 1;
        tag.Opened = it.opened == 1;
        tag.Ts = it.ts;
        tag.Fading = it.fading == 1;
        tag.Riddle = it.kind == "riddle" && it.solved != 1 && it.mine != 1;
        tag.OpenDate = it.open;
        tag.Sealed = it.@sealed == 1;
        tag.Official = it.official == 1;
        tag.Lit = it.lit;
        // Official notes with a non-empty sender show the sender instead of the name.
        if (tag.Official && !string.IsNullOrEmpty(it.sender))
        {
            // Officiella lappar visar avsändarens namn.
            tag.Name = it.sender;
        }
        // Place is called only after every field is set.
        tag.Place(new Vector3((float)x, 0f, (float)z));
        return tag;
    }

    /// <summary>Snabbtest utan servern: en lapp nära dig (från "Test"-knappen).</summary>
    public NoteTag SpawnTest(int id, Vector3 world, bool mine, bool opened)
    {
        // Converts to lat/lon because Spawn takes server-style coordinates. Cid 999999 marks a
        // note that is not the player's own. Unless the server also returns this id, the next
        // fetch removes the tag.
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(world.x, world.z);
        var note = new Item
        {
            id = id, cid = mine ? Session.Cid : 999999, name = "Test",
            mine = mine ? 1 : 0, opened = opened ? 1 : 0, lat = lat, lon = lon,
        };
        NoteTag tag = Spawn(note);
        _tags[id] = tag;
        return tag;
    }

    /// <summary>
    /// A missing id is a no-op. An existing one is destroyed and its key dropped, even if the
    /// stored value is null.
    /// </summary>
    public void Remove(int id)
    {
        NoteTag tag;
        if (_tags.TryGetValue(id, out tag) && tag != null)
        {
            Destroy(tag.gameObject);
        }
        _tags.Remove(id);
    }

    /// <summary>Glöm allt och hämta igen.</summary>
    public void Reset()
    {
        // Clears every tag and resets both fetch triggers, so the next Update fetches at once.
        // _fetching is not touched, so a request already in flight still applies its reply
        // afterwards.
        foreach (NoteTag t in _tags.Values)
        {
            if (t != null)
            {
                Destroy(t.gameObject);
            }
        }
        _tags.Clear();
        _nextFetch = 0f;
        _lastFetchPos = new Vector3(1e6f, 0, 0);
    }

    // ----------------------------------------------------------------------
    // Modellerna görs i kod — träkistan med locket som öppnas, och rullen.
    // ----------------------------------------------------------------------

    /// <summary>Bygger kistan av primitiver, med valfri rulle och glöd.</summary>
    /// <param name="lidAngle">Hur mycket locket ska öppnas, i grader.</param>
    public static Transform BuildChest(Transform parent, Vector3 pos, float scale,
                                       float lidAngle, bool scroll, bool glow)
    {
        // Static and free of instance state. pos is in the parent's local space, and scale scales
        // the whole chest evenly.
        var root = new GameObject("Chest").transform;
        root.SetParent(parent, false);
        root.localPosition = pos;
        root.localScale = Vector3.one * scale;

        // New materials are made on every call.
        Material wood = Look.Solid(Palette.Hex("5B3A22"), 0.25f);
        Material dark = Look.Solid(Palette.Hex("3B2414"), 0.2f);
        Material metal = Look.Solid(Palette.Hex("8C7A55"), 0.55f, 0.6f);

        // Kistans kropp och insida.
        Avatar.Prim(PrimitiveType.Cube, root, new Vector3(0, 0.15f, 0), new Vector3(0.5f, 0.3f, 0.32f), wood);
        // A thin dark slab just under the top edge reads as the open interior.
        Avatar.Prim(PrimitiveType.Cube, root, new Vector3(0, 0.29f, 0), new Vector3(0.46f, 0.02f, 0.28f), dark);

        // Beslagen runt kistan.
        foreach (float x in new float[] { -0.17f, 0.17f })
        {
            // Two metal bands at x = ±0.17, slightly larger than the body so they stand out from
            // it.
            Avatar.Prim(PrimitiveType.Cube, root, new Vector3(x, 0.15f, 0), new Vector3(0.04f, 0.31f, 0.33f), metal);
        }

        // Locket sitter bak på gångjärnet och fälls upp.
        var lid = new GameObject("Lid").transform;
        // The lid's pivot sits at the back top edge (y 0.3, z 0.16), so lidAngle rotates it about
        // the hinge. 0 leaves it closed. Its children are offset by -0.16 in z so they rest over
        // the body.
        lid.SetParent(root, false);
        lid.localPosition = new Vector3(0, 0.3f, 0.16f);
        lid.localRotation = Quaternion.Euler(lidAngle, 0, 0);
        Avatar.Prim(PrimitiveType.Cube, lid, new Vector3(0, 0.05f, -0.16f), new Vector3(0.5f, 0.1f, 0.32f), wood);
        // Rotating 90° about z lays the cylinder along x, giving the lid its rounded top.
        Avatar.Prim(PrimitiveType.Cylinder, lid, new Vector3(0, 0.1f, -0.16f), new Vector3(0.32f, 0.25f, 0.32f), wood,
                    new Vector3(0, 0, 90));
        foreach (float x in new float[] { -0.17f, 0.17f })
        {
            Avatar.Prim(PrimitiveType.Cylinder, lid, new Vector3(x, 0.1f, -0.16f), new Vector3(0.335f, 0.022f, 0.335f),
                        metal, new Vector3(0, 0, 90));
        }
        // Låset i fronten.
        Avatar.Prim(PrimitiveType.Cube, lid, new Vector3(0, 0.03f, -0.33f), new Vector3(0.06f, 0.08f, 0.02f), metal);

        // The glow is built only together with the scroll, so glow has no effect when scroll is
        // false.
        if (scroll)
        {
            Material paper = Look.Solid(Palette.Hex("EADBB8"), 0.1f);
            Avatar.Prim(PrimitiveType.Cylinder, root, new Vector3(0, 0.31f, 0), new Vector3(0.07f, 0.17f, 0.07f), paper,
                        new Vector3(0, 0, 90));
            Avatar.Prim(PrimitiveType.Cylinder, root, new Vector3(0, 0.31f, -0.035f), new Vector3(0.05f, 0.008f, 0.05f),
                        Look.Solid(Palette.Hex("8E2B22"), 0.5f), new Vector3(90, 0, 0));
            if (glow)
            {
                Avatar.Prim(PrimitiveType.Sphere, root, new Vector3(0, 0.36f, 0), Vector3.one * 0.09f,
                            Look.Glow(Palette.Hex("F2C46B"), 1.6f));
            }
        }
        // The caller gets the root, so the whole chest can be moved or destroyed as one.
        return root;
    }

    // ----------------------------------------------------------------------
    // Skriv en lapp
    // ----------------------------------------------------------------------

    private RectTransform _leave, _leaveBox, _toggleRow;
    /// <summary>
    /// The y offset just below the header, where SetRiddle starts stacking elements.
    /// </summary>
    private float _leaveTop;
    private InputField _leaveInput;
    private Text _leaveStatus, _leavePh;
    private Button _leaveBtn, _riddleToggle, _capsuleToggle;
    private bool _capsuleOn;
    /// <summary>
    /// Always held within ShiftDate's limits after a shift. ShowLeave resets it to one year ahead.
    /// </summary>
    private DateTime _openDate;

    private RectTransform _dateRow;
    private Text _dateLabel;
    private InputField _rRight, _rWrong1, _rWrong2, _rHint, _rSecret;
    private bool _riddleOn;

    private RectTransform _sealedPanel;
    private Text _sealedTitle, _sealedText;
    private Button _followBtn;
    /// <summary>
    /// _sealedId and _following hold the currently shown capsule's state for Follow and
    /// RefreshFollow.
    /// </summary>
    private int _sealedId;
    private bool _following;

    /// <summary>
    /// Recomputed from the canvas on every read.
    /// </summary>
    private float LeaveW
    {
        get { return Ui.ModalW(_hud.Canvas, 1000); }
    }

    /// <summary>
    /// Public hook so test code can close the panel.
    /// </summary>
    public void TestCloseLeave()
    {
        CloseLeave();
    }

    /// <summary>
    /// False until the panel has been built once.
    /// </summary>
    public bool LeaveOpen
    {
        get { return _leave != null && _leave.gameObject.activeSelf; }
    }

    /// <summary>Skrivpanelen. test: öppnas även utan inloggning.</summary>
    public void ShowLeave(bool test = false)
    {
        // test only skips the login check. Everything else is the same.
        if (!Session.LoggedIn && !test)
        {
            _hud.Toast(S.NoteLogin, 4f);
            return;
        }
        if (_leave == null)
        {
            BuildLeave();
        }
        // Each opening clears all fields and returns to plain-note mode with the open date one
        // year ahead.
        _leaveInput.text = "";
        foreach (InputField f in new[] { _rRight, _rWrong1, _rWrong2, _rHint, _rSecret })
        {
            f.text = "";
        }
        _capsuleOn = false;
        _openDate = DateTime.Today.AddYears(1);
        // Relays out the panel. The status text and colour are then set again, which also clears
        // the red colour left by an earlier error.
        SetRiddle(false);
        _leaveStatus.text = S.NoteLeaveHint + " " + S.NoteFadeHint;
        _leaveStatus.color = Palette.Roslagen2;
        // Replaces the 500 set in BuildLeave with the latest server limit.
        _leaveInput.characterLimit = MaxChars;
        _leaveBtn.interactable = true;
        _leave.gameObject.SetActive(true);
        // Moved to the end of the canvas's children so it draws above them.
        _leave.SetAsLastSibling();
        if (!Tv.Active)   // tangentbordet är TVns egen grej där
        {
            _leaveInput.ActivateInputField();
        }
    }

    /// <summary>
    /// Keyboard navigation runs only while the panel is open. Closing goes through CloseLeave.
    /// </summary>
    private void LateUpdate()
    {
        if (LeaveOpen)
        {
            KeyNav.Handle(_leave, CloseLeave);
        }
    }

    /// <summary>
    /// Runs once, from the first ShowLeave. It creates every element, and the final SetRiddle call
    /// gives them their positions.
    /// </summary>
    private void BuildLeave()
    {
        RectTransform canvas = _hud.Canvas;
        _leave = Ui.Framed(canvas, "NoteLeave");
        // This size is temporary. SetRiddle sets the final width and height.
        Ui.Place(_leave, new Vector2(0.5f, 0.5f), Vector2.zero,
            new Vector2(Mathf.Min(1000, canvas.rect.width - 60), 860));
        _leave.pivot = new Vector2(0.5f, 0.5f);
        Ui.Popup(_leave, CloseLeave, true);

        Text title;
        _leaveTop = Ui.Header(_leave, S.NoteLeaveTitle, LeaveW, out title);
        _leaveStatus = Ui.Label(_leave, "Hint", S.NoteLeaveHint, 28, Palette.Roslagen2,
                                TextAnchor.UpperLeft);
        // Skrivrutan ljus på mörk panel — en mörk ruta på mörk botten syns inte
        // var man ska skriva.
        RectTransform box = Ui.Panel(_leave, "InputBox", Palette.Hex("F6EEDC"));
        Text text = Ui.Label(box, "Text", "", 34, Palette.Roslagen0, TextAnchor.UpperLeft);
        // With rich text off, anything typed that looks like markup is shown as written.
        text.supportRichText = false;
        Ui.Stretch(text.rectTransform, 22);
        Text placeholder = Ui.Label(box, "Ph", S.NotePlaceholder, 34, Palette.Gray3,
                                    TextAnchor.UpperLeft);
        placeholder.fontStyle = FontStyle.Italic;
        Ui.Stretch(placeholder.rectTransform, 22);
        _leaveInput = box.gameObject.AddComponent<InputField>();
        _leaveInput.shouldHideMobileInput = true;
        Ui.StyleInput(_leaveInput);
        _leaveInput.textComponent = text;
        _leaveInput.placeholder = placeholder;
        _leaveInput.lineType = Tv.Lines(InputField.LineType.MultiLineNewline);
        // A starting value only. ShowLeave sets MaxChars before the panel is used.
        _leaveInput.characterLimit = 500;

        // The button launches Leave, which disables the button while the request runs.
        _leaveBtn = Ui.Fit(Ui.Button(_leave, "Leave", S.NoteLeaveButton, Palette.Primary,
                                     delegate { StartCoroutine(Leave()); }, 32, null, false), 20);

        _leaveBox = box;
        _leavePh = placeholder;
        _riddleToggle = Ui.Button(_leave, "RiddleToggle", S.RiddleToggle, Palette.Roslagen2,
                                  delegate { SetRiddle(!_riddleOn); }, 30, null, true);
        const int fieldH = 80;
        // The three answer fields allow 80 characters, the hint 200 and the secret 500.
        _rRight = Field("Right", S.RiddleRightPh, fieldH);
        _rWrong1 = Field("Wrong1", S.RiddleWrongPh, fieldH);
        _rWrong2 = Field("Wrong2", S.RiddleWrongOptPh, fieldH);
        _rHint = Field("Hint", S.RiddleHintPh, 200);
        _rSecret = Field("Secret", S.RiddleSecretPh, 500);

        _capsuleToggle = Ui.Button(_leave, "CapsuleToggle", S.CapsuleToggle, Palette.Roslagen2,
            delegate
            {
                // Flips capsule mode. SetRiddle(false) then turns riddle mode off and relays out
                // the panel. Choosing riddle mode clears capsule mode inside SetRiddle, so the two
                // never stay on together.
                _capsuleOn = !_capsuleOn;
                SetRiddle(false);
            }, 30, null, true);
        _toggleRow = Ui.Row(_leave, new Vector2(0.5f, 1f), 0, LeaveW - 2 * Ui.Pad, Ui.RowH,
            new[] { _riddleToggle, _capsuleToggle });

        _dateRow = new GameObject("DateRow", typeof(RectTransform)).GetComponent<RectTransform>();
        _dateRow.SetParent(_leave, false);
        _dateLabel = Ui.Label(_dateRow, "Date", "", 32, Palette.Roslagen0, TextAnchor.MiddleCenter);
        Ui.Place(_dateLabel.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(420, 80));
        _dateLabel.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        // Four date buttons. The outer ones jump 12 months, the inner ones 1 month. They are
        // anchored to the row's left and right edges, with the inner pair offset 108 units inward.
        foreach (var s in new[]
        {
            new { t = "«", a = new Vector2(0, 0.5f), x = 0f, dir = -12 },
            new { t = "‹", a = new Vector2(0, 0.5f), x = 0 + 108f, dir = -1 },
            new { t = "›", a = new Vector2(1, 0.5f), x = -108f, dir = 1 },
            new { t = "»", a = new Vector2(1, 0.5f), x = 0f, dir = 12 },
        })
        {
            // Copied into a local so each button's delegate captures its own step.
            int dir = s.dir;
            Ui.Place(Ui.Button(_dateRow, "D" + dir, s.t, Palette.Hex("F5EBD4"),
                delegate { ShiftDate(dir); }, 40, Palette.Roslagen0, true).transform as RectTransform, s.a, new Vector2(s.x, 0), new Vector2(96, Ui.RowH));
        }

        SetRiddle(false);
    }

    /// <summary>Bara testning - så vyn kan fotas med tidskapsel-läget öppet.</summary>
    public void TestCapsule()
    {
        ShowLeave(true);
        _capsuleOn = true;
        SetRiddle(false);
    }

    /// <summary>Flyttar öppningsdatumet ett antal månader — minst 31 dagar och
    /// högst 50 år fram.</summary>
    private void ShiftDate(int months)
    {
        // AddMonths keeps the day within the target month, and the result is clamped to [today +
        // 31 days, today + 50 years]. Example: a date one year ahead shifted by -12 lands on today
        // and is raised to today + 31 days. ShiftDate(0) only clamps and refreshes the label.
        DateTime d = _openDate.AddMonths(months);
        DateTime min = DateTime.Today.AddDays(31);
        DateTime max = DateTime.Today.AddYears(50);
        _openDate = d < min ? min : d > max ? max : d;
        // Guards against being called before the date label exists.
        if (_dateLabel != null)
        {
            _dateLabel.text = S.CapsuleDate + " " + _openDate.ToString("yyyy-MM-dd");
        }
    }

    /// <summary>
    /// Builds a single-line input on the same light background as the main box, with an italic
    /// placeholder and its own character limit.
    /// </summary>
    private InputField Field(string name, string placeholder, int limit)
    {
        RectTransform box = Ui.Panel(_leave, name, Palette.Hex("F6EEDC"));
        Text text = Ui.Label(box, "Text", "", 30, Palette.Roslagen0, TextAnchor.MiddleLeft);
        text.supportRichText = false;
        Ui.Stretch(text.rectTransform, 16);
        Text ph = Ui.Label(box, "Ph", placeholder, 30, Palette.Gray3, TextAnchor.MiddleLeft);
        ph.fontStyle = FontStyle.Italic;
        Ui.Stretch(ph.rectTransform, 16);
        InputField input = box.gameObject.AddComponent<InputField>();
        input.shouldHideMobileInput = true;
        Ui.StyleInput(input);
        input.textComponent = text;
        input.placeholder = ph;
        input.characterLimit = limit;
        return input;
    }

    /// <summary>Gåta och tidskapsel utesluter varandra. Lägger om panelen och
    /// visar fälten för det valda läget.</summary>
    private void SetRiddle(bool on)
    {
        // State is stored first because the layout below reads both flags.
        _riddleOn = on;
        if (on)
        {
            _capsuleOn = false;
        }
        RectTransform canvas = _hud.Canvas;
        float W = LeaveW;

        _leavePh.text = on ? S.RiddleQuestionPh : S.NotePlaceholder;
        _leaveStatus.text = on ? S.RiddleLeaveHint : S.NoteLeaveHint + " " + S.NoteFadeHint;
        // s.Y is read further down as the running vertical offset, and s.Height as the panel's
        // final height.
        UiStack s = new UiStack(_leave, W, _leaveTop);
        s.Text(_leaveStatus, 0f, 16f);
        float inner = s.W;

        // Allt under skrivrutan räknas ihop så att rutan får den höjd som blir över.
        float toggleH = s.Y + Ui.RowH + 16
            + (on ? 3 * (Ui.RowH + 12) : _capsuleOn ? Ui.RowH + 16 : 0)
            + Ui.BtnH + 16 + Ui.Pad;
        // Example: a canvas 1080 high with toggleH 500 gives 1080 - 80 - 500 = 500. That is
        // clamped to 400 for a note, or 200 in riddle mode. It never goes below 160.
        float boxH = Mathf.Clamp(canvas.rect.height - 80 - toggleH, 160,
                                 on ? 200 : 400);
        s.Add(_leaveBox, boxH, 16f, -1f);
        // The riddle toggle shows only when the last fetch allowed riddles.
        _riddleToggle.gameObject.SetActive(RiddlesAllowed);
        Ui.SetText(_riddleToggle, (on ? "✓ " : "") + S.RiddleToggle);
        Ui.SetText(_capsuleToggle, (_capsuleOn ? "✓ " : "") + S.CapsuleToggle);
        s.Add(_toggleRow, Ui.RowH, 16f, -1f);
        // The date row shows only in capsule mode with riddle mode off, and takes stack space only
        // then.
        _dateRow.gameObject.SetActive(_capsuleOn && !on);
        if (_capsuleOn && !_riddleOn)
        {
            s.Add(_dateRow, Ui.RowH, 16f, -1f);
        }
        // The label's width leaves room for the four 96-wide date buttons plus gaps. For example,
        // inner 900 gives 900 - 408 - 24 = 468.
        Ui.Place(_dateLabel.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero,
                 new Vector2(inner - 2 * 204 - 24, Ui.RowH));
        _dateLabel.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        Ui.Fit(_dateLabel, 20);
        // Refreshes the date label text and keeps the date within range.
        ShiftDate(0);

        // The four riddle fields form two columns and two rows: i % 2 picks the column and i / 2
        // the row. Example: inner 916 gives half = 450, with column centres at ±233.
        float half = (inner - 16) / 2;
        float rh = Ui.RowH;
        InputField[] list = { _rRight, _rWrong1, _rWrong2, _rHint };
        for (int i = 0; i < list.Length; i++)
        {
            Ui.Place(list[i].transform as RectTransform, new Vector2(0.5f, 1),
                new Vector2(i % 2 == 0 ? -(half + 16) / 2 : (half + 16) / 2,
                            -(s.Y + (i / 2) * (rh + 12))),
                new Vector2(half, rh));
            list[i].gameObject.SetActive(on);
        }
        // The secret field fills the full width as the third row.
        Ui.Place(_rSecret.transform as RectTransform, new Vector2(0.5f, 1),
            new Vector2(0, -(s.Y + 2 * (rh + 12))), new Vector2(inner, rh));
        _rSecret.gameObject.SetActive(on);
        if (on)
        {
            // Reserves the three field rows, dropping the last 12-unit gap and adding the usual
            // 16.
            s.Space(3 * (rh + 12) - 12 + 16);
        }

        s.Space(8);
        s.Add(_leaveBtn.transform as RectTransform, Ui.BtnH, 16f, -1f);
        // The panel's final size comes from the stacked height.
        Ui.Place(_leave, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(W, s.Height));
        _leave.pivot = new Vector2(0.5f, 0.5f);
    }

    /// <summary>En förseglad tidskapsel: visar när den öppnas och låter en följa den.</summary>
    public void ShowSealed(int id, string open, string sealedTs, string name, bool following)
    {
        // Built once on first use and reused afterwards.
        if (_sealedPanel == null)
        {
            RectTransform canvas = _hud.Canvas;
            _sealedPanel = Ui.Framed(canvas, "CapsuleSealed");
            Ui.Place(_sealedPanel, new Vector2(0.5f, 0.5f), Vector2.zero,
                     new Vector2(Mathf.Min(900, canvas.rect.width - 60), 600));
            _sealedPanel.pivot = new Vector2(0.5f, 0.5f);
            // Closing the popup only hides the panel.
            Ui.Popup(_sealedPanel, delegate { _sealedPanel.gameObject.SetActive(false); }, true);
            _sealedTitle = Ui.Label(_sealedPanel, "Title", "", 40, Palette.Roslagen0, TextAnchor.UpperLeft);
            _sealedTitle.fontStyle = FontStyle.Bold;
            Ui.Place(_sealedTitle.rectTransform, new Vector2(0, 1), new Vector2(50, -44),
                     new Vector2(720, 110));
            _sealedText = Ui.Label(_sealedPanel, "Text", "", 32, Palette.Roslagen2, TextAnchor.UpperLeft);
            Ui.Place(_sealedText.rectTransform, new Vector2(0, 1), new Vector2(50, -170),
                     new Vector2(800, 200));
            _followBtn = Ui.Button(_sealedPanel, "Follow", S.CapsuleFollow, Palette.Primary,
                                   delegate { StartCoroutine(Follow()); }, 34, null, false);
            Ui.Place(_followBtn.transform as RectTransform, new Vector2(0.5f, 0), new Vector2(0, 50),
                     new Vector2(760, 110));
        }
        // Stored for Follow, which posts this id, and for RefreshFollow's label.
        _sealedId = id;
        _following = following;
        _sealedTitle.text = string.Format(S.CapsuleSealed, sealedTs, open);
        _sealedText.text = string.Format(S.CapsuleNotYet, open)
                         + (string.IsNullOrEmpty(name) ? "" : "\n" + string.Format(S.NoteFrom, name));
        RefreshFollow();
        _sealedPanel.gameObject.SetActive(true);
        _sealedPanel.SetAsLastSibling();
    }

    private void RefreshFollow()
    {
        Ui.SetText(_followBtn, _following ? "✓ " + S.CapsuleFollowing : S.CapsuleFollow);
    }

    /// <summary>Börjar eller slutar följa den förseglade kapseln.</summary>
    private IEnumerator Follow()
    {
        // Posts a toggle: off=1 is added when already following. The new state comes from the
        // reply's following field, not from flipping the local flag.
        var form = new WWWForm();
        form.AddField("action", "follow");
        form.AddField("id", _sealedId);
        if (_following)
        {
            form.AddField("off", "1");
        }
        FollowReply reply = null;
        using (var req = UnityWebRequest.Post(Api(""), form))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            // The body is parsed whatever the request result. Text that does not parse leaves
            // reply null and shows the failure toast.
            try
            {
                reply = JsonUtility.FromJson<FollowReply>(req.downloadHandler.text);
            }
            catch { }
        }
        if (reply == null || reply.ok != 1)
        {
            _hud.Toast(reply != null && reply.error == "login" ? S.NoteLogin : S.NoteFailed, 3f);
            yield break;
        }
        _following = reply.following == 1;
        RefreshFollow();
    }

    private void CloseLeave()
    {
        if (_leave != null)
        {
            _leave.gameObject.SetActive(false);
        }
    }

    private IEnumerator Leave()
    {
        // Trimmed first, so a note of only whitespace counts as empty.
        string text = (_leaveInput.text ?? "").Trim();
        if (text.Length == 0)
        {
            _leaveStatus.text = S.NoteEmpty;
            _leaveStatus.color = Palette.Coral;
            yield break;
        }
        // Disabled to stop a second submit while the request runs. Every later exit enables it
        // again.
        _leaveBtn.interactable = false;
        // The note is placed where the player stands at send time.
        Vector3 pos = Player.position;
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(pos.x, pos.z);
        var form = new WWWForm();
        form.AddField("action", "leave");
        form.AddField("lat", F(lat));
        form.AddField("lon", F(lon));
        form.AddField("text", text);
        form.AddField("src", "hh");
        // A riddle needs the right answer and at least one wrong one. choice0 is always the right
        // answer, and wrongs follow in order, so a lone Wrong2 is sent as choice1.
        if (_riddleOn)
        {
            string right = (_rRight.text ?? "").Trim();
            var wrongs = new List<string>();
            foreach (InputField f in new[] { _rWrong1, _rWrong2 })
            {
                string w = (f.text ?? "").Trim();
                if (w.Length > 0)
                {
                    wrongs.Add(w);
                }
            }
            if (right.Length == 0 || wrongs.Count == 0)
            {
                _leaveStatus.text = S.RiddleFillIn;
                _leaveStatus.color = Palette.Coral;
                _leaveBtn.interactable = true;
                yield break;
            }
            form.AddField("kind", "riddle");
            form.AddField("choice0", right);
            for (int i = 0; i < wrongs.Count; i++)
            {
                form.AddField("choice" + (i + 1), wrongs[i]);
            }
            form.AddField("hint", (_rHint.text ?? "").Trim());
            form.AddField("secret", (_rSecret.text ?? "").Trim());
        }
        // The date is sent only for a capsule that is not a riddle, matching the exclusivity
        // SetRiddle keeps.
        if (_capsuleOn && !_riddleOn)
        {
            form.AddField("kind", "capsule");
            form.AddField("open", _openDate.ToString("yyyy-MM-dd"));
        }
        LeaveReply reply = null;
        using (var req = UnityWebRequest.Post(Api(""), form))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            try
            {
                reply = JsonUtility.FromJson<LeaveReply>(req.downloadHandler.text);
            }
            catch { }
        }
        _leaveBtn.interactable = true;
        // Also fails when the id is not positive. Each known error code gets its own message, and
        // anything else shows NoteFailed.
        if (reply == null || reply.ok != 1 || reply.id <= 0)
        {
            _leaveStatus.text = reply != null && reply.error == "wait"
                ? S.NoteWait
                : reply != null && reply.error == "login" ? S.NoteLogin
                : reply != null && reply.error == "riddle" ? S.RiddleFillIn
                : reply != null && reply.error == "level" ? string.Format(S.CapsuleLevel, reply.level)
                : reply != null && reply.error == "quota" ? string.Format(S.CapsuleQuota, reply.next)
                : S.NoteFailed;
            _leaveStatus.color = Palette.Coral;
            yield break;
        }
        // The panel closes only on success. On failure it stays open with the text kept for
        // another try.
        CloseLeave();
        Debug.Log("[Lappar] lämnade lapp " + reply.id);
        // Syns direkt, utan att vänta på nästa hämtning.
        var item = new Item
        {
            id = reply.id, cid = Session.Cid, name = Session.Name, mine = 1, opened = 0,
            ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), lat = lat, lon = lon,
        };
        // A local capsule is marked sealed with its open date. A plain note keeps kind null.
        if (_capsuleOn && !_riddleOn)
        {
            item.kind = "capsule";
            item.open = _openDate.ToString("yyyy-MM-dd");
            item.@sealed = 1;
        }
        // Destroys any tag already stored under this id, such as a test note, before the new one
        // takes its place.
        Remove(reply.id);
        _tags[reply.id] = Spawn(item);
        _hud.Toast(S.NoteLeft, 5f);
    }

    // Serverns svar, läses med JsonUtility.
    // ----------------------------------------------------------------------

    [Serializable]
    private class NearReply
    {
        /// <summary>
        /// Fields missing from the JSON stay 0 or null, which the code treats as off or failure.
        /// </summary>
        public int ok;
        public int maxchars;
        public int riddles;
        public Item[] notes;
    }

    [Serializable]
    public class Item
    {
        public int id;
        public int cid;
        public int mine;
        public int opened;
        public int thanks;
        public int fading;
        public int solved;
        /// <summary>
        /// Its initial value is -1.
        /// </summary>
        public int days = -1;
        public string name;
        public string ts;
        public string kind;
        public string open;
        /// <summary>Avsändarnamnet som visas på officiella lappar.</summary>
        public string sender;
        public string logo;
        /// <summary>
        /// The @ prefix lets the keyword serve as a field name, so it maps the JSON key "sealed".
        /// </summary>
        public int @sealed;
        public int official;
        public int lit;
        /// <summary>
        /// Double precision, passed straight to Frame.ToLocal in Spawn.
        /// </summary>
        public double lat;
        public double lon;
    }

    [Serializable]
    private class LeaveReply
    {
        public int ok;
        /// <summary>
        /// Must be positive for Leave to count the note as left.
        /// </summary>
        public int id;
        public int limit;
        public int level;
        public string error;
        /// <summary>
        /// Inserted into the quota message when error is "quota".
        /// </summary>
        public string next;
    }

    [Serializable]
    private class FollowReply
    {
        public int ok;
        public string error;
        public int following;
    }
}
