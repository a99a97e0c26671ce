// Stands in for the Unity player: the scene's one object (GameBootstrap), the player loop, and the device, fed by lines on standard input:
//   key <Key> [seconds]             press a key (InputSystem Key name: W, Space, Enter, LeftArrow ...); held that long, else one frame
//   click <label>                   click the UI element showing that label (or containing it); waits up to 10 s for it to show
//   tap <x> <y>                     tap the screen point (pixels, origin bottom-left)
//   type <text>                     type into the focused field
//   wait <seconds>                  let the game run that long before the next line
//   send <object> <method> [value]  a native callback: SendMessage to the named GameObject
//   screen                          print the active canvases' texts, [buttons] and {fields} in order, the player's place,
//                                   the map tiles built (with their shown parts), the minimap's view, a lit lamp and the nearest place pins
//   quit
// The game's own arguments (command line, HH_ARGS) reach it unchanged. At the end of input the lines read run out, then the player quits.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

var lines = new BlockingCollection<string>();
new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
var releases = new List<(Key key, float at)>();
var clock = Stopwatch.StartNew();
float busyUntil = 0f;
string clickWanted = null;   // a click waiting for its element to show

PlayerLoopHost.SceneBuilder = () => new GameObject("GameBootstrap").AddComponent<GameBootstrap>();
PlayerLoopHost.LoadScene();
while (!PlayerLoopHost.QuitRequested)
{
    if (clickWanted != null && (UiHost.Click(clickWanted) || Time.unscaledTime >= busyUntil))
    {
        if (Time.unscaledTime >= busyUntil) Console.WriteLine("no such element: " + clickWanted);
        clickWanted = null;
        busyUntil = 0f;
    }
    while (clickWanted == null && Time.unscaledTime >= busyUntil && !PlayerLoopHost.QuitRequested && lines.TryTake(out var line)) Run(line.Trim());
    if (Time.unscaledTime >= busyUntil && lines.IsCompleted) break;
    foreach (var r in releases.FindAll(r => Time.unscaledTime >= r.at)) { Keyboard.current[r.key].Release(); releases.Remove(r); }
    PlayerLoopHost.Frame(Time.captureFramerate > 0 ? 1f / Time.captureFramerate : 1f / 60f);
    double ahead = Time.unscaledTime - clock.Elapsed.TotalSeconds;
    if (Time.captureFramerate == 0 && ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
}
PlayerLoopHost.Quit();
PlayerPrefs.Save();

void Run(string line)
{
    var w = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) return;
    string rest = w.Length > 1 ? w[1].Trim() : "";
    var a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (w[0].ToLowerInvariant())
    {
        case "key" when a.Length > 0 && Enum.TryParse(a[0], true, out Key k):
            if (a.Length > 1 && F(a[1], out float hold)) { Keyboard.current[k].Press(); releases.Add((k, Time.unscaledTime + hold)); }
            else Keyboard.current[k].Tap();
            break;
        case "click":
            if (!UiHost.Click(rest)) { clickWanted = rest; busyUntil = Time.unscaledTime + 10f; }
            break;
        case "tap" when a.Length == 2 && F(a[0], out float x) && F(a[1], out float y):
            Mouse.current.MoveTo(new Vector2(x, y));
            Mouse.current.leftButton.Tap();
            break;
        case "type":
            if (!UiHost.Type(rest)) Console.WriteLine("no field has focus");
            break;
        case "wait" when F(rest, out float s):
            busyUntil = Time.unscaledTime + s;
            break;
        case "send" when a.Length >= 2:
            var go = GameObject.Find(a[0]);
            if (go == null) Console.WriteLine("no such object: " + a[0]);
            else go.SendMessage(a[1], a.Length > 2 ? string.Join(' ', a, 2, a.Length - 2) : null, SendMessageOptions.RequireReceiver);
            break;
        case "screen":
            Console.WriteLine($"--- screen at {Time.time:0.0} s");
            foreach (var l in UiHost.Lines()) Console.WriteLine(l);
            if (GUIUtility.systemCopyBuffer != "") Console.WriteLine("clipboard: " + GUIUtility.systemCopyBuffer);   // what a paste would give
            var boot = GameBootstrap.Instance;
            if (boot != null && boot.Player != null)
            {
                var p = boot.Player.transform.position;
                var (lat, lon) = GameBootstrap.Frame.ToLatLon(p.x, p.z);
                Console.WriteLine($"place: {GameBootstrap.Current?.Name} {lat:0.000000},{lon:0.000000} (x {p.x:0.0}, y {p.y:0.0}, z {p.z:0.0})");
                // What the view would show: the built map tiles with their parts, and the nearest place pins.
                var tiles = PlayerLoopHost.Objects.Where(g => g.activeInHierarchy && g.name.StartsWith("Tile ")).ToList();
                int Has(string part) => tiles.Count(t => t.transform.Cast<Transform>().Any(c => c.gameObject.activeSelf && c.name.StartsWith(part)));
                Console.WriteLine($"world: {tiles.Count} tiles (ground {Has("Ground")}, roads {Has("Roads")}, water {Has("Water")}, buildings {Has("Walls")})");
                // The minimap's view: big or small, and how many metres of ground it shows from edge to edge.
                if (boot.Map != null && boot.Map.Visible) Console.WriteLine($"map: {(boot.Map.IsBig ? "big" : "small")}, {boot.Map.View.half * 2:0} m across");
                // Lights the player carries (a lamp), when lit.
                var lit = boot.Player.GetComponentsInChildren<Light>().Where(l => l.enabled && l.gameObject.activeInHierarchy).Select(l => l.name).ToList();
                if (lit.Count > 0) Console.WriteLine("lit: " + string.Join(", ", lit));
                var pins = PlayerLoopHost.Objects.Select(g => g.GetComponent<PlaceMarker>()).Where(m => m != null && m.gameObject.activeInHierarchy && m.Place != null)
                    .Select(m => (m.Place.Name, d: Vector3.Distance(m.transform.position, p))).OrderBy(m => m.d).Take(5);
                Console.WriteLine("pins: " + string.Join(", ", pins.Select(m => $"{m.Name} {m.d:0} m")));
                // The live vehicles drawn in the view: ships, public transport and aircraft.
                int Shown(string kind) => PlayerLoopHost.Objects.Count(g => g.activeInHierarchy && g.name.StartsWith(kind + " "));
                Console.WriteLine($"traffic: ships {Shown("Ship")}, transit {Shown("Transit")}, aircraft {Shown("Luftfarkost")}");
                // The nearest small finds still lying (coins on their spots), portals and wrecks shown on the bottom, with where they show on the screen.
                var finds = PlayerLoopHost.Objects.Where(g => g.activeInHierarchy && (g.name == "Coin" && g.transform.parent != null && g.transform.parent.name.StartsWith("Find ") || g.name.StartsWith("Portal ") || g.name.StartsWith("Vrak ")))
                    .Select(g => (n: g.name == "Coin" ? g.transform.parent.name : g.name, at: g.transform.position, d: Vector3.Distance(new Vector3(g.transform.position.x, 0, g.transform.position.z), new Vector3(p.x, 0, p.z))))
                    .OrderBy(f => f.d).Take(5);
                string Scr(Vector3 w) { var s = Camera.main != null ? Camera.main.WorldToScreenPoint(w) : default; return s.z > 0 ? $" at {s.x:0},{s.y:0}" : ""; }
                Console.WriteLine("finds: " + string.Join(", ", finds.Select(f => $"{f.n} {f.d:0} m{Scr(f.at)}")));
            }
            Console.WriteLine("---");
            break;
        case "quit":
            Application.Quit();
            break;
        default:
            Console.WriteLine("? " + line);
            break;
    }
}

static bool F(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
