using System;

namespace Colossal.UI
{
    /// <summary>
    /// Reloads a view when the files behind its URL change. StartWatch is called on every URL
    /// change and Update once per frame, even while the view is disabled.
    /// </summary>
    public interface ILiveReload : IDisposable
    {
        void StartWatch(string url);

        void Update();
    }
}
