// Stand-in for Coherent Gameface (cohtml.Net.IResourceHandler, ResourceHandler, IResourceRequest): the game's side of resource loading, and the requests a view makes of it.
using System;
using System.Collections.Generic;

namespace cohtml.Net
{
    public abstract class IResourceHandler : IDisposable
    {
        public abstract void OnResourceRequest(IResourceRequest request, IResourceResponse response);

        public abstract void OnResourceStreamRequest(IResourceRequest request, IResourceStreamResponse response);

        public abstract void OnAbortResourceRequest(uint id);

        public virtual void Dispose()
        {
        }
    }

    public abstract class ResourceHandler : IResourceHandler
    {
    }

    public abstract class IResourceRequest
    {
        public abstract string GetURL();
        public abstract uint GetId();
        public abstract string GetMethod();
        /// <summary>
        /// Null when the request has no body.
        /// </summary>
        public abstract string GetBody();
        public abstract uint GetHeadersCount();
        public abstract string GetHeaderName(uint index);
        public abstract string GetHeaderValue(string name);
    }

    /// <summary>
    /// The request a view hands to the resource handler.
    /// </summary>
    public class ViewResourceRequest : IResourceRequest
    {
        private readonly uint m_Id;
        private readonly string m_Url;
        private readonly string m_Method;
        private readonly string m_Body;
        private readonly List<KeyValuePair<string, string>> m_Headers;

        internal ViewResourceRequest(uint id, string url, string method, string body, IEnumerable<KeyValuePair<string, string>> headers)
        {
            m_Id = id;
            m_Url = url;
            m_Method = method ?? "GET";
            m_Body = body;
            m_Headers = headers != null ? new List<KeyValuePair<string, string>>(headers) : new List<KeyValuePair<string, string>>();
        }

        public override string GetURL()
        {
            return m_Url;
        }

        public override uint GetId()
        {
            return m_Id;
        }

        public override string GetMethod()
        {
            return m_Method;
        }

        public override string GetBody()
        {
            return m_Body;
        }

        public override uint GetHeadersCount()
        {
            return (uint)m_Headers.Count;
        }

        public override string GetHeaderName(uint index)
        {
            return index < m_Headers.Count ? m_Headers[(int)index].Key : null;
        }

        public override string GetHeaderValue(string name)
        {
            foreach (var header in m_Headers)
            {
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                    return header.Value;
            }
            return null;
        }
    }
}
