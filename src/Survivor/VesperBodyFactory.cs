/*
 * Builds VESPER's body prefab and character select display, and registers the body. CreateBody
 * clones the commando body, clears its model children, and adds a model base at foot level holding
 * a camera pivot, an aim origin and the built model. It then configures the components the clone
 * keeps: stats, model locator, direction, camera, death state and tracker. Then it applies the
 * skills. Model setup, hurtbox and skin are shared with CreateDisplay through AddDefaultSkin.
 * DescribeHierarchy supports debug logging of the clone before its model is removed.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using VesperMod.Assets;
using VesperMod.Components;
using VesperMod.States;

namespace VesperMod.Survivor
{
    /// <summary>
    /// Creates the VesperBody prefab from a CommandoBody clone. The commando model is replaced by a built
    /// VESPER model with its camera pivot, aim origin, hurtbox, logbook framing and default skin. Also
    /// creates the character select display.
    /// </summary>
    internal static class VesperBodyFactory
    {
        internal const string BodyName = "VesperBody";
        internal const string NameToken = "VESPER_BODY_NAME";

        internal static GameObject BodyPrefab;
        internal static GameObject DisplayPrefab;

        #region Body

        /// <summary>
        /// Returns null without creating anything if the commando prefab does not load. Otherwise
        /// it stores and registers the result.
        /// </summary>
        internal static GameObject CreateBody()
        {
            GameObject source = VesperAssets.Load<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            if (!source)
            {
                Log.Error("CommandoBody prefab missing; VESPER cannot be created.");
                return null;
            }

            GameObject body = PrefabAPI.InstantiateClone(source, BodyName, true);
            if (VesperConfig.DebugLogging.Value)
            {
                // The hierarchy is logged before the commando children are destroyed, so the log
                // shows the cloned layout.
                Log.Debug(DescribeHierarchy(body));
            }

            // The offset is measured before any children are removed, because it only reads the
            // root collider.
            float feetOffset = ComputeFeetOffset(body);

            // Discard the commando model.
            for (int i = body.transform.childCount - 1; i >= 0; i--)
            {
                Object.DestroyImmediate(body.transform.GetChild(i).gameObject);
            }

            Transform modelBase = new GameObject("ModelBase").transform;
            modelBase.SetParent(body.transform, false);
            // Lowering the model base by the feet offset puts its origin at the bottom of the
            // capsule.
            modelBase.localPosition = new Vector3(0f, -feetOffset, 0f);

            Vector3 head = VesperModelBuilder.HeadCenter;

            Transform cameraPivot = new GameObject("CameraPivot").transform;
            cameraPivot.SetParent(modelBase, false);
            // The pivot sits just below head height but never lower than 1.4. A head at y 1.3
            // gives 1.4, and a head at 1.8 gives 1.7.
            cameraPivot.localPosition = new Vector3(0f, Mathf.Max(1.4f, head.y - 0.1f), 0f);

            Transform aimOrigin = new GameObject("AimOrigin").transform;
            aimOrigin.SetParent(modelBase, false);
            // Aim rays start at head height, 0.15 in front of the model base.
            aimOrigin.localPosition = new Vector3(0f, head.y, 0.15f);

            GameObject model = VesperModelBuilder.Build("mdlVesper", true, out List<CharacterModel.RendererInfo> rendererInfos);
            model.transform.SetParent(modelBase, false);
            model.transform.localPosition = Vector3.zero;

            // The built model must contain a child named Center for the core transform and a child
            // named MainHurtbox for ConfigureModel.
            ConfigureCharacterBody(body, aimOrigin, model.transform.Find("Center"));
            ConfigureModel(body, model, rendererInfos);
            AddLogbookFraming(model);

            ModelLocator locator = body.GetComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            locator.modelBaseTransform = modelBase;
            locator.autoUpdateModelTransform = true;
            locator.dontReleaseModelOnDeath = false;
            locator.noCorpse = false;

            CharacterDirection direction = body.GetComponent<CharacterDirection>();
            direction.targetTransform = modelBase;
            // With the animator cleared, CharacterDirection only turns the model base, here at 720
            // degrees per second.
            direction.modelAnimator = null;
            direction.turnSpeed = 720f;

            body.GetComponent<CameraTargetParams>().cameraPivotTransform = cameraPivot;
            body.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(VesperDeath));

            // The commando sound bank components are removed from the clone.
            foreach (AkBank bank in body.GetComponents<AkBank>())
            {
                Object.DestroyImmediate(bank);
            }

            VesperTracker tracker = body.AddComponent<VesperTracker>();
            // Tracking range and angle for DIALATE's target gate are read from config once, here.
            tracker.maxDistance = VesperConfig.DialateTargetRange.Value;
            tracker.maxAngle = VesperConfig.DialateTargetAngle.Value;

            // Skills are attached after the tracker is added, and the body is registered last.
            VesperSkills.ApplyToBody(body);
            BodyPrefab = body;
            ContentAddition.AddBody(body);
            return body;
        }

        /// <summary>
        /// Returns the distance from the collider's center height down to its bottom. A height of 2
        /// with center y 0.1 gives 0.9. Without a capsule, a fixed 0.92 is used.
        /// </summary>
        private static float ComputeFeetOffset(GameObject body)
        {
            CapsuleCollider col = body.GetComponent<CapsuleCollider>();
            if (!col)
            {
                return 0.92f;
            }

            return col.height * 0.5f - col.center.y;
        }

        private static void ConfigureCharacterBody(GameObject body, Transform aimOrigin, Transform core)
        {
            CharacterBody cb = body.GetComponent<CharacterBody>();
            cb.baseNameToken = NameToken;
            cb.subtitleNameToken = "VESPER_BODY_SUBTITLE";
            cb.bodyColor = VesperAssets.VoidPurple;
            cb.portraitIcon = VesperIcons.Portrait;

            // With automatic level scaling off, the per-level health, regen and damage from config
            // are kept as set. Speed, armor, crit and attack speed do not grow with level.
            cb.autoCalculateLevelStats = false;
            cb.baseMaxHealth = VesperConfig.BaseHealth.Value;
            cb.levelMaxHealth = VesperConfig.LevelHealth.Value;
            cb.baseRegen = VesperConfig.BaseRegen.Value;
            cb.levelRegen = VesperConfig.LevelRegen.Value;
            cb.baseDamage = VesperConfig.BaseDamage.Value;
            cb.levelDamage = VesperConfig.LevelDamage.Value;
            cb.baseMoveSpeed = VesperConfig.BaseMoveSpeed.Value;
            cb.levelMoveSpeed = 0f;
            cb.baseArmor = VesperConfig.BaseArmor.Value;
            cb.levelArmor = 0f;
            cb.baseMaxShield = 0f;
            cb.levelMaxShield = 0f;
            cb.baseCrit = 1f;
            cb.levelCrit = 0f;
            cb.baseAttackSpeed = 1f;
            cb.levelAttackSpeed = 0f;
            cb.baseJumpPower = 15f;
            cb.baseAcceleration = 80f;
            cb.baseJumpCount = 1;
            cb.sprintingSpeedMultiplier = 1.45f;
            cb.aimOriginTransform = aimOrigin;
            cb.overrideCoreTransform = core;
            cb.hullClassification = HullClassification.Human;
        }

        /// <summary>
        /// Links the model to the body, gives it an empty item display rule set, and makes
        /// MainHurtbox the single bullseye hurtbox at index 0 of a one-entry group.
        /// </summary>
        private static void ConfigureModel(GameObject body, GameObject model, List<CharacterModel.RendererInfo> rendererInfos)
        {
            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body.GetComponent<CharacterBody>();
            characterModel.baseRendererInfos = rendererInfos.ToArray();
            characterModel.autoPopulateLightInfos = true;
            characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();

            HurtBoxGroup group = model.AddComponent<HurtBoxGroup>();
            GameObject hurtModel = model.transform.Find("MainHurtbox").gameObject;
            HurtBox hurtBox = hurtModel.AddComponent<HurtBox>();
            hurtBox.healthComponent = body.GetComponent<HealthComponent>();
            hurtBox.isBullseye = true;
            hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
            hurtBox.hurtBoxGroup = group;
            hurtBox.indexInGroup = 0;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;

            // The skin receives the same renderer array that the CharacterModel holds.
            AddDefaultSkin(model, characterModel.baseRendererInfos);
        }

        private static void AddLogbookFraming(GameObject model)
        {
            // Places a focus at half the model height and a camera at a distance where that height
            // fits a 60 degree view with the margin. For a height of 2 the distance is 1.43 / tan
            // 30° ≈ 2.48.
            float height = VesperModelBuilder.Height;
            Transform focus = new GameObject("LogbookFocus").transform;
            focus.SetParent(model.transform, false);
            focus.localPosition = new Vector3(0f, height * 0.5f, 0f);

            const float fov = 60f;
            const float margin = 0.715f;
            float distance = height * margin / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            Transform camera = new GameObject("LogbookCamera").transform;
            camera.SetParent(model.transform, false);
            // The rotation tilts the forward offset upward by 8 degrees and turns it 15 degrees to
            // the side, so the camera views the model from in front, slightly above and
            // off-center.
            camera.localPosition = focus.localPosition + Quaternion.Euler(-8f, 15f, 0f) * (Vector3.forward * distance);

            ModelPanelParameters panel = model.AddComponent<ModelPanelParameters>();
            panel.focusPointTransform = focus;
            panel.cameraPositionTransform = camera;
            panel.modelRotation = Quaternion.identity;
            // Zoom is limited to 0.55 to 1.45 times the framing distance, about 1.36 to 3.6 for a
            // height of 2.
            panel.minDistance = distance * 0.55f;
            panel.maxDistance = distance * 1.45f;
        }

        #endregion

        #region Display

        /// <summary>
        /// An empty template is cloned without network registration and then destroyed, leaving a
        /// prefab that holds only the display model. Its CharacterModel has no body assigned.
        /// </summary>
        internal static GameObject CreateDisplay()
        {
            GameObject root = new GameObject("VesperDisplayTemplate");
            GameObject display = PrefabAPI.InstantiateClone(root, "VesperDisplay", false);
            Object.DestroyImmediate(root);

            GameObject model = VesperModelBuilder.Build("mdlVesperDisplay", false, out List<CharacterModel.RendererInfo> rendererInfos);
            model.transform.SetParent(display.transform, false);

            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            characterModel.baseRendererInfos = rendererInfos.ToArray();
            characterModel.autoPopulateLightInfos = true;
            characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            AddDefaultSkin(model, characterModel.baseRendererInfos);

            DisplayPrefab = display;
            return display;
        }

        private static void AddDefaultSkin(GameObject modelRoot, CharacterModel.RendererInfo[] rendererInfos)
        {
            // Any exception while building the skin is logged as a warning, and the model is left
            // without a skin instead of stopping body or display creation.
            try
            {
                SkinDefParams skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
                skinParams.name = modelRoot.name + "SkinParams";
                skinParams.rendererInfos = rendererInfos;

                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = "skin" + modelRoot.name + "Default";
                skin.nameToken = "VESPER_SKIN_DEFAULT";
                skin.icon = VesperIcons.Passive;
                skin.rootObject = modelRoot;
                skin.skinDefParams = skinParams;

                ModelSkinController controller = modelRoot.AddComponent<ModelSkinController>();
                controller.skins = new[] { skin };
            }
            catch (System.Exception ex)
            {
                Log.Warn($"Default skin not created for {modelRoot.name}: {ex.Message}");
            }
        }

        #endregion

        /// <summary>
        /// Recursively lists each transform with two spaces of indent per level and the type names
        /// of its components. Destroyed or missing components are printed as null.
        /// </summary>
        private static string DescribeHierarchy(GameObject root)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("CommandoBody clone hierarchy:\n");
            void Walk(Transform t, int depth)
            {
                string comps = string.Join(", ", t.GetComponents<Component>().Select(c => c ? c.GetType().Name : "null"));
                sb.Append(new string(' ', depth * 2)).Append(t.name).Append(" [").Append(comps).Append("]\n");
                for (int i = 0; i < t.childCount; i++)
                {
                    Walk(t.GetChild(i), depth + 1);
                }
            }
            Walk(root.transform, 0);
            return sb.ToString();
        }
    }
}
