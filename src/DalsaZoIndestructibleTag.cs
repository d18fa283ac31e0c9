/*
 * Marker component; its presence on an object or unit makes DalsaZoProtection treat it as
 * protected.
 */
using UnityEngine;

namespace QuateLor
{
    public class DalsaZoIndestructibleTag : MonoBehaviour { }
}
