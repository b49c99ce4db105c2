/*
 * Snaps its object onto world geometry every frame by casting down from 10 units above to 30 units
 * below the current position. It places the object 0.04 units above the hit point, and if nothing
 * is hit the object stays where it is.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace Solvavan.Smolder {
/// <summary>Ground contact projection for fallout and explosions.</summary>
public sealed class SmolderVfxGround : MonoBehaviour
{
    private void Start()
    {
        ProjectToGround();
    }

    private void LateUpdate()
    {
        // Follow enemies and changing terrain.
        ProjectToGround();
    }

    private void ProjectToGround()
    {
        RaycastHit hit;
        Vector3 origin = transform.position + Vector3.up * 10f;
        if (Physics.Raycast(origin, Vector3.down, out hit, 40f,
                RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
            transform.position = hit.point + Vector3.up * .04f;
        }
    }
}

}
