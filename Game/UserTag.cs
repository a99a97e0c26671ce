/*
 * Marks a GameObject as another player, carrying a name, level, online flag, info text and id. All
 * holds every enabled tag, kept up to date by OnEnable and OnDisable. Add attaches the component
 * and a person-sized trigger box, 1.4 × 2.4 × 1.4 centred 1.1 up, so the player can be hit by
 * raycasts or triggers without blocking movement.
 */
using System.Collections.Generic;
using UnityEngine;

/// Andra spelare ute i världen – en liten etikett med namn och nivå.
public class UserTag : MonoBehaviour
{
    public static readonly List<UserTag> All = new();

    public string Name;
    public int Level;
    public bool Online;
    public string Info;
    public int Cid;

    void OnEnable() => All.Add(this);
    void OnDisable() => All.Remove(this);

    public static UserTag Add(GameObject go, string name, int level, bool online, string info, int cid = 0)
    {
        var t = go.AddComponent<UserTag>();
        t.Name = name; t.Level = level; t.Online = online; t.Info = info; t.Cid = cid;
        var col = go.AddComponent<BoxCollider>();
        col.isTrigger = true; col.center = new Vector3(0, 1.1f, 0); col.size = new Vector3(1.4f, 2.4f, 1.4f);
        return t;
    }
}
