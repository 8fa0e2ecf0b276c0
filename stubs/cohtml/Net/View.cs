// Stand-in for Coherent Gameface (cohtml.Net.View, ViewSettings, ImagesList): a view that loads its URL through the system's ResourceHandler and keeps what it got, the input it received and the event handlers registered on it; it renders nothing.
using System;
using System.Collections.Generic;

namespace cohtml.Net
{
    public class ViewSettings : IDisposable
    {
        public uint Width { get; set; }
        public uint Height { get; set; }
        public bool EnableComplexTextLayout { get; set; }
        public bool EnableComplexCSSSelectorsStyling { get; set; }
        public IViewListener Listener { get; set; }
        public ITextInputHandler TextInputHandler { get; set; }
        public bool ExecuteCommandProcessingWithLayout { get; set; }
        public IntPtr DeveloperOptions { get; set; }

        /// <summary>
        /// The listener and handler belong to the caller and are not disposed here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public enum Options
    {
        Lazy,
        Interactive,
        NonInteractive
    }

    /// <summary>
    /// Names of the images a view uses; the stand-in draws nothing, so the list is empty.
    /// </summary>
    public class ImagesList : IDisposable
    {
        public string Next()
        {
            return null;
        }

        public void Dispose()
        {
        }
    }

    public enum IMEEventType
    {
        SetComposition,
        ConfirmComposition,
        CancelComposition
    }

    public struct IMEEvent
    {
        public IMEEventType Type;
        public string Composition;
        public uint TargetStart;
        public uint TargetEnd;
    }

    /// <summary>
    /// LoadURL and Reload ask for the document at the view's (or its system's) next Advance; the
    /// document's arrival makes the view ready for bindings. The host's side of the stand-in:
    /// RequestResource, RequestStream and AbortRequest ask the handler at once, the way a page asks
    /// for its css, images and fonts; RaiseEvent runs the handlers registered for an event, the way
    /// a page's script triggers it; FocusInput and BlurInput focus a text field of the page; the
    /// read-only members give what the view received.
    /// </summary>
    public class View : IDisposable
    {
        private readonly object m_Lock = new object();
        private readonly IUISystem m_System;
        private readonly uint m_Id;
        private readonly IViewListener m_Listener;
        private readonly ITextInputHandler m_TextInputHandler;
        private readonly Dictionary<string, List<Action>> m_EventHandlers = new Dictionary<string, List<Action>>();
        private readonly List<MouseEventData> m_MouseEvents = new List<MouseEventData>();
        private readonly List<KeyEventData> m_KeyEvents = new List<KeyEventData>();
        private readonly List<IMEEvent> m_IMEEvents = new List<IMEEvent>();
        private readonly List<ResourceResponse> m_Responses = new List<ResourceResponse>();
        private bool m_LoadPending;
        private bool m_ReadyForBindings;
        private InputProxy m_FocusedInput;

        internal View(IUISystem system, uint id, ViewSettings settings)
        {
            m_System = system;
            m_Id = id;
            m_Listener = settings.Listener;
            m_TextInputHandler = settings.TextInputHandler;
            Width = settings.Width;
            Height = settings.Height;
        }

        public uint Width { get; private set; }
        public uint Height { get; private set; }
        public string Url { get; private set; }
        public bool IsContinuousRepaint { get; private set; }
        public bool IsMarkedForDestroy { get; private set; }
        public string IMEComposition { get; private set; } = string.Empty;
        /// <summary>
        /// The answer to the document request of the last LoadURL or Reload (null before it is asked).
        /// </summary>
        public ResourceResponse DocumentResponse { get; private set; }

        public IReadOnlyList<MouseEventData> ReceivedMouseEvents
        {
            get { lock (m_Lock) return m_MouseEvents.ToArray(); }
        }

        public IReadOnlyList<KeyEventData> ReceivedKeyEvents
        {
            get { lock (m_Lock) return m_KeyEvents.ToArray(); }
        }

