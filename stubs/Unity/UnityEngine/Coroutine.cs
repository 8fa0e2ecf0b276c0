// Stand-in for the Unity engine (UnityEngine.Coroutine, YieldInstruction): what a coroutine yields, and the running coroutine itself.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    // A running coroutine: a stack of nested enumerators and what the top one waits for.
    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        private object m_Wait;
        private bool m_Waiting;
        private int m_WaitFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            m_Stack.Push(routine);
        }

        internal MonoBehaviour owner { get; }

        internal bool isDone { get; private set; }

        internal void Stop()
        {
            isDone = true;
            m_Stack.Clear();
        }

        // Steps the coroutine as far as it can go in this phase of the frame.
        internal void Resume(CoroutineScheduler.Phase phase)
        {
            while (!isDone)
            {
                if (m_Waiting && !IsSatisfied(phase))
                {
                    return;
                }
                m_Waiting = false;
                m_Wait = null;

                IEnumerator top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }

                // The routine may have stopped itself, or its host, while it ran.
                if (isDone)
                {
                    return;
                }

                if (!moved)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0)
                    {
                        isDone = true;
                    }
                    continue;
                }

                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    m_Stack.Push(nested);
                    continue;
                }

                m_Waiting = true;
                m_Wait = current;
                m_WaitFrame = Time.frameCount;
                // Finished coroutines and operations let the caller go on at once; everything
                // else waits at least until the next frame.
                phase = CoroutineScheduler.Phase.Yielded;
            }
        }

        private bool IsSatisfied(CoroutineScheduler.Phase phase)
        {
            switch (m_Wait)
            {
                case Coroutine other:
                    return other.isDone;
                case AsyncOperation operation:
                    return operation.isDone;
                default:
                    return phase == CoroutineScheduler.Phase.Update && Time.frameCount > m_WaitFrame;
            }
        }
    }

    internal static class CoroutineScheduler
    {
        internal enum Phase
        {
            Yielded,
            Update,
        }

        private static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            lock (s_Running)
            {
                s_Running.Add(coroutine);
            }
            coroutine.Resume(Phase.Yielded);
            if (coroutine.isDone)
            {
                lock (s_Running)
                {
                    s_Running.Remove(coroutine);
                }
            }
            return coroutine;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var coroutine in Snapshot())
            {
                if (ReferenceEquals(coroutine.owner, owner))
                {
                    coroutine.Stop();
                }
            }
            RemoveDone();
        }

        private static Coroutine[] Snapshot()
        {
            lock (s_Running)
            {
                return s_Running.ToArray();
            }
        }

        private static void RemoveDone()
        {
            lock (s_Running)
            {
                s_Running.RemoveAll(c => c.isDone);
            }
        }

        // Coroutines started during a pass wait for the next one, as in Unity.
        internal static void Run(Phase phase)
        {
            foreach (var coroutine in Snapshot())
            {
                if (!coroutine.isDone)
                {
                    coroutine.Resume(phase);
                }
            }
            RemoveDone();
        }
    }
}
