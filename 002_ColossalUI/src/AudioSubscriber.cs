using System;
using System.Collections.Generic;
using UnityEngine;

namespace Colossal.UI
{
    /// <summary>
    /// Plays the sound of the view's media elements through the view's AudioSource. One stream
    /// plays at a time: the latest one created takes the source, and the sound of older streams is
    /// dropped. Without an AudioSource the sound is dropped.
    /// </summary>
    public class AudioSubscriber : IDisposable
    {
        /// <summary>
        /// At most this much sound waits to be played; when the page feeds faster than the source
        /// plays, the oldest samples go, so the delay never grows past it.
        /// </summary>
        private const int kMaxBufferedSeconds = 2;

        private readonly UIView m_View;
        private readonly object m_Lock = new object();

        /// <summary>
        /// Interleaved samples of the current stream, filled by the view and emptied by the audio
        /// thread, hence the lock.
        /// </summary>
        private readonly Queue<float> m_Samples = new Queue<float>();
        private int m_StreamId = -1;
        private int m_Channels;
        private int m_MaxSamples;
        private AudioClip m_Clip;

        public AudioSubscriber(UIView view)
        {
            m_View = view;
        }

        public void Subscribe()
        {
            var listener = m_View.Listener;
            listener.AudioStreamCreated += OnStreamCreated;
            listener.AudioDataReceived += OnDataReceived;
            listener.AudioStreamPlay += OnStreamPlay;
            listener.AudioStreamPause += OnStreamPause;
            listener.AudioStreamClosed += OnStreamClosed;
        }

        private void OnStreamCreated(int id, int channels, float samplingRate)
        {
            CloseStream();
            var source = m_View.AudioSource;
            if (source == null || channels <= 0 || samplingRate <= 0f)
                return;

            int frequency = (int)samplingRate;
            lock (m_Lock)
            {
                m_StreamId = id;
                m_Channels = channels;
                m_MaxSamples = frequency * channels * kMaxBufferedSeconds;
            }
            // A looping one-second streamed clip: the source keeps pulling samples for as long as
            // it plays, and silence fills the gaps the page leaves.
            m_Clip = AudioClip.Create("UIAudio" + m_View.id + "_" + id, frequency, channels, frequency, true, OnAudioRead);
            source.clip = m_Clip;
            source.loop = true;
        }

        /// <summary>
        /// Channels missing from the data play silence, extra ones are dropped.
        /// </summary>
        private void OnDataReceived(int id, float[][] pcm)
        {
            lock (m_Lock)
            {
                if (id != m_StreamId || pcm == null || pcm.Length == 0)
                    return;
                int samples = pcm[0].Length;
                for (int i = 0; i < samples; i++)
                {
                    for (int c = 0; c < m_Channels; c++)
                        m_Samples.Enqueue(c < pcm.Length && i < pcm[c].Length ? pcm[c][i] : 0f);
                }
                while (m_Samples.Count > m_MaxSamples)
                    m_Samples.Dequeue();
            }
        }

        /// <summary>
        /// Runs on the audio thread. Samples the page has not sent yet play as silence.
        /// </summary>
        private void OnAudioRead(float[] data)
        {
            lock (m_Lock)
            {
                for (int i = 0; i < data.Length; i++)
                    data[i] = m_Samples.Count > 0 ? m_Samples.Dequeue() : 0f;
            }
        }

        private void OnStreamPlay(int id)
        {
            var source = m_View.AudioSource;
            if (id == m_StreamId && m_Clip != null && source != null && source.clip == m_Clip)
                source.Play();
        }

        private void OnStreamPause(int id)
        {
            var source = m_View.AudioSource;
            if (id == m_StreamId && m_Clip != null && source != null && source.clip == m_Clip)
                source.Pause();
        }

        private void OnStreamClosed(int id)
        {
            if (id == m_StreamId)
                CloseStream();
        }

        private void CloseStream()
        {
            if (m_Clip != null)
            {
                var source = m_View.AudioSource;
                // The host may have given the source another clip meanwhile; that one is left alone.
                if (source != null && source.clip == m_Clip)
                {
                    source.Stop();
                    source.clip = null;
                }
                UnityEngine.Object.Destroy(m_Clip);
                m_Clip = null;
            }

            lock (m_Lock)
            {
                m_StreamId = -1;
                m_Samples.Clear();
            }
        }

        public void Dispose()
        {
            var listener = m_View.Listener;
            listener.AudioStreamCreated -= OnStreamCreated;
            listener.AudioDataReceived -= OnDataReceived;
            listener.AudioStreamPlay -= OnStreamPlay;
            listener.AudioStreamPause -= OnStreamPause;
            listener.AudioStreamClosed -= OnStreamClosed;
            CloseStream();
        }
    }
}
