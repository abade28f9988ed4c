// Stand-in for the engine's physics: colliders with world bounds, rigidbodies as plain holders,
// and queries answered from the scene's enabled colliders. No simulation.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic = 2 }
    public enum RigidbodyInterpolation { None, Interpolate }

    public class Collider : Component
    {
        bool isEnabled = true;
        public bool enabled { get => isEnabled; set => isEnabled = value; }
        public bool isTrigger { get; set; }
        protected virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one);

        /// <summary>World bounds: the local box's corners through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Vector3 e = local.extents;
                Bounds world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return world;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        protected override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        protected override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        protected override Bounds LocalBounds => new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
    }

    /// <summary>
    /// Only stores values: nothing moves the body or applies gravity, unlike Unity's simulation.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class Collision
    {
        public Collider collider { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();
        static (int, int) Pair(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID());

        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (a == null || b == null) return;
            if (ignore) Ignored.Add(Pair(a, b)); else Ignored.Remove(Pair(a, b));
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => a != null && b != null && Ignored.Contains(Pair(a, b));

        static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        /// <summary>
        /// The default mask here is every layer, where Unity's default skips the Ignore Raycast
        /// layer.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) => RaycastAll(origin, direction, maxDistance, ~0, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            Vector3 d = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            // Tests each collider's world bounding box, not its shape, and counts a collider
            // containing the origin as a hit at distance 0; Unity misses colliders the ray starts
            // inside.
            foreach (Collider c in Live(layerMask, triggers))
                if (RayHitsBox(origin, d, c.bounds, out float t) && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = t, point = origin + d * t });
            return hits.ToArray();
        }
        /// <summary>Slab test of a ray against a box; t is the entry distance (0 when inside).</summary>
        static bool RayHitsBox(Vector3 o, Vector3 d, Bounds b, out float t)
        {
            float near = 0f, far = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < b.min[i] || o[i] > b.max[i]) { t = 0f; return false; }
                    continue;
                }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                near = Mathf.Max(near, t1);
                far = Mathf.Min(far, t2);
                if (near > far) { t = 0f; return false; }
            }
            t = near;
            return true;
        }
    }

    public struct LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "Props", "Room", "InteractableObject", "Colliders", "Enemies" };
        /// <summary>
        /// Names come from this fixed table, not from the project's layer settings.
        /// </summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }
}
