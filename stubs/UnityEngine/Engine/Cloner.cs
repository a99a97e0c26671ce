// Stands in for the Unity engine: Instantiate's deep copy of a live hierarchy.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    static class Cloner
    {
        // Engine bookkeeping that a copy gets fresh, never from the original.
        static readonly HashSet<Type> bookkeeping = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour) };

        internal static Object Hierarchy(Object original, Transform parent, bool worldPositionStays)
        {
            var src = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = Copy(src.transform, map);
            foreach (var v in map.Values) if (v is Component n && n is not Transform) n.Attached();
            foreach (var pair in map) if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);
            root.name = src.name + "(Clone)";
            if (parent == null || worldPositionStays) { root.lr = src.transform.rotation; root.ls = src.transform.lossyScale; root.localPosition = src.transform.position; }
            foreach (var v in map.Values) if (v is Behaviour b) PlayerLoopHost.Register(b);
            if (parent != null) root.SetParent(parent, worldPositionStays); else PlayerLoopHost.RefreshTree(root);
            return original is GameObject ? root.gameObject : map[original];
        }

        static Transform Copy(Transform t, Dictionary<Object, Object> map)
        {
            var go = new GameObject(t.name) { layer = t.gameObject.layer, tag = t.gameObject.tag };
            go._active = t.gameObject.activeSelf;
            if (t is RectTransform) go.transform.ReplaceWith(new RectTransform());
            map[t.gameObject] = go;
            map[t] = go.transform;
            foreach (var c in t.gameObject.components)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = go;
                go.components.Add(n);
                map[c] = n;
            }
            foreach (var ch in t.children)
            {
                var cc = Copy(ch, map);
                cc._parent = go.transform;
                go.transform.children.Add(cc);
            }
            return go.transform;
        }

        // Engine types copy all their state; game scripts copy their public fields, as Unity's serializer does.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to)._enabled = fb._enabled;
            for (var t = from.GetType(); t != null && !bookkeeping.Contains(t); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Private fields marked SerializeField are skipped here, whereas Unity's
                    // Instantiate copies them along with the public ones.
                    if (!engine && (!f.IsPublic || f.IsDefined(typeof(NonSerializedAttribute)))) continue;
                    if (t == typeof(Transform) && (f.Name == nameof(Transform._parent) || f.Name == nameof(Transform.children))) continue;
                    // The value is assigned as it is, so an array or list field in the copy is the
                    // same instance as in the original; Unity's Instantiate gives the clone its
                    // own copy of serialized arrays and lists.
                    var v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out var m)) v = m;
                    if (!f.IsInitOnly) f.SetValue(to, v);
                }
            }
        }
    }
}
