// Stand-in for the game's content (RoR2): the defs the mod fills in, the model components, the
// game's own buffs, and the assets Addressables serves: the commando body and master prefabs,
// and blank placeholders shaped as the mod reads them (missing art stays blank).
using System.Collections.Generic;
using System.IO;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public Color primaryColor;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public float desiredSortPosition;
        public bool hidden;
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos;
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
    }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
    }

    public enum NetworkSoundEventIndex
    {
        Invalid = -1
    }

    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public bool autoPopulateLightInfos;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public int invisibilityCount;

        private bool materialsDirty;

        /// <summary>Once marked dirty, the renderers take their infos' default materials again.</summary>
        private void LateUpdate()
        {
            if (!materialsDirty)
            {
                return;
            }
            materialsDirty = false;
            foreach (var info in baseRendererInfos)
            {
                if (info.renderer)
                {
                    info.renderer.sharedMaterial = info.defaultMaterial;
                }
            }
        }

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class ChildLocator : MonoBehaviour
    {
        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }
    }

    public class ModelPanelParameters : MonoBehaviour
    {
        public Transform focusPointTransform;
        public Transform cameraPositionTransform;
        public Quaternion modelRotation;
        public float minDistance;
        public float maxDistance;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef NullifyStack = BuffDef.Make("NullifyStack", true, true);
            public static readonly BuffDef PermanentCurse = BuffDef.Make("PermanentCurse", true, true);
            public static readonly BuffDef VoidFogMild = BuffDef.Make("VoidFogMild", false, true);
            public static readonly BuffDef VoidFogStrong = BuffDef.Make("VoidFogStrong", false, true);
        }
    }

    public static class DLC1Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Fracture = BuffDef.Make("Fracture", true, true);
            public static readonly BuffDef VoidRaidCrabWardWipeFog = BuffDef.Make("VoidRaidCrabWardWipeFog", false, true);
        }
    }

    /// <summary>The game's assets that the mod loads, each made once.</summary>
    internal static class GameAssets
    {
        internal const string CommandoBodyKey = "RoR2/Base/Commando/CommandoBody.prefab";

        private static readonly Dictionary<string, Object> Loaded = new Dictionary<string, Object>();
        private static readonly Shader Standard = new Shader { name = "Hopoo Games/Deferred/Standard" };

        private static readonly string[] Effects =
        {
            "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamTracer.prefab",
            "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamImpact.prefab",
            "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamMuzzleflash.prefab",
            "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosion.prefab",
            "RoR2/DLC1/VoidSurvivor/VoidBlinkMuzzleflash.prefab",
            "RoR2/Base/Nullifier/NullifierDeathBombExplosion.prefab"
        };

        private static readonly string[] Materials =
        {
            "RoR2/DLC1/Common/matVoidmetalTrim.mat",
            "RoR2/DLC1/VoidMegaCrab/matVoidCrabMatterOverlay.mat",
            "RoR2/Base/Common/matVoidDeathBombAreaIndicatorFront.mat",
            "RoR2/Base/Common/matVoidDeathBombAreaIndicatorBack.mat"
        };

        internal static Object Load(string key)
        {
            if (!Loaded.TryGetValue(key, out var asset))
            {
                asset = Make(key);
                Loaded[key] = asset;
            }
            return asset;
        }

        private static Object Make(string key)
        {
            var name = Path.GetFileNameWithoutExtension(key);
            switch (key)
            {
                case CommandoBodyKey:
                    return CommandoBody();
                case "RoR2/Base/Commando/CommandoMonsterMaster.prefab":
                    return CommandoMaster();
                case "RoR2/Base/Shaders/HGStandard.shader":
                    return Standard;
                case "RoR2/DLC1/VoidChest/VoidChest.prefab":
                    var chest = Engine.NewPrefab(name);
                    Engine.NewChild(chest, "mdlVoidChest").AddComponent<MeshRenderer>().sharedMaterial = Placeholder("matVoidChest");
                    return chest;
                case "RoR2/Base/Huntress/HuntressTrackingIndicator.prefab":
                    var indicator = Engine.NewPrefab(name);
                    var holder = Engine.NewChild(indicator, "Holder");
                    Engine.NewChild(holder, "Core").AddComponent<SpriteRenderer>();
                    return indicator;
                case "RoR2/Base/Huntress/HuntressArrowRainIndicator.prefab":
                    return Engine.NewPrefab(name);
                case "RoR2/DLC1/ElementalRingVoid/ElementalRingVoidBlackHole.prefab":
                    var hole = Engine.NewPrefab(name);
                    foreach (var childName in new[] { "SwingTrail, Smaller", "SwingTrail, Smaller (1)", "Sparks", "NoiseGlow" })
                    {
                        Engine.NewChild(hole, childName).AddComponent<ParticleSystem>();
                    }
                    return hole;
            }
            if (System.Array.IndexOf(Effects, key) >= 0)
            {
                var effect = Engine.NewPrefab(name);
                effect.AddComponent<EffectComponent>();
                return effect;
            }
            // Any key outside these lists gives null here, where Addressables would fail the load
            // with an invalid-key error.
            return System.Array.IndexOf(Materials, key) >= 0 ? Placeholder(name) : null;
        }

        private static Material Placeholder(string name) => new Material(Standard) { name = name };

        private static GameObject CommandoBody()
        {
            var go = Engine.NewPrefab("CommandoBody");
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = "COMMANDO_BODY_NAME";
            body.baseMaxHealth = 110f;
            body.baseRegen = 1f;
            body.baseDamage = 12f;
            body.baseAttackSpeed = 1f;
            body.baseCrit = 1f;
            body.baseMoveSpeed = 7f;
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<CharacterDirection>();
            go.AddComponent<CameraTargetParams>();
            go.AddComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            var locator = go.AddComponent<ModelLocator>();
            var skills = go.AddComponent<SkillLocator>();
            skills.primary = go.AddComponent<GenericSkill>();
            skills.secondary = go.AddComponent<GenericSkill>();
            skills.utility = go.AddComponent<GenericSkill>();
            skills.special = go.AddComponent<GenericSkill>();
            var bodyMachine = go.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = go.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            go.AddComponent<CapsuleCollider>().height = 1.82f;
            go.AddComponent<AkBank>();

            var model = Engine.NewChild(go, "mdlCommando");
            locator.modelTransform = model.transform;
            var group = model.AddComponent<HurtBoxGroup>();
            var hurtBoxObject = Engine.NewChild(model, "HurtBox", LayerIndex.entityPrecise.intVal);
            hurtBoxObject.AddComponent<CapsuleCollider>().height = 1.82f;
            var hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = go.GetComponent<HealthComponent>();
            hurtBox.hurtBoxGroup = group;
            hurtBox.isBullseye = true;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;
            return go;
        }

        private static GameObject CommandoMaster()
        {
            var go = Engine.NewPrefab("CommandoMonsterMaster");
            go.AddComponent<CharacterMaster>().bodyPrefab = (GameObject)Load(CommandoBodyKey);
            go.AddComponent<Inventory>();
            foreach (var (name, slot) in new[] { ("FireMainWeapon", SkillSlot.Primary), ("Roll", SkillSlot.Utility), ("Chase", SkillSlot.None) })
            {
                var driver = go.AddComponent<AISkillDriver>();
                driver.customName = name;
                driver.skillSlot = slot;
            }
            return go;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>Serves the game's assets that the mod loads; an unknown key gives null.</summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
            new AsyncOperationHandle<T>(GameAssets.Load(key.ToString()) as T);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T _result;

        internal AsyncOperationHandle(T result)
        {
            _result = result;
        }

        /// <summary>
        /// The asset is already made when the handle is created, so the result comes back at once
        /// rather than after an asynchronous load.
        /// </summary>
        public T WaitForCompletion() => _result;
    }
}
