using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Solvavan.Smolder;

internal sealed class SmolderCast
{
    internal readonly CharacterBody Actor;
    internal readonly int Stacks;
    internal readonly float Damage;
    internal readonly float AttackSpeedDamageMultiplier;
    internal readonly bool Crit;
    internal readonly TeamIndex Team;

    internal SmolderCast(CharacterBody actor)
    {
        // Read the source body once, exactly when the ability asks for damage.
        Actor = actor;
        Stacks = SmolderPlugin.Stacks(actor);
        Damage = actor.damage;
        AttackSpeedDamageMultiplier = SmolderBalance.AttackSpeedDamageMultiplier(actor.attackSpeed);
        Crit = Util.CheckRoll(actor.crit, actor.master);
        Team = actor.teamComponent ? actor.teamComponent.teamIndex : TeamIndex.Player;
    }

    internal bool Hit(
        HealthComponent victim,
        float coefficient,
        Vector3 position,
        DamageSource source,
        bool primary = false,
        float proc = 1f,
        bool trueDamage = false,
        bool practice = true)
    {
        if (!NetworkServer.active || !Actor || !victim || !victim.alive)
            return false;

        TeamIndex victimTeam = victim.body && victim.body.teamComponent
            ? victim.body.teamComponent.teamIndex
            : TeamIndex.Neutral;
        if (!victim.body || !victim.body.teamComponent || victimTeam == Team)
            return false;

        // Area follow-ups are their own hits. They cannot continue a primary's proc chain.
        DamageTypeCombo type = new DamageTypeCombo
        {
            damageSource = source,
            damageType = trueDamage
                ? DamageType.BypassArmor | DamageType.BypassBlock
                : DamageType.Generic
        };
        DamageInfo damage = new DamageInfo
        {
            attacker = Actor.gameObject,
            inflictor = Actor.gameObject,
            damage = Damage * coefficient * (
                !trueDamage && (source == DamageSource.Primary || source == DamageSource.Utility)
                    ? AttackSpeedDamageMultiplier
                    : 1f),
            position = position,
            crit = !trueDamage && Crit,
            procCoefficient = proc,
            damageType = type,
            force = Vector3.zero
        };
        if (primary)
            DamageAPI.AddModdedDamageType(damage, SmolderPlugin.PrimaryDamage);

        victim.TakeDamage(damage);
        if (damage.rejected)
            return false;

        // R never earns practice and never feeds itself. Items are excluded by source.
        bool eligible = source == DamageSource.Primary || source == DamageSource.Secondary ||
                  source == DamageSource.Utility;
        bool boss = victim.body && (victim.body.isElite || victim.body.isBoss);
        int gain = SmolderBalance.PracticeGain(
            eligible, practice && !trueDamage, boss, !victim.alive);
        if (gain > 0) SmolderPlugin.AddStacks(Actor, gain);

        if (eligible && primary && practice && !trueDamage && Stacks >= SmolderBalance.ScorchStacks &&
            victim.alive)
        {
            SmolderScorch.Apply(victim, this);
            Execute(victim);
        }
        if (proc > 0f && GlobalEventManager.instance)
        {
            GlobalEventManager.instance.OnHitEnemy(damage, victim.gameObject);
            GlobalEventManager.instance.OnHitAll(damage, victim.gameObject);
        }

        return true;
    }

    internal void PrimaryHit(HealthComponent victim, float coefficient,
        Vector3 position, float proc = 1f) => Hit(
        victim, coefficient, position, DamageSource.Primary, true, proc);

    internal void Execute(HealthComponent victim)
    {
        if (!Actor || !victim || !victim.alive || victim.godMode || !victim.body)
            return;
        // Do not bypass invulnerabilities.
        if (victim.body.HasBuff(RoR2Content.Buffs.Immune) ||
            victim.body.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
            return;
        if ((victim.body.bodyFlags & CharacterBody.BodyFlags.ImmuneToExecutes) != 0)
            return;
        if (victim.combinedHealthFraction > SmolderBalance.ExecuteFraction)
            return;

        // Cause death through the normal pipeline. Do not edit the victim's health.
        DamageTypeCombo type = new DamageTypeCombo { damageSource = DamageSource.Primary };
        DamageAPI.AddModdedDamageType(ref type, SmolderPlugin.PrimaryDamage);
        bool bossVfx = victim.body.isElite || victim.body.isBoss;
        Vector3 location = victim.body.corePosition;
        victim.Suicide(Actor.gameObject, Actor.gameObject, type);
        if (victim.alive) return;

        SmolderPlugin.AddStacks(Actor, 1);
        SmolderLolVfx.Play("Q_Execute", location, Quaternion.identity);
        if (bossVfx) SmolderExecuteAudio.Play(Actor.skinIndex, location);
    }
}

internal static class SmolderCombat
{
    internal static Vector3 CastingPosition(CharacterBody body)
    {
        SmolderAnimation animation = SmolderModelAccess.AnimationFor(body);
        if (animation != null && animation.TryMouthPosition(out Vector3 mouth) &&
            (mouth - body.corePosition).sqrMagnitude < 25f &&
            Visible(body.corePosition, mouth))
            return mouth;
        return body.corePosition + Vector3.up * 0.25f;
    }

