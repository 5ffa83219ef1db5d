// Stand-in for the engine's addressable assets (UnityEngine.AddressableAssets): assets by address,
// loaded at once. The host registers the game's content here.
using System.Collections.Generic;

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        internal AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion()
        {
            return result;
        }
    }

    public static class Addressables
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // The asset at that address, or null when there is none.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            return new AsyncOperationHandle<T>(assets.TryGetValue(key.ToString(), out Object asset) ? asset as T : null);
        }

        public static void Register(string key, Object asset)
        {
            assets[key] = asset;
        }

        public static void Unregister(string key)
        {
            assets.Remove(key);
        }
    }
}
