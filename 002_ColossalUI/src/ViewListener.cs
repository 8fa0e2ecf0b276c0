using System;
using cohtml.Net;

namespace Colossal.UI
{
    /// <summary>
    /// Turns the view's callbacks into events, so several parts of the game can follow one view:
    /// live reload waits for bindings, the audio subscriber plays the page's media sound.
    /// </summary>
    public class ViewListener : IViewListener
    {
        /// <summary>
        /// Raised each time a loaded document is ready for bindings, so after every reload too.
        /// </summary>
        public event Action ReadyForBindings;

        /// <summary>
        /// A media element of the page opened an audio stream: id, channels, sampling rate.
        /// </summary>
        public event Action<int, int, float> AudioStreamCreated;

        /// <summary>
        /// Decoded sound of a stream: id, then one array of samples per channel.
        /// </summary>
        public event Action<int, float[][]> AudioDataReceived;

        public event Action<int> AudioStreamPlay;
        public event Action<int> AudioStreamPause;
        public event Action<int> AudioStreamClosed;

        public override void OnReadyForBindings()
        {
            ReadyForBindings?.Invoke();
        }

        public override void OnAudioStreamCreated(int id, int channels, float samplingRate)
        {
            AudioStreamCreated?.Invoke(id, channels, samplingRate);
        }

        public override void OnAudioDataReceived(int id, float[][] pcm)
        {
            AudioDataReceived?.Invoke(id, pcm);
        }

        public override void OnAudioStreamPlay(int id)
        {
            AudioStreamPlay?.Invoke(id);
        }

        public override void OnAudioStreamPause(int id)
        {
            AudioStreamPause?.Invoke(id);
        }

        public override void OnAudioStreamClosed(int id)
        {
            AudioStreamClosed?.Invoke(id);
        }

        /// <summary>
        /// Drops every subscriber, so a disposed listener keeps no part of the game alive.
        /// </summary>
        public override void Dispose()
        {
            ReadyForBindings = null;
            AudioStreamCreated = null;
            AudioDataReceived = null;
            AudioStreamPlay = null;
            AudioStreamPause = null;
            AudioStreamClosed = null;
            base.Dispose();
        }
    }
}
