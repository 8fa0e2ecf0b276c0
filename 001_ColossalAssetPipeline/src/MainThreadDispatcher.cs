/*
 * Lets any thread queue work for a single consuming thread and wait for its result. Dispatch wraps
 * an action or function in a task, enqueues it and signals the data event. ProcessTasks, called by
 * the consumer, runs every queued task in order and sets each task's own event so that waiting
 * threads wake.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace Colossal.AssetPipeline
{
    public partial class MainThreadDispatcher
    {
        public abstract partial class Task
        {
            /// <summary>
            /// Each task owns its own manual-reset event: once Execute has run, every Wait call,
            /// and every read of the result, returns at once.
            /// </summary>
            protected ManualResetEvent m_ReadyEvent;
            
            public abstract void Execute();

            protected Task()
            {
                m_ReadyEvent = new ManualResetEvent(false);
            }
            
            public void Wait()
            {
                m_ReadyEvent.WaitOne();
            }
        }
        
        /// <summary>
        /// Reading result blocks until Execute runs. Reading it on the thread that calls
        /// ProcessTasks, before that task has run, therefore blocks forever.
        /// </summary>
        public class Task<T> : Task
        {
            private System.Func<Task, T> m_Function;
            private T m_Result;
            
            public T result 
            { 
                get
                {
                    Wait();
                    return m_Result;
                }
            }

            public Task(System.Func<T> function)
            {
                m_Function = t => function();
            }
            
            public Task(System.Action action)
            {
                m_Function = t =>
                {
                    action();
                    return default;
                };
            }
            
            /// <summary>
            /// The result is stored before the event is set, so a waiter never reads it early. If
            /// the function throws, the event stays unset and any waiter keeps blocking.
            /// </summary>
            public override void Execute()
            {
                m_Result = m_Function(this);
                m_ReadyEvent.Set();
            }
        }
        
        private readonly ConcurrentQueue<Task> m_DispatchQueue = new ConcurrentQueue<Task>();
        
        private ManualResetEvent m_DataEvent = new ManualResetEvent(false);
        
        public Task Dispatch(System.Action action)
        {
            var task = new Task<Task.Void>(action);
            AddTask(task);
            return task;
        }
        
        public Task<T> Dispatch<T>(System.Func<T> func)
        {
            var task = new Task<T>(func);
            AddTask(task);
            return task;
        }
        
        public int pendingTasksCount => m_DispatchQueue.Count;
        public bool hasPendingTasks => m_DispatchQueue.Count > 0;

        private void AddTask(Task task)
        {
            m_DispatchQueue.Enqueue(task);
            m_DataEvent.Set();
        }
        
        public void ProcessTasks()
        {
            if (m_DataEvent.WaitOne(0))
            {
                // The event is reset before the queue is drained. A task enqueued during the loop
                // sets it again and is handled on the next call instead of being missed.
                m_DataEvent.Reset();
                while (m_DispatchQueue.TryDequeue(out var task))
                {
                    task.Execute();
                }
            }
        }
    }
}
