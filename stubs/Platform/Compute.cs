// Stand-in for the platform's compute queue (background tasks): a submitted task's executor runs
// at once, in process, and the task keeps its status, progress and logs for the caller to read.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Kingdee.BOS.Computing;

namespace Kingdee.BOS.Computing
{
    public enum ComputeStatus
    {
        Waiting = 0,
        Pending = 1,
        Running = 2,
        Completed = 3,
        Failed = 4,
    }

    public enum ComputePriority
    {
        Normal = 0,
    }

    public class ComputeLog
    {
        public ComputeLog(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public class ComputeTask
    {
        public string ComputeId { get; set; }
        public Context BOSContext { get; set; }
        public long OriginatorId { get; set; }
        public Type ExecutorType { get; set; }
        public string Title { get; set; }
        public ComputeStatus Status { get; set; }
        public ComputePriority Priority { get; set; }
        public int Progress { get; set; }
        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
        public List<ComputeLog> Logs { get; } = new List<ComputeLog>();

        /// <summary>The queue runs in process, so the properties travel with the task as they are.</summary>
        public void SerializeProperties(bool compress)
        {
        }
    }

    public class BackAppTask : ComputeTask
    {
    }

    public class ComputeContext
    {
        public ComputeTask Task { get; set; }

        /// <summary>Stops the task: it ends as failed.</summary>
        public void CancelTask()
        {
            Task.Status = ComputeStatus.Failed;
        }
    }

    public interface IComputeTaskExecutor
    {
        void Execute(ComputeContext ctx);
    }

    /// <summary>The queue: runs each submitted task's executor and keeps the task by its id.</summary>
    public static class ComputeQueue
    {
        private static readonly ConcurrentDictionary<string, ComputeTask> tasks = new ConcurrentDictionary<string, ComputeTask>();

        public static void Run(ComputeTask task)
        {
            task.ComputeId = Guid.NewGuid().ToString("N");
            tasks[task.ComputeId] = task;
            task.Status = ComputeStatus.Running;
            try
            {
                ((IComputeTaskExecutor)Activator.CreateInstance(task.ExecutorType)).Execute(new ComputeContext { Task = task });
                if (task.Status == ComputeStatus.Running)
                {
                    task.Status = ComputeStatus.Completed;
                }
            }
            catch (Exception e)
            {
                task.Status = ComputeStatus.Failed;
                task.Logs.Add(new ComputeLog(e.Message));
            }
        }

        public static ComputeTask Find(string computeId)
        {
            ComputeTask task;
            return tasks.TryGetValue(computeId, out task) ? task : null;
        }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IComputeService
    {
        void SubmitTask(Context ctx, ComputeTask task);
    }
}

namespace Kingdee.BOS.Contracts.Computing
{
    public interface IBackAppService
    {
        void SubmitTask(Context ctx, BackAppTask task);
    }
}

namespace Kingdee.BOS.App.Core
{
    using Kingdee.BOS.Contracts;
    using Kingdee.BOS.Contracts.Computing;

    public class ComputeService : IComputeService, IBackAppService
    {
        public void SubmitTask(Context ctx, ComputeTask task)
        {
            ComputeQueue.Run(task);
        }

        public void SubmitTask(Context ctx, BackAppTask task)
        {
            ComputeQueue.Run(task);
        }
    }
}
