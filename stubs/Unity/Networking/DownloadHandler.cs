// Stand-in for the Unity engine (UnityEngine.Networking.DownloadHandler, DownloadHandlerBuffer): keeps the body a web request received.
namespace UnityEngine.Networking
{
    public abstract class DownloadHandler
    {
        public byte[] data { get; private set; }

        internal void ReceiveData(byte[] body)
        {
            data = body;
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
