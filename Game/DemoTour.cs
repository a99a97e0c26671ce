/*
 * Scripts a fixed camera and player tour as a coroutine and saves each rendered frame as a JPG in
 * the folder given after -hhdemo, for a promotional video. Requested reads that folder into the
 * static _dir, so it must be read before Start runs. Start drives the scenes: it moves the player,
 * fires HUD and map calls, and shows captions and titles on an overlay built by BuildOverlay. A
 * second coroutine, Capture, runs alongside it and writes one image per frame while _rec is true.
 * Start clears _rec during loading and image waits so they stay out of the footage, and writes
 * done.txt before quitting.
 */
using System.Collections;
using System.IO;
using TelroRix.Shared.Game;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Film-tur för reklamvideon: när GameBootstrap startas med -hhdemo körs den här turen i stället
/// för vanlig uppstart.
/// Varje bildruta fångas som JPG i mappen som anges i kommandoraden.
/// </summary>
public class DemoTour : MonoBehaviour
{
    public GameBootstrap Boot;
    /// <summary>
    /// Set only by Requested and used as the output folder by Start, Capture and the final done.txt
    /// write.
    /// </summary>
    static string _dir;
    /// <summary>
    /// Gates Capture, which writes nothing while this is false.
    /// </summary>
    bool _rec;
    /// <summary>
    /// Counts written frames, names each file and ends up as the content of done.txt.
    /// </summary>
    int _frame;

    RectTransform _captionBox, _title;
    Text _caption, _titleText, _subText;

    /// <summary>True om kommandoraden ber om inspelning.</summary>
    public static bool Requested
    {
        get
        {
            var a = System.Environment.GetCommandLineArgs();
            // Stops one short of the end so a[i + 1] always exists; a trailing -hhdemo with no
            // folder after it returns false.
            for (int i = 0; i < a.Length - 1; i++)
                if (a[i] == "-hhdemo") { _dir = a[i + 1]; return true; }
            return false;
        }
    }

