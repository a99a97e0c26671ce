using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Vergrößert Texte: Eingabefelder um 1.15×, Beschriftungen einzelner Knöpfe
/// passend per Best-Fit bis 1.15×, übriger Text darf per Best-Fit bis 1.3×
/// wachsen. Beschriftungen in Knopfreihen überlässt es der ButtonRow.
/// </summary>
public class MobileText : MonoBehaviour
{
    public const float Grow = 1.3f;
    public const float InputGrow = 1.15f;
    public const float ButtonGrow = 1.15f;
    public bool Locked;   // Text bleibt unverändert
    Text _t;
    int _base;

    // Die Ausgangsgröße, auf der das Best-Fit aufsetzt.
    public int Base { get { return _base; } }

    void Start()
    {
        var t = GetComponent<Text>();
        if (t == null || Locked) return;
        // Eingabefeld-Text UND sein Platzhalter, beide in der Aegide des IF.
        var f = GetComponentInParent<InputField>();
        if (f != null && (f.textComponent == t || f.placeholder == t))
            // Eingabefelder wachsen fest um 1.15×.
            { t.resizeTextForBestFit = false; t.fontSize = Mathf.RoundToInt(t.fontSize * InputGrow); return; }
        // An einer Knopfreihe hält die ButtonRow alle Beschriftungen auf fester
        // Größe – hier nicht anfassen, wächst der eine Knopf, wird die Reihe
        // ungleich. Einzelknöpfe wachsen wie alle Schrift.
        if (GetComponentInParent<ButtonRow>() != null) return;
        if (transform.parent != null && transform.parent.GetComponent<Button>() != null)
        {
            // Einzelknopf: Beschriftung wächst, bleibt per Best-Fit aber in der
            // Knopffläche.
            int max = Mathf.RoundToInt((t.resizeTextForBestFit ? t.resizeTextMaxSize : t.fontSize) * InputGrow);
            int min = t.resizeTextForBestFit ? t.resizeTextMinSize : Mathf.Min(20, t.fontSize);
            t.fontSize = max;
            t.resizeTextForBestFit = true;
            // Keeps min at or below max when an existing best-fit minimum was larger.
            t.resizeTextMinSize = Mathf.Min(min, max);
            t.resizeTextMaxSize = max;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return;
        }
        // Text that already uses best-fit keeps its own limits.
        if (t.resizeTextForBestFit) return;   // ist schon eingepasst
        _t = t; Fit();
        t.resizeTextForBestFit = true;    // wächst bis 1.3×, nie unter die Ausgangsgröße
    }

    // Ändert sich die Schriftgröße später, werden die Grenzen neu gesetzt.
    // Geschrieben wird nur, wenn etwas anders liegt.
    void LateUpdate()
    {
        // A fontSize different from the recorded base means it was changed elsewhere. The new size
        // becomes the base.
        if (!Locked && _t != null && _t.fontSize != _base) Fit();
    }

    void Fit()
    {
        _base = _t.fontSize;
        _t.resizeTextMinSize = _base;
        // Example: base 24 gives limits 24 to 31.
        _t.resizeTextMaxSize = Mathf.RoundToInt(_base * Grow);
    }
}
