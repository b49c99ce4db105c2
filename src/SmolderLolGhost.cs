/*
 * Keeps projectile ghost trails from vanishing abruptly. When the parent projectile is destroyed,
 * each child trail is unparented and stops emitting, then it is destroyed once its fade time has
 * passed.
 */
using UnityEngine;
using RoR2.Projectile;

namespace Solvavan.Smolder {
/// <summary>RoR2 owns ghost allocation/networking; LoL owns the loaded assets.</summary>
public sealed class SmolderLolGhost : MonoBehaviour
{
    private void Start()
    {
        ProjectileGhostController ghost = GetComponent<ProjectileGhostController>();
        if (ghost != null)
            ghost.ParentProjectileDestroyedEvent.AddListener(DetachTrails);
    }
    private void DetachTrails()
    {
        foreach (TrailRenderer trail in GetComponentsInChildren<TrailRenderer>()) {
            trail.transform.SetParent(null, true);
            trail.emitting = false;
            // The extra 0.1 s past trail.time lets the last emitted segments finish fading before
            // the object is removed.
            UnityEngine.Object.Destroy(trail.gameObject, trail.time + .1f);
        }
    }
}

}
