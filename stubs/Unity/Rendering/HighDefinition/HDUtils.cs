// Stand-in for the High Definition Render Pipeline (UnityEngine.Rendering.HighDefinition.HDUtils): full-screen draws, which draw nothing without a graphics device.
namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDUtils
    {
        public static void DrawFullScreen(CommandBuffer commandBuffer, Material material, RTHandle colorBuffer, MaterialPropertyBlock properties = null, int shaderPassId = 0)
        {
        }
    }
}
