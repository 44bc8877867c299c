/*
 * Presses VESPER's four skills on spawned bodies and steps the simulation. It covers Expend's line
 * shot, Dialate's curse-scaled blast on the tracked enemy, Tunnel's invisible dash, Forcefeed's
 * aim, cast and implosion, the skill states' network payloads, and the Disorder damage type. xUnit
 * makes a new instance for each test, so Game.Fresh() runs before every one. Near compares vectors
 * within a tolerance, RoundTrip checks that a state's bytes survive being read back, and Hit deals
 * Disorder-tagged damage directly.
 */
using EntityStates;
using R2API;
using RoR2;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;
using VesperMod.Components;
using VesperMod.Mechanics;
using VesperMod.States;
using Xunit;

namespace VesperMod.Tests
{
    /// <summary>The four skills, pressed on a spawned VESPER.</summary>
    public class SkillTests
    {
        public SkillTests()
        {
            Game.Fresh();
        }

        /// <summary>
        /// Passes when the two points are at most tolerance apart, 0.01 by default. The failure
        /// message shows both vectors.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
            Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, got {actual}");

        [Fact]
        public void ExpendShootsTheFirstEnemyInLineAndCursesVesper()
        {
            // Both chances are set to 1, so a hit always applies Nullify and Fracture.
            using (Game.Setting(VesperConfig.DisorderNullifyChance, 1f))
            using (Game.Setting(VesperConfig.DisorderCollapseChance, 1f))
            {
                var vesper = Game.SpawnVesper();
                var near = Game.SpawnMonster(new Vector3(0f, 0f, 10f));
                var behind = Game.SpawnMonster(new Vector3(0f, 0f, 20f));
                // The two monsters stand on the same line, 10 m and 20 m ahead.
                Game.Aim(vesper, near.corePosition);

                Game.Press(vesper, 1);

                // The near monster loses half of the 12 damage, going from 110 to 104. The one
                // behind is untouched, and VESPER gains 5 curse.
                Assert.Equal(110f - 12f * 0.5f, near.healthComponent.health);
                Assert.Equal(110f, behind.healthComponent.health);
                Assert.Equal(1, Game.Count(near, RoR2Content.Buffs.NullifyStack));
                Assert.Equal(1, Game.Count(near, DLC1Content.Buffs.Fracture));
                Assert.Equal(5, Game.Curse(vesper));
            }
        }

        [Fact]
        public void AShotLastsOneOverTwiceTheAttackSpeed()
        {
            var vesper = Game.SpawnVesper();
            // With a base attack speed of 2, a shot lasts 1 / (2 × 2) = 0.25 s. It is still Expend
            // after 10 steps and back to Idle after 13.
            vesper.baseAttackSpeed = 2f;
            vesper.RecalculateStats();

            Game.Press(vesper, 1);
            Host.Step(10);
            Assert.IsType<Expend>(Game.State(vesper, "Weapon"));
            Host.Step(3);
            Assert.IsType<Idle>(Game.State(vesper, "Weapon"));
        }

        [Fact]
        public void DialateBlastsTheTrackedEnemyWithTheCurseAndClearsIt()
        {
            var vesper = Game.SpawnVesper();
            var target = Game.SpawnMonster(new Vector3(0f, 0f, 10f));
            var beside = Game.SpawnMonster(new Vector3(6f, 0f, 10f));
            var away = Game.SpawnMonster(new Vector3(0f, 0f, 40f));
            vesper.SetBuffCount(RoR2Content.Buffs.PermanentCurse.buffIndex, 20);
            Game.Aim(vesper, target.corePosition);
            // Six steps let the VesperTracker lock onto the aimed-at target.
            Host.Step(6);
            Assert.Equal(target.mainHurtBox, vesper.GetComponent<VesperTracker>().GetTrackingTarget());

            Game.Press(vesper, 2);

            // (2 + 0.1 x 20 curse) x 12 damage, on everything within 15 m of the target.
            Assert.Equal(110f - 48f, target.healthComponent.health, 3);
            // The monster 6 m from the target is inside 15 m and takes the same 48 damage. The one
            // 30 m away takes none, and the curse drops to 0.
            Assert.Equal(110f - 48f, beside.healthComponent.health, 3);
            Assert.Equal(110f, away.healthComponent.health);
            Assert.Equal(0, Game.Curse(vesper));
        }

