// Stand-in for the host game (RoR2, RoR2.ContentManagement): content packs, their providers, the catalogs and the stock defs.
using System;
using System.Collections;
using System.Collections.Generic;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ContentLoadArgs
    {
        /// <summary>
        /// The body is empty in this stub. The game passes the reported progress on to the loading
        /// screen.
        /// </summary>
        public void ReportProgress(float progress) { }
    }

    public class LoadStaticContentAsyncArgs : ContentLoadArgs { }

    public class GetContentPackAsyncArgs : ContentLoadArgs
    {
        public readonly ContentPack output;

        internal GetContentPackAsyncArgs(ContentPack output)
        {
            this.output = output;
        }
    }

    public class FinalizeAsyncArgs : ContentLoadArgs { }

    public class NamedAssetCollection<TAsset> : IEnumerable<TAsset>
    {
        readonly List<TAsset> assets = new List<TAsset>();

        public void Add(TAsset[] newAssets)
        {
            if (newAssets == null) return;
            foreach (var asset in newAssets)
            {
                if (asset != null && !assets.Contains(asset)) assets.Add(asset);
            }
        }

        public void CopyFrom(NamedAssetCollection<TAsset> other)
        {
            assets.Clear();
            if (other != null) assets.AddRange(other.assets);
        }

        public IEnumerator<TAsset> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => assets.GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier { get; private set; } = "";
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<EquipmentDef> equipmentDefs = new NamedAssetCollection<EquipmentDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public ContentPack() { }

        public ContentPack(string identifier)
        {
            this.identifier = identifier ?? "";
        }

        public static void Copy(ContentPack src, ContentPack dest)
        {
            if (src == null || dest == null) return;
            dest.CopyFrom(src);
        }

        public void CopyFrom(ContentPack src)
        {
            identifier = src.identifier;
            bodyPrefabs.CopyFrom(src.bodyPrefabs);
            projectilePrefabs.CopyFrom(src.projectilePrefabs);
            skillDefs.CopyFrom(src.skillDefs);
            skillFamilies.CopyFrom(src.skillFamilies);
            survivorDefs.CopyFrom(src.survivorDefs);
            equipmentDefs.CopyFrom(src.equipmentDefs);
            entityStateTypes.CopyFrom(src.entityStateTypes);
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        static readonly List<ContentPack> packs = new List<ContentPack>();
        static readonly List<string> failures = new List<string>();

        /// <summary>
        /// Collects the providers, runs their three loading steps (yielded IEnumerators, such as asset handles, are
        /// run to completion in place) and fills the catalogs from the built-in content and the generated packs.
        /// A provider that throws is logged, listed in loadFailures and left out.
        /// </summary>
        public static void LoadProviders()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(provider => { if (provider != null) providers.Add(provider); });
            var generated = new List<KeyValuePair<IContentPackProvider, ContentPack>>();
            foreach (var provider in providers)
            {
                string id = SafeIdentifier(provider);
                if (!Drive(id, () => provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()))) continue;
                var output = new ContentPack(id);
                if (!Drive(id, () => provider.GenerateContentPackAsync(new GetContentPackAsyncArgs(output)))) continue;
                generated.Add(new KeyValuePair<IContentPackProvider, ContentPack>(provider, output));
            }
            packs.Clear();
            packs.Add(RoR2Content.BuiltInPack());
            foreach (var entry in generated) packs.Add(entry.Value);
            Catalogs.Build(packs);
            foreach (var entry in generated) Drive(SafeIdentifier(entry.Key), () => entry.Key.FinalizeAsync(new FinalizeAsyncArgs()));
        }

        static string SafeIdentifier(IContentPackProvider provider)
        {
            try
            {
                return provider.identifier ?? "";
            }
            catch (Exception)
            {
                return provider.GetType().FullName;
            }
        }

        /// <summary>
        /// Each provider step runs synchronously within this one call and stops after 1,000,000
        /// MoveNext steps. The game's ContentManager advances these enumerators across several
        /// frames.
        /// </summary>
        static bool Drive(string id, Func<IEnumerator> start)
        {
            var stack = new Stack<IEnumerator>();
            try
            {
                var root = start();
                if (root != null) stack.Push(root);
                for (int steps = 0; stack.Count > 0 && steps < 1000000; steps++)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }
                    if (top.Current is IEnumerator nested) stack.Push(nested);
                }
                return true;
            }
            catch (Exception e)
            {
                failures.Add(id + ": " + e);
                Debug.LogError("[ContentManager] provider " + id + " failed: " + e);
                return false;
            }
        }
    }
}

