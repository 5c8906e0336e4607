// Stand-in for the Unity engine: what Object.Instantiate does. A GameObject is copied with its whole hierarchy
// and components; references that point inside the copied hierarchy are pointed at the copies. Other objects
// (ScriptableObjects...) get their fields copied. Like the engine's serializer: [NonSerialized] fields and
// delegates are not copied (they keep what the constructor gave them); arrays, lists, dictionaries and plain
// classes are copied deeply; references to objects outside the copy stay as they are.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly object Skip = new object();

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go is null) return CloneAsset(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(go, map);
            foreach (var kv in new List<KeyValuePair<object, object>>(map))
                if (kv.Key is Component c) CopyFields(c, kv.Value, map);
            root.objName = go.objName + "(Clone)";

            Transform src = go.transform, rt = root.transform;
            if (parent != null)
            {
                rt.parentT = parent;
                parent.children.Add(rt);
            }
            if (pos.HasValue)
            {
                rt.position = pos.Value;
                rt.rotation = rot ?? Quaternion.identity;
            }
            else if (parent == null || worldStays)
            {
                rt.position = src.position;
                rt.rotation = src.rotation;
            }
            Engine.Refresh(root);
            return (Object)map[original];
        }

        // The objects, transforms and empty components of the tree; no lifecycle calls yet.
        static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.objName, src.transform.GetType());
            go.active = src.active;
            go.layer = src.layer;
            go.tag = src.tag;
            map[src] = go;
            Transform st = src.transform, t = go.transform;
            t.lpos = st.lpos;
            t.lrot = st.lrot;
            t.lscale = st.lscale;
            map[st] = t;
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Engine.Create(c.GetType());
                Engine.Attach(go, copy);
                map[c] = copy;
            }
            foreach (Transform child in st.children)
            {
                if (child.destroyed) continue;
                GameObject cc = CopyTree(child.gameObject, map);
                cc.transform.parentT = t;
                t.children.Add(cc.transform);
            }
            return go;
        }

        static Object CloneAsset(Object original)
        {
            Type type = original.GetType();
            Object copy;
            try { copy = (Object)Activator.CreateInstance(type, true); }
            catch (MissingMethodException)
            {
                copy = (Object)RuntimeHelpers.GetUninitializedObject(type);
                Registry.Add(copy);
            }
            CopyFields(original, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            copy.objName = original.objName + "(Clone)";
            if (copy is ScriptableObject) Engine.CallAwake(copy);
            return copy;
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            if (src is Behaviour b) ((Behaviour)dst).enabledFlag = b.enabledFlag;
            foreach (FieldInfo f in Fields(src.GetType()))
            {
                object v = Copy(f.GetValue(src), map);
                if (!ReferenceEquals(v, Skip)) f.SetValue(dst, v);
            }
        }

        // Instance fields below the engine's own base classes, [NonSerialized] ones left out.
        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && !IsEngineBase(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(flags))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false)) list.Add(f);
            fields = list.ToArray();
            fieldCache[type] = fields;
            return fields;
        }

        static bool IsEngineBase(Type t)
            => t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
               || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject);

        static object Copy(object v, Dictionary<object, object> map)
        {
            // A null field stays null in the clone here, whereas Unity's serializer fills a null
            // field of a serializable plain class with a new empty instance.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            if (v is Delegate) return Skip;
            Type t = v.GetType();
            if (t.IsValueType || v is string || v is Type || v is MemberInfo) return v;
            // The map makes a plain object that two fields share come out shared in the clone too,
            // whereas Unity's serializer gives each field its own copy unless [SerializeReference]
            // is used.
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Array a)
            {
                var arr = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = arr;
                for (int i = 0; i < a.Length; i++)
                {
                    object e = Copy(a.GetValue(i), map);
                    arr.SetValue(ReferenceEquals(e, Skip) ? null : e, i);
                }
                return arr;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                map[v] = list;
                foreach (object e in (IList)v)
                {
                    object c = Copy(e, map);
                    if (!ReferenceEquals(c, Skip)) list.Add(c);
                }
                return list;
            }
            // Dictionaries are copied entry by entry here, but Unity does not serialize Dictionary
            // fields, so in Unity the clone keeps what its constructor gave them.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var dict = (IDictionary)Activator.CreateInstance(t);
                map[v] = dict;
                foreach (DictionaryEntry e in (IDictionary)v)
                {
                    object key = Copy(e.Key, map), val = Copy(e.Value, map);
                    if (!ReferenceEquals(key, Skip) && !ReferenceEquals(val, Skip)) dict[key] = val;
                }
                return dict;
            }
            // Other library types are shared; plain classes of the game or the engine are copied field by field.
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return v;
            object copy;
            try { copy = Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { copy = RuntimeHelpers.GetUninitializedObject(t); }
            map[v] = copy;
            foreach (FieldInfo f in Fields(t))
            {
                object fv = Copy(f.GetValue(v), map);
                if (!ReferenceEquals(fv, Skip)) f.SetValue(copy, fv);
            }
            return copy;
        }
    }
}
