using System;
using System.Collections.Concurrent;
using System.Threading;
using Colossal.Logging;

namespace Colossal.UI
{
    /// <summary>
    /// Runs the work that the cohtml library asks for on a fixed set of background threads. Each
    /// scheduled work type is executed once, synchronously, by the first free worker through
    /// UIManager.ExecuteWork. Dispose runs the work still queued and then joins the workers.
    /// </summary>
    public class TaskScheduler : IDisposable
    {
        private static ILog log = UIManager.log;

        /// <summary>
        /// One core is left to the main thread; the value is also the library's resource thread
        /// hint, so both agree on how many threads do resource work.
        /// </summary>
        public static uint ThreadCount => (uint)Math.Max(1, Environment.ProcessorCount - 1);

        private BlockingCollection<cohtml.Net.WorkType> m_Queue = new BlockingCollection<cohtml.Net.WorkType>();
        private Thread[] m_Threads;

        public void Start()
        {
            if (m_Threads != null)
            {
                return;
            }

            m_Threads = new Thread[ThreadCount];
            for (int i = 0; i < m_Threads.Length; i++)
            {
                m_Threads[i] = new Thread(Run)
                {
                    Name = "UI Worker " + i,
                    IsBackground = true
                };
                m_Threads[i].Start();
            }
            log.DebugFormat("TaskScheduler started with {0} threads", m_Threads.Length);
        }

        /// <summary>
        /// May be called from any thread, including the library's own; work scheduled after
        /// Dispose is dropped.
        /// </summary>
        public void ScheduleTask(cohtml.Net.WorkType type)
        {
            try
            {
                m_Queue.Add(type);
            }
            catch (InvalidOperationException)
            {
                // The queue is completed or disposed: the scheduler has stopped.
            }
        }

        private void Run()
        {
            foreach (var type in m_Queue.GetConsumingEnumerable())
            {
                try
                {
                    UIManager.instance.ExecuteWork(type);
                }
                catch (Exception e)
                {
                    // A failing work item must not end the worker, or later work would never run.
                    log.Error(e, "UI work " + type + " failed");
                }
            }
        }

        public void Dispose()
        {
            m_Queue.CompleteAdding();
            if (m_Threads != null)
            {
                foreach (var thread in m_Threads)
                {
                    thread.Join();
                }
                m_Threads = null;
            }
            m_Queue.Dispose();
            log.Debug("TaskScheduler disposed");
        }
    }
}
