// Stand-in for the maker's asset database (Colossal.IO.AssetDatabase.TextureAsset): a texture file (.tga) loaded into a
// UnityEngine.Texture2D on the CPU, its mip chain built by the engine stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using Colossal.IO.AssetDatabase.Internal;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using Object = UnityEngine.Object;

namespace Colossal.IO.AssetDatabase
{
    public class TextureAsset : FileAsset
    {
        private readonly Dictionary<int, Texture2D> m_Loaded = new Dictionary<int, Texture2D>();

        public TextureAsset(AssetDatabase database, string relativePath)
            : base(database, relativePath)
        {
        }

        /// <summary>
        /// The texture with mipBias top mips left out (bias 1 halves width and height), one per bias; the bias
        /// is clamped to the smallest mip.
        /// </summary>
        public Texture Load(int mipBias = 0)
        {
            lock (m_Loaded)
            {
                if (m_Loaded.TryGetValue(mipBias, out Texture2D cached) && cached != null)
                {
                    return cached;
                }
                Color32[] pixels;
                int width;
                int height;
                using (Stream stream = GetReadStream())
                {
                    pixels = TgaReader.Read(stream, out width, out height);
                }
                Texture2D full = new Texture2D(width, height, GraphicsFormat.R8G8B8A8_SRGB, TextureCreationFlags.MipChain);
                full.SetPixels32(pixels);
                full.Apply(true);
                int bias = Math.Max(0, Math.Min(mipBias, full.mipmapCount - 1));
                Texture2D result = full;
                if (bias > 0)
                {
                    result = new Texture2D(Math.Max(1, width >> bias), Math.Max(1, height >> bias), GraphicsFormat.R8G8B8A8_SRGB, TextureCreationFlags.MipChain);
                    result.SetPixels32(full.GetPixels32(bias));
                    result.Apply(true);
                    Object.DestroyImmediate(full);
                }
                result.name = name;
                m_Loaded[mipBias] = result;
                return result;
            }
        }

        /// <summary>Destroys the textures Load made; the next Load reads the file again.</summary>
        public void Unload()
        {
            lock (m_Loaded)
            {
                foreach (Texture2D texture in m_Loaded.Values)
                {
                    if (texture != null)
                    {
                        Object.DestroyImmediate(texture);
                    }
                }
                m_Loaded.Clear();
            }
        }
    }
}
