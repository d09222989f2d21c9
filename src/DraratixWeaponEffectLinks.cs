/*
 * Classifies weapon shot ids and supplies shared assets and curve helpers for missile effects. The
 * link class answers membership in two fixed id lists. The assets class loads, once, five curve
 * node sets, a unit quad and a material per listed texture into static fields. Its helpers turn a
 * node and a percent of its life into local position, rotation, clamped color, per-renderer tint
 * and atlas cell, and Visual maps a shot id to a visual id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace EvsaVel.Stage3Preview
{
    public static class DraratixWeaponEffectLinks
    {
        static readonly uint[] muzzles =
        {
            1354032427U,2230704884U,1659925301U,2416321795U,152007865U,3287332628U,3023501728U,2977477062U,4195450143U,
            3199894535U,1618462335U,397510859U,4092783202U,1756820969U,777011904U,3065072874U,759146522U,678551676U,
            3170355766U,666097085U,2394478961U,800595280U,1698270745U,4231061411U,3712895846U,1145510620U,4227408527U,
            637442956U,3076068218U,1526326958U,1794882520U,1662528677U,4055868499U,4185823173U
        };
        static readonly uint[] closeMuzzles = { 713212818U, 1293382726U, 1701235448U, 940644746U, 3256755433U, 3071822117U, 3498966769U, 2674522011U };
        /// <summary>
        /// Both lookups are linear scans of small arrays, so an id absent from both lists is
        /// neither kind.
        /// </summary>
        public static bool MainMuzzle(uint shot) { return Array.IndexOf(muzzles, shot) >= 0; }
        public static bool CloseMuzzle(uint shot) { return Array.IndexOf(closeMuzzles, shot) >= 0; }
        /// <summary>
        /// A hit counts as main for ids in either the main or the close muzzle list.
        /// </summary>
        public static bool MainHit(uint shot) { return MainMuzzle(shot) || CloseMuzzle(shot); }
    }
    public static class DraratixMissileEffectAssets
    {
        /// <summary>
        /// Curve node sets filled by Load; Launch being non-null is what marks Load as done.
        /// </summary>
        public static DraratixMainSourceCurves.Node[] Launch, Flight, Hit, TrailA, TrailB;
        public static readonly Dictionary<uint, Material> Materials = new Dictionary<uint, Material>();
        public static Mesh Quad;
        public static void Load()
        {
            // Later calls return at once, so the materials dictionary is filled only on the first
            // call.
            if (Launch != null) return;
            DraratixCombatAssets.Load();
            Launch = DraratixMainSourceCurves.Read("0x1587139A_1090.bin", 3, 59, false);
            Flight = DraratixMainSourceCurves.Read("0x59C6F00B_7.bin", 4, 72, false);
            Hit = DraratixMainSourceCurves.Read("0x1587139A_1007.bin", 6, 126, false);
            TrailA = DraratixMainSourceCurves.Read("0x1587139A_842.bin", 2, 36, false);
            TrailB = DraratixMainSourceCurves.Read("0x1587139A_1076.bin", 2, 36, false);
            // The load throws unless each set has the expected texture, mesh, count and kind links
            // at the checked indices.
            if (Launch[0].texture != 1794748831U || Launch[1].count != 5 || Launch[2].texture != 995835875U || Hit[2].texture != 4204361643U || Hit[4].texture != 1378548269U || Hit[5].texture != 1698697293U || TrailA[1].kind != 5 || TrailB[1].kind != 5 || Flight[1].mesh != 3422290885U) throw new System.IO.InvalidDataException("Original missile typed effects");
            // The unit quad spans -0.5 to 0.5 in x and y on the z=0 plane, with UVs from (0,0) to
            // (1,1) and two triangles sharing the edge between vertices 1 and 2.
            Quad = new Mesh { name = "Host unit billboard for original missile EFXB sprites", vertices = new[] { new Vector3(-.5f,-.5f,0), new Vector3(.5f,-.5f,0), new Vector3(-.5f,.5f,0), new Vector3(.5f,.5f,0) }, uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one }, triangles = new[] { 0,1,2,1,3,2 } }; Quad.RecalculateBounds();
            foreach (var texture in new[] { 1794748831U, 995835875U, 4204361643U, 1378548269U, 1698697293U, 4092649509U })
            {
                // Materials for these two textures have their destination blend set to
                // OneMinusSrcAlpha rather than the additive default.
                var material = DraratixMainEffectsAssets.Additive(texture); if (texture == 4092649509U || texture == 995835875U) material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); Materials.Add(texture, material);
            }
        }
        /// <summary>
        /// Only alpha is clamped to 0..1; the color channels pass through as sampled.
        /// </summary>
        public static Color Color(DraratixMainSourceCurves.Node n, float percent) { var c = n.Color(percent); c.a = Mathf.Clamp01(c.a); return c; }
        /// <summary>
        /// Adds the first three sampled channels to the node's base position, then flips z.
        /// </summary>
        public static Vector3 Position(DraratixMainSourceCurves.Node n, float percent) { var p = n.position + new Vector3(n.Sample(0, percent), n.Sample(1, percent), n.Sample(2, percent)); p.z = -p.z; return p; }
        /// <summary>
        /// Channels 3 to 5 are added to the base rotation in radians, converted to degrees, with x
        /// and y negated before building the Euler rotation.
        /// </summary>
        public static Quaternion Rotation(DraratixMainSourceCurves.Node n, float percent) { var r = n.rotation + new Vector3(n.Sample(3, percent), n.Sample(4, percent), n.Sample(5, percent)); return Quaternion.Euler(-r.x * Mathf.Rad2Deg, -r.y * Mathf.Rad2Deg, r.z * Mathf.Rad2Deg); }
        /// <summary>
        /// Prefers the first local user's scene camera and falls back to Camera.main when there is
        /// no user or camera rig.
        /// </summary>
        public static Camera Camera() { var user = RoR2.LocalUserManager.GetFirstLocalUser(); return user != null && user.cameraRigController != null ? user.cameraRigController.sceneCam : UnityEngine.Camera.main; }
        /// <summary>
        /// The block is cleared each call so values from a previous node do not linger; a
        /// non-negative cell picks one tile of an 8 by 8 atlas with rows counted from the top: cell
        /// 10 gives row 1, column 2, offset (0.25, 0.75) and tiling 0.125.
        /// </summary>
        public static void Tint(Renderer r, MaterialPropertyBlock block, DraratixMainSourceCurves.Node n, float percent, int cell = -1) { var c = Color(n, percent); block.Clear(); block.SetColor("_Color", c); block.SetColor("_TintColor", c); if (cell >= 0) { int row = cell / 8, col = cell % 8; block.SetVector("_MainTex_ST", new Vector4(.125f, .125f, col * .125f, (7 - row) * .125f)); } r.SetPropertyBlock(block); }
        /// <summary>
        /// Maps a shot id to one of three visual ids by fixed groups; any unlisted id returns 0.
        /// </summary>
        public static uint Visual(uint shot)
        {
            switch (shot)
            {
                case 75562062U: case 192705114U: case 202487363U: case 1961494721U: case 2088452812U: case 2457150432U: case 2501437433U: case 2643045876U: case 3793737583U:
                case 3935214946U:
                    return 36042710U;
                case 179261884U: case 308518790U: case 324411277U: case 353262495U: case 689521022U: case 734886587U: case 792790380U: case 964330254U: case 985471597U:
                case 1206337497U: case 1470642578U: case 1475796623U: case 1480996346U: case 1596715491U: case 1639161181U: case 1683042075U: case 1701097232U: case 2108186922U:
                case 2209866064U: case 2213086797U: case 2339032636U: case 2349271589U: case 2477129734U: case 2850643701U: case 2953842884U: case 2972029135U: case 3082098584U:
                case 3243205696U: case 3324158041U: case 3340181586U: case 3519170520U: case 3740167779U: case 3980115153U: case 4211096243U: case 4250435233U:
                    return 457098903U;
                case 34000905U: case 79770298U: case 295234535U: case 310346620U: case 332768726U: case 410746010U: case 429073162U: case 509271590U: case 563787409U:
                case 674291087U: case 787955516U: case 1049521225U: case 1059343075U: case 1210284661U: case 1393733699U: case 1419326549U: case 1423658351U: case 1429410559U:
                case 1557169538U: case 1587399603U: case 1597500697U: case 1691522368U: case 1825757428U: case 1919689862U: case 1942356524U: case 2157605552U: case 2161642378U:
                case 2171743520U: case 2270400412U: case 2291251805U: case 2329736300U: case 2339820230U: case 2623686058U: case 2787973977U: case 2810658291U: case 2962467487U:
                case 3096700715U: case 3319387192U: case 3326000291U: case 3348404745U: case 3390824953U: case 3426370373U: case 3453099221U: case 3498052965U: case 3595038678U:
                case 3939455894U: case 3949294908U: case 4124805454U: case 4206231779U: case 4235321936U:
                    return 2184681261U;
                default: return 0;
            }
        }
    }
}
