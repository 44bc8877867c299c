using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace VesperMod.Mechanics
{
    /// <summary>
    /// FORCEFEED's payoff: +max health per kill, granted server-side as a permanent item
    /// so it survives stage transitions.
    /// </summary>
    internal static class Feast
    {
        internal static ItemDef Item;

        /// <summary>
        /// The item carries the stacks and the stat hook turns them into max health, as
        /// FractalAffinity does for its buff.
        /// </summary>
        internal static void Init()
        {
            Item = ScriptableObject.CreateInstance<ItemDef>();
            Item.name = "VesperFeast";
            Item.nameToken = "VESPER_ITEM_FEAST_NAME";
            Item.pickupToken = "VESPER_ITEM_FEAST_PICKUP";
            Item.descriptionToken = "VESPER_ITEM_FEAST_DESC";
            Item.pickupIconSprite = Assets.VesperIcons.Feast;
            // No tier keeps it out of every drop pool: stacks come only from FORCEFEED kills.
            Item.tier = ItemTier.NoTier;
            ContentAddition.AddItemDef(Item);

            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
        }

        internal static int Count(CharacterBody body)
        {
            if (!body || !body.inventory || !Item)
            {
                return 0;
            }
            return body.inventory.GetItemCountPermanent(Item);
        }

        internal static int Count(CharacterMaster master)
        {
            if (!master || !master.inventory || !Item)
            {
                return 0;
            }
            return master.inventory.GetItemCountPermanent(Item);
        }

        /// <summary>
        /// Grants <paramref name="kills"/> feast stacks. The caller (Forcefeed) reports
        /// kills as they occur; the number of stacks awarded is the caller's policy.
        /// </summary>
        internal static void GrantServer(CharacterMaster master, int kills)
        {
            if (!NetworkServer.active || !master || !master.inventory || kills <= 0)
            {
                return;
            }
            // Stacks are permanent inventory items, so they follow the master across stages rather
            // than the body.
            master.inventory.GiveItemPermanent(Item, kills);
            Log.Debug($"FORCEFEED: +{kills} feast stacks for {master.name} (total {Count(master)})");
        }

        /// <summary>
        /// Each stack adds flat base health. For example, 5 kills at 10 per kill add 50.
        /// </summary>
        private static void OnGetStatCoefficients(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            var stacks = Count(body);
            if (stacks > 0)
            {
                // The health is per stack with no cap.
                args.baseHealthAdd += stacks * VesperConfig.ForcefeedHealthPerKill.Value;
            }
        }
    }
}
