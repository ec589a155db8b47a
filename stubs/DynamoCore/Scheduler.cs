// Stand-in for DynamoCore's Dynamo.Scheduler (host program, not served by any registry): a task queue
// that runs each task at once in synchronous mode and keeps it until a caller processes it otherwise.
using System;
using System.Collections.Generic;

namespace Dynamo.Scheduler
{
    public enum TaskProcessMode { Synchronous, Asynchronous }

    public interface IScheduler
    {
        bool ProcessNextTask(bool waitIfTaskQueueIsEmpty);
    }

    public interface ISchedulerThread
    {
        void Initialize(IScheduler owningScheduler);
        void Shutdown();
    }

    public class DynamoScheduler : IScheduler
    {
        private readonly Queue<Action> _tasks = new Queue<Action>();
        private readonly ISchedulerThread _thread;

        internal DynamoScheduler(ISchedulerThread schedulerThread, TaskProcessMode processMode)
        {
            _thread = schedulerThread;
            ProcessMode = processMode;
            _thread.Initialize(this);
        }

        internal TaskProcessMode ProcessMode { get; }

        public bool HasPendingTasks { get { lock (_tasks) return _tasks.Count > 0; } }

        internal void ScheduleForExecution(Action task)
        {
            if (ProcessMode == TaskProcessMode.Synchronous)
            {
                task();
                return;
            }
            lock (_tasks) _tasks.Enqueue(task);
        }

        public bool ProcessNextTask(bool waitIfTaskQueueIsEmpty)
        {
            Action task;
            lock (_tasks)
            {
                if (_tasks.Count == 0) return false;
                task = _tasks.Dequeue();
            }
            task();
            return true;
        }

        internal void Shutdown()
        {
            _thread.Shutdown();
            lock (_tasks) _tasks.Clear();
        }
    }

    /// <summary>The thread a model starts with: tasks wait until a caller processes them.</summary>
    internal sealed class CallerSchedulerThread : ISchedulerThread
    {
        public void Initialize(IScheduler owningScheduler) { }
        public void Shutdown() { }
    }
}
