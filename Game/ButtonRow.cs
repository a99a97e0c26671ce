using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Equalisiert eine Knopfreihe: alle sichtbaren Knöpfe gleich breit, volle
/// Höhe, und alle Beschriftungen in EINER Schriftgröße – der kleinsten, die
/// in jedem Knopf passt. So steht nie „Neue Frage“ groß neben „Absenden“.
/// </summary>
public class ButtonRow : MonoBehaviour
{
    /// <summary>
    /// Bit i of the visibility mask stands for Items[i], so the order of this array is the order of
    /// the row.
    /// </summary>
    public RectTransform[] Items;
    Vector2 _size;
    string _texts;
    int _mask = -1;   // welche Knöpfe sichtbar sind
    RectTransform _rt;
    Text[] _labels;
    int[] _base;
    public ButtonRow[] Group;

    void Awake() { _rt = (RectTransform)transform;}

    // Neu aktiv zu werden zählt: Was unsichtbar angelegt wurde, hat diese
    // Reihe sonst nie gesehen.
    void OnEnable() { _mask = -1; }

    /// <summary>
    /// Re-layout happens only when the set of visible buttons, the row's own size or any label text
    /// changes. Labels are joined with "|" so a single string compare covers them all.
    /// </summary>
    void LateUpdate()
    {
        if (Items == null) return;
        int mask = 0;
        for (int i = 0; i < Items.Length; i++)
            if (Items[i] != null && Items[i].gameObject.activeSelf) mask |= 1 << i;
        string texts = "";
        if (_labels != null)
            foreach (var t in _labels) if (t != null) texts += t.text + "|";
        // Übernehmen wird nachgezogen – ein geändertes Label neben einem
        // festen Knopf muss sich anpassen.
        if (mask == _mask && _rt.rect.size == _size && texts == _texts) return;
        _mask = mask;
        _size = _rt.rect.size;
        _texts = texts;
        Apply();
    }

    public void Apply()
    {
        if (_rt == null) _rt = (RectTransform)transform;
        int n = 0;
        foreach (var r in Items) if (r != null && r.gameObject.activeSelf) n++;
        if (n == 0) return;
        const float gap = 16f;
        // Example: row width 500, three visible buttons, gap 16: w = (500 - 32) / 3 = 156, left
        // edges at -250, -78 and 94.
        float w = (_rt.rect.width - (n - 1) * gap) / n;
        float x = -_rt.rect.width / 2f;
        foreach (var r in Items)
        {
            if (r == null || !r.gameObject.activeSelf) continue;
            // Anchors sit at the horizontal centre and span full height. With the pivot on the
            // left, x is each button's left edge measured from the centre.
            r.anchorMin = new Vector2(0.5f, 0f);
            r.anchorMax = new Vector2(0.5f, 1f);
            r.pivot = new Vector2(0f, 0.5f);
            r.anchoredPosition = new Vector2(x, 0f);
            r.sizeDelta = new Vector2(w, 0f);
            x += w + gap;
        }
        SameTextSize();
    }

    // Jede Beschriftung wird einzeln in ihren Knopf eingepasst; diese Reihe
    // und ihre Gruppe übernehmen die kleinste dieser Größen.
    void SameTextSize()
    {
        Init();
        int min = Fitted();
        if (Group != null)
            foreach (var g in Group)
                if (g != null && g != this && g.gameObject.activeInHierarchy)
                    min = Mathf.Min(min, g.Fitted());
        // int.MaxValue means no visible label with text in this row or its group, so sizes stay as
        // they are.
        if (min == int.MaxValue) return;
        if (Group != null)
            foreach (var g in Group)
                if (g != null && g != this) g.SetSize(min);
        SetSize(min);
    }

    void Init()
    {
        if (_labels != null) return;
        _labels = new Text[Items.Length];
        _base = new int[Items.Length];
        for (int i = 0; i < Items.Length; i++)
        {
            if (Items[i] == null) continue;
            var t = Items[i].GetComponentInChildren<Text>(true);
            if (t == null) continue;
            _labels[i] = t;
            // The base size is read only once, on the first Init, with 15% extra on mobile. Later
            // fontSize writes never change it.
            _base[i] = Mathf.RoundToInt(t.fontSize * (Dock.Mobile ? 1.15f : 1f));
            // Füllt das Label den ganzen Knopf, bekommt es einen Innenabstand,
            // sonst läuft die Schrift am Rand entlang.
            var rt = t.rectTransform;
            if (rt.anchorMin == Vector2.zero && rt.anchorMax == Vector2.one)
            {
                rt.offsetMin = new Vector2(16f, 6f);
                rt.offsetMax = new Vector2(-16f, -6f);
            }
        }
    }

    // Die Reihen einer Gruppe teilen eine Schriftgröße (siehe SameTextSize) –
    // Einträge ohne ButtonRow zählen nicht mit.
    public static void Link(params RectTransform[] rows)
    {
        var list = new List<ButtonRow>();
        foreach (var r in rows)
        {
            var b = r != null ? r.GetComponent<ButtonRow>() : null;
            if (b != null) list.Add(b);
        }
        var arr = list.ToArray();
        // Every linked row gets the same array, including itself. SameTextSize skips its own
        // entry.
        foreach (var b in arr) b.Group = arr;
    }

    int Fitted()
    {
        if (_labels == null)
        {
            if (_rt == null) _rt = (RectTransform)transform;
            Init();
        }
        int min = int.MaxValue;
        for (int i = 0; i < Items.Length; i++)
        {
            Text t = _labels[i];
            // Hidden or empty labels do not limit the shared size.
            if (t == null || !Items[i].gameObject.activeSelf || string.IsNullOrEmpty(t.text)) continue;
            min = Mathf.Min(min,
                Ui.FitSize(t, t.rectTransform.rect.size, Mathf.Min(20, _base[i]), _base[i]));
        }
        return min;
    }

    void SetSize(int size)
    {
        if (_labels == null) return;
        for (int i = 0; i < Items.Length; i++)
        {
            if (_labels[i] == null) continue;
            _labels[i].resizeTextForBestFit = false;
            // Never above a label's own base, so a small label stays small even when the shared
            // size is larger.
            _labels[i].fontSize = Mathf.Min(size, _base[i]);
            _labels[i].horizontalOverflow = HorizontalWrapMode.Wrap;
            _labels[i].verticalOverflow = VerticalWrapMode.Truncate;
        }
    }
}
