/*
 * Builds and holds the mod's shared materials in static fields that Init fills. Init loads
 * HGStandard first because the fallbacks in CreateMaterial need it. It then builds the ring
 * material, picks a void chest material by score, and derives the void material and its menu copy
 * from it. Last, it copies the void crab overlay into the glow shell and its menu copy. Every load
 * goes through Load, which blocks on an Addressables request and turns failures into null plus a
 * log line. Each builder therefore checks for null and either falls back or returns null. Derived
 * materials are copies that change a property only when their shader has it.
 */
using UnityEngine;

namespace VesperMod.Assets
{
    /// <summary>VESPER's materials.
    ///
    /// The black parts wear a strengthened copy of the void chest's own material, with a
    /// pink glow shell copied from the void crab's matter overlay; the rings wear void-metal
    /// trim. Menu variants of the void pair are kept alongside. Where the game's assets
    /// don't load, plain HGStandard materials stand in.</summary>
    internal static class VesperAssets
    {
        internal const string VoidChestKey = "RoR2/DLC1/VoidChest/VoidChest.prefab";
        internal const string VoidGlowKey = "RoR2/DLC1/VoidMegaCrab/matVoidCrabMatterOverlay.mat";
        internal static Shader HGStandard;
        internal static Material MatVoid;
        internal static Material MatVoidGlow;
        internal static Material MatRing;
        /// <summary>
        /// True only when MatVoid was derived from a chest material; false means it is the plain
        /// black fallback.
        /// </summary>
        internal static bool VoidMaterialFromChest;

        // Tuning for the menu variants of the void pair
        internal const float MenuGlow = 0.4f;
        internal const float MenuSparkle = 1f;
        /// <summary>
        /// Null when no chest material was found. MatVoidGlowMenu is null when the overlay doesn't
        /// load.
        /// </summary>
        internal static Material MatVoidMenu;
        internal static Material MatVoidGlowMenu;

        /// <summary>
        /// Slows the glow's scroll vectors to 15%. It also scales VoidPurple into the fallback
        /// emission colour.
        /// </summary>
        internal const float GlowScroll = 0.15f;
        /// <summary>
        /// The sparkle values are applied to the chest copy: emission power × 1.2, colour RGB ×
        /// 0.75, scroll × 0.05 and parallax × 0.1. SparkleEmission is also the ring's fresnel
        /// boost.
        /// </summary>
        internal const float SparkleEmission = 1.2f;
        internal const float SparkleColor = 0.75f;
        internal const float SparkleScroll = 0.05f;
        internal const float SparkleDepth = 0.1f;
        internal const string VoidMetalKey = "RoR2/DLC1/Common/matVoidmetalTrim.mat";
        internal const string BisonMetalKey = "RoR2/Base/Bison/matBisonMetalBall.mat";

        internal static void Init()
        {
            HGStandard = Load<Shader>("RoR2/Base/Shaders/HGStandard.shader");
            // Shader.Find("Standard") is the fallback so that CreateMaterial still has a shader.
            if (!HGStandard) { Log.Warn("HGStandard shader not found; falling back to Unity Standard."); HGStandard = Shader.Find("Standard"); }
            MatRing = CreateRingMaterial();
            var chest = FindVoidChestMaterial();
            // VoidChestSource keeps the unmodified chest material so the menu copy starts from it,
            // not from the strengthened one. The fallback emission is VoidPurple × 0.15, which is
            // about (0.083, 0.038, 0.128).
            if (chest)
            { VoidChestSource = chest; MatVoid = Strengthen(chest); VoidMaterialFromChest = true; }
            else { Log.Warn("Void chest material not found; VESPER uses plain black instead."); MatVoid = CreateMaterial("matVesperVoidFallback", new Color(0.03f, 0.02f, 0.05f), 0.8f, VoidPurple * GlowScroll); }
            MatVoidGlow = CreateVoidGlow(GlowScroll);
            // The menu copy uses the same factors as MatVoid except emission, which MenuSparkle
            // leaves at its original power.
            MatVoidMenu = VoidChestSource ? CreateVoidSparkle(VoidChestSource, "matVesperVoidCradleMenu", MenuSparkle, SparkleColor, SparkleScroll, SparkleDepth) : null;
            MatVoidGlowMenu = CreateVoidGlow(GlowScroll, "matVesperVoidGlowMenu", MenuGlow);
        }

        /// <summary>The menu variant for a part's base material, by identity; null
        /// when the part isn't one of the two void materials.</summary>
        internal static Material MenuVariant(Material mat)
        {
            // Matches by reference, so any other copy of these materials returns null.
            if (!mat) return null;
            if (mat == MatVoid) return MatVoidMenu;
            if (mat == MatVoidGlow) return MatVoidGlowMenu;
            return null;
        }

