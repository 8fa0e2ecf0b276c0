// Stand-in for Coherent Gameface (cohtml.Net.Library, ILibrary, library params, WorkType): a library that makes systems and hands out work items; it renders nothing and makes or checks no licence key.
using System;
using System.Collections.Generic;

namespace cohtml.Net
{
    public enum Severity
    {
        Trace,
        Debug,
        Info,
        Warning,
        AssertFailure,
        Error
    }

    public enum WorkType
    {
        Resources,
        Layout
    }

    public enum WorkExecutionMode
    {
        ExecuteSynchronously
    }

    public interface ILibraryParams
    {
    }

    public class LibraryParams : ILibraryParams
    {
        public Severity LoggingSeverity { get; set; }
        public LogHandler LogHandler { get; set; }
        public IFileManipulator FileSystemReader { get; set; }
        public string WritableDirectory { get; set; }
        public bool UseDedicatedLayoutThread { get; set; }
        public uint ResourceThreadsCountHint { get; set; }
        public string DefaultStyleFontFamily { get; set; }
        public CommonRenderingLibraryParams RenoirLibraryParams { get; set; }
    }

    public class CommonRenderingLibraryParams
    {
        public float PathTessellationThresholdRatio { get; set; }
        public bool AllowMultipleRenderingThreads { get; set; }
        public uint TextAtlasWidth { get; set; }
        public uint TextAtlasHeight { get; set; }
        public bool SetRenderingResourcesDebugNames { get; set; }
        public bool AllowMultithreadedCommandProcessing { get; set; }
        public IntPtr DeveloperOptions { get; set; }
    }

    public static class Library
    {
        /// <summary>
        /// The library Initialize made, until it is disposed (read by a host to follow its work).
        /// </summary>
        public static ILibrary Current { get; private set; }

        /// <summary>
        /// Any licence string is accepted: the stand-in makes and checks no key.
        /// </summary>
        public static ILibrary Initialize(string licenseKey, ILibraryParams parameters, IUnityPluginListener listener)
        {
            Current = new ILibrary(parameters as LibraryParams ?? new LibraryParams(), listener);
            Current.Log(Severity.Info, "Library initialized");
            return Current;
        }

        internal static void Release(ILibrary library)
        {
            if (Current == library)
                Current = null;
        }
    }

    /// <summary>
    /// Systems post work items (layout on each view advance, resource processing on each finished
    /// response) and announce them through the plugin listener; ExecuteWork takes them off the queue.
    /// </summary>
    public class ILibrary : IDisposable
    {
        private readonly object m_Lock = new object();
        private readonly LibraryParams m_Params;
        private IUnityPluginListener m_Listener;
        private readonly Dictionary<WorkType, int> m_PendingWork = new Dictionary<WorkType, int>();
        private readonly Dictionary<WorkType, int> m_ExecutedWork = new Dictionary<WorkType, int>();
        private uint m_NextSystemId = 1;
        private uint m_NextViewId = 1;
        private uint m_NextRequestId = 1;

        internal ILibrary(LibraryParams parameters, IUnityPluginListener listener)
        {
            m_Params = parameters;
            m_Listener = listener;
        }

        internal IUnityPluginListener listener => m_Listener;

        public IUISystem CreateSystem(SystemSettings settings)
        {
            uint id;
            lock (m_Lock)
                id = m_NextSystemId++;
            var system = new IUISystem(this, id, settings);
            Log(Severity.Info, $"System {id} created");
            return system;
        }

        /// <summary>
        /// This stub runs no work and ignores mode, unlike Gameface, which executes the queued work
        /// of that type. It only adds the pending count for type to its executed count, then sets
        /// the pending count to zero.
        /// </summary>
        public void ExecuteWork(WorkType type, WorkExecutionMode mode)
        {
            lock (m_Lock)
            {
                m_PendingWork.TryGetValue(type, out int pending);
                m_ExecutedWork.TryGetValue(type, out int executed);
                m_PendingWork[type] = 0;
                m_ExecutedWork[type] = executed + pending;
            }
        }

        public int GetPendingWorkCount(WorkType type)
        {
            lock (m_Lock)
                return m_PendingWork.TryGetValue(type, out int count) ? count : 0;
        }

        public int GetExecutedWorkCount(WorkType type)
        {
            lock (m_Lock)
                return m_ExecutedWork.TryGetValue(type, out int count) ? count : 0;
        }

        internal void PostWork(WorkType type)
        {
            IUnityPluginListener listener;
            lock (m_Lock)
            {
                m_PendingWork.TryGetValue(type, out int pending);
                m_PendingWork[type] = pending + 1;
                listener = m_Listener;
            }
            listener?.OnWorkAvailable(type);
        }

        internal uint NextViewId()
        {
            lock (m_Lock)
                return m_NextViewId++;
        }

        internal uint NextRequestId()
        {
            lock (m_Lock)
                return m_NextRequestId++;
        }

        internal void Log(Severity severity, string message)
        {
            var handler = m_Params.LogHandler;
            if (handler != null && severity >= m_Params.LoggingSeverity)
                handler.WriteLog(severity, message, (ulong)message.Length);
        }

        public void Dispose()
        {
            Log(Severity.Info, "Library uninitialized");
            lock (m_Lock)
                m_Listener = null;
            Library.Release(this);
        }
    }
}
