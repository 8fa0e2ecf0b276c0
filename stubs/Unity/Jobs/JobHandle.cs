// Stand-in for Unity.Jobs (JobHandle): jobs run synchronously when scheduled, so every handle is already complete.
namespace Unity.Jobs
{
    public struct JobHandle
    {
        public void Complete()
        {
        }
    }
}