    internal static IEnumerable<CharacterBody> Enemies(TeamIndex team)
    {
        TeamMask enemies = TeamMask.GetEnemyTeams(team);
        for (TeamIndex index = TeamIndex.Neutral; index < TeamIndex.Count; index++)
        {
            if (!enemies.HasTeam(index)) continue;
            foreach (TeamComponent teammate in TeamComponent.GetTeamMembers(index))
            {
                if (!teammate) continue;
                CharacterBody body = teammate.body;
                if (body && body.healthComponent && body.healthComponent.alive)
                    yield return body;
            }
        }
    }

    internal static bool Visible(Vector3 from, Vector3 to) => !Physics.Linecast(
        from, to, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

    internal static CharacterBody AimTarget(SmolderCast cast, Ray ray, float range, float cone) =>
        AimTarget(cast.Team, ray, range, cone);

    internal static CharacterBody PrimaryTarget(CharacterBody body)
    {
        if (!body) return null;
        SmolderTargetTracker tracker = body.GetComponent<SmolderTargetTracker>();
        return tracker != null ? tracker.ResolveTarget() : FindPrimaryTarget(body);
    }

    internal static CharacterBody FindPrimaryTarget(CharacterBody body)
    {
        if (!body || !body.inputBank || !body.teamComponent) return null;
        Ray ray = CameraRigController.ModifyAimRayIfApplicable(
            body.inputBank.GetAimRay(), body.gameObject, out float aimAdjust);
        TeamMask enemies = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex);
        const float AngleTolerance = 0.1f;

        // Primary: a world intersection closer than a valid body wins.
        float blockDistance = SmolderBalance.PrimaryRange + aimAdjust;
        RaycastHit[] hits = Physics.RaycastAll(
            ray, blockDistance, LayerIndex.entityPrecise.mask | LayerIndex.world.mask,
            QueryTriggerInteraction.Collide);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (!hit.collider) continue;
            if (hit.collider.gameObject.layer == LayerIndex.world.intVal &&
                !hit.collider.isTrigger)
                break;
            HurtBox hurtBox = hit.collider.GetComponent<HurtBox>();
            CharacterBody hitBody = hurtBox && hurtBox.healthComponent
                ? hurtBox.healthComponent.body
                : null;
            if (PrimaryCandidate(body, hitBody, enemies, SmolderBalance.PrimaryRange) &&
                Visible(body.corePosition, hit.point))
                return hitBody;
        }

        CharacterBody bestTarget = null;
        float bestAngle = float.MaxValue, bestDistance = float.MaxValue;
        foreach (CharacterBody enemy in Enemies(body.teamComponent.teamIndex))
        {
            if (!PrimaryCandidate(body, enemy, enemies, SmolderBalance.PrimaryRange)) continue;
            Vector3 point = enemy.mainHurtBox
                ? enemy.mainHurtBox.transform.position
                : enemy.corePosition;
            Vector3 toTarget = point - ray.origin;
            float angle = Vector3.Angle(ray.direction, toTarget);
            float ownerDistance = (point - body.corePosition).magnitude;
            if (angle <= SmolderBalance.PrimaryCone &&
                Visible(ray.origin, point) && Visible(body.corePosition, point) &&
                (angle < bestAngle - AngleTolerance ||
                 (Mathf.Abs(angle - bestAngle) <= AngleTolerance &&
                  ownerDistance < bestDistance)))
            {
                bestTarget = enemy;
                bestAngle = angle;
                bestDistance = ownerDistance;
            }
        }
        return bestTarget;
    }

    private static bool PrimaryCandidate(
        CharacterBody actor, CharacterBody enemy, TeamMask enemies, float range) =>
        enemy && enemy != actor && enemy.healthComponent && enemy.healthComponent.alive &&
        enemy.teamComponent && enemies.HasTeam(enemy.teamComponent.teamIndex) &&
        (enemy.corePosition - actor.corePosition).sqrMagnitude <= range * range;

