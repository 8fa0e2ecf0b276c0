using System;
using System.IO;
using System.Runtime.InteropServices;
using cohtml.Net;
using Colossal.Logging;

namespace Colossal.UI.Fatal
{
    /// <summary>
    /// Serves the fatal error page straight from one folder, without the asset database, host
    /// locations or coroutines, so it still works when the rest of the game failed to start.
    /// A URL path that ends with '/' names the page itself, the folder's fatal.template.html,
    /// which live reload watches as the main file. Every request is answered at once.
    /// </summary>
    public class FatalResourceHandler : ResourceHandler
    {
        private static ILog log = UIManager.log;

        /// <summary>
        /// The folder of the page. The URL path is appended to it as it is, so it ends with a
        /// separator.
        /// </summary>
        public string path { get; }

        /// <summary>
        /// True when the page ships packed with the build and never changes, so there is nothing to
        /// watch for live reload.
        /// </summary>
        public bool isPackaged { get; }

        public FatalResourceHandler(string path, bool isPackaged)
        {
            this.path = path;
            this.isPackaged = isPackaged;
        }

        private string ToLocalPath(string url)
        {
            var file = path + Uri.UnescapeDataString(new Uri(url).AbsolutePath);
            return Path.GetFullPath(file.EndsWith("/") ? file + "fatal.template.html" : file);
        }

        public override void OnResourceRequest(IResourceRequest request, IResourceResponse response)
        {
            try
            {
                var file = ToLocalPath(request.GetURL());
                if (!File.Exists(file))
                {
                    log.ErrorFormat("Fatal page resource not found: {0}", request.GetURL());
                    response.Finish(ResourceResponse.Status.FAILURE);
                    return;
                }

                var data = File.ReadAllBytes(file);
                // An empty file is finished without asking for a zero-size buffer.
                if (data.Length > 0)
                {
                    var ptr = response.GetSpace((ulong)data.Length);
                    Marshal.Copy(data, 0, ptr, data.Length);
                }
                response.Finish(ResourceResponse.Status.SUCCESS);
            }
            catch (Exception e)
            {
                log.Error(e, "URL: " + request.GetURL());
                response.Finish(ResourceResponse.Status.FAILURE);
            }
        }

        public override void OnResourceStreamRequest(IResourceRequest request, IResourceStreamResponse response)
        {
            try
            {
                var file = ToLocalPath(request.GetURL());
                if (!File.Exists(file))
                {
                    log.ErrorFormat("Fatal page resource not found: {0}", request.GetURL());
                    response.Finish(ResourceStreamResponse.Status.FAILURE);
                    return;
                }

                response.SetStreamReader(new StreamReader(file));
                response.Finish(ResourceStreamResponse.Status.SUCCESS);
            }
            catch (Exception e)
            {
                log.Error(e, "URL: " + request.GetURL());
                response.Finish(ResourceStreamResponse.Status.FAILURE);
            }
        }

        /// <summary>
        /// Requests are finished before OnResourceRequest returns, so none is ever left to abort.
        /// </summary>
        public override void OnAbortResourceRequest(uint id)
        {
        }
    }
}
