/*
 * Tests the Feast max-health stacks, the Fractal Affinity void-item bonus and void-fog immunity,
 * and VESPER's death break-up and implosion, on bodies spawned through Game. xUnit builds a new
 * instance of the class for each test, so the constructor runs Game.Fresh() before every one. Item
 * makes a bare ItemDef that carries only a name and a tier, for the affinity tests. The death
 * tests spawn at separate points along z, and tests destroy the fog and body objects they make.
 */
using System.Linq;
using R2API;
using RoR2;
using RoR2.Audio;
using StandIn;
using UnityEngine;
using VesperMod.Components;
using VesperMod.Mechanics;
using VesperMod.States;
using Xunit;

namespace VesperMod.Tests
{
    /// <summary>Feast, Fractal Affinity and death, on a spawned VESPER.</summary>
    public class MechanicsTests
    {
        public MechanicsTests()
        {
            Game.Fresh();
        }

        /// <summary>
        /// The name comes from the tier, so ItemTier.VoidTier1 gives "VoidTier1Item".
        /// </summary>
        private static ItemDef Item(ItemTier tier)
        {
            var item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = tier + "Item";
            item.tier = tier;
            return item;
        }

        [Fact]
        public void FeastStacksAddMaxHealthAndStayWithTheMaster()
        {
            var vesper = Game.SpawnVesper();
            var master = vesper.master;
            var feast = ContentAddition.ItemDefs.Single(i => i.nameToken == "VESPER_ITEM_FEAST_NAME");

            // Three stacks are expected to add 15 max health, so 5 for each stack.
            master.inventory.GiveItemPermanent(feast, 3);
            Assert.Equal(Game.EditedBaseHealth + 15f, vesper.maxHealth);

            // The body is destroyed and the same master spawns a new one. The second +15 shows
            // that the stacks stay with the master's inventory and not with the body.
            Object.DestroyImmediate(vesper.gameObject);
            var next = master.SpawnBody(new Vector3(0f, 0.91f, 0f), Quaternion.identity);
            Assert.Equal(Game.EditedBaseHealth + 15f, next.maxHealth);
            Object.DestroyImmediate(next.gameObject);
        }

        [Fact]
        public void FeastWithoutAnInventoryGivesNothing()
        {
            // The test treats this hand-built master as having no inventory. GrantServer must then
            // leave the count at 0 for both the master and the body, and max health at its base
            // value.
            var bare = new GameObject("BareMaster").AddComponent<CharacterMaster>();
            bare.teamIndex = TeamIndex.Player;
            bare.bodyPrefab = VesperMod.Survivor.VesperBodyFactory.BodyPrefab;
            var body = bare.SpawnBody(new Vector3(0f, 0.91f, -20f), Quaternion.identity);

            Feast.GrantServer(bare, 2);

            Assert.Equal(0, Feast.Count(bare));
            Assert.Equal(0, Feast.Count(body));
            Assert.Equal(Game.EditedBaseHealth, body.maxHealth);
            Object.DestroyImmediate(bare.gameObject);
            Object.DestroyImmediate(body.gameObject);
        }

        [Fact]
        public void VoidItemsEmpowerVesperAndVoidFogPassesItBy()
        {
            var vesper = Game.SpawnVesper();
            vesper.master.inventory.GiveItemPermanent(Item(ItemTier.VoidTier1), 1);
            vesper.master.inventory.GiveItemPermanent(Item(ItemTier.VoidBoss), 1);

            // With one VoidTier1 and one VoidBoss item, the expected values are damage 12 × 1.02,
            // crit 2 and crit multiplier 2.02, plus two stacks of the affinity buff to match the
            // two void items.
            Assert.Equal(12f * 1.02f, vesper.damage, 4);
            Assert.Equal(2f, vesper.crit, 4);
            Assert.Equal(2.02f, vesper.critMultiplier, 4);
            Assert.Equal(2, vesper.GetBuffCount(FractalAffinity.Buff));

            // The commando is on the player team too, so it shows that the fog itself deals damage
            // while VESPER's health stays full.
            var commando = Game.SpawnMonster(new Vector3(5f, 0f, 0f), TeamIndex.Player);
            var fog = new GameObject("Fog").AddComponent<FogDamageController>();
            fog.dangerBuffDef = RoR2Content.Buffs.VoidFogMild;
            Host.Step(50);
            Assert.Equal(vesper.maxHealth, vesper.healthComponent.health);
            Assert.True(commando.healthComponent.health < commando.maxHealth);
            // With AffinityFogImmunity off inside this block, the same fog wears VESPER's health
            // down as well.
            using (Game.Setting(VesperConfig.AffinityFogImmunity, false))
            {
                Host.Step(50);
                Assert.True(vesper.healthComponent.health < vesper.maxHealth);
            }
            Object.DestroyImmediate(fog.gameObject);
        }

        [Fact]
        public void OnlyTheVoidTiersCount()
        {
            var vesper = Game.SpawnVesper();
            // None of these six non-void tiers adds to the count.
            foreach (var tier in new[] { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Lunar, ItemTier.Boss, ItemTier.NoTier })
            {
                vesper.master.inventory.GiveItemPermanent(Item(tier), 1);
            }
            Assert.Equal(0, FractalAffinity.VoidItemCount(vesper));

            // VoidItemCount sums the stacks across void tiers: 1 VoidTier2 plus 2 VoidTier3 gives
            // 3.
            vesper.master.inventory.GiveItemPermanent(Item(ItemTier.VoidTier2), 1);
            vesper.master.inventory.GiveItemPermanent(Item(ItemTier.VoidTier3), 2);
            Assert.Equal(3, FractalAffinity.VoidItemCount(vesper));
        }

