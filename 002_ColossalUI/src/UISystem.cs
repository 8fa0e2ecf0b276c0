/*
 * Wraps one native cohtml UI system and connects it to Unity rendering, fonts and resource
 * hosting. Construction links the user images manager to the default resource handler, registers
 * preloaded fonts, signals the render thread to initialise and hooks the render pipeline's frame
 * callbacks. Update advances every view and then the native system. At frame end, views whose
 * camera took part in the frame are drawn first, then the native frame is ended, and finally their
 * textures are blitted through a command buffer. The host location methods edit priority-ordered
 * lists held by the default resource handler and raise events for listeners. Dispose undoes
 * construction in roughly reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using cohtml;
using cohtml.Net;
using Colossal.Logging;

namespace Colossal.UI
{
	public class UISystem : IDisposable, IFontRegistry
	{
		private static ILog log = UIManager.log;

		/// <summary>
		/// Both comparers look only at priority, so binary search keeps each list in ascending
		/// priority. For example, inserting priority 7 into [0, 5, 10] gets ~2, so it goes at index
		/// 2, giving [0, 5, 7, 10]. With an equal priority, the search returns the index of a
		/// matching entry, and the new entry goes in front of it.
		/// </summary>
		private static readonly Comparer<(Uri uri, int priority)> kDatabasePriorityComparer = Comparer<(Uri uri, int priority)>.Create((a, b) => a.priority.CompareTo(b.priority));
		private static readonly Comparer<(string path, int priority)> kPathPriorityComparer = Comparer<(string path, int priority)>.Create((a, b) => a.priority.CompareTo(b.priority));

		public delegate void OnHostLocationAdded(string uri, HashSet<string> paths, bool shouldWatch);
		public delegate void OnHostLocationRemoved(string uri, string path);

		public struct Settings : IDisposable
		{
			public bool enableDebugger;
			public int debuggerPort;

			public IFontSourceHandler m_FontSourceHandler;

			private IResourceHandler m_ResourceHandler;
			private ILocalizationManager m_LocalizationManager;
			private ITextTransformationManager m_TextTransformationManager;

			/// <summary>
			/// Only the debugger fields are taken from the manager; each handler is created lazily
			/// on first access unless one is assigned.
			/// </summary>
			public static Settings New => new Settings()
			{
				enableDebugger = UIManager.instance.settings.enableDebugger,
				debuggerPort = UIManager.instance.settings.debuggerPort,
			};

			public IFontSourceHandler fontSourceHandler { 
				get
				{
					// When no font source handler is set, the resource handler field is used if it
					// implements the font interface. The getter reads the field directly, so it
					// returns null if the resource handler has not been created yet.
					if (m_FontSourceHandler == null) {
						m_FontSourceHandler = m_ResourceHandler as IFontSourceHandler;
					}

					return m_FontSourceHandler;
				}
				set
				{
					m_FontSourceHandler = value;
				}
			}

			public IResourceHandler resourceHandler {
				get
				{
					if (m_ResourceHandler == null)
					{
						m_ResourceHandler = new DefaultResourceHandler();
					}

					return m_ResourceHandler;
				}
				set
				{
					m_ResourceHandler = value;
				}
			}

			public ILocalizationManager localizationManager {
				get
				{
					if (m_LocalizationManager == null)
					{
						m_LocalizationManager = new ILocalizationManager();
					}

					return m_LocalizationManager;
				}
				set
				{
					m_LocalizationManager = value;
				}
			}

			public ITextTransformationManager textTransformationManager {
				get
				{
					if (m_TextTransformationManager == null)
					{
						m_TextTransformationManager = new TextTransformationManager();
					}

					return m_TextTransformationManager;
				}
				set
				{
					m_TextTransformationManager = value;
				}
			}

			/// <summary>
			/// Reading the handler properties here creates any default handlers that are still
			/// missing.
			/// </summary>
			public SystemSettings ToNativeSettings()
			{
				SystemSettings settings = new SystemSettings()
				{
					EnableDebugger = enableDebugger,
					DebuggerPort = debuggerPort,

					ResourceHandler = resourceHandler,
					LocalizationManagerInstance = localizationManager,
					TextTransformationManager = textTransformationManager,
				};

				// When the debugger is enabled with a port other than -1, the application is
				// forced to keep running while unfocused.
				if (!Application.runInBackground && settings.EnableDebugger && settings.DebuggerPort != -1)
				{
					Application.runInBackground = true;
					UISystem.log.InfoFormat("Cohtml DevTools debugger forced to run in the background at port {0}", settings.DebuggerPort);
				}

				return settings;
			}

			/// <summary>
			/// Fields are set to null after disposal, so a later property access creates new
			/// defaults and a second Dispose does nothing.
			/// </summary>
			public void Dispose()
			{
				if (m_ResourceHandler != null)
				{
					m_ResourceHandler.Dispose();
					m_ResourceHandler = null;
				}

				if (m_LocalizationManager != null)
				{
					m_LocalizationManager.Dispose();
					m_LocalizationManager = null;
				}

				if (m_TextTransformationManager != null)
				{
					m_TextTransformationManager.Dispose();
					m_TextTransformationManager = null;
				}
			}
		}

		public bool TryGetFont(string fontName, out IFontStreamProvider fontStreamProvider)
		{
			return m_FontRegistry.TryGetValue(fontName, out fontStreamProvider);
		}

		/// <summary>
		/// If two providers share a font name, the first one registered is kept and the others are
		/// only logged.
		/// </summary>
		private void RegisterPreloadedFonts(IFontSourceHandler handler)
		{
			if (handler == null)
			{
				return;
			}

			handler.AddFontRegistry(this);

			foreach (var (fontName, streamProvider) in handler.EnumerateFonts())
			{
				if (m_FontRegistry.TryAdd(fontName, streamProvider))
				{
					m_NativeSystem.RegisterFont(fontName);
					log.DebugFormat("Registered font '{0}' for system '{1}'", fontName, id);
				}
				else
				{
					log.WarnFormat("A font '{0}' is already registered for system '{1}'. Ignored...", fontName, id);
				}
			}
		}

		internal IUISystem nativeSystem => m_NativeSystem;
		private Settings m_Settings;
		private IUISystem m_NativeSystem;

		private List<UIView> m_Views = new List<UIView>();
		private CommandBuffer m_HdrpBuffer;

		private Dictionary<string, IFontStreamProvider> m_FontRegistry = new Dictionary<string, IFontStreamProvider>();

		public uint id { get; private set; }
		public IReadOnlyList<UIView> UIViews => m_Views;
		/// <summary>
		/// Views are sorted by descending camera depth, so this is the view with the deepest
		/// camera. activeUIView scans from the end and returns the enabled view with the shallowest
		/// camera.
		/// </summary>
		public UIView defaultUIView => m_Views.Count > 0 ? m_Views[0] : null;

		public UIView activeUIView {
			get {
				for (int i = m_Views.Count - 1; i >= 0; i--)
				{
					if (m_Views[i].enabled)
					{
						return m_Views[i];
					}
				}

				return null;
			}
		}

		public bool enabled { get; set; }

		public UserImagesManager userImagesManager { get; private set; }

		public IResourceHandler resourceHandler => m_Settings.resourceHandler;

		/// <summary>
		/// <para/> URI - A host URI
		/// <para/> Paths - A set of directory paths.
		/// <para/> ShouldWatch - Whether the host should be watched for changes.
		/// </summary>
		public event OnHostLocationAdded onHostLocationAdded;

		/// <summary>
		/// <para/> Uri - A host URI
		/// <para/> Path - A directory path.
		/// </summary>
		public event OnHostLocationRemoved onHostLocationRemoved;
		
		public void AddDatabaseHostLocation(string hostName, Uri uri, int priority = 0)
		{
			// This requires the resource handler to be a DefaultResourceHandler; with any other
			// type the as-cast yields null and the map access throws.
			var locationsMap = (resourceHandler as Colossal.UI.DefaultResourceHandler).DatabaseHostLocationsMap;

			if (!locationsMap.TryGetValue(hostName, out var locations))
			{
				locationsMap.Add(hostName, locations = new());
			}

			// Prevent duplicates
			if(locations.Any((entry) => {
				return entry.Item1 == uri;
			})) {
				return;
			}

			// Yes, this returns ~index; Where index is where one would insert an element
			// Else, we didn't find it
			var entry = (uri: uri, priority: priority);
			int binarySearchedIndex = locations.BinarySearch(entry, kDatabasePriorityComparer);
			if (binarySearchedIndex < 0)
			{
				binarySearchedIndex = ~binarySearchedIndex;
			}

			locations.Insert(binarySearchedIndex, entry);
			log.DebugFormat("Added database host location {0} {1}", hostName, uri);
		}

		/// <summary>
		/// The argument is used as the host name key, and the whole list of locations under that
		/// host is dropped.
		/// </summary>
		public void RemoveDatabaseHostLocation(string uri)
		{
			var locationsMap = (resourceHandler as Colossal.UI.DefaultResourceHandler).DatabaseHostLocationsMap;

			if (locationsMap.Remove(uri, out var locations))
			{
				log.DebugFormat("Removed database host location {0}", uri);
			}
		}

		public void AddHostLocation(string hostName, string path, bool shouldWatch = true, int priority = 0)
		{
			var locationMap = (resourceHandler as Colossal.UI.DefaultResourceHandler).HostLocationsMap;

			if (!locationMap.TryGetValue(hostName, out var locations))
			{
				locationMap.Add(hostName, locations = new());
			}

			// Prevent duplicates
			if(locations.Any((entry) => {
				return entry.Item1 == path;
			})) {
				return;
			}

			// Yes, this returns ~index; Where index is where one would insert an element
			// Else, we didn't find it
			var entry = (path: path, priority: priority);
			int binarySearchedIndex = locations.BinarySearch(entry, kPathPriorityComparer);
			if (binarySearchedIndex < 0)
			{
				binarySearchedIndex = ~binarySearchedIndex;
			}

			locations.Insert(binarySearchedIndex, entry);
			log.DebugFormat("Added host location {0} {1}", hostName, path);
			// Listeners receive the single path wrapped in a set, matching the batch overload's
			// signature.
			onHostLocationAdded?.Invoke(hostName, new HashSet<string> {path}, shouldWatch);
		}

		public void AddHostLocation(string hostName, IEnumerable<(string path, int priority)> paths, bool shouldWatch = true)
		{
			var paths_ = paths.ToList();
			var locationMap = (resourceHandler as Colossal.UI.DefaultResourceHandler).HostLocationsMap;

			if (!locationMap.TryGetValue(hostName, out var locations))
			{
				// For a new host, the materialised input list itself is sorted and stored.
				// List.Sort is not stable, so entries with equal priority may change their
				// relative order.
				paths_.Sort(kPathPriorityComparer);
				locationMap.Add(hostName, paths_);
			}
			else
			{
				foreach (var entry in paths_)
				{
					// Prevent duplicates
					if(locations.Any((existing) => {
						return existing.Item1 == entry.Item1;
					})) {
						continue;
					}

					int binarySearchedIndex = locations.BinarySearch(entry, kPathPriorityComparer);
					if (binarySearchedIndex < 0)
					{
						binarySearchedIndex = ~binarySearchedIndex;
					}

					locations.Insert(binarySearchedIndex, entry);
				}
			}

			// The guard avoids building the joined string when debug logging is off.
			if (log.isDebugEnabled)
			{
				log.DebugFormat("Added host location {0} {1}", hostName, string.Join(", ", paths_));
			}

			onHostLocationAdded?.Invoke(hostName, new(paths_.Select(x => x.path)), shouldWatch);
		}
	
		public void RemoveHostLocation(string uri)
		{
			var locationMap = (resourceHandler as Colossal.UI.DefaultResourceHandler).HostLocationsMap;

			// Listeners are notified once for each path that the removed host held.
			if (locationMap.Remove(uri, out var paths))
			{
				foreach (var path in paths)
				{
					log.DebugFormat("Removed host location {0} {1}", uri, path.Item1);
					onHostLocationRemoved?.Invoke(uri, path.Item1);
				}
			}
		}

		public void RemoveHostLocation(string uri, string path)
		{
			var locationMap = (resourceHandler as Colossal.UI.DefaultResourceHandler).HostLocationsMap;

			if (locationMap.TryGetValue(uri, out var paths))
			{
				// Only the first entry with a matching path is removed.
				var index = paths.FindIndex((entry) => { return entry.Item1 == path; });
				
				if (index >= 0)
				{
					paths.RemoveAt(index);
				}

				log.DebugFormat("Removed host location {0} {1}", uri, path);
				onHostLocationRemoved?.Invoke(uri, path);
			}
		}

		public void ClearCachedUnusedImages()
		{
			m_NativeSystem.ClearCachedUnusedImages();
		}


		private UISystem() {} // Not to be used

		/// <summary>
		/// The id must be fetched before the render event and the command buffer name, since both
		/// use it.
		/// </summary>
		internal UISystem(Settings settings, IUISystem nativeSystem)
		{
			enabled = true;

			m_Settings = settings;

			userImagesManager = new UserImagesManager(this);
			if (m_Settings.resourceHandler is DefaultResourceHandler defaultResourceHandler)
			{
				defaultResourceHandler.userImagesManager = userImagesManager;
			}

			m_NativeSystem = nativeSystem;
			id = m_NativeSystem.GetId();

			RegisterPreloadedFonts(m_Settings.fontSourceHandler);

			if(UIManager.instance.shouldUseCSharpBackend)
			{
				// The C# backend receives the thread-init event through a direct call, while the
				// native backend receives it through the graphics plugin event queue.
				UnityPlugin.Instance.UnityRenderEvent(RenderEvents.MakeEvent(RenderEventType.ThreadInit, id, 0U));
			}
			else
			{
				GL.IssuePluginEvent(RenderEvents.MakeEvent(RenderEventType.ThreadInit, id, 0U));
			}

			m_HdrpBuffer = new CommandBuffer() {
				name = "cohtml" + id
			};

			RenderPipelineManager.beginFrameRendering += OnBeginFrame;
			RenderPipelineManager.endFrameRendering += OnEndFrame;
			
			log.DebugFormat("UISystem {0} created", id);
		}

		private void OnBeginFrame(ScriptableRenderContext ctx, Camera[] cameras)
		{
			// While disabled, frame start and end are skipped together, which keeps the native
			// frame markers paired.
			if (!enabled)
			{
				return;
			}

			// With the C# backend no frame-start event is issued.
			if (!UIManager.instance.shouldUseCSharpBackend)
			{
				GL.IssuePluginEvent(RenderEvents.MakeEvent(RenderEventType.FrameStart, id, 0U));
			}
		}

		private void OnEndFrame(ScriptableRenderContext ctx, Camera[] cameras)
		{
			if (!enabled)
			{
				return;
			}

			// All matching views are drawn before the frame-end event, and the blits come after
			// it, so the native frame is closed before the textures are composited.
			if (m_HdrpBuffer != null)
			{
				foreach (var view in m_Views)
				{
					if (view.ViewTexture != null && view.enabled)
					{
						foreach (var cam in cameras)
						{
							// A view renders only in frames whose camera list contains its own
							// camera; the inner break keeps it from being drawn twice.
							if (cam == view.RenderingCamera)
							{
								view.Draw();
								break;
							}
						}
					}
				}

				GL.IssuePluginEvent(RenderEvents.MakeEvent(RenderEventType.FrameEnd, id, 0U));

				if (UIManager.instance.shouldUseCSharpBackend)
				{
					UIManager.instance.RenderingBackend.ExecuteBuffers();
				}

				// On this device type the command buffer begins by clearing colour and depth to
				// transparent before the blits.
				if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.PlayStation5NGGC)
				{
					m_HdrpBuffer.ClearRenderTarget(true, true, Color.clear);
				}

				foreach (var view in m_Views)
				{
					if (view.ViewTexture != null && view.enabled)
					{
						foreach (var cam in cameras)
						{
							if (cam == view.RenderingCamera)
							{
								// If you don't want it displayed, simply remove the UIView from the camera for some period
								// e.g. disable a camera script that moves the UIView. However some rendering pipelines
								// might cull it incorrectly.
								m_HdrpBuffer.Blit(view.ViewTexture, BuiltinRenderTextureType.CurrentActive, view.RenderMaterial);
								break;
							}
						}
					}
				}

				// The buffer is cleared after running so that the next frame records its blits
				// from empty.
				Graphics.ExecuteCommandBuffer(m_HdrpBuffer);
				m_HdrpBuffer.Clear();
				ctx.Submit();
			}
		}

		public UIView CreateView(string url, UIView.Settings settings, Camera camera = null)
		{
			using (ViewSettings nativeSystemSettings = settings.ToNativeSettings())
			{
				// The developer option string lives in unmanaged memory and is freed only after
				// the native view is created; the same path applies when creation throws.
				var nativeOptions = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi("--force-resource-requests-on-the-dom-thread");
				nativeSystemSettings.DeveloperOptions = nativeOptions;

				UIView view = new UIView(this, m_NativeSystem.CreateView(nativeSystemSettings, id), settings, camera);

				System.Runtime.InteropServices.Marshal.FreeHGlobal(nativeOptions);

				AddView(view);

				if (url != null)
				{
					// The URL is assigned after the view joins the list, so loading starts on a
					// registered view.
					view.url = url;
				}
				
				return view;
			}
		}

		public void AddView(UIView view)
		{
			// A view that is already present is ignored, and the list is re-sorted on each insert.
			if (!m_Views.Contains(view)) 
			{ 
				m_Views.Add(view);
				SortViews();
			}
		}

		public bool RemoveView(UIView view)
		{
			bool success = m_Views.Remove(view);
			if (success)
			{
				SortViews();
			}
			return success;
		}

		private void SortViews()
		{
			m_Views.Sort(delegate (UIView a, UIView b)
			{
				// A view with no camera compares as equal to any other view, so its position after
				// sorting is not defined.
				if (a == null || b == null || a.RenderingCamera == null || b.RenderingCamera == null)
				{
					return 0;
				}
				return b.RenderingCamera.depth.CompareTo(a.RenderingCamera.depth);
			});
		}

		public void DestroyView(UIView view)
		{
			if (view != null)
			{
				RemoveView(view);

				// The view is removed before disposal, so the frame callbacks cannot draw it
				// afterwards.
				view.Dispose();
			}
		}

		public void Update()
		{
			if(!enabled)
			{
				return;
			}

			foreach(var view in m_Views)
			{
				view.Update();
			}

			// Native time is in milliseconds; an unscaled time of 2.5 s is passed as 2500, and it
			// keeps running while the game is paused.
			m_NativeSystem.Advance(Time.unscaledTime * 1000d);
			userImagesManager.Update();
		}

		public void Dispose()
		{
			// The frame callbacks are detached first so that no draw runs against the views and
			// buffer being disposed below.
			RenderPipelineManager.endFrameRendering -= OnEndFrame;
			RenderPipelineManager.beginFrameRendering -= OnBeginFrame;

            m_HdrpBuffer.Dispose();

			foreach (var view in m_Views)
			{
				view.Dispose();
			}
			m_Views.Clear();

			m_FontRegistry.Clear();
			userImagesManager.Dispose();

			if(UIManager.instance.shouldUseCSharpBackend)
			{
				UnityPlugin.Instance.UnityRenderEvent(RenderEvents.MakeEvent(RenderEventType.ThreadTeardown, id, 0U));
			}
			else
			{
				GL.IssuePluginEvent(RenderEvents.MakeEvent(RenderEventType.ThreadTeardown, id, 0U));
			}

			// Destroy and Dispose are both called on the native system, and the field is then set
			// to null so that this block runs only once.
			if (m_NativeSystem != null)
			{
				m_NativeSystem.Destroy();
				m_NativeSystem.Dispose();
				m_NativeSystem = null;
			}

			m_Settings.Dispose();

			log.DebugFormat("UISystem {0} disposed", id);
		}
	}
}
