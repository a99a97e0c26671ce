using UnityEngine;

/// <summary>
/// "Pop-in": Panels werden beim Aktivieren über die Canvas-Gruppe eingeblendet
/// und wachsen (mit FitOnScreen) von 0.94 auf volle Größe. ~160ms,
/// ease-out-quad (1 - (1-t)^2). Die Skalierung läuft über FitOnScreen,
/// damit der Bildschirm-Sitz erhalten bleibt.
/// </summary>
public class PopIn : MonoBehaviour
{
    public bool Modal = true;

    CanvasGroup _g;
    FitOnScreen _fit;
    float _t = 1f;

    void Awake()
    {
        _g = GetComponent<CanvasGroup>();
        if (_g == null) _g = gameObject.AddComponent<CanvasGroup>();
        _fit = GetComponent<FitOnScreen>();
    }

    void OnEnable()
    {
        // Restarts on every enable. The full run lasts 0.16 s of unscaled time.
        _t = 0f;
        Apply();
    }

    void Update()
    {
        if (_t >= 1f) return;
        _t = Mathf.Min(1f, _t + Time.unscaledDeltaTime / 0.16f);
        Apply();
    }

    void Apply()
    {
        float e = 1f - (1f - _t) * (1f - _t);   // ease-out-quad
        if (_g != null) _g.alpha = e;
        // Without FitOnScreen only alpha fades. Example: t = 0.5 gives e = 0.75 and scale 0.985.
        if (_fit != null) _fit.Anim = Mathf.Lerp(0.94f, 1f, e);
    }
}
