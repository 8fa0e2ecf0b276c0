/*
 * Owns the single cohtml library instance for the process and the UI systems created from it. The
 * constructor loads Settings through the asset database, adds an HDRP custom pass that blits UI
 * after post-processing, initializes the native library with a listener that forwards work to a
 * task scheduler, and prepends the native plugin folder to PATH. UI systems are created and
 * destroyed through this class and kept in creation order. Update ticks each system and then lets
 * the plugin process resources. Dispose tears everything down in dependency order and clears the
 * singleton.
 */
using Colossal.IO.AssetDatabase;
using Colossal.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Colossal.UI
{
    public class UIManager : IDisposable
    {
        const string kSectionName = "====Custom Passes====";
        /// <summary>
        /// Passed to Library.Initialize. CreateUISystem refuses to run when this is empty.
        /// </summary>
        const string kLicenseKey = "<cohtml-license-key>";
        /// <summary>
        /// Shared "UI" logger, also used by UILiveReload, with its errors kept out of the in-game
        /// UI.
        /// </summary>
        public static ILog log = LogManager.GetLogger("UI").SetShowsErrorsInUI(false);

        /// <summary>
        /// Set by the constructor and cleared at the end of Dispose. Constructing a second manager
        /// while one exists throws.
        /// </summary>
        private static UIManager s_Instance;

        public static UIManager instance => s_Instance;

        private TaskScheduler m_TaskScheduler;
        private cohtml.Net.ILibrary m_Library;
        public UnityPluginListener unityPluginListener { get; private set; }
        public bool shouldUseCSharpBackend { get; private set; }
        public bool enableMemoryTracking { get; private set; }
        private cohtml.UnityBackend m_Backend;
        public cohtml.UnityBackend RenderingBackend => m_Backend;

        private List<UISystem> m_UISystems = new();

        /// <summary>
        /// The first system created is the default, or null when there is none. These static
        /// accessors dereference instance, so they throw when no manager exists.
        /// </summary>
        public static UISystem defaultUISystem => instance.m_UISystems.Count > 0 ? instance.m_UISystems[0] : null;
        public static UIView defaultUIView => defaultUISystem?.defaultUIView;
        public static IReadOnlyList<UISystem> UISystems => instance.m_UISystems;

        private GameObject m_RenderingResources;
        Settings m_Settings;
        public Settings settings => m_Settings;
        /// <summary>
        /// Forwards native plugin callbacks. Released preloaded textures and dropped user images
        /// both go to the same delegate, and available work is queued on the singleton's task
        /// scheduler.
        /// </summary>
        public class UnityPluginListener : cohtml.Net.IUnityPluginListener
        {
            public Action<IntPtr> PreloadedTextureReleased;

            public override void OnPreloadedTextureReleased(IntPtr texturePtr)
            {
                PreloadedTextureReleased?.Invoke(texturePtr);
            }

            public override void OnUserImageDropped(IntPtr texturePtr)
            {
                PreloadedTextureReleased?.Invoke(texturePtr);
            }

            public override void OnWorkAvailable(cohtml.Net.WorkType type)
            {
                UIManager.instance.ScheduleWork(type);
            }

            public override void Dispose()
            {
                // The delegate is cleared before the base Dispose, so any later callback invokes
                // nothing.
                PreloadedTextureReleased = null;
                base.Dispose();
            }
        }

        /// <summary>
        /// Settings start at the defaults from SetDefault and can be overwritten by saved values.
        /// textAtlasDimensions is not set there and stays (0,0) unless loaded.
        /// </summary>
        public class Settings
        {
            public bool useCSharpBackend { get; set; }
            public bool enableMemoryTracking { get; set; }

            public bool enableDebugger { get; set; }
            public int debuggerPort { get; set; }

            public bool liveReload { get; set; }

            public cohtml.Net.Severity loggingSeverity { get; set; }
            public bool useDedicatedLayoutThread { get; set; }
            public string defaultStyleFontFamily { get; set; }
            public float pathTessellationThresholdRatio { get; set; }
            public bool allowMultipleRenderingThreads { get; set; }
            public bool setRenderingResourcesDebugNames { get; set; }
            public bool allowMultithreadedCommandProcessing { get; set; }
            public uint2 textAtlasDimensions { get; set; }
            public string developerOptions { get; set; }

            public Settings()
            {
                SetDefault();
            }

            public void SetDefault()
            {
                useCSharpBackend = false;
                enableMemoryTracking = false;
                loggingSeverity = cohtml.Net.Severity.Info;
                useDedicatedLayoutThread = true;
                defaultStyleFontFamily = "Droid Sans";
                pathTessellationThresholdRatio = 1.5f;
                allowMultipleRenderingThreads = false;
                setRenderingResourcesDebugNames = false;
                allowMultithreadedCommandProcessing = false;
                developerOptions = string.Empty;

                enableDebugger = false;
                liveReload = false;
                debuggerPort = 9444;
            }

            /// <summary>
            /// Maps these settings onto native LibraryParams with the shared log handler, file
            /// reader and persistent data path. developerOptions is copied into unmanaged ANSI
            /// memory, and null becomes an empty string.
            /// </summary>
            internal cohtml.Net.ILibraryParams ToNativeSettings()
            {
                var nativeSettings = new cohtml.Net.LibraryParams
                {
                    LoggingSeverity = loggingSeverity,
                    LogHandler = CoLogHandler.Instance,
                    FileSystemReader = FileReader.Reader,
                    WritableDirectory = Application.persistentDataPath,
                    UseDedicatedLayoutThread = useDedicatedLayoutThread,
                    ResourceThreadsCountHint = TaskScheduler.ThreadCount,
                    DefaultStyleFontFamily = defaultStyleFontFamily,

                    RenoirLibraryParams = new cohtml.Net.CommonRenderingLibraryParams
                    {
                        PathTessellationThresholdRatio = pathTessellationThresholdRatio,
                        AllowMultipleRenderingThreads = allowMultipleRenderingThreads,
                        TextAtlasWidth = textAtlasDimensions.x,
                        TextAtlasHeight = textAtlasDimensions.y,
                        SetRenderingResourcesDebugNames = setRenderingResourcesDebugNames,
                        AllowMultithreadedCommandProcessing = allowMultithreadedCommandProcessing,
                        DeveloperOptions = Marshal.StringToHGlobalAnsi(developerOptions ?? string.Empty)
                    }
                };


                return nativeSettings;
            }
        }

        public UIManager(bool developerMode)
        {
            if (s_Instance != null)
                throw new NotSupportedException("Only one UIManager can exist");

            log.Trace("Creating UIManager");
            s_Instance = this;

            // developerMode seeds the debugger, memory tracking and live reload. The object is
            // then passed to LoadSettings, so stored values may replace them.
            m_Settings = new Settings
            {
                enableDebugger = developerMode,
                enableMemoryTracking = developerMode,
                liveReload = developerMode,
            };
            AssetDatabase.global.LoadSettings("UIManager Settings", m_Settings, m_Settings);
            // Read once here. Later changes to settings do not change the backend choice or the
            // memory-tracking choice.
            this.shouldUseCSharpBackend = m_Settings.useCSharpBackend;
            log.TraceFormat("Using CSharp backend: {0}", this.shouldUseCSharpBackend);
            this.enableMemoryTracking = m_Settings.enableMemoryTracking;
            log.TraceFormat("Memory tracking enabled: {0}", this.enableMemoryTracking);

            // Order matters: the render pass exists before the library, and PATH is changed last.
            CreateRenderingResources();
            CreateLibrary();
            SetDependenciesPath();
        }

        private void CreateRenderingResources()
        {
            // Spawned under the custom-pass section and marked DontSave so it is never written
            // into a scene.
            m_RenderingResources = OrderedGameObjectSpawner.Get(kSectionName).Create("UIRendering");
            m_RenderingResources.hideFlags = HideFlags.DontSave;
            m_RenderingResources.layer = LayerMask.NameToLayer("UI");
            var customPassVolume = m_RenderingResources.AddComponent<CustomPassVolume>();
            customPassVolume.priority = 0;
            customPassVolume.injectionPoint = CustomPassInjectionPoint.AfterPostProcess;

            // The blit pass neither clears nor binds target buffers and runs after
            // post-processing, with priority 0.
            var uiPass = customPassVolume.AddPassOfType<UIBlitPass>() as UIBlitPass;
            uiPass.name = "UI Blit Pass";
            uiPass.clearFlags = UnityEngine.Rendering.ClearFlag.None;
            uiPass.targetColorBuffer = CustomPass.TargetBuffer.None;
            uiPass.targetDepthBuffer = CustomPass.TargetBuffer.None;

            uiPass.enabled = true; // enable the pass to start rendering
        }

        /// <summary>
        /// Returns the first enabled view that has a texture and renders to this camera, searching
        /// enabled systems in creation order and then each system's views.
        /// </summary>
        public bool TryGetViewForCamera(HDCamera hdCamera, out UIView outUiView)
        {
            foreach (var uiSystem in m_UISystems)
            {
                if (uiSystem.enabled)
                {
                    foreach (var uiView in uiSystem.UIViews)
                    {
                        if (uiView.ViewTexture != null && uiView.enabled && hdCamera.camera == uiView.RenderingCamera)
                        {
                            outUiView = uiView;
                            return true;
                        }
                    }
                }
            }

            outUiView = null;
            return false;
        }

        private void CreateLibrary()
        {
            // The listener must exist before Initialize, which receives it, and memory tracking is
            // set before the library starts.
            unityPluginListener = new UnityPluginListener();
            cohtml.Library.LoadModuleDependencies();

            cohtml.Net.UnityPlugin.EnableMemoryTracking(this.enableMemoryTracking);
            cohtml.Net.UnityPlugin.SetUnityVersion(Application.unityVersion);

            m_Library = cohtml.Net.Library.Initialize(kLicenseKey, m_Settings.ToNativeSettings(), unityPluginListener);

            m_TaskScheduler = new TaskScheduler();
            m_TaskScheduler.Start();

            // The managed rendering backend is created only when requested. The plugin's
            // multithread awareness follows the same flag.
            if (shouldUseCSharpBackend)
            {
                m_Backend = new cohtml.UnityBackend();
                m_Backend.Initialize();
            }

            cohtml.Net.UnityPlugin.Instance.SetLibraryMultithreadAwareness(shouldUseCSharpBackend);
            cohtml.Net.UnityPlugin.Instance.SetShouldUseCSharpBackend(shouldUseCSharpBackend);
        }

        private static string GetPluginsFolderPath()
        {
            string path = "Plugins";
            string dataPath = Application.dataPath;

            // Pointer size picks the folder: on a 64-bit process this yields
            // dataPath/Plugins/x86_64.
            string subFolder = IntPtr.Size == 4 ? "x86" : "x86_64";
            path = Path.Combine(path, subFolder);
            return Path.Combine(dataPath, path);
        }

        private static void SetDependenciesPath()
        {
            var extensionsPath = GetPluginsFolderPath();
            var currentProcessPath = Environment.GetEnvironmentVariable("PATH");
            // The Contains check keeps repeated calls from prepending the folder twice.
            if (!currentProcessPath.Contains(extensionsPath))
                Environment.SetEnvironmentVariable("PATH", $"{extensionsPath}{Path.PathSeparator}{currentProcessPath}");
        }

        private static void RestoreProcessPath()
        {
            var extensionsPath = GetPluginsFolderPath();
            var currentProcessPath = Environment.GetEnvironmentVariable("PATH");
            // Removes every occurrence of the folder followed by the path separator, which is the
            // form SetDependenciesPath prepends.
            if (currentProcessPath.Contains(extensionsPath))
                Environment.SetEnvironmentVariable("PATH", currentProcessPath.Replace($"{extensionsPath}{Path.PathSeparator}", ""));
        }

        public UISystem CreateUISystem(UISystem.Settings settings)
        {
            // Both ARGB32 and Depth render textures are required. If either is missing, it throws
            // before any native system is created.
            if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGB32))
            {
                throw new ApplicationException("ARGB32 render texture format is not supported by the graphics device. Cohtml can't function properly without such render texture.");
            }
            if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.Depth))
            {
                throw new ApplicationException("Depth render texture format is not supported by the graphics device. Cohtml can't function properly without such render texture.");
            }
            if (string.IsNullOrEmpty(kLicenseKey))
            {
                // With an empty license key, the whole manager is disposed before throwing.
                Dispose();
                throw new ApplicationException("You must supply a license key in order to start the library! Follow the instructions in the manual for editing the License.cs file.");
            }

            // The native settings are disposed when this method returns, after CreateSystem has
            // used them.
            using var nativeSettings = settings.ToNativeSettings();
            var uiSystem = new UISystem(settings, instance.m_Library.CreateSystem(nativeSettings));
            m_UISystems.Add(uiSystem);
            return uiSystem;
        }

        public void DestroyUISystem(UISystem system)
        {
            // The system is disposed even if it was not in the list.
            m_UISystems.Remove(system);
            system.Dispose();
        }

        public void Update()
        {
            // Systems update in creation order, then plugin resources are processed once per call.
            foreach (var system in m_UISystems)
            {
                system.Update();
            }
            cohtml.Net.UnityPlugin.Instance.ProcessResources();
        }

        public void Dispose()
        {
            log.Trace("Disposing UIManager");
            // Teardown order: PATH, systems, plugin quit, render object, scheduler, library,
            // listener, then the file reader, stream readers and log handler. The singleton is
            // cleared last so a new manager can be built.
            RestoreProcessPath();
            foreach (var system in m_UISystems)
            {
                system.Dispose();
            }
            m_UISystems.Clear();

            cohtml.Net.UnityPlugin.Instance.OnApplicationQuit();

            // destroy rendering resources
            CoreUtils.Destroy(m_RenderingResources);

            // destroy scheduler, library and listener

            if (m_TaskScheduler != null)
            {
                m_TaskScheduler.Dispose();
                m_TaskScheduler = null;
            }

            if (m_Library != null)
            {
                m_Library.Dispose();
                m_Library = null;
            }

            if (unityPluginListener != null)
            {
                unityPluginListener.Dispose();
                unityPluginListener = null;
            }
            ((cohtml.Net.IFileManipulator)FileReader.Reader).Dispose();
            StreamReader.DisposeReaders();
            CoLogHandler.Instance.Dispose();

            s_Instance = null;
        }

        public void ExecuteWork(cohtml.Net.WorkType type)
        {
            // Runs the given work type synchronously on the calling thread.
            m_Library.ExecuteWork(type, cohtml.Net.WorkExecutionMode.ExecuteSynchronously);
        }

        public void ScheduleWork(cohtml.Net.WorkType type)
        {
            // Queues the work type on the task scheduler started in CreateLibrary.
            m_TaskScheduler.ScheduleTask(type);
        }
    }
}
