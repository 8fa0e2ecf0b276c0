// Stand-in for Unity.Profiling (ProfilerMarker): a named marker whose scopes record nothing.
using System;

namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        readonly string m_Name;

        public ProfilerMarker(string name)
        {
            m_Name = name;
        }

        public AutoScope Auto() => default;

        public struct AutoScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
