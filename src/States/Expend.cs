/*
 * Fires one zero-spread bullet along the aim ray per entry and adds Entropy for each shot. Every
 * copy of the state plays the sound, animation and muzzle flash. Only the authority fires the
 * bullet, and only the server adds Entropy and raises OnServerShot. The state lasts one shot
 * interval, then the authority returns to the main state.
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
    /// EXPEND — fires directly at the screen centre. Every bullet applies Disorder.
    /// </summary>
    public class Expend : BaseSkillState
    {
        internal static GameObject TracerPrefab;
        internal static GameObject HitEffectPrefab;
        internal static GameObject MuzzleFlashPrefab;

        private float _duration;

        /// <summary>AUTHORITY/SERVER SIDE. A shot was fired.</summary>
        internal static event System.Action<CharacterBody> OnServerShot;

        public override void OnEnter()
        {
            base.OnEnter();

            // Both floors keep the divisor positive: at 4 shots per second and attack speed 1.5,
            // _duration is 1 / (4 × 1.5) ≈ 0.167 s.
            var shotsPerSecond = Mathf.Max(0.01f, VesperConfig.ExpendShotsPerSecond.Value);
            _duration = 1f / (shotsPerSecond * Mathf.Max(attackSpeedStat, 0.01f));

            characterBody.SetAimTimer(2f);
            Util.PlaySound(VesperSounds.ExpendShoot, gameObject);
            GetModelTransform()?.GetComponent<VesperModelAnimator>()?.OnExpendShot(GetAimRay().direction);

            if (MuzzleFlashPrefab)
            {
                EffectManager.SimpleMuzzleFlash(MuzzleFlashPrefab, gameObject, VesperModelBuilder.ChildMuzzle, false);
            }

            if (isAuthority)
            {
                // The bullet fires where input lives, on the authority; its tagged hits are then
                // handled by Disorder's server damage hook.
                Fire();
            }

            if (NetworkServer.active)
            {
                // Every shot adds Curse.
                Entropy.AddServer(characterBody, VesperConfig.ExpendCurse.Value);
                // The event fires even when the configured Curse is zero or less and AddServer
                // adds nothing.
                OnServerShot?.Invoke(characterBody);
            }
        }

        private void Fire()
        {
            var aim = GetAimRay();
            var attack = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aim.origin,
                aimVector = aim.direction, // screen centre: the same ray the reticle uses
                minSpread = 0f,
                maxSpread = 0f,
                bulletCount = 1,
                damage = damageStat * VesperConfig.ExpendDamage.Value,
                procCoefficient = 1f,
                force = 150f,
                falloffModel = BulletAttack.FalloffModel.None,
                maxDistance = VesperConfig.ExpendRange.Value,
                radius = 0.3f,
                smartCollision = true,
                isCrit = RollCrit(),
                muzzleName = VesperModelBuilder.ChildMuzzle,
                tracerEffectPrefab = TracerPrefab,
                hitEffectPrefab = HitEffectPrefab,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic,
                    DamageSource.Primary),
            };
            // Tagging the bullet with Disorder's reserved type is what makes each of its hits roll
            // Disorder.
            DamageAPI.AddModdedDamageType(attack, Disorder.DamageType);
            attack.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority leaves the state, after one shot interval.
            if (isAuthority && fixedAge >= _duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