    IEnumerator Start()
    {
        Directory.CreateDirectory(_dir);
        GameState.DemoSetup(1490, 1);
        BuildOverlay();
        StartCoroutine(Capture());

        while (Boot.World.TilesReady < 4 || Boot.Places.Loading) yield return null;
        Boot.OpenTravelMap();
        while (!Boot.TravelMap.Ready) yield return null;
        Boot.TravelMap.Close();
        Boot.Hud.SetStatus(GameState.Xp, GameState.DiscoveredCount, GameState.ClaimedCount);
        yield return new WaitForSecondsRealtime(3f);
        // Game time now advances by exactly 1/30 s per rendered frame however long encoding takes,
        // so every WaitForSeconds and Orbit below maps to a fixed frame count.
        Time.captureFramerate = 30;

        Boot.Cam.Pitch = 22; Boot.Cam.Distance = 16;
        _rec = true;

        // Öppning
        ShowTitle("TelroRix · Heritage Hunter", "Första versionen – upptäck kulturarvet i 3D");
        // At 30 frames per second this is 105 frames and 63 degrees of yaw.
        yield return Orbit(3.5f, 18f);
        HideTitle();
        Caption("Gå i en historisk 3D-värld byggd från den riktiga kartan");
        Boot.Cam.Pitch = 20; Boot.Cam.Distance = 10; Boot.Cam.Yaw = 0;
        Boot.Player.ScriptedInput = new Vector2(0, 1f);
        yield return new WaitForSeconds(3.5f);
        Boot.Player.ScriptedInput = new Vector2(0.4f, 1f);
        yield return new WaitForSeconds(1f);
        Boot.Player.ScriptedInput = Vector2.zero;

        // Ett riktigt kulturarv: gå fram och öppna platsens kort
        var m = Boot.Places.NearestMarker(Boot.Player.transform.position, false);
        if (m != null)
        {
            Caption("Platser från TelroRix blir 3D-objekt – gå fram och upptäck");
            Approach(m.transform.position, 13);
            yield return new WaitForSeconds(0.3f);
            Boot.Player.ScriptedInput = new Vector2(0, 0.6f);
            yield return new WaitForSeconds(1.6f);
            Boot.Player.ScriptedInput = Vector2.zero;
            yield return new WaitForSeconds(0.6f);
            // Klicka på platsen (som i mobilen)
            var sp = Camera.main.WorldToScreenPoint(m.transform.position + Vector3.up * 1.5f);
            // Simulates a screen tap at the point 1.5 units above the marker, projected through
            // the main camera.
            WorldTap.Raise(new Vector2(sp.x, sp.y));
            // Recording pauses while the card image loads, so the wait does not appear in the
            // video.
            yield return WaitForCardImage(4f);
            yield return new WaitForSeconds(2.2f);
            Caption("Erövra platsen med ett quiz – och gå upp i nivå");
            Boot.Hud.OnClaim?.Invoke();
            yield return new WaitForSeconds(2.2f);
            Boot.Hud.OnAnswer?.Invoke(Boot.Places.QuizCorrectIndex);
            yield return new WaitForSeconds(2.4f);
            Boot.Cam.Distance = 9; Boot.Cam.Pitch = 18;
            yield return Orbit(3f, 25f);
        }

        // Kartan i appens stil
        Caption("Översiktskarta i TelroRix-appens stil");
        Boot.Map.ToggleBig();
        yield return new WaitForSeconds(1.2f);
        for (int i = 0; i < 4; i++) { Boot.Map.Zoom(1.35f); yield return new WaitForSeconds(0.6f); }
        yield return new WaitForSeconds(1f);
        Boot.Map.ToggleBig();
        Boot.Map.Zoom(0.3f);

        // Nivåerna i appens stil
        Caption("Nivåer som i appen: hattbandet och vandringsstaven blir finare");
        var row = new GameObject("LevelRow").transform;
        var fwd = Boot.Player.transform.forward;
        var right = Boot.Player.transform.right;
        var center = Boot.Player.transform.position + fwd * 7f;
        Boot.Player.transform.GetChild(0).gameObject.SetActive(false);
        for (int i = 0; i < 5; i++)
        {
            var slot = new GameObject("L" + i).transform; slot.SetParent(row, false);
            slot.position = center + right * (i - 3) * 1.3f; slot.rotation = Quaternion.LookRotation(-fwd);
            // Each slot gets Avatar.Build with its index 0 to 4, placed 1.3 units apart along the
            // player's right and turned to face back toward the player.
            Avatar.Build(slot, i);
        }
        var mid = new GameObject("Mid").transform; mid.position = center + Vector3.down * 0.4f;
        // The camera turns from the player to the row's midpoint and its yaw is set 20 degrees
        // left of the player's facing.
        Boot.Cam.Target = mid; Boot.Cam.Yaw = Quaternion.LookRotation(fwd).eulerAngles.y - 20; Boot.Cam.Pitch = 10; Boot.Cam.Distance = 9;
        yield return Orbit(4f, 10f);
        Destroy(row.gameObject); Destroy(mid.gameObject);
        Boot.Player.transform.GetChild(0).gameObject.SetActive(true);
        Boot.Cam.Target = Boot.Player.transform;

        // Res ut: station eller hamn, ny värld, riktiga platser
        var hub = HubMarker.Nearest(Boot.Player.transform.position, out _);
        if (hub != null)
        {
            Caption("Res från stationer och hamnar – " + hub.Hub.Name);
            Approach(hub.transform.position, 8);
            Boot.Cam.Pitch = 16; Boot.Cam.Distance = 10;
            yield return new WaitForSeconds(2.2f);
            // Resekartan över Europa
            Boot.OnTravelButton();
            yield return new WaitForSeconds(1.5f);
            Caption("Resekarta över Europa – fler städer låses upp med nivån");
            Boot.TravelMap.SelectById("kobenhavn");
            yield return new WaitForSeconds(3f);
            // Travel runs as its own coroutine so the tour can hide the caption and keep counting
            // while it starts.
            StartCoroutine(Boot.TravelTo(Travel.Find("kobenhavn")));
            HideCaption();
            yield return new WaitForSeconds(2.4f);
            _rec = false;
            while (Boot.World.TilesReady < 4 || Boot.Places.Loading || !Boot.Player.enabled) yield return null;
            yield return new WaitForSeconds(2f);
            _rec = true;
            Caption("Köpenhamn – platser från Wikipedia i hela Europa");
            Boot.Cam.Pitch = 24; Boot.Cam.Distance = 15;
            yield return Orbit(3f, 20f);
            var pm = Boot.Places.NearestMarker(Boot.Player.transform.position, false);
            if (pm != null)
            {
                Approach(pm.transform.position, 9);
                yield return new WaitForSeconds(1.5f);
                Boot.Places.Interact(pm);
                yield return WaitForCardImage(4f);
                yield return new WaitForSeconds(2.5f);
                Boot.Hud.CloseCard();
            }
        }

        // Avslut
        HideCaption();
        ShowTitle("Heritage Hunter", "Ett spel från TelroRix – första versionen, november 2026");
        yield return Orbit(3f, 12f);
        _rec = false;
        yield return null;                   // sista bildrutan hinner skrivas ut
        File.WriteAllText(Path.Combine(_dir, "done.txt"), _frame.ToString());
        Application.Quit();
    }

    // ── Kameravinklar ─────────────────────────────────────────

