/*
 * Runs the death check, then the HUD role check, as nested coroutines sharing one master and
 * origin.
 */
using RoR2;
using System.Collections;
using UnityEngine;
namespace EvsaVel.Stage3Preview
{
    public static class DraratixCharacterFinalQA
    {
        public static IEnumerator Run(CharacterMaster master, Vector3 origin)
        {
            yield return DraratixDeathQA.Run(master, origin);
            yield return DraratixHUDRoleQA.Run(master, origin);
        }
    }
}
