// Stand-in for Coherent Gameface (cohtml.Net.IResourceStreamResponse, ResourceStreamResponse): the answer to a stream request (fonts, media); on success the view reads the whole stream and keeps its bytes.
using System;
using System.Runtime.InteropServices;

namespace cohtml.Net
{
    public abstract class IResourceStreamResponse
    {
        public abstract void Finish(ResourceStreamResponse.Status status);
        public abstract void SetStreamReader(ISyncStreamReader reader);
    }

    public class ResourceStreamResponse : IResourceStreamResponse
    {
        public enum Status
        {
            SUCCESS,
            FAILURE
        }

        private const uint kChunkSize = 64 * 1024;

        private readonly object m_Lock = new object();
        private readonly ViewResourceRequest m_Request;
        private readonly Action<ResourceStreamResponse> m_OnFinished;
        private ISyncStreamReader m_Reader;

        internal ResourceStreamResponse(ViewResourceRequest request, Action<ResourceStreamResponse> onFinished)
        {
            m_Request = request;
            m_OnFinished = onFinished;
        }

        public string Url => m_Request.GetURL();
        public bool IsFinished { get; private set; }
        public Status FinishStatus { get; private set; }
        /// <summary>
        /// The bytes read from the stream reader, once finished with success.
        /// </summary>
        public byte[] Data { get; private set; } = new byte[0];

        public override void SetStreamReader(ISyncStreamReader reader)
        {
            lock (m_Lock)
            {
                if (!IsFinished)
                    m_Reader = reader;
            }
        }

        /// <summary>
        /// On success the reader is read from its start to its size, then closed.
        /// </summary>
        public override void Finish(Status status)
        {
            lock (m_Lock)
            {
                if (IsFinished)
                    return;
                if (status == Status.SUCCESS && m_Reader != null)
                {
                    Data = ReadAll(m_Reader);
                    m_Reader.Close();
                }
                m_Reader = null;
                FinishStatus = status;
                IsFinished = true;
            }
            m_OnFinished?.Invoke(this);
        }

        private static byte[] ReadAll(ISyncStreamReader reader)
        {
            uint size = reader.GetSize();
            var data = new byte[size];
            IntPtr buffer = Marshal.AllocHGlobal((IntPtr)(long)Math.Max(kChunkSize, 1u));
            try
            {
                uint offset = 0;
                while (offset < size)
                {
                    uint count = Math.Min(kChunkSize, size - offset);
                    uint read = reader.Read(offset, buffer, count);
                    if (read == 0 || read > count)
                        break;
                    Marshal.Copy(buffer, data, (int)offset, (int)read);
                    offset += read;
                }
                if (offset < size)
                    Array.Resize(ref data, (int)offset);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return data;
        }
    }
}
