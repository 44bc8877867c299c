/*
 * Builds and registers the skill definitions and skill families, and attaches them to a body
 * prefab. Init registers the entity states, creates one SkillDef per slot through the shared
 * Create defaults, and wraps each one in a single-variant family. ApplyToBody reads those
 * families, so Init must run first. VesperTrackingSkillDef adds a target check to DIALATE, and
 * VesperSurvivorDef registers the survivor entry.
 */
using System;
using System.Linq;
using EntityStates;
using JetBrains.Annotations;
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
    /// Skill definitions and single-variant families for VESPER's four skill slots and the hidden affinity
    /// slot. DIALATE carries a VesperTrackingSkillDef: it can only execute while a tracking target is held.
    /// </summary>
    internal static class VesperSkills
    {
        /// <summary>
        /// Keyword tokens are attached to skills for tooltips. The same entropy keyword is reused
        /// by the passive skill in ApplyToBody.
        /// </summary>
        internal const string KeywordDisorder = "KEYWORD_VESPER_DISORDER";
        internal const string KeywordEntropy = "KEYWORD_VESPER_ENTROPY";
        internal const string KeywordChaos = "KEYWORD_VESPER_CHAOS";

        internal static SkillDef Expend;
        internal static SkillDef Dialate;
        internal static SkillDef Tunnel;
        internal static SkillDef Forcefeed;
        internal static SkillDef FractalAffinity;
        internal static SkillFamily PrimaryFamily;
        internal static SkillFamily SecondaryFamily;
        internal static SkillFamily UtilityFamily;
        internal static SkillFamily SpecialFamily;
        internal static SkillFamily AffinityFamily;

        internal static void Init()
        {
            // Every state class that a skill or the death behavior activates is registered here,
            // including CastForcefeed, which is reached only through AimForcefeed.
            ContentAddition.AddEntityState<VesperMod.States.Expend>(out _);
            ContentAddition.AddEntityState<VesperMod.States.Dialate>(out _);
            ContentAddition.AddEntityState<VesperMod.States.Tunnel>(out _);
            ContentAddition.AddEntityState<AimForcefeed>(out _);
            ContentAddition.AddEntityState<CastForcefeed>(out _);
            ContentAddition.AddEntityState<VesperDeath>(out _);

            // Cooldowns are read from config once, when Init runs.
            Expend = Create<SkillDef>("VesperExpend", "VESPER_PRIMARY", VesperIcons.Expend,
                typeof(VesperMod.States.Expend), "Weapon", 0f, 1, InterruptPriority.Any, true);
            // Zero required and consumed stock overrides the Create defaults, so the primary can
            // fire without stock.
            Expend.requiredStock = 0;
            Expend.stockToConsume = 0;
            Expend.keywordTokens = new[] { KeywordDisorder, KeywordEntropy };

            Dialate = Create<VesperTrackingSkillDef>("VesperDialate", "VESPER_SECONDARY", VesperIcons.Dialate,
                typeof(VesperMod.States.Dialate), "Weapon", VesperConfig.DialateCooldown.Value, 1,
                InterruptPriority.Skill, true, mustKeyPress: true);
            Dialate.keywordTokens = new[] { KeywordDisorder, KeywordChaos };

            // This skill runs on the Body state machine rather than Weapon, uses the higher
            // PrioritySkill interrupt, and does not cancel sprinting.
            Tunnel = Create<SkillDef>("VesperTunnel", "VESPER_UTILITY", VesperIcons.Tunnel,
                typeof(VesperMod.States.Tunnel), "Body", VesperConfig.TunnelCooldown.Value, 1,
                InterruptPriority.PrioritySkill, false, mustKeyPress: true, cancelSprint: false);
            Tunnel.keywordTokens = new[] { KeywordDisorder, KeywordEntropy };

            // The activation state is the aiming state. Casting happens only after AimForcefeed
            // confirms, so cancelling through Utility refunds the stock consumed at activation.
            Forcefeed = Create<SkillDef>("VesperForcefeed", "VESPER_SPECIAL", VesperIcons.Forcefeed,
                typeof(AimForcefeed), "Weapon", VesperConfig.ForcefeedCooldown.Value, 1, InterruptPriority.Skill,
                true, mustKeyPress: true);
            Forcefeed.keywordTokens = new[] { KeywordEntropy };

            // This slot activates an Idle state and is hidden in ApplyToBody, so it only shows in
            // character select.
            FractalAffinity = Create<SkillDef>("VesperFractalAffinity", "VESPER_PASSIVE_AFFINITY",
                VesperIcons.FractalAffinity, typeof(EntityStates.Idle), "Weapon", 0f, 1, InterruptPriority.Any,
                false, mustKeyPress: true, cancelSprint: false);

            AffinityFamily = CreateFamily("VesperAffinityFamily", FractalAffinity);
            PrimaryFamily = CreateFamily("VesperPrimaryFamily", Expend);
            SecondaryFamily = CreateFamily("VesperSecondaryFamily", Dialate);
            UtilityFamily = CreateFamily("VesperUtilityFamily", Tunnel);
            SpecialFamily = CreateFamily("VesperSpecialFamily", Forcefeed);
        }

        /// <summary>
        /// Applies shared defaults to every skill: one recharged stock, one stock required and
        /// consumed, and a full restock when assigned. The cooldown starts on use rather than on
        /// skill end. The language tokens are the prefix plus _NAME and _DESCRIPTION, so the prefix
        /// VESPER_UTILITY gives VESPER_UTILITY_NAME.
        /// </summary>
        private static T Create<T>(string name, string tokenPrefix, Sprite icon, Type state, string machine,
            float cooldown, int stock, InterruptPriority priority, bool combat, bool mustKeyPress = false,
            bool cancelSprint = true) where T : SkillDef
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            def.skillName = name;
            def.skillNameToken = tokenPrefix + "_NAME";
            def.skillDescriptionToken = tokenPrefix + "_DESCRIPTION";
            // An empty keyword array is the default. Callers replace it after Create returns.
            def.keywordTokens = Array.Empty<string>();
            def.icon = icon;
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.baseRechargeInterval = cooldown;
            def.baseMaxStock = stock;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.interruptPriority = priority;
            def.isCombatSkill = combat;
            def.mustKeyPress = mustKeyPress;
            def.cancelSprintingOnActivation = cancelSprint;
            def.canceledFromSprinting = false;
            def.forceSprintDuringState = false;
            def.resetCooldownTimerOnUse = false;
            def.fullRestockOnAssign = true;
            def.dontAllowPastMaxStocks = false;
            def.beginSkillCooldownOnSkillEnd = false;
            // The definition is registered before the caller finishes setting fields on it.
            ContentAddition.AddSkillDef(def);
            return def;
        }

        /// <summary>
        /// Each skill becomes one variant in order, with a viewable node keyed by the skill's name
        /// token. The first variant is the default.
        /// </summary>
        private static SkillFamily CreateFamily(string name, params SkillDef[] defs)
        {
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name;
            family.variants = defs
                .Select(d => new SkillFamily.Variant { skillDef = d, viewableNode = new ViewablesCatalog.Node(d.skillNameToken, false) })
                .ToArray();
            family.defaultVariantIndex = 0;
            ContentAddition.AddSkillFamily(family);
            return family;
        }

        /// <summary>
        /// Call this only after Init, because the families are read here. Every GenericSkill on the
        /// prefab is removed first, so the inherited commando slots do not remain alongside the new
        /// ones.
        /// </summary>
        internal static void ApplyToBody(GameObject bodyPrefab)
        {
            foreach (GenericSkill old in bodyPrefab.GetComponents<GenericSkill>())
            {
                UnityEngine.Object.DestroyImmediate(old);
            }

            SkillLocator locator = bodyPrefab.GetComponent<SkillLocator>();

            // The affinity slot is not assigned to any SkillLocator field, so it is reachable only
            // as a GenericSkill component.
            GenericSkill affinity = AddSlot(bodyPrefab, "VesperAffinity", AffinityFamily);
            affinity.hideInLoadoutSelect = true;
            locator.primary = AddSlot(bodyPrefab, "VesperPrimary", PrimaryFamily);
            locator.secondary = AddSlot(bodyPrefab, "VesperSecondary", SecondaryFamily);
            locator.utility = AddSlot(bodyPrefab, "VesperUtility", UtilityFamily);
            locator.special = AddSlot(bodyPrefab, "VesperSpecial", SpecialFamily);

            locator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = "VESPER_PASSIVE_NAME",
                skillDescriptionToken = "VESPER_PASSIVE_DESCRIPTION",
                keywordToken = KeywordEntropy,
                icon = VesperIcons.Passive
            };
        }

        private static GenericSkill AddSlot(GameObject bodyPrefab, string slotName, SkillFamily family)
        {
            GenericSkill slot = bodyPrefab.AddComponent<GenericSkill>();
            slot.skillName = slotName;
            // The family is assigned through its backing field directly.
            slot._skillFamily = family;
            slot.hideInCharacterSelect = false;
            return slot;
        }
    }

    /// <summary>
    /// DIALATE's tracking gate. While the body's VesperTracker holds no target the skill is neither ready
    /// nor executable.
    /// </summary>
    public class VesperTrackingSkillDef : SkillDef
    {
        /// <summary>
        /// Per-slot data that caches the tracker found when the skill is assigned.
        /// </summary>
        protected class InstanceData : BaseSkillInstanceData
        {
            public VesperTracker tracker;
        }

        public override BaseSkillInstanceData OnAssigned([NotNull] GenericSkill skillSlot)
        {
            // The tracker is looked up on the slot's own GameObject. On the body prefab,
            // VesperBodyFactory adds a VesperTracker next to the skill slots.
            return new InstanceData
            {
                tracker = skillSlot.GetComponent<VesperTracker>()
            };
        }

        private static bool HasTarget([NotNull] GenericSkill skillSlot)
        {
            // Returns false if the instance data is of another type, if no tracker was found, or
            // if the tracker has no current target.
            return skillSlot.skillInstanceData is InstanceData data && data.tracker && data.tracker.GetTrackingTarget();
        }

        public override bool CanExecute([NotNull] GenericSkill skillSlot)
        {
            // The target check runs first, so base.CanExecute is skipped when there is no target.
            return HasTarget(skillSlot) && base.CanExecute(skillSlot);
        }

        public override bool IsReady([NotNull] GenericSkill skillSlot)
        {
            // The base readiness check, such as stock and cooldown, runs before the target check.
            return base.IsReady(skillSlot) && HasTarget(skillSlot);
        }
    }

    /// <summary>
    /// VESPER's survivor registration.
    /// </summary>
    internal static class VesperSurvivorDef
    {
        internal static SurvivorDef Def;

        internal static void Create(GameObject bodyPrefab, GameObject displayPrefab)
        {
            SurvivorDef def = ScriptableObject.CreateInstance<SurvivorDef>();
            def.name = "Vesper";
            def.cachedName = "Vesper";
            def.bodyPrefab = bodyPrefab;
            def.displayPrefab = displayPrefab;
            def.primaryColor = VesperAssets.VoidPurple;
            // The survivor shares the body's name token, so both show the same display name.
            def.displayNameToken = VesperBodyFactory.NameToken;
            def.descriptionToken = "VESPER_DESCRIPTION";
            def.outroFlavorToken = "VESPER_OUTRO_FLAVOR";
            def.mainEndingEscapeFailureFlavorToken = "VESPER_OUTRO_FAILURE";
            def.desiredSortPosition = 100f;
            def.hidden = false;
            ContentAddition.AddSurvivorDef(def);
            Def = def;
        }
    }
}
