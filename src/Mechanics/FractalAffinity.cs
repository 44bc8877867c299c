using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using System.Linq;
using VesperMod.Survivor;

namespace VesperMod.Mechanics
{
    /// <summary>
    /// FRACTAL AFFINITY. Void items she carries empower her:
    ///
    /// 1. CORRUPTION: every void item (VoidTier1-3, VoidBoss) in her inventory grants
    ///    damage, crit chance, and crit damage.
    /// 2. IMMUNITY: void fog damage on her is skipped when enabled in the config.
    /// </summary>
    internal static class FractalAffinity
    {
        private static readonly ItemTier[] VoidTiers =
        {
            ItemTier.VoidTier1,
            ItemTier.VoidTier2,
            ItemTier.VoidTier3,
            ItemTier.VoidBoss
        };

        internal static BuffDef Buff;
        internal static bool FogHookInstalled { get; private set; }

        internal static void Init()
        {
            Buff = ScriptableObject.CreateInstance<BuffDef>();
            Buff.name = "VesperFractalAffinity";
            Buff.iconSprite = Assets.VesperIcons.FractalAffinity;
            Buff.buffColor = Color.white;
            Buff.canStack = true;
            Buff.isDebuff = false;
            Buff.isCooldown = false;
            Buff.isHidden = false;
            Buff.ignoreGrowthNectar = true;
            // Fog immunity comes from the fog hook below, not from a flag on this buff.
            ContentAddition.AddBuffDef(Buff);

            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
            CharacterBody.onBodyStartGlobal += SyncBuffServer;
            CharacterBody.onBodyInventoryChangedGlobal += SyncBuffServer;
            IL.RoR2.FogDamageController.EvaluateTeam += SkipImmuneBodies;
        }

        internal static bool IsVesper(CharacterBody body)
        {
            return body && body.baseNameToken == VesperBodyFactory.NameToken;
        }

        /// <summary>Void item total across every tier she carries.</summary>
        internal static int VoidItemCount(CharacterBody body)
        {
            var inventory = body ? body.inventory : null;
            if (!inventory)
            {
                return 0;
            }
            var count = 0;
            // Totals across all four void tiers. Two VoidTier1 items and one VoidBoss give 3.
            foreach (var tier in VoidTiers)
            {
                count += inventory.GetTotalItemCountOfTier(tier);
            }
            return count;
        }

        /// <summary>
        /// True when the fog damage being evaluated is a void fog: mild, strong, or the
        /// Void Reef ward wipe.
        /// </summary>
        internal static bool IsVoidFog(FogDamageController fog)
        {
            var buff = fog ? fog.dangerBuffDef : null;
            return buff && (buff == RoR2Content.Buffs.VoidFogMild
                         || buff == RoR2Content.Buffs.VoidFogStrong
                         || buff == DLC1Content.Buffs.VoidRaidCrabWardWipeFog);
        }

        internal static bool IsImmune(FogDamageController fog, CharacterBody body)
        {
            return VesperConfig.AffinityFogImmunity.Value && IsVesper(body) && IsVoidFog(fog);
        }

        private static void OnGetStatCoefficients(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!IsVesper(body))
            {
                return;
            }
            var count = VoidItemCount(body);
            if (count <= 0)
            {
                return;
            }
            // Every bonus is linear in the item count, so 3 items at 0.1 each add 0.3 to the
            // damage multiplier.
            args.damageMultAdd += count * VesperConfig.AffinityDamagePerItem.Value;
            args.critAdd += count * VesperConfig.AffinityCritPerItem.Value;
            args.critDamageMultAdd += count * VesperConfig.AffinityCritDamagePerItem.Value;
        }

        /// <summary>
        /// Keeps the corruption buff's count at the void item total, so it is a live readout
        /// of exactly what affinity is currently doing.
        /// </summary>
        private static void SyncBuffServer(CharacterBody body)
        {
            // The server alone writes the count. Clients see it through buff sync.
            if (!NetworkServer.active || !Buff || !IsVesper(body))
            {
                return;
            }
            var count = VoidItemCount(body);
            // Writes only when the count differs, which avoids a redundant network update for each
            // inventory event.
            if (body.GetBuffCount(Buff) != count)
            {
                body.SetBuffCount(Buff.buffIndex, count);
            }
        }

        /// <summary>
        /// Finds the local holding the team member's body, then ANDs the next Unity
        /// truthiness check with "not immune", so void fog skips her.
        /// </summary>
        private static void SkipImmuneBodies(ILContext il)
        {
            var cursor = new ILCursor(il);
            int bodyLocal = -1;
            // Anchor on the body local, then on the next implicit bool conversion after it.
            if (cursor.TryGotoNext(
                    x => x.MatchCallOrCallvirt<TeamComponent>("get_body"),
                    x => x.MatchStloc(out bodyLocal)))
            {
                if (cursor.TryGotoNext(
                        MoveType.After,
                        x => x.MatchCall<UnityEngine.Object>("op_Implicit")))
                {
                    // The delegate takes the original truthiness result from the stack, followed
                    // by the controller and the body local.
                    cursor.Emit(OpCodes.Ldarg_0); // this FogDamageController
                    cursor.Emit(OpCodes.Ldloc, bodyLocal);
                    cursor.EmitDelegate<System.Func<bool, FogDamageController, CharacterBody, bool>>(
                        (present, fog, body) => present && !IsImmune(fog, body));
                    FogHookInstalled = true;
                    return;
                }
            }
            // This is reached only when a pattern wasn't found. FogHookInstalled then stays false.
            Log.Error("Fractal Affinity: FogDamageController.EvaluateTeam has changed; void fog immunity is not active.");
        }
    }
}
