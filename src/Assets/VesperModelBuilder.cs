/*
 * Loads the converted model once and turns it into a character hierarchy: a root holding Visual,
 * one pivot per leg carrying the leg mesh and its leg rings, and a HeadGroup with every other
 * part. Init must run first, because Height, HeadCenter and Build all read Source. Build places
 * the legs in a first pass so the leg rings in the second pass can be attached to the nearest leg
 * pivot. It then adds the ChildLocator, the animator wired to these transforms and, for the
 * playable body, footsteps and a capsule hurtbox. Every renderer it adds, glow shells included, is
 * reported through rendererInfos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using VesperMod.Components;
using Object = UnityEngine.Object;


namespace VesperMod.Assets
{
    /// <summary>
    /// Assembles the hierarchy and the ChildLocator codes from the converted mesh.
    ///
    ///  - Visual/{Leg}Pivot pivots at each leg's top, with its leg rings; Visual/HeadGroup with every other part
    ///  - ChildLocator pairs: Base (root), Head, Muzzle (Head/Muzzle), Center (mid torso)
    ///  - one hurtbox collider on its own entityPrecise child
    /// </summary>
    internal static class VesperModelBuilder
    {
        internal const string ChildBase = "Base";
        internal const string ChildHead = "Head";
        internal const string ChildMuzzle = "Muzzle";
        internal const string ChildCenter = "Center";

        internal static ObjModel.Model Source { get; private set; }

        internal static void Init()
        {
            // Scales the model by the configured meters per stud; the log line shows the resulting
            // height and triangle counts for checking.
            Source = ObjModel.Load(VesperConfig.MetersPerStud.Value);
            Log.Debug($"VESPER model converted: {Source.Parts.Count} parts, {Source.Triangles} triangles, " +
                      $"height {Source.Height:0.00} m, {Source.FlippedTriangles} triangles re-wound.");
        }

        internal static float Height => Source.Height;
        internal static Vector3 HeadCenter
        {
            get
            {
                ObjModel.Part head = Source.Find(ObjModel.HeadGroup);
                // Without a part named ObjModel.HeadGroup, this falls back to 90% of the height on
                // the centre axis, matching the placeholder head Build creates. A 2 m model gives
                // (0, 1.8, 0).
                return head != null ? head.Center : new Vector3(0f, Source.Height * 0.9f, 0f);
            }
        }

        /// <summary>
        /// Character root plus geometry. Mesh and parent transforms are all LOCAL.
        /// </summary>
        internal static GameObject Build(string name, bool withHurtbox, out List<CharacterModel.RendererInfo> rendererInfos)
        {
            rendererInfos = new List<CharacterModel.RendererInfo>();
            var root = new GameObject(name);

            Transform visual = Node("Visual", root.transform, Vector3.zero); // model space == local space at unity scale
            Transform headGroup = Node("HeadGroup", visual, Vector3.zero);

            var legs = new List<Transform>();
            var legRings = new List<Transform>();
            var neckRings = new List<Transform>();
            var legPivots = new Dictionary<string, Transform>();
            Transform head = null;

            foreach (var part in Source.Parts)
            {
                if (!IsLeg(part.Name)) { continue; }
                // The pivot sits at the top of the leg: centre y 0.5 and height 1 give a pivot at
                // y 1.0.
                Vector3 pivot = part.Center + Vector3.up * part.Size.y * 0.5f;
                var pivotNode = Node(part.Name + "Pivot", visual, pivot);
                // Passing the pivot as the parent's model position puts the mesh at centre minus
                // pivot, (0, -0.5, 0) in that example, so rotating the pivot swings the leg from
                // its top.
                Part(part, pivotNode, pivot, VesperAssets.MatVoid, rendererInfos, true);
                legPivots[part.Name] = pivotNode;
                legs.Add(pivotNode);
            }
            foreach (var part in Source.Parts)
            {
                if (IsLeg(part.Name)) { continue; }
                // The match is case-insensitive, so any part with "ring" in its name gets the ring
                // material and no glow. Only names starting with exactly "Legring" go to a leg.
                bool ring = part.Name.IndexOf("ring", StringComparison.OrdinalIgnoreCase) >= 0;
                if (ring && part.Name.StartsWith("Legring", StringComparison.Ordinal))
                {
                    Transform legPivot = NearestLeg(part, legPivots);
                    // The pivot's localPosition equals its model position because Visual sits at
                    // the root's origin. With no legs, NearestLeg returns null and the ring stays
                    // under Visual.
                    Transform legRing = legPivot
                        ? Part(part, legPivot, legPivot.localPosition, VesperAssets.MatRing, rendererInfos)
                        : Part(part, visual, Vector3.zero, VesperAssets.MatRing, rendererInfos);
                    legRings.Add(legRing);
                }
                else
                {
                    // Every other part, neck rings included, goes under HeadGroup so it moves with
                    // the head.
                    Transform partNode = Part(part, headGroup, Vector3.zero, ring ? VesperAssets.MatRing : VesperAssets.MatVoid, rendererInfos, !ring);
                    if (ring) { neckRings.Add(partNode); } // neck rings ride the head group
                    if (part.Name == ObjModel.HeadGroup) { head = partNode; }
                }
            }
            // Orders legRings to match legs, by the index of each ring's parent pivot; rings left
            // under Visual have index -1 and sort first.
            legRings.Sort((a, b) => legs.IndexOf(a.parent).CompareTo(legs.IndexOf(b.parent)));

            // The placeholder head at 90% height guarantees that Head and Muzzle always exist for
            // the ChildLocator.
            if (!head) { head = Node("Head", headGroup, new Vector3(0f, Source.Height * 0.9f, 0f)); }
            // Muzzle sits 0.2 m ahead of the head along its local forward axis.
            Transform muzzle = Node("Muzzle", head, new Vector3(0f, 0f, 0.2f));
            // Center hangs off the root, not Visual, so it does not move with the Visual tree. For
            // a 2 m model, 55% puts it at 1.1 m.
            Transform center = Node("Center", root.transform, new Vector3(0f, Source.Height * 0.55f, 0f));

            var locator = root.AddComponent<ChildLocator>();
            locator.transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = ChildBase, transform = root.transform },
                new ChildLocator.NameTransformPair { name = ChildHead, transform = head },
                new ChildLocator.NameTransformPair { name = ChildMuzzle, transform = muzzle },
                new ChildLocator.NameTransformPair { name = ChildCenter, transform = center }
            };

            // Only the body built with a hurtbox gets footsteps; the other one is flagged
            // displayMode on the animator.
            if (withHurtbox)
            {
                root.AddComponent<VesperFootsteps>();
            }
            var animator = root.AddComponent<VesperModelAnimator>();
            animator.visual = visual; animator.headGroup = headGroup; animator.head = head;
            animator.legs = legs.ToArray(); animator.legRings = legRings.ToArray(); animator.neckRings = neckRings.ToArray();
            animator.displayMode = !withHurtbox;
            root.AddComponent<VesperSoundbankLoader>();
            root.AddComponent<VesperMenuLook>();

            if (withHurtbox)
            {
                // One hurtbox collider, on its own entityPrecise layer child, as tall as the
                // converted mesh.
                var hbGo = new GameObject("MainHurtbox");
                hbGo.transform.SetParent(root.transform, false);
                hbGo.layer = LayerIndex.entityPrecise.intVal;
                var cap = hbGo.AddComponent<CapsuleCollider>();
                cap.direction = 1; // Y
                cap.radius = 0.55f;
                // The height equals the model's and the centre sits at half height, so the capsule
                // spans from the feet at y 0 to the top. A model shorter than 1.1 m, twice the
                // radius, makes Unity treat the capsule as a sphere.
                cap.height = Source.Height;
                cap.center = new Vector3(0f, Source.Height * 0.5f, 0f);
            }

            return root;
        }

        private static bool IsLeg(string name) => name.StartsWith("Leg") && !name.StartsWith("Legring");

        private static Transform NearestLeg(ObjModel.Part ring, Dictionary<string, Transform> legPivots)
        {
            // Distance is measured in XZ only, so a ring at any height on a leg matches that leg's
            // pivot. A strict comparison keeps the first pivot on ties, and the result is null
            // when there are no pivots.
            var xz = new Vector2(ring.Center.x, ring.Center.z);
            Transform best = null;
            float bestDist = float.MaxValue;
            foreach (var leg in legPivots.Values)
            {
                var p = new Vector2(leg.localPosition.x, leg.localPosition.z);
                float sq = (xz - p).sqrMagnitude;
                if (sq < bestDist) { bestDist = sq; best = leg; }
            }
            return best;
        }

        private static Transform Node(string name, Transform parent, Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            return go.transform;
        }

        private static Transform Part(ObjModel.Part part, Transform parent, Vector3 parentModelPos, Material mat,
                                       List<CharacterModel.RendererInfo> infos, bool glow = false)
        {
            // The local position is the part centre minus the parent's model-space position, which
            // keeps each part where the converted mesh had it.
            var t = Node(part.Name, parent, part.Center - parentModelPos);
            AddRenderer(t.gameObject, part.Mesh, mat, ShadowCastingMode.On, infos);
            if (glow && VesperAssets.MatVoidGlow)
            {
                // A 0.07 m glow shell around the part, scaled from the part's bounds and parented
                // to the part so it follows it.
                var glowT = Node(part.Name + "Glow", t, Vector3.zero);
                var sz = part.Size;
                // Adds 0.07 m to each extent: a part 0.5 m wide gets a factor of 1.14. The 0.01
                // floor stops flat parts from dividing by zero and caps the factor at 8.
                glowT.localScale = new Vector3(1f + 0.07f / Mathf.Max(sz.x, 0.01f),
                                               1f + 0.07f / Mathf.Max(sz.y, 0.01f),
                                               1f + 0.07f / Mathf.Max(sz.z, 0.01f));
                AddRenderer(glowT.gameObject, part.Mesh, VesperAssets.MatVoidGlow, ShadowCastingMode.Off, infos);
            }
            return t;
        }

        private static void AddRenderer(GameObject go, Mesh mesh, Material mat, ShadowCastingMode shadows,
                                        List<CharacterModel.RendererInfo> infos)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = shadows;
            // Renderers with shadows off are marked to ignore overlays. In this class only the
            // glow shells are added that way, so the shadow mode doubles as the glow flag.
            infos.Add(new CharacterModel.RendererInfo
            {
                renderer = mr,
                defaultMaterial = mat,
                defaultShadowCastingMode = shadows,
                ignoreOverlays = shadows == ShadowCastingMode.Off
            });
        }
    }
}
