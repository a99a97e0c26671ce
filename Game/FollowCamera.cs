using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Följekameran: följer bakom spelaren, vrids med höger musknapp och zoomas med scroll.
/// </summary>
public class FollowCamera : MonoBehaviour
{
    public Transform Target;
    public static Transform Override;   // när satt står kameran här i stället, t.ex. i Object-scenen
    public LookArea Look;
    public float Yaw = 20f, Pitch = 32f;
    public float Distance = 12f;
    const float MinD = 4f, MaxD = 250f;
    /// <summary>
    /// Starts at -10 so that the first overview opening is never blocked by the 2 s guard.
    /// </summary>
    float _mapOpenedAt = -10f;            // för att inte öppna kartan igen direkt efter att den öppnats

    Vector3 _lastTargetPos;
    float _manualUntil;
    float _overflow;

    /// <summary>
    /// Vrider kameran mjukt mot färdriktningen när ni går. Pitch och zoom rörs aldrig.
    /// Så länge ni styr själva (eller läget är låst) följer den inte, och efter att ni
    /// släppt väntar den 2.5 s innan den vrider sig.
    /// </summary>
    void AutoFollow(Vector2 manual, bool locked)
    {
        // Manual input, or the locked state, postpones auto-turning until 2.5 s after the last
        // input.
        if (manual.sqrMagnitude > 1e-4f || locked) _manualUntil = Time.time + 2.5f;

        Vector3 pos = Target.position;
        // _lastTargetPos is updated every frame, even when the function returns early, so that the
        // speed is never measured across a long gap.
        Vector3 delta = pos - _lastTargetPos;
        delta.y = 0f;
        _lastTargetPos = pos;

        if (Time.time < _manualUntil || ObjectScene.IsOpen || Time.deltaTime <= 0f) return;

        float speed = delta.magnitude / Time.deltaTime;
        // Speeds outside 1.2–40 m/s are treated as standing still or teleporting and cause no
        // turn.
        if (speed < 1.2f || speed > 40f) return;                  // stillastående/teleport
        // färdriktningen är atan2(X, Z)
        float heading = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
        float diff = Mathf.DeltaAngle(Yaw, heading);
        if (Mathf.Abs(diff) > 110f) return;     // nästan bakåt: låt bilden vila
        // mjuk, tidsberoende vridning mot färdriktningen
        Yaw += diff * (1f - Mathf.Exp(-0.9f * Time.deltaTime));
    }

    public void Zoom(float factor)
    {
        // Zooming out further while already at maximum distance opens the big map instead.
        if (factor > 1f && Distance >= MaxD - 0.5f) { OpenMapForOverview(); return; }
        Distance = Mathf.Clamp(Distance * factor, MinD, MaxD);
    }

    /// <summary>Längst utzoomat öppnas den stora kartan.</summary>
    void OpenMapForOverview()
    {
        // A 2 s guard so that one continued gesture cannot toggle the map repeatedly.
        if (Time.time - _mapOpenedAt < 2f) return;
        var map = GameBootstrap.Instance != null ? GameBootstrap.Instance.Map : null;
        if (map == null || map.IsBig || ObjectScene.IsOpen) return;
        _mapOpenedAt = Time.time;
        map.ToggleBig();
    }

    void OnText(char c)
    {
        if (c == '+') { Distance = Mathf.Clamp(Distance * 0.85f, MinD, MaxD); return; }
        // Accepts both the ASCII hyphen and the Unicode minus sign. Each press changes the
        // distance by a factor of 0.85, which is about 15%.
        if (c == '-' || c == '−') Distance = Mathf.Clamp(Distance / 0.85f, MinD, MaxD);
    }

    bool _textHooked;

    void OnDestroy()
    {
        if (_textHooked && Keyboard.current != null)
            Keyboard.current.onTextInput -= OnText;
    }

    public static FollowCamera Create(Transform target)
    {
        Camera cam = Camera.main;
        if (cam == null)
        {
            GameObject go = new GameObject("Main Camera");
            go.tag = "MainCamera";
            cam = go.AddComponent<Camera>();
            go.AddComponent<AudioListener>();
        }
        global::Look.SetupCamera(cam);
        FollowCamera fc = cam.gameObject.AddComponent<FollowCamera>();
        fc.Target = target;
        // Starts the smoothed focus on the target so that the camera does not glide in from the
        // origin.
        fc._smoothTarget = target.position;
        return fc;
    }

