/*
 * Checks what the plug-in builds as it loads: the log line, registered body, master and survivor,
 * the config file, language tokens, the model built from the embedded OBJ file, icons, the body
 * prefab and the AI master. Each test's constructor calls Game.Fresh, so the plug-in is loaded and
 * earlier bodies are gone before it runs. Config, tokens and model source are static and shared by
 * all tests, so a test that changes one restores it in a finally block or using scope, even when
 * an assertion throws.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using VesperMod.Assets;
using VesperMod.Components;
using VesperMod.States;
using VesperMod.Survivor;
using Xunit;

namespace VesperMod.Tests
{
    /// <summary>What the plug-in builds as it loads.</summary>
    public class LoadTests
    {
        public LoadTests()
        {
            Game.Fresh();
        }

        [Fact]
        public void LoadsEverythingAndSaysSoWithoutAnError()
        {
            // The whole line, log prefix, plug-in name and version included, must match exactly.
            Assert.Contains("[Info   :V.E.S.P.E.R] V.E.S.P.E.R 1.1.2 loaded.", Game.Log);
            // Game.Log is never cleared, so an error written at any point of the run so far, load
            // included, fails this.
            Assert.DoesNotContain(Game.Log, line => line.StartsWith("[Error"));
            Assert.Contains(ContentAddition.Bodies, b => b.name == "VesperBody");
            Assert.Contains(ContentAddition.Masters, m => m.name == "VesperMonsterMaster");
            var survivor = Assert.Single(ContentAddition.SurvivorDefs, d => d.cachedName == "Vesper");
            Assert.Equal("VesperDisplay", survivor.displayPrefab.name);
        }

        [Fact]
        public void TheFileHoldsEveryEntryAndItsEditedValueReachesTheBody()
        {
            var text = File.ReadAllText(Game.ConfigPath);
            // The file began with one section and one entry; 8 section headers and 55 entries show
            // the plug-in saved every entry it binds.
            Assert.Equal(8, text.Split('\n').Count(l => l.StartsWith("[")));
            Assert.Equal(55, text.Split('\n').Count(l => l.Contains(" = ")));
            // Description, default and the edited value on consecutive lines show the save kept
            // the edit rather than the default.
            Assert.Contains("## Max health at level 1.\n# Default value: 250\nBase Health = 300\n", text);
            Assert.Contains("# Default value: 0.28\nModel Meters Per Stud = 0.28\n", text);

            // Both the prefab's base value and a spawned body's max health at level 1 must be the
            // edited 300, not the default 250.
            Assert.Equal(Game.EditedBaseHealth, VesperBodyFactory.BodyPrefab.GetComponent<CharacterBody>().baseMaxHealth);
            Assert.Equal(Game.EditedBaseHealth, Game.SpawnVesper().maxHealth);
        }

        [Fact]
        public void AConfigFileThatCannotBeWrittenIsAWarningAndTheValuesStay()
        {
            // A file where the folder should be: the save fails with an IO error.
            var blocker = Path.Combine(Game.ConfigFolder, "blocker");
            File.WriteAllText(blocker, "");
            try
            {
                // Init rebinds every VesperConfig entry to this file, so the values become
                // defaults, e.g. 250 for base health, even though the save fails.
                VesperConfig.Init(new ConfigFile(Path.Combine(blocker, "vesper.cfg")));

                Assert.Contains(Game.Log, l => l.StartsWith("[Warning") && l.Contains("Could not write"));
                Assert.Equal(250f, VesperConfig.BaseHealth.Value);
            }
            finally
            {
                // Rebinding to the plug-in's own config restores 300 for later tests, even if an
                // assertion above threw.
                VesperConfig.Init(Game.PluginConfig);
            }
            Assert.Equal(Game.EditedBaseHealth, VesperConfig.BaseHealth.Value);
        }

        [Fact]
        public void EveryTokenIsRegisteredWithTheConfigNumbers()
        {
            var tokens = new[]
            {
                "VESPER_BODY_NAME", "VESPER_BODY_SUBTITLE", "VESPER_BODY_LORE", "VESPER_DESCRIPTION", "VESPER_OUTRO_FLAVOR",
                "VESPER_OUTRO_FAILURE", "VESPER_SKIN_DEFAULT", "KEYWORD_VESPER_DISORDER", "KEYWORD_VESPER_ENTROPY",
                "KEYWORD_VESPER_CHAOS", "VESPER_PASSIVE_NAME", "VESPER_PASSIVE_DESCRIPTION", "VESPER_PASSIVE_AFFINITY_NAME",
                "VESPER_PASSIVE_AFFINITY_DESCRIPTION", "VESPER_PRIMARY_NAME", "VESPER_PRIMARY_DESCRIPTION", "VESPER_SECONDARY_NAME",
                "VESPER_SECONDARY_DESCRIPTION", "VESPER_UTILITY_NAME", "VESPER_UTILITY_DESCRIPTION", "VESPER_SPECIAL_NAME",
                "VESPER_SPECIAL_DESCRIPTION", "VESPER_ITEM_FEAST_NAME", "VESPER_ITEM_FEAST_PICKUP", "VESPER_ITEM_FEAST_DESC"
            };
            Assert.All(tokens, t => Assert.False(string.IsNullOrEmpty(LanguageAPI.Tokens[t])));
            Assert.Equal("VESPER", LanguageAPI.Tokens["VESPER_BODY_NAME"]);
            // These phrases carry config numbers, so a changed default shows up here.
            Assert.Contains("Entropy 5</style>", LanguageAPI.Tokens["VESPER_PRIMARY_DESCRIPTION"]);
            Assert.Contains("50% damage", LanguageAPI.Tokens["VESPER_PRIMARY_DESCRIPTION"]);
            Assert.Contains("25% chance", LanguageAPI.Tokens["KEYWORD_VESPER_DISORDER"]);
            Assert.Equal("+5 max health per stack.", LanguageAPI.Tokens["VESPER_ITEM_FEAST_DESC"]);
        }

        [Fact]
        public void ConditionalSentencesFollowTheirSwitches()
        {
            // With default settings all three conditional sentences are present.
            Assert.Contains("a void implosion will occur", LanguageAPI.Tokens["VESPER_DESCRIPTION"]);
            Assert.Contains("gains a <style=cIsDamage>Collapse</style> stack", LanguageAPI.Tokens["VESPER_UTILITY_DESCRIPTION"]);
            Assert.Contains("pulling in every enemy within 30m", LanguageAPI.Tokens["VESPER_SPECIAL_DESCRIPTION"]);
            try
            {
                // Zero diameter, no guaranteed collapse and zero pull radius switch the three
                // sentences off; tokens are rebuilt while the settings hold, then the settings are
                // restored as the blocks end.
                using (Game.Setting(VesperConfig.DeathImplosionDiameter, 0f))
                using (Game.Setting(VesperConfig.TunnelGuaranteedCollapse, false))
                using (Game.Setting(VesperConfig.ForcefeedPullRadius, 0f))
                {
                    VesperTokens.Init();
                }

                Assert.DoesNotContain("void implosion", LanguageAPI.Tokens["VESPER_DESCRIPTION"]);
                Assert.Contains("rolls <style=cIsDamage>Disorder</style>", LanguageAPI.Tokens["VESPER_UTILITY_DESCRIPTION"]);
                Assert.DoesNotContain("pulling", LanguageAPI.Tokens["VESPER_SPECIAL_DESCRIPTION"]);
            }
            finally
            {
                // Rebuilding with the restored settings puts the default sentences back for later
                // tests.
                VesperTokens.Init();
            }
        }

        [Fact]
        public void TheEmbeddedModelIsBuiltIntoVesper()
        {
            var source = VesperModelBuilder.Source;
            Assert.Equal(new[] { "Head1", "Ring1", "Ring2", "Leg1", "Legring1", "Leg2", "Legring2", "Leg3", "Legring3" }, source.Parts.Select(p => p.Name));
            Assert.InRange(source.Height, 1.9f, 2.1f);

            var model = VesperBodyFactory.BodyPrefab.transform.Find("ModelBase/mdlVesper");
            Assert.NotNull(model.Find("Visual/Leg1Pivot/Leg1/Leg1Glow"));
            Assert.NotNull(model.Find("Visual/HeadGroup/Head1"));
            var pairs = model.GetComponent<ChildLocator>().transformPairs;
            Assert.Equal(new[] { "Base", "Head", "Muzzle", "Center" }, pairs.Select(p => p.name));
            // The third pair, Muzzle, must be the transform under Head1.
            Assert.Equal(model.Find("Visual/HeadGroup/Head1/Muzzle"), pairs[2].transform);
            var hurtbox = model.Find("MainHurtbox");
            Assert.Equal(LayerIndex.entityPrecise.intVal, hurtbox.gameObject.layer);
            // The hurtbox capsule spans the source model's full height.
            Assert.Equal(source.Height, hurtbox.GetComponent<CapsuleCollider>().height);
            // A mesh and a glow shell for each of the four black parts, a mesh for each of the five rings.
            Assert.Equal(13, model.GetComponent<CharacterModel>().baseRendererInfos.Length);
        }

        [Fact]
        public void LegRingsFollowTheirLegsAndOtherRingsRideTheHead()
        {
            // Rings listed against the legs' order must still pair with them by index.
            string text;
            using (var reader = new StreamReader(typeof(ObjModel).Assembly.GetManifestResourceStream(ObjModel.ResourceName)))
            {
                text = reader.ReadToEnd();
            }
            // Legring1 and Legring3 swap names through a temporary Legring9, and reversing the
            // parts list puts rings out of both name and file order.
            var shuffled = ObjModel.Parse(text
                .Replace("g Legring1", "g Legring9").Replace("g Legring3", "g Legring1").Replace("g Legring9", "g Legring3"), 0.28f);
            shuffled.Parts.Reverse();
            // Source is not public, so reflection swaps in the shuffled model only around Build
            // and puts the original back before any assertion can fail.
            var property = typeof(VesperModelBuilder).GetProperty(nameof(VesperModelBuilder.Source), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            var original = VesperModelBuilder.Source;
            GameObject built;
            try
            {
                property.SetValue(null, shuffled);
                built = VesperModelBuilder.Build("mdlTest", true, out _);
            }
            finally
            {
                property.SetValue(null, original);
            }

            var animator = built.GetComponent<VesperModelAnimator>();
            Assert.Equal(3, animator.legs.Length);
            for (var i = 0; i < 3; i++)
            {
                // The ring at each index must be parented to the leg at the same index despite the
                // shuffle.
                Assert.Equal(animator.legs[i], animator.legRings[i].parent);
            }
            // The reversed parts list yields Ring2 before Ring1, so neck rings keep the parts'
            // order.
            Assert.Equal(new[] { "Ring2", "Ring1" }, animator.neckRings.Select(r => r.name));
            Assert.All(animator.neckRings, r => Assert.Equal("HeadGroup", r.parent.name));
            var capsule = built.transform.Find("MainHurtbox").GetComponent<CapsuleCollider>();
            // Centre at half the shuffled model's height, to four decimals, so the capsule's
            // bottom sits at the model's base.
            Assert.Equal(shuffled.Height * 0.5f, capsule.center.y, 4);
            // This model is not a spawned body, so Fresh would not clear it; it is destroyed here.
            UnityEngine.Object.DestroyImmediate(built);
        }

        [Fact]
        public void IconsAreDrawnOverThePurpleGradient()
        {
            var sprites = new[]
            {
                VesperIcons.Passive, VesperIcons.Expend, VesperIcons.Dialate, VesperIcons.Tunnel, VesperIcons.Forcefeed,
                VesperIcons.FractalAffinity, VesperIcons.Feast
            };
            foreach (var texture in sprites.Select(s => s.texture).Append(VesperIcons.Portrait))
            {
                Assert.Equal(128, texture.width);
                // Texture rows run bottom up, so (0, 0) is the bottom-left pixel and (0, 127) the
                // top-left.
                var bottom = texture.GetPixel(0, 0);
                var top = texture.GetPixel(0, 127);
                Assert.Equal(0.06f, bottom.r, 3);
                Assert.Equal(0.38f, top.b, 3);
            }
            // The marker's pixel at (64, 121), near the top middle, must be opaque to one decimal
            // place.
            Assert.Equal(1f, VesperIcons.HexMarker.texture.GetPixel(64, 121).a, 1);
            // Without supplied art the drawn icon stays, and the log says why.
            Assert.Contains(Game.Log, l => l.Contains("Icon EXPEND could not be loaded") && l.Contains("using the placeholder"));
        }

        [Fact]
        public void VesperBodyIsACommandoCloneSetUpAsVesper()
        {
            var prefab = VesperBodyFactory.BodyPrefab;
            var body = prefab.GetComponent<CharacterBody>();
            Assert.Equal("VESPER_BODY_NAME", body.baseNameToken);
            // Damage, regen, move speed and armor are compared at once as a tuple.
            Assert.Equal((12f, 2f, 7f, 10f), (body.baseDamage, body.baseRegen, body.baseMoveSpeed, body.baseArmor));
            var modelBase = prefab.transform.Find("ModelBase");
            // The cloned root keeps ModelBase as its one child.
            Assert.Equal(1, prefab.transform.childCount);
            Assert.Equal(modelBase.Find("AimOrigin"), body.aimOriginTransform);
            Assert.Equal(modelBase.Find("mdlVesper/Center"), body.overrideCoreTransform);
            Assert.Equal(modelBase.Find("CameraPivot"), prefab.GetComponent<CameraTargetParams>().cameraPivotTransform);
            Assert.Equal(typeof(VesperDeath), prefab.GetComponent<CharacterDeathBehavior>().deathState.stateType);
            Assert.Empty(prefab.GetComponents<AkBank>());
            Assert.NotNull(prefab.GetComponent<VesperTracker>());

            var model = modelBase.Find("mdlVesper");
            Assert.Equal(model, prefab.GetComponent<ModelLocator>().modelTransform);
            Assert.Equal(model.Find("MainHurtbox").GetComponent<HurtBox>(), model.GetComponent<HurtBoxGroup>().mainHurtBox);
            Assert.Equal("VESPER_SKIN_DEFAULT", Assert.Single(model.GetComponent<ModelSkinController>().skins).nameToken);
            Assert.NotNull(model.GetComponent<ModelPanelParameters>().focusPointTransform);

            var slots = prefab.GetComponents<GenericSkill>();
            // The affinity slot comes first, so the special is slots[4] and the secondary
            // slots[2].
            Assert.Equal(new[] { "VesperAffinity", "VesperPrimary", "VesperSecondary", "VesperUtility", "VesperSpecial" }, slots.Select(s => s.skillName));
            var locator = prefab.GetComponent<SkillLocator>();
            Assert.Equal(slots[4], locator.special);
            // The passive skill must be switched on in the skill locator.
            Assert.True(locator.passiveSkill.enabled);
            Assert.Equal(VesperSkills.SecondaryFamily, slots[2]._skillFamily);
            Assert.Contains(prefab, ContentAddition.Bodies);
            Assert.Equal(VesperBodyFactory.DisplayPrefab, VesperSurvivorDef.Def.displayPrefab);
        }

        [Fact]
        public void TheModelStandsOnTheCapsuleBottom()
        {
            // The commando capsule is 1.82 tall around the body's origin.
            Assert.Equal(-0.91f, VesperBodyFactory.BodyPrefab.transform.Find("ModelBase").localPosition.y, 4);

            var vesper = Game.SpawnVesper(new Vector3(5f, 0f, -40f));
            // SpawnVesper centres the body 0.91 up, and ModelBase's -0.91 offset brings the model
            // back to 0, the floor's top.
            Assert.Equal(0f, vesper.GetComponent<ModelLocator>().modelTransform.position.y, 4);
        }

        [Fact]
        public void TheAIMasterDrivesVesper()
        {
            var master = VesperAI.MasterPrefab;
            Assert.Equal("VesperMonsterMaster", master.name);
            Assert.Equal(VesperBodyFactory.BodyPrefab, master.GetComponent<CharacterMaster>().bodyPrefab);
            // The drivers must appear in exactly this order.
            Assert.Equal(new[] { "Dialate", "Tunnel", "Expend", "Chase", "FollowLeader", "Idle" },
                master.GetComponents<AISkillDriver>().Select(d => d.customName));
            Assert.Contains(master, ContentAddition.Masters);
        }
    }
}
