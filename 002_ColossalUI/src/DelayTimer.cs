using UnityEngine;

namespace Colossal.UI
{
    /// <summary>
    /// Auto-repeat timer. After Reset, Update reports Performed once when the delay has passed and
    /// then once per rate interval; every other Update reports Waiting. Time is unscaled, so
    /// repeats keep running while the game is paused.
    /// </summary>
    public class DelayTimer
    {
        public enum PhaseType
        {
            Waiting = 0,
            Performed
        }

        private readonly float m_Delay;
        private readonly float m_Rate;
        private float m_Elapsed;
        private float m_NextTime;

        public PhaseType Phase { get; private set; }

        public DelayTimer(float delay, float rate)
        {
            m_Delay = delay;
            m_Rate = rate;
            Reset();
        }

        public void Reset()
        {
            m_Elapsed = 0f;
            m_NextTime = m_Delay;
            Phase = PhaseType.Waiting;
        }

        public void Update()
        {
            m_Elapsed += Time.unscaledDeltaTime;
            if (m_Elapsed < m_NextTime)
            {
                Phase = PhaseType.Waiting;
                return;
            }

            Phase = PhaseType.Performed;
            // A long frame that spans several intervals fires once; the missed intervals are
            // skipped so the cadence stays on the rate grid instead of catching up frame by frame.
            if (m_Rate > 0f)
            {
                m_NextTime += m_Rate * (Mathf.Floor((m_Elapsed - m_NextTime) / m_Rate) + 1f);
            }
            else
            {
                m_NextTime = m_Elapsed;
            }
        }
    }
}
