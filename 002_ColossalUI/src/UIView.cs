/*
 * Drives one HTML view from the native UI runtime inside Unity: it owns the RenderTexture the view
 * draws into and a material that samples it, and it tells the rendering plugin when to create,
 * retarget, tick and remove the view's rendering task. The constructor builds the material,
 * registers the task and sizes the target; Update advances the view's clock, Draw keeps the target
 * valid and sized and raises a render tick, and Dispose tears everything down in reverse. Every
 * plugin event goes either straight to UnityPlugin or through GL.IssuePluginEvent, chosen by
 * UIManager's C# backend flag. UrlQuery, alongside, turns URL query strings into a multi-valued
 * collection with typed readers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using cohtml.Net;
using renoir;
using Colossal.IO.AssetDatabase;
using Colossal.Localization;
using Colossal.Logging;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;


namespace Colossal.UI
{
    public class UIView : IDisposable
    {
        /// <summary>
        /// Creation options for a view. The listener and text input handler are created lazily and
        /// disposed with the settings. Because this is a struct, a handler created lazily on a copy
        /// is stored only in that copy; UIView keeps its own copy in m_Settings.
        /// </summary>
        public struct Settings : IDisposable
        {
            public uint width;
            public uint height;
            public bool acceptsInput;
            public bool enableComplexTextLayout;
            public bool enableComplexCSSSelectorsStyling;
            public bool isTransparent;
            public bool pixelPerfect;
            public bool liveReload;
            public string liveReloadUrl;
            public int devServerPort;
            public bool wideTextures;
            public bool enableBackdropFilter;

            private ViewListener m_Listener;
            private TextInputHandler m_TextInputHandler;

            /// <summary>
            /// Reads UIManager.instance.settings, so it can only be used once the UI manager
            /// instance exists.
            /// </summary>
            public static Settings New => new Settings
            {
                width = 1280,
                height = 720,
                acceptsInput = true,
                enableComplexTextLayout = true,
                enableComplexCSSSelectorsStyling = true,
                isTransparent = true,
                pixelPerfect = true,
                liveReload = UIManager.instance.settings.liveReload,
                liveReloadUrl = "assetdb://gameui/Static/reload.html",
                devServerPort = 9000,
                wideTextures = false,
                enableBackdropFilter = true,
            };

            public ViewListener listener
            {
                get
                {
                    if (m_Listener == null)
                    {
                        m_Listener = new ViewListener();
                    }

                    return m_Listener;
                }

                set => m_Listener = value;
            }

            public TextInputHandler textInputHandler
            {
                get
                {
                    if (m_TextInputHandler == null)
                    {
                        m_TextInputHandler = new TextInputHandler();
                    }

                    return m_TextInputHandler;
                }

                set => m_TextInputHandler = value;
            }

            /// <summary>
            /// Reading listener and textInputHandler here forces their lazy creation, so the native
            /// settings never receive null handlers. Only size, the two styling flags and the
            /// backend flag are copied; the remaining fields act only on the managed side.
            /// </summary>
            public ViewSettings ToNativeSettings()
            {
                return new ViewSettings
                {
                    Width = width,
                    Height = height,
                    EnableComplexTextLayout = enableComplexTextLayout,
                    EnableComplexCSSSelectorsStyling = enableComplexCSSSelectorsStyling,
                    Listener = listener,
                    TextInputHandler = textInputHandler,
                    ExecuteCommandProcessingWithLayout = UIManager.instance.shouldUseCSharpBackend
                };
            }

            /// <summary>
            /// Only handlers that were actually created are disposed; nulling them lets a later
            /// getter build fresh ones.
            /// </summary>
            public void Dispose()
            {
                m_Listener?.Dispose();
                m_Listener = null;

                m_TextInputHandler?.Dispose();
                m_TextInputHandler = null;
            }
        }

        private static ILog log = UIManager.log;

        private Settings m_Settings;
        private View m_View;
        private UISystem m_UISystem;
        /// <summary>
        /// Holds the native texture pointer from the last SetRenderTarget call, taken before any
        /// GCHandle substitution.
        /// </summary>
        private IntPtr m_LastSetViewTexturePtr;
        /// <summary>
        /// Set when a new render target is bound, which turns continuous repaint on; the next Draw
        /// clears it and turns repaint off again, so the view repaints continuously until the next
        /// enabled Draw after each target change.
        /// </summary>
        private bool m_ShouldRedraw;
        private string m_Url;
        private RenderTexture m_ViewTexture;
        private Material m_RenderMaterial;
        private Camera m_RenderingCamera;
        private AudioSubscriber m_AudioSubscriber;
        private ILiveReload m_LiveReload;
        private int m_Width;
        private int m_Height;
        private bool m_Enabled;
        /// <summary>
        /// Holds either the camera target's native texture pointer or a GCHandle pointer to it,
        /// depending on the backend; zero until UpdateUserBackground runs.
        /// </summary>
        private IntPtr m_UserBackgroundPtr;
        /// <summary>
        /// For the C# backend, keeps a handle to the current RenderTexture; each SetRenderTarget
        /// frees the previous one before allocating a new one.
        /// </summary>
        private GCHandle m_ViewTextureHandle;
        private AudioSource m_AudioSource;

        public RenderTexture viewTexture => m_ViewTexture;

        public View View => m_View;

        public ViewListener Listener => m_Settings.listener;
        public Material RenderMaterial => m_RenderMaterial;
        public UISystem uiSystem => m_UISystem;
        public bool enableBackdropFilter => m_Settings.enableBackdropFilter;
        public bool wideTextures => m_Settings.wideTextures;
        public bool isUserBackgroundInitialized => m_UserBackgroundPtr != IntPtr.Zero;

        /// <summary>
        /// Both setters go through Resize, so values are clamped to at least 1 and the target is
        /// rebuilt only when the size really changes.
        /// </summary>
        public int width
        {
            get { return m_Width; }
            set { Resize(value, m_Height); }
        }

        public int height
        {
            get { return m_Height; }
            set { Resize(m_Width, value); }
        }

        public Texture ViewTexture => m_ViewTexture;

        /// <summary>
        /// Without an explicit camera, pixel-perfect sizing follows whatever Camera.main is at the
        /// time of the call.
        /// </summary>
        public Camera RenderingCamera => m_RenderingCamera == null ? Camera.main : m_RenderingCamera;

        public AudioSource AudioSource { get; set; }

        /// <summary>
        /// Gates Update's Advance and all of Draw. The field starts false, so a new view neither
        /// advances nor renders until this is set to true.
        /// </summary>
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                m_Enabled = value;
                log.DebugFormat("View {0} {1}", id, m_Enabled ? "enabled" : "disabled");
            }
        }

        public uint id { get; private set; }
        public string liveReloadUrl => m_Settings.liveReloadUrl;
        public int devServerPort => m_Settings.devServerPort;
        public bool acceptsInput => m_Settings.acceptsInput;
        public TextInputHandler textInputHandler => m_Settings.textInputHandler;

        // For reflection only
        private UIView()
        { }

        /// <summary>
        /// The material is created before the first Resize because RecreateViewTexture binds the
        /// texture to it only when it exists. m_Width and m_Height start at 0, and Resize clamps to
        /// at least 1, so the first Resize here always builds a target.
        /// </summary>
        internal UIView(UISystem uiSystem, View view, Settings settings, Camera camera = null)
        {
            m_Settings = settings;
            m_UISystem = uiSystem;
            m_View = view;
            m_RenderingCamera = camera;
            // This id, paired with the system id, addresses every plugin event and names the
            // texture and material.
            id = m_View.GetId();
            m_AudioSubscriber = new AudioSubscriber(this);
            m_AudioSubscriber.Subscribe();
            if (m_Settings.liveReload)
            {
                m_LiveReload = new UILiveReload(this);
            }

            CreateRenderMaterial();
            // The C# backend is called directly; otherwise the event is queued through Unity's
            // plugin event call for the render thread.
            if (UIManager.instance.shouldUseCSharpBackend)
            {
                UnityPlugin.Instance.UnityRenderEvent(
                    RenderEvents.MakeEvent(RenderEventType.CreateRenderingTask, m_UISystem.id, id));
            }
            else
            {
                GL.IssuePluginEvent(RenderEvents.MakeEvent(RenderEventType.CreateRenderingTask, m_UISystem.id, id));
            }

            // Pixel-perfect sizing takes the camera's pixel size, for example 1920x1080. If
            // pixelPerfect is set but there is no camera at all, the settings size is used
            // instead.
            if (RenderingCamera != null && m_Settings.pixelPerfect)
            {
                if (GetCamSize(out int width, out int height))
                {
                    Resize(width, height);
                }
            }
            else
            {
                // Without pixel-perfect sizing, the target takes the size given in the settings.
                Resize((int)m_Settings.width, (int)m_Settings.height);
            }

            log.DebugFormat("UIView {0} created (Camera: {1})", id, RenderingCamera != null ? RenderingCamera.name : null);
        }

        /// <summary>
        /// If the shader is missing, the error is logged and m_RenderMaterial stays null.
        /// RecreateViewTexture checks for that before binding a texture.
        /// </summary>
        private void CreateRenderMaterial()
        {
            Shader shader = Shader.Find("Coherent/ViewShader");
            if (shader == null)
            {
                log.Error("No shader found");
                return;
            }

            SetRenderMaterial(shader);
        }

        /// <summary>
        /// HideAndDontSave keeps the material out of the hierarchy and out of saved scenes, so it
        /// lives until Dispose destroys it explicitly.
        /// </summary>
        private void SetRenderMaterial(Shader shader)
        {
            m_RenderMaterial = new Material(shader)
            {
                name = "CoherentRenderMaterial" + id.ToString(), hideFlags = HideFlags.HideAndDontSave
            };

            // The 2.2 multiplier is applied only with a linear color space and either the C#
            // backend or PS5; otherwise the shader's own value stays.
            if ((UIManager.instance.shouldUseCSharpBackend || Application.platform == RuntimePlatform.PS5) &&
                QualitySettings.activeColorSpace == ColorSpace.Linear)
            {
                m_RenderMaterial.SetFloat("_ColorMultiplier", 2.2f);
            }

            // During construction ViewTexture is still null here. The real texture is bound later
            // by RecreateViewTexture.
            m_RenderMaterial.SetTexture("_MainTex", ViewTexture);
        }

        public string url
        {
            get => m_Url;
            set
            {
                // Null, empty or unchanged URLs are ignored, so assigning the current URL again
                // does not reload the page.
                if (!string.IsNullOrEmpty(value) && m_Url != value)
                {
                    m_Url = value;
                    m_View.LoadURL(m_Url);
                    m_LiveReload?.StartWatch(m_Url);
                    log.InfoFormat("UIView {0} url set to {1}", id, m_Url);
                }
            }
        }

        /// <summary>
        /// Time is passed as unscaled milliseconds, for example 12.5 s becomes 12500.0, so a time
        /// scale of 0 does not freeze the UI. Live reload keeps polling even while the view is
        /// disabled.
        /// </summary>
        public void Update()
        {
            if (enabled)
            {
                m_View.Advance(m_UISystem.id, Time.unscaledTime * 1000.0);
            }

            m_LiveReload?.Update();
        }

        /// <summary>
        /// The old texture is destroyed before the new one is made. wideTextures selects ARGBHalf
        /// over ARGB32, and no depth buffer is requested.
        /// </summary>
        private void RecreateViewTexture(int width, int height)
        {
            if (m_ViewTexture != null)
            {
                CoreUtils.Destroy(m_ViewTexture);
                m_ViewTexture = null;
            }

            m_ViewTexture = new RenderTexture(width, height, 0, m_Settings.wideTextures ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
            {
                name = "CoherentRenderTexture" + id.ToString(), hideFlags = HideFlags.HideAndDontSave
            };
            m_ViewTexture.Create();

            // Clears the new texture to transparent black, then restores the previously active
            // target so that other rendering is not redirected.
            RenderTexture active = RenderTexture.active;
            RenderTexture.active = m_ViewTexture;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = active;

            if (m_RenderMaterial != null)
            {
                m_RenderMaterial.SetTexture("_MainTex", m_ViewTexture);
            }
        }

        private void RecreateRenderTarget()
        {

            // Uses the current m_Width and m_Height, so Resize must store the new size before
            // calling this.
            RecreateViewTexture(width, height);

            SetRenderTarget(m_ViewTexture.GetNativeTexturePtr());
        }

        /// <summary>
        /// Reports -1x-1 and false when no camera is available; callers resize only on a true
        /// result.
        /// </summary>
        public bool GetCamSize(out int width, out int height)
        {
            if (RenderingCamera != null)
            {
                width = RenderingCamera.pixelWidth;
                height = RenderingCamera.pixelHeight;

                return true;
            }

            width = -1;
            height = -1;

            return false;
        }

        /// <summary>
        /// Hands the camera's target to the plugin as the view's background. The size comes from
        /// the texture, the format is converted to the runtime's pixel format, and multisampling is
        /// fixed at 1.
        /// </summary>
        internal void UpdateUserBackground(RenderTexture cameraTarget)
        {
            PixelFormat pixelFormat;
            uint multisamplingLevel;

            if (UIManager.instance.shouldUseCSharpBackend)
            {
                // The C# backend gets a GCHandle to the managed texture instead of a native
                // pointer; the handle of the previous background is freed first.
                if (m_UserBackgroundPtr != IntPtr.Zero)
                {
                    GCHandle.FromIntPtr(m_UserBackgroundPtr).Free();
                }

                GCHandle gcHandle = GCHandle.Alloc(cameraTarget);
                m_UserBackgroundPtr = GCHandle.ToIntPtr(gcHandle);
            }
            else
            {
                m_UserBackgroundPtr = cameraTarget.GetNativeTexturePtr();
            }

            pixelFormat = BackendUtilities.UnityToRenoirPixelFormat(cameraTarget.graphicsFormat);
            multisamplingLevel = 1;

            UnityPlugin.Instance.SetUserBackground(m_UISystem.id, id,
                m_UserBackgroundPtr, (uint)cameraTarget.width, (uint)cameraTarget.height, (int)pixelFormat,
                multisamplingLevel);
        }

        /// <summary>
        /// For the C# backend the native pointer is replaced by a GCHandle to the managed
        /// RenderTexture. The texture data (size, antialiasing, wide flag as 1 or 0) is stored
        /// before the SetTexture event is raised.
        /// </summary>
        private void SetRenderTarget(IntPtr viewTexturePtr)
        {
            m_LastSetViewTexturePtr = viewTexturePtr;
            if (UIManager.instance.shouldUseCSharpBackend)
            {
                if (m_ViewTextureHandle.IsAllocated)
                {
                    m_ViewTextureHandle.Free();
                }

                m_ViewTextureHandle = GCHandle.Alloc(m_ViewTexture);
                viewTexturePtr = GCHandle.ToIntPtr(m_ViewTextureHandle);
            }

            UnityPlugin.Instance.SetRenderTextureData(viewTexturePtr, (uint)m_ViewTexture.width,
                (uint)m_ViewTexture.height, (uint)m_ViewTexture.antiAliasing, (uint)(m_Settings.wideTextures ? 1 : 0));
            if (UIManager.instance.shouldUseCSharpBackend)
            {
                UnityPlugin.Instance.UnityRenderEvent(
                    RenderEvents.MakeEvent(RenderEventType.SetTexture, m_UISystem.id, id));
            }
            else
            {
                GL.IssuePluginEvent(RenderEvents.MakeEvent(RenderEventType.SetTexture, m_UISystem.id, id));
            }

            // Forces continuous repaint so the new, cleared target is filled; Draw switches it
            // back off.
            m_ShouldRedraw = true;
            m_View.ContinuousRepaint(m_ShouldRedraw);
        }

        /// <summary>
        /// Values are clamped first, so Resize(0, 720) becomes 1x720. An unchanged size returns
        /// early, which lets Draw call this every frame cheaply. The native view is resized before
        /// the texture it renders into is rebuilt.
        /// </summary>
        public void Resize(int width, int height)
        {
            width = Mathf.Max(1, width);
            height = Mathf.Max(1, height);
            if (width == m_Width && height == m_Height)
            {
                return;
            }

            m_Width = width;
            m_Height = height;

            m_View.Resize((uint)m_Width, (uint)m_Height);
            RecreateRenderTarget();
        }

        public void Draw()
        {
            if (!enabled)
            {
                return;
            }

            // Turns off the continuous repaint requested by the last SetRenderTarget.
            if (m_ShouldRedraw)
            {
                m_ShouldRedraw = false;
                m_View.ContinuousRepaint(m_ShouldRedraw);
            }

            // Rebuilds the texture and rebinds it to the plugin when its GPU resource is no longer
            // created.
            if (!m_ViewTexture.IsCreated())
            {
                RecreateRenderTarget();
            }

            // Following the camera size every frame makes the view track window or resolution
            // changes. The out variables shadow the width and height properties inside this
            // method.
            if (RenderingCamera != null && m_Settings.pixelPerfect &&
                GetCamSize(out int width, out int height))
            {
                Resize(width, height);
            }

            // Raised last, after the target is valid and correctly sized.
            if (UIManager.instance.shouldUseCSharpBackend)
            {
                UnityPlugin.Instance.UnityRenderEvent(
                    RenderEvents.MakeEvent(RenderEventType.RenderingTick, m_UISystem.id, id));
            }
            else
            {
                GL.IssuePluginEvent(RenderEvents.MakeEvent(RenderEventType.RenderingTick, m_UISystem.id, id));
            }
        }


        /// <summary>
        /// Produces a header such as "2 Lazy:" followed by one image per line. The count is known
        /// only after iterating, so the list text is saved, the builder is cleared, and the header
        /// is written in front of it.
        /// </summary>
        private string PrintImageList(Options options)
        {
            StringBuilder stringBuilder = new StringBuilder();
            int imageCount = 0;

            // The using block disposes the native image list after the loop; Next returning null
            // ends the list.
            using (ImagesList usedImagesList = m_View.GetUsedImagesList(options))
            {
                string next = usedImagesList.Next();
                while (next != null)
                {
                    stringBuilder.AppendLine(next);
                    next = usedImagesList.Next();
                    imageCount++;
                }
            }

            string result = stringBuilder.ToString();
            stringBuilder.Clear();
            stringBuilder.AppendFormat("{0} {1}", imageCount, options.ToString());
            stringBuilder.AppendLine(":");
            stringBuilder.Append(result);

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Writes all three image lists as a single Info entry.
        /// </summary>
        public void DebugImageList()
        {
            string imageLists = string.Empty;
            imageLists += PrintImageList(Options.Lazy);
            imageLists += PrintImageList(Options.Interactive);
            imageLists += PrintImageList(Options.NonInteractive);

            log.Info(imageLists);
        }

        /// <summary>
        /// Change the current composition
        /// </summary>
        /// <param name="composition"> Composition string </param>
        public void IMESetComposition(string composition, uint targetStart, uint targetEnd)
        {
            // Start and end are forwarded unchanged to the native view.
            m_View.IMESetComposition(composition, targetStart, targetEnd);
        }

        /// <summary>
        /// Confirms the current composition with the associated string and confirms it.
        /// </summary>
        /// <param name="composition"> Composition string </param>
        public void IMEConfirmComposition(string composition)
        {
            m_View.IMEConfirmComposition(composition);
        }

        /// <summary>
        /// Cancel current composition
        /// </summary>
        public void IMECancelComposition()
        {
            m_View.IMECancelComposition();
        }

        /// <summary>
        /// Order matters: live reload stops first, the GPU objects are destroyed, the rendering
        /// task is removed, audio is unsubscribed, and the native view is marked for destruction in
        /// its system before being disposed. Settings go last, disposing the listener and text
        /// handler. Update and Draw dereference m_View, so they must not be called after this.
        /// </summary>
        public void Dispose()
        {
            if (m_LiveReload != null)
            {
                m_LiveReload.Dispose();
                m_LiveReload = null;
            }

            if (m_ViewTexture != null)
            {
                CoreUtils.Destroy(m_ViewTexture);
                m_ViewTexture = null;
            }

            CoreUtils.Destroy(m_RenderMaterial);

            if (UIManager.instance.shouldUseCSharpBackend)
            {
                UnityPlugin.Instance.UnityRenderEvent(
                    RenderEvents.MakeEvent(RenderEventType.RemoveRenderingTask, m_UISystem.id, id));
            }
            else
            {
                GL.IssuePluginEvent(RenderEvents.MakeEvent(RenderEventType.RemoveRenderingTask, m_UISystem.id, id));
            }

            m_AudioSubscriber?.Dispose();

            m_View.MarkForDestroy(m_UISystem.id);
            m_View.Dispose();
            m_View = null;
            m_Settings.Dispose();

            log.DebugFormat("UIView {0} disposed", id);
        }
    }

    /// <summary>
    /// Being a NameValueCollection, a key can hold several values, and the indexer joins them with
    /// commas. With "a=1&amp;a=2", this["a"] is "1,2", so Read(key, out int) fails for that key.
    /// </summary>
    public class UrlQuery : NameValueCollection
    {
        /// <summary>
        /// Constructor takes string to parse
        /// </summary>
        /// <param name="queryStringOrUrl">a query string like: name=test&amp;password=1234 or just a plan url like: /Script/App.html?name=test&amp;password=1234</param>
        public UrlQuery(string queryStringOrUrl = null)
        {
            if (!string.IsNullOrEmpty(queryStringOrUrl))
            {
                Parse(queryStringOrUrl);
            }
        }

        /// <summary>
        /// Appends each value to any already stored under the key instead of replacing them.
        /// </summary>
        public void SetValues(string key, IEnumerable<string> values)
        {
            foreach (var val in values)
            {
                Add(key, val);
            }
        }

        /// <summary>
        /// Reinitialize the collection by parsing a string
        /// </summary>
        /// <param name="query">a query string like: name=test&amp;password=1234 or just a plan url like: /Script/App.html?name=test&amp;password=1234</param>
        /// <returns>the underlying collection</returns>
        public NameValueCollection Parse(string query)
        {
            // Only a null or empty query clears the collection; a non-empty one adds its pairs to
            // the existing entries.
            if (string.IsNullOrEmpty(query))
            {
                Clear();
            }
            else
            {
                // Everything up to and including the first '?' is dropped, so
                // "/Script/App.html?name=test" becomes "name=test". Without a '?', the whole
                // string is treated as the query.
                int idx = query.IndexOf('?');

                if (idx > -1 && query.Length >= idx + 1)
                {
                    query = query.Substring(idx + 1);
                }

                foreach (string value in query.Split('&'))
                {
                    int eqIdx = value.IndexOf('=');

                    // Pairs with no '=' or an empty key (such as "=x") are skipped. Only the first
                    // '=' splits, so "a=b=c" gives key "a" and value "b=c". Values are stored
                    // still escaped.
                    if (eqIdx > 0)
                    {
                        Add(value.Substring(0, eqIdx), value.Substring(eqIdx + 1));
                    }
                }
            }

            return this;
        }

        /// <summary>
        /// Read a boolean value from the url query
        /// </summary>
        /// <param name="key">the key for the boolean</param>
        /// <param name="result">the value read</param>
        /// <returns>true if the value can be read</returns>
        public bool Read(string key, out bool result)
        {
            string strValue = this[key];

            // bool.TryParse accepts "true" or "false" in any letter case and rejects "1" or "yes".
            if (strValue != null && bool.TryParse(strValue, out result))
            {
                return true;
            }

            result = false;
            return false;
        }

        /// <summary>
        /// Read an integer from the url query
        /// </summary>
        /// <param name="key">the key for the int</param>
        /// <param name="result">the value read</param>
        /// <returns>true if the value can be read</returns>
        public bool Read(string key, out int result)
        {
            string strValue = this[key];

            // Uses the current culture's number format. Out-of-range values fail rather than wrap.
            if (strValue != null && int.TryParse(strValue, out result))
            {
                return true;
            }

            result = 0;
            return false;
        }


        /// <summary>
        /// Read an unsigned integer from the url query
        /// </summary>
        /// <param name="key">the key for the uint</param>
        /// <param name="result">the value read</param>
        /// <returns>true if the value can be read</returns>
        public bool Read(string key, out uint result)
        {
            string strValue = this[key];

            // Negative text such as "-1" fails to parse, so result is 0 and the method returns
            // false.
            if (strValue != null && uint.TryParse(strValue, out result))
            {
                return true;
            }

            result = 0;
            return false;
        }


        /// <summary>
        /// Read a float from the url query
        /// </summary>
        /// <param name="key">the key for the float</param>
        /// <param name="result">the value read</param>
        /// <returns>true if the value can be read</returns>
        public bool Read(string key, out float result)
        {
            // AllowThousands lets "1,000.5" read as 1000.5; note that "1,5" then reads as 15, not
            // 1.5.
            string strValue = this[key];

            // The invariant culture reads '.' as the decimal separator whatever the user's culture.
            if (strValue != null && float.TryParse(strValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            result = 0f;
            return false;
        }

        /// <summary>
        /// Read a string from the url query
        /// </summary>
        /// <param name="key">the key for the string</param>
        /// <param name="result">the value read</param>
        /// <returns>true if the value can be read</returns>
        public bool Read(string key, out string result)
        {
            string strValue = this[key];

            // Only this reader unescapes, so "a%20b" is returned as "a b". A '+' is left as '+'.
            if (strValue != null)
            {
                result = Uri.UnescapeDataString(strValue);
                return true;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Read a guid from the url query
        /// </summary>
        /// <param name="key">the key for the guid</param>
        /// <param name="result">the value read</param>
        /// <returns>true if the value can be read</returns>
        public bool Read(string key, out Guid result)
        {
            string strValue = this[key];

            // Accepts the standard Guid text forms; on failure result is Guid.Empty.
            if (strValue != null && Guid.TryParse(strValue, out result))
            {
                return true;
            }

            result = Guid.Empty;
            return false;
        }

        /// <summary>
        /// Read a enum value from the url query
        /// </summary>
        /// <typeparam name="T">enum type</typeparam>
        /// <param name="key">the key for the enum</param>
        /// <param name="result">the value read</param>
        /// <returns>true if the value can be read</returns>
        public bool Read<T>(string key, out T result) where T : struct, Enum
        {
            string strValue = this[key];

            // Parsing is case-sensitive and also accepts numeric text, even for numbers that match
            // no named member.
            if (strValue != null && Enum.TryParse(strValue, out result))
            {
                return true;
            }

            result = default(T);
            return false;
        }

        /// <summary>
        /// Read a asset data from the url query
        /// </summary>
        /// <typeparam name="T">asset data type</typeparam>
        /// <param name="key">the key for the asset data</param>
        /// <param name="result">the value read</param>
        /// <returns>true if the value can be read</returns>
        public bool ReadAsset<T>(string key, out T result) where T : IAssetData
        {
            string strValue = this[key];

            // Returns true as soon as the hash parses, whatever the asset lookup returns in
            // result.
            if (strValue != null && Hash128.TryParse(strValue, out Hash128 value))
            {
                result = AssetDatabase.global.GetAsset<T>(value);
                return true;
            }

            result = default(T);
            return false;
        }

        /// <summary>
        /// Returns all the the collection as string formated: key=value&amp;key=value.
        /// </summary>
        /// <returns>the as valid url query string</returns>
        public override string ToString()
        {
            // Keys are written as they are, while values are escaped. Each value of a multi-valued
            // key becomes its own pair: {a:[1,2], b:["x y"]} gives "a=1&a=2&b=x%20y" after the
            // final '&' is trimmed.
            string result = string.Empty;

            foreach (string key in Keys)
            {
                foreach (string value in GetValues(key))
                {
                    result += key + "=" + Uri.EscapeDataString(value) + "&";
                }
            }

            result = result.Trim('&');

            return result;
        }
    }
}
