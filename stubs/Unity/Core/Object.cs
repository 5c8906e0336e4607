// Stand-in for the Unity engine: the base Object (destroyed objects compare equal to null), the registry of
// live objects, Destroy / Instantiate / Find.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        internal int id;
        internal bool destroyed;
        internal string objName = "";
        public HideFlags hideFlags;

        public Object()
        {
            Registry.Add(this);
        }

        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.objName : objName;
            set
            {
                if (this is Component c && c.gameObject is not null) c.gameObject.objName = value;
                else objName = value;
            }
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- null semantics: a destroyed object equals null ----
        static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other)
        {
            if (other != null && other is not Object) return false;
            return this == (Object)other;
        }

        public override int GetHashCode() => id;

        // ---- destroy ----
        // Takes effect at the end of the frame (of the first frame t seconds on).
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        // ---- instantiate ----
        public static T Instantiate<T>(T original) where T : Object
            => (T)Cloner.Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)Cloner.Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Clone(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Cloner.Clone(original, parent, true, position, rotation);

        // ---- find ----
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Registry.Of(typeof(T)))
                if (Registry.IsFindable(o, false)) return (T)o;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Registry.Of(typeof(T)))
                if (Registry.IsFindable(o, false)) list.Add((T)o);
            return list.ToArray();
        }
    }

    // Every live Object, by concrete type, in creation order.
    internal static class Registry
    {
        static readonly Dictionary<Type, List<Object>> byType = new Dictionary<Type, List<Object>>();
        static readonly Dictionary<Type, List<List<Object>>> queries = new Dictionary<Type, List<List<Object>>>();

        static int nextId;

        // Gives the object its instance id and lists it.
        internal static void Add(Object o)
        {
            o.id = ++nextId;
            Type t = o.GetType();
            if (!byType.TryGetValue(t, out var list))
            {
                list = new List<Object>();
                byType[t] = list;
                // A new concrete type: add its list to every cached query it answers.
                foreach (var q in queries)
                    if (q.Key.IsAssignableFrom(t)) q.Value.Add(list);
            }
            list.Add(o);
        }

        internal static void Remove(Object o)
        {
            if (!byType.TryGetValue(o.GetType(), out var list)) return;
            for (int i = list.Count - 1; i >= 0; i--)
                if (ReferenceEquals(list[i], o)) { list.RemoveAt(i); return; }
        }

        internal static List<List<Object>> ListsFor(Type type)
        {
            if (!queries.TryGetValue(type, out var lists))
            {
                lists = new List<List<Object>>();
                foreach (var kv in byType)
                    if (type.IsAssignableFrom(kv.Key)) lists.Add(kv.Value);
                queries[type] = lists;
            }
            return lists;
        }

        // A snapshot of the live objects of a type (including derived types).
        internal static List<Object> Of(Type type)
        {
            var result = new List<Object>();
            var lists = ListsFor(type);
            foreach (var list in lists)
                foreach (var o in list)
                    if (!o.destroyed) result.Add(o);
            // Each list is in creation order already; several are merged by instance id.
            if (lists.Count > 1) result.Sort((x, y) => x.id.CompareTo(y.id));
            return result;
        }

        // What FindObjectsOfType returns: components and GameObjects on active objects, never hidden
        // (DontSave) ones; other objects (ScriptableObjects...) as they are.
        internal static bool IsFindable(Object o, bool includeInactive)
        {
            if (o.destroyed || (o.hideFlags & HideFlags.DontSave) != 0) return false;
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go is null) return true;
            if ((go.hideFlags & HideFlags.DontSave) != 0) return false;
            return includeInactive || go.activeInHierarchy;
        }
    }

    public static class Resources
    {
        // Everything loaded, inactive objects, prefabs and assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = Registry.Of(typeof(T));
            var result = new T[list.Count];
            for (int i = 0; i < result.Length; i++) result[i] = (T)list[i];
            return result;
        }
    }
}
