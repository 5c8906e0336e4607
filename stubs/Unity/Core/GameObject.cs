// Stand-in for the Unity engine: GameObject (components, active state, tag, layer, Find, primitives).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only Cube and Quad are defined in this stub, with the same numbers as in Unity; Unity's enum
    /// also has Sphere, Capsule, Cylinder and Plane.
    /// </summary>
    public enum PrimitiveType
    {
        Cube = 3,
        Quad = 5
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool dontDestroyOnLoad;
        public int layer;
        /// <summary>
        /// Any string can be stored as the tag in this stub, while Unity throws when a tag that is
        /// not defined in the project is assigned.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            objName = name;
            // A Transform subclass (RectTransform) named among the components takes the Transform's place.
            Type tt = typeof(Transform);
            foreach (Type c in components)
                if (typeof(Transform).IsAssignableFrom(c)) tt = c;
            var t = (Transform)Engine.Create(tt);
            Engine.Attach(this, t);
            foreach (Type c in components)
                if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }

        public Transform transform => (Transform)components[0];

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (Transform t = transform; t != null; t = t.parentT)
                    if (!t.gameObject.active) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.Refresh(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);
            // What the component requires comes first.
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            var c = (Component)Engine.Create(componentType);
            Engine.Attach(this, c);
            if (c is MonoBehaviour mb) Engine.RefreshBehaviour(mb, activeInHierarchy);
            return c;
        }

        // A RectTransform takes the place of the Transform, keeping its place in the hierarchy.
        Transform ReplaceTransform(Type type)
        {
            Transform old = transform;
            if (type.IsInstanceOfType(old)) return old;
            var t = (Transform)Engine.Create(type);
            t.gameObject = this;
            t.lpos = old.lpos;
            t.lrot = old.lrot;
            t.lscale = old.lscale;
            t.parentT = old.parentT;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = t;
            foreach (Transform child in old.children)
            {
                child.parentT = t;
                t.children.Add(child);
            }
            old.children.Clear();
            old.parentT = null;
            old.destroyed = true;
            Registry.Remove(old);
            components[0] = t;
            return t;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
            => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            Collect(this, type, list, true, includeInactive, true);
            return list.Count > 0 ? list[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, typeof(T), list, true, includeInactive, false);
            return list.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parentT)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }

        // Depth first, the object itself first; children only when deep.
        static bool Collect<T>(GameObject go, Type type, List<T> into, bool deep, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (Component c in go.components)
            {
                if (c.destroyed || !type.IsInstanceOfType(c)) continue;
                into.Add((T)(object)c);
                if (firstOnly) return true;
            }
            if (!deep) return false;
            foreach (Transform child in go.transform.children)
                if (Collect(child.gameObject, type, into, true, includeInactive, firstOnly)) return true;
            return false;
        }

        // ---- find ----
        // An active object by name, or by path "a/b/c" from a root.
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name.StartsWith("/");
            string path = rooted ? name.Substring(1) : name;
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (Object o in Registry.Of(typeof(GameObject)))
            {
                var go = (GameObject)o;
                if (!go.activeInHierarchy) continue;
                if (slash < 0)
                {
                    if (go.objName == path && (!rooted || go.transform.parentT == null)) return go;
                    continue;
                }
                if (go.objName != first || (rooted && go.transform.parentT != null)) continue;
                Transform t = go.transform.Find(path.Substring(slash + 1));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        // A primitive: mesh filter, renderer and the matching collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Each call makes its own new Mesh named after the type. Unity instead gives every
            // primitive of a kind the same built-in mesh, with the shape's geometry.
            var mesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }
}
