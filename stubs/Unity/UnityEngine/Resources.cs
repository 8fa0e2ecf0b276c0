// Stand-in for the Unity engine (UnityEngine.Resources): the game's Resources content is not part of this project, missing art is a blank placeholder. A material preset loads as a blank material; an asset with a placeholder document below loads as that document (blank shaders and materials in it); every other lookup (e.g. textures) answers null, which its callers treat as absent.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Material> s_PlaceholderMaterials = new Dictionary<string, Material>();

        // Marks a shader or material reference that loads as a blank placeholder.
        private sealed class Blank
        {
            public readonly string name;

            public Blank(string name)
            {
                this.name = name;
            }
        }

        // Placeholder documents, written as Unity keeps a serialized asset: field name to value, a nested document
        // for a struct, an array for an array, a Blank for a shader or material reference.
        private static readonly Dictionary<string, Dictionary<string, object>> s_PlaceholderAssets = new Dictionary<string, Dictionary<string, object>>
        {
            // Impostor pipeline: the vegetation presets' shaders baked by blank materials into three RGBA8 atlases
            // (alpha in the first, depth in the third, as the rendering settings default) of a blank rendering material.
            ["Impostors/TreesPipeline"] = new Dictionary<string, object>
            {
                ["m_Baking"] = new object[]
                {
                    new Dictionary<string, object> { ["sourceShader"] = new Blank("VegRoot"), ["bakingMaterial"] = new Blank("Hidden/ImpostorBake") },
                    new Dictionary<string, object> { ["sourceShader"] = new Blank("VegLeaves"), ["bakingMaterial"] = new Blank("Hidden/ImpostorBake") },
                },
                ["m_Rendering"] = new Dictionary<string, object>
                {
                    ["Material"] = new Blank("VegImpostor"),
                    ["TextureBindings"] = new object[]
                    {
                        new Dictionary<string, object> { ["PropertyName"] = "_ImpostorAtlas0", ["Format"] = GraphicsFormat.R8G8B8A8_SRGB },
                        new Dictionary<string, object> { ["PropertyName"] = "_ImpostorAtlas1", ["Format"] = GraphicsFormat.R8G8B8A8_UNorm },
                        new Dictionary<string, object> { ["PropertyName"] = "_ImpostorAtlas2", ["Format"] = GraphicsFormat.R8G8B8A8_UNorm },
                    },
                },
            },
        };

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (systemTypeInstance == typeof(Material))
            {
                return GetPlaceholderMaterial(path);
            }
            if (s_PlaceholderAssets.TryGetValue(path, out Dictionary<string, object> document))
            {
                var asset = (Object)Read(systemTypeInstance, document);
                asset.name = path.Substring(path.LastIndexOf('/') + 1);
                return asset;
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

        // The value a document value gives a field of the type; a nested document fills the field's current
        // value (or a new one), so fields the document does not name keep what the type gives them.
        private static object Read(Type type, object value, object current = null)
        {
            switch (value)
            {
                case Blank blank:
                    return type == typeof(Shader) ? (object)Shader.Find(blank.name) : new Material(Shader.Find(blank.name)) { name = blank.name };
                case object[] items:
                    Type elementType = type.GetElementType();
                    Array array = Array.CreateInstance(elementType, items.Length);
                    for (int i = 0; i < items.Length; i++)
                    {
                        array.SetValue(Read(elementType, items[i]), i);
                    }
                    return array;
                case Dictionary<string, object> document:
                    object instance = current ?? Activator.CreateInstance(type, true);
                    foreach (var field in document)
                    {
                        FieldInfo info = type.GetField(field.Key, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        info.SetValue(instance, Read(info.FieldType, field.Value, info.GetValue(instance)));
                    }
                    return instance;
                default:
                    return value;
            }
        }
    }
}
