// Stand-in for Coherent Gameface (cohtml.Net.LogHandler): the sink the library writes its log lines to.
using System;

namespace cohtml.Net
{
    public abstract class LogHandler : IDisposable
    {
        public abstract void WriteLog(Severity severity, string message, ulong length);

        public virtual void Dispose()
        {
        }
    }
}
