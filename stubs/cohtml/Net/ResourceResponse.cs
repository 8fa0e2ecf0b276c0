// Stand-in for Coherent Gameface (cohtml.Net.IResourceResponse, ResourceResponse): the answer a resource handler gives a view; it keeps the finish status, bytes and user image it is given.
using System;
using System.Runtime.InteropServices;

namespace cohtml.Net
{
    public abstract class IResourceResponse
    {
        public abstract void Finish(ResourceResponse.Status status);
        public abstract void SetStatus(ushort status);
        public abstract void SetHeader(string name, string value);
        public abstract void SetResponseURL(string url);
        /// <summary>
        /// A writable native buffer of the given size for the response body.
        /// </summary>
        public abstract IntPtr GetSpace(ulong size);
        public abstract void ReceiveUserImage(ResourceResponse.UserImageData image);
    }

    /// <summary>
    /// Once finished, the body written into GetSpace is copied into Data and the native buffer freed.
    /// Calls after Finish are ignored (GetSpace gives a zero pointer).
    /// </summary>
    public class ResourceResponse : IResourceResponse
    {
        public enum Status
        {
            SUCCESS,
            FAILURE
        }

        /// <summary>
        /// An image the game already holds as a texture, handed to the view instead of encoded bytes.
        /// </summary>
        public class UserImageData
        {
            public IntPtr Texture { get; set; }
            public uint ImageHandle { get; set; }
            public uint Width { get; set; }
            public uint Height { get; set; }
            public uint ContentRectX { get; set; }
            public uint ContentRectY { get; set; }
            public uint ContentRectWidth { get; set; }
            public uint ContentRectHeight { get; set; }
            public renoir.PixelFormat Format { get; set; }
        }

        private readonly object m_Lock = new object();
        private readonly ViewResourceRequest m_Request;
        private readonly Action<ResourceResponse> m_OnFinished;
        private IntPtr m_Space;
        private ulong m_SpaceSize;

        internal ResourceResponse(ViewResourceRequest request, Action<ResourceResponse> onFinished)
        {
            m_Request = request;
            m_OnFinished = onFinished;
        }

        public string Url => m_Request.GetURL();
        public uint Id => m_Request.GetId();
        public bool IsFinished { get; private set; }
        public Status FinishStatus { get; private set; }
        /// <summary>
        /// The body written through GetSpace, once finished (empty when none was written).
        /// </summary>
        public byte[] Data { get; private set; } = new byte[0];
        public UserImageData UserImage { get; private set; }

        public override void Finish(Status status)
        {
            lock (m_Lock)
            {
                if (IsFinished)
                    return;
                if (m_Space != IntPtr.Zero)
                {
                    Data = new byte[m_SpaceSize];
                    Marshal.Copy(m_Space, Data, 0, Data.Length);
                    Marshal.FreeHGlobal(m_Space);
                    m_Space = IntPtr.Zero;
                }
                FinishStatus = status;
                IsFinished = true;
            }
            m_OnFinished?.Invoke(this);
        }

        // Nothing here reads the status, headers or response URL, so they are not kept.
        public override void SetStatus(ushort status)
        {
        }

        public override void SetHeader(string name, string value)
        {
        }

        public override void SetResponseURL(string url)
        {
        }

        public override IntPtr GetSpace(ulong size)
        {
            lock (m_Lock)
            {
                if (IsFinished)
                    return IntPtr.Zero;
                if (m_Space != IntPtr.Zero)
                    Marshal.FreeHGlobal(m_Space);
                m_Space = Marshal.AllocHGlobal((IntPtr)(long)Math.Max(size, 1UL));
                m_SpaceSize = size;
                return m_Space;
            }
        }

        public override void ReceiveUserImage(UserImageData image)
        {
            lock (m_Lock)
            {
                if (!IsFinished)
                    UserImage = image;
            }
        }
    }
}
