/*
 * Rolls the Disorder debuffs on enemies hit by attacks tagged with a reserved modded damage type.
 * Init reserves that type and hooks server damage. The hook drops untagged, dead and same-team
 * hits and passes the rest to Roll. Roll draws the two chances independently and calls Apply for
 * each success; Apply adds the timed buff or the Fracture DoT and raises OnApplied before Roll
 * raises OnRolled. Init has to run before any attack is tagged, since DamageType holds no reserved
 * type until then.
 */
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace VesperMod.Mechanics
{
    /// <summary>
    /// DISORDER — the primary's effect.
    ///
    /// Two independent chances per hit: NULLIFY (a nullify stack) and COLLAPSE (a
    /// fracture DoT). Both chances are set in VesperConfig.
    /// </summary>
    internal static class Disorder
    {
        internal static DamageAPI.ModdedDamageType DamageType;

        private static readonly System.Random Rng = new System.Random();

        internal enum Debuff
        {
            NullifyStack,
            Collapse
        }

        internal struct Result
        {
            internal bool Nullify;
            internal bool Collapse;
        }

        /// <summary>AUTHORITY/SERVER SIDE. A debuff was actually rolled onto a body.</summary>
        internal static event System.Action<CharacterBody, Debuff> OnApplied;
        /// <summary>AUTHORITY/SERVER SIDE. A roll resolved, including rolls that landed nothing.</summary>
        internal static event System.Action<CharacterBody, Result> OnRolled;

        internal static void Init()
        {
            DamageType = DamageAPI.ReserveDamageType();
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            var info = report?.damageInfo;
            if (info == null || !DamageAPI.HasModdedDamageType(info, DamageType))
            {
                return;
            }

            if (!report.victimBody || !report.attackerBody || !report.victim || !report.victim.alive)
            {
                return;
            }

            // Same-team hits are skipped only when both bodies have a team component; if either
            // lacks one, the roll goes ahead.
            if (report.victimBody.teamComponent && report.attackerBody.teamComponent &&
                report.victimBody.teamComponent.teamIndex == report.attackerBody.teamComponent.teamIndex)
            {
                return;
            }

            Roll(report.victimBody, report.attackerBody, info.inflictedHurtbox, info.procChainMask);
        }

        /// <summary>
        /// Rolls both chances on one victim. Server-only; safe on clients (returns empty result).
        /// </summary>
        internal static Result Roll(CharacterBody victim, CharacterBody attacker,
            HurtBox hurtBox = null, ProcChainMask procChainMask = default,
            bool guaranteeCollapse = false)
        {
            var result = new Result();
            if (!NetworkServer.active || !victim || !attacker || !victim.healthComponent ||
                !victim.healthComponent.alive)
            {
                return result;
            }

            // NextDouble is in [0, 1), so a chance of 0 never lands and a chance of 1 or more
            // always lands; at 0.25, about one tagged hit in four adds a stack.
            result.Nullify = Rng.NextDouble() < VesperConfig.DisorderNullifyChance.Value;
            // With guaranteeCollapse set, the || short-circuits and no second number is drawn.
            result.Collapse = guaranteeCollapse || Rng.NextDouble() < VesperConfig.DisorderCollapseChance.Value;

            if (result.Nullify)
            {
                Apply(Debuff.NullifyStack, victim, attacker, hurtBox, procChainMask);
            }
            if (result.Collapse)
            {
                Apply(Debuff.Collapse, victim, attacker, hurtBox, procChainMask);
            }

            OnRolled?.Invoke(victim, result);
            return result;
        }

        /// <summary>Applies one debuff directly.</summary>
        internal static void Apply(Debuff debuff, CharacterBody victim, CharacterBody attacker,
            HurtBox hurtBox = null, ProcChainMask procChainMask = default)
        {
            // Apply repeats Roll's checks because it can also be called directly.
            if (!NetworkServer.active || !victim || !attacker || !victim.healthComponent ||
                !victim.healthComponent.alive)
            {
                return;
            }

            switch (debuff)
            {
                case Debuff.NullifyStack:
                    // The duration is 8 s times the multiplier clamped at zero: a multiplier of
                    // 1.5 gives 12 s, and a negative one gives 0.
                    victim.AddTimedBuff(RoR2Content.Buffs.NullifyStack,
                        8f * Mathf.Max(0f, VesperConfig.DisorderDurationMultiplier.Value));
                    break;
                case Debuff.Collapse:
                    // The DoT lasts one Fracture tick interval, or 3 s when the definition can't
                    // be found, so each Collapse is a single interval of Fracture at damage
                    // multiplier 1.
                    var tick = DotController.GetDotDef(DotController.DotIndex.Fracture)?.interval ?? 3f;
                    // The struck hurtbox is preferred; calls without one fall back to the victim's
                    // main hurtbox.
                    DotController.InflictDot(victim.gameObject, attacker.gameObject,
                        hurtBox ? hurtBox : victim.mainHurtBox, procChainMask,
                        DotController.DotIndex.Fracture, tick, 1f, null);
                    break;
            }

            Log.Debug($"DISORDER {debuff} -> {victim.name}");
            OnApplied?.Invoke(victim, debuff);
        }

        /// <summary>The buff a debuff displays as, for the indicator system. Null = not indicated.</summary>
        internal static BuffDef IndicatorBuff(Debuff debuff)
        {
            switch (debuff)
            {
                case Debuff.NullifyStack:
                    return RoR2Content.Buffs.NullifyStack;
                case Debuff.Collapse:
                    // Collapse is indicated through the Fracture buff; any value outside the two
                    // enum members falls through to null.
                    return DLC1Content.Buffs.Fracture;
            }
            return null;
        }
    }
}
