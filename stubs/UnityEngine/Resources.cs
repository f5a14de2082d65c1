// Stand-in for UnityEngine.Resources written for this build: a path -> asset registry that the start or a test
// fills with Resources.Add (not Unity API); loads finish at the start of the next frame.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>();

        /// <summary>Not Unity API: makes an asset loadable at a path, as if it were under a Resources folder.</summary>
        public static void Add(string path, Object asset) => s_Assets[path] = asset;

        public static ResourceRequest LoadAsync(string path)
        {
            var request = new ResourceRequest();
            Host.BeforeFrame += () =>
            {
                request.asset = s_Assets.TryGetValue(path, out var asset) && asset ? asset : null;
                request.Complete();
            };
            return request;
        }

        /// <summary>The loaded scenes' objects, inactive ones too, and the registered assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Object.FindObjectsOfType(typeof(T), true).Concat(s_Assets.Values).OfType<T>().Where(o => o).Distinct().ToArray();

        /// <summary>Nothing is held that could be freed, so this completes at once.</summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }
    }
}
