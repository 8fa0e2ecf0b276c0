// Stand-in for Coherent Gameface (cohtml.Net.UnityPlugin, RenderEvents, RenderEventType): the native rendering plugin's entry points; they render nothing and keep what they were given.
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

        public static bool MemoryTrackingEnabled { get; private set; }
        public static string UnityVersion { get; private set; }

        public bool LibraryMultithreadAware { get; private set; }
        public bool ShouldUseCSharpBackend { get; private set; }
        public bool ApplicationQuit { get; private set; }
        public int ProcessResourcesCount { get; private set; }
        public int LastRenderEvent { get; private set; }
        public int RenderEventCount { get; private set; }
        public IntPtr RenderTexture { get; private set; }
        public IntPtr UserBackground { get; private set; }

        public static void EnableMemoryTracking(bool enable)
        {
            MemoryTrackingEnabled = enable;
        }

        public static void SetUnityVersion(string version)
        {
            UnityVersion = version;
        }

        public void SetLibraryMultithreadAwareness(bool aware)
        {
            LibraryMultithreadAware = aware;
        }

        public void SetShouldUseCSharpBackend(bool value)
        {
            ShouldUseCSharpBackend = value;
        }

        public void ProcessResources()
        {
            ProcessResourcesCount++;
        }

        public void OnApplicationQuit()
        {
            ApplicationQuit = true;
        }

        public void UnityRenderEvent(int eventId)
        {
            LastRenderEvent = eventId;
            RenderEventCount++;
        }

        public void SetRenderTextureData(IntPtr texture, uint width, uint height, uint antiAliasing, uint isWide)
        {
            RenderTexture = texture;
        }

        public void SetUserBackground(uint systemId, uint viewId, IntPtr texture, uint width, uint height, int pixelFormat, uint multisamplingLevel)
        {
            UserBackground = texture;
        }
    }
}
