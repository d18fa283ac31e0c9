/*
 * Keeps units recognised as DalsaZo from dying or being removed, by patching game methods with
 * Harmony. DalsaZoProtection decides which units are protected, and each patch prefix asks it.
 * Most prefixes return false for a protected unit, which makes Harmony skip the original game
 * method. That blocks damage, death, death actions, team removal, placement removal and
 * DestroyUnit for that unit. The invulnerability patch instead forces its argument to true.
 */
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace QuateLor
{
    /// <summary>
    /// A unit is protected if it or any child, active or not, carries the tag. It is also protected
    /// if its blueprint entity name is exactly "DalsaZo".
    /// </summary>
    internal static class DalsaZoProtection
    {
        /// <summary>
        /// The tag is checked first, then the blueprint name. The name comparison is ordinal and
        /// case-sensitive, so "dalsazo" does not match.
        /// </summary>
        public static bool IsDalsaZo(Unit unit)
        {
            if (unit == null)
                return false;

            DalsaZoIndestructibleTag tag = unit.GetComponentInChildren<DalsaZoIndestructibleTag>(true);
            if (tag != null)
                return true;

            if (unit.unitBlueprint != null &&
                unit.unitBlueprint.Entity != null &&
                unit.unitBlueprint.Entity.Name == "DalsaZo")
            {
                return true;
            }

            return false;
        }

        public static bool IsDalsaZo(HealthHandler handler)
        {
            if (handler == null)
                return false;

            // Reads the handler's field named unit by reflection. If that yields null, the method
            // falls back to the nearest Unit found by GetComponentInParent.
            Unit unit = Traverse.Create(handler).Field("unit").GetValue<Unit>();
            if (unit == null)
                unit = handler.GetComponentInParent<Unit>();

            return IsDalsaZo(unit);
        }

        /// <summary>
        /// Null targets, and objects that are neither a GameObject nor a Component, are never
        /// protected. Otherwise the tag or a DalsaZo unit anywhere above or below the target
        /// protects it.
        /// </summary>
        public static bool IsProtectedObject(Object target)
        {
            if (target == null)
                return false;

            GameObject gameObject = target as GameObject;
            Component component = target as Component;
            if (component != null)
            {
                gameObject = component.gameObject;
            }

            if (gameObject == null)
                return false;

            // Walks from the target up to the root and checks each transform for the tag.
            Transform current = gameObject.transform;
            while (current != null)
            {
                if (current.GetComponent<DalsaZoIndestructibleTag>() != null)
                    return true;
                current = current.parent;
            }

            // Then checks every descendant, inactive ones included.
            DalsaZoIndestructibleTag childTag = gameObject.GetComponentInChildren<DalsaZoIndestructibleTag>(true);
            if (childTag != null)
                return true;

            Unit unit = gameObject.GetComponentInParent<Unit>();
            if (IsDalsaZo(unit))
                return true;

            // Checks every Unit below the target, inactive ones included, because a protected unit
            // nested inside the target also protects the target.
            Unit[] childUnits = gameObject.GetComponentsInChildren<Unit>(true);
            foreach (Unit childUnit in childUnits)
            {
                if (IsDalsaZo(childUnit))
                    return true;
            }

            return false;
        }
    }

    [HarmonyPatch]
    internal static class DalsaZoHealthHandlerPatch
    {
        /// <summary>
        /// Yields every declared overload named Die or TakeDamage, so one prefix covers all of
        /// them. The prefix takes only __instance, which Harmony supplies whatever the method's
        /// signature.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var method in AccessTools.GetDeclaredMethods(typeof(HealthHandler)))
            {
                if (method.Name == "Die" || method.Name == "TakeDamage")
                {
                    yield return method;
                }
            }
        }

        static bool Prefix(HealthHandler __instance)
        {
            return !DalsaZoProtection.IsDalsaZo(__instance);
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "SetInvulnerable", new[] { typeof(bool) })]
    internal static class DalsaZoInvulnerabilityPatch
    {
        // The parameter must be named invulnerable to bind to the original argument by name.
        // Because it is passed by ref, a call made with false still sets the unit invulnerable.
        static void Prefix(HealthHandler __instance, ref bool invulnerable)
        {
            if (DalsaZoProtection.IsDalsaZo(__instance))
            {
                invulnerable = true;
            }
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.GameMode.BaseGameMode), "OnUnitDied", new[] { typeof(Unit) })]
    internal static class DalsaZoOnUnitDiedPatch
    {
        // The parameter named unit binds by name to the original's argument. Returning false keeps
        // the game mode from processing this unit's death.
        static bool Prefix(Unit unit)
        {
            return !DalsaZoProtection.IsDalsaZo(unit);
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.GameMode.BaseGameMode), "OnUnitRemoved", new[] { typeof(Unit), typeof(Team) })]
    internal static class DalsaZoOnUnitRemovedPatch
    {
        static bool Prefix(Unit unit)
        {
            return !DalsaZoProtection.IsDalsaZo(unit);
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.UnitPlacement.UnitPlacementBrush), "RemoveUnitInternal")]
    internal static class DalsaZoRemoveUnitPatch
    {
        static bool Prefix(Unit unit)
        {
            return !DalsaZoProtection.IsDalsaZo(unit);
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.AI.Systems.TeamSystem), "RemoveEntity", new[] { typeof(Unity.Entities.Entity), typeof(Team), typeof(Unit) })]
    internal static class DalsaZoTeamRemovePatch
    {
        static bool Prefix(Unit unit)
        {
            return !DalsaZoProtection.IsDalsaZo(unit);
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), "SetIsDead")]
    internal static class DalsaZoUnitAPISetDeadPatch
    {
        /// <summary>
        /// Reads the private m_unit field inside a try block, and any exception leaves unit null.
        /// If no unit is found either way, IsDalsaZo returns false and the original method runs.
        /// </summary>
        static bool Prefix(Landfall.TABS.AI.UnitAPI __instance)
        {
            Unit unit = null;
            try
            {
                unit = Traverse.Create(__instance).Field("m_unit").GetValue<Unit>();
            }
            catch
            {
            }

            if (unit == null)
            {
                unit = __instance.GetComponentInParent<Unit>();
            }

            return !DalsaZoProtection.IsDalsaZo(unit);
        }
    }

    /// <summary>
    /// Priority.First runs this prefix before lower-priority prefixes that other patches place on
    /// DestroyUnit.
    /// </summary>
    [HarmonyPatch]
    [HarmonyPriority(Priority.First)]
    internal static class DalsaZoUnitDestroyUnitPatch
    {
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var method in AccessTools.GetDeclaredMethods(typeof(Landfall.TABS.Unit)))
            {
                if (method.Name == "DestroyUnit")
                    yield return method;
            }
        }

        static bool Prefix(Unit __instance)
        {
            return !DalsaZoProtection.IsDalsaZo(__instance);
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.AI.Systems.TeamSystem), "TriggerUnitDeathAction")]
    [HarmonyPriority(Priority.First)]
    internal static class DalsaZoTeamDeathActionPatch
    {
        static bool Prefix(Unit unit)
        {
            return !DalsaZoProtection.IsDalsaZo(unit);
        }
    }
}
