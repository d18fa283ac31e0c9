using Landfall.TABS;
using UnityEngine;

namespace QuateLor.TABSSimp
{
    public class ModUnit
    {
        public UnitBlueprint internalObject;

        public ModUnit(UnitBlueprint blueprint)
        {
            internalObject = blueprint;
        }

        public float Health
        {
            get { return internalObject.health; }
            set { internalObject.health = value; }
        }

        public int Cost
        {
            get { return internalObject.cost; }
            set { internalObject.cost = value; }
        }

        public Sprite Icon
        {
            get { return internalObject.icon; }
            set { internalObject.icon = value; }
        }

        public float Size
        {
            get { return internalObject.sizeMultiplier; }
            set { internalObject.sizeMultiplier = value; }
        }

        public float Mass
        {
            get { return internalObject.massMultiplier; }
            set { internalObject.massMultiplier = value; }
        }

        /// <summary>
        /// Setting it makes the given object the blueprint's UnitBase.
        /// </summary>
        public ModBase Base
        {
            get { return new ModBase(internalObject.UnitBase); }
            set { internalObject.UnitBase = value.internalObject; }
        }
    }
}
