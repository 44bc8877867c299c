/*
 * Tests what VESPER looks and sounds like: the model animator's pose weights and footsteps, the
 * menu materials on the character-select display, sound bank loading, the LookingGlass proc
 * coefficient entries, and debug logging. xUnit makes a new instance for each test, so
 * Game.Fresh() runs before every one. The helpers measure the angle between two rotations, fetch
 * the VesperModelAnimator on a body's model, and count the step sounds played from one body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using StandIn;
using UnityEngine;
using VesperMod.Assets;
using VesperMod.Compat;
using VesperMod.Components;
using VesperMod.Survivor;
using Xunit;

namespace VesperMod.Tests
{
    /// <summary>Animation and footsteps, the menu look, sound banks, LookingGlass and debug logging.</summary>
    public class PresentationTests
    {
        public PresentationTests()
        {
            Game.Fresh();
        }

        /// <summary>
        /// The angle is 2·acos(|dot|). Abs treats q and −q as the same rotation, and Min keeps
        /// rounding from pushing the dot above 1, which would make Acos return NaN. Identical
        /// rotations give a dot of 1 and 0 degrees.
        /// </summary>
        private static float Degrees(Quaternion a, Quaternion b) =>
            2f * (float)Math.Acos(Math.Min(1f, Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w))) * Mathf.Rad2Deg;

        private static VesperModelAnimator Animator(CharacterBody body) =>
            body.GetComponent<ModelLocator>().modelTransform.GetComponent<VesperModelAnimator>();

        private static int Footfalls(CharacterBody body) => Util.Played.Count(p => p.Sound == "Play_treeBot_step" && p.Source == body.gameObject);

        [Fact]
        public void TheModelIsPosedAndItsFootfallsHeard()
        {
            var vesper = Game.SpawnVesper(new Vector3(0f, 0f, -200f));
            var target = Game.SpawnMonster(new Vector3(0f, 0f, -160f));
            var animator = Animator(vesper);
            var leg = animator.legs[0];
            // Twenty-five steps let the idle pose settle before the leg's standing rotation is
            // recorded.
            Host.Step(25);
            var standing = leg.localRotation;

            // Moving forward at 7 m/s for 100 steps should bring the moving weight near 1, swing
            // the leg more than 2 degrees from standing, and play footfalls.
            vesper.characterMotor.velocity = Vector3.forward * 7f;
            Host.Step(100);
            Assert.True(animator.MovingWeight > 0.9f);
            Assert.True(Degrees(standing, leg.localRotation) > 2f);
            Assert.True(Footfalls(vesper) > 0);
            // The footfalls also set the Wwise "material" switch to "stone" on this body.
            Assert.Contains(AkSoundEngine.Switches, s => s.Group == "material" && s.State == "stone" && s.Source == vesper.gameObject);

            vesper.characterMotor.velocity = Vector3.zero;
            // Leaving the ground hands the pose to the air weight.
            vesper.characterMotor.isGrounded = false;
            Host.Step(20);
            Assert.True(animator.AirWeight > 0.9f);
            vesper.characterMotor.isGrounded = true;

            // Each skill press drives its own pose: fire for 1, rings out for 2, the tunnel pose
            // for 3 and the forcefeed pose for 4.
            Game.Aim(vesper, target.corePosition);
            Game.Press(vesper, 1);
            Host.Step(5);
            Assert.True(animator.FireWeight > 0.5f);
            Host.Step(30);
            Game.Press(vesper, 2);
            Host.Step(18);
            Assert.True(animator.RingsOutWeight > 0.9f);
            Host.Step(60);
            Game.Press(vesper, 3);
            Host.Step(5);
            Assert.True(animator.IsTunnelPose);
            Host.Step(60);
            Game.Press(vesper, 4);
            Host.Step(30);
            Assert.True(animator.IsForcefeedPose);
            // Pressing 3 during Forcefeed's aim cancels it, and the final 60 steps let that tunnel
            // end.
            Game.Press(vesper, 3);
            Host.Step(60);
        }

        [Fact]
        public void EverySecondFootPlantIsHeardAndNoneWithTheSwitchOff()
        {
            var vesper = Game.SpawnVesper(new Vector3(20f, 0f, -200f));
            var footsteps = vesper.GetComponent<ModelLocator>().modelTransform.GetComponent<VesperFootsteps>();

            for (var i = 0; i < 4; i++)
            {
                // i % 3 plants feet 0, 1, 2, 0. Four plants give two sounds, one for every second
                // plant.
                footsteps.Step(i % 3, vesper.transform.position);
            }
            Assert.Equal(2, Footfalls(vesper));
            // With FootstepSounds off inside this block, four more plants add no sound.
            using (Game.Setting(VesperConfig.FootstepSounds, false))
            {
                for (var i = 0; i < 4; i++)
                {
                    footsteps.Step(i % 3, vesper.transform.position);
                }
            }
            Assert.Equal(2, Footfalls(vesper));
        }

        [Fact]
        public void AJumpFasterThanFiftyMetresASecondMovesNoLeg()
        {
            var vesper = Game.SpawnVesper(new Vector3(-20f, 0f, -200f));
            var animator = Animator(vesper);
            Host.Step(5);

            // The 1.5 m move is made on the transform, not through the motor. The test expects it
            // to count as faster than the limit, so the moving weight stays near 0.
            vesper.transform.position += Vector3.forward * 1.5f;
            Host.Step(10);
            Assert.True(animator.MovingWeight < 0.01f);

            // A 0.9 m move within one step counts as real motion and raises the weight.
            vesper.transform.position += Vector3.forward * 0.9f;
            Host.Step();
            Assert.True(animator.MovingWeight > 0.01f);
        }

        [Fact]
        public void TheCharacterSelectDisplayWearsTheMenuMaterials()
        {
            // The display is instantiated by itself, with no body above its model. The spawned
            // body gives a model to compare it with.
            var display = UnityEngine.Object.Instantiate(VesperBodyFactory.DisplayPrefab);
            var vesper = Game.SpawnVesper(new Vector3(0f, 0f, -220f));
            Host.Step();

            var shown = display.GetComponentsInChildren<MeshRenderer>().Select(r => r.sharedMaterial).ToList();
            Assert.Contains(VesperAssets.MatVoidMenu, shown);
            Assert.Contains(VesperAssets.MatVoidGlowMenu, shown);
            Assert.Contains(VesperAssets.MatRing, shown);
            Assert.DoesNotContain(VesperAssets.MatVoid, shown);
            Assert.DoesNotContain(VesperAssets.MatVoidGlow, shown);
            // The body's model, with a body above it, keeps its own.
            var worn = vesper.GetComponentsInChildren<MeshRenderer>().Select(r => r.sharedMaterial).ToList();
            Assert.Contains(VesperAssets.MatVoid, worn);
            Assert.DoesNotContain(VesperAssets.MatVoidMenu, worn);
            UnityEngine.Object.DestroyImmediate(display);
        }

        [Fact]
        public void OnlyTheVoidPairHasMenuVariants()
        {
            // The ring has no menu variant. Neither does a copy of MatVoid, so the lookup goes by
            // the exact material object and not by its settings. Null gives null.
            Assert.Null(VesperAssets.MenuVariant(VesperAssets.MatRing));
            Assert.Null(VesperAssets.MenuVariant(new Material(VesperAssets.MatVoid)));
            Assert.Null(VesperAssets.MenuVariant(null));
        }

        [Fact]
        public void TheBanksAreRequestedOnceAndAMissingOneWarns()
        {
            // Nothing has been requested before the first spawn.
            Assert.Empty(AkBankManager.Requested);
            // This install of the game lacks the footstep bank.
            AkSoundEngine.Start(new[] { "Init", "char_VoidSurvivor" });

            // Two spawns still request each bank once. The missing bank logs a warning, and the
            // bank that is present logs none.
            Game.SpawnVesper(new Vector3(0f, 0f, -240f));
            Game.SpawnVesper(new Vector3(10f, 0f, -240f));

            Assert.Equal(VesperSounds.Banks, AkBankManager.Requested);
            Assert.Contains(Game.Log, l => l.StartsWith("[Warning") && l.Contains("Soundbank char_treeBot failed to load"));
            Assert.DoesNotContain(Game.Log, l => l.Contains("Soundbank char_VoidSurvivor failed"));
        }

        [Fact]
        public void LookingGlassShowsVespersProcCoefficients()
        {
            // The LookingGlass table is keyed by skill name token. Primary and secondary are
            // expected at 1, utility and special at 0.
            var table = LookingGlass.ItemStatsNameSpace.ProcCoefficientData.skills;
            Assert.True(LookingGlassCompat.Registered);
            Assert.Equal(1f, table["VESPER_PRIMARY_NAME"]);
            Assert.Equal(1f, table["VESPER_SECONDARY_NAME"]);
            Assert.Equal(0f, table["VESPER_UTILITY_NAME"]);
            Assert.Equal(0f, table["VESPER_SPECIAL_NAME"]);
        }

        [Fact]
        public void WithoutLookingGlassItsTableIsLeftAlone()
        {
            var table = LookingGlass.ItemStatsNameSpace.ProcCoefficientData.skills;
            // The entries are copied so the finally block can put them back.
            var kept = new Dictionary<string, float>(table);
            table.Clear();
            // Removing the GUID from Chainloader.PluginInfos makes LookingGlass look absent when
            // Init runs.
            Chainloader.PluginInfos.Remove(LookingGlassCompat.Guid);
            try
            {
                LookingGlassCompat.Init();
                Assert.Empty(table);
            }
            finally
            {
                // The plugin entry and the table are restored so that later tests still see
                // LookingGlass registered.
                Chainloader.PluginInfos[LookingGlassCompat.Guid] = new BepInEx.PluginInfo();
                foreach (var entry in kept)
                {
                    table[entry.Key] = entry.Value;
                }
            }
        }

        [Fact]
        public void DebugLinesAppearOnlyWithDebugLogging()
        {
            var vesper = Game.SpawnVesper(new Vector3(0f, 0f, -260f));
            int DebugLines() => Game.Log.Count(l => l.Contains("[debug] ENTROPY"));
            var before = DebugLines();

            // Without DebugLogging, firing the primary adds no ENTROPY debug line. With it on, one
            // shot adds exactly one.
            Game.Press(vesper, 1);
            Host.Step(30);
            Assert.Equal(before, DebugLines());
            using (Game.Setting(VesperConfig.DebugLogging, true))
            {
                Game.Press(vesper, 1);
                Host.Step(30);
            }
            Assert.Equal(before + 1, DebugLines());
        }
    }
}
