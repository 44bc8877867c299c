/*
 * Spawns the death implosion when a player's Vesper dies on the server. Init hooks the server
 * death event. The handler lets a death through only for a Vesper body, a positive implosion
 * diameter and a player-controlled master, then spawns the implosion at the body's core position.
 */
using RoR2;
using VesperMod.Components;
using VesperMod.Survivor;

namespace VesperMod.Mechanics
{
    internal static class DeathImplosion
    {
        internal static void Init()
        {
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeathServer;
        }

        private static void OnCharacterDeathServer(DamageReport report)
        {
            var victim = report?.victimBody;
            if (!victim || victim.baseNameToken != VesperBodyFactory.NameToken)
            {
                return;
            }

            // A diameter of zero or less turns the implosion off.
            if (VesperConfig.DeathImplosionDiameter.Value <= 0f)
            {
                return;
            }

            // A PLAYER's death only. AI-controlled Vespers do not implode.
            if (!report.victimMaster || !report.victimMaster.playerCharacterMasterController)
            {
                return;
            }

            VesperImplosionController.SpawnServer(
                VesperImplosionController.DeathPrefab,
                victim,
                report.victimMaster,
                victim.corePosition);
        }
    }
}
