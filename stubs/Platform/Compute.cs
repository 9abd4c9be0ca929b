// Stand-in for the platform's compute queue (background tasks): a submitted task's executor runs
// at once, in process, and the task (status, progress, logs and the properties its executor leaves)
// is kept in T_BAS_COMPUTETASK, where later calls find it.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Computing;
using Newtonsoft.Json;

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

    /// <summary>The queue: runs each submitted task's executor and keeps the task in T_BAS_COMPUTETASK, its logs and left properties as JSON.</summary>
    public static class ComputeQueue
    {
        private static readonly JsonSerializerSettings json = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

        /// <summary>
        /// The platform's queue hands a task to a background worker and returns at once. This call
        /// returns only after the executor has finished and the task's row holds its final status,
        /// progress, logs and properties. So a caller that submits and then calls Find always sees
        /// a Completed or Failed task, never Waiting. An exception thrown by the executor does not
        /// reach the caller: it ends as a Failed status, with its message as the last log.
        /// </summary>
        public static void Run(Context ctx, ComputeTask task)
        {
            task.ComputeId = Guid.NewGuid().ToString("N");
            task.Status = ComputeStatus.Running;
            DBUtils.Execute(ctx, "INSERT INTO T_BAS_COMPUTETASK (FCOMPUTEID,FTITLE,FORIGINATORID,FEXECUTORTYPE,FSTATUS) VALUES (@ID,@T,@O,@E,@S)",
                new SqlParam("@ID", KDDbType.String, task.ComputeId), new SqlParam("@T", KDDbType.String, task.Title), new SqlParam("@O", KDDbType.Int64, task.OriginatorId),
                new SqlParam("@E", KDDbType.String, task.ExecutorType.AssemblyQualifiedName), new SqlParam("@S", KDDbType.Int32, (int)task.Status));
            var given = new HashSet<string>(task.Properties.Keys);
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
            DBUtils.Execute(ctx, "UPDATE T_BAS_COMPUTETASK SET FSTATUS=@S,FPROGRESS=@P,FLOGS=@L,FPROPERTIES=@R WHERE FCOMPUTEID=@ID",
                new SqlParam("@S", KDDbType.Int32, (int)task.Status), new SqlParam("@P", KDDbType.Int32, task.Progress),
                new SqlParam("@L", KDDbType.String, JsonConvert.SerializeObject(task.Logs.Select(l => l.Message))),
                new SqlParam("@R", KDDbType.String, JsonConvert.SerializeObject(task.Properties.Where(p => !given.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value), json)),
                new SqlParam("@ID", KDDbType.String, task.ComputeId));
        }

        /// <summary>The kept task, or null.</summary>
        public static ComputeTask Find(Context ctx, string computeId)
        {
            var row = DBUtils.ExecuteDynamicObject(ctx, "SELECT FTITLE,FORIGINATORID,FEXECUTORTYPE,FSTATUS,FPROGRESS,FLOGS,FPROPERTIES FROM T_BAS_COMPUTETASK WHERE FCOMPUTEID=@ID",
                null, null, CommandType.Text, new SqlParam("@ID", KDDbType.String, computeId)).FirstOrDefault();
            if (row == null)
            {
                return null;
            }
            var task = new ComputeTask
            {
                ComputeId = computeId, Title = Convert.ToString(row["FTITLE"]), OriginatorId = Convert.ToInt64(row["FORIGINATORID"]), ExecutorType = Type.GetType(Convert.ToString(row["FEXECUTORTYPE"])),
                Status = (ComputeStatus)Convert.ToInt32(row["FSTATUS"]), Progress = Convert.ToInt32(row["FPROGRESS"]),
                Properties = JsonConvert.DeserializeObject<Dictionary<string, object>>(Convert.ToString(row["FPROPERTIES"]), json) ?? new Dictionary<string, object>(),
            };
            task.Logs.AddRange((JsonConvert.DeserializeObject<List<string>>(Convert.ToString(row["FLOGS"])) ?? new List<string>()).Select(m => new ComputeLog(m)));
            return task;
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
            ComputeQueue.Run(ctx, task);
        }

        public void SubmitTask(Context ctx, BackAppTask task)
        {
            ComputeQueue.Run(ctx, task);
        }
    }
}
