// Stand-in for the Unity engine (UnityEngine.Rendering.RenderPipelineManager, ScriptableRenderContext): the frame events of the render pipeline, raised by EngineLoop.Tick.
using System;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
        public void Submit()
        {
        }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera[]> beginFrameRendering;

        public static event Action<ScriptableRenderContext, Camera[]> endFrameRendering;

        internal static void RaiseBeginFrameRendering(ScriptableRenderContext context, Camera[] cameras)
        {
            beginFrameRendering?.Invoke(context, cameras);
        }

        internal static void RaiseEndFrameRendering(ScriptableRenderContext context, Camera[] cameras)
        {
            endFrameRendering?.Invoke(context, cameras);
        }
    }
}
