/*
 * Breaks an animated model into loose physics pieces. It disables the animator and moves the head,
 * neck rings and legs under a new object. Each piece with a usable mesh gets colliders and a
 * rigidbody and is pushed outward and upward with a random spin. The new object destroys itself,
 * with every piece moved under it, once the given lifetime has passed.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using VesperMod.Assets;

namespace VesperMod.Components;

public class VesperRagdoll : MonoBehaviour
{
    internal const float FallbackLifetime = 12f;

    private float _lifetime;

    private float _age;

    /// <summary>
    /// Rigidbodies created in Break, in part order; pieces without colliders are moved under the
    /// ragdoll but are not listed.
    /// </summary>
    internal readonly List<Rigidbody> Bodies = new List<Rigidbody>();

    internal static int Layer => LayerIndex.debris.intVal;

    internal int PartCount { get; private set; }

    /// <summary>
    /// Returns null and leaves the model untouched when it has no animator. The animator is
    /// disabled first so its Update stops writing poses to parts that physics now owns.
    /// </summary>
    internal static VesperRagdoll Break(Transform model, float lifetime)
    {
        VesperModelAnimator animator = model ? model.GetComponent<VesperModelAnimator>() : null;
        if (!animator)
        {
            return null;
        }
        animator.enabled = false;
        VesperRagdoll ragdoll = new GameObject("VesperRagdoll").AddComponent<VesperRagdoll>();
        ragdoll._lifetime = lifetime;
        // Pieces are pushed away horizontally from a point halfway up the model.
        Vector3 center = model.position + Vector3.up * (VesperModelBuilder.Height * 0.5f);
        List<Transform> parts = new List<Transform> { animator.head };
        if (animator.neckRings != null)
        {
            parts.AddRange(animator.neckRings);
        }
        if (animator.legs != null)
        {
            parts.AddRange(animator.legs);
        }
        foreach (Transform part in parts)
        {
            if (!part)
            {
                continue;
            }
            // World position is kept, so pieces start exactly where they were drawn.
            part.SetParent(ragdoll.transform, worldPositionStays: true);
            if (AddColliders(part))
            {
                Rigidbody rigidbody = part.gameObject.AddComponent<Rigidbody>();
                rigidbody.mass = 5f;
                rigidbody.drag = 0.2f;
                rigidbody.angularDrag = 0.6f;
                rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
                rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                Vector3 outward = part.position - center;
                outward.y = 0f;
                // A part at the centre has no outward direction, so a random horizontal one is
                // used instead: the circle lies in XY, and turning it 90° about X lays it in XZ.
                Vector3 direction = outward.sqrMagnitude > 0.0001f ? outward.normalized : Quaternion.Euler(90f, 0f, 0f) * UnityEngine.Random.insideUnitCircle.normalized;
                // VelocityChange ignores the mass of 5, so each piece leaves at 1.5 to 3 outward
                // plus 1 to 2.5 upward.
                rigidbody.AddForce(direction * UnityEngine.Random.Range(1.5f, 3f) + Vector3.up * UnityEngine.Random.Range(1f, 2.5f), ForceMode.VelocityChange);
                rigidbody.AddTorque(UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(2f, 6f), ForceMode.VelocityChange);
                ragdoll.Bodies.Add(rigidbody);
                ragdoll.PartCount++;
            }
        }
        return ragdoll;
    }

    /// <summary>
    /// Puts the part and its meshes on the debris layer and skips meshes whose names end in "Glow".
    /// Meshes over 255 triangles get a sphere sized from their bounds, since convex mesh colliders
    /// are limited to 255 triangles; smaller meshes get a convex MeshCollider. Returns whether any
    /// collider was added.
    /// </summary>
    private static bool AddColliders(Transform part)
    {
        bool result = false;
        part.gameObject.layer = Layer;
        foreach (MeshFilter meshFilter in part.GetComponentsInChildren<MeshFilter>())
        {
            Mesh sharedMesh = meshFilter.sharedMesh;
            if (!sharedMesh || meshFilter.name.EndsWith("Glow"))
            {
                continue;
            }
            meshFilter.gameObject.layer = Layer;
            if (sharedMesh.triangles.Length / 3 > 255)
            {
                SphereCollider sphereCollider = meshFilter.gameObject.AddComponent<SphereCollider>();
                sphereCollider.center = sharedMesh.bounds.center;
                sphereCollider.radius = sharedMesh.bounds.extents.x;
            }
            else
            {
                MeshCollider meshCollider = meshFilter.gameObject.AddComponent<MeshCollider>();
                meshCollider.sharedMesh = sharedMesh;
                meshCollider.convex = true;
            }
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Destroying this root also removes every piece moved under it.
    /// </summary>
    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= _lifetime)
        {
            Destroy(gameObject);
        }
    }
}
