// Stand-in for the Unity engine (UnityEngine.Texture2D): a 2D texture whose mip chain is kept on the CPU in one block of native memory, mip 0 first, and given back through the pixel accessors.
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed unsafe class Texture2D : Texture
    {
        private NativeArray<byte> m_Data;
        private int[] m_MipOffsets;
        private int[] m_MipSizes;

        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
            : this(width, height, format, -1, flags)
        {
        }

        // A mip count of -1 means the full chain when MipChain is set.
        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException($"Texture2D dimensions must be positive (got {width}x{height})");
            }
            int count = 1;
            if ((flags & TextureCreationFlags.MipChain) != 0)
            {
                int full = FullMipChainCount(width, height);
                count = mipCount < 0 ? full : Math.Max(1, Math.Min(mipCount, full));
            }
            Allocate(width, height, format, count);
            isReadable = true;
        }

        public override TextureDimension dimension
        {
            get => TextureDimension.Tex2D;
            set { }
        }

        private void Allocate(int width, int height, GraphicsFormat format, int mipCount)
        {
            if (m_Data.IsCreated)
            {
                m_Data.Dispose();
            }
            SetSize(width, height);
            graphicsFormat = format;
            mipmapCount = mipCount;
            m_MipOffsets = new int[mipCount];
            m_MipSizes = new int[mipCount];
            int total = 0;
            for (int i = 0; i < mipCount; i++)
            {
                m_MipOffsets[i] = total;
                m_MipSizes[i] = (int)GraphicsFormatUtility.ComputeMipmapSize(Math.Max(1, width >> i), Math.Max(1, height >> i), format);
                total += m_MipSizes[i];
            }
            m_Data = new NativeArray<byte>(total, Allocator.Persistent, NativeArrayOptions.ClearMemory);
        }

        private void CheckMip(int mipLevel)
        {
            ThrowIfDestroyed();
            if (mipLevel < 0 || mipLevel >= mipmapCount)
            {
                throw new ArgumentException($"Texture2D '{name}' has {mipmapCount} mip levels, mip level {mipLevel} is out of range");
            }
        }

        private void CheckReadable()
        {
            if (!isReadable)
            {
                throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            }
        }

        private byte* MipPtr(int mipLevel) => (byte*)m_Data.GetUnsafePtr() + m_MipOffsets[mipLevel];

        private int MipWidth(int mipLevel) => Math.Max(1, width >> mipLevel);

        private int MipHeight(int mipLevel) => Math.Max(1, height >> mipLevel);

        private int TexelSize => (int)GraphicsFormatUtility.GetBlockSize(graphicsFormat);

        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            CheckMip(mipLevel);
            long elementSize = UnsafeUtility.SizeOf<T>();
            long available = (data.Length - (long)sourceDataStartIndex) * elementSize;
            if (sourceDataStartIndex < 0 || available < m_MipSizes[mipLevel])
            {
                throw new ArgumentException($"SetPixelData: not enough data provided (passed {Math.Max(0, available)} bytes, mip {mipLevel} of '{name}' needs {m_MipSizes[mipLevel]} bytes)");
            }
            UnsafeUtility.MemCpy(MipPtr(mipLevel), (byte*)data.GetUnsafeReadOnlyPtr() + sourceDataStartIndex * elementSize, m_MipSizes[mipLevel]);
        }

        // A view into the texture's own memory: writes through it change the texture.
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            CheckMip(mipLevel);
            CheckReadable();
            return m_Data.GetSubArray(m_MipOffsets[mipLevel], m_MipSizes[mipLevel]).Reinterpret<T>(1);
        }

        public Color32[] GetPixels32(int miplevel = 0)
        {
            CheckMip(miplevel);
            CheckReadable();
            TexelCodec.ThrowIfUnsupported(graphicsFormat);
            int count = MipWidth(miplevel) * MipHeight(miplevel);
            int texel = TexelSize;
            byte* src = MipPtr(miplevel);
            var result = new Color32[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = TexelCodec.Read32(graphicsFormat, src + i * texel);
            }
            return result;
        }

        /// <summary>
        /// Writes without checking isReadable, unlike Unity, which refuses a texture that is not
        /// readable.
        /// </summary>
        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            CheckMip(miplevel);
            TexelCodec.ThrowIfUnsupported(graphicsFormat);
            int count = MipWidth(miplevel) * MipHeight(miplevel);
            if (colors == null || colors.Length != count)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            int texel = TexelSize;
            byte* dst = MipPtr(miplevel);
            for (int i = 0; i < count; i++)
            {
                TexelCodec.Write32(graphicsFormat, dst + i * texel, colors[i]);
            }
        }

        // With updateMipmaps, the mips below 0 are rebuilt from mip 0 by a 2x2 box filter.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Nothing is uploaded. Unity copies the pixels to the GPU in Apply, while here the
            // texture data lives only in CPU memory.
            ThrowIfDestroyed();
            if (updateMipmaps && mipmapCount > 1 && TexelCodec.IsSupported(graphicsFormat))
            {
                for (int mip = 1; mip < mipmapCount; mip++)
                {
                    DownsampleInto(mip);
                }
            }
            // Only marks the texture unreadable and keeps m_Data allocated; Unity frees its CPU
            // copy of the pixels here.
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }

        private void DownsampleInto(int mip)
        {
            int sw = MipWidth(mip - 1);
            int sh = MipHeight(mip - 1);
            int dw = MipWidth(mip);
            int dh = MipHeight(mip);
            int texel = TexelSize;
            byte* src = MipPtr(mip - 1);
            byte* dst = MipPtr(mip);
            for (int y = 0; y < dh; y++)
            {
                for (int x = 0; x < dw; x++)
                {
                    int x0 = Math.Min(sw - 1, x * 2);
                    int x1 = Math.Min(sw - 1, x * 2 + 1);
                    int y0 = Math.Min(sh - 1, y * 2);
                    int y1 = Math.Min(sh - 1, y * 2 + 1);
                    Color sum = TexelCodec.Read(graphicsFormat, src + (y0 * sw + x0) * texel)
                        + TexelCodec.Read(graphicsFormat, src + (y0 * sw + x1) * texel)
                        + TexelCodec.Read(graphicsFormat, src + (y1 * sw + x0) * texel)
                        + TexelCodec.Read(graphicsFormat, src + (y1 * sw + x1) * texel);
                    TexelCodec.Write(graphicsFormat, dst + (y * dw + x) * texel, sum * 0.25F);
                }
            }
        }

        // Copies from the active render texture; the stand-in renders nothing, so the region takes
        // the colour that target was last cleared to.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            ThrowIfDestroyed();
            RenderTexture active = RenderTexture.active;
            // With no active target Unity reads from the screen, but here nothing is written.
            // Formats the codec cannot write are left untouched too.
            if (active == null || !TexelCodec.IsSupported(graphicsFormat))
            {
                return;
            }
            Color fill = active.clearColor;
            int w = Math.Min((int)source.width, width - destX);
            int h = Math.Min((int)source.height, height - destY);
            int texel = TexelSize;
            byte* dst = MipPtr(0);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    TexelCodec.Write(graphicsFormat, dst + ((destY + y) * width + destX + x) * texel, fill);
                }
            }
            if (recalculateMipMaps)
            {
                Apply(true);
            }
        }

        // Block compression runs on the GPU driver in the engine; the stand-in keeps the texture as it is.
        public void Compress(bool highQuality)
        {
            ThrowIfDestroyed();
        }

        internal override void OnDestroyObject()
        {
            if (m_Data.IsCreated)
            {
                m_Data.Dispose();
            }
        }
    }
}
