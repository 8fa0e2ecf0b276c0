// Stand-in for Coherent Gameface (cohtml.Net.UnityPlugin, RenderEvents, RenderEventType): the native rendering plugin's entry points; they render nothing.
using System;

namespace cohtml.Net
{
    public enum RenderEventType
    {
        ThreadInit,
        FrameStart,
        FrameEnd,
        CreateRenderingTask,
        SetTexture,
        RenderingTick,
        RemoveRenderingTask,
        ThreadTeardown
    }

    public static class RenderEvents
    {
        /// <summary>
        /// Packs the event type (top 8 bits), system id (next 8) and view id (low 16) into one id.
        /// </summary>
        public static int MakeEvent(RenderEventType type, uint systemId, uint viewId)
        {
            return ((int)type << 24) | (int)((systemId & 0xFF) << 16) | (int)(viewId & 0xFFFF);
        }
    }

    public class UnityPlugin
    {
        private static readonly UnityPlugin s_Instance = new UnityPlugin();

        public static UnityPlugin Instance => s_Instance;

        public static void EnableMemoryTracking(bool enable)
        {
        }

        public static void SetUnityVersion(string version)
        {
        }

        public void SetLibraryMultithreadAwareness(bool aware)
        {
        }

        public void SetShouldUseCSharpBackend(bool value)
        {
        }

        public void ProcessResources()
        {
        }

        public void OnApplicationQuit()
        {
        }

        public void UnityRenderEvent(int eventId)
        {
        }

        public void SetRenderTextureData(IntPtr texture, uint width, uint height, uint antiAliasing, uint isWide)
        {
        }

        public void SetUserBackground(uint systemId, uint viewId, IntPtr texture, uint width, uint height, int pixelFormat, uint multisamplingLevel)
        {
        }
    }
}
