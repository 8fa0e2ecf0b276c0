// Stand-in for the Unity engine's player loop (not a Unity API): the host of a library calls Tick once per frame to play the engine's part: advance Time, resume coroutines, then raise the render pipeline's frame events with the custom passes of every camera.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly CommandBuffer s_PassBuffer = new CommandBuffer { name = "Custom passes" };

        // Coroutines still running, so a host can tick until its requests are answered.
        public static int runningCoroutines => CoroutineScheduler.runningCount;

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

        // Calls the assembly's [RuntimeInitializeOnLoadMethod] methods in the engine's order of load types.
        public static void RunInitializeOnLoadMethods(Assembly assembly)
        {
            RuntimeInitializeLoadType[] order =
            {
                RuntimeInitializeLoadType.SubsystemRegistration,
                RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen,
                RuntimeInitializeLoadType.BeforeSceneLoad,
                RuntimeInitializeLoadType.AfterSceneLoad,
            };
            var methods = assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.attribute != null && x.method.GetParameters().Length == 0)
                .ToList();
            foreach (var loadType in order)
            {
                foreach (var (method, attribute) in methods)
                {
                    if (attribute.loadType == loadType)
                    {
                        method.Invoke(null, null);
                    }
                }
            }
        }
    }
}