        [Fact]
        public void DialateWithoutATrackedEnemyIsNeitherReadyNorUsable()
        {
            var vesper = Game.SpawnVesper();
            // The only monster stands behind VESPER while the aim points forward, so nothing is
            // tracked.
            Game.SpawnMonster(new Vector3(0f, 0f, -10f));
            Game.Aim(vesper, vesper.corePosition + Vector3.forward);
            Host.Step(6);
            var slot = vesper.GetComponent<SkillLocator>().secondary;

            // With no target, the skill is neither ready nor executable. A press leaves the Weapon
            // machine in Idle and the stock at 1.
            Assert.False(slot.skillDef.IsReady(slot));
            Assert.False(slot.skillDef.CanExecute(slot));
            Game.Press(vesper, 2);
            Assert.IsType<Idle>(Game.State(vesper, "Weapon"));
            Assert.Equal(1, slot.stock);
        }

        private static void RoundTrip(EntityState state, EntityState fresh)
        {
            // Serializes the state, reads the bytes into a fresh state, then serializes that state
            // again.
            var writer = new NetworkWriter();
            state.OnSerialize(writer);
            var sent = writer.ToArray();
            fresh.OnDeserialize(new NetworkReader(sent));
            var again = new NetworkWriter();
            fresh.OnSerialize(again);
            // If OnDeserialize skipped a field that OnSerialize writes, the field would be written
            // back with its default value. Unless that matched, the bytes would differ.
            Assert.Equal(sent, again.ToArray());
        }

        [Fact]
        public void TargetsAndPointsSurviveTheNetworkPayload()
        {
            var vesper = Game.SpawnVesper();
            var target = Game.SpawnMonster(new Vector3(0f, 0f, 10f));
            Game.Aim(vesper, target.corePosition);
            Host.Step(6);
            Game.Press(vesper, 2);

            var dialate = Assert.IsType<Dialate>(Game.State(vesper, "Weapon"));
            var writer = new NetworkWriter();
            dialate.OnSerialize(writer);
            // The first Int32 of Dialate's payload is non-zero once a target is tracked.
            Assert.NotEqual(0, new NetworkReader(writer.ToArray()).ReadInt32());
            RoundTrip(dialate, new Dialate());

            // CastForcefeed's point must come through the round trip unchanged.
            var cast = new CastForcefeed { point = new Vector3(1f, 2f, 3f) };
            var received = new CastForcefeed();
            RoundTrip(cast, received);
            Assert.Equal(cast.point, received.point);
        }

        [Fact]
        public void TunnelCarriesVesperAlongTheAimAndDisordersTheExit()
        {
            var vesper = Game.SpawnVesper();
            var atExit = Game.SpawnMonster(new Vector3(3f, 0f, 30f));
            var behind = Game.SpawnMonster(new Vector3(0f, 0f, -30f));
            // Health is lowered to 100 so that the heal from the exit shows.
            vesper.healthComponent.health = 100f;
            vesper.GetComponent<InputBankTest>().aimDirection = Vector3.forward;
            var model = vesper.GetComponent<ModelLocator>().modelTransform;
            var start = vesper.transform.position;

            Game.Press(vesper, 3);
            // For the first 5 steps the body does not move. Three steps later it is invisible and
            // its main hurtbox is off.
            Host.Step(5);
            Assert.Equal(start, vesper.transform.position);
            Host.Step(3);
            Assert.Equal(1, model.GetComponent<CharacterModel>().invisibilityCount);
            Assert.False(model.Find("MainHurtbox").gameObject.activeSelf);
            Host.Step(15);

            // After 15 more steps, VESPER has moved 19 to 23 m along z and not at all sideways,
            // and both the model and the hurtbox are back.
            var moved = vesper.transform.position - start;
            Assert.InRange(moved.z, 19f, 23f);
            Assert.Equal(0f, moved.x, 3);
            Assert.Equal(0, model.GetComponent<CharacterModel>().invisibilityCount);
            Assert.True(model.Find("MainHurtbox").gameObject.activeSelf);
            // The monster 3 m off the line near the exit is fractured, and the one behind is not.
            // Tunnel adds 10 curse.
            Assert.Equal(1, Game.Count(atExit, DLC1Content.Buffs.Fracture));
            Assert.Equal(0, Game.Count(behind, DLC1Content.Buffs.Fracture));
            // With 10 curse, max health becomes EditedBaseHealth / 1.1, and the heal is a tenth of
            // that.
            Assert.Equal(10, Game.Curse(vesper));
            // 10% of the max health that the new curse leaves.
            Assert.Equal(100f + Game.EditedBaseHealth / 1.1f * 0.1f, vesper.healthComponent.health, 3);
        }

