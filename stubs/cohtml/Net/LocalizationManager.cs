// Stand-in for Coherent Gameface (cohtml.Net.ILocalizationManager): the system's localization hook, kept as given.
using System;

namespace cohtml.Net
{
    public class ILocalizationManager : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }
}
