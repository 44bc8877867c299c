// Stand-in for the game's skills and entity states (RoR2, RoR2.Skills, RoR2.CharacterAI,
// EntityStates): skill slots with stock and cooldown, skill and family defs, state machines with
// interrupt priorities, the base states and the body's main state that reads the input bank.
using System;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        private EntityState _nextState;

        public EntityState state { get; private set; }
        public bool destroying { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string name) =>
            gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == name);

        private void Awake()
        {
            SetState(EntityState.Instantiate(initialStateType.stateType != null ? initialStateType : mainStateType));
        }

        private void FixedUpdate()
        {
            ApplyNextState();
            state?.FixedUpdate();
        }

        private void Update()
        {
            ApplyNextState();
            state?.Update();
        }

        private void OnDestroy()
        {
            destroying = true;
            state?.OnExit();
        }

        private void ApplyNextState()
        {
            if (_nextState != null)
            {
                SetState(_nextState);
            }
        }

        public void SetState(EntityState newState)
        {
            _nextState = null;
            state?.OnExit();
            newState.outer = this;
            state = newState;
            newState.OnEnter();
        }

        public void SetNextState(EntityState newState) => _nextState = newState;

        public void SetNextStateToMain() => SetNextState(EntityState.Instantiate(mainStateType));

        public bool CanInterruptState(InterruptPriority priority) => (_nextState ?? state).GetMinimumInterruptPriority() <= priority;

        public bool SetInterruptState(EntityState newState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority))
            {
                return false;
            }
            SetNextState(newState);
            return true;
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily _skillFamily;
        public string skillName;
        public bool hideInCharacterSelect;
        public bool hideInLoadoutSelect;

        private float _rechargeStopwatch;

        public SkillDef skillDef { get; private set; }
        public SkillDef.BaseSkillInstanceData skillInstanceData { get; private set; }
        public int stock { get; private set; }
        private int maxStock => skillDef ? skillDef.baseMaxStock : 0;

        internal EntityStateMachine stateMachine =>
            skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        /// <summary>The family's default variant is assigned when the slot wakes up.</summary>
        private void Awake()
        {
            if (!_skillFamily || _skillFamily.variants == null || _skillFamily.variants.Length == 0)
            {
                return;
            }
            skillDef = _skillFamily.variants[_skillFamily.defaultVariantIndex].skillDef;
            skillInstanceData = skillDef.OnAssigned(this);
            stock = skillDef.fullRestockOnAssign ? maxStock : 0;
        }

        /// <summary>
        /// Recharge here uses baseRechargeInterval and baseMaxStock as they are; the game's
        /// GenericSkill scales the interval by the body's cooldown reduction and adds bonus stock
        /// from the body.
        /// </summary>
        private void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock)
            {
                _rechargeStopwatch = 0f;
                return;
            }
            _rechargeStopwatch += Time.fixedDeltaTime;
            if (_rechargeStopwatch >= skillDef.baseRechargeInterval)
            {
                _rechargeStopwatch = 0f;
                stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
            }
        }

        public bool ExecuteIfReady()
        {
            if (!skillDef || !skillDef.CanExecute(this))
            {
                return false;
            }
            skillDef.OnExecute(this);
            return true;
        }

        public void AddOneStock() => stock++;

        internal void DeductStock(int count) => stock = Math.Max(0, stock - count);
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }
    }

    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public Node(string name, bool isFolder)
            {
                this.name = name;
                this.isFolder = isFolder;
            }

            public string name { get; }
            public bool isFolder { get; }
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority;
        public float baseRechargeInterval;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool isCombatSkill;
        public bool mustKeyPress;
        public bool cancelSprintingOnActivation;
        public bool canceledFromSprinting;
        public bool forceSprintDuringState;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        /// <summary>Ready, and the activation machine's state gives way at this skill's priority.</summary>
        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            var machine = skillSlot.stateMachine;
            return IsReady(skillSlot) && machine && machine.CanInterruptState(interruptPriority);
        }

        /// <summary>
        /// This stub only sets the activation state and takes stock. The game's SkillDef also acts
        /// on flags such as cancelSprintingOnActivation and resetCooldownTimerOnUse when a skill
        /// fires, and this SkillDef reads neither.
        /// </summary>
        internal void OnExecute(GenericSkill skillSlot)
        {
            var state = EntityState.Instantiate(activationState);
            if (state is BaseSkillState skillState)
            {
                skillState.activatorSkillSlot = skillSlot;
            }
            if (skillSlot.stateMachine.SetInterruptState(state, interruptPriority))
            {
                skillSlot.DeductStock(stockToConsume);
            }
        }

        public class BaseSkillInstanceData
        {
        }
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants;
        public uint defaultVariantIndex;

        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}

