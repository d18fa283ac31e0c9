using UnityEngine;

namespace QuateLor.TABSSimp
{
    public class ModBase
    {
        public GameObject internalObject;

        public ModBase(GameObject unitBase)
        {
            internalObject = unitBase;
        }
    }
}