        [Fact]
        public void TunnelEndedInItsWindupLeavesTheCountersBalanced()
        {
            var vesper = Game.SpawnVesper();
            var model = vesper.GetComponent<ModelLocator>().modelTransform;

            Game.Press(vesper, 3);
            Host.Step(2);
            // The Body machine is forced back to main after 2 steps, while Tunnel is still in its
            // windup.
            EntityStateMachine.FindByCustomName(vesper.gameObject, "Body").SetNextStateToMain();
            Host.Step(20);

            Assert.IsType<GenericCharacterMain>(Game.State(vesper, "Body"));
            // Both the invisibility counter and the hurtbox deactivator counter are back to 0,
            // although the tunnel never left its windup.
            Assert.Equal(0, model.GetComponent<CharacterModel>().invisibilityCount);
            Assert.Equal(0, model.GetComponent<HurtBoxGroup>().hurtBoxesDeactivatorCounter);
            Assert.True(model.Find("MainHurtbox").gameObject.activeSelf);
        }

        [Fact]
        public void ForcefeedMarksAPointThenImplodesIt()
        {
            var vesper = Game.SpawnVesper();
            var left = Game.SpawnMonster(new Vector3(-2f, 0f, 15f));
            var right = Game.SpawnMonster(new Vector3(2f, 0f, 15f));
            var boss = Game.SpawnMonster(new Vector3(0f, 0f, 18f), boss: true);
            // The aim point lies between the two small monsters, 2 m from each.
            Game.Aim(vesper, new Vector3(0f, 0f, 15f));

            Game.Press(vesper, 4);
            Assert.IsType<AimForcefeed>(Game.State(vesper, "Weapon"));
            Host.Step(10);
            // After 10 steps the arrow-rain indicator stands at the aimed point.
            Near(new Vector3(0f, 0f, 15f), GameObject.Find("HuntressArrowRainIndicator").transform.position);
            // Pressing the primary confirms the aim and moves the machine to CastForcefeed.
            Game.Press(vesper, 1);
            Assert.IsType<CastForcefeed>(Game.State(vesper, "Weapon"));
            Host.Step(255);

            // After 255 steps both small monsters are dead. The boss survives with 10 Fracture,
            // VESPER survives with 30 curse, the Feast count is 2, and the indicator is gone.
            Assert.False(left.healthComponent.alive);
            Assert.False(right.healthComponent.alive);
            Assert.True(boss.healthComponent.alive);
            Assert.Equal(10, Game.Count(boss, DLC1Content.Buffs.Fracture));
            Assert.True(vesper.healthComponent.alive);
            Assert.Equal(3 * 10, Game.Curse(vesper));
            Assert.Equal(2, Feast.Count(vesper));
            Assert.False(GameObject.Find("HuntressArrowRainIndicator"));
        }

        [Fact]
        public void ForcefeedCancelsWithUtilityAndCastsByItselfAfterTenSeconds()
        {
            var vesper = Game.SpawnVesper();
            var special = vesper.GetComponent<SkillLocator>().special;

            Game.Press(vesper, 4);
            // The press spends the only stock.
            Assert.Equal(0, special.stock);
            Host.Step(5);
            // Pressing the utility while aiming cancels the aim, refunds the stock and returns the
            // machine to Idle.
            Game.Press(vesper, 3);
            Host.Step();
            Assert.Equal(1, special.stock);
            Assert.IsType<Idle>(Game.State(vesper, "Weapon"));

            // The same press also tunnelled, and the body takes no keys until that ends.
            Host.Step(30);
            Game.Press(vesper, 4);
            // The aim is still running after 490 steps and has cast by itself 15 steps later, so
            // the ten-second limit falls between the two. The last 260 steps let the cast finish.
            Host.Step(490);
            Assert.IsType<AimForcefeed>(Game.State(vesper, "Weapon"));
            Host.Step(15);
            Assert.IsType<CastForcefeed>(Game.State(vesper, "Weapon"));
            Host.Step(260);
        }

        [Fact]
        public void ForcefeedAimsAtTheWorldWithinRangeElseAtRange()
        {
            // A ray from 5 m up, pointed 45° down, meets the ground at z = 5 with an upward
            // normal.
            var ground = AimForcefeed.TargetPoint(new Ray(new Vector3(0f, 5f, 0f), new Vector3(0f, -1f, 1f)), out var normal);
            Near(new Vector3(0f, 0f, 5f), ground);
            Near(Vector3.up, normal);

            // The floor under a shallow aim lies past the 100 m range.
            var shallow = AimForcefeed.TargetPoint(new Ray(new Vector3(0f, 5f, 0f), new Vector3(0f, -0.02f, 1f)), out _);
            Assert.Equal(100f, (shallow - new Vector3(0f, 5f, 0f)).magnitude, 3);
        }

