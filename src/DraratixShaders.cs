/*
 * DraratixShaders keeps a template material built from a captured shader and hands out copies of
 * it, and it wraps Shader.Find so that exceptions become a null result. DraratixShaderCompatQA
 * redirects Shader.Find with a native detour, so that while it is active a lookup of "Standard"
 * throws and takes the fallback path in FindOptional. DraratixEmbeddedResources checks the asset
 * files in the plugin folder against an embedded manifest of sizes and SHA-256 hashes. If any file
 * fails, it rebuilds the files into a per-user or temporary cache from an embedded gzip bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using EvsaVel.Stage3Preview;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    public static class DraratixShaders
    {
        private static Material modelTemplate;
        private static readonly HashSet<string> failed=new HashSet<string>();
        public static int LookupExceptions;
        public static string LastLookupFailure;
        /// <summary>
        /// Must run before ModelShader or ModelMaterial, because both depend on the template
        /// created here.
        /// </summary>
        public static void CaptureModelMaterial(Shader shader)
        {
            if(shader==null)throw new InvalidOperationException("Addressable HGStandard game shader unavailable");
            modelTemplate=new Material(shader);
            modelTemplate.name="DraratixLoadedGameShaderTemplate";
            Debug.Log("[EvsaVel] Addressable model shader ready: "+shader.name+" supported="+shader.isSupported);
        }
        public static Shader ModelShader
        {
            get
            {
                if(modelTemplate==null || modelTemplate.shader==null)throw new InvalidOperationException("Native character shader not captured");
                return modelTemplate.shader;
            }
        }
        public static Material ModelMaterial()
        {
            var m=new Material(modelTemplate);
            m.name="DraratixOriginalTextureMaterial";
            return m;
        }
        /// <summary>
        /// Shader.Find can also return null without throwing. Exceptions are counted every time,
        /// but each name is logged only once through the failed set.
        /// </summary>
        public static Shader FindOptional(string name)
        {
            try { return Shader.Find(name); }
            catch(Exception e)
            {
                LookupExceptions++;
                LastLookupFailure=e.Message;
                if(failed.Add(name))Debug.LogWarning("[EvsaVel] Optional shader lookup failed; using loaded material: "+name+" "+e.Message);
                return null;
            }
        }
        /// <summary>
        /// Each float is written only if the shader declares it, while the two keywords are
        /// disabled unconditionally.
        /// </summary>
        public static void ConfigureModel(Material m)
        {
            if(m==null)return;
            if(m.HasProperty("_Metallic")) m.SetFloat("_Metallic",0f);
            if(m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness",0.2f);
            if(m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength",0f);
            m.DisableKeyword("_METALLICGLOSSMAP");
            m.DisableKeyword("_NORMALMAP");
        }
    }

    public static class DraratixShaderCompatQA
    {
        public static bool Active{ get{ return detour!=null; } }
        private delegate Shader Find(string name);
        private static NativeDetour detour;
        private static Find original;
        public static int Rejections;

        /// <summary>
        /// ManualApply lets the trampoline to the real Shader.Find be generated before the detour
        /// is applied, so Redirect can call through to the real method.
        /// </summary>
        public static void Install()
        {
                const BindingFlags anyStatic=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static;
                detour=new NativeDetour(
                    typeof(Shader).GetMethod("Find",new[]{typeof(string)}),
                    typeof(DraratixShaderCompatQA).GetMethod("Redirect",anyStatic),
                    new NativeDetourConfig{ManualApply=true});
                original=detour.GenerateTrampoline<Find>();
                detour.Apply();
        }

        /// <summary>
        /// Only the exact name "Standard" is rejected and counted; every other name goes to the
        /// real Shader.Find.
        /// </summary>
        private static Shader Redirect(string name)
        {
            if(name=="Standard")
            {
                Rejections++;throw new Exception("No GUID record is available for shader name. shaderName=\"Standard\"");
            }
            return original(name);
        }

        /// <summary>
        /// Returns at once when nothing is installed. Otherwise it undoes the patch, frees it and
        /// clears Active.
        /// </summary>
        public static void Dispose()
        {
            if(detour==null)return;
            detour.Undo();detour.Free();detour=null;
        }
    }

    public static class DraratixEmbeddedResources
    {
        /// <summary>
        /// SHA must be lowercase hex, because Hash produces lowercase and the comparisons are
        /// ordinal.
        /// </summary>
        public sealed class Entry {public string Name;public string SHA;public int Length;}
        public const string Identity="78c44f310091cde8e3a946a5c91c4345d40885762bbd823301600719f8daec0b";
        public static bool UsedEmbedded;
        public static int RepairedFiles;
        public static string RecoveryReason;
        private static Entry[] manifest;
        /// <summary>
        /// Resource names are prefixed with "EvsaVel.", and a missing resource throws instead of
        /// returning null.
        /// </summary>
        private static Stream Resource(string name)
        {
            var s=typeof(DraratixEmbeddedResources).Assembly.
                GetManifestResourceStream("EvsaVel."+name);
            if(s==null)throw new InvalidDataException("Embedded runtime resource missing: "+name);
            return s;
        }
        /// <summary>
        /// Hashes from the stream's current position to its end.
        /// </summary>
        private static string Hash(Stream s)
        {
            using(var sha=SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();
        }
        /// <summary>
        /// Parsed once and then cached. Each line holds a tab-separated name, a non-negative length
        /// and a 64-character hash. Names that are rooted or empty, or that contain a backslash, a
        /// colon or "..", are rejected.
        /// </summary>
        public static Entry[] Manifest
        {
            get
            {
                if(manifest!=null)return manifest;
                using(var s=Resource("manifest.tsv"))using(var r=new StreamReader(s,Encoding.UTF8))
                {
                    var list=new System.Collections.Generic.List<Entry>();string line;
                    while((line=r.ReadLine())!=null)
                    {
                        var f=line.Split('\t');int n;
                        if(f.Length!=3 || !int.TryParse(f[1],out n) || n<0 || f[2].Length!=64)
                            throw new InvalidDataException("Embedded asset index");
                        string p=f[0];
                        if(Path.IsPathRooted(p) || p.Contains("\\") || p.Contains(":") ||
                           p.Contains("..") || p.Length==0)
                            throw new InvalidDataException("Unsafe embedded asset path");
                        list.Add(new Entry{Name=p,Length=n,SHA=f[2]});
                    }
                    manifest=list.ToArray();
                    if(manifest.Length<100)throw new InvalidDataException("Incomplete embedded assets");
                    return manifest;
                }
            }
        }
        /// <summary>
        /// The trailing separator on the prefix keeps a sibling such as "rootX" from passing as if
        /// it were inside "root".
        /// </summary>
        private static string AssetPath(string root,string name)
        {
            string full=Path.GetFullPath(Path.Combine(root,name));
            string prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+
                Path.DirectorySeparatorChar;
            if(!full.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Asset escaped cache root");
            return full;
        }
        /// <summary>
        /// Stops at the first bad entry and reports it. Size is checked before hashing, so a file
        /// of the wrong size is never read, and any IO exception becomes the error text.
        /// </summary>
        public static bool Complete(string root,out string error)
        {
            foreach(var entry in Manifest)
            {
                string p=AssetPath(root,entry.Name);
                try
                {
                    var fi=new FileInfo(p);
                    if(!fi.Exists || fi.Length!=entry.Length){error=entry.Name+": missing or wrong size";return false;}
                    using(var stream=File.OpenRead(p))if(Hash(stream)!=entry.SHA)
                    {error=entry.Name+": checksum mismatch";return false;}
                }
                catch(Exception e){error=entry.Name+": "+e.Message;return false;}
            }
            error=null;return true;
        }
        /// <summary>
        /// The plugin folder is used as-is when it is complete. Otherwise it tries
        /// LocalApplicationData and then the temp folder, each under EvsaVel/Runtime/Identity,
        /// restoring and rechecking each. Per-root failures are collected, and if every root fails
        /// an IOException carries all of them.
        /// </summary>
        public static string Resolve(string pluginRoot)
        {
            string sourceProblem;
            if(Complete(pluginRoot,out sourceProblem))return pluginRoot;
            RecoveryReason=sourceProblem;
            var diagnostics=new StringBuilder();
            var roots=new[]{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Path.GetTempPath()};
            foreach(var root in roots)
            {
                if(string.IsNullOrEmpty(root))continue;
                string cache=Path.Combine(root,"EvsaVel","Runtime",Identity);
                try
                {
                    Directory.CreateDirectory(cache);
                    string problem;
                    if(!Complete(cache,out problem))Restore(cache);
                    if(!Complete(cache,out problem))throw new InvalidDataException(problem);
                    // UsedEmbedded is set only when a cache directory, not the plugin folder, is
                    // returned.
                    UsedEmbedded=true;
                    Debug.Log("[EvsaVel] Restored embedded original assets; source="+RecoveryReason+" cache="+cache);
                    return cache;
                }catch(Exception e){diagnostics.AppendLine(cache+": "+e.Message);}
            }
            throw new IOException("Original assets could not be restored. "+diagnostics);
        }
        /// <summary>
        /// The bundle holds an 8-byte ASCII tag, an int32 entry count, then for each entry in
        /// manifest order a BinaryReader string name, an int32 length and the raw bytes.
        /// </summary>
        public static void Restore(string cache)
        {
            using(var compressed=Resource("resources.gz"))
            using(var gzip=new GZipStream(compressed,CompressionMode.Decompress))
            using(var s=new BinaryReader(gzip,Encoding.UTF8))
            {
                if(Encoding.ASCII.GetString(s.ReadBytes(8))!="HWEWBND1" || s.ReadInt32()!=Manifest.Length)
                    throw new InvalidDataException("Embedded bundle header");
                foreach(var entry in Manifest)
                {
                    if(s.ReadString()!=entry.Name || s.ReadInt32()!=entry.Length)
                        throw new InvalidDataException("Embedded bundle entry");
                    byte[] b=s.ReadBytes(entry.Length);
                    if(b.Length!=entry.Length)throw new EndOfStreamException(entry.Name);
                    using(var m=new MemoryStream(b))
                        if(Hash(m)!=entry.SHA)throw new InvalidDataException("Embedded checksum: "+entry.Name);
                    string path=AssetPath(cache,entry.Name);
                    bool exact=false;
                    if(File.Exists(path) && new FileInfo(path).Length==entry.Length)
                        using(var f=File.OpenRead(path))exact=Hash(f)==entry.SHA;
                    // Files that already match in size and hash are left untouched and not counted
                    // as repaired.
                    if(exact)continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // The bytes go to a uniquely named temp file first and are then moved into
                    // place. The finally block removes the temp file if any step throws.
                    string temp=path+".restore_"+Guid.NewGuid().ToString("N");
                    try
                    {
                        File.WriteAllBytes(temp,b);
                        if(File.Exists(path))File.Delete(path);
                        File.Move(temp,path);RepairedFiles++;
                    }
                    finally
                    {
                        if(File.Exists(temp))File.Delete(temp);
                    }
                }
                // After the last entry the stream must be empty, and Read returns -1 at its end.
                if(s.Read()!=-1)throw new InvalidDataException("Embedded trailing data");
            }
        }
    }
}
