// Stand-in for the game's state machines and skills (EntityStates, RoR2.Skills): states entered on named
// machines, the main state that moves, jumps and presses skills from input, and skill slots with stock
// and recharge.
using System;
using System.IO;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        public string typeName;
        public SerializableEntityStateType(Type type) { typeName = type?.AssemblyQualifiedName; }
        public Type stateType => string.IsNullOrEmpty(typeName) ? null : Type.GetType(typeName);
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge, age;
        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        public CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();
        public InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        public SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        public HealthComponent healthComponent => outer.GetComponent<HealthComponent>();
        public bool isAuthority => !characterBody || characterBody.hasEffectiveAuthority;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
    }

    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        public float attackSpeedStat => characterBody ? characterBody.attackSpeed : 1f;
        public float damageStat => characterBody ? characterBody.damage : 0f;
        public Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        /// <summary>
        /// snap is ignored and only the aim timer is set. In the game, StartAimMode also turns the
        /// character to face the aim.
        /// </summary>
        protected void StartAimMode(float duration = 2f, bool snap = false) { if (characterBody) characterBody.SetAimTimer(duration); }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;
    }

    public class GenericCharacterDeath : BaseState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>Moves and jumps from input and presses the skills whose buttons are held.</summary>
    public class GenericCharacterMain : BaseState
    {
        protected Vector3 moveVector;
        protected bool jumpInputReceived;

        /// <summary>
        /// Only walking, jumping and skill presses are handled. The game's main state also handles
        /// sprinting, which this stub never does.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !inputBank) return;
            moveVector = inputBank.moveVector;
            jumpInputReceived = inputBank.jump.justPressed;
            HandleMovements();
            PerformInputs();
        }

        public virtual void HandleMovements()
        {
            if (characterMotor) characterMotor.moveDirection = moveVector;
            if (characterDirection) characterDirection.moveVector = moveVector;
            CharacterBody body = characterBody;
            if (jumpInputReceived && characterMotor && body && (characterMotor.isGrounded || body.jumpCount < body.maxJumpCount))
            {
                body.jumpCount = Math.Max(body.jumpCount, characterMotor.isGrounded ? 0 : 1) + 1;
                characterMotor.velocity.y = body.jumpPower;
                characterMotor.Motor?.ForceUnground(0.1f);
            }
        }

        protected void PerformInputs()
        {
            SkillLocator skills = skillLocator;
            if (!skills) return;
            Press(skills.primary, inputBank.skill1);
            Press(skills.secondary, inputBank.skill2);
            Press(skills.utility, inputBank.skill3);
            Press(skills.special, inputBank.skill4);
        }

        static void Press(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && skill.skillDef && button.down && (!skill.skillDef.mustKeyPress || button.justPressed)) skill.ExecuteIfReady();
        }
    }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;

        void Awake()
        {
            Type initial = initialStateType.stateType ?? mainStateType.stateType ?? typeof(Idle);
            SetState((EntityState)Activator.CreateInstance(initial));
        }

        void FixedUpdate()
        {
            Transition();
            state?.FixedUpdate();
            Transition();
        }

        void Update() { Transition(); state?.Update(); }

        void OnDestroy() { state?.OnExit(); }

        void Transition()
        {
            if (nextState == null) return;
            EntityState next = nextState;
            nextState = null;
            SetState(next);
        }

        void SetState(EntityState next)
        {
            state?.OnExit();
            next.outer = this;
            state = next;
            next.OnEnter();
        }

        public void SetNextState(EntityState next) { next.outer = this; nextState = next; }
        public void SetNextStateToMain() => SetNextState((EntityState)Activator.CreateInstance(mainStateType.stateType ?? typeof(Idle)));
        public bool CanInterruptState(InterruptPriority priority) =>
            (nextState ?? state) == null || (nextState ?? state).GetMinimumInterruptPriority() <= priority;
        public bool SetInterruptState(EntityState next, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(next);
            return true;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken, keywordToken;
            public Sprite icon;
        }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }

    public class GenericSkill : MonoBehaviour
    {
        [SerializeField] internal SkillFamily _skillFamily;
        public int defaultVariantIndex;
        public SkillDef skillDef { get; private set; }
        public int stock;
        public float rechargeStopwatch;
        internal EntityState activeState;

        public SkillFamily skillFamily => _skillFamily;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        /// <summary>
        /// Max stock is the def's base count only. In the game, the body's bonus stock from items
        /// is added.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;

        void Awake()
        {
            if (_skillFamily != null && _skillFamily.variants.Length > defaultVariantIndex) AssignSkill(_skillFamily.variants[defaultVariantIndex].skillDef);
        }

        void AssignSkill(SkillDef def)
        {
            skillDef = def;
            rechargeStopwatch = 0f;
            if (def && def.fullRestockOnAssign) stock = def.baseMaxStock;
        }

        EntityStateMachine Machine => skillDef ? GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == skillDef.activationStateMachineName) : null;

        void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock) return;
            // A skill whose cooldown begins on its end does not recharge while its state runs.
            if (skillDef.beginSkillCooldownOnSkillEnd && activeState != null && Machine != null && Machine.state == activeState) return;
            activeState = null;
            rechargeStopwatch += Time.fixedDeltaTime * skillDef.GetRechargeRate(this);
            // The interval comes straight from the def. In the game, the slot also applies its
            // cooldown scale and flat cooldown reductions.
            float interval = skillDef.GetRechargeInterval(this);
            if (rechargeStopwatch < interval) return;
            rechargeStopwatch -= interval;
            stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
        }

        public bool IsReady() => skillDef && skillDef.IsReady(this);
        public void AddOneStock() => stock = Math.Min(maxStock, stock + 1);
        public void DeductStock(int count) => stock = Math.Max(0, stock - count);

        /// <summary>
        /// cancelSprintingOnActivation has no effect here. In the game, executing such a skill
        /// stops the body's sprint.
        /// </summary>
        public bool ExecuteIfReady()
        {
            if (!IsReady()) return false;
            EntityStateMachine machine = Machine;
            Type type = skillDef.activationState.stateType;
            if (machine == null || type == null || !machine.CanInterruptState(skillDef.interruptPriority)) return false;
            var state = (EntityState)Activator.CreateInstance(type);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = this;
            machine.SetInterruptState(state, skillDef.interruptPriority);
            activeState = state;
            DeductStock(skillDef.stockToConsume);
            characterBody?.OnSkillActivated(this);
            return true;
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public float baseRechargeInterval;
        public bool attackSpeedBuffsRestockSpeed;
        public float attackSpeedBuffsRestockSpeed_Multiplier = 1f;
        public bool beginSkillCooldownOnSkillEnd, fullRestockOnAssign = true, cancelSprintingOnActivation, canceledFromSprinting;
        public bool isCombatSkill, mustKeyPress;

        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
        /// <summary>Attack speed shortens the restock in proportion to its multiplier, where flagged.</summary>
        public virtual float GetRechargeRate(GenericSkill skillSlot)
        {
            if (!attackSpeedBuffsRestockSpeed || !skillSlot.characterBody) return 1f;
            return 1f + (skillSlot.characterBody.attackSpeed - 1f) * attackSpeedBuffsRestockSpeed_Multiplier;
        }
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
        public Variant[] variants = new Variant[0];
    }
}

namespace RoR2
{
    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            /// <summary>
            /// isFolder and parent are ignored, so no tree is built. In the game, a node is added
            /// to its parent's children.
            /// </summary>
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; }
        }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>
    /// active has a public setter and starts true. In UNet it is read-only and true only once a
    /// server has been started.
    /// </summary>
    public static class NetworkServer
    {
        /// <summary>The host runs as server.</summary>
        public static bool active { get; set; } = true;
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }

    public class NetworkWriter
    {
        internal readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}
