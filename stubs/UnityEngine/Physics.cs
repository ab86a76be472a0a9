// Stand-in for UnityEngine's physics queries: a raycast against the sphere and box colliders that
// a test or the example places (boxes are axis-aligned), filtered by layer mask and triggers.
// With no collider placed, nothing is hit.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit
    {
        public float distance { get; set; }
        public Vector3 point { get; set; }
    }

    public abstract class Collider : Component
    {
        private static readonly List<Collider> All = new List<Collider>();

        protected Collider()
        {
            All.Add(this);
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        internal static IEnumerable<Collider> Live()
        {
            All.RemoveAll(collider => !collider);
            return All.ToArray();
        }

        internal override Component CloneFor(GameObject owner)
        {
            Component clone = base.CloneFor(owner);
            All.Add((Collider)clone);
            return clone;
        }

        // Distance along the unit ray to the first surface, or NaN when the ray misses.
        internal abstract float Intersect(Vector3 origin, Vector3 direction);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override float Intersect(Vector3 origin, Vector3 direction)
        {
            Vector3 toOrigin = origin - (transform.position + center);
            float b = Vector3.Dot(toOrigin, direction);
            float c = toOrigin.sqrMagnitude - (radius * radius);
            float discriminant = (b * b) - c;
            if (discriminant < 0f)
            {
                return float.NaN;
            }

            float root = (float)Math.Sqrt(discriminant);
            float near = -b - root;
            float far = -b + root;
            // A ray that starts inside the sphere hits at distance 0 here. Unity's Raycast reports
            // no hit on a collider that contains the ray's origin.
            return near >= 0f ? near : far >= 0f ? 0f : float.NaN;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override float Intersect(Vector3 origin, Vector3 direction)
        {
            // The box uses only the world position, ignoring rotation and scale. Unity's
            // BoxCollider follows the transform's rotation and scale.
            Vector3 middle = transform.position + center;
            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = Axis(origin, axis);
                float d = Axis(direction, axis);
                float low = Axis(middle, axis) - (Axis(size, axis) * 0.5f);
                float high = Axis(middle, axis) + (Axis(size, axis) * 0.5f);
                if (Math.Abs(d) < 1e-8f)
                {
                    if (o < low || o > high)
                    {
                        return float.NaN;
                    }

                    continue;
                }

                float t1 = (low - o) / d;
                float t2 = (high - o) / d;
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }

            return enter > exit || exit < 0f ? float.NaN : Math.Max(enter, 0f);
        }

        private static float Axis(Vector3 value, int axis) => axis == 0 ? value.x : axis == 1 ? value.y : value.z;
    }

    public static class Physics
    {
        /// <summary>
        /// Gravity is fixed and read-only here. Unity lets Physics.gravity be set.
        /// </summary>
        public static Vector3 gravity { get; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 unit = direction.normalized;
            float best = float.PositiveInfinity;
            foreach (Collider collider in Collider.Live())
            {
                if (!collider.enabled || !collider.gameObject.activeInHierarchy
                    || (layerMask & (1 << collider.gameObject.layer)) == 0
                    || (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                float distance = collider.Intersect(origin, unit);
                if (distance <= maxDistance && distance < best)
                {
                    best = distance;
                    hitInfo = new RaycastHit { distance = distance, point = origin + (unit * distance) };
                }
            }

            return !float.IsPositiveInfinity(best);
        }
    }
}
