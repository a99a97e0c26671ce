/*
 * Makes a figure look alive each frame. Init collects the child materials once, along with their
 * starting colors, and finds the Sheet and Swirl children. Update then steps one shared
 * FigureLifeState with the game clock and applies its values to those materials and transforms.
 */
using System.Collections.Generic;
using TelroRix.Shared.Figures;
using UnityEngine;

/// <summary>A museum figure comes alive: its sepia flickers, its eyes glow, the sheet
/// breathes and the swirl turns. One FigureLifeState drives it.</summary>
public class FigureLife : MonoBehaviour
{
    readonly FigureLifeState _life = new FigureLifeState();
    bool _person;
    /// <summary>
    /// These hold the colors read at Init. Update always multiplies these originals, never the
    /// current color, so the factors don't compound from frame to frame.
    /// </summary>
    readonly List<(Material m, Color eye)> _sepia = new List<(Material, Color)>();
    readonly List<(Material m, Color eye)> _eyes = new List<(Material, Color)>();
    Transform _sheet, _swirl;

    public void Init(bool person)
    {
        _person = person;
        // Renderers can share a material, so each material is recorded only once.
        var seen = new HashSet<Material>();
        foreach (var r in GetComponentsInChildren<MeshRenderer>())
        {
            var m = r.sharedMaterial;
            if (m == null || !seen.Add(m)) continue;
            // The GlowEye test comes first, so eye materials are collected even on non-person
            // figures. Sepia emission is only gathered for persons, and only where emission is
            // switched on.
            if (r.name == "GlowEye") { if (m.HasProperty("_BaseColor")) _eyes.Add((m, m.GetColor("_BaseColor"))); }
            else if (person && m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION"))
                _sepia.Add((m, m.GetColor("_EmissionColor")));
        }
        _sheet = transform.Find("Sheet");
        _swirl = transform.Find("Swirl");
    }

    void Update()
    {
        _life.Step(Time.time);
        if (_person)
            foreach (var (m, c) in _sepia) m.SetColor("_EmissionColor", c * _life.Flicker);
        foreach (var (m, c) in _eyes) m.SetColor("_BaseColor", c * _life.EyeGlow);
        if (_sheet != null) _sheet.localScale = FigureBuilder.V(_life.SheetScale);
        if (_swirl != null) _swirl.localRotation = FigureBuilder.Q(_life.SwirlRot);
    }
}
