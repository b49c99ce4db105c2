/*
 * Targeted primary skill whose recharge interval comes from the body's attack speed, or 1 without
 * a body. It is ready only when a primary target exists.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
namespace Solvavan.Smolder {
public sealed class SmolderQSkillDef : SkillDef {
    public override float GetRechargeInterval(GenericSkill skillSlot) {
        return SmolderBalance.PrimaryRecharge(skillSlot.characterBody != null
            ? skillSlot.characterBody.attackSpeed : 1f);
    }

    /// <summary>
    /// A fixed rate keeps attack speed acting only through the interval.
    /// </summary>
    public override float GetRechargeRate(GenericSkill skillSlot) { return 1f; }

    public override bool IsReady(GenericSkill skillSlot) {
        return base.IsReady(skillSlot) &&
            SmolderCombat.PrimaryTarget(skillSlot.GetComponent<CharacterBody>()) != null;
    }
}
}
