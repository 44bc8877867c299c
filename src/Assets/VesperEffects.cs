/*
 * Loads the game's effect prefabs into static fields on the ability states and components, and
 * builds three prefabs of its own: a recoloured tracking reticle carrying a hexagon sprite, and
 * two black-hole implosion prefabs. Init assigns everything in one pass. The explosion sound is
 * decided after the explosion effect is loaded, because it inspects that prefab. The reticle needs
 * VesperIcons.HexMarker to be drawn beforehand, or it is kept without the hexagon. Each implosion
 * prefab is a Visual transform holding two void spheres and copied singularity particles, handed
 * to a VesperImplosionController.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using VesperMod.Components;
using VesperMod.States;
using Object = UnityEngine.Object;

namespace VesperMod.Assets
{
    /// <summary>
    /// Effect wiring for the new abilities. Every asset is looked up in the game first, with
    /// fallbacks where the preferred asset is missing.
    /// </summary>
    internal static class VesperEffects
    {
        /// <summary>
        /// SingularityKey is read by AddSingularityParticles; the two material keys are read by
        /// CreateImplosionPrefab, for the back and the front sphere.
        /// </summary>
        internal const string SingularityKey = "RoR2/DLC1/ElementalRingVoid/ElementalRingVoidBlackHole.prefab";
        internal const string VoidSurfaceKey = "RoR2/Base/Common/matVoidDeathBombAreaIndicatorFront.mat";
        internal const string VoidBackKey = "RoR2/Base/Common/matVoidDeathBombAreaIndicatorBack.mat";

        internal static void Init()
        {
            Expend.TracerPrefab = VesperAssets.LoadEffect(
                "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamTracer.prefab",
                "RoR2/Base/Golem/TracerGolem.prefab");
            Expend.HitEffectPrefab = VesperAssets.LoadEffect(
                "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamImpact.prefab",
                "RoR2/Base/Common/VFX/Hitspark1.prefab");
            Expend.MuzzleFlashPrefab = VesperAssets.LoadEffect(
                "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamMuzzleflash.prefab");

            Dialate.ExplosionEffectPrefab = VesperAssets.LoadEffect(
                "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosion.prefab",
                "RoR2/Base/Nullifier/NullifierExplosion.prefab");
            // Only register a sound event when the explosion effect doesn't already play one itself.
            Dialate.ExplodeSoundEvent = ExplosionSoundUnlessBuiltIn(Dialate.ExplosionEffectPrefab,
                VesperSounds.DialateExplode, "nseVesperDialateExplode");

            // Built here rather than loaded; the field is left null when the Huntress indicator
            // prefab cannot be found.
            VesperTracker.IndicatorPrefab = CreateHexIndicator();

            Tunnel.BlinkEffectPrefab = VesperAssets.LoadEffect(
                "RoR2/DLC1/VoidSurvivor/VoidBlinkMuzzleflash.prefab",
                "RoR2/Base/Huntress/HuntressBlinkEffect.prefab");

            AimForcefeed.AreaIndicatorPrefab = VesperAssets.Load<GameObject>(
                "RoR2/Base/Huntress/HuntressArrowRainIndicator.prefab");

            VesperImplosionController.DetonationEffectPrefab = VesperAssets.LoadEffect(
                "RoR2/Base/Nullifier/NullifierDeathBombExplosion.prefab",
                "RoR2/Base/Nullifier/NullifierExplosion.prefab",
                "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosion.prefab");
            // Both implosion prefabs get the same visuals. They differ only in deathMode, and in
            // the death variant waiting VesperImplosionController.DeathDelay before it starts.
            VesperImplosionController.Prefab = CreateImplosionPrefab("VesperImplosion", deathMode: false);
            VesperImplosionController.DeathPrefab = CreateImplosionPrefab("VesperDeathImplosion", deathMode: true);
        }

        // ----- sounds

        private static NetworkSoundEventDef ExplosionSoundUnlessBuiltIn(GameObject effect, string eventName,
                                                                        string defName)
        {
            // A missing effect prefab yields no built-in sound name, so a sound event is still
            // created for it.
            string builtIn = effect ? effect.GetComponent<EffectComponent>()?.soundName : null;
            if (!string.IsNullOrEmpty(builtIn))
            {
                Log.Debug(effect.name + " plays '" + builtIn + "' itself; no extra sound event.");
                return null;
            }
            NetworkSoundEventDef def = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            def.name = defName;
            def.eventName = eventName;
            // Registration can fail; then null is returned, which leaves Dialate with no extra
            // sound event, the same as the built-in case.
            return R2API.ContentAddition.AddNetworkSoundEventDef(def) ? def : null;
        }

        // ----- the tracking reticle: the Huntress' tracking indicator, recoloured and sporting
        //       a hexagon.

        private static GameObject CreateHexIndicator()
        {
            GameObject src = VesperAssets.Load<GameObject>("RoR2/Base/Huntress/HuntressTrackingIndicator.prefab");
            if (!src) { return null; }

            // Works on a clone so the game's own Huntress indicator is left untouched; the clone
            // is not registered for networking.
            GameObject ind = R2API.PrefabAPI.InstantiateClone(src, "VesperTrackingIndicator", false);
            Transform holder = ind.transform.Find("Holder");
            // The host is the first sprite renderer under Holder, inactive ones included. It can
            // be a grandchild, which is why the hex copies from it before the pruning below.
            SpriteRenderer host = holder ? holder.GetComponentInChildren<SpriteRenderer>(true) : null;

            // All three must exist; otherwise the clone keeps its original art and is only
            // recoloured.
            if (holder && host && VesperIcons.HexMarker)
            {
                // The hexagon takes the host renderer's material and sorting.
                GameObject hexGo = new GameObject("Hex") { layer = host.gameObject.layer };
                // worldPositionStays false places the hex at the holder's local origin with unit
                // scale.
                hexGo.transform.SetParent(holder, false);
                SpriteRenderer hex = hexGo.AddComponent<SpriteRenderer>();
                hex.sprite = VesperIcons.HexMarker;
                hex.sharedMaterial = host.sharedMaterial;
                hex.sortingLayerID = host.sortingLayerID;
                hex.sortingOrder = host.sortingOrder;
                hex.color = new Color(1f, 0.42f, 1f, 0.6f);

                // Prune the old art last, so the host renderer is never destroyed above.
                for (int i = holder.childCount - 1; i >= 0; i--)
                {
                    Transform child = holder.GetChild(i);
                    // Iterating backwards keeps the indices valid while children are removed.
                    // DestroyImmediate is needed because Object.Destroy is deferred to the end of
                    // the frame, so the recolour loop below would still find the discarded
                    // sprites.
                    if (child != hexGo.transform) { Object.DestroyImmediate(child.gameObject); }
                }
            }
            else
            {
                Log.Warn("Tracking indicator layout changed; recolouring it without the hexagon.");
            }

            // Runs on both paths, so the sprites are still recoloured when the layout did not
            // match.
            foreach (SpriteRenderer sr in ind.GetComponentsInChildren<SpriteRenderer>(true))
            {
                // The hexagon keeps the tint set above.
                if (sr.name == "Hex") { continue; }
                // Recolour to violet, keeping each sprite's own alpha.
                sr.color = sr.name.StartsWith("Core, Dark")
                    ? new Color(0.3f, 0.03f, 0.36f, sr.color.a)
                    : new Color(1f, 0.5f, 1f, sr.color.a);
            }

            return ind;
        }

        // ----- the black hole: void spheres, ringed by the game's own singularity
        //       particles (copied, their scripts stripped so nothing else runs).

        private static GameObject CreateImplosionPrefab(string name, bool deathMode)
        {
            GameObject prefab = R2API.PrefabAPI.CreateEmptyPrefab(name, true);
            Transform visual = new GameObject("Visual").transform;
            visual.SetParent(prefab.transform, false);

            Mesh sphere = UnitSphere();
            // Each sphere is skipped on its own when its material is missing, so one material
            // alone still gives a half-drawn hole. The back sphere is added before the surface.
            Material back = VesperAssets.Load<Material>(VoidBackKey);
            if (back) { AddSphere(visual, "VoidBack", sphere, back, 1f); }
            Material surface = VesperAssets.Load<Material>(VoidSurfaceKey);
            if (surface) { AddSphere(visual, "VoidSurface", sphere, surface, 1f); }
            if (!back || !surface)
            {
                Log.Warn("Void death bomb materials not found; the black hole is missing its surface.");
            }

            // Adds nothing when the singularity prefab is missing, leaving only the spheres.
            AddSingularityParticles(visual);

            VesperImplosionController controller = prefab.AddComponent<VesperImplosionController>();
            controller.visual = visual;
            controller.deathMode = deathMode;
            // Only the death variant waits before starting; the normal one starts at once.
            controller.startDelay = deathMode ? VesperImplosionController.DeathDelay : 0f;
            return prefab;
        }

        private static Mesh UnitSphere()
        {
            // A temporary primitive is created only to borrow Unity's built-in sphere mesh.
            // Destroying the GameObject leaves that shared mesh intact, and DestroyImmediate
            // removes the primitive and its collider from the scene at once.
            GameObject s = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Mesh m = s.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(s);
            return m;
        }

        private static GameObject AddSphere(Transform parent, string name, Mesh mesh, Material mat, float scale)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localScale = Vector3.one * scale;
            // Both spheres share one mesh; only the material and name differ.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// Particle systems copied from the ElementalRingVoid black hole: name, scale, start speed
        /// (NaN keeps the original) and emission multiplier.
        /// </summary>
        private static readonly (string Path, float Scale, float Speed, float Emission)[] SingularityParticles =
        {
            ("SwingTrail, Smaller", 0.035f, float.NaN, 1f),
            ("SwingTrail, Smaller (1)", 0.117f, float.NaN, 1f),
            ("Sparks", 0.0833333351f, -4.2f, 3f),
            ("NoiseGlow", 0.036982246f, -2f, 1f)
        };

        private static void AddSingularityParticles(Transform visual)
        {
            GameObject prefab = VesperAssets.Load<GameObject>(SingularityKey);
            // Returns without a warning, unlike the per-particle case below.
            if (!prefab) { return; }

            int found = 0;
            foreach ((string path, float scale, float speed, float emission) spec in SingularityParticles)
            {
                // Searched by exact name across the whole prefab, inactive children included; the
                // first match wins.
                ParticleSystem src = prefab.GetComponentsInChildren<ParticleSystem>(true)
                    .FirstOrDefault(p => p.name == spec.path);
                if (!src)
                {
                    Log.Warn("Implosion: singularity particle '" + spec.path + "' not found.");
                    continue;
                }

                GameObject copy = Object.Instantiate(src.gameObject, visual, false);
                // Instantiate appends "(Clone)" to the name; this restores the name from the
                // table.
                copy.name = spec.path;

                foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Removes every script on the copy and on its children so the singularity's
                    // own behaviour does not run. ParticleSystem is not a MonoBehaviour, so the
                    // particle systems themselves survive.
                    Object.DestroyImmediate(script);
                }

                // Centres the copy on the hole, wherever it sat in the source prefab.
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localScale = Vector3.one * spec.scale;

                foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = ps.main;
                    // Hierarchy scaling makes particle size and spread follow the copy's small
                    // scale and any scaling applied to Visual above it.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    if (!float.IsNaN(spec.speed)) // negative: the particles drift inward, toward the hole
                    {
                        main.startSpeed = spec.speed;
                    }
                    ParticleSystem.EmissionModule em = ps.emission;
                    // Multiplies the original rate: Sparks emits three times as much, and the
                    // other systems are unchanged at 1.
                    em.rateOverTimeMultiplier *= spec.emission;
                }
                found++;
            }

            // For example, 3/4 means one listed system was not found and has already been warned
            // about.
            Log.Debug(string.Format("Implosion: copied {0}/{1} singularity particle systems.",
                found, SingularityParticles.Length));
        }
    }
}
