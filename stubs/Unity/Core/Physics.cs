// Stand-in for the Unity engine: physics queries (Raycast, Linecast, CheckBox) against the enabled colliders
// of active objects, honouring the layer mask and triggers; colliders, layers and masks.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    /// <summary>
    /// Layer names resolve through a fixed table in this stub, not through the project's tag and
    /// layer settings as in Unity, so a layer that exists only in those settings is unknown here.
    /// </summary>
    public struct LayerMask
    {
        // The engine's built-in layers and the game's own layers.
        static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Player"] = 3, ["Water"] = 4, ["UI"] = 5,
            ["Props"] = 6, ["Room"] = 8, ["InteractableObject"] = 9, ["Colliders"] = 11, ["Enemies"] = 19,
            ["MapHazards"] = 21, ["PlaceableShipObjects"] = 26, ["PlacementBlocker"] = 27
        };

        // -1 for a name that is no layer.
        public static int NameToLayer(string layerName)
            => layerName != null && layers.TryGetValue(layerName, out int l) ? l : -1;

        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }

    public struct Ray
    {
        Vector3 o, d;

        public Ray(Vector3 origin, Vector3 direction)
        {
            o = origin;
            d = direction.normalized;
        }

        public Vector3 origin { get => o; set => o = value; }
        public Vector3 direction { get => d; set => d = value.normalized; }
    }

    public struct RaycastHit
    {
        internal Collider col;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => col;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger;

        // Distance along a unit ray to where it enters the shape; a ray starting inside hits nothing.
        internal virtual bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Only BoxCollider overrides Cast and Overlaps in this stub, so Raycast, Linecast and
        /// CheckBox pass through every other kind of collider, which Unity's queries would hit.
        /// </summary>
        internal virtual bool Overlaps(Physics.Box box) => false;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal Physics.Box World()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            return new Physics.Box
            {
                center = t.TransformPoint(center),
                rotation = t.rotation,
                half = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f
            };
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Physics.Box b = World();
            Quaternion inv = Quaternion.Inverse(b.rotation);
            Vector3 o = inv * (origin - b.center), d = inv * dir;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            distance = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float h = b.half[i];
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -h || o[i] > h) return false;
                    continue;
                }
                float t1 = (-h - o[i]) / d[i], t2 = (h - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            var n = Vector3.zero;
            n[axis] = sign;
            distance = tmin;
            normal = b.rotation * n;
            return true;
        }

        internal override bool Overlaps(Physics.Box box) => Physics.BoxesOverlap(World(), box);
    }

    // A mesh shape; the stand-in keeps it but physics queries don't test meshes.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
    }

    // A walking capsule: Move slides it by the motion and keeps it standing on floors it reaches going down.
    // It is not itself hit by queries.
    public class CharacterController : Collider
    {
        public Vector3 center;
        public float height = 2f;
        public float radius = 0.5f;
        public float stepOffset = 0.3f;
        public float skinWidth = 0.08f;
        public bool isGrounded { get; private set; }

        /// <summary>
        /// Unlike Unity's Move, this one returns no collision flags, makes no capsule sweep (radius
        /// plays no part) and never stops at walls or ceilings; the whole horizontal and upward
        /// motion is applied.
        /// </summary>
        public void Move(Vector3 motion)
        {
            Transform t = transform;
            Vector3 now = t.position;
            Vector3 next = now + motion;
            float feet = center.y - height * 0.5f; // feet height relative to the position
            isGrounded = false;
            if (motion.y <= 0f)
            {
                // A floor under the feet within the fall (or a step) stops it.
                var from = new Vector3(next.x, now.y + feet + stepOffset, next.z);
                // The character's own layer is left out of the floor search, so a floor on the
                // same layer is never found here, unlike Unity, where the layer collision matrix
                // decides.
                int mask = Physics.DefaultRaycastLayers & ~(1 << gameObject.layer);
                // The ray starts stepOffset above the feet and reaches skinWidth below where the
                // fall ends. For example, with motion.y -0.1, stepOffset 0.3 and skinWidth 0.08,
                // it is 0.48 long, so a floor up to 0.18 below the feet catches it. Such a floor
                // pulls the character further down than the motion asked, which Unity's Move does
                // not do.
                if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, stepOffset - motion.y + skinWidth, mask, QueryTriggerInteraction.Ignore))
                {
                    next.y = hit.point.y - feet;
                    isGrounded = true;
                }
            }
            t.position = next;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        // UseGlobal hits triggers, the engine's default setting.
        const bool queriesHitTriggers = true;

        // An oriented box in world space.
        internal struct Box
        {
            public Vector3 center, half;
            public Quaternion rotation;
        }

        static bool Counts(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (c.destroyed || !c.enabled || c.gameObject is null || !c.gameObject.activeInHierarchy) return false;
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            // Under UseGlobal triggers are always hit, because the setting is a constant in this
            // stub; Unity's Physics.queriesHitTriggers defaults to true but can be turned off at
            // run time.
            if (c.isTrigger)
                return q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return true;
        }

        // The nearest hit along the ray within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            bool any = false;
            float best = maxDistance;
            foreach (var list in Registry.ListsFor(typeof(Collider)))
                foreach (Object o in list)
                {
                    var c = (Collider)o;
                    if (!Counts(c, layerMask, queryTriggerInteraction)) continue;
                    if (!c.Cast(origin, dir, out float d, out Vector3 n) || d > best) continue;
                    best = d;
                    any = true;
                    hitInfo = new RaycastHit { col = c, distance = d, point = origin + dir * d, normal = n };
                }
            return any;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out _, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // Whether any collider overlaps the turned box.
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Box { center = center, half = halfExtents, rotation = orientation };
            foreach (var list in Registry.ListsFor(typeof(Collider)))
                foreach (Object o in list)
                {
                    var c = (Collider)o;
                    if (Counts(c, layermask, queryTriggerInteraction) && c.Overlaps(box)) return true;
                }
            return false;
        }

        // Separating axis test of two oriented boxes.
        internal static bool BoxesOverlap(Box a, Box b)
        {
            Vector3[] ax = { a.rotation * Vector3.right, a.rotation * Vector3.up, a.rotation * Vector3.forward };
            Vector3[] bx = { b.rotation * Vector3.right, b.rotation * Vector3.up, b.rotation * Vector3.forward };
            Vector3 t = b.center - a.center;
            var axes = new List<Vector3>(15);
            axes.AddRange(ax);
            axes.AddRange(bx);
            foreach (Vector3 u in ax)
                foreach (Vector3 v in bx)
                {
                    Vector3 c = Vector3.Cross(u, v);
                    if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized);
                }
            foreach (Vector3 l in axes)
            {
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += a.half[i] * Math.Abs(Vector3.Dot(ax[i], l));
                    rb += b.half[i] * Math.Abs(Vector3.Dot(bx[i], l));
                }
                if (Math.Abs(Vector3.Dot(t, l)) > ra + rb) return false;
            }
            return true;
        }
    }
}
