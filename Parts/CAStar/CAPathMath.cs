/*
 * Tells whether two world positions fall in the same grid cell by flooring their x and z.
 */
using UnityEngine;

namespace CAStar {
    public class CAPathMath
    {
        public static bool CompareGrid(Vector3 _from, Vector3 _to)
        {
            return Mathf.Floor(_from.x) == Mathf.Floor(_to.x) && Mathf.Floor(_from.z) == Mathf.Floor(_to.z);
        }
    }
}
