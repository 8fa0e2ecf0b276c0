// Stand-in for Coherent Gameface (cohtml.Net.IViewListener): the callbacks a view makes about its document and its media's sound.
using System;

namespace cohtml.Net
{
    /// <summary>
    /// The stand-in view calls OnReadyForBindings when its document arrives; it decodes no media,
    /// so the audio callbacks are never made by it.
    /// </summary>
    public abstract class IViewListener : IDisposable
    {
        public virtual void OnReadyForBindings()
        {
        }

        public virtual void OnAudioStreamCreated(int id, int channels, float samplingRate)
        {
        }

        public virtual void OnAudioDataReceived(int id, float[][] pcm)
        {
        }

        public virtual void OnAudioStreamPlay(int id)
        {
        }

        public virtual void OnAudioStreamPause(int id)
        {
        }

        public virtual void OnAudioStreamClosed(int id)
        {
        }

        public virtual void Dispose()
        {
        }
    }
}