        public IReadOnlyList<IMEEvent> ReceivedIMEEvents
        {
            get { lock (m_Lock) return m_IMEEvents.ToArray(); }
        }

        public IReadOnlyList<ResourceResponse> Responses
        {
            get { lock (m_Lock) return m_Responses.ToArray(); }
        }

        /// <summary>
        /// Host's side: the system the view belongs to (its fonts and gamepads).
        /// </summary>
        public IUISystem System => m_System;

        public uint GetId()
        {
            return m_Id;
        }

        public void LoadURL(string url)
        {
            lock (m_Lock)
            {
                Url = url;
                BeginDocument();
            }
        }

        public void Reload()
        {
            lock (m_Lock)
            {
                if (Url != null)
                    BeginDocument();
            }
        }

        // A new document drops the bindings of the old one.
        private void BeginDocument()
        {
            m_LoadPending = true;
            m_ReadyForBindings = false;
            m_EventHandlers.Clear();
        }

        public void Advance(uint systemId, double timeMilliseconds)
        {
            IssuePendingLoad();
            m_System.library.PostWork(WorkType.Layout);
        }

        internal void IssuePendingLoad()
        {
            string url;
            lock (m_Lock)
            {
                if (!m_LoadPending || IsMarkedForDestroy)
                    return;
                m_LoadPending = false;
                url = Url;
            }
            m_System.Log(Severity.Info, $"View {m_Id} loading {url}");
            Request(url, "GET", null, null, true);
        }

        public void Resize(uint width, uint height)
        {
            Width = width;
            Height = height;
        }

        public void ContinuousRepaint(bool enable)
        {
            IsContinuousRepaint = enable;
        }

        public ImagesList GetUsedImagesList(Options options)
        {
            return new ImagesList();
        }

        public void IMESetComposition(string composition, uint targetStart, uint targetEnd)
        {
            lock (m_Lock)
            {
                IMEComposition = composition ?? string.Empty;
                m_IMEEvents.Add(new IMEEvent { Type = IMEEventType.SetComposition, Composition = composition, TargetStart = targetStart, TargetEnd = targetEnd });
            }
        }

        public void IMEConfirmComposition(string composition)
        {
            lock (m_Lock)
            {
                IMEComposition = string.Empty;
                m_IMEEvents.Add(new IMEEvent { Type = IMEEventType.ConfirmComposition, Composition = composition });
            }
        }

        public void IMECancelComposition()
        {
            lock (m_Lock)
            {
                IMEComposition = string.Empty;
                m_IMEEvents.Add(new IMEEvent { Type = IMEEventType.CancelComposition });
            }
        }

        public void MouseEvent(MouseEventData data)
        {
            lock (m_Lock)
                m_MouseEvents.Add(data);
        }

        public void KeyEvent(KeyEventData data)
        {
            lock (m_Lock)
                m_KeyEvents.Add(data);
        }

        public void ClearReceivedEvents()
        {
            lock (m_Lock)
            {
                m_MouseEvents.Clear();
                m_KeyEvents.Clear();
                m_IMEEvents.Clear();
            }
        }

        public bool IsReadyForBindings()
        {
            lock (m_Lock)
                return m_ReadyForBindings;
        }

        public void RegisterForEvent(string name, Action handler)
        {
            lock (m_Lock)
            {
                if (!m_EventHandlers.TryGetValue(name, out var handlers))
                    m_EventHandlers.Add(name, handlers = new List<Action>());
                handlers.Add(handler);
            }
        }

        /// <summary>
        /// Host's side: runs the handlers registered for name; gives how many ran.
        /// </summary>
        public int RaiseEvent(string name)
        {
            Action[] handlers;
            lock (m_Lock)
            {
                if (!m_EventHandlers.TryGetValue(name, out var list))
                    return 0;
                handlers = list.ToArray();
            }
            foreach (var handler in handlers)
                handler();
            return handlers.Length;
        }

