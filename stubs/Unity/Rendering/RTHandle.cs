// Stand-in for the Unity render pipeline core (UnityEngine.Rendering.RTHandle, RTHandles, TextureXR): handles to render textures allocated without a graphics device.
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering
{
    public class RTHandle
    {
        internal RTHandle(RenderTexture rt)
        {
            this.rt = rt;
        }

        public RenderTexture rt { get; private set; }

        public void Release()
        {
            CoreUtils.Destroy(rt);
            rt = null;
        }
    }

    public static class RTHandles
    {
        public static RTHandle Alloc(int width, int height, int slices = 1, GraphicsFormat colorFormat = GraphicsFormat.R8G8B8A8_SRGB,
            TextureDimension dimension = TextureDimension.Tex2D, bool useDynamicScale = false, string name = "")
        {
            var rt = new RenderTexture(width, height, 0, colorFormat)
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave,
                dimension = dimension,
                volumeDepth = slices,
                useDynamicScale = useDynamicScale,
            };
            rt.Create();
            return new RTHandle(rt);
        }
    }

    // Without XR there is one view: plain 2D textures of one slice.
    public static class TextureXR
    {
        public static int slices => 1;

        public static TextureDimension dimension => TextureDimension.Tex2D;
    }
}
