using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using cohtml.Net;
using Colossal.IO.AssetDatabase;
using Colossal.Logging;
using UnityEngine;
using static cohtml.Net.ResourceResponse;

namespace Colossal.UI
{
    /// <summary>
    /// Hands textures to the views of one system as user images and keeps each alive while a view
    /// holds it. The library reports a dropped image from any thread; Update releases it on the
    /// main thread once every handout of it is dropped: a texture loaded for an asset is unloaded,
    /// one from Resources is unloaded from there, and an unmanaged one is left to its owner.
    /// </summary>
    public class UserImagesManager : IDisposable
    {
        public enum ResourceType
        {
            Unmanaged = 0,
            UnityResource,
            Asset
        }

        private class UserImage
        {
            public Texture texture;
            public ResourceType type;
            public TextureAsset asset;
            public IntPtr pointer;
            public GCHandle handle;
            public uint imageHandle;
            public int refCount;
        }

        private static ILog log = UIManager.log;

        private readonly UISystem m_System;
        private readonly Dictionary<Texture, UserImage> m_Images = new Dictionary<Texture, UserImage>();
        private readonly Dictionary<IntPtr, UserImage> m_ImagesByPointer = new Dictionary<IntPtr, UserImage>();
        private readonly ConcurrentQueue<IntPtr> m_Released = new ConcurrentQueue<IntPtr>();
        private readonly Dictionary<string, Texture> m_Targets = new Dictionary<string, Texture>();
        private readonly Dictionary<string, UserImageData> m_CustomImages = new Dictionary<string, UserImageData>();
        private uint m_NextImageHandle = 1;

        public UserImagesManager(UISystem system)
        {
            m_System = system;
            UIManager.instance.unityPluginListener.PreloadedTextureReleased += OnTextureReleased;
        }

        /// <summary>
        /// Live image paths are compared without their leading '/', so "/minimap" and "minimap"
        /// name the same image.
        /// </summary>
        private static string ToKey(string path)
        {
            return path.TrimStart('/');
        }

        /// <summary>
        /// Makes a texture the game renders into, such as a camera's target, available to the
        /// views as live://host/path; null removes it. The texture stays the game's.
        /// </summary>
        public void SetUserImageTarget(string path, Texture target)
        {
            if (target == null)
                m_Targets.Remove(ToKey(path));
            else
                m_Targets[ToKey(path)] = target;
        }

        public Texture GetUserImageTarget(string path)
        {
            return m_Targets.TryGetValue(ToKey(path), out var target) ? target : null;
        }

        /// <summary>
        /// Makes an image that the game manages on its own side available as live://host/path;
        /// null removes it.
        /// </summary>
        public void SetCustomUserImageData(string path, UserImageData data)
        {
            if (data == null)
                m_CustomImages.Remove(ToKey(path));
            else
                m_CustomImages[ToKey(path)] = data;
        }

        public UserImageData GetCustomUserImageData(string path)
        {
            return m_CustomImages.TryGetValue(ToKey(path), out var data) ? data : null;
        }

        /// <summary>
        /// Each call counts as one handout that the library drops once. A texture handed out again
        /// keeps its pointer and image handle.
        /// </summary>
        public UserImageData GetUserImageData(Texture texture, ResourceType type)
        {
            if (texture == null)
                throw new ArgumentNullException(nameof(texture));

            if (!m_Images.TryGetValue(texture, out var image))
            {
                image = new UserImage
                {
                    texture = texture,
                    type = type,
                    imageHandle = m_NextImageHandle++
                };
                // As for the view's own texture, the C# backend is handed a GCHandle to the
                // managed texture in place of the native pointer.
                if (UIManager.instance.shouldUseCSharpBackend)
                {
                    image.handle = GCHandle.Alloc(texture);
                    image.pointer = GCHandle.ToIntPtr(image.handle);
                }
                else
                {
                    image.pointer = texture.GetNativeTexturePtr();
                }
                m_Images.Add(texture, image);
                m_ImagesByPointer[image.pointer] = image;
            }
            image.refCount++;

            return new UserImageData
            {
                Texture = image.pointer,
                ImageHandle = image.imageHandle,
                Width = (uint)texture.width,
                Height = (uint)texture.height,
                ContentRectX = 0,
                ContentRectY = 0,
                ContentRectWidth = (uint)texture.width,
                ContentRectHeight = (uint)texture.height,
                Format = BackendUtilities.UnityToRenoirPixelFormat(texture.graphicsFormat)
            };
        }

        /// <summary>
        /// Loads the asset's texture with mipBias top mips skipped; the texture is unloaded when
        /// the views have dropped it. Throws when the asset gives no texture, so the request fails.
        /// </summary>
        public UserImageData GetUserImageData(TextureAsset asset, int mipBias)
        {
            var texture = asset.Load(mipBias);
            if (texture == null)
                throw new InvalidOperationException($"Texture asset {asset} failed to load");

            var data = GetUserImageData(texture, ResourceType.Asset);
            m_Images[texture].asset = asset;
            return data;
        }

        /// <summary>
        /// Called by the library from any thread; the release waits for Update.
        /// </summary>
        private void OnTextureReleased(IntPtr texturePtr)
        {
            m_Released.Enqueue(texturePtr);
        }

        public void Update()
        {
            while (m_Released.TryDequeue(out var pointer))
            {
                // Every system's manager hears every release; pointers of other systems are not
                // found here.
                if (!m_ImagesByPointer.TryGetValue(pointer, out var image))
                    continue;
                if (--image.refCount > 0)
                    continue;
                Release(image);
                log.TraceFormat("User image {0} of system {1} released", image.texture.name, m_System.id);
            }
        }

        private void Release(UserImage image)
        {
            m_Images.Remove(image.texture);
            m_ImagesByPointer.Remove(image.pointer);
            if (image.handle.IsAllocated)
                image.handle.Free();

            switch (image.type)
            {
                case ResourceType.Asset:
                    image.asset?.Unload();
                    break;
                case ResourceType.UnityResource:
                    Resources.UnloadAsset(image.texture);
                    break;
            }
        }

        /// <summary>
        /// Releases every image still handed out, whether or not the views dropped it.
        /// </summary>
        public void Dispose()
        {
            var listener = UIManager.instance?.unityPluginListener;
            if (listener != null)
                listener.PreloadedTextureReleased -= OnTextureReleased;

            foreach (var image in new List<UserImage>(m_Images.Values))
                Release(image);
            m_Targets.Clear();
            m_CustomImages.Clear();
            while (m_Released.TryDequeue(out _))
            {
            }
        }
    }
}