    void Approach(Vector3 target, float distance)
    {
        // Flat direction from the target toward the player, used as the first candidate for where
        // to stand.
        var dir = Boot.Player.transform.position - target; dir.y = 0;
        // Guards against normalizing a near-zero vector when the player is already on the target.
        dir = dir.sqrMagnitude < 0.01f ? Vector3.back : dir.normalized;
        float baseAng = Mathf.Atan2(dir.z, dir.x);
        for (int i = 0; i < 24; i++)
        {
            // Tries angles fanning out alternately from baseAng in 15-degree steps: i=0 gives +0,
            // i=1 gives -15, i=2 gives +15, i=3 gives -30, up to i=23 giving -180 degrees.
            float ang = baseAng + ((i % 2 == 0) ? 1 : -1) * ((i + 1) / 2) * Mathf.PI / 12f;
            var d = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            // A candidate needs open ground that is not water at the standing point and at a point
            // 9 units further out, and no collider on the line at height 1.6 to the target; if all
            // 24 fail, the original direction is kept.
            if (Free(target + d * distance) && Free(target + d * (distance + 9))
                && !Physics.Linecast(target + d * distance + Vector3.up * 1.6f, target + Vector3.up * 1.6f, ~0, QueryTriggerInteraction.Ignore))
            { dir = d; break; }
        }
        var cc = Boot.Player.GetComponent<CharacterController>();
        // An enabled CharacterController can override a direct transform move, so it is switched
        // off around the teleport.
        cc.enabled = false;
        Boot.Player.transform.position = target + dir * distance + Vector3.up * 0.2f;
        Boot.Player.transform.rotation = Quaternion.LookRotation(-dir);
        cc.enabled = true;
        // Sets the camera yaw to the player's new facing, so the view looks toward the target.
        Boot.Cam.Yaw = Quaternion.LookRotation(-dir).eulerAngles.y;
    }

    static bool Free(Vector3 p)
    {
        return PlaceMarker.Ground(p, out bool water) && !water;
    }

    IEnumerator Orbit(float seconds, float degPerSec)
    {
        float t = 0;
        // Yaw grows by degPerSec times frame time, so total turn is about seconds times degPerSec.
        while (t < seconds) { Boot.Cam.Yaw += degPerSec * Time.deltaTime; t += Time.deltaTime; yield return null; }
    }

    /// <summary>
    /// Uses real time for the limit, so the wait lasts at most max seconds of wall clock even
    /// though game time only moves 1/30 s per frame.
    /// </summary>
    IEnumerator WaitForCardImage(float max)
    {
        _rec = false;
        float t0 = Time.realtimeSinceStartup;
        while (!Boot.Hud.CardImageLoaded && Time.realtimeSinceStartup - t0 < max) yield return null;
        _rec = true;
    }

    // ── Inspelning: JPG-bilder, en per bildruta ──

    IEnumerator Capture()
    {
        var wait = new WaitForEndOfFrame();
        while (true)
        {
            // Waiting for end of frame means the screenshot contains the fully rendered frame,
            // overlay included.
            yield return wait;
            if (!_rec) continue;
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            // Names are zero-padded to five digits, so frame 42 becomes frame_00042.jpg; JPG
            // quality is 90.
            File.WriteAllBytes(Path.Combine(_dir, $"frame_{_frame++:00000}.jpg"), tex.EncodeToJPG(90));
            // Destroys the texture each frame so captures do not pile up in memory.
            Destroy(tex);
        }
    }

    // ── Reklaminslagens grafik ─────────────────────────────────

    void BuildOverlay()
    {
        // Both panels are built hidden on the HUD canvas and are only shown by Caption and
        // ShowTitle.
        var canvas = Boot.Hud.Canvas;
        _captionBox = Ui.Framed(canvas, "DemoCaption");
        Ui.Place(_captionBox, new Vector2(0.5f, 1f), new Vector2(0, -28), new Vector2(1500, 110));
        _caption = Ui.Label(_captionBox, "Text", "", 44, Ui.Ink, TextAnchor.MiddleCenter);
        _caption.fontStyle = FontStyle.Bold;
        Ui.Stretch(_caption.rectTransform, 16);
        _captionBox.gameObject.SetActive(false);

        _title = Ui.Framed(canvas, "DemoTitle");
        Ui.Place(_title, new Vector2(0.5f, 0.5f), new Vector2(0, 80), new Vector2(1300, 330));
        _titleText = Ui.Label(_title, "Title", "", 84, Ui.Ink, TextAnchor.MiddleCenter);
        _titleText.fontStyle = FontStyle.Bold;
        Ui.Place(_titleText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -50), new Vector2(1200, 130));
        Ui.Divider(_title, new Vector2(0.5f, 1f), new Vector2(0, -200), 800);
        _subText = Ui.Label(_title, "Sub", "", 44, Palette.Roslagen2, TextAnchor.MiddleCenter);
        Ui.Place(_subText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -225), new Vector2(1200, 70));
        _title.gameObject.SetActive(false);
    }

    void Caption(string s)
    {
        _captionBox.gameObject.SetActive(true);
        // Moving the box to last sibling draws it over every other element on the canvas.
        _captionBox.SetAsLastSibling();
        _caption.text = s;
    }

    void HideCaption() => _captionBox.gameObject.SetActive(false);

    void ShowTitle(string t, string sub)
    {
        _title.gameObject.SetActive(true);
        // Same last-sibling step as Caption, so the title covers the HUD while shown.
        _title.SetAsLastSibling();
        _titleText.text = t;
        _subText.text = sub;
    }

    void HideTitle() => _title.gameObject.SetActive(false);
}
