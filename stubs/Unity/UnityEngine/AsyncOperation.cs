// Stand-in for the Unity engine (UnityEngine.AsyncOperation, ResourceRequest): an operation a coroutine can wait on; the stand-in's operations finish through Complete().
namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private volatile bool m_IsDone;

        public bool isDone => m_IsDone;

        // May be called from any thread; a waiting coroutine goes on at its next step.
        internal void Complete()
        {
            m_IsDone = true;
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal ResourceRequest(Object asset)
        {
            this.asset = asset;
        }

        public Object asset { get; }
    }
}
