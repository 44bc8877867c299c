/*
 * Casts FORCEFEED at a point chosen during aiming. OnEnter plays the cast sound and a model pulse,
 * and on the server it spawns the implosion. After 0.3 seconds of fixedAge, the authority returns
 * to the main state. The point is written and read alongside the base state data so that instances
 * other than the authority receive it.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using VesperMod.Assets;
using VesperMod.Components;

namespace VesperMod.States
{
    /// <summary>
    /// FORCEFEED, cast. The confirmed point travels in the state's network payload; the server spawns
    /// the implosion there.
    /// </summary>
    public class CastForcefeed : BaseSkillState
    {
        /// <summary>
        /// AimForcefeed sets this when it confirms. On other instances it is filled in by
        /// OnDeserialize.
        /// </summary>
        public Vector3 point;

        private const float Duration = 0.3f;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound(VesperSounds.ForcefeedCast, gameObject);
            GetModelTransform()?.GetComponent<VesperModelAnimator>()?.Pulse(1.0f);
            // Only the server instance spawns the implosion, so clients that run this state play
            // only the sound and the pulse.
            if (NetworkServer.active)
            {
                VesperImplosionController.SpawnServer(VesperImplosionController.Prefab, characterBody, null, point);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state, and it does so after Duration.
            if (isAuthority && fixedAge >= Duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The write order, base data first and then the point, must match the read order in
            // OnDeserialize.
            writer.Write(point);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            point = reader.ReadVector3();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
