/*
 * A server-driven projectile whose behaviour depends on Kind. Initialize supplies the cast
 * context, an aim target and one health component that must never be struck. FixedUpdate ages the
 * projectile and scales the sneeze ghost on every instance, then runs movement only on the server.
 * It moves to one of MovePrimary, MoveSneeze or MoveWave, or to a shared straight-flight path with
 * homing and sphere sweeps, and each path ends in TryHit or a wall impact. The touched set is
 * shared by all these paths, so a projectile damages each health component at most once. Primary
 * impacts chain into Fragment projectiles through SpawnFragments.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace Solvavan.Smolder {
public sealed class SmolderProjectile : MonoBehaviour {
    public SmolderProjectileKind Kind;
    /// <summary>
    /// Health components already struck or deliberately excluded. TryHit adds to the set as its
    /// last check, so a duplicate is rejected there. SpawnFragments and MoveWave skip members of
    /// the set.
    /// </summary>
    readonly HashSet<HealthComponent> touched = new HashSet<HealthComponent>();
    /// <summary>
    /// Holds the sneeze's horizontal and vertical speeds. It is seeded lazily on the first
    /// MoveSneeze tick from the launch direction's vertical component.
    /// </summary>
    readonly SmolderSneezeMotion sneezeMotion = new SmolderSneezeMotion();
    SmolderCast cast; CharacterBody target; float age; bool healed;
    ProjectileController controller; Vector3 sneezeHeading;
    /// <summary>
    /// Value of age before which no further ground-touch effect plays, which limits that effect to
    /// one every .18 s.
    /// </summary>
    bool sneezeInitialized; float nextGroundFx;

    /// <summary>
    /// Must run before the first server FixedUpdate, otherwise cast is null and the projectile
    /// destroys itself at once. The ignored victim is seeded into touched so that a fragment never
    /// re-hits the enemy that spawned it.
    /// </summary>
    internal void Initialize(SmolderCast context, CharacterBody aimTarget, HealthComponent ignore) {
        cast = context; target = aimTarget; if (ignore != null) touched.Add(ignore);
    }

    void Start() {
        controller = GetComponent<ProjectileController>();
        // Start is not gated on the server, so the owner's flight-shot animation plays wherever
        // the projectile is created.
        if (Kind == SmolderProjectileKind.FlightBolt && controller != null && controller.owner != null)
            SmolderModelAccess.AnimationFor(controller.owner.GetComponent<CharacterBody>())?.OnFlightShot();
    }

    void FixedUpdate() {
        age += Time.fixedDeltaTime;
        // Ghost scaling runs before the server check so that clients also see the sneeze grow with
        // age.
        if (Kind == SmolderProjectileKind.Sneeze && controller != null && controller.ghost != null) {
            controller.ghost.transform.localScale = Vector3.one * SmolderBalance.SneezeVisualScale(age);
        }
        if (!NetworkServer.active) return;
        // The projectile cannot outlive its cast or caster, because every damage path reads cast.
        if (cast == null || cast.Actor == null) { NetworkServer.Destroy(gameObject); return; }
        if (Kind == SmolderProjectileKind.MotherWave) { MoveWave(); return; }
        if (Kind == SmolderProjectileKind.Primary && (target == null || target.healthComponent == null || !target.healthComponent.alive)) {
            NetworkServer.Destroy(gameObject); return;
        }
        // Lifetime is .65 s for a fragment, SneezeLifetime for a sneeze and 2 s for the rest.
        // MotherWave has already returned and uses its own 3 s limit.
        float limit = Kind == SmolderProjectileKind.Fragment ? .65f : Kind == SmolderProjectileKind.Sneeze ? SmolderBalance.SneezeLifetime : 2f;
        if (age > limit) {
            if (Kind == SmolderProjectileKind.Fragment)
                SmolderLolVfx.Play("Q_Lvl3_Bounce_Tar", transform.position, transform.rotation);
            NetworkServer.Destroy(gameObject);
            return;
        }
        if (Kind == SmolderProjectileKind.Primary) {
            MovePrimary();
            return;
        }
        if (Kind == SmolderProjectileKind.Sneeze) {
            MoveSneeze();
            return;
        }
        // Homing for the kinds that reach this point turns forward by at most rate × dt radians
        // per tick. For example, at 5 rad/s and a dt of .02 the turn is .1 rad.
        if (target != null && target.healthComponent != null && target.healthComponent.alive && Kind != SmolderProjectileKind.Sneeze) {
            Vector3 aim = target.corePosition - transform.position;
            const float primaryTurnRadiansPerSecond = 20f;
            const float homingTurnRadiansPerSecond = 5f;
            Vector3 desired = Vector3.RotateTowards(transform.forward, aim.normalized,
                (Kind == SmolderProjectileKind.Primary ? primaryTurnRadiansPerSecond : homingTurnRadiansPerSecond)
                * Time.fixedDeltaTime, 0f);
            transform.rotation = Util.QuaternionSafeLookRotation(desired);
        }
        // Straight flight covers 55 units per second, which is 1.1 units per tick at a dt of .02.
        // It is swept with a sphere of radius .35.
        const float speed = 55f;
        const float sweep = .35f;
        Vector3 from = transform.position;
        float distance = speed * Time.fixedDeltaTime;
        // The world cast shortens the step to the wall, so the entity sweep below cannot reach
        // targets behind it.
        bool hitWall = Physics.SphereCast(from, sweep, transform.forward, out RaycastHit wall,
                distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        if (hitWall)
            distance = Mathf.Max(0f, wall.distance);
        RaycastHit[] hits = Physics.SphereCastAll(from, sweep, transform.forward,
            distance, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
        // Sorting by distance makes the nearest entity along the path the one that consumes the
        // projectile.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        // Colliders already inside the sphere at the start point are tried first. TryHit returns
        // true only after destroying the projectile, so the tick stops there.
        foreach (Collider c in Physics.OverlapSphere(from, sweep, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            if (TryHit(c, from)) return;
        foreach (RaycastHit h in hits) if (TryHit(h.collider, from + transform.forward * h.distance)) return;
        // The projectile advances only when no hit consumed it, and it stops at the wall distance
        // if one was found.
        transform.position = from + transform.forward * distance;
        if (hitWall) {
            if (Kind == SmolderProjectileKind.Primary && SmolderBalance.PrimaryTier(cast.Stacks) >= 1)
                SmolderCombat.Area(cast, transform.position, 4f, SmolderBalance.Primary(cast.Stacks), DamageSource.Primary, null, true);
            // On reaching a wall, the projectile plays a kind-specific effect and is destroyed.
            SmolderLolVfx.Play(Kind == SmolderProjectileKind.Sneeze ? "W_AoE"
                : Kind == SmolderProjectileKind.Fragment ? "Q_Lvl3_Bounce_Tar" : "Q_tar",
                transform.position, transform.rotation);
            NetworkServer.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Flies straight at the target's main hurt box, or at its core position when there is none,
    /// with no wall collision. It arrives once within one step plus .35, which is 1.45 units at a
    /// dt of .02. It then snaps to the target and strikes only if the target is alive and on an
    /// enemy team. The projectile is destroyed either way.
    /// </summary>
    void MovePrimary() {
        Vector3 destination = target.mainHurtBox != null
            ? target.mainHurtBox.transform.position : target.corePosition;
        Vector3 toTarget = destination - transform.position;
        float remaining = toTarget.magnitude;
        if (remaining > .001f) transform.rotation = Util.QuaternionSafeLookRotation(toTarget);
        const float speed = 55f;
        float step = speed * Time.fixedDeltaTime;
        if (remaining > step + .35f) {
            transform.position += (toTarget / remaining) * step;
            return;
        }

        transform.position = destination;
        HealthComponent health = target.healthComponent;
        if (health != null && health.alive && target.teamComponent != null &&
            TeamMask.GetEnemyTeams(cast.Team).HasTeam(target.teamComponent.teamIndex)) {
            // The victim is added before PrimaryImpact so that SpawnFragments will not aim a
            // fragment back at it.
            touched.Add(health);
            PrimaryImpact(health, destination);
            SmolderLolVfx.Play("Q_tar", destination, transform.rotation);
        }
        NetworkServer.Destroy(gameObject);
    }

    /// <summary>
    /// Applies the single-target hit, then the tier-1 area damage with the victim passed in, then
    /// the fragment burst from the same point.
    /// </summary>
    void PrimaryImpact(HealthComponent health, Vector3 point) {
        cast.PrimaryHit(health, SmolderBalance.Primary(cast.Stacks), point);
        if (SmolderBalance.PrimaryTier(cast.Stacks) >= 1)
            SmolderCombat.Area(cast, point, 4f, SmolderBalance.Primary(cast.Stacks),
                DamageSource.Primary, health, true);
        SpawnFragments(point, health);
    }

    void MoveSneeze() {
        // On the first tick the launch direction is split. Its vertical part seeds sneezeMotion,
        // and its horizontal part becomes the fixed heading flattened onto the ground plane.
        if (!sneezeInitialized) {
            sneezeInitialized = true;
            Vector3 launchDirection = transform.forward.normalized;
            sneezeMotion.Initialize(launchDirection.y);
            sneezeHeading = Vector3.ProjectOnPlane(launchDirection, Vector3.up).normalized;
        }
        float simulationStep = Time.fixedDeltaTime;
        float damageRadius = SmolderBalance.SneezeRadius(age);
        float currentGroundRadius = SmolderBalance.SneezeGroundRadius(age);
        Vector3 core = transform.position;
        // Probes down from .1 above the core. Contact requires a surface SneezeCanBounce accepts
        // and a height above the hit point, measured along the normal, of no more than the ground
        // radius plus .06.
        Ray groundCheck = new Ray(core + Vector3.up * .1f, Vector3.down);
        float searchDistance = SmolderBalance.SneezeFloorHeight(currentGroundRadius, .65f) + .45f;
        bool touchingGround = Physics.Raycast(groundCheck, out RaycastHit initialGround,
            searchDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
            && SmolderBalance.SneezeCanBounce(initialGround.normal.y)
            && (core.y - initialGround.point.y) * initialGround.normal.y
            <= currentGroundRadius + .06f;
        // Motion is treated as grounded only while the sneeze is not rising faster than .1.
        sneezeMotion.Step(touchingGround && sneezeMotion.VerticalSpeed <= .1f, simulationStep);
        Vector3 normal = touchingGround ? initialGround.normal : Vector3.up;
        bool continuousContact = touchingGround && sneezeMotion.VerticalSpeed <= 0f;
        // When grounded and not moving upward, the core is snapped to floor height and bounced
        // before any travel happens this tick.
        if (continuousContact) {
            core.y = initialGround.point.y
                + SmolderBalance.SneezeFloorHeight(currentGroundRadius, initialGround.normal.y);
            BounceSneeze(initialGround);
        }

        float remaining = simulationStep;
        // Runs up to four sub-steps that consume the tick's time. A surface hit uses up distance /
        // travelRate seconds. For example, a rate of 10 with .02 s left allows .2 units; a hit at
        // .05 leaves .015 s.
        for (int iteration = 0; iteration < 4 && remaining > .0001f; iteration++) {
            Vector3 surfaceForward = sneezeHeading;
            // While in contact, the heading gains the rise of the slope so that travel follows the
            // surface.
            if (continuousContact) {
                surfaceForward.y = SmolderBalance.SneezeSlopeRise(
                    normal.x, normal.y, normal.z, surfaceForward.x, surfaceForward.z);
            }
            Vector3 travel = surfaceForward * sneezeMotion.HorizontalSpeed
                + Vector3.up * sneezeMotion.VerticalSpeed;
            float travelRate = travel.magnitude;
            // At near-zero speed, damage is applied only in place and the tick ends.
            if (travelRate < .001f) {
                SweepSneezeDamage(core, Vector3.forward, 0f, damageRadius);
                break;
            }
            Vector3 direction = travel / travelRate;
            transform.rotation = Util.QuaternionSafeLookRotation(direction);
            float distance = travelRate * remaining;
            bool hitSurface = Physics.SphereCast(core, currentGroundRadius,
                direction, out RaycastHit surface, distance, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore);
            if (hitSurface)
                distance = Mathf.Max(0f, surface.distance);
            // Damage is swept over the clipped distance before moving, so enemies behind a surface
            // are not reached.
            SweepSneezeDamage(core, direction, distance, damageRadius);
            core += direction * distance;
            if (!hitSurface) break;
            // A surface SneezeCanBounce rejects ends the sneeze at the contact point with its
            // impact effect.
            if (!SmolderBalance.SneezeCanBounce(surface.normal.y)) {
                transform.position = core;
                SmolderLolVfx.Play("W_AoE", core, transform.rotation);
                NetworkServer.Destroy(gameObject);
                return;
            }
            remaining -= distance / travelRate;
            // Nudging the core .03 off the surface keeps the next sub-step's cast from starting
            // inside it.
            core += surface.normal * .03f;
            // The sneeze bounces only on a new contact, so sliding along the ground does not
            // bounce it again on each sub-step.
            if (!continuousContact) BounceSneeze(surface);
            continuousContact = true;
            normal = surface.normal;
        }
        transform.position = core;
    }

    /// <summary>
    /// Checks overlap at the origin, then sweeps to the nearest point first. For a sneeze, TryHit
    /// always returns false, so the sneeze passes through and keeps damaging new enemies, while
    /// touched stops repeats.
    /// </summary>
    void SweepSneezeDamage(Vector3 origin, Vector3 direction, float distance, float radius) {
        foreach (Collider c in Physics.OverlapSphere(origin, radius,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            TryHit(c, origin);
        if (distance <= 0f) return;
        RaycastHit[] hits = Physics.SphereCastAll(origin, radius, direction, distance,
            LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits) TryHit(hit.collider, origin + direction * hit.distance);
    }

    void BounceSneeze(RaycastHit ground) {
        sneezeMotion.Bounce();
        if (age >= nextGroundFx) {
            nextGroundFx = age + .18f;
            SmolderLolVfx.Play("W_GroundTouch", ground.point,
                Quaternion.FromToRotation(Vector3.up, ground.normal));
        }
    }

    /// <summary>
    /// Returns true only when the projectile was consumed and destroyed. A Primary accepts only its
    /// own target's health component.
    /// </summary>
    bool TryHit(Collider collider, Vector3 point) {
        HurtBox box = collider.GetComponent<HurtBox>();
        HealthComponent health = box != null ? box.healthComponent : null;
        if (Kind == SmolderProjectileKind.Primary && (target == null || health != target.healthComponent)) return false;
        // touched.Add is the last condition, so only a living enemy-team victim is recorded, and a
        // second hit on the same victim fails here.
        if (health == null || !health.alive || health.body == null || health.body.teamComponent == null ||
            health.body.teamComponent.teamIndex == cast.Team ||
            !TeamMask.GetEnemyTeams(cast.Team).HasTeam(health.body.teamComponent.teamIndex) || !touched.Add(health))
            return false;
        switch (Kind) {
            case SmolderProjectileKind.Primary: PrimaryImpact(health, point); break;
            // A fragment deals 40% of the Primary damage.
            case SmolderProjectileKind.Fragment: cast.PrimaryHit(health, SmolderBalance.Primary(cast.Stacks) * .4f, point, .5f); break;
            case SmolderProjectileKind.FlightBolt: cast.Hit(health, SmolderBalance.FlightBolt, point, DamageSource.Utility, false, .5f, false, true); break;
            // The slow and the explosion happen only when Hit reports success. Returning false
            // lets the sneeze keep travelling.
            case SmolderProjectileKind.Sneeze:
                if (cast.Hit(health, SmolderBalance.Sneeze(cast.Stacks), point, DamageSource.Secondary)) {
                    if (health.body != null) health.body.AddTimedBuff(RoR2Content.Buffs.Slow50, 1.5f);
                    SmolderCombat.Area(cast, point, SmolderBalance.SneezeExplosionRadius, SmolderBalance.SneezeExplosion(cast.Stacks), DamageSource.Secondary, null, false);
                }
                return false;
        }
        SmolderLolVfx.Play(Kind == SmolderProjectileKind.FlightBolt ? "E_tar"
            : Kind == SmolderProjectileKind.Fragment ? "Q_Lvl3_Bounce_Tar" : "Q_tar",
            point, transform.rotation);
        NetworkServer.Destroy(gameObject);
        return true;
    }

    /// <summary>
    /// Candidates must be untouched, within 20 units (400 is 20²), at least .15 along the
    /// projectile's heading by dot product and visible from the point. The nearest candidates are
    /// used first. Fragments beyond the number of candidates fly untargeted, spread evenly from
    /// -25° to 25° around the vertical axis. For example, three fragments with no targets fly at
    /// -25°, 0° and 25°. Each fragment spawns .6 units ahead and ignores the original victim.
    /// </summary>
    void SpawnFragments(Vector3 point, HealthComponent originalVictim) {
        int count = SmolderBalance.Fragments(cast.Stacks);
        if (count == 0) return;
        var targets = new List<CharacterBody>();
        foreach (CharacterBody b in SmolderCombat.Enemies(cast.Team)) {
            Vector3 offset = b.corePosition - point;
            if (touched.Contains(b.healthComponent) || offset.sqrMagnitude > 400f ||
                Vector3.Dot(offset.normalized, transform.forward) < .15f ||
                !SmolderCombat.Visible(point, b.corePosition)) continue;
            targets.Add(b);
        }
        targets.Sort((a, b) => {
            Vector3 da = a.corePosition - point, db = b.corePosition - point;
            return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
        });
        for (int i = 0; i < count; i++) {
            CharacterBody target = i < targets.Count ? targets[i] : null;
            Vector3 direction = target != null ? (target.corePosition - point).normalized
                : Quaternion.AngleAxis(Mathf.Lerp(-25, 25, count == 1 ? .5f : (float)i / (count - 1)), Vector3.up) * transform.forward;
            SmolderProjectiles.Fire(SmolderProjectileKind.Fragment, cast, point + direction * .6f,
                direction, target, originalVictim);
        }
    }

    void MoveWave() {
        // The wave moves 40 units per second, which is .8 units per tick at a dt of .02. The new
        // point is set to 1.5 above the ground found by a 70-unit downward ray cast from 30 units
        // above it.
        if (age > 3f) { NetworkServer.Destroy(gameObject); return; }
        Vector3 from = transform.position;
        Vector3 to = from + transform.forward * (40f * Time.fixedDeltaTime);
        if (Physics.Raycast(to + Vector3.up * 30f, Vector3.down, out RaycastHit ground, 70f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            to.y = ground.point.y + 1.5f;
        Vector3 center = (from + to) * .5f;
        // The box half-length is half a step plus 1.5, which is 1.9 at a dt of .02, so boxes on
        // consecutive ticks overlap and no enemy slips between them.
        float halfLength = 1.5f + 20f * Time.fixedDeltaTime;
        // Iterates a snapshot of the enemy list. Each enemy is struck once, with damage set by its
        // lateral offset and an added 2 s Slow80 inside the center band.
        foreach (CharacterBody body in new List<CharacterBody>(SmolderCombat.Enemies(cast.Team))) {
            if (body == null || touched.Contains(body.healthComponent)) continue;
            Vector3 offset = body.corePosition - center;
            float right = Vector3.Dot(offset, transform.right), forward = Vector3.Dot(offset, transform.forward);
            if (Mathf.Abs(forward) > halfLength || !SmolderBalance.InWave(right, offset.y)) continue;
            touched.Add(body.healthComponent);
            if (cast.Hit(body.healthComponent, SmolderBalance.WaveDamage(right), body.corePosition, DamageSource.Special) && body != null) {
                if (Mathf.Abs(right) <= SmolderBalance.WaveCenterHalfWidth) body.AddTimedBuff(RoR2Content.Buffs.Slow80, 2f);
                SmolderLolVfx.Play("R_tar", body.corePosition, transform.rotation);
            }
        }
        // The caster is healed by 20% once per wave, the first time its core falls inside the same
        // box.
        if (!healed && cast.Actor.healthComponent != null && cast.Actor.healthComponent.alive) {
            Vector3 offset = cast.Actor.corePosition - center;
            if (Mathf.Abs(Vector3.Dot(offset, transform.forward)) <= halfLength &&
                SmolderBalance.InWave(Vector3.Dot(offset, transform.right), offset.y)) {
                healed = true;
                cast.Actor.healthComponent.HealFraction(.2f, default);
                SmolderLolVfx.Play("R_Heal", cast.Actor.footPosition, Quaternion.identity);
            }
        }
        transform.position = to;
    }
}
}
