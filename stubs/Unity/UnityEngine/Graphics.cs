// Stand-in for the Unity engine (UnityEngine.Graphics, GL): drawing calls with no graphics device. Blits and command buffers draw nothing; clears are remembered by the target render texture.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            buffer?.Execute();
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1F)
        {
            if (clearColor && RenderTexture.active != null)
            {
                RenderTexture.active.clearColor = backgroundColor;
            }
        }

        public static void IssuePluginEvent(int eventID)
        {
        }
    }
}