    void LateUpdate()
    {
        if (Target == null) return;

        if (Override != null)   // annat läge: kameran står där Override står
        {
            // Applies the override's pose directly, skipping all input and collision handling.
            transform.SetPositionAndRotation(Override.position, Override.rotation);
            var ocam = GetComponent<Camera>();
            if (ocam != null) ocam.farClipPlane = 4000f;
            return;
        }

        Vector2 delta = Vector2.zero;
        float scroll = 0f;

        // under fotojusteringen vrids och zoomas inte kameran
        bool adjusting = PhotoProjector.Adjusting;

        if (Look != null)   // pekskärmens dra, nyp, vrid och luta
        {
            Vector2 look = Look.ConsumeDelta();
            float pinch = Look.ConsumePinch();
            float twist = Look.ConsumeTwist();
            float tilt = Look.ConsumeTilt();
            if (!adjusting)
            {
                delta += look * 0.25f;
                delta.x -= twist * 1.0f;
                delta.y += tilt * 0.15f;
                // A pinch below zero (fingers closing) grows the distance exponentially. For
                // example, -100 px × 0.004 gives ×1.49.
                Distance *= Mathf.Exp(-pinch * (Dock.Mobile ? 0.0035f : 0.004f));  // nyp isär → zooma in
                // fortsatt nyp ihop längst utzoomat öppnar den stora kartan

                if (Distance >= MaxD - 0.5f && pinch < 0f) { _overflow += -pinch;
                    if (_overflow > 420f) { _overflow = 0f; OpenMapForOverview(); } }
                else _overflow = 0f;
            }
        }

        Mouse mouse = adjusting ? null : Mouse.current;
        if (mouse != null)
        {
            // Höger musknapp vrider kameran.
            if (mouse.rightButton.isPressed) delta += mouse.delta.ReadValue() * 0.25f;
            scroll = mouse.scroll.ReadValue().y;
        }

        // Tangentbord: Q/E vrider kameran, Z/X zoomar (även numpad + och −, PageUp/PageDown och + / − som text).
        Keyboard kb = adjusting ? null : Keyboard.current;
        if (kb != null)
        {
            if (kb.qKey.isPressed) delta.x -= 120f * Time.deltaTime * 4f;
            if (kb.eKey.isPressed) delta.x += 120f * Time.deltaTime * 4f;
            if (kb.zKey.isPressed || kb.numpadPlusKey.isPressed || kb.pageUpKey.isPressed)
                Distance *= Mathf.Exp(-1.6f * Time.deltaTime);                  // zooma in
            if (kb.xKey.isPressed || kb.numpadMinusKey.isPressed || kb.pageDownKey.isPressed)
                Distance *= Mathf.Exp(1.6f * Time.deltaTime);                   // zooma ut
            // The text handler is hooked only once, and unhooked in OnDestroy.
            if (!_textHooked) { kb.onTextInput += OnText; _textHooked = true; } // + / − som text
        }

        // Handkontroll: högra spaken = kamera (sidled = yaw, upp/ner = pitch), avtryckare och axelknappar zoomar.
        if (!Tv.Active && !adjusting)
        {
            foreach (var gp in Gamepad.all)
            {
                var rs = gp.rightStick.ReadValue();
                if (rs.magnitude > 0.2f) delta += new Vector2(rs.x * 160f, -rs.y * 90f) * Time.deltaTime;
                float zoom = gp.rightTrigger.ReadValue() - gp.leftTrigger.ReadValue()
                           + (gp.rightShoulder.isPressed ? 1 : 0) - (gp.leftShoulder.isPressed ? 1 : 0);
                if (Mathf.Abs(zoom) > 0.1f) Distance *= Mathf.Exp(-zoom * 1.6f * Time.deltaTime);
            }
        }

        if (Tv.Active && !adjusting)   // TV-läget: fjärrkontrollen styr kameran
        {
            delta += new Vector2(Tv.Look.x * 160f, -Tv.Look.y * 90f) * Time.deltaTime;
            delta.x += Tv.Steer.x * 110f * Time.deltaTime;
            Distance *= Mathf.Exp(-Tv.Zoom * 1.6f * Time.deltaTime);
        }

        Yaw += delta.x;
        // Positive delta.y tilts the view up. The pitch is kept between 8° and 70°.
        Pitch = Mathf.Clamp(Pitch - delta.y, 8f, 70f);
        AutoFollow(delta, adjusting);

        Distance = Mathf.Clamp(Distance * Mathf.Exp(-scroll * 0.0012f), MinD, MaxD);

        Distance = Mathf.Clamp(Distance, MinD, MaxD);

        float far = Mathf.InverseLerp(40f, MaxD, Distance);   // 0 = nära spelaren, 1 = längst ut
        // Beyond 40 m, the camera's pitch blends toward 62° as distance approaches MaxD.
        float pitch = Mathf.Lerp(Pitch, 62f, far);            // längre ut tittar kameran brantare ner
        RenderSettings.fogDensity = 0.0022f * WorldWeather.FogMul * Mathf.Lerp(1f, 0.12f, Mathf.Sqrt(far)); // tunnare dimma längre ut
        var cam = GetComponent<Camera>();
        // The far plane grows with distance (at least 1500, or 14× the distance) so that the
        // ground stays drawn when zoomed out.
        if (cam != null) cam.farClipPlane = Mathf.Max(1500f, Distance * 14f);
        _smoothTarget = Vector3.Lerp(_smoothTarget, Target.position, 1f - Mathf.Exp(-10f * Time.deltaTime));
        Vector3 focus = _smoothTarget + Vector3.up * 1.6f;
        Quaternion rot = Quaternion.Euler(pitch, Yaw, 0f);
        Vector3 wanted = focus - rot * Vector3.forward * Distance;

        RaycastHit hit;
        if (Physics.SphereCast(focus, 0.3f, (wanted - focus).normalized, out hit, Distance,
                               ~0, QueryTriggerInteraction.Ignore))
            wanted = focus + (wanted - focus).normalized * Mathf.Max(1.5f, hit.distance - 0.2f);

        transform.SetPositionAndRotation(wanted, Quaternion.LookRotation(focus - wanted));
    }

    Vector3 _smoothTarget;
}
