/*
 * Builds the test host on first use: because this is a static class, the first access to any
 * member of Game, usually Fresh from a test constructor, runs the static constructor, which writes
 * the edited config, starts collecting log lines, lists VESPER and LookingGlass as loaded plug-ins
 * and only then creates the plug-in. It also builds a stone floor with its top at height 0.
 * Spawned masters and bodies are recorded in one shared list, and Fresh destroys them before the
 * next test. Press and Setting wrap a change and its undo, so a test leaves input and config as it
 * found them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using RoR2;
using StandIn;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace VesperMod.Tests
{
    /// <summary>
    /// The host for the tests: the plug-in loads once per run, as in the game, from a config file
    /// with one edited value (Base Health = 300), with LookingGlass loaded beside it; then a stage
    /// floor, and helpers to spawn bodies and press keys.
    /// </summary>
    internal static class Game
    {
        /// <summary>
        /// Must equal the value the static constructor writes into the config file, or the tests
        /// comparing health against it fail.
        /// </summary>
        internal const float EditedBaseHealth = 300f;

        /// <summary>
        /// Never cleared, so it holds every line since the plug-in loaded, from every test that has
        /// run so far.
        /// </summary>
        internal static readonly List<string> Log = new List<string>();
        /// <summary>
        /// A new GUID-named temp folder each run, so no config file from an earlier run is read.
        /// </summary>
        internal static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "vesper-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// BepInEx names a plug-in's own config file after its GUID plus .cfg in the config path,
        /// so the plug-in reads this file.
        /// </summary>
        internal static readonly string ConfigPath = Path.Combine(ConfigFolder, VesperPlugin.Guid + ".cfg");
        internal static readonly VesperPlugin Plugin;
        private static readonly List<GameObject> Spawned = new List<GameObject>();

        /// <summary>
        /// Order matters: the file, the config path, the log hook and both plug-in entries must
        /// exist before AddComponent creates the plug-in, or its load would miss them.
        /// </summary>
        static Game()
        {
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(ConfigPath, "[1. Base Stats]\nBase Health = 300\n");
            Paths.ConfigPath = ConfigFolder;
            // Hooked before the plug-in exists so its load messages, which LoadTests checks, are
            // captured.
            ManualLogSource.LineWritten += Log.Add;
            Chainloader.PluginInfos[VesperPlugin.Guid] = new PluginInfo();
            Chainloader.PluginInfos[Compat.LookingGlassCompat.Guid] = new PluginInfo();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<VesperPlugin>();

            // A 1000 × 1 × 1000 box centred at y = -0.5 has its top face at y = 0, on the world
            // layer.
            var floor = new GameObject("Floor") { layer = LayerIndex.world.intVal };
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(1000f, 1f, 1000f);
            // Gives the floor a surface whose switch string is "stone".
            var stone = ScriptableObject.CreateInstance<SurfaceDef>();
            stone.materialSwitchString = "stone";
            floor.AddComponent<SurfaceDefProvider>().surfaceDef = stone;
        }

        /// <summary>
        /// BaseUnityPlugin's Config property is non-public, so it is read through reflection.
        /// </summary>
        internal static ConfigFile PluginConfig =>
            (ConfigFile)typeof(BaseUnityPlugin).GetProperty("Config", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Plugin);

        /// <summary>Loads the plug-in if it isn't yet and clears the bodies an earlier test left.</summary>
        internal static void Fresh()
        {
            // Where(g => g) uses Unity's object truth test to skip entries already destroyed.
            foreach (var go in Spawned.Where(g => g))
            {
                Object.DestroyImmediate(go);
            }
            Spawned.Clear();
            // Then advances the host one step before the test begins.
            Host.Step();
        }

        internal static CharacterMaster Master(GameObject prefab, TeamIndex team, bool player)
        {
            // Each call instantiates a fresh copy of the prefab and lists it for Fresh to destroy.
            var master = Object.Instantiate(prefab).GetComponent<CharacterMaster>();
            master.teamIndex = team;
            if (player)
            {
                master.gameObject.AddComponent<PlayerCharacterMasterController>();
            }
            Spawned.Add(master.gameObject);
            return master;
        }

        /// <summary>The player's VESPER, from its survivor entry; crits are off so the numbers are exact.</summary>
        internal static CharacterBody SpawnVesper(Vector3 at = default, bool player = true)
        {
            // A player VESPER reuses the Commando monster master; an AI one uses VESPER's own
            // master on the monster team. Either way the body prefab is then swapped for the
            // single survivor entry named Vesper.
            var master = player
                ? Master(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab").WaitForCompletion(), TeamIndex.Player, true)
                : Master(Survivor.VesperAI.MasterPrefab, TeamIndex.Monster, false);
            master.bodyPrefab = ContentAddition.SurvivorDefs.Single(d => d.cachedName == "Vesper").bodyPrefab;
            // 0.91 is half the 1.82-tall Commando capsule, so a body centred there has its bottom
            // on the floor at y = 0.
            return Spawn(master, at + new Vector3(0f, 0.91f, 0f));
        }

        internal static CharacterBody SpawnMonster(Vector3 at, TeamIndex team = TeamIndex.Monster, bool boss = false, bool player = false)
        {
            var master = Master(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab").WaitForCompletion(), team, player);
            master.isBoss = boss;
            return Spawn(master, at + new Vector3(0f, 0.91f, 0f));
        }

        private static CharacterBody Spawn(CharacterMaster master, Vector3 at)
        {
            var body = master.SpawnBody(at, Quaternion.identity);
            body.baseCrit = 0f;
            // Needed so the zeroed crit chance reaches the body's computed stats.
            body.RecalculateStats();
            Spawned.Add(body.gameObject);
            return body;
        }

        internal static void Aim(CharacterBody body, Vector3 at)
        {
            var input = body.GetComponent<InputBankTest>();
            // Direction from the input bank's aim origin to the target, normalised to length 1.
            input.aimDirection = (at - input.aimOrigin).normalized;
        }

        /// <summary>Holds a skill's key (1 primary .. 4 special) for one step.</summary>
        internal static void Press(CharacterBody body, int skill)
        {
            Button(body, skill, true);
            // The key is down during this one step and released after it.
            Host.Step();
            Button(body, skill, false);
        }

        private static void Button(CharacterBody body, int skill, bool down)
        {
            var input = body.GetComponent<InputBankTest>();
            switch (skill)
            {
                case 1: input.skill1.down = down; break;
                case 2: input.skill2.down = down; break;
                case 3: input.skill3.down = down; break;
                // Any number other than 1 to 3 presses the special, so 4 and out-of-range values
                // act alike.
                default: input.skill4.down = down; break;
            }
        }

        internal static EntityStates.EntityState State(CharacterBody body, string machine) =>
            EntityStateMachine.FindByCustomName(body.gameObject, machine).state;

        internal static int Count(CharacterBody body, BuffDef buff) => body.GetBuffCount(buff);

        internal static int Curse(CharacterBody body) => body.GetBuffCount(RoR2Content.Buffs.PermanentCurse);

        /// <summary>Sets a config entry for the length of a using block.</summary>
        internal static IDisposable Setting<T>(ConfigEntry<T> entry, T value)
        {
            // The old value is kept for the undo; nested usings restore in reverse order as each
            // block ends.
            var old = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = old);
        }

        /// <summary>
        /// Each Dispose runs the undo, setting the saved value back.
        /// </summary>
        private sealed class Restore : IDisposable
        {
            private readonly Action _undo;

            internal Restore(Action undo)
            {
                _undo = undo;
            }

            public void Dispose() => _undo();
        }
    }
}
