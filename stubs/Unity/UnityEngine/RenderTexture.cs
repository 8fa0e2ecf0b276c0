// Stand-in for the Unity engine (UnityEngine.RenderTexture, RenderTextureFormat, RenderTextureReadWrite, RenderBuffer): a render target that keeps its description; nothing is rendered into it, it only remembers the colour it was last cleared to.
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }

    // One colour or depth buffer of a render texture.
    public struct RenderBuffer
    {
        internal RenderTexture m_Texture;
        internal bool m_IsDepth;
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_TemporaryPool = new List<RenderTexture>();
        private bool m_Created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            SetSize(width, height);
            this.depth = depth;
            this.format = format;
            graphicsFormat = ToGraphicsFormat(format, readWrite);
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, GraphicsFormat format, int mipCount)
        {
            SetSize(width, height);
            this.depth = depth;
            graphicsFormat = format;
            this.format = RenderTextureFormat.Default;
            mipmapCount = System.Math.Max(1, mipCount);
        }

        public RenderTexture(int width, int height, int depth, GraphicsFormat format)
            : this(width, height, depth, format, 1)
        {
        }

        public RenderTexture(RenderTexture textureToCopy)
        {
            SetSize(textureToCopy.width, textureToCopy.height);
            depth = textureToCopy.depth;
            format = textureToCopy.format;
            graphicsFormat = textureToCopy.graphicsFormat;
            antiAliasing = textureToCopy.antiAliasing;
            dimension = textureToCopy.dimension;
            volumeDepth = textureToCopy.volumeDepth;
            mipmapCount = textureToCopy.mipmapCount;
        }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }

        public RenderTextureFormat format { get; set; }

        public new GraphicsFormat graphicsFormat
        {
            get => base.graphicsFormat;
            set => base.graphicsFormat = value;
        }

        public int antiAliasing { get; set; } = 1;

        public int volumeDepth { get; set; } = 1;

        public bool useDynamicScale { get; set; }

        public RenderBuffer colorBuffer => new RenderBuffer { m_Texture = this, m_IsDepth = false };

        public RenderBuffer depthBuffer => new RenderBuffer { m_Texture = this, m_IsDepth = true };

        internal Color clearColor { get; set; } = Color.clear;

        /// <summary>
        /// Only sets a flag, so IsCreated holds until Release or destruction; Unity allocates the
        /// hardware resource at this point and no memory is allocated here.
        /// </summary>
        public bool Create()
        {
            ThrowIfDestroyed();
            m_Created = true;
            return true;
        }

        public bool IsCreated() => m_Created && !isDestroyed;

        /// <summary>
        /// Only clears the flag; Unity frees the hardware resources of the texture here.
        /// </summary>
        public void Release()
        {
            m_Created = false;
        }

        /// <summary>
        /// A pooled texture is reused when width, height, depth and graphics format match, and it
        /// stays pooled until taken again. Unity also compares the other descriptor settings and
        /// frees temporaries that are left unused for a few frames.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, GraphicsFormat format)
        {
            for (int i = 0; i < s_TemporaryPool.Count; i++)
            {
                RenderTexture rt = s_TemporaryPool[i];
                if (rt != null && rt.width == width && rt.height == height && rt.depth == depthBuffer && rt.graphicsFormat == format)
                {
                    s_TemporaryPool.RemoveAt(i);
                    return rt;
                }
            }
            var created = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            created.Create();
            return created;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !s_TemporaryPool.Contains(temp))
            {
                s_TemporaryPool.Add(temp);
            }
        }

        internal override void OnDestroyObject()
        {
            m_Created = false;
            if (ReferenceEquals(active, this))
            {
                active = null;
            }
        }

        private static GraphicsFormat ToGraphicsFormat(RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // The project renders in linear space, where Default means sRGB for 8-bit colour.
            bool srgb = readWrite != RenderTextureReadWrite.Linear;
            switch (format)
            {
                case RenderTextureFormat.ARGB32:
                case RenderTextureFormat.Default:
                    return srgb ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
                case RenderTextureFormat.ARGBHalf:
                    return GraphicsFormat.R16G16B16A16_SFloat;
                default:
                    return GraphicsFormat.None;
            }
        }
    }
}
