// Stand-in for Coherent Gameface (cohtml.Net.IUnityPluginListener): the callbacks through which the library tells the game about textures and work.
using System;

namespace cohtml.Net
{
    public abstract class IUnityPluginListener : IDisposable
    {
        public virtual void OnPreloadedTextureReleased(IntPtr texturePtr)
        {
        }

        public virtual void OnUserImageDropped(IntPtr texturePtr)
        {
        }

        public virtual void OnWorkAvailable(WorkType type)
        {
        }

        public virtual void Dispose()
        {
        }
    }
}