namespace RoR2
{
    public enum EquipmentIndex
    {
        None = -1
    }

    public class ItemDef : ScriptableObject
    {
    }

    public class BuffDef : ScriptableObject
    {
        internal bool canStack;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public UnlockableDef unlockableDef;
        public string unlockableName = "";
        public string displayNameToken = "";
        public string descriptionToken = "";
        public float desiredSortPosition;
        public bool hidden;
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef AlienHead = Make<ItemDef>("AlienHead");
            public static ItemDef BleedOnHit = Make<ItemDef>("BleedOnHit");
            public static ItemDef Crowbar = Make<ItemDef>("Crowbar");
            public static ItemDef ExtraLife = Make<ItemDef>("ExtraLife");
            public static ItemDef ExtraLifeConsumed = Make<ItemDef>("ExtraLifeConsumed");
            public static ItemDef SecondarySkillMagazine = Make<ItemDef>("SecondarySkillMagazine");
            public static ItemDef Syringe = Make<ItemDef>("Syringe");
        }

        public static class Buffs
        {
            public static BuffDef Immune = Make<BuffDef>("Immune");
        }

        public static class Equipment
        {
            public static EquipmentDef Fruit = Make<EquipmentDef>("Fruit");
        }

        internal static T Make<T>(string name) where T : ScriptableObject
        {
            var def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            return def;
        }

        internal static ContentPack BuiltInPack()
        {
            var pack = new ContentPack("RoR2.BaseContent");
            pack.equipmentDefs.Add(new[] { Equipment.Fruit });
            return pack;
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef MoreMissile = RoR2Content.Make<ItemDef>("MoreMissile");
        }
    }

    public static class DLC4Content
    {
        public static class Items
        {
            public static ItemDef IgnoreMapZonesUntilRemoval = RoR2Content.Make<ItemDef>("IgnoreMapZonesUntilRemoval");
        }
    }

    internal static class Catalogs
    {
        internal static void Build(IEnumerable<ContentPack> packs)
        {
            BodyCatalog.Clear();
            SurvivorCatalog.Clear();
            EquipmentCatalog.Clear();
            foreach (var pack in packs)
            {
                foreach (var body in pack.bodyPrefabs) BodyCatalog.Register(body);
                foreach (var projectile in pack.projectilePrefabs) ProjectileCatalog.Register(projectile);
                foreach (var survivor in pack.survivorDefs) SurvivorCatalog.Register(survivor);
                foreach (var equipment in pack.equipmentDefs) EquipmentCatalog.Register(equipment);
                foreach (var type in pack.entityStateTypes) EntityStateCatalog.Register(type);
            }
        }
    }

    public static class BodyCatalog
    {
        static readonly List<GameObject> bodies = new List<GameObject>();

        internal static void Clear() => bodies.Clear();

        /// <summary>Adds a body prefab (the content loading does this for every pack); returns its index.</summary>
        public static BodyIndex Register(GameObject prefab)
        {
            if (prefab == null) return BodyIndex.None;
            int index = bodies.IndexOf(prefab);
            if (index < 0)
            {
                index = bodies.Count;
                bodies.Add(prefab);
            }
            var body = prefab.GetComponent<CharacterBody>();
            return (BodyIndex)index;
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            for (int i = 0; i < bodies.Count; i++) if (bodies[i] != null && bodies[i].name == bodyName) return (BodyIndex)i;
            return BodyIndex.None;
        }
    }

    public static class SurvivorCatalog
    {
        static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();

        internal static void Clear() => survivors.Clear();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivors;

        internal static void Register(SurvivorDef def)
        {
            if (def == null || survivors.Contains(def)) return;
            survivors.Add(def);
        }
    }

    internal static class EquipmentCatalog
    {
        static readonly List<EquipmentDef> equipment = new List<EquipmentDef>();

        internal static void Clear() => equipment.Clear();

        internal static void Register(EquipmentDef def)
        {
            if (def == null || equipment.Contains(def)) return;
            def.equipmentIndex = (EquipmentIndex)equipment.Count;
            equipment.Add(def);
        }
    }

    public static class Language
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        /// <summary>
        /// Nothing ever adds to this table here, so every token comes back unchanged and null gives
        /// an empty string. The game looks tokens up in the current language's loaded strings.
        /// </summary>
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string value) ? value : token ?? "";
    }
}

namespace RoR2.ExpansionManagement
{
    internal static class NamespaceMarker { }
}