        [Fact]
        public void TheAffinityBuffIsWrittenOnlyWhenItsCountChanges()
        {
            var vesper = Game.SpawnVesper();
            var recalculations = 0;
            // The handler counts only recalculations of this body. The finally block detaches it
            // from the static event, even if an assertion fails.
            void CountRecalculation(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args) => recalculations += body == vesper ? 1 : 0;
            RecalculateStatsAPI.GetStatCoefficients += CountRecalculation;
            try
            {
                // Each inventory change recalculates once; a buff write recalculates again.
                vesper.master.inventory.GiveItemPermanent(Item(ItemTier.Tier1), 1);
                Assert.Equal(1, recalculations);
                // The count goes from 1 to 3 because the inventory change and the buff moving from
                // 0 to 1 stack each recalculate. The Tier1 item left the buff at 0, so no write
                // followed it.
                vesper.master.inventory.GiveItemPermanent(Item(ItemTier.VoidTier1), 1);
                Assert.Equal(3, recalculations);
            }
            finally
            {
                RecalculateStatsAPI.GetStatCoefficients -= CountRecalculation;
            }
        }

        [Fact]
        public void OnlyVesperInVoidFogIsImmune()
        {
            var vesper = Game.SpawnVesper();
            var commando = Game.SpawnMonster(new Vector3(5f, 0f, 0f), TeamIndex.Player);
            var fog = new GameObject("Fog").AddComponent<FogDamageController>();
            // The fog is disabled, so no fog ticks run and only IsImmune's answer is checked.
            fog.enabled = false;

            // Both void fog buffs grant immunity to VESPER, but not to a Player-team commando.
            foreach (var voidFog in new[] { RoR2Content.Buffs.VoidFogStrong, DLC1Content.Buffs.VoidRaidCrabWardWipeFog })
            {
                fog.dangerBuffDef = voidFog;
                Assert.True(FractalAffinity.IsImmune(fog, vesper));
                Assert.False(FractalAffinity.IsImmune(fog, commando));
            }
            // NullifyStack is not a fog buff, so even VESPER gets no immunity.
            fog.dangerBuffDef = RoR2Content.Buffs.NullifyStack;
            Assert.False(FractalAffinity.IsImmune(fog, vesper));
            Object.DestroyImmediate(fog.gameObject);
        }

        [Fact]
        public void VesperBreaksApartAndAPlayersDeathImplodes()
        {
            var vesper = Game.SpawnVesper(new Vector3(0f, 0f, 120f));
            var bystander = Game.SpawnMonster(new Vector3(4f, 0f, 120f));
            var boss = Game.SpawnMonster(new Vector3(-4f, 0f, 120f), boss: true);
            // Keeps the index of the first sound the death emits.
            var soundsBefore = PointSoundManager.Emitted.Count;

            vesper.healthComponent.Suicide(null, null, default);

            // The death puts the Body machine in VesperDeath, plays the minor construct death
            // sound first, and leaves a ragdoll made of 6 rigidbody parts.
            Assert.IsType<VesperDeath>(Game.State(vesper, "Body"));
            Assert.Equal("Play_minorConstruct_death", PointSoundManager.Emitted[soundsBefore].Sound);
            var ragdoll = GameObject.Find("VesperRagdoll");
            Assert.Equal(6, ragdoll.GetComponentsInChildren<Rigidbody>().Length);
            // After 170 steps the bystander is still alive and held in place with zero velocity.
            // Ten more steps kill it, while the boss survives with no Fracture, Feast is cleared
            // from the master, and the ragdoll is gone.
            Host.Step(170);
            Assert.True(bystander.healthComponent.alive);
            Assert.Equal(Vector3.zero, bystander.characterMotor.velocity);
            Host.Step(10);
            Assert.False(bystander.healthComponent.alive);
            Assert.True(boss.healthComponent.alive);
            Assert.Equal(0, Game.Count(boss, DLC1Content.Buffs.Fracture));
            Assert.Equal(0, Feast.Count(vesper.master));
            // Unity's overloaded bool conversion is false for a destroyed object.
            Assert.False(ragdoll);
        }

        [Fact]
        public void AnAIVesperDoesNotImplode()
        {
            // player: false spawns an AI-controlled VESPER, whose death does not kill a
            // Player-team bystander even after 200 steps.
            var ai = Game.SpawnVesper(new Vector3(0f, 0f, 140f), player: false);
            var bystander = Game.SpawnMonster(new Vector3(4f, 0f, 140f), TeamIndex.Player);

            ai.healthComponent.Suicide(null, null, default);
            Host.Step(200);

            Assert.True(bystander.healthComponent.alive);
        }

        [Fact]
        public void ADeathImplosionOfDiameterZeroIsOff()
        {
            using (Game.Setting(VesperConfig.DeathImplosionDiameter, 0f))
            {
                var vesper = Game.SpawnVesper(new Vector3(0f, 0f, 160f));

                vesper.healthComponent.Suicide(null, null, default);
                Host.Step(200);

                // Without the implosion the parts stay for the fallback 12 s.
                var ragdoll = GameObject.Find("VesperRagdoll");
                Assert.True(ragdoll);
                // The ragdoll is destroyed here so that a later GameObject.Find("VesperRagdoll")
                // cannot pick up this one.
                Object.DestroyImmediate(ragdoll);
            }
        }

        [Fact]
        public void TheBreakNeedsTheModelsAnimator()
        {
            var plain = new GameObject("NotVesper");
            // Break returns null both for a transform without VESPER's model animator and for a
            // null transform.
            Assert.Null(VesperRagdoll.Break(plain.transform, 1f));
            Assert.Null(VesperRagdoll.Break(null, 1f));
            Object.DestroyImmediate(plain);
        }
    }
}