        /// <summary>
        /// Host's side: asks the system's resource handler for url as the page would.
        /// </summary>
        public ResourceResponse RequestResource(string url, string method = "GET", string body = null, IEnumerable<KeyValuePair<string, string>> headers = null)
        {
            return Request(url, method, body, headers, false);
        }

        private ResourceResponse Request(string url, string method, string body, IEnumerable<KeyValuePair<string, string>> headers, bool isDocument)
        {
            var request = new ViewResourceRequest(m_System.library.NextRequestId(), url, method, body, headers);
            var response = new ResourceResponse(request, OnResponseFinished);
            lock (m_Lock)
            {
                m_Responses.Add(response);
                if (isDocument)
                    DocumentResponse = response;
            }
            var handler = m_System.resourceHandler;
            if (handler == null)
                response.Finish(ResourceResponse.Status.FAILURE);
            else
                handler.OnResourceRequest(request, response);
            return response;
        }

        /// <summary>
        /// Host's side: asks the system's resource handler for a stream of url (a font, a video).
        /// </summary>
        public ResourceStreamResponse RequestStream(string url)
        {
            var request = new ViewResourceRequest(m_System.library.NextRequestId(), url, "GET", null, null);
            var response = new ResourceStreamResponse(request, OnStreamResponseFinished);
            var handler = m_System.resourceHandler;
            if (handler == null)
                response.Finish(ResourceStreamResponse.Status.FAILURE);
            else
                handler.OnResourceStreamRequest(request, response);
            return response;
        }

        /// <summary>
        /// Host's side: tells the resource handler that the request with id is no longer wanted.
        /// </summary>
        public void AbortRequest(uint id)
        {
            m_System.resourceHandler?.OnAbortResourceRequest(id);
        }

        /// <summary>
        /// Host's side: focuses a text field of the page holding text; the text input handler is told.
        /// </summary>
        public InputProxy FocusInput(string text)
        {
            m_FocusedInput = new InputProxy(text);
            m_TextInputHandler?.OnFocus(m_FocusedInput);
            return m_FocusedInput;
        }

        /// <summary>
        /// Host's side: takes the focus off the field FocusInput focused.
        /// </summary>
        public void BlurInput()
        {
            if (m_FocusedInput == null)
                return;
            m_TextInputHandler?.OnBlur(m_FocusedInput);
            m_FocusedInput = null;
        }

        private void OnResponseFinished(ResourceResponse response)
        {
            m_System.library.PostWork(WorkType.Resources);
            if (response.FinishStatus == ResourceResponse.Status.FAILURE)
                m_System.Log(Severity.Warning, "ResourceRequestJob | Failed loading resource: " + response.Url);

            lock (m_Lock)
            {
                if (response != DocumentResponse || m_LoadPending || response.FinishStatus != ResourceResponse.Status.SUCCESS)
                    return;
                m_ReadyForBindings = true;
            }
            m_Listener?.OnReadyForBindings();
        }

        private void OnStreamResponseFinished(ResourceStreamResponse response)
        {
            m_System.library.PostWork(WorkType.Resources);
            if (response.FinishStatus == ResourceStreamResponse.Status.FAILURE)
                m_System.Log(Severity.Warning, "ResourceRequestJob | Failed loading resource: " + response.Url);
        }

        /// <summary>
        /// The view leaves its system; the user images it was given are dropped.
        /// </summary>
        public void MarkForDestroy(uint systemId)
        {
            IsMarkedForDestroy = true;
            m_System.RemoveView(this);
            var listener = m_System.library.listener;
            foreach (var response in Responses)
            {
                if (response.UserImage != null && response.UserImage.Texture != IntPtr.Zero)
                    listener?.OnUserImageDropped(response.UserImage.Texture);
            }
        }

        public void Dispose()
        {
            lock (m_Lock)
                m_EventHandlers.Clear();
        }
    }
}
