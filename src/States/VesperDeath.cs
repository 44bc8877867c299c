using EntityStates;
using RoR2.Audio;
using VesperMod.Components;

namespace VesperMod.States
{
    /// <summary>
    /// Death. The glass body SHATTERS — the ragdoll breaks apart — and the death sound
    /// plays where she stands.
    /// </summary>
    public class VesperDeath : GenericCharacterDeath
    {
        public override void OnEnter()
        {
            base.OnEnter();

            // With no cached model there is nothing to break, and the sound is skipped as well.
            if (!cachedModelTransform)
            {
                return;
            }

            // The death sound plays where she stands.
            PointSoundManager.EmitSoundLocal("Play_minorConstruct_death", cachedModelTransform.position);

            // The break is at once; the loose parts last until the implosion detonates, or the
            // fallback 12 s without it.
            var implosionDelay = VesperConfig.DeathImplosionDiameter.Value > 0f
                ? 1f + VesperConfig.DeathImplosionGrowTime.Value
                : 12f;
            VesperRagdoll.Break(cachedModelTransform, implosionDelay);
        }
    }
}
