using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace VesperMod.Mechanics
{
    /// <summary>
    /// ENTROPY. Tracked as a single STACKING BUFF ON HER. This is a natively-indicated
    /// buff (<see cref="RoR2Content.Buffs.PermanentCurse"/>), so its count is displayed
    /// without new display code.
    /// </summary>
    internal static class Entropy
    {
        internal static BuffDef Curse => RoR2Content.Buffs.PermanentCurse;

        internal static int Get(CharacterBody body)
        {
            if (!body || !Curse)
            {
                return 0;
            }
            return body.GetBuffCount(Curse);
        }

        internal static void AddServer(CharacterBody body, int stacks)
        {
            // Zero or negative stacks are ignored, so this never lowers the count.
            if (!NetworkServer.active || !body || stacks <= 0 || !Curse)
            {
                return;
            }
            if (!body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }
            // Sets the count absolutely from the current value. Two adds of 2 on 3 stacks leave 7.
            body.SetBuffCount(Curse.buffIndex, Get(body) + stacks);
            Log.Debug($"ENTROPY +{stacks} on {body.name} -> {Get(body)}");
        }

        /// <summary>
        /// Consumes every stack and returns how many were consumed. Server-only.
        /// </summary>
        internal static int ClearServer(CharacterBody body)
        {
            if (!NetworkServer.active || !body || !Curse)
            {
                return 0;
            }
            var stacks = Get(body);
            // Skips the network write when there is nothing to clear. The return value still
            // reports 0.
            if (stacks > 0)
            {
                body.SetBuffCount(Curse.buffIndex, 0);
            }
            Log.Debug($"CHAOS on {body.name}: cleared {stacks}");
            return stacks;
        }
    }
}
