using System.Collections.Generic;
using TelroRix.Shared.World;
using UnityEngine;

/// Namn på marken: gatunamnen längs gatorna och områdesnamnen (stadsdelar, byar) där de ligger.
public static class GroundNames
{
    // Every street name on the ground, in lower case, with its label; labels go with their tile.
    static readonly List<(string name, Transform label)> Streets = new List<(string, Transform)>();

    /// <summary>A street's name along it; angle is the street's direction in radians from east.</summary>
    public static void AddStreet(Transform tile, string name, Vector3 pos, float angle)
    {
        Streets.RemoveAll(s => s.label == null);
        Streets.Add((name.ToLowerInvariant(), Put(tile, name, pos, -angle * Mathf.Rad2Deg, 0.12f, new Color(1f, 1f, 1f, 0.75f))));
    }

    public static void AddAreas(List<AreaName> areas, Transform tile)
    {
        if (areas == null) return;
        // The higher the rank, the bigger the letters: a suburb or village over a neighbourhood.
        foreach (var a in areas)
            Put(tile, a.Name, new Vector3((float)a.East, 0f, (float)a.North), 0f, 0.2f + 0.15f * a.Rank, new Color(1f, 0.95f, 0.8f, 0.6f));
    }

    /// <summary>Whether a street named in <paramref name="text"/> (lower case) has its name on the ground within r of pos.</summary>
    public static bool StreetNear(string text, Vector3 pos, float r)
    {
        foreach (var (name, label) in Streets)
        {
            if (label == null || !text.Contains(name)) continue;
            Vector3 d = label.position - pos; d.y = 0;
            if (d.sqrMagnitude < r * r) return true;
        }
        return false;
    }

    static Transform Put(Transform parent, string text, Vector3 pos, float yaw, float size, Color c)
    {
        var go = new GameObject("Namn " + text) { layer = PlaceMarker.WorldOnlyLayer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos + Vector3.up * 0.08f;
        // Flat on the ground, read from above.
        go.transform.localRotation = Quaternion.Euler(90f, yaw, 0f);
        Ui.Font.RequestCharactersInTexture(text, 64, FontStyle.Bold);
        var tm = go.AddComponent<TextMesh>();
        tm.font = Ui.Font;
        go.GetComponent<MeshRenderer>().sharedMaterial = Ui.WorldTextMaterial;
        tm.text = text; tm.fontSize = 64; tm.characterSize = size;
        tm.anchor = TextAnchor.MiddleCenter; tm.fontStyle = FontStyle.Bold; tm.color = c;
        return go.transform;
    }
}
