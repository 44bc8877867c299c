using EntityStates;
using RoR2.Audio;
using VesperMod.Assets;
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
            PointSoundManager.EmitSoundLocal(VesperSounds.Death, cachedModelTransform.position);

            // The break is at once; the loose parts last until the implosion detonates, or the
            // fallback 12 s without it.
            var partsLifetime = VesperConfig.DeathImplosionDiameter.Value > 0f
                ? VesperImplosionController.DeathDelay + VesperConfig.DeathImplosionGrowTime.Value
                : VesperRagdoll.FallbackLifetime;
            VesperRagdoll.Break(cachedModelTransform, partsLifetime);
        }
    }
}
