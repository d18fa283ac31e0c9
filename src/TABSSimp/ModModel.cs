using UnityEngine;

namespace QuateLor.TABSSimp
{
    public class ModModel
    {
        public GameObject internalObject;

        public ModModel(GameObject model)
        {
            internalObject = model;
        }
    }
}
