/*
 * Kind of clothing piece, with two values: Static or Skinned.
 */
using HarmonyLib;
using System.Reflection.Emit;
using UnityEngine;

namespace QuateLor.TABSSimp
{
    public enum ClothingType
    {
        Static,
        Skinned
    }
}
