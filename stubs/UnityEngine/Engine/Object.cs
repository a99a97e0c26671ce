// Stands in for the Unity engine: UnityEngine.Object, with Unity's rule that a destroyed object equals null.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        internal int id = ++nextId;
        internal bool destroyed;
        string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        internal static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !Alive(this);
        public override int GetHashCode() => id;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (Alive(obj)) PlayerLoopHost.destroyQueue.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => PlayerLoopHost.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        // Plain assets are copied member by member; GameObjects and components deep-copy their hierarchy.
        internal virtual Object Clone() { var c = (Object)MemberwiseClone(); c.id = ++nextId; return c; }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = Instantiate(original, null, false);
            var t = (c as GameObject)?.transform ?? (c as Component)?.transform;
            t?.SetPositionAndRotation(position, rotation);
            return c;
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component) return (T)Cloner.Hierarchy(original, parent, worldPositionStays);
            var copy = original.Clone();
            copy.destroyed = false;
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        /// <summary>
        /// The sort mode is ignored: results follow the host's list of GameObjects, each GameObject
        /// before its own components. Unity sorts them by instance ID when given InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var go in PlayerLoopHost.all)
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go.components) if (c is T t && !c.destroyed) list.Add(t);
            }
            return list.ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object { var a = FindObjectsByType<T>(FindObjectsSortMode.None); return a.Length > 0 ? a[0] : null; }
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
    }
}
