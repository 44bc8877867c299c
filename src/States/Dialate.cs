/*
 * Detonates a blast at the tracked target and spends the caster's Entropy to power it. On entry
 * the authority picks the target from VesperTracker, or a point 20 units down the aim ray, and
 * OnSerialize/OnDeserialize carry that pick to other copies of the state. The server copy fires
 * the blast inside OnEnter, so the detonation is immediate, while the authority ends the state
 * after 0.3 s.
 */
using EntityStates;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using VesperMod.Assets;
using VesperMod.Components;
using VesperMod.Mechanics;

namespace VesperMod.States
{
    /// <summary>
    /// DIALATE — the tether detonation. Detonates at the linked target, wherever it
    /// is. Damage scales with Entropy, and the Entropy is consumed.
    /// </summary>
    public class Dialate : BaseSkillState
    {
        internal static GameObject ExplosionEffectPrefab;
        internal static NetworkSoundEventDef ExplodeSoundEvent;

        private const float Duration = 0.3f;

        private HurtBox _target;
        private Vector3 _fallbackPosition;

        /// <summary>AUTHORITY/SERVER SIDE. Fires when the Dialate damage resolves.</summary>
        internal static event System.Action<CharacterBody, CastInfo> OnServerCast;

        internal struct CastInfo
        {
            internal int Stacks;
            internal float Coefficient;
            internal int Hits;
            internal Vector3 Position;
        }

        /// <summary>Damage multiplier for a given Entropy level.</summary>
        internal static float Coefficient(int stacks) =>
            VesperConfig.DialateBaseDamage.Value + VesperConfig.DialateDamagePerStack.Value * stacks;

        public override void OnEnter()
        {
            base.OnEnter();

            if (isAuthority)
            {
                var tracker = GetComponent<VesperTracker>();
                _target = tracker
                    ? tracker.GetTrackingTarget()
                    : null;
                // The fallback is captured at cast time: it is the target's position then, or the
                // aim point if nothing is tracked.
                _fallbackPosition = _target
                    ? _target.transform.position
                    : GetAimRay().GetPoint(20f);
            }

            characterBody.SetAimTimer(1.5f);
            Util.PlaySound(VesperSounds.DialateCast, gameObject);
            GetModelTransform()?.GetComponent<VesperModelAnimator>()?.PlayDialate();

            // Client copies only aim and play the cast sound and animation; the blast itself
            // exists only on the server.
            if (NetworkServer.active)
            {
                DetonateServer();
            }
        }

        private void DetonateServer()
        {
            var origin = _fallbackPosition;
            // At detonation, the target body's current core position wins over the cast-time
            // fallback, so a moving target is hit where it is now; a dead or missing target leaves
            // the fallback.
            if (_target && _target.healthComponent && _target.healthComponent.body)
            {
                origin = _target.healthComponent.body.corePosition;
            }

            // Stacks are read before ClearServer below; clearing first would make every detonation
            // use zero stacks.
            var stacks = Entropy.Get(characterBody);
            // With a base of 2 and 0.5 per stack, 4 stacks give 2 + 0.5 × 4 = 4, a blast of 400%
            // damage.
            var coefficient = Coefficient(stacks);
            var radius = VesperConfig.DialateRadius.Value;

            var attack = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = TeamComponent.GetObjectTeam(gameObject),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = origin,
                radius = radius,
                baseDamage = damageStat * coefficient,
                baseForce = 800f,
                bonusForce = Vector3.zero,
                crit = RollCrit(),
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                damageColorIndex = (DamageColorIndex)9,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic,
                    DamageSource.Secondary)
            };
            // The tag makes each enemy the blast damages also have Disorder rolled by Disorder's
            // server damage hook.
            DamageAPI.AddModdedDamageType(attack, Disorder.DamageType);
            // The result's hit count only feeds the log and the OnServerCast report.
            var result = attack.Fire();

            if (ExplosionEffectPrefab)
            {
                EffectManager.SpawnEffect(ExplosionEffectPrefab, new EffectData { origin = origin, scale = radius }, true);
            }
            if (ExplodeSoundEvent)
            {
                EffectManager.SimpleSoundEffect(ExplodeSoundEvent.index, origin, true);
            }

            // Every stack is consumed, even if the blast hit nothing.
            Entropy.ClearServer(characterBody);
            Log.Debug($"DIALATE: {stacks} stacks -> {coefficient * 100f:0}% on {result.hitCount} hit(s) at {origin}");

            // The report carries the stack count read before the clear, not the zero left after
            // it.
            OnServerCast?.Invoke(characterBody, new CastInfo
            {
                Stacks = stacks,
                Coefficient = coefficient,
                Hits = result.hitCount,
                Position = origin
            });
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The target goes over the wire as a hurtbox reference and is resolved back to a
            // hurtbox on read; writes and reads must stay in the same order.
            writer.Write(HurtBoxReference.FromHurtBox(_target));
            writer.Write(_fallbackPosition);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            _target = reader.ReadHurtBoxReference().ResolveHurtBox();
            _fallbackPosition = reader.ReadVector3();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
