namespace Colossal.AssetPipeline
{
    public partial class MainThreadDispatcher
    {
        public abstract partial class Task
        {
            /// <summary>
            /// The result type of a task that runs an action and gives no value.
            /// </summary>
            public struct Void
            {
            }
        }
    }
}
