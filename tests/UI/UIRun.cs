using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using cohtml.Net;
using Colossal.IO.AssetDatabase;
using Colossal.Logging;
using Colossal.Tests.Pipeline;
using Colossal.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Colossal.Tests.UI
{
    /// <summary>
    /// The host's side for one test, in the host order: a main camera, the manager, a system serving a temporary
    /// folder (index.html, style.css, then files) as coui://ui/ when its handler is the default one, a view of url and the input system. Frame plays
    /// one frame; Dispose ends it all. tests/data/ui is the asset database "uitest".
    /// </summary>
    public sealed class UIRun : IDisposable
    {
        public static readonly string data = Path.Combine(TestFolder.data, "ui");

        static UIRun()
        {
            AssetDatabase.global.AddDatabase("uitest", data);
        }

        public readonly TestFolder folder = new TestFolder();
        public readonly UIManager manager;
        public readonly UISystem system;
        public readonly DefaultResourceHandler handler;
        public readonly UIView view;
        public readonly UIInputSystem input;
        private readonly ConcurrentQueue<(Level level, string message)> m_Logs = new ConcurrentQueue<(Level, string)>();
        private readonly List<GameObject> m_Objects = new List<GameObject>();
        private readonly List<InputDevice> m_Devices = new List<InputDevice>();

        public UIRun(bool developerMode = false, Func<UIView.Settings, UIView.Settings> viewSettings = null, Func<UISystem.Settings, UISystem.Settings> systemSettings = null, Action<TestFolder> files = null, string url = "coui://ui/index.html")
        {
            folder.Write("index.html", "<html><link rel=\"stylesheet\" href=\"style.css\"></html>");
            folder.Write("style.css", "body { color: black; }");
            files?.Invoke(folder);
            LogManager.messageLogged += OnLog;
            var camera = Add(new GameObject("Main Camera") { tag = "MainCamera" }).AddComponent<Camera>();

            manager = new UIManager(developerMode);
            var settings = UISystem.Settings.New;
            system = manager.CreateUISystem(systemSettings != null ? systemSettings(settings) : settings);
            handler = system.resourceHandler as DefaultResourceHandler;
            if (handler != null)
            {
                handler.coroutineHost = Add(new GameObject("UI Coroutines")).AddComponent<CoroutineHost>();
                system.AddHostLocation("ui", folder.path);
            }
            view = system.CreateView(url, viewSettings != null ? viewSettings(UIView.Settings.New) : UIView.Settings.New, camera);
            view.enabled = true;
            input = new UIInputSystem(system);
        }

        public View native => view.View;

        public T Add<T>() where T : InputDevice, new()
        {
            var device = InputSystem.AddDevice<T>();
            m_Devices.Add(device);
            return device;
        }

        private GameObject Add(GameObject gameObject)
        {
            m_Objects.Add(gameObject);
            return gameObject;
        }

        public void Frame(float deltaTime = 1F / 60F)
        {
            input.DispatchInputEvents();
            manager.Update();
            EngineLoop.Tick(deltaTime);
        }

        /// <summary>
        /// Plays frames until done holds (a watcher or a worker answers on its own thread).
        /// </summary>
        public bool FramesUntil(Func<bool> done, float deltaTime = 1F / 60F, int maxFrames = 300)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                Frame(deltaTime);
                if (done())
                    return true;
                Thread.Sleep(10);
            }
            return false;
        }

        public string Text(ResourceResponse response) => System.Text.Encoding.UTF8.GetString(response.Data);

        public byte[] DataFile(string name) => File.ReadAllBytes(Path.Combine(data, name));

        /// <summary>
        /// The UI log's messages at level, since the start or the last ClearLogs.
        /// </summary>
        public string[] Logged(Level level) => m_Logs.Where(l => l.level == level).Select(l => l.message).ToArray();

        public void ClearLogs() => m_Logs.Clear();

        private sealed class CoroutineHost : MonoBehaviour
        {
        }

        private void OnLog(string logger, Level level, string message)
        {
            if (logger == "UI")
                m_Logs.Enqueue((level, message));
        }

        /// <summary>
        /// Reads a stream reader the way the library does, from its start to its size.
        /// </summary>
        public static byte[] ReadAll(ISyncStreamReader reader)
        {
            uint size = reader.GetSize();
            IntPtr buffer = Marshal.AllocHGlobal((int)Math.Max(size, 1));
            try
            {
                uint read = reader.Read(0, buffer, size);
                var bytes = new byte[read];
                Marshal.Copy(buffer, bytes, 0, (int)read);
                return bytes;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                reader.Close();
            }
        }

        public void Dispose()
        {
            input.Dispose();
            manager.Dispose();
            foreach (var device in m_Devices)
                InputSystem.RemoveDevice(device);
            foreach (var gameObject in m_Objects)
                UnityEngine.Object.DestroyImmediate(gameObject);
            LogManager.messageLogged -= OnLog;
            folder.Dispose();
        }
    }
}
