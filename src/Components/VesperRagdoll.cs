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

    internal readonly List<Rigidbody> Bodies = new List<Rigidbody>();

    internal static int Layer => LayerIndex.debris.intVal;

    internal int PartCount { get; private set; }

    /// <summary>
    /// Returns null when the model has no animator. The animator is disabled first so it stops
    /// overwriting the parts after they are detached.
    /// </summary>
    internal static VesperRagdoll Break(Transform model, float lifetime)
    {
        VesperModelAnimator vesperModelAnimator = (model ? model.GetComponent<VesperModelAnimator>() : null);
        if (!vesperModelAnimator)
        {
            return null;
        }
        vesperModelAnimator.enabled = false;
        VesperRagdoll vesperRagdoll = new GameObject("VesperRagdoll").AddComponent<VesperRagdoll>();
        vesperRagdoll._lifetime = lifetime;
        Vector3 vector = model.position + Vector3.up * (VesperModelBuilder.Height * 0.5f);
        List<Transform> list = new List<Transform> { vesperModelAnimator.head };
        if (vesperModelAnimator.neckRings != null)
        {
            list.AddRange(vesperModelAnimator.neckRings);
        }
        if (vesperModelAnimator.legs != null)
        {
            list.AddRange(vesperModelAnimator.legs);
        }
        foreach (Transform item in list)
        {
            if (!item)
            {
                continue;
            }
            // Parts move under the ragdoll root and keep their world pose; destroying that root
            // later takes them all with it.
            item.SetParent(vesperRagdoll.transform, worldPositionStays: true);
            // A part with no collidable mesh gets no rigidbody and isn't counted.
            if (AddColliders(item))
            {
                Rigidbody rigidbody = item.gameObject.AddComponent<Rigidbody>();
                rigidbody.mass = 5f;
                rigidbody.drag = 0.2f;
                rigidbody.angularDrag = 0.6f;
                rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
                rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                Vector3 vector2 = item.position - vector;
                vector2.y = 0f;
                // A part at the centre has no outward direction, so a random horizontal one is
                // used instead: the circle lies in XY, and turning it 90° about X lays it in XZ.
                Vector3 normalized = (((vector2.sqrMagnitude > 0.0001f) ? vector2.normalized : (Quaternion.Euler(90f, 0f, 0f) * (Vector3)UnityEngine.Random.insideUnitCircle.normalized)));
                rigidbody.AddForce(normalized * UnityEngine.Random.Range(1.5f, 3f) + Vector3.up * UnityEngine.Random.Range(1f, 2.5f), ForceMode.VelocityChange);
                rigidbody.AddTorque(UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(2f, 6f), ForceMode.VelocityChange);
                vesperRagdoll.Bodies.Add(rigidbody);
                vesperRagdoll.PartCount++;
            }
        }
        return vesperRagdoll;
    }

    private static bool AddColliders(Transform part)
    {
        bool result = false;
        part.gameObject.layer = Layer;
        MeshFilter[] componentsInChildren = part.GetComponentsInChildren<MeshFilter>();
        foreach (MeshFilter meshFilter in componentsInChildren)
        {
            Mesh sharedMesh = meshFilter.sharedMesh;
            if (!sharedMesh || meshFilter.name.EndsWith("Glow"))
            {
                continue;
            }
            meshFilter.gameObject.layer = Layer;
            // Meshes over 255 triangles get a sphere, since a convex MeshCollider is limited to
            // 255 triangles.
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

    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= _lifetime)
        {
            UnityEngine.Object.Destroy(base.gameObject);
        }
    }
}
