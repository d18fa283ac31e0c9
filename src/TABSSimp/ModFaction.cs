using System;
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QuateLor.TABSSimp
{
    public class ModFaction
    {
        public Faction internalObject;

        public ModFaction(Faction faction)
        {
            internalObject = faction;
        }

        public Sprite Icon
        {
            get { return internalObject.icon; }
            set { internalObject.icon = value; }
        }

        /// <summary>
        /// Takes an HTML colour string such as "#D8422F".
        /// </summary>
        public void Color(string hex, float glow)
        {
            UnityEngine.Color color;
            if (ColorUtility.TryParseHtmlString(hex, out color))
                internalObject.color = color;
            else
                Debug.LogError("[TABSSimp] Invalid faction colour: " + hex);

            internalObject.glow = glow;
        }

        /// <summary>
        /// Copied from the game's default unit, so the new unit starts with a stock UnitBase.
        /// </summary>
        public ModUnit NewUnit(string name)
        {
            UnitBlueprint unit = Object.Instantiate(ContentDatabase.DefaultUnit);
            unit.name = name;
            unit.Entity.Name = name;
            unit.Entity.GUID = Guid.NewGuid();

            internalObject.Units.Add(unit);
            ContentDatabase.AddUnit(unit);
            return new ModUnit(unit);
        }
    }
}