        // The pink glow shell: a copy of the void crab's matter overlay, tinted and with its
        // scroll scaled; null if the overlay doesn't load
        internal static Material CreateVoidGlow(float scroll = GlowScroll, string name = "matVesperVoidGlow", float tint = 1f)
        {
            var overlay = Load<Material>(VoidGlowKey);
            if (!overlay) { Log.Warn("Void glow overlay not found; VESPER's black parts get no glow shell."); return null; }
            var mat = new Material(overlay) { name = name };
            // Multiplying a Color by 2 doubles alpha too, so pink.a is 2; tint then scales only
            // RGB. With tint 0.4, red becomes 0.86 × 2 × 0.4 = 0.688.
            var pink = IconPink * 2f; // doubled
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(pink.r * tint, pink.g * tint, pink.b * tint, pink.a));
            if (mat.HasProperty("_FresnelPower")) mat.SetFloat("_FresnelPower", 3.5f);
            ScaleScroll(mat, scroll);
            return mat;
        }

        // Scales every vector property whose name carries "Scroll" or "Speed"
        internal static void ScaleScroll(Material mat, float factor)
        {
            // A factor of about 1 would change nothing, so it is skipped. All four components
            // scale: (1, 2, 0, 0) × 0.15 gives (0.15, 0.3, 0, 0). Name matching ignores case.
            if (!mat || Mathf.Approximately(factor, 1f)) return;
            var shader = mat.shader;
            for (var p = 0; p < shader.GetPropertyCount(); p++)
                if (shader.GetPropertyType(p) == UnityEngine.Rendering.ShaderPropertyType.Vector)
                {
                    var name = shader.GetPropertyName(p);
                    if (name.IndexOf("Scroll", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("Speed", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        mat.SetVector(name, mat.GetVector(name) * factor);
                }
        }

        private static Material Strengthen(Material chest)
        {
            // Gives MatVoid its emission power × 1.2, colour × 0.75, scroll × 0.05 and parallax ×
            // 0.1.
            return CreateVoidSparkle(chest, "matVesperVoidCradle", SparkleEmission, SparkleColor, SparkleScroll, SparkleDepth);
        }

        // A copy of the void chest's material with its drift and parallax scaled, its texture
        // scale halved, and its emission and colour scaled
        internal static Material CreateVoidSparkle(Material chest, string name, float emission,
            float color, float scroll = 1f, float depth = SparkleDepth)
        {
            var mat = new Material(chest) { name = name };
            // With the default scroll of 1, ScaleScroll returns at once.
            ScaleScroll(mat, scroll);
            if (mat.HasProperty("_Parallax")) mat.SetFloat("_Parallax", mat.GetFloat("_Parallax") * depth);
            foreach (var prop in new[] { "_MainTex", "_Height1", "_Height2" })
                if (mat.HasProperty(prop)) mat.SetTextureScale(prop, mat.GetTextureScale(prop) * 0.5f);
            if (mat.HasProperty("_EmissionPower")) mat.SetFloat("_EmissionPower", mat.GetFloat("_EmissionPower") * emission);
            if (mat.HasProperty("_Color"))
            {
                var c = mat.GetColor("_Color");
                // Only RGB is scaled; alpha keeps the chest's value.
                mat.SetColor("_Color", new Color(c.r * color, c.g * color, c.b * color, c.a));
            }
            return mat;
        }

        /// <summary>
        /// Set only when a chest material was found, and left as the game's own material, not a
        /// copy.
        /// </summary>
        internal static Material VoidChestSource { get; private set; }

        // The void chest's best-scoring material: parallax shaders and void or gem-portal
        // materials score up, cloud shaders down. Null if the prefab doesn't load.
        private static Material FindVoidChestMaterial()
        {
            var chest = Load<GameObject>(VoidChestKey);
            if (!chest) return null;
            Material best = null;
            var bestScore = int.MinValue;
            // Includes renderers on inactive children; particle renderers are skipped.
            foreach (var r in chest.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                foreach (var m in r.sharedMaterials)
                {
                    if (!m || !m.shader) continue;
                    var shader = m.shader.name;
                    // A material named with both "GemPortal" and "Void" on a parallax shader
                    // scores 10 + 2 + 20 = 32. A cloud shader with no other match scores -5.
                    var score = 0;
                    if (shader.IndexOf("Parallax", System.StringComparison.OrdinalIgnoreCase) >= 0) score += 10;
                    if (m.name.IndexOf("Void", System.StringComparison.OrdinalIgnoreCase) >= 0) score += 2;
                    if (m.name.IndexOf("GemPortal", System.StringComparison.OrdinalIgnoreCase) >= 0) score += 20;
                    if (shader.IndexOf("Cloud", System.StringComparison.OrdinalIgnoreCase) >= 0) score -= 5;
                    Log.Debug($"VoidChest material candidate {m.name} ({shader}) on {r.name}: score {score}");
                    // bestScore starts at int.MinValue, so the first candidate is always taken.
                    // Because the test is strictly greater, the earliest of tied materials wins,
                    // in renderer and slot order.
                    if (score > bestScore) { bestScore = score; best = m; }
                }
            }
            if (best) Log.Debug($"Using void chest material '{best.name}' ({best.shader.name}) for VESPER's black parts.");
            return best;
        }

        internal static T Load<T>(string key) where T : Object
        {
            try
            {
                // WaitForCompletion blocks until the Addressables request finishes.
                var asset = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
                if (!asset) Log.Warn($"Addressable '{key}' loaded as null.");
                return asset;
            }
            catch (System.Exception e) { Log.Error($"Failed to load addressable '{key}': {e.Message}"); return null; }
        }

        /// <summary>First of the candidates that loads as a prefab with an EffectComponent.</summary>
        internal static GameObject LoadEffect(params string[] keys)
        {
            foreach (var key in keys)
            {
                var effect = Load<GameObject>(key);
                // A prefab that loads but has no EffectComponent is passed over for the next key.
                if (effect && effect.GetComponent<RoR2.EffectComponent>()) return effect;
                Log.Debug($"'{key}' is not usable as an effect.");
            }
            return null;
        }

        private static Material CreateRingMaterial()
        {
            // Void-metal trim with triplanar mapping off; plain grey if it doesn't load
            var vmetal = Load<Material>(VoidMetalKey);
            if (!vmetal)
            {
                Log.Warn("Void metal not found; VESPER's rings use plain grey.");
                return CreateMaterial("matVesperRing", RingGrey, 0.6f);
            }
            // Calls CreateMetal with brightness 0.6, specular 2.5, exponent 32 and fresnel 1.2,
            // with forced specular and triplanar both off.
            return CreateMetal(vmetal, "matVesperRingMetal", 0.6f, 2.5f, 32f, SparkleEmission, false, false);
        }

        // Dithering off, optionally triplanar mapping off, forced specular and fresnel emission
        internal static Material CreateMetal(Material source, string name, float brightness,
            float specular, float exponent, float fresnel, bool forceSpec = false, bool triplanar = true)
        {
            // With a null source, a plain grey HGStandard material is built and then copied.
            var mat = new Material(source ? source : CreateMaterial(name, RingGrey, 0.8f)) { name = name };
            if (mat.HasProperty("_DitherOn")) mat.SetFloat("_DitherOn", 0f);
            mat.DisableKeyword("DITHER");
            if (!triplanar) mat.DisableKeyword("TRIPLANAR");
            // RingGrey × brightness scales alpha as well: 0.6 gives (0.468, 0.468, 0.48, 0.6).
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", RingGrey * brightness);
            if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength", specular);
            if (mat.HasProperty("_SpecularExponent")) mat.SetFloat("_SpecularExponent", exponent);
            if (forceSpec && mat.HasProperty("_ForceSpecOn"))
            {
                mat.SetFloat("_ForceSpecOn", 1f);
                mat.EnableKeyword("FORCE_SPEC");
            }
            // Fresnel emission needs a positive boost and a _FresnelBoost property. A white ramp
            // is set so the ramp texture leaves the fresnel term unchanged.
            if (fresnel > 0f && mat.HasProperty("_FresnelBoost"))
            {
                mat.EnableKeyword("FRESNEL_EMISSION");
                if (mat.HasProperty("_FEON")) mat.SetFloat("_FEON", 1f);
                if (mat.HasProperty("_FresnelRamp")) mat.SetTexture("_FresnelRamp", Texture2D.whiteTexture);
                if (mat.HasProperty("_FresnelPower")) mat.SetFloat("_FresnelPower", 3f);
                mat.SetFloat("_FresnelBoost", fresnel);
            }
            return mat;
        }

        /// <summary>Plain HGStandard material, used where the game's materials are missing.</summary>
        internal static Material CreateMaterial(string name, Color color, float smoothness,
            Color? emission = null)
        {
            // HGStandard must already be set by Init.
            var mat = new Material(HGStandard) { name = name };
            mat.SetColor("_Color", color);
            mat.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);
            // Specular strength is half the smoothness: 0.8 gives 0.4.
            if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength", smoothness * 0.5f);
            // Emission is turned on only when a colour is given and the shader has _EmColor.
            if (emission.HasValue && mat.HasProperty("_EmColor"))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmColor", emission.Value);
                mat.SetTexture("_EmTex", Texture2D.whiteTexture);
                if (mat.HasProperty("_EmPower")) mat.SetFloat("_EmPower", 1f);
            }
            return mat;
        }

        internal static readonly Color VoidPurple = new Color(0.55f, 0.25f, 0.85f);

        internal static readonly Color RingGrey = new Color(0.78f, 0.78f, 0.8f);
        internal static readonly Color IconPink = new Color(0.86f, 0.36f, 0.9f, 1f);
    }
}