namespace RoR2.CharacterAI
{
    /// <summary>Holds an AI's choice of skill and movement; the stand-in runs no AI.</summary>
    public class AISkillDriver : MonoBehaviour
    {
        public string customName;
        public SkillSlot skillSlot;
        public bool requireSkillReady;
        public float minDistance;
        public float maxDistance;
        public TargetType moveTargetType;
        public AimType aimType;
        public MovementType movementType;
        public ButtonPressType buttonPressType;
        public bool shouldSprint;
        public bool selectionRequiresTargetLoS;
        public bool activationRequiresTargetLoS;
        public bool activationRequiresAimConfirmation;

        public enum TargetType
        {
            CurrentEnemy,
            CurrentLeader
        }

        public enum AimType
        {
            AtMoveTarget,
            AtCurrentLeader,
            MoveDirection
        }

        public enum MovementType
        {
            Stop,
            ChaseMoveTarget,
            StrafeMovetarget
        }

        public enum ButtonPressType
        {
            Hold
        }
    }
}

namespace EntityStates
{
    /// <summary>
    /// The game's InterruptPriority also has Pain, Stun, Frozen and Vehicle between PrioritySkill
    /// and Death, which this stub leaves out, so Death has a lower number here than in the game.
    /// </summary>
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Death
    }

    public struct SerializableEntityStateType
    {
        public Type stateType;

        public SerializableEntityStateType(Type stateType)
        {
            this.stateType = stateType;
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer { get; internal set; }
        protected float fixedAge { get; private set; }
        protected float age { get; private set; }

        internal static EntityState Instantiate(SerializableEntityStateType type) => (EntityState)Activator.CreateInstance(type.stateType);

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected bool isAuthority => Util.HasEffectiveAuthority(gameObject);
        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected HealthComponent healthComponent => GetComponent<HealthComponent>();
        protected TeamComponent teamComponent => GetComponent<TeamComponent>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        protected CameraTargetParams cameraTargetParams => GetComponent<CameraTargetParams>();

        protected T GetComponent<T>() => outer.GetComponent<T>();

        protected Transform GetModelTransform()
        {
            var locator = GetComponent<ModelLocator>();
            return locator ? locator.modelTransform : null;
        }

        protected float GetDeltaTime() => Time.deltaTime;

        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        public virtual void Update()
        {
            age += Time.deltaTime;
        }

        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        public virtual void OnSerialize(NetworkWriter writer)
        {
        }

        public virtual void OnDeserialize(NetworkReader reader)
        {
        }
    }

    public class BaseState : EntityState
    {
        protected float damageStat => characterBody.damage;
        protected float attackSpeedStat => characterBody.attackSpeed;
        protected float critStat => characterBody.crit;

        protected Ray GetAimRay() => inputBank ? new Ray(inputBank.aimOrigin, inputBank.aimDirection) : new Ray(transform.position, transform.forward);

        /// <summary>Crit chance is in percent.</summary>
        protected bool RollCrit() => UnityEngine.Random.value * 100f < critStat;
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    public class Idle : EntityState
    {
    }

    /// <summary>The Body machine's main state: each fixed step it uses the slots whose buttons are down.</summary>
    public class GenericCharacterMain : BaseState
    {
        /// <summary>
        /// Only skill input is handled here; the game's main state also drives movement, jumping,
        /// sprinting and aiming from the input bank.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var skills = GetComponent<SkillLocator>();
            if (!isAuthority || !inputBank || !skills)
            {
                return;
            }
            Use(skills.primary, inputBank.skill1);
            Use(skills.secondary, inputBank.skill2);
            Use(skills.utility, inputBank.skill3);
            Use(skills.special, inputBank.skill4);
        }

        private static void Use(GenericSkill slot, InputBankTest.ButtonState button)
        {
            if (slot && slot.skillDef && button.down && (!slot.skillDef.mustKeyPress || button.justPressed))
            {
                slot.ExecuteIfReady();
            }
        }
    }

    public class GenericCharacterDeath : BaseState
    {
        protected Transform cachedModelTransform { get; private set; }

        /// <summary>
        /// Caching the model is all this stub does on entering, while the game's death state also
        /// plays the death animation and effects.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            cachedModelTransform = GetModelTransform();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