        [Fact]
        public void ThePullStopsInsideOneMetreAndBeyondItsRadius()
        {
            var vesper = Game.SpawnVesper(new Vector3(0f, 0f, -60f));
            var center = new Vector3(0f, 0.91f, 60f);
            var core = Game.SpawnMonster(new Vector3(0.5f, 0f, 60f));
            var pulled = Game.SpawnMonster(new Vector3(10f, 0f, 60f));
            var outside = Game.SpawnMonster(new Vector3(35f, 0f, 60f));

            // The implosion runs for one step and is then destroyed, so only the first tick's pull
            // is measured.
            var implosion = VesperImplosionController.SpawnServer(VesperImplosionController.Prefab, vesper, null, center);
            Host.Step();
            Object.DestroyImmediate(implosion.gameObject);

            // The monster 0.5 m from the center gets no pull. The one 10 m out on +x is pulled
            // toward the center at PullSpeed along −x. The one 35 m out lies beyond the radius and
            // is left at rest.
            Assert.Equal(Vector3.zero, core.characterMotor.velocity);
            Near(new Vector3(-VesperImplosionController.PullSpeed, 0f, 0f), pulled.characterMotor.velocity);
            Assert.Equal(Vector3.zero, outside.characterMotor.velocity);
        }

        [Fact]
        public void TheImplosionSparesTheCasterAndTheAlliesItsSwitchesSpare()
        {
            var center = new Vector3(0f, 0f, 80f);
            var vesper = Game.SpawnVesper(center);
            var ally = Game.SpawnMonster(center + new Vector3(3f, 0f, 0f), TeamIndex.Player);
            var allyPlayer = Game.SpawnMonster(center + new Vector3(-3f, 0f, 0f), TeamIndex.Player, player: true);

            void Implode()
            {
                // A grow time of 0.1 lets the implosion finish within the 10 steps that follow.
                using (Game.Setting(VesperConfig.ImplosionGrowTime, 0.1f))
                {
                    VesperImplosionController.SpawnServer(VesperImplosionController.Prefab, vesper, null, center);
                }
                Host.Step(10);
            }

            // With ImplosionKillsAlliedPlayers off, the caster and the allied player survive while
            // the non-player ally dies.
            using (Game.Setting(VesperConfig.ImplosionKillsAlliedPlayers, false))
            {
                Implode();
            }
            Assert.True(vesper.healthComponent.alive);
            Assert.False(ally.healthComponent.alive);
            Assert.True(allyPlayer.healthComponent.alive);

            var spared = Game.SpawnMonster(center + new Vector3(0f, 0f, -3f), TeamIndex.Player);
            // With ImplosionKillsAllies off, a new non-player ally survives, and the allied player
            // is still alive.
            using (Game.Setting(VesperConfig.ImplosionKillsAllies, false))
            {
                Implode();
            }
            Assert.True(spared.healthComponent.alive);
            Assert.True(allyPlayer.healthComponent.alive);
        }

        private static void Hit(CharacterBody victim, CharacterBody attacker, float damage)
        {
            var info = new DamageInfo { damage = damage, attacker = attacker.gameObject };
            // DamageAPI tags the hit with Disorder's modded damage type, so Disorder's handling
            // runs on it.
            DamageAPI.AddModdedDamageType(info, Disorder.DamageType);
            victim.healthComponent.TakeDamage(info);
        }

        [Fact]
        public void DisorderSkipsSameTeamHitsAndKillingBlows()
        {
            // A nullify chance of 1 means any hit that qualifies will apply Nullify.
            using (Game.Setting(VesperConfig.DisorderNullifyChance, 1f))
            {
                var vesper = Game.SpawnVesper();
                var ally = Game.SpawnMonster(new Vector3(5f, 0f, 0f), TeamIndex.Player);
                var killed = Game.SpawnMonster(new Vector3(-5f, 0f, 0f));
                var hurt = Game.SpawnMonster(new Vector3(0f, 0f, 5f));

                Hit(ally, vesper, 10f);
                Hit(killed, vesper, 1000f);
                Hit(hurt, vesper, 10f);

                // The same-team ally and the monster killed by the 1000 damage get no Nullify.
                // Only the enemy that survives the hit gets one stack.
                Assert.Equal(0, Game.Count(ally, RoR2Content.Buffs.NullifyStack));
                Assert.Equal(0, Game.Count(killed, RoR2Content.Buffs.NullifyStack));
                Assert.Equal(1, Game.Count(hurt, RoR2Content.Buffs.NullifyStack));
            }
        }
    }
}
