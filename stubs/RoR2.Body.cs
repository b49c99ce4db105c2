// Stand-in for the game's characters (RoR2): bodies with stats from their base values, health and
// damage, teams, hurt boxes, buffs, masters and the events the game raises around them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }
    public enum BodyIndex { None = -1 }
    public enum BuffIndex { None = -1 }

    public struct TeamMask
    {
        int bits;
        public bool HasTeam(TeamIndex team) => team >= 0 && (bits & (1 << (int)team)) != 0;
        public void AddTeam(TeamIndex team) => bits |= 1 << (int)team;
        /// <summary>Every team but the given one.</summary>
        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            var mask = new TeamMask();
            for (TeamIndex index = TeamIndex.Neutral; index < TeamIndex.Count; index++) if (index != team) mask.AddTeam(index);
            return mask;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Neutral;
        public CharacterBody body => GetComponent<CharacterBody>();
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team) =>
            Engine.Live<TeamComponent>().Where(member => member.teamIndex == team).ToList().AsReadOnly();
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public Collider collider => GetComponent<Collider>();
    }

    public class BuffDef : ScriptableObject
    {
        public bool canStack, isDebuff, isHidden;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public BuffIndex buffIndex { get; internal set; } = BuffIndex.None;
    }

    public static class BuffCatalog
    {
        internal static readonly List<BuffDef> defs = new List<BuffDef>();
        internal static void Register(BuffDef def) { if (def.buffIndex == BuffIndex.None) { def.buffIndex = (BuffIndex)defs.Count; defs.Add(def); } }
        public static BuffIndex FindBuffIndex(string name) => (BuffIndex)defs.FindIndex(def => def.name == name);
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Immune = Make("Immune"), HiddenInvincibility = Make("HiddenInvincibility"),
                Slow50 = Make("Slow50"), Slow80 = Make("Slow80");
            static BuffDef Make(string name)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = "bd" + name;
                BuffCatalog.Register(def);
                return def;
            }
        }
    }

    [Flags] public enum DamageType : uint { Generic = 0, BypassArmor = 2, BypassBlock = 8 }
    public enum DamageSource { NoneSpecified, Primary, Secondary, Utility, Special }
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;
        internal ulong modded;
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo { damageType = type };
    }
    public struct ProcChainMask { }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public Vector3 position, force;
        public bool crit, rejected;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody, attackerBody;
        public CharacterMaster victimMaster, attackerMaster;
        public float damageDealt;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim.body;
            victimMaster = victimBody ? victimBody.master : null;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public bool godMode;
        bool initialized;
        /// <summary>Raised on the server after each heal: the healed component and the amount.</summary>
        public static event Action<HealthComponent, float> onCharacterHealServer;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body.maxHealth;
        /// <summary>
        /// Shield and barrier do not exist in this stub, so combined health is just health. In the
        /// game, combined health also counts shield and barrier.
        /// </summary>
        public float fullCombinedHealth => fullHealth;
        public float combinedHealth => health;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => !initialized || health > 0f;

        void Awake() { health = fullHealth; initialized = true; }

        public void TakeDamage(DamageInfo damageInfo)
        {
            CharacterBody victim = body;
            if (!alive || godMode || victim.HasBuff(RoR2Content.Buffs.Immune) || victim.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
            {
                damageInfo.rejected = true;
                return;
            }
            // A crit here always doubles the damage. The game multiplies by the attacker's crit
            // multiplier, which is 2 by default.
            float damage = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            // Negative armor is clamped to zero, so it adds no damage here. In the game, negative
            // armor increases the damage taken.
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0) damage *= 100f / (100f + Math.Max(0f, victim.armor));
            health = Math.Max(0f, health - damage);
            victim.outOfCombatStopwatch = 0f;
            CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (attacker) attacker.outOfCombatStopwatch = 0f;
            var report = new DamageReport(damageInfo, this, damage);
            GlobalEventManager.ServerDamageDealt(report);
            if (health <= 0f) Die(report);
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            float dealt = health;
            health = 0f;
            Die(new DamageReport(new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damageType = damageType, position = transform.position }, this, dealt));
        }

        void Die(DamageReport report)
        {
            foreach (EntityStateMachine machine in GetComponents<EntityStateMachine>())
                machine.SetNextState(machine.customName == "Body" ? (EntityState)new GenericCharacterDeath() : new Idle());
            GlobalEventManager.CharacterDeath(report);
        }

        public float Heal(float amount, ProcChainMask procChainMask = default)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Math.Min(fullHealth, health + amount);
            onCharacterHealServer?.Invoke(this, health - before);
            return health - before;
        }

        /// <summary>
        /// The proc chain mask is passed along but ignored, as it is in Heal.
        /// </summary>
        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onCharacterDeathServer;
        public static event Action<DamageReport> onServerDamageDealt;
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void CharacterDeath(DamageReport report) => onCharacterDeathServer?.Invoke(report);
        // Items proc from these; no item is held here.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags] public enum BodyFlags { None = 0, IgnoreFallDamage = 1, ImmuneToExecutes = 4 }

        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public float baseMaxHealth = 110, levelMaxHealth = 33, baseRegen = 1, levelRegen = 0.2f;
        public float baseDamage = 12, levelDamage = 2.4f, baseMoveSpeed = 7, baseArmor, baseAttackSpeed = 1, baseCrit = 1;
        public float baseJumpPower = 15;
        public int baseJumpCount = 1;
        public float level = 1;
        public BodyFlags bodyFlags;
        public BodyIndex bodyIndex = BodyIndex.None;
        public uint skinIndex;
        public bool isElite, isBoss;
        public HurtBox mainHurtBox;
        public Transform coreTransform;
        public CharacterMaster master;
        internal float outOfCombatStopwatch = 100f;
        internal int jumpCount;
        float aimTimer;
        int[] buffs = new int[0];
        readonly List<(BuffDef buff, float remaining)> timedBuffs = new List<(BuffDef, float)>();

        public static event Action<CharacterBody> onBodyStartGlobal;
        public event Action<GenericSkill> onSkillActivatedAuthority;

        /// <summary>
        /// Only max health and damage grow with level in this stub; every other stat is its base
        /// value. The game's RecalculateStats also levels regen and other stats and applies items
        /// and buffs.
        /// </summary>
        public float maxHealth => baseMaxHealth + levelMaxHealth * (level - 1);
        public float damage => baseDamage + levelDamage * (level - 1);
        public float attackSpeed => baseAttackSpeed;
        public float moveSpeed => baseMoveSpeed;
        public float crit => baseCrit;
        public float armor => baseArmor;
        public float jumpPower => baseJumpPower;
        public int maxJumpCount => baseJumpCount;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        /// <summary>
        /// The foot position is fixed one unit below the transform here. The game derives it from
        /// the body's collider.
        /// </summary>
        public Vector3 footPosition => transform.position + Vector3.down;
        public Vector3 aimOrigin => corePosition;
        public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();
        /// <summary>The server has authority over every body but those of remote players.</summary>
        public bool hasEffectiveAuthority => !isPlayerControlled || master.GetComponent<PlayerCharacterMasterController>().networkUser?.isLocalPlayer == true;
        public bool shouldAim => aimTimer > 0f;
        public bool outOfCombat => outOfCombatStopwatch >= 5f;

        public void SetAimTimer(float duration) => aimTimer = Math.Max(aimTimer, duration);

        void Start()
        {
            onBodyStartGlobal?.Invoke(this);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            aimTimer -= dt;
            outOfCombatStopwatch += dt;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var entry = timedBuffs[i];
                entry.remaining -= dt;
                if (entry.remaining > 0f) { timedBuffs[i] = entry; continue; }
                timedBuffs.RemoveAt(i);
                RemoveBuff(entry.buff);
            }
        }

        internal void OnSkillActivated(GenericSkill skill) => onSkillActivatedAuthority?.Invoke(skill);

        public int GetBuffCount(BuffIndex index) => index >= 0 && (int)index < buffs.Length ? buffs[(int)index] : 0;
        public int GetBuffCount(BuffDef buff) => buff ? GetBuffCount(buff.buffIndex) : 0;
        public bool HasBuff(BuffDef buff) => GetBuffCount(buff) > 0;
        public void SetBuffCount(BuffIndex index, int count)
        {
            if (index < 0) return;
            if ((int)index >= buffs.Length) Array.Resize(ref buffs, (int)index + 1);
            BuffDef def = BuffCatalog.GetBuffDef(index);
            buffs[(int)index] = def != null && !def.canStack ? Math.Min(1, Math.Max(0, count)) : Math.Max(0, count);
        }
        public void AddBuff(BuffDef buff) { if (buff) SetBuffCount(buff.buffIndex, GetBuffCount(buff) + 1); }
        public void RemoveBuff(BuffDef buff) { if (buff) SetBuffCount(buff.buffIndex, GetBuffCount(buff) - 1); }
        /// <summary>A stacking buff gains a timed stack; another is refreshed to the longer duration.</summary>
        public void AddTimedBuff(BuffDef buff, float duration)
        {
            if (!buff) return;
            if (!buff.canStack)
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].buff == buff) { timedBuffs[i] = (buff, Math.Max(duration, timedBuffs[i].remaining)); return; }
            timedBuffs.Add((buff, duration));
            AddBuff(buff);
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        /// <summary>Stands in for the loadout's chosen skin.</summary>
        public uint skinIndex;
        CharacterBody body;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            GameObject instance = Instantiate(bodyPrefab, position, rotation);
            body = instance.GetComponent<CharacterBody>();
            body.master = this;
            body.skinIndex = skinIndex;
            instance.GetComponent<TeamComponent>().teamIndex = teamIndex;
            return body;
        }

        /// <summary>Replaces the current body with a new one.</summary>
        public CharacterBody Respawn(Vector3 position, Quaternion rotation)
        {
            if (body) Destroy(body.gameObject);
            return SpawnBody(position, rotation);
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser;
    }

    public class NetworkUser : MonoBehaviour
    {
        public bool isLocalPlayer;
    }

    public static class Util
    {
        /// <summary>
        /// The master argument is ignored in this stub. In the game, the master's luck affects the
        /// roll.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master = null) =>
            percentChance > 0f && UnityEngine.Random.value * 100f < percentChance;
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.sqrMagnitude > Mathf.Epsilon ? Quaternion.LookRotation(forward) : Quaternion.identity;
    }
}

namespace RoR2.Networking
{
    // The mod imports this namespace; the host plays both server and local client, so it holds no more.
    public static class NetworkManagerSystem { }
}
