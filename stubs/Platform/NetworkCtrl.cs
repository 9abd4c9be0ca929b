// Stand-in for the platform's network control (concurrent-operation locks): the controlled
// operations are rows of T_BAS_NETWORKCTRL, the locks taken are rows of T_BAS_NETWORKCTRLRECORDS.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.NetworkCtrl;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.DynamicForm
{
    public enum FormOperationEnum
    {
        View = 0,
        Save = 1,
        Delete = 2,
    }
}

namespace Kingdee.BOS.Core.NetworkCtrl
{
    public enum NetworkCtrlType
    {
        OPERATION = 1,
    }

    /// <summary>A controlled operation of a form.</summary>
    public class NetworkCtrlObject
    {
        public long Id { get; set; }
        public string MetaObjectId { get; set; }
        public string OperationId { get; set; }
    }

    public class NetWorkRunTimeParam
    {
        public string InterID { get; set; }
        public string OperationDesc { get; set; }
        public string OperationName { get; set; }
        public LocaleValue BillName { get; set; }
        public NetworkCtrlObject RelateNetCtrlObj { get; set; }
    }

    /// <summary>The outcome of asking for a lock.</summary>
    public class NetworkCtrlResult
    {
        public bool StartSuccess { get; set; }
        public string RecordId { get; set; }
        public string Message { get; set; }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface INetworkCtrlService
    {
        List<NetworkCtrlObject> GetNetCtrlList(Context ctx, string filter);
        NetworkCtrlResult BeginNetCtrl(Context ctx, NetworkCtrlObject netCtrlObject, NetWorkRunTimeParam param);
        bool BatchCommitNetCtrl(Context ctx, List<NetworkCtrlResult> results);
    }
}

namespace Kingdee.BOS.App.Core
{
    using Kingdee.BOS.Contracts;

    public class NetworkCtrlService : INetworkCtrlService
    {
        public List<NetworkCtrlObject> GetNetCtrlList(Context ctx, string filter)
        {
            return DBUtils.ExecuteDynamicObject(ctx, "SELECT FID,FMETAOBJECTID,FOPERATIONID FROM T_BAS_NETWORKCTRL WHERE " + filter)
                .Select(r => new NetworkCtrlObject { Id = Convert.ToInt64(r["FID"]), MetaObjectId = Convert.ToString(r["FMETAOBJECTID"]), OperationId = Convert.ToString(r["FOPERATIONID"]) }).ToList();
        }

        /// <summary>Locks the object for this session unless another session holds it.</summary>
        public NetworkCtrlResult BeginNetCtrl(Context ctx, NetworkCtrlObject netCtrlObject, NetWorkRunTimeParam param)
        {
            var held = DBUtils.ExecuteScalar(ctx, "SELECT COUNT(1) FROM T_BAS_NETWORKCTRLRECORDS WHERE FMETAOBJECTID=@M AND FINTERID=@I AND FTOKEN<>@T", 0,
                new SqlParam("@M", KDDbType.String, netCtrlObject.MetaObjectId), new SqlParam("@I", KDDbType.String, param.InterID), new SqlParam("@T", KDDbType.String, ctx.ContextId));
            if (held > 0)
            {
                return new NetworkCtrlResult { StartSuccess = false, Message = param.OperationDesc };
            }
            string id = Guid.NewGuid().ToString();
            DBUtils.Execute(ctx, "INSERT INTO T_BAS_NETWORKCTRLRECORDS (FID,FUSERID,FTOKEN,FINTERID,FMETAOBJECTID,FOPERATIONID,FCREATETIME) VALUES (@ID,@U,@T,@I,@M,@O,@D)", new List<SqlParam>
            {
                new SqlParam("@ID", KDDbType.String, id), new SqlParam("@U", KDDbType.Int64, ctx.UserId), new SqlParam("@T", KDDbType.String, ctx.ContextId),
                new SqlParam("@I", KDDbType.String, param.InterID), new SqlParam("@M", KDDbType.String, netCtrlObject.MetaObjectId),
                new SqlParam("@O", KDDbType.Int64, netCtrlObject.Id), new SqlParam("@D", KDDbType.DateTime, DateTime.Now),
            });
            return new NetworkCtrlResult { StartSuccess = true, RecordId = id };
        }

        /// <summary>Releases the locks the results hold.</summary>
        public bool BatchCommitNetCtrl(Context ctx, List<NetworkCtrlResult> results)
        {
            foreach (var result in results.Where(r => r.StartSuccess))
            {
                DBUtils.Execute(ctx, "DELETE FROM T_BAS_NETWORKCTRLRECORDS WHERE FID=@ID", new SqlParam("@ID", KDDbType.String, result.RecordId));
            }
            return true;
        }
    }
}
