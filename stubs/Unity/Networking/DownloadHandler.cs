// Stand-in for the Unity engine (UnityEngine.Networking.DownloadHandler, DownloadHandlerBuffer): keeps the body a web request received.
using System.Text;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler
    {
        public byte[] data { get; private set; }

        public string text => data == null ? null : Encoding.UTF8.GetString(data);

        internal void ReceiveData(byte[] body)
        {
            data = body;
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
