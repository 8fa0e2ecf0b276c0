// Stand-in for Coherent Gameface (cohtml.Net.BackendUtilities): translation of Unity's texture formats into the renderer's.
using UnityEngine.Experimental.Rendering;
using renoir;

namespace cohtml.Net
{
    public static class BackendUtilities
    {
        /// <summary>
        /// Formats the renderer has no counterpart for give Unknown.
        /// </summary>
        public static PixelFormat UnityToRenoirPixelFormat(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R8G8B8A8_UNorm:
                    return PixelFormat.R8G8B8A8;
                case GraphicsFormat.R8G8B8A8_SRGB:
                    return PixelFormat.R8G8B8A8_SRGB;
                case GraphicsFormat.B8G8R8A8_UNorm:
                    return PixelFormat.B8G8R8A8;
                case GraphicsFormat.B8G8R8A8_SRGB:
                    return PixelFormat.B8G8R8A8_SRGB;
                case GraphicsFormat.R16G16B16A16_SFloat:
                    return PixelFormat.R16G16B16A16F;
                default:
                    return PixelFormat.Unknown;
            }
        }
    }
}
