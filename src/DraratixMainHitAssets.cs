/*
 * Loads the hit-effect nodes from one binary file and checks the first six against fixed kinds,
 * lifetimes, textures, a mesh link and an emitter count. If any check fails, an
 * InvalidDataException is thrown.
 */
using System;
using System.IO;
using UnityEngine;
using AddressableShader=UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<UnityEngine.Shader>;
using RoR2;

namespace EvsaVel.Stage3Preview
{
    /// <summary>Typed hit payload from source 0x1587139A_1004.</summary>
    public static class DraratixMainHitAssets
    {
        public static DraratixMainSourceCurves.Node[] Nodes;
        public const int CurveKeys=132,Instances=14;
        public const float Duration=0.5f;
        public static bool IsMain(uint key){return DraratixWeaponEffectLinks.MainHit(key);}

        public static void Load()
        {
            if(Nodes!=null)return;
            DraratixCombatAssets.Load();
            var nodes=DraratixMainSourceCurves.Read("0x1587139A_1004.bin",6,CurveKeys,false);
            // These are parallel expectation tables indexed by node. Node 4's texture is never
            // compared, so its 0 entry is not used.
            int[] kinds={3,3,1,1,9,1};float[] lives={8,10,8,10,1,30};uint[] textures={0xa129a58c,0xa129a58c,0x6af9b19f,0x6af9b19f,0,0x09bb46f6};
            for(int i=0;i<6;i++)
            {
                if(nodes[i].kind!=kinds[i]||nodes[i].life!=lives[i]||(i!=4&&nodes[i].texture!=textures[i]))throw new InvalidDataException("Main hit typed source fields");
                // Nodes 0 and 1 must both reference the same mesh key, and that mesh must already
                // be loaded by DraratixCombatAssets.
                if(i<2){if(nodes[i].mesh!=0xa6446195||!DraratixCombatAssets.Meshes.ContainsKey(nodes[i].mesh))throw new InvalidDataException("Main hit mesh link");}
            }
            if(nodes[4].count!=10)throw new InvalidDataException("Main hit emitter count");
            // Nodes is assigned only after every check passes, so a failed load leaves it null and
            // the next call tries again.
            Nodes=nodes;
        }
    }
}
