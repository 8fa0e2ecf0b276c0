// Stand-in for the Unity engine (UnityEngine.MonoBehaviour): a script component that runs coroutines on the stand-in's frame loop (see EngineLoop).
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        // Runs the routine up to its first yield at once, then on the frames a host drives.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new System.NullReferenceException("routine is null");
            }
            return CoroutineScheduler.Start(this, routine);
        }

        public void StopAllCoroutines()
        {
            CoroutineScheduler.StopAll(this);
        }

        internal override void OnDestroyObject()
        {
            CoroutineScheduler.StopAll(this);
            base.OnDestroyObject();
        }
    }
}
