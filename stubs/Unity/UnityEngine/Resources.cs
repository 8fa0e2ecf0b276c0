// Stand-in for the Unity engine (UnityEngine.Resources): the game's Resources content is not part of this project. A material preset (missing art) loads as a blank placeholder material; every other lookup (textures, pipeline assets) answers null, which its callers treat as absent.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Material> s_PlaceholderMaterials = new Dictionary<string, Material>();

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (systemTypeInstance == typeof(Material))
            {
                return GetPlaceholderMaterial(path);
            }
            return null;
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));

        // Completes at once: the coroutine waiting on it goes on without waiting a frame.
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var request = new ResourceRequest(Load(path, type));
            request.Complete();
            return request;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
        }

        // One blank material per path, named after the asset, on a placeholder shader of that name.
        private static Material GetPlaceholderMaterial(string path)
        {
            lock (s_PlaceholderMaterials)
            {
                if (!s_PlaceholderMaterials.TryGetValue(path, out Material material) || material == null)
                {
                    string assetName = path.Substring(path.LastIndexOf('/') + 1);
                    material = new Material(Shader.Find(assetName)) { name = assetName };
                    s_PlaceholderMaterials[path] = material;
                }
                return material;
            }
        }
    }
}
