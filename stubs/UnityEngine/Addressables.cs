// Stand-in for the host engine's asset system (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement): loads answer
// at once from a registry the host part fills.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // Completed on creation; yielding it in a coroutine continues on the next step.
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        readonly bool valid;

        internal AsyncOperationHandle(TObject result)
        {
            valid = true;
            Result = result;
        }

        public TObject Result { get; }
        internal bool IsDone => valid;
        public void Release() { }

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    internal static class NamespaceMarker { }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<string, object> assets = new Dictionary<string, object>();

        // Host side: what a key loads.
        public static void Register(string key, object asset) => assets[key] = asset;

        // An unknown key or an asset of another type fails with a null result.
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            return new AsyncOperationHandle<TObject>(key != null && assets.TryGetValue(key.ToString(), out object asset) && asset is TObject result ? result : default);
        }
    }
}
