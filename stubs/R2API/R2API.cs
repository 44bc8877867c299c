// Stand-in for R2API (R2API, R2API.Utils): content registration, prefab cloning, language tokens,
// modded damage types and the stat hook. What is registered is kept, so the host can read it back.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static class ContentAddition
    {
        public static readonly List<GameObject> Bodies = new List<GameObject>();
        public static readonly List<GameObject> Masters = new List<GameObject>();
        public static readonly List<SurvivorDef> SurvivorDefs = new List<SurvivorDef>();
        public static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        public static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();
        public static readonly List<BuffDef> BuffDefs = new List<BuffDef>();
        public static readonly List<ItemDef> ItemDefs = new List<ItemDef>();
        public static readonly List<Type> EntityStates = new List<Type>();
        public static readonly List<NetworkSoundEventDef> NetworkSoundEventDefs = new List<NetworkSoundEventDef>();

        /// <summary>
        /// These add without any check and return nothing; R2API's ContentAddition methods return a
        /// bool saying whether the content was added.
        /// </summary>
        public static void AddBody(GameObject bodyPrefab) => Bodies.Add(bodyPrefab);
        public static void AddMaster(GameObject masterPrefab) => Masters.Add(masterPrefab);
        public static void AddSurvivorDef(SurvivorDef survivorDef) => SurvivorDefs.Add(survivorDef);
        public static void AddSkillDef(SkillDef skillDef) => SkillDefs.Add(skillDef);
        public static void AddSkillFamily(SkillFamily skillFamily) => SkillFamilies.Add(skillFamily);
        public static void AddItemDef(ItemDef itemDef) => ItemDefs.Add(itemDef);

        public static void AddBuffDef(BuffDef buffDef) => BuffDefs.Add(BuffDef.Register(buffDef));

        /// <summary>
        /// Returns nothing but the flag here; R2API's AddEntityState also returns the state as a
        /// SerializableEntityStateType.
        /// </summary>
        public static void AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = !EntityStates.Contains(typeof(T));
            if (wasAdded)
            {
                EntityStates.Add(typeof(T));
            }
        }

        /// <summary>Gives the def its index; a def already registered is refused.</summary>
        public static bool AddNetworkSoundEventDef(NetworkSoundEventDef networkSoundEventDef)
        {
            if (NetworkSoundEventDefs.Contains(networkSoundEventDef))
            {
                return false;
            }
            networkSoundEventDef.index = (NetworkSoundEventIndex)NetworkSoundEventDefs.Count;
            NetworkSoundEventDefs.Add(networkSoundEventDef);
            return true;
        }
    }

    public static class PrefabAPI
    {
        /// <summary>A copy kept under the inactive prefab holder, so nothing on it wakes up.</summary>
        public static GameObject InstantiateClone(GameObject original, string newName, bool registerNetwork = true)
        {
            // registerNetwork is ignored, here and in CreateEmptyPrefab; R2API registers the new
            // prefab for networking when it is true.
            var clone = UnityEngine.Object.Instantiate(original, Engine.PrefabHolder, false);
            clone.name = newName;
            return clone;
        }

        public static GameObject CreateEmptyPrefab(string name, bool registerNetwork = true) => Engine.NewPrefab(name);
    }

    public static class LanguageAPI
    {
        /// <summary>Every token added, with its text.</summary>
        public static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();

        public static void Add(string key, string value) => Tokens[key] = value;
    }

    public static class DamageAPI
    {
        private static int _reserved;

        public static ModdedDamageType ReserveDamageType() => new ModdedDamageType(++_reserved);

        public static void AddModdedDamageType(BulletAttack bulletAttack, ModdedDamageType type) => bulletAttack.moddedDamageTypes.Add(type);
        public static void AddModdedDamageType(BlastAttack blastAttack, ModdedDamageType type) => blastAttack.moddedDamageTypes.Add(type);
        public static void AddModdedDamageType(DamageInfo damageInfo, ModdedDamageType type) => damageInfo.moddedDamageTypes.Add(type);
        public static bool HasModdedDamageType(DamageInfo damageInfo, ModdedDamageType type) => damageInfo.moddedDamageTypes.Contains(type);

        public struct ModdedDamageType : IEquatable<ModdedDamageType>
        {
            private readonly int _id;

            internal ModdedDamageType(int id)
            {
                _id = id;
            }

            public bool Equals(ModdedDamageType other) => _id == other._id;
            public override bool Equals(object obj) => obj is ModdedDamageType other && Equals(other);
            public override int GetHashCode() => _id;
        }
    }

    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public static event StatHookEventHandler GetStatCoefficients;

        internal static void Raise(CharacterBody body, StatHookEventArgs args) => GetStatCoefficients?.Invoke(body, args);

        /// <summary>
        /// Carries four of R2API's stat fields; others such as armorAdd and attackSpeedMultAdd are
        /// absent, and RecalculateStats reads only these four.
        /// </summary>
        public class StatHookEventArgs : EventArgs
        {
            public float baseHealthAdd;
            public float damageMultAdd;
            public float critAdd;
            public float critDamageMultAdd;
        }
    }
}

namespace R2API.Utils
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness)
        {
            Compatibility = compatibility;
            VersionStrictness = versionStrictness;
        }

        public CompatibilityLevel Compatibility { get; }
        public VersionStrictness VersionStrictness { get; }
    }

    public enum CompatibilityLevel
    {
        NoNeedForSync,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        DifferentModVersionsAreOk,
        EveryoneNeedSameModVersion
    }
}
