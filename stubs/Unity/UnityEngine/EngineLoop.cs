// Stand-in for the Unity engine's player loop (not a Unity API): the host of a library calls RunInitializeOnLoadMethods once at start-up, and Tick once per frame to play the engine's part: advance Time, resume coroutines, then raise the render pipeline's frame events with the custom passes of every camera.
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly CommandBuffer s_PassBuffer = new CommandBuffer { name = "Custom passes" };

        public static void Tick(float deltaTime = 1F / 60F)
        {
            Time.Advance(deltaTime);
            CoroutineScheduler.Run(CoroutineScheduler.Phase.Update);
            RenderFrame();
        }

        private static void RenderFrame()
        {
            var context = new ScriptableRenderContext();
            Camera[] cameras = Camera.allCameras;
            RenderPipelineManager.RaiseBeginFrameRendering(context, cameras);
            foreach (var camera in cameras)
            {
                HDCamera hdCamera = HDCamera.GetOrCreate(camera);
                foreach (var volume in CustomPassVolume.activeVolumes)
                {
                    volume.Execute(context, s_PassBuffer, hdCamera);
                }
                Graphics.ExecuteCommandBuffer(s_PassBuffer);
                s_PassBuffer.Clear();
            }
            RenderPipelineManager.RaiseEndFrameRendering(context, cameras);
        }

        // Calls the assembly's [RuntimeInitializeOnLoadMethod] methods, as the engine does at start-up.
        public static void RunInitializeOnLoadMethods(Assembly assembly)
        {
            var flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var method in assembly.GetTypes().SelectMany(t => t.GetMethods(flags)))
            {
                if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)))
                {
                    method.Invoke(null, null);
                }
            }
        }
    }
}
