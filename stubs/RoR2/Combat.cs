// Stand-in for the game's combat (RoR2): damage and its reports, the global events, bullets,
// blasts, hurtboxes, the bullseye search, the Fracture DoT, layers, fog, effects and sounds.
// Attacks hit the hurtboxes of other teams through the stand-in physics; effects and sounds are
// recorded so that a run or a test can read them back.
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public HurtBox inflictedHurtbox;
        internal readonly HashSet<DamageAPI.ModdedDamageType> moddedDamageTypes = new HashSet<DamageAPI.ModdedDamageType>();
    }

    public class DamageReport
    {
        internal DamageReport(DamageInfo damageInfo, HealthComponent victim)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
        }

        public DamageInfo damageInfo { get; }
        public HealthComponent victim { get; }
        public CharacterBody attackerBody { get; }
        public CharacterBody victimBody => victim ? victim.body : null;
        public CharacterMaster victimMaster => victimBody ? victimBody.master : null;
    }

    public class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathServer;

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void ServerCharacterDeath(DamageReport report) => onCharacterDeathServer?.Invoke(report);
    }

    public struct ProcChainMask
    {
    }

    public enum DamageType
    {
        Generic
    }

    public enum DamageTypeExtended
    {
        Generic
    }

    public enum DamageSource
    {
        NoneSpecified,
        Primary,
        Secondary,
        Utility,
        Special
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }
    }

    public enum DamageColorIndex
    {
        Default
    }

    public enum AttackerFiltering
    {
        Default,
        NeverHitSelf
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public short indexInGroup;
        public DamageModifier damageModifier;

        /// <summary>Hurtboxes that can be hit: active, on a living body.</summary>
        internal static IEnumerable<HurtBox> Live() =>
            Engine.All<HurtBox>().Where(h => h.healthComponent && h.healthComponent.alive && h.GetComponent<Collider>());

        internal TeamIndex team => TeamComponent.GetObjectTeam(healthComponent.gameObject);

        public enum DamageModifier
        {
            Normal
        }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        private int _deactivatorCounter;

        /// <summary>Above zero the group's hurtboxes are switched off.</summary>
        public int hurtBoxesDeactivatorCounter
        {
            get => _deactivatorCounter;
            set
            {
                _deactivatorCounter = value;
                foreach (var hurtBox in hurtBoxes.Where(h => h))
                {
                    hurtBox.gameObject.SetActive(value <= 0);
                }
            }
        }
    }

    /// <summary>Names a hurtbox in a network payload by its object's identity.</summary>
    public struct HurtBoxReference
    {
        internal int id;

        /// <summary>
        /// The reference holds only the hurtbox object's instance id, and 0 stands for no hurtbox.
        /// RoR2 instead writes the root object's network identity and the hurtbox's index in its
        /// group.
        /// </summary>
        public static HurtBoxReference FromHurtBox(HurtBox hurtBox) => new HurtBoxReference { id = hurtBox ? hurtBox.instanceId : 0 };

        public HurtBox ResolveHurtBox()
        {
            var wanted = id;
            return wanted == 0 ? null : Engine.All<HurtBox>().FirstOrDefault(h => h.instanceId == wanted);
        }
    }

    public static class NetworkExtensions
    {
        public static void Write(this NetworkWriter writer, HurtBoxReference reference) => writer.Write(reference.id);

        public static HurtBoxReference ReadHurtBoxReference(this NetworkReader reader) => new HurtBoxReference { id = reader.ReadInt32() };
    }

    public class BulletAttack
    {
        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float minSpread;
        public float maxSpread;
        public uint bulletCount = 1;
        public float damage;
        public float procCoefficient = 1f;
        public float force;
        public FalloffModel falloffModel;
        public float maxDistance = 200f;
        public float radius;
        public bool smartCollision;
        public bool isCrit;
        public string muzzleName;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public DamageTypeCombo damageType;
        internal readonly HashSet<DamageAPI.ModdedDamageType> moddedDamageTypes = new HashSet<DamageAPI.ModdedDamageType>();

        /// <summary>Hits the nearest hurtbox of another team along the ray, within range.</summary>
        public void Fire()
        {
            // Only one ray is cast, straight along aimVector, and bulletCount, minSpread,
            // maxSpread, force, falloffModel, smartCollision, muzzleName and both effect prefabs
            // are ignored in this stub. RoR2 instead fires bulletCount bullets spread between
            // minSpread and maxSpread, and spawns the tracer and hit effects.
            var direction = aimVector.normalized;
            var team = TeamComponent.GetObjectTeam(owner);
            HurtBox target = null;
            var nearest = float.MaxValue;
            // Only hurtboxes are cast against, so walls and terrain never stop the bullet here. In
            // RoR2, world geometry ends a bullet's path.
            foreach (var hurtBox in HurtBox.Live().Where(h => h.team != team || team == TeamIndex.None))
            {
                if (hurtBox.GetComponent<Collider>().Cast(origin, direction, maxDistance, radius, out var distance) && distance <= maxDistance && distance < nearest)
                {
                    nearest = distance;
                    target = hurtBox;
                }
            }
            if (!target)
            {
                return;
            }
            var info = new DamageInfo
            {
                damage = damage, crit = isCrit, attacker = owner, inflictor = weapon, position = origin + direction * nearest,
                procCoefficient = procCoefficient, damageType = damageType, inflictedHurtbox = target
            };
            info.moddedDamageTypes.UnionWith(moddedDamageTypes);
            target.healthComponent.TakeDamage(info);
        }

        public enum FalloffModel
        {
            None
        }
    }

    public class BlastAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public float procCoefficient = 1f;
        public FalloffModel falloffModel;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        internal readonly HashSet<DamageAPI.ModdedDamageType> moddedDamageTypes = new HashSet<DamageAPI.ModdedDamageType>();

        /// <summary>Hits each health component of another team once, through the nearest of its hurtboxes in the radius.</summary>
        public Result Fire()
        {
            // baseForce, bonusForce and falloffModel are ignored in this stub, so every hit takes
            // the full baseDamage and no body is pushed. RoR2 pushes each body it hits with the
            // blast's force.
            var hits = HurtBox.Live()
                .Where(h => h.team != teamIndex && (attackerFiltering != AttackerFiltering.NeverHitSelf || h.healthComponent.gameObject != attacker))
                .Select(h => (HurtBox: h, Distance: h.GetComponent<Collider>().Distance(position)))
                .Where(h => h.Distance <= radius)
                .GroupBy(h => h.HurtBox.healthComponent)
                .Select(g => g.OrderBy(h => h.Distance).First().HurtBox)
                .ToList();
            foreach (var hurtBox in hits)
            {
                var info = new DamageInfo
                {
                    damage = baseDamage, crit = crit, attacker = attacker, inflictor = inflictor, position = position,
                    procCoefficient = procCoefficient, damageType = damageType, damageColorIndex = damageColorIndex, inflictedHurtbox = hurtBox
                };
                info.moddedDamageTypes.UnionWith(moddedDamageTypes);
                hurtBox.healthComponent.TakeDamage(info);
            }
            return new Result { hitCount = hits.Count };
        }

        public struct Result
        {
            public int hitCount;
        }

        public enum FalloffModel
        {
            None
        }
    }

    public class BullseyeSearch
    {
        public TeamMask teamMaskFilter;
        public bool filterByLoS;
        public bool filterByDistinctEntity;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public SortMode sortMode;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;

        private List<(HurtBox HurtBox, float Angle)> _candidates = new List<(HurtBox, float)>();

        /// <summary>Bullseye hurtboxes on the filter's teams, within range and angle of the search ray, by angle.</summary>
        public void RefreshCandidates()
        {
            // filterByLoS is ignored in this stub, so targets behind walls are still found. RoR2
            // drops candidates that world geometry hides from the search origin.
            var candidates = HurtBox.Live()
                .Where(h => h.isBullseye && teamMaskFilter.HasTeam(h.team))
                .Select(h => (HurtBox: h, Offset: h.transform.position - searchOrigin))
                .Where(h => h.Offset.magnitude <= maxDistanceFilter)
                .Select(h => (h.HurtBox, Angle: Angle(searchDirection, h.Offset)))
                .Where(h => h.Angle <= maxAngleFilter);
            if (filterByDistinctEntity)
            {
                candidates = candidates.GroupBy(h => h.HurtBox.healthComponent).Select(g => g.First());
            }
            _candidates = candidates.OrderBy(h => sortMode == SortMode.Angle ? h.Angle : 0f).ToList();
        }

        private static float Angle(Vector3 a, Vector3 b)
        {
            var cos = Vector3.Dot(a.normalized, b.normalized);
            return (float)Math.Acos(Mathf.Clamp(cos, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public void FilterOutGameObject(GameObject gameObject) =>
            _candidates.RemoveAll(c => c.HurtBox.healthComponent.gameObject == gameObject);

        public IEnumerable<HurtBox> GetResults() => _candidates.Select(c => c.HurtBox);

        public enum SortMode
        {
            None,
            Angle
        }
    }

    public class DotController
    {
        private static readonly Dictionary<DotIndex, DotDef> Defs = new Dictionary<DotIndex, DotDef>
        {
            [DotIndex.Fracture] = new DotDef { interval = 3f, associatedBuff = DLC1Content.Buffs.Fracture }
        };

        public static DotDef GetDotDef(DotIndex index) => Defs.TryGetValue(index, out var def) ? def : null;

        /// <summary>Each infliction is one stack of the DoT's buff for its duration.</summary>
        public static void InflictDot(GameObject victim, GameObject attacker, HurtBox hurtBox, ProcChainMask procChainMask,
            DotIndex index, float duration, float damageMultiplier, uint? maxStacksFromAttacker = null)
        {
            // This stub only adds one timed stack of the DoT's buff, and damageMultiplier,
            // attacker and maxStacksFromAttacker go unused. The game's DotController also damages
            // the victim over time.
            var body = victim ? victim.GetComponent<CharacterBody>() : null;
            var def = GetDotDef(index);
            if (body && def != null)
            {
                body.AddTimedBuff(def.associatedBuff, duration);
            }
        }

        public class DotDef
        {
            public float interval;
            public BuffDef associatedBuff;
        }

        public enum DotIndex
        {
            None = -1,
            Fracture
        }
    }

    public struct LayerIndex
    {
        public int intVal;

        private LayerIndex(int value)
        {
            intVal = value;
        }

        public LayerMask mask => new LayerMask { value = 1 << intVal };

        public static LayerIndex world => new LayerIndex(8);
        public static LayerIndex water => new LayerIndex(9);
        public static LayerIndex entityPrecise => new LayerIndex(10);
        public static LayerIndex debris => new LayerIndex(11);
    }

    public class FogDamageController : MonoBehaviour
    {
        public BuffDef dangerBuffDef;
        public TeamIndex teamIndex = TeamIndex.Player;
        public float healthFractionPerSecond = 0.05f;

        private void FixedUpdate()
        {
            // An installed IL hook's patched body runs in place of the method's own.
            if (!MonoMod.Cil.ILContext.RunPatched(this, nameof(EvaluateTeam), teamIndex))
            {
                EvaluateTeam(teamIndex);
            }
        }

        /// <summary>
        /// The fog reaches every living member of the team: each is marked with the danger buff
        /// and loses its share of max health for the step. IL.RoR2.FogDamageController hooks this
        /// method's IL.
        /// </summary>
        private void EvaluateTeam(TeamIndex team)
        {
            // Every living member of the team takes fog damage here. RoR2 spares bodies that stand
            // inside the controller's safe zones.
            foreach (var member in TeamComponent.GetTeamMembers(team))
            {
                CharacterBody body = member.body;
                if (body && body.healthComponent.alive)
                {
                    body.AddTimedBuff(dangerBuffDef, 1f);
                    body.healthComponent.TakeDamage(new DamageInfo
                    {
                        damage = healthFractionPerSecond * body.maxHealth * Time.fixedDeltaTime,
                        position = body.corePosition
                    });
                }
            }
        }
    }

    public class Indicator
    {
        public Indicator(GameObject owner, GameObject visualizerPrefab)
        {
            this.owner = owner;
            this.visualizerPrefab = visualizerPrefab;
        }

        public GameObject owner { get; }
        public GameObject visualizerPrefab { get; }
        public bool active { get; set; }
        public Transform targetTransform { get; set; }
    }

    public class SurfaceDef : ScriptableObject
    {
        public string materialSwitchString;
    }

    /// <summary>Put on a collider's object, it names the surface that collider is made of.</summary>
    public class SurfaceDefProvider : MonoBehaviour
    {
        public SurfaceDef surfaceDef;

        public static SurfaceDef GetObjectSurfaceDef(Collider collider, Vector3 position)
        {
            var provider = collider ? collider.GetComponent<SurfaceDefProvider>() : null;
            return provider ? provider.surfaceDef : null;
        }
    }

    public class EffectComponent : MonoBehaviour
    {
        public string soundName;
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }

    public static class EffectManager
    {
        /// <summary>Every effect spawned, with its data (null for muzzle flashes) and the name of its muzzle or sound.</summary>
        public static readonly List<(GameObject Prefab, EffectData Data, string Name)> Spawned = new List<(GameObject, EffectData, string)>();

        /// <summary>
        /// The effect is only recorded in Spawned, never instantiated, and transmit is ignored.
        /// RoR2 instantiates the prefab and, when transmit is set, sends it to clients.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) =>
            Spawned.Add((effectPrefab, effectData, null));

        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit) =>
            Spawned.Add((effectPrefab, null, muzzleName));

        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 position, bool transmit) =>
            Spawned.Add((null, new EffectData { origin = position }, ContentAddition.NetworkSoundEventDefs[(int)soundEventIndex].eventName));
    }

    public static class Util
    {
        private static uint _lastPlayingId;

        /// <summary>Every sound played, with the object it was played on.</summary>
        public static readonly List<(string Sound, GameObject Source)> Played = new List<(string, GameObject)>();

        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            // The sound is only recorded, and the returned id is a counter rather than a playing
            // id from the sound engine.
            Played.Add((soundString, gameObject));
            return ++_lastPlayingId;
        }

        /// <summary>The host is the server and no client owns an object, so it has authority over all.</summary>
        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject && NetworkServer.active;

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(forward) : Quaternion.identity;
    }
}

namespace RoR2.Audio
{
    public static class PointSoundManager
    {
        /// <summary>Every sound played at a point.</summary>
        public static readonly List<(string Sound, Vector3 Position)> Emitted = new List<(string, Vector3)>();

        public static void EmitSoundLocal(string soundName, Vector3 position) => Emitted.Add((soundName, position));
    }
}
