// Stand-in for the Unity engine (UnityEngine.Texture, TextureWrapMode, FilterMode): the base of textures, keeping its size, format and sampling settings on the CPU.
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public class Texture : Object
    {
        private int m_Width;
        private int m_Height;

        protected Texture()
        {
        }

        public virtual int width
        {
            get => m_Width;
            set => m_Width = value;
        }

        public virtual int height
        {
            get => m_Height;
            set => m_Height = value;
        }

        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;

        public virtual GraphicsFormat graphicsFormat { get; protected set; }

        public int mipmapCount { get; protected set; } = 1;

        public virtual bool isReadable { get; protected set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        public int anisoLevel { get; set; } = 1;

        // No graphics device: a stable made-up handle per texture, never dereferenced.
        public System.IntPtr GetNativeTexturePtr() => new System.IntPtr(0x10000000L + (long)GetInstanceID() * 0x100L);

        internal void SetSize(int width, int height)
        {
            m_Width = width;
            m_Height = height;
        }

        internal static int FullMipChainCount(int width, int height)
        {
            int size = System.Math.Max(width, height);
            int count = 1;
            while (size > 1)
            {
                size >>= 1;
                count++;
            }
            return count;
        }
    }
}
