/*
 * Declares five projectile kinds as an enum whose values run from zero in declaration order.
 */
using RoR2;
using RoR2.Projectile;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace Solvavan.Smolder
{
    public enum SmolderProjectileKind
    {
        Primary,
        Fragment,
        Sneeze,
        FlightBolt,
        MotherWave,
    }
}
