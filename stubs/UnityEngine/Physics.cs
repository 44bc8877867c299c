// Stand-in for Unity's physics queries (UnityEngine): colliders, Raycast and OverlapSphere, and
// rigidbodies that hold what is set on them. No simulation: each collider is a distance field
// (sphere, capsule, box, or a mesh's bounds) that the queries march against.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        /// <summary>Signed distance from a point to the shape, in the collider's local space.</summary>
        internal abstract float LocalDistance(Vector3 local);

        internal float Distance(Vector3 world)
        {
            var scale = transform.lossyScale;
            // The smallest scale under-reaches, which keeps the march from stepping through a shape.
            return LocalDistance(transform.InverseTransformPoint(world)) * Math.Min(Math.Abs(scale.x), Math.Min(Math.Abs(scale.y), Math.Abs(scale.z)));
        }

        /// <summary>
        /// Marches along the ray by the distance to the shape, grown by <paramref name="radius"/>.
        /// A ray that starts inside the shape does not hit it.
        /// </summary>
        internal bool Cast(Vector3 origin, Vector3 direction, float maxDistance, float radius, out float distance)
        {
            distance = 0f;
            if (Distance(origin) - radius <= 0f)
            {
                return false;
            }
            for (var i = 0; i < 256 && distance <= maxDistance; i++)
            {
                var d = Distance(origin + direction * distance) - radius;
                if (d < 1e-3f)
                {
                    return true;
                }
                distance += d;
            }
            return false;
        }

        internal Vector3 Normal(Vector3 p)
        {
            const float e = 1e-3f;
            return new Vector3(
                Distance(p + new Vector3(e, 0f, 0f)) - Distance(p - new Vector3(e, 0f, 0f)),
                Distance(p + new Vector3(0f, e, 0f)) - Distance(p - new Vector3(0f, e, 0f)),
                Distance(p + new Vector3(0f, 0f, e)) - Distance(p - new Vector3(0f, 0f, e))).normalized;
        }

        protected static float BoxDistance(Vector3 p, Vector3 center, Vector3 extents)
        {
            var q = new Vector3(Math.Abs(p.x - center.x) - extents.x, Math.Abs(p.y - center.y) - extents.y, Math.Abs(p.z - center.z) - extents.z);
            var outside = new Vector3(Math.Max(q.x, 0f), Math.Max(q.y, 0f), Math.Max(q.z, 0f)).magnitude;
            return outside + Math.Min(Math.Max(q.x, Math.Max(q.y, q.z)), 0f);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override float LocalDistance(Vector3 p) => (p - center).magnitude - radius;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        internal override float LocalDistance(Vector3 p)
        {
            var axis = direction == 0 ? new Vector3(1f, 0f, 0f) : direction == 1 ? Vector3.up : Vector3.forward;
            var half = Math.Max(0f, height * 0.5f - radius);
            var along = Mathf.Clamp(Vector3.Dot(p - center, axis), -half, half);
            return (p - (center + axis * along)).magnitude - radius;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override float LocalDistance(Vector3 p) => BoxDistance(p, center, size * 0.5f);
    }

    /// <summary>Stands as the box of its mesh's bounds.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;

        internal override float LocalDistance(Vector3 p) =>
            sharedMesh ? BoxDistance(p, sharedMesh.bounds.center, sharedMesh.bounds.extents) : float.PositiveInfinity;
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool isKinematic;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;

        /// <summary>
        /// This adds force / mass to velocity at once, with no time step. In Unity, ForceMode.Force
        /// is applied over the physics step, so it is scaled by the step's length as well as by
        /// mass.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += mode == ForceMode.VelocityChange ? force : force / mass;

        /// <summary>
        /// This divides by mass. Unity divides torque by the body's inertia tensor.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode) => angularVelocity += mode == ForceMode.VelocityChange ? torque : torque / mass;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Colliders(int layerMask) =>
            Engine.All<Collider>().Where(c => (layerMask & (1 << c.gameObject.layer)) != 0);

        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
            Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, query);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, query);

        /// <summary>The nearest hit; the stand-in has no triggers, so the query mode changes nothing.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default;
            var found = false;
            direction = direction.normalized;
            foreach (var collider in Colliders(layerMask))
            {
                if (collider.Cast(origin, direction, maxDistance, 0f, out var distance) && distance <= maxDistance && (!found || distance < hit.distance))
                {
                    found = true;
                    var point = origin + direction * distance;
                    hit = new RaycastHit { point = point, normal = collider.Normal(point), distance = distance, collider = collider };
                }
            }
            return found;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query) =>
            Colliders(layerMask).Where(c => c.Distance(position) <= radius).ToArray();
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum ForceMode
    {
        Force,
        VelocityChange
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        ContinuousSpeculative
    }
}
