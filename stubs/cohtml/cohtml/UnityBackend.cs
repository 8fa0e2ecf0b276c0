// Stand-in for Coherent Gameface (cohtml.UnityBackend): the C# rendering backend; it renders nothing and counts the buffers it was asked to run.
namespace cohtml
{
    public class UnityBackend
    {
        public bool IsInitialized { get; private set; }
        public int ExecutedBuffersCount { get; private set; }

        public void Initialize()
        {
            IsInitialized = true;
        }

        public void ExecuteBuffers()
        {
            ExecutedBuffersCount++;
        }
    }
}
