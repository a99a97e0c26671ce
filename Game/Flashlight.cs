/*
 * Gives the player a lamp once the find count reaches a rules-configured threshold, shown as a HUD
 * corner button that toggles a light parented to the player. Create builds the component and its
 * hidden button. Update polls every half second to restyle the light for the current era, show or
 * hide the button, switch the lamp off if it is lost, and pulse the button with a one-time hint
 * when it is dark and the lamp is off. CheckUnlock runs every frame and celebrates the first
 * unlock once per Session.Cid, remembered in PlayerPrefs.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>The great tunnels are dark. Once enough finds are made the caver carries a lamp (kerosene lamp before 1900, carbide lamp before 1930,
/// a flashlight after that), with a button to switch the light on. The button pulses once it gets dark and the lamp is still off.</summary>
public class Flashlight : MonoBehaviour
{
    Transform _player;
    Hud _hud;
    Button _btn;
    Light _light;

    public static Flashlight Instance { get; private set; }
    public static int LampAt => HhRules.Int("HH_CraftFlashlight", 100);
    public static bool HasLamp => TestMode.Finds >= LampAt;
    public static bool On { get; private set; }
    public Button LampButton => _btn;

    public static string Name
    {
        get
        {
            int e = AmbientLife.Era;
            // An era of 0 or below counts as modern: 1895 gives kerosene, 1920 carbide, and 1950
            // or 0 the flashlight. These bands must match the ones in Restyle.
            return e is > 0 and < 1900 ? S.KeroseneLamp : e is > 0 and < 1930 ? S.CarbideLamp : S.Flashlight;
        }
    }

    /// <summary>Dark underground, at dusk and in thick fog.</summary>
    public static bool Dark => Underworld.Active || (WorldWeather.Instance != null && WorldWeather.Instance.Daylight < 0.3f) || WorldWeather.FogMul > 1.45f;

    public static Flashlight Create(Transform player, Hud hud)
    {
        var go = new GameObject("Flashlight");
        var f = go.AddComponent<Flashlight>();
        f._player = player;
        f._hud = hud;
        Instance = f;
        if (hud != null && hud.Canvas != null)
        {
            f._btn = Hud.RoundIcon(hud.Canvas, "LampBtn", "dock_lamp", Palette.Hex("4A4236"), Ui.Paper, f.Toggle, Name);
            CornerRow.Add(hud.Canvas, f._btn, 5);
            f._btn.gameObject.SetActive(false);
        }
        return f;
    }

    /// <summary>
    /// Resets the static On too, so a later instance does not start out believing the lamp is lit.
    /// </summary>
    void OnDestroy() { if (Instance == this) { Instance = null; On = false; } }

    public void Toggle()
    {
        On = !On;
        // The light is built lazily on the first switch-on. BuildLight calls Restyle so it gets
        // its era settings at once.
        if (On && _light == null) BuildLight();
        if (_light != null) _light.enabled = On;
    }

    void BuildLight()
    {
        _light = new GameObject("LampLight").AddComponent<Light>();
        _light.transform.SetParent(_player, false);
        _light.shadows = LightShadows.None;
        Restyle();
    }

    /// <summary>
    /// -1 matches no wanted value (0 to 2), so the first Restyle always applies settings.
    /// </summary>
    int _style = -1;  // 0 kerosene, 1 carbide, 2 flashlight
    void Restyle()
    {
        if (_light == null) return;
        int e = AmbientLife.Era;
        int wanted = e is > 0 and < 1900 ? 0 : e is > 0 and < 1930 ? 1 : 2;
        // Light settings are only rewritten when the era band changes, not on every half-second
        // check.
        if (wanted == _style) return;
        _style = wanted;
        if (wanted == 2)
        {
            _light.type = LightType.Spot;
            _light.spotAngle = 55f;
            _light.range = 34f;
            _light.intensity = 3.2f;
            _light.color = new Color(1f, 0.97f, 0.88f);
            _light.transform.localPosition = new Vector3(0.25f, 1.3f, 0.3f);
            _light.transform.localRotation = Quaternion.Euler(12f, 0f, 0f);
        }
        else
        {
            _light.type = LightType.Point;
            _light.range = wanted == 1 ? 16f : 12f;
            _light.intensity = wanted == 1 ? 2.4f : 2f;
            _light.color = wanted == 1 ? new Color(1f, 0.92f, 0.78f) : new Color(1f, 0.72f, 0.4f);
            _light.transform.localPosition = new Vector3(0.35f, 1.1f, 0.25f);
            _light.transform.localRotation = Quaternion.identity;
        }
        if (_btn != null) { var t = _btn.GetComponentInChildren<Text>(); if (t != null) t.text = Name; }
    }

    float _nextCheck;
    bool _darkToastShown;
    void Update()
    {
        if (_player == null || _btn == null) return;
        CheckUnlock();
        // Flame lamps flicker: base intensity times 0.92 plus up to 0.08 of Perlin noise.
        // Carbide's 2.4 therefore wanders roughly between 2.21 and 2.4. The flashlight stays
        // steady.
        if (On && _light != null && _style != 2) _light.intensity = (_style == 1 ? 2.4f : 2f) * (0.92f + 0.08f * Mathf.PerlinNoise(Time.time * 5f, 1f));
        // Everything below is throttled to twice a second, while the flicker above runs every
        // frame.
        if (Time.time < _nextCheck) return;
        _nextCheck = Time.time + 0.5f;
        Restyle();
        bool show = HasLamp && !ObjectScene.IsOpen && !MuseumRoom.IsOpen && !(_hud != null && _hud.CardOpen) && !Ladder.Climbing;
        if (_btn.gameObject.activeSelf != show) _btn.gameObject.SetActive(show);
        // Switches the light off if the find count falls below the threshold while it is on.
        if (!HasLamp && On) Toggle();
        // A lamp to switch on once it gets dark; softly asks for your attention until it is on.
        bool dark = Dark;
        ButtonPulse.Set(_btn, show && dark && !On);
        // The dark hint toasts only once per component lifetime, though the pulse repeats.
        if (show && dark && !On && !_darkToastShown) { _darkToastShown = true; _hud?.Toast(string.Format(S.DarkHint, Name), 4f); }
    }

    void CheckUnlock()
    {
        // Waits until find totals are loaded and a session exists, and skips when test mode
        // overrides the craft finds.
        if (!SmallFinds.TotalLoaded || !Session.LoggedIn || (TestMode.On && TestMode.CraftFinds >= 0)) return;
        if (HasLamp)
        {
            bool first = PlayerPrefs.GetInt("hh_unlock_lamp_" + Session.Cid, 0) == 0;
            if (first)
            {
                PlayerPrefs.SetInt("hh_unlock_lamp_" + Session.Cid, 1); PlayerPrefs.Save();
                Celebrate.Instance?.Banner(string.Format(S.CraftUnlocked, Name), Palette.Yellow);
                _hud?.Toast(string.Format(S.FlashlightHint, Name), 5f);
            }
        }
    }
}
