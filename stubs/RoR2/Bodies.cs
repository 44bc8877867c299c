// Stand-in for the game's characters (RoR2): bodies and their stats, health, teams, masters that
// spawn bodies, inventories, buffs and the motor. Written from the mod's calls and the host's needs;
// the numbers the jobs show (max health, damage, crit, curse) are computed from their inputs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using R2API;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> Instances = new List<CharacterBody>();
        public static ReadOnlyCollection<CharacterBody> readOnlyInstancesList { get; } = Instances.AsReadOnly();

        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyInventoryChangedGlobal;

        public string baseNameToken;
        public string subtitleNameToken;
        public Color bodyColor;
        public Texture portraitIcon;
        public HullClassification hullClassification;
        public bool autoCalculateLevelStats;
        public float baseMaxHealth;
        public float levelMaxHealth;
        public float baseRegen;
        public float levelRegen;
        public float baseMaxShield;
        public float levelMaxShield;
        public float baseMoveSpeed;
        public float levelMoveSpeed;
        public float baseAcceleration;
        public float baseJumpPower;
        public int baseJumpCount;
        public float baseDamage;
        public float levelDamage;
        public float baseAttackSpeed;
        public float levelAttackSpeed;
        public float baseCrit;
        public float levelCrit;
        public float baseArmor;
        public float levelArmor;
        public float sprintingSpeedMultiplier = 1.45f;
        public bool isChampion;
        public bool isSprinting;
        public Transform aimOriginTransform;
        public Transform overrideCoreTransform;

        // What RecalculateStats computes.
        public float level = 1f;
        public float maxHealth;
        public float regen;
        public float damage;
        public float attackSpeed;
        public float crit;
        public float critMultiplier;
        public float moveSpeed;
        public float armor;

        [NonSerialized] public CharacterMaster master;

        private readonly Dictionary<BuffIndex, int> _buffs = new Dictionary<BuffIndex, int>();
        private readonly List<(BuffIndex Buff, float Left)> _timedBuffs = new List<(BuffIndex, float)>();
        private float _aimTimer;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public Inventory inventory => master ? master.inventory : null;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public Vector3 corePosition => overrideCoreTransform ? overrideCoreTransform.position : transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : transform.position;
        public float radius => GetComponent<CapsuleCollider>() is CapsuleCollider capsule && capsule ? capsule.radius : 1f;

        public HurtBox mainHurtBox
        {
            get
            {
                var model = GetComponent<ModelLocator>()?.modelTransform;
                var group = model ? model.GetComponent<HurtBoxGroup>() : null;
                return group ? group.mainHurtBox : null;
            }
        }

        private void Awake()
        {
            RecalculateStats();
        }

        private void OnEnable()
        {
            Instances.Add(this);
        }

        private void OnDisable()
        {
            Instances.Remove(this);
        }

        private void Start()
        {
            onBodyStartGlobal?.Invoke(this);
        }

        private void FixedUpdate()
        {
            _aimTimer = Math.Max(0f, _aimTimer - Time.fixedDeltaTime);
            var expired = false;
            for (var i = _timedBuffs.Count - 1; i >= 0; i--)
            {
                var (buff, left) = _timedBuffs[i];
                left -= Time.fixedDeltaTime;
                if (left > 0f)
                {
                    _timedBuffs[i] = (buff, left);
                    continue;
                }
                _timedBuffs.RemoveAt(i);
                _buffs[buff] = Math.Max(0, GetBuffCount(buff) - 1);
                expired = true;
            }
            if (expired)
            {
                RecalculateStats();
            }
        }

        public void SetAimTimer(float duration) => _aimTimer = Math.Max(_aimTimer, duration);

        private int GetBuffCount(BuffIndex buff) => _buffs.TryGetValue(buff, out var n) ? n : 0;

        public int GetBuffCount(BuffDef buff) => buff ? GetBuffCount(buff.buffIndex) : 0;

        public void SetBuffCount(BuffIndex buff, int count)
        {
            if (buff == BuffIndex.None)
            {
                return;
            }
            _buffs[buff] = Math.Max(0, count);
            RecalculateStats();
        }

        /// <summary>A stackable buff gains a stack with its own timer; another is held at one and its timer refreshed.</summary>
        public void AddTimedBuff(BuffDef buff, float duration)
        {
            if (!buff || buff.buffIndex == BuffIndex.None)
            {
                return;
            }
            if (!buff.canStack)
            {
                _timedBuffs.RemoveAll(t => t.Buff == buff.buffIndex);
            }
            _timedBuffs.Add((buff.buffIndex, duration));
            SetBuffCount(buff.buffIndex, buff.canStack ? GetBuffCount(buff) + 1 : 1);
        }

        /// <summary>
        /// Level scaling, then the stat hooks' additions; the permanent curse divides max health by
        /// 1 + 1% per stack. Health follows a change of max health, as a healing or a cut.
        /// </summary>
        public void RecalculateStats()
        {
            var args = new RecalculateStatsAPI.StatHookEventArgs();
            RecalculateStatsAPI.Raise(this, args);
            var levels = level - 1f;
            var curse = GetBuffCount(RoR2Content.Buffs.PermanentCurse);
            var oldMaxHealth = maxHealth;
            maxHealth = (baseMaxHealth + levelMaxHealth * levels + args.baseHealthAdd) / (1f + 0.01f * curse);
            regen = baseRegen + levelRegen * levels;
            damage = (baseDamage + levelDamage * levels) * (1f + args.damageMultAdd);
            attackSpeed = baseAttackSpeed + levelAttackSpeed * levels;
            crit = baseCrit + levelCrit * levels + args.critAdd;
            critMultiplier = 2f + args.critDamageMultAdd;
            moveSpeed = baseMoveSpeed + levelMoveSpeed * levels;
            armor = baseArmor + levelArmor * levels;
            var health = healthComponent;
            if (health)
            {
                health.health = Math.Min(maxHealth, health.health + Math.Max(0f, maxHealth - oldMaxHealth));
            }
        }

        internal void OnInventoryChanged()
        {
            RecalculateStats();
            onBodyInventoryChangedGlobal?.Invoke(this);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public bool godMode;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 0f;
        public bool alive => health > 0f;

        /// <summary>The stand-in's bodies all answer to forces.</summary>
        public bool IsImmuneToPhysicsForces() => false;

        /// <summary>Crits multiply by the attacker's crit damage; the report goes out after the cut, so a killing blow is seen dead.</summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive || godMode)
            {
                return;
            }
            var attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // Armor, shields and barrier are not applied here: the whole amount comes off health,
            // while the game first reduces damage by the victim's armor.
            var amount = damageInfo.damage * (damageInfo.crit ? attackerBody ? attackerBody.critMultiplier : 2f : 1f);
            health = Math.Max(0f, health - amount);
            var report = new DamageReport(damageInfo, this);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive)
            {
                GetComponent<CharacterDeathBehavior>()?.OnDeath();
                GlobalEventManager.ServerCharacterDeath(report);
            }
        }

        public void Suicide(GameObject killerOverride, GameObject inflictorOverride, DamageTypeCombo damageType) =>
            TakeDamage(new DamageInfo { damage = health, attacker = killerOverride, inflictor = inflictorOverride, damageType = damageType });

        public float Heal(float amount)
        {
            if (!alive || amount <= 0f)
            {
                return 0f;
            }
            var healed = Math.Min(amount, fullHealth - health);
            health += healed;
            return healed;
        }

        /// <summary>
        /// procChainMask is ignored here; the game passes it on to Heal.
        /// </summary>
        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth);
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Neutral;

        public CharacterBody body => GetComponent<CharacterBody>();

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            var team = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }

        internal static TeamComponent[] GetTeamMembers(TeamIndex team) =>
            Engine.All<TeamComponent>().Where(t => t.teamIndex == team).ToArray();
    }

    public enum TeamIndex
    {
        None = -1,
        Neutral,
        Player,
        Monster,
        Void
    }

    public struct TeamMask
    {
        private int _bits;

        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            var mask = new TeamMask();
            foreach (TeamIndex t in Enum.GetValues(typeof(TeamIndex)))
            {
                if (t != TeamIndex.None && t != team)
                {
                    mask._bits |= 1 << (int)t;
                }
            }
            return mask;
        }

        public bool HasTeam(TeamIndex team) => team != TeamIndex.None && (_bits & (1 << (int)team)) != 0;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool isBoss;

        private CharacterBody _body;

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody() => _body;

        /// <summary>A new body from the body prefab, on this master's team, sharing its inventory.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var body = Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            body.master = this;
            var team = body.teamComponent;
            if (team)
            {
                team.teamIndex = teamIndex;
            }
            _body = body;
            body.RecalculateStats();
            return body;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> _permanent = new Dictionary<ItemDef, int>();

        public int GetItemCountPermanent(ItemDef item) => item && _permanent.TryGetValue(item, out var n) ? n : 0;

        public void GiveItemPermanent(ItemDef item, int count)
        {
            if (!item || count <= 0)
            {
                return;
            }
            _permanent[item] = GetItemCountPermanent(item) + count;
            var body = GetComponent<CharacterMaster>()?.GetBody();
            if (body)
            {
                body.OnInventoryChanged();
            }
        }

        public int GetTotalItemCountOfTier(ItemTier tier) => _permanent.Where(kv => kv.Key.tier == tier).Sum(kv => kv.Value);
    }

    public class ItemDef : ScriptableObject
    {
        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
        public Sprite pickupIconSprite;
        public ItemTier tier;
    }

    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        NoTier,
        VoidTier1,
        VoidTier2,
        VoidTier3,
        VoidBoss
    }

    public enum BuffIndex
    {
        None = -1
    }

    public class BuffDef : ScriptableObject
    {
        private static readonly List<BuffDef> Catalog = new List<BuffDef>();

        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack;
        public bool isDebuff;
        public bool isCooldown;
        public bool isHidden;
        public bool ignoreGrowthNectar;

        public BuffIndex buffIndex { get; private set; } = BuffIndex.None;

        /// <summary>The catalog gives each registered buff its index.</summary>
        internal static BuffDef Register(BuffDef buff)
        {
            if (buff.buffIndex == BuffIndex.None)
            {
                buff.buffIndex = (BuffIndex)Catalog.Count;
                Catalog.Add(buff);
            }
            return buff;
        }

        internal static BuffDef Make(string name, bool canStack, bool isDebuff = false) =>
            Register(new BuffDef { name = name, canStack = canStack, isDebuff = isDebuff });
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public Vector3 rootMotion;
        public bool isGrounded = true;
        public bool disableAirControlUntilCollision;

        private void FixedUpdate()
        {
            // Moves the transform straight by root motion and velocity, with no gravity, collision
            // or ground check, and isGrounded stays as set, unlike the game's motor.
            transform.position += rootMotion + velocity * Time.fixedDeltaTime;
            rootMotion = Vector3.zero;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Animator modelAnimator;
        public float turnSpeed;

        public Vector3 forward => (targetTransform ? targetTransform : transform).forward;
    }

    public class InputBankTest : MonoBehaviour
    {
        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public Vector3 aimDirection = Vector3.forward;

        public Vector3 aimOrigin
        {
            get
            {
                var body = GetComponent<CharacterBody>();
                return body ? body.aimOrigin : transform.position;
            }
        }

        /// <summary>Runs after every update of the step, so a press is "just pressed" for one whole step.</summary>
        private void LateUpdate()
        {
            skill1.wasDown = skill1.down;
            skill2.wasDown = skill2.down;
            skill3.wasDown = skill3.down;
            skill4.wasDown = skill4.down;
        }

        public struct ButtonState
        {
            public bool down;
            internal bool wasDown;

            public bool justPressed => down && !wasDown;
        }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStates.SerializableEntityStateType deathState;

        internal void OnDeath()
        {
            var machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (machine && deathState.stateType != null)
            {
                machine.SetState(EntityStates.EntityState.Instantiate(deathState));
            }
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
        public bool autoUpdateModelTransform;
        public bool dontReleaseModelOnDeath;
        public bool noCorpse;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public Transform cameraPivotTransform;

        internal readonly List<AimRequest> aimRequests = new List<AimRequest>();

        public AimRequest RequestAimType(AimType aimType)
        {
            var request = new AimRequest(this, aimType);
            aimRequests.Add(request);
            return request;
        }

        public class AimRequest : IDisposable
        {
            private readonly CameraTargetParams _owner;

            internal AimRequest(CameraTargetParams owner, AimType aimType)
            {
                _owner = owner;
                this.aimType = aimType;
            }

            public AimType aimType { get; }

            public void Dispose() => _owner.aimRequests.Remove(this);
        }

        public enum AimType
        {
            Standard,
            Aura
        }
    }

    public enum HullClassification
    {
        Human,
        Golem,
        BeetleQueen
    }
}

namespace UnityEngine
{
    /// <summary>Only the type of CharacterDirection.modelAnimator; the stand-in animates nothing.</summary>
    public class Animator : Behaviour
    {
    }
}
