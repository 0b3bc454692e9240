// Stand-in for the engine's Addressables: an address names a file under <out>/Resources (case-insensitive, any
// extension), loaded into a new asset of the requested type through its LoadFromFile hook.
using System;
using System.IO;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>The content catalog is the copied Resources folder; initializing checks that it is there.</summary>
        public static AsyncOperationHandle InitializeAsync()
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Resources");
            if (Directory.Exists(folder))
            {
                return new AsyncOperationHandle(null).DoneNextFrame<AsyncOperationHandle>();
            }
            return new AsyncOperationHandle(new DirectoryNotFoundException("Addressables content folder missing: " + folder)).DoneNextFrame<AsyncOperationHandle>();
        }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(string address) where T : Object
        {
            string path = Resources.FindFile(address);
            if (path == null)
            {
                return new AsyncOperationHandle<T>(null, new InvalidOperationException("No asset at address '" + address + "'")).DoneNextFrame<AsyncOperationHandle<T>>();
            }

            try
            {
                var asset = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
                asset.name = Path.GetFileNameWithoutExtension(path);
                asset.LoadFromFile(path);
                return new AsyncOperationHandle<T>(asset, null).DoneNextFrame<AsyncOperationHandle<T>>();
            }
            catch (Exception e)
            {
                return new AsyncOperationHandle<T>(null, e).DoneNextFrame<AsyncOperationHandle<T>>();
            }
        }
    }
}