    private static CharacterBody AimTarget(
        TeamIndex team, Ray ray, float range, float cone)
    {
        CharacterBody best = null;
        float bestScore = float.MaxValue;
        foreach (CharacterBody enemy in Enemies(team))
        {
            Vector3 toTarget = enemy.corePosition - ray.origin;
            float distance = toTarget.magnitude;
            float angle = Vector3.Angle(ray.direction, toTarget);
            // Small angle error outweighs a small distance edge.
            float score = angle * 5f +
                          distance * 0.025f;
            if (distance <= range && angle <= cone && score < bestScore &&
                Visible(ray.origin, enemy.corePosition))
            {
                best = enemy;
                bestScore = score;
            }
        }
        return best;
    }

    internal static CharacterBody Nearest(SmolderCast cast, Vector3 origin, float range)
    {
        CharacterBody best = null;
        float bestSqr = range * range;
        foreach (CharacterBody enemy in Enemies(cast.Team))
        {
            float distance = (enemy.corePosition - origin).sqrMagnitude;
            if (distance < bestSqr && Visible(origin, enemy.corePosition))
            {
                best = enemy;
                bestSqr = distance;
            }
        }
        return best;
    }

    internal static void Area(
        SmolderCast cast,
        Vector3 point,
        float radius,
        float coefficient,
        DamageSource source,
        HealthComponent exclude = null,
        bool primary = false)
    {
        float radiusSqr = radius * radius;
        // Enumerated each cast. Nothing senses or retains a roaming target.
        var hits = new List<CharacterBody>(Enemies(cast.Team));
        foreach (CharacterBody enemy in hits)
        {
            if (!enemy || enemy.healthComponent == exclude ||
                (enemy.corePosition - point).sqrMagnitude > radiusSqr ||
                !Visible(point + Vector3.up * 0.1f,
                    enemy.corePosition))
                continue;

            if (primary)
                cast.PrimaryHit(enemy.healthComponent, coefficient, enemy.corePosition,
                    0.5f);
            else if (cast.Hit(enemy.healthComponent, coefficient, enemy.corePosition,
                     source, false, 0.5f,
                     false, true) && enemy)
                enemy.AddTimedBuff(RoR2Content.Buffs.Slow50, 1.5f);
        }

        SmolderLolVfx.Play(primary
                ? "Q_AoE_Lvl2" : "W_AoE",
            point,
            Quaternion.identity,
            primary
                ? 1f
                : radius / SmolderBalance.SneezeExplosionRadius);
    }
}

public sealed class SmolderProgress : MonoBehaviour
{
    internal int Count;
}

public sealed class SmolderScorch : MonoBehaviour
{
    private SmolderCast cast;
    private HealthComponent victim;
    private float remaining, tick;

    internal static void Apply(HealthComponent target, SmolderCast source)
    {
        foreach (SmolderScorch scorch in target.GetComponents<SmolderScorch>())
            if (scorch.cast != null && scorch.cast.Actor == source.Actor)
            {
                // Refresh this caster's burn.
                scorch.cast = source;
                scorch.remaining = 3f;
                return;
            }

        SmolderScorch burn = target.gameObject.AddComponent<SmolderScorch>();
        burn.cast = source;
        burn.victim = target;
        burn.remaining = 3f;
        burn.tick = 0.5f;
        if (target.body) target.body.AddBuff(SmolderPlugin.ScorchBuff);
        if (target.body) SmolderLolVfx.Play(
            "Q_Burn", target.body.corePosition, Quaternion.identity, 1f, target.body.mainHurtBox);
    }

    private void FixedUpdate()
    {
        if (!NetworkServer.active) return;
        if (cast == null || !cast.Actor || !victim || !victim.alive)
        {
            Destroy(this);
            return;
        }

        remaining -= Time.fixedDeltaTime;
        tick -= Time.fixedDeltaTime;
        while (tick <= 0.0001f && victim && victim.alive)
        {
            tick += 0.5f;
            float damage = SmolderBalance.ScorchTick(
                victim.fullCombinedHealth,
                cast.Stacks);
            if (cast.Hit(victim, damage / Mathf.Max(0.01f, cast.Damage), victim.body.corePosition,
                DamageSource.Primary, true, 0f, true, false))
                cast.Execute(victim);
        }
        if (remaining <= 0.0001f) Destroy(this);
    }

    private void OnDestroy()
    {
        if (NetworkServer.active && victim && victim.body && SmolderPlugin.ScorchBuff)
            victim.body.RemoveBuff(SmolderPlugin.ScorchBuff);
    }
}
