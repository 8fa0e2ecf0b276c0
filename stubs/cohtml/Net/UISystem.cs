// Stand-in for Coherent Gameface (cohtml.Net.IUISystem, SystemSettings): a system that makes views, keeps its fonts and gamepads, and hands resource requests to its ResourceHandler.
using System;
using System.Collections.Generic;

namespace cohtml.Net
{
    public class SystemSettings : IDisposable
    {
        public bool EnableDebugger { get; set; }
        public int DebuggerPort { get; set; }
        public IResourceHandler ResourceHandler { get; set; }
        public ILocalizationManager LocalizationManagerInstance { get; set; }
        public ITextTransformationManager TextTransformationManager { get; set; }

        /// <summary>
        /// The handlers belong to the caller and are not disposed here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The state a gamepad was last given (read by a host).
    /// </summary>
    public class GamepadState
    {
        public string Name { get; internal set; }
        public uint AxesCount { get; internal set; }
        public uint ButtonsCount { get; internal set; }
        public float[] Axes { get; internal set; } = new float[0];
        public float[] Buttons { get; internal set; } = new float[0];
    }

    public class IUISystem : IDisposable
    {
        private readonly ILibrary m_Library;
        private readonly uint m_Id;
        private readonly IResourceHandler m_ResourceHandler;
        private readonly ITextTransformationManager m_TextTransformationManager;
        private readonly List<View> m_Views = new List<View>();
        private readonly List<string> m_Fonts = new List<string>();
        private readonly Dictionary<uint, GamepadState> m_Gamepads = new Dictionary<uint, GamepadState>();

        internal IUISystem(ILibrary library, uint id, SystemSettings settings)
        {
            m_Library = library;
            m_Id = id;
            // Copied, since the caller disposes the settings once the system exists.
            m_ResourceHandler = settings.ResourceHandler;
            m_TextTransformationManager = settings.TextTransformationManager;
            EnableDebugger = settings.EnableDebugger;
            DebuggerPort = settings.DebuggerPort;
        }

        internal ILibrary library => m_Library;
        internal IResourceHandler resourceHandler => m_ResourceHandler;

        public bool EnableDebugger { get; }
        public int DebuggerPort { get; }
        public bool IsDestroyed { get; private set; }
        public IReadOnlyList<string> RegisteredFonts => m_Fonts;
        public IReadOnlyDictionary<uint, GamepadState> Gamepads => m_Gamepads;

        public uint GetId()
        {
            return m_Id;
        }

        public void RegisterFont(string fontName)
        {
            m_Fonts.Add(fontName);
        }

        public void ClearCachedUnusedImages()
        {
        }

        public View CreateView(ViewSettings settings, uint systemId)
        {
            var view = new View(this, m_Library.NextViewId(), settings);
            m_Views.Add(view);
            m_Library.Log(Severity.Info, $"View {view.GetId()} created in system {m_Id}");
            return view;
        }

        /// <summary>
        /// Views whose load is still waiting (not yet advanced) issue their requests here.
        /// </summary>
        public void Advance(double timeMilliseconds)
        {
            foreach (var view in m_Views.ToArray())
                view.IssuePendingLoad();
        }

        public void RegisterGamepad(uint id, string name, uint axesCount, uint buttonsCount)
        {
            m_Gamepads[id] = new GamepadState { Name = name, AxesCount = axesCount, ButtonsCount = buttonsCount };
        }

        public void UpdateGamepadState(uint id, float[] axes, float[] buttons)
        {
            if (m_Gamepads.TryGetValue(id, out var state))
            {
                state.Axes = (float[])axes.Clone();
                state.Buttons = (float[])buttons.Clone();
            }
        }

        public void UnregisterGamepad(uint id)
        {
            m_Gamepads.Remove(id);
        }

        /// <summary>
        /// Host's side: asks the system's text transformation manager for a case mapping, the way
        /// a page with a CSS text-transform does. Null when the manager does not handle it.
        /// </summary>
        public string TransformText(CaseOperation operation, string text)
        {
            if (m_TextTransformationManager == null)
                return null;
            var result = new TransformationResult();
            var bytes = (uint)System.Text.Encoding.UTF8.GetByteCount(text);
            return m_TextTransformationManager.CaseMapCharacters(operation, text, bytes, result) ? result.Text : null;
        }

        internal void RemoveView(View view)
        {
            m_Views.Remove(view);
        }

        internal void Log(Severity severity, string message)
        {
            m_Library.Log(severity, message);
        }

        public void Destroy()
        {
            IsDestroyed = true;
            m_Library.Log(Severity.Info, $"System {m_Id} destroyed");
        }

        public void Dispose()
        {
            m_Views.Clear();
        }
    }
}
