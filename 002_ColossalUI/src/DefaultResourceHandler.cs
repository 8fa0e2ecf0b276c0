/*
 * Answers cohtml resource and stream requests by running a Unity coroutine for each one and
 * routing it by URL scheme. "live" and "assetdb" URLs resolve through UserImagesManager and the
 * global AssetDatabase, and "data" URLs are answered with their own text. coui and file URLs are
 * first tried as shared images in Resources, then as registered fonts or files, and finally
 * through UnityWebRequest against the roots mapped to the URL host. Each request is wrapped in a
 * RequestData that carries the cohtml request, the Unity request and an error string. Requests
 * with a web request in flight sit in m_PendingRequests, so a single abort or Dispose can find and
 * finish them. coroutineHost must be set before any request arrives, because both request entry
 * points start a coroutine on it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using cohtml.Net;
using Colossal.Logging;
using UnityEngine;
using UnityEngine.Networking;
using static cohtml.Net.ResourceResponse;

namespace Colossal.UI
{
    /// <summary>
    /// Also acts as an IFontSourceHandler: font registries can be added to it, and it lists the
    /// asset database's fonts under the preloaded fonts prefix.
    /// </summary>
    public class DefaultResourceHandler : ResourceHandler, IFontSourceHandler
    {
        /// <summary>
        /// Must be assigned before live, asset-database or shared-image requests run, since those
        /// paths call it without a null check.
        /// </summary>
        public UserImagesManager userImagesManager { get; set; }

        public const string kCouiScheme = "coui";
        public const string kCouiProtocol = "coui://";
        private const string kLiveScheme = "live";
        public const string kLiveProtocol = "live://";
        /// <summary>
        /// Prefix put in front of the failure messages logged by RequestData.RespondWithFailure.
        /// </summary>
        private const string ResourceHandler = "ResourceHandler: ";

        /// <summary>
        /// Resources folder that is combined with the requested file name, without its extension,
        /// when looking up shared textures.
        /// </summary>
        private const string SharedImagesPath = "UI/SharedImages";
        public const string kPreloadedHost = "preloaded";
        public const string kUriSchemeData = "data";

        protected static ILog log = UIManager.log;
        private List<RequestData> m_PendingRequests = new List<RequestData>();
        /// <summary>
        /// Maps a coui or file host name to its ordered root urls; RequestResourceAsync and
        /// RequestResourceStreamAsync try them in order until one succeeds.
        /// </summary>
        private IDictionary<string, List<(string url, int mipBias)>> m_HostLocationsMap = new Dictionary<string, List<(string url, int mipBias)>>();
        internal IDictionary<string, List<(Uri uri, int mipBias)>> DatabaseHostLocationsMap { get; } = new Dictionary<string, List<(Uri uri, int mipBias)>>();
        private List<IFontRegistry> m_FontRegistries = new List<IFontRegistry>();

        private const string kFontsStr = "fonts";
        private const string kPreloadedFontsStr = kCouiProtocol + kPreloadedHost + "/" + kFontsStr;

        void IFontSourceHandler.AddFontRegistry(IFontRegistry registry)
        {
            // GetFontRequest asks the registries in the order they were added, and the first one
            // that knows a path wins.
            m_FontRegistries.Add(registry);
        }

        IEnumerable<(string, IFontStreamProvider)> IFontSourceHandler.EnumerateFonts()
        {
            var fonts = Colossal.IO.AssetDatabase.AssetDatabase.global.GetAssets<Colossal.IO.AssetDatabase.FontAsset>();
            foreach (var font in fonts)
            {
                var registryPath = $"{kPreloadedFontsStr}/{font.name}.ttf";
                yield return (registryPath, new AssetDatabaseFontProvider(font));
            }
        }

        /// <summary>
        /// Runs every request coroutine; Dispose stops all of its coroutines.
        /// </summary>
        public MonoBehaviour coroutineHost { get; set; }

        /// <summary>
        /// The setter replaces the whole map; request coroutines read whatever map the field holds
        /// at the moment they look up a host.
        /// </summary>
        internal IDictionary<string, List<(string url, int mipBias)>> HostLocationsMap
        {
            get => m_HostLocationsMap;
            set => m_HostLocationsMap = value;
        }

        public override void OnResourceRequest(IResourceRequest request, IResourceResponse response)
        {
            try
            {
                log.TraceFormat("OnResourceRequest {0}", request.GetURL());
                var requestData = new ResourceRequestData(request, response);
                // Handling continues on the coroutine host. If the URL cannot be parsed or
                // coroutineHost is null, the SystemException is caught and the response is
                // finished with FAILURE, so cohtml is not left waiting.
                coroutineHost.StartCoroutine(TryPreloadedResourceRequestAsync(requestData));
            }
            catch (SystemException e)
            {
                response.Finish(ResourceResponse.Status.FAILURE);
                log.Error(e, "URL: " + request.GetURL());
            }
        }

        public override void OnResourceStreamRequest(IResourceRequest request, IResourceStreamResponse response)
        {
            try
            {
                log.TraceFormat("OnResourceStreamRequest {0}", request.GetURL());
                var requestData = new ResourceStreamRequestData(request, response);
                // Same as the plain resource path, but font and file streams are served by
                // RequestResourceStreamAsync.
                coroutineHost.StartCoroutine(RequestResourceStreamAsync(requestData));
            }
            catch (SystemException e)
            {
                response.Finish(ResourceStreamResponse.Status.FAILURE);
                log.Error(e, "URL: " + request.GetURL());
            }
        }

        public override void OnAbortResourceRequest(uint id)
        {
            // Linear search by cohtml id. Only requests added by RequestAsync or
            // RequestStreamAsync while their web request is in flight can be found here.
            RequestData abortedRequest = m_PendingRequests.Find(x => x.Id == id);
            if (abortedRequest != null)
            {
                // Marks the request as handled, so any later failure text is logged at debug level
                // instead of as an error.
                abortedRequest.IsHandled = true;

                // cohtml gets a success answer for the aborted request, and RemovePendingRequest
                // then aborts the Unity web request and drops it.
                abortedRequest.RespondWithSuccess();
                RemovePendingRequest(abortedRequest);

                // Setting these to null so when Unity resumes the request it won't be finished.
                abortedRequest.CohtmlRequest = null;
                // With Error null, the location loop in RequestResourceAsync sees no failure after
                // the aborted attempt and tries no further roots.
                abortedRequest.Error = null;
            }
            else
            {
                log.ErrorFormat("Cannot abort request with ID: {0}. It's doesn't exist.", id);
            }
        }

        public override void Dispose()
        {
            if (coroutineHost != null)
            {
                // Stopping coroutines first keeps a suspended request from resuming while the
                // pending list is being finished and cleared.
                coroutineHost.StopAllCoroutines();
            }

            AbortAllPendingRequests();

            base.Dispose();
        }

        protected void RequestAssetFromLive(ResourceRequestData requestData)
        {
            try
            {
                // The path is first treated as a registered user image target; if none matches, it
                // is looked up as a custom user image by the same path.
                var target = userImagesManager.GetUserImageTarget(requestData.UriBuilder.Path);
                UserImageData userImageData;
                if (target != null)
                {
                    userImageData = userImagesManager.GetUserImageData(target, UserImagesManager.ResourceType.Unmanaged);
                }
                else
                {
                    userImageData = userImagesManager.GetCustomUserImageData(requestData.UriBuilder.Path);
                }

                if (userImageData != null)
                {
                    requestData.ReceiveUserImage(userImageData);
                    // The success answer goes out before removal. Removal is harmless here even
                    // though the request was never added, since List.Remove just returns false and
                    // there is no Unity request to abort.
                    RespondWithSuccess(requestData);
                    RemovePendingRequest(requestData);
                }
                else
                {
                    requestData.Error = "LiveResource not found " + requestData.UriBuilder.Path;
                    CheckForFailedRequest(requestData);
                }
            }
            catch (Exception e)
            {
                // Any exception is turned into the request error, so cohtml still gets a failure
                // answer.
                requestData.Error = $"RequestAssetFromLive error\n{e}";
                CheckForFailedRequest(requestData);
            }
        }

        protected void RequestAssetFromAssetDatabase(ResourceRequestData requestData)
        {
            try
            {
                var asset = default(Colossal.IO.AssetDatabase.IAssetData);
                var uriBuilder = requestData.UriBuilder;

                // Hosts listed in DatabaseHostLocationsMap are resolved against each of their base
                // URIs in turn. Any other host is passed whole to AssetDatabase.GetAsset.
                if (DatabaseHostLocationsMap.TryGetValue(uriBuilder.Host, out var locations))
                {
                    // Drops the leading '/' so the path can be appended to a base path that ends
                    // in '/'.
                    var path = uriBuilder.Path[1..];
                    var uriBase = uriBuilder.Uri;
                    foreach (var (u, _) in locations)
                    {
                        // Starting from the request URI keeps its query; only the scheme, host and
                        // path are replaced with the base's.
                        var fullPath = new UriBuilder(uriBase)
                        {
                            Scheme = u.Scheme,
                            Host = u.Host,
                            Path = u.AbsolutePath + path
                        };
                        if (Colossal.IO.AssetDatabase.AssetDatabase.global.TryGetAsset(fullPath.Uri, out asset))
                        {
                            break;
                        }
                    }

                    if (asset == null && !string.IsNullOrEmpty(uriBuilder.Query) &&
                        new UrlQuery(requestData.UriBuilder.Query).Read("fallback", out string fallback))
                    {
                        path = fallback;
                        uriBase = uriBuilder.Uri;
                        foreach (var (u, _) in locations)
                        {
                            var fullPath = new UriBuilder(uriBase)
                            {
                                Scheme = u.Scheme,
                                Host = u.Host,
                                Path = u.AbsolutePath + path
                            };
                            if (Colossal.IO.AssetDatabase.AssetDatabase.global.TryGetAsset(fullPath.Uri, out asset))
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    asset = Colossal.IO.AssetDatabase.AssetDatabase.global.GetAsset(requestData.UriBuilder.Uri);
                }

                if (asset is Colossal.IO.AssetDatabase.TextureAsset texture)
                {
                    // The mip bias defaults to 0 and is only changed by an integer mipBias query
                    // value; it is passed with the texture to GetUserImageData.
                    int mipBias = 0;
                    if (!string.IsNullOrEmpty(uriBuilder.Query) &&
                            new UrlQuery(requestData.UriBuilder.Query).Read("mipBias", out int queryMipBias))
                    {
                        mipBias = queryMipBias;
                    }

                    requestData.ReceiveUserImage(userImagesManager.GetUserImageData(texture, mipBias));
                    RespondWithSuccess(requestData);
                    RemovePendingRequest(requestData);
                }
                else if (asset is Colossal.IO.AssetDatabase.FileAsset file)
                {
                    using (var stream = file.GetReadStream())
                    {
                        // The cohtml buffer is sized to the full stream length. GetSpace returns
                        // IntPtr.Zero once the response has already finished, and then nothing is
                        // copied.
                        var ptr = requestData.GetSpace((ulong)stream.Length);
                        if (ptr != IntPtr.Zero)
                        {
                            var buffer = new byte[8192];
                            int len;
                            // Copies the file in 8 KB chunks, advancing the destination pointer by
                            // each chunk's actual length so the chunks land back to back.
                            while ((len = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                Marshal.Copy(buffer, 0, ptr, len);
                                ptr = IntPtr.Add(ptr, len);
                            }
                            RespondWithSuccess(requestData);
                            RemovePendingRequest(requestData);
                        }
                        else
                        {
                            // No answer is sent in this case, because the response has already
                            // been finished; the request is only removed.
                            requestData.Error = "Request Data was Disposed";
                            RemovePendingRequest(requestData);
                        }
                    }
                }
                else
                {
                    // Reached when the asset is null or is neither a texture nor a file; the
                    // message includes whatever object was found.
                    requestData.Error = $"Asset not found or failed to load '{requestData.UriBuilder}' asset:{asset}";
                    CheckForFailedRequest(requestData);
                }
            }
            catch (Exception e)
            {
                requestData.Error = $"Asset not found or failed to load '{requestData.UriBuilder}'\n{e}";
                CheckForFailedRequest(requestData);
            }
        }

        protected IEnumerator RequestResourceAsync(ResourceRequestData requestData)
        {
            // Remote URLs, preloaded-host URLs and rooted local paths are fetched from the URL
            // itself. Other local URLs are fetched from the roots mapped to their host.
            if (!requestData.IsLocalRequest || requestData.IsPreloadedRequest || (requestData.IsLocalRequest && requestData.IsAbsolutePath))
            {
                yield return RequestAsync(requestData, requestData.UriBuilder.Uri.AbsoluteUri);
                // RequestAsync has already answered on success; this only reports a failure it
                // recorded in Error.
                CheckForFailedRequest(requestData);
            }
            else
            {
                // An unmapped host leaves locations null, and that is reported the same way as an
                // empty list.
                m_HostLocationsMap.TryGetValue(requestData.UriBuilder.Host, out var locations);
                if (locations == null || locations.Count == 0)
                {
                    requestData.Error = "Invalid host locations map.";
                    CheckForFailedRequest(requestData);
                }
                else
                {
                    foreach (var location in locations)
                    {
                        yield return RequestAsync(requestData, location.url);
                        // An empty Error means the attempt was answered, or aborted with Error
                        // cleared, so the loop stops. Each failed attempt overwrites Error, so
                        // only the last root's error reaches CheckForFailedRequest.
                        if (string.IsNullOrEmpty(requestData.Error))
                        {
                            yield break;
                        }
                    }

                    CheckForFailedRequest(requestData);
                }
            }
        }

        private IEnumerator RequestResourceStreamAsync(ResourceStreamRequestData requestData)
        {
            // Mirrors RequestResourceAsync for stream requests: the same routing rule and the same
            // first-success loop over host roots.
            if (!requestData.IsLocalRequest || requestData.IsPreloadedRequest || (requestData.IsLocalRequest && requestData.IsAbsolutePath))
            {
                yield return RequestStreamAsync(requestData, requestData.UriBuilder.Uri.AbsoluteUri);
                CheckForFailedRequest(requestData);
            }
            else
            {
                m_HostLocationsMap.TryGetValue(requestData.UriBuilder.Host, out var locations);
                if (locations == null || locations.Count == 0)
                {
                    requestData.Error = "Invalid host locations map.";
                    CheckForFailedRequest(requestData);
                }
                else
                {
                    foreach (var location in locations)
                    {
                        yield return RequestStreamAsync(requestData, location.url);
                        if (string.IsNullOrEmpty(requestData.Error))
                        {
                            yield break;
                        }
                    }

                    CheckForFailedRequest(requestData);
                }
            }
        }

        protected IEnumerator TryPreloadedResourceRequestAsync(ResourceRequestData requestData)
        {
            // Dispatch order: live, then data, then assetdb, then the general fetch. Only local
            // URLs on the preloaded host, or local image files on any host, reach the shared-image
            // lookup below.
            if (requestData.IsLiveRequest)
            {
                RequestAssetFromLive(requestData);
                yield break;
            }
            else if (requestData.IsDataRequest)
            {
                // The response body is the encoded text of the whole data URL exactly as given.
                var data = cohtml.Utils.EncodeString(requestData.UriBuilder.Uri.OriginalString);
                var ptr = requestData.GetSpace((ulong)data.Length);
                Marshal.Copy(data, 0, ptr, data.Length);
                RespondWithSuccess(requestData);
                yield break;
            }
            else if (requestData.IsAssetDbRequest)
            {
                RequestAssetFromAssetDatabase(requestData);
                yield break;
            }
            else if (!requestData.IsLocalRequest || requestData.UriBuilder.Host != kPreloadedHost && !requestData.IsImageRequest)
            {
                // Yielding on the started coroutine waits until the whole fetch, including every
                // root tried, has finished.
                yield return coroutineHost.StartCoroutine(RequestResourceAsync(requestData));
                yield break;
            }

            var request = Resources.LoadAsync<Texture>(cohtml.Utils.CombinePaths(new string[] { SharedImagesPath, Path.GetFileNameWithoutExtension(requestData.UriBuilder.Path) }));
            yield return request;

            if (request.asset == null)
            {
                // No shared image with that name was found, so the request takes the normal fetch
                // path.
                yield return coroutineHost.StartCoroutine(RequestResourceAsync(requestData));
                yield break;
            }

            if (!(request.asset is Texture texture))
            {
                requestData.RespondWithFailure($"{ResourceHandler}Cannot load preloaded image named {request.asset.name}");
                yield break;
            }

            // The texture is wrapped as a UnityResource user image.
            requestData.ReceiveUserImage(userImagesManager.GetUserImageData(texture, UserImagesManager.ResourceType.UnityResource));
            RespondWithSuccess(requestData);
            RemovePendingRequest(requestData);
        }

        private IEnumerator RequestAsync(ResourceRequestData requestData, string path)
        {
            if (log.isTraceEnabled)
            {
                log.TraceFormat("RequestAsync -> {0} (Id: {1})", requestData.ToFullPath(path, RequestData.PathFormat.Web), requestData.Id);
            }

            // CohtmlRequest is null after OnAbortResourceRequest, so there is nothing left to
            // answer.
            if (requestData.CohtmlRequest == null)
            {
                yield break;
            }

            requestData.SetUnityRequest(path);

            using (requestData.UnityRequest)
            {
                // The request is listed as pending only while its web request can be in flight, so
                // aborts and Dispose can reach it.
                AddPendingRequest(requestData);

                yield return requestData.UnityRequest.SendWebRequest();

                // UnityRequest becomes null when RemovePendingRequest ran during the wait, because
                // of an abort or Dispose; the answer has already been sent.
                if (requestData.UnityRequest == null)
                {
                    yield break;
                }

                ushort status = (ushort)requestData.UnityRequest.responseCode;

                // The status and response headers are forwarded to cohtml before any body is
                // written.
                requestData.SetStatus(status);
                requestData.CopyRequestHeadersToCohtmlResponse();

                // Status codes 200 to 206 count as success, and so does status 0 when the request
                // reports no error text.
                if (status >= 200 && status <= 206 || (status == 0 && string.IsNullOrEmpty(requestData.UnityRequest.error)))
                {
                    // An empty body is answered as success without asking cohtml for buffer space.
                    if (requestData.UnityRequest.downloadedBytes == 0)
                    {
                        RespondWithSuccess(requestData);
                        RemovePendingRequest(requestData);
                        yield break;
                    }

                    var data = requestData.UnityRequest.downloadHandler.data;
                    var ptr = requestData.GetSpace((ulong)data.Length);
                    if (ptr != IntPtr.Zero)
                    {
                        Marshal.Copy(data, 0, ptr, data.Length);
                        RespondWithSuccess(requestData);
                        RemovePendingRequest(requestData);
                    }
                    else
                    {
                        requestData.Error = "Request Data was Disposed";
                        RemovePendingRequest(requestData);
                    }
                    yield break;
                }
                else
                {
                    // A failure on a file whose name starts with "Fallback_" is marked handled, so
                    // it is logged at debug level. The failure answer itself comes later from the
                    // caller's CheckForFailedRequest.
                    requestData.IsHandled = Path.GetFileName(requestData.UriBuilder.Path).StartsWith("Fallback_");
                    requestData.Error = requestData.UnityRequest.error;
                    RemovePendingRequest(requestData);
                }
            }
        }

        private ISyncStreamReader GetFontRequest(string path)
        {
            // Only paths under the preloaded fonts prefix are looked up; the first registry that
            // knows the path supplies the reader. A null result tells the caller to try the file
            // system instead.
            if (path.StartsWith(kPreloadedFontsStr))
            {
                foreach (var registry in m_FontRegistries)
                {
                    if (registry.TryGetFont(path, out var fontStreamProvider))
                    {
                        return fontStreamProvider.GetStreamReader();
                    }
                }
            }

            return null;
        }

        private IEnumerator RequestStreamAsync(ResourceStreamRequestData requestData, string path)
        {
            if (log.isTraceEnabled)
            {
                log.TraceFormat("RequestStreamAsync -> {0} (Id: {1})", requestData.ToFullPath(path, RequestData.PathFormat.Web), requestData.Id);
            }

            if (requestData.CohtmlRequest == null)
            {
                yield break;
            }

            // For local requests, a registered font is tried first and a file on disk second. The
            // request goes to UnityWebRequest only when both return null.
            if (requestData.IsLocalRequest)
            {
                var fullPath = path;
                if (requestData.IsPreloadedRequest)
                {
                    fullPath = requestData.ToFullPath(path, ResourceRequestData.PathFormat.Local);
                }

                var fontStreamReader = GetFontRequest(fullPath);
                if (fontStreamReader == null)
                {
                    fontStreamReader = FileReader.Reader.OpenFile(fullPath);
                }
                if (fontStreamReader != null)
                {
                    requestData.SetStreamReader(fontStreamReader);
                    RespondWithSuccess(requestData);
                    RemovePendingRequest(requestData);
                    yield break;
                }
            }

            requestData.SetUnityRequest(path);

            using (requestData.UnityRequest)
            {
                AddPendingRequest(requestData);

                yield return requestData.UnityRequest.SendWebRequest();

                if (requestData.UnityRequest == null)
                {
                    yield break;
                }

                // Stream success depends only on empty error text; the HTTP status is neither
                // checked nor forwarded on this path.
                if (string.IsNullOrEmpty(requestData.UnityRequest.error))
                {
                    if (requestData.UnityRequest.downloadedBytes == 0)
                    {
                        RespondWithSuccess(requestData);
                        RemovePendingRequest(requestData);
                        yield break;
                    }

                    // The downloaded bytes are wrapped in a StreamReader and handed to cohtml as
                    // the response's reader.
                    requestData.SetStreamReader(new StreamReader(requestData.UnityRequest.downloadHandler.data));
                    RespondWithSuccess(requestData);
                    RemovePendingRequest(requestData);
                    yield break;
                }
                else
                {
                    requestData.Error = requestData.UnityRequest.error;
                    RemovePendingRequest(requestData);
                }
            }
        }

        protected void CheckForFailedRequest(RequestData requestData)
        {
            // Does nothing when Error is null or empty. Otherwise it sends a failure answer unless
            // an abort has cleared CohtmlRequest, and removes the request either way.
            if (!string.IsNullOrEmpty(requestData.Error))
            {
                if (requestData.CohtmlRequest != null)
                {
                    requestData.RespondWithFailure(requestData.Error);
                }

                RemovePendingRequest(requestData);
            }
        }

        protected void RespondWithSuccess(RequestData requestData)
        {
            // Clearing Error lets the location loops and CheckForFailedRequest see this request as
            // successful.
            requestData.Error = string.Empty;
            requestData.RespondWithSuccess();
        }

        protected void AddPendingRequest(RequestData requestData)
        {
            m_PendingRequests.Add(requestData);
        }

        protected void RemovePendingRequest(RequestData requestToDelete)
        {
            // A null request is ignored. Otherwise an unfinished web request is aborted, and the
            // reference is cleared so a suspended coroutine sees null when it resumes.
            if (requestToDelete == null)
            {
                return;
            }

            requestToDelete.AbortPendingUnityRequest();
            requestToDelete.UnityRequest = null;
            m_PendingRequests.Remove(requestToDelete);
        }

        protected void AbortAllPendingRequests()
        {
            // Requests that still have a cohtml request are answered with success before their web
            // requests are aborted.
            foreach (RequestData request in m_PendingRequests)
            {
                if (request.CohtmlRequest != null)
                {
                    request.RespondWithSuccess();
                }

                request.AbortPendingUnityRequest();
            }

            // The list is cleared after the loop rather than item by item, because removing
            // entries inside the foreach would invalidate the enumerator.
            m_PendingRequests.Clear();
        }

        /// <summary>
        /// Shared state of a request: the cohtml request and its id, the parsed URL, the current
        /// Unity web request and the last error text.
        /// </summary>
        protected abstract class RequestData
        {
            public enum PathFormat
            {
                Local = 0,
                Web
            }

            internal uint    Id;
            internal UriBuilder UriBuilder;
            internal bool         IsAbsolutePath;
            private  string       m_Error;

            internal UnityWebRequest           UnityRequest;
            internal IResourceRequest CohtmlRequest;

            protected bool s_FileProtocolWarningOnce;

            internal bool   Aborted { get; private set; }
            /// <summary>
            /// Null or empty means no failure. The fetch paths set it, and RespondWithSuccess
            /// clears it.
            /// </summary>
            internal string Error
            {
                get => m_Error;
                set => m_Error = value;
            }

            /// <summary>
            /// When true, RespondWithFailure logs at debug level instead of as an error.
            /// </summary>
            internal bool IsHandled { get; set; }

            /// <summary>
            /// Compared with == against Path.GetExtension, so matching is case-sensitive and
            /// includes the dot; ".PNG" does not count as an image.
            /// </summary>
            readonly string[] ImageExtensions = new string[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".psd", ".tga", ".astc", ".pkm", ".dds", ".ktx" };

            protected RequestData(IResourceRequest request)
            {
                CohtmlRequest = request;
                Id = CohtmlRequest.GetId();
                // An unparseable URL throws here, inside the caller's try block, so the response
                // is finished with FAILURE.
                SetupUri(CohtmlRequest.GetURL());
            }

            protected void SetupUri(string url)
            {
                url = url.Replace('\\', Path.AltDirectorySeparatorChar);
                var uriBuilder = new UriBuilder(new Uri(url));

                IsAbsolutePath = Path.IsPathRooted(url);
                if (!s_FileProtocolWarningOnce)
                {
                    if (uriBuilder.Scheme == Uri.UriSchemeFile || IsAbsolutePath)
                    {
                        log.WarnFormat("It's not a good practice to use \"{0}\". Use build's relative paths with \"coui://\" protocol.", uriBuilder);
                    }
                }

                UriBuilder = uriBuilder;
            }

            public bool IsAssetDbRequest => UriBuilder.Scheme == "assetdb";

            public bool IsLiveRequest => UriBuilder.Scheme == kLiveScheme;

            public bool IsDataRequest => UriBuilder.Scheme == kUriSchemeData;

            public bool IsLocalRequest => UriBuilder.Scheme == kCouiScheme || UriBuilder.Scheme == Uri.UriSchemeFile;

            /// <summary>
            /// Checks the host only, whatever the scheme is.
            /// </summary>
            public bool IsPreloadedRequest => (UriBuilder.Host == kPreloadedHost);

            public bool IsImageRequest
            {
                get
                {
                    var fileExtension = Path.GetExtension(UriBuilder.Path);
                    return Array.FindIndex(ImageExtensions, (string extension) => extension == fileExtension) != -1;
                }
            }

            internal void SetUnityRequest(string path)
            {
                // Copies the cohtml method, uses a buffer download handler, and targets the Web
                // form of ToFullPath.
                UnityRequest = new UnityWebRequest
                {
                    method = CohtmlRequest.GetMethod(),
                    downloadHandler = new DownloadHandlerBuffer(),
                    uri = new Uri(ToFullPath(path, PathFormat.Web))
                };

                var body = CohtmlRequest.GetBody();
                if (body != null)
                {
                    UnityRequest.uploadHandler = new UploadHandlerRaw(cohtml.Utils.EncodeString(body));

                    // Setting Content-Type only when we have body, otherwise requests with "Content-Type: application/json"
                    // might be treated as POST request.
                    UnityRequest.SetRequestHeader("Content-Type", "application/json");
                }

                var headersCount = CohtmlRequest.GetHeadersCount();
                // The cohtml request headers are copied by index, each value fetched by its header
                // name.
                for (uint i = 0; i < headersCount; ++i)
                {
                    var key = CohtmlRequest.GetHeaderName(i);
                    UnityRequest.SetRequestHeader(key, CohtmlRequest.GetHeaderValue(key));
                }
            }

            public string ToFullPath(string rootPath, PathFormat format)
            {
                // Rooted paths and non-local URLs fall through to the absolute URI. For the
                // preloaded host, only the unescaped root is returned and the request path is not
                // appended.
                if (IsLocalRequest && !IsAbsolutePath)
                {
                    if (IsPreloadedRequest)
                    {
                        return UnityWebRequest.UnEscapeURL(rootPath);
                    }

                    if (format == PathFormat.Web)
                    {
                        rootPath = Uri.UriSchemeFile + ":///" + rootPath;
                    }

                    // The slashes are trimmed so Path.Combine does not treat the local path as
                    // rooted and drop the root.
                    var path = Path.Combine(rootPath, UriBuilder.Uri.LocalPath.Trim(Path.AltDirectorySeparatorChar));
                    return path;
                }

                return UriBuilder.Uri.AbsoluteUri;
            }

            /// <summary>
            /// The base version only logs. The subclasses also finish the cohtml response.
            /// </summary>
            public virtual void RespondWithFailure(string error)
            {
                if (!IsHandled)
                {
                    log.ErrorFormat("{0}{1}\n\tURL: {2} (Id: {3})", ResourceHandler, error, UriBuilder, Id);
                }
                else
                {
                    log.DebugFormat("{0}{1}\n\tURL: {2} (Id: {3})", ResourceHandler, error, UriBuilder, Id);
                }
            }

            public abstract void RespondWithSuccess();

            public void AbortPendingUnityRequest()
            {
                // Aborted is set even when there is no web request to stop; Abort is only called
                // on a request that is unfinished and has a url.
                Aborted = true;
                if (UnityRequest != null && !UnityRequest.isDone && !string.IsNullOrEmpty(UnityRequest.url))
                {
                    UnityRequest.Abort();
                    log.DebugFormat("Request URL: {0} (Id: {1}) aborted.", UnityRequest.url, Id);
                }
            }
        }

        /// <summary>
        /// Every call that touches the cohtml response is guarded by Finished. Once the response
        /// has succeeded or failed, later calls only log an error, and GetSpace returns
        /// IntPtr.Zero.
        /// </summary>
        protected class ResourceRequestData : RequestData
        {
            internal enum FinishState
            {
                InFlight,
                Success,
                Failure
            }

            private FinishState m_Finished = FinishState.InFlight;

            readonly IResourceResponse Response;
            internal FinishState Finished
            {
                get => m_Finished;
                set
                {
                    // Setting the same state again is ignored, so each transition is logged once.
                    if (value == m_Finished) return;

                    m_Finished = value;
                    log.DebugFormat("Finish request {0} with state {1}", this.UriBuilder.Uri, m_Finished);
                }
            }

            public ResourceRequestData(IResourceRequest request, IResourceResponse response)
                : base(request)
            {
                Response = response;
            }

            public override void RespondWithFailure(string error)
            {
                if (Finished != FinishState.InFlight)
                {
                    LogSafeguardHit(nameof(RespondWithFailure));
                    return;
                }
                
                base.RespondWithFailure(error);
                Response.Finish(ResourceResponse.Status.FAILURE);
                // Order: log the error, finish the response with FAILURE, then record the state so
                // later calls are refused.
                Finished = FinishState.Failure;
            }

            public override void RespondWithSuccess()
            {
                if (Finished != FinishState.InFlight)
                {
                    LogSafeguardHit(nameof(RespondWithSuccess));
                    return;
                }
                Response.Finish(ResourceResponse.Status.SUCCESS);
                Finished = FinishState.Success;
            }

            public void CopyRequestHeadersToCohtmlResponse()
            {
                if (Finished != FinishState.InFlight)
                {
                    LogSafeguardHit(nameof(CopyRequestHeadersToCohtmlResponse));
                    return;
                }
                var responseHeaders = UnityRequest.GetResponseHeaders();
                // A web request without response headers leaves the cohtml response headers
                // untouched.
                if (responseHeaders == null)
                {
                    return;
                }

                foreach (var header in responseHeaders)
                {
                    Response.SetHeader(header.Key, header.Value);
                }
            }

            public void SetStatus(ushort status)
            {
                if (Finished != FinishState.InFlight)
                {
                    LogSafeguardHit(nameof(SetStatus));
                    return;
                }
                Response.SetStatus(status);
            }

            public void SetResponseHeader(string key, string value)
            {
                if (Finished != FinishState.InFlight)
                {
                    LogSafeguardHit(nameof(SetResponseHeader));
                    return;
                }
                Response.SetHeader(key, value);
            }

            public void SetResponseURL(string url)
            {
                if (Finished != FinishState.InFlight)
                {
                    LogSafeguardHit(nameof(SetResponseURL));
                    return;
                }
                Response.SetResponseURL(url);
            }

            public IntPtr GetSpace(ulong size)
            {
                if (Finished != FinishState.InFlight)
                {
                    LogSafeguardHit(nameof(GetSpace));
                    return IntPtr.Zero;
                }
                return Response.GetSpace(size);
            }

            public void ReceiveUserImage(UserImageData preloadedImage)
            {
                if (Finished != FinishState.InFlight)
                {
                    LogSafeguardHit(nameof(ReceiveUserImage));
                    return;
                }
                Response.ReceiveUserImage(preloadedImage);
            }

            private void LogSafeguardHit(string source)
            {
                log.ErrorFormat("Trying to use a Disposed Response {0} on {1}, which finished with state {2}",
                    this.UriBuilder.Uri, source, Finished);
            }
        }

        /// <summary>
        /// Uses the same guard as ResourceRequestData, but with a plain flag: after the first
        /// success or failure, further calls only log.
        /// </summary>
        private class ResourceStreamRequestData : RequestData
        {
            IResourceStreamResponse Response;

            internal bool Finished { get; private set; }

            public ResourceStreamRequestData(IResourceRequest request, IResourceStreamResponse response)
                : base(request)
            {
                Response = response;
            }

            public override void RespondWithFailure(string error)
            {
                if (Finished)
                {
                    log.Error("Trying to use a Disposed Response");
                    return;
                }

                base.RespondWithFailure(error);
                Response.Finish(ResourceStreamResponse.Status.FAILURE);
                Finished = true;
            }

            public override void RespondWithSuccess()
            {
                if (Finished)
                {
                    log.Error("Trying to use a Disposed Response");
                    return;
                }
                Response.Finish(ResourceStreamResponse.Status.SUCCESS);
                Finished = true;
            }

            public void SetStreamReader(ISyncStreamReader reader)
            {
                if (Finished)
                {
                    log.Error("Trying to use a Disposed Response");
                    return;
                }
                Response.SetStreamReader(reader);
            }
        }
    }
}
