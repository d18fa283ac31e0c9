/*
 * Projectile kind, with three values: Regular, Physical or Other.
 */
using UnityEngine;

namespace QuateLor.TABSSimp
{
    public enum ProjectileType
    {
        Regular,
        Physical,
        Other
    }
}
