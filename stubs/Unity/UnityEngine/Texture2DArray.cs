// Stand-in for the Unity engine (UnityEngine.Texture2DArray): a stack of same-sized 2D textures whose mip chains are kept on the CPU, element after element.
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed unsafe class Texture2DArray : Texture
    {
        private NativeArray<byte> m_Data;
        private int[] m_MipOffsets;
        private int[] m_MipSizes;
        private int m_ElementSize;

        public Texture2DArray(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags)
            : this(width, height, depth, format, flags, -1)
        {
        }

        public Texture2DArray(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags, int mipCount)
        {
            if (width <= 0 || height <= 0 || depth <= 0)
            {
                throw new ArgumentException($"Texture2DArray dimensions must be positive (got {width}x{height}x{depth})");
            }
            int count = 1;
            if ((flags & TextureCreationFlags.MipChain) != 0)
            {
                int full = FullMipChainCount(width, height);
                count = mipCount < 0 ? full : Math.Max(1, Math.Min(mipCount, full));
            }
            SetSize(width, height);
            this.depth = depth;
            graphicsFormat = format;
            mipmapCount = count;
            m_MipOffsets = new int[count];
            m_MipSizes = new int[count];
            for (int i = 0; i < count; i++)
            {
                m_MipOffsets[i] = m_ElementSize;
                m_MipSizes[i] = (int)GraphicsFormatUtility.ComputeMipmapSize(Math.Max(1, width >> i), Math.Max(1, height >> i), format);
                m_ElementSize += m_MipSizes[i];
            }
            m_Data = new NativeArray<byte>(m_ElementSize * depth, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            isReadable = true;
        }

        public int depth { get; }

        public override TextureDimension dimension
        {
            get => TextureDimension.Tex2DArray;
            set { }
        }

        private int Offset(int mipLevel, int element)
        {
            ThrowIfDestroyed();
            if (mipLevel < 0 || mipLevel >= mipmapCount || element < 0 || element >= depth)
            {
                throw new ArgumentException($"Texture2DArray '{name}': mip {mipLevel} of element {element} is out of range ({mipmapCount} mips, {depth} elements)");
            }
            return element * m_ElementSize + m_MipOffsets[mipLevel];
        }

        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int element, int sourceDataStartIndex = 0) where T : struct
        {
            int offset = Offset(mipLevel, element);
            long elementSize = UnsafeUtility.SizeOf<T>();
            long available = (data.Length - (long)sourceDataStartIndex) * elementSize;
            if (sourceDataStartIndex < 0 || available < m_MipSizes[mipLevel])
            {
                throw new ArgumentException($"SetPixelData: not enough data provided (passed {Math.Max(0, available)} bytes, mip {mipLevel} of '{name}' needs {m_MipSizes[mipLevel]} bytes)");
            }
            UnsafeUtility.MemCpy((byte*)m_Data.GetUnsafePtr() + offset, (byte*)data.GetUnsafeReadOnlyPtr() + sourceDataStartIndex * elementSize, m_MipSizes[mipLevel]);
        }

        // Mips are uploaded as given; the stand-in does not regenerate them.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Apply here only clears the readable flag when asked and copies nothing anywhere,
            // whereas Unity's Apply uploads the CPU-side pixel data to the GPU.
            ThrowIfDestroyed();
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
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
