// Stand-in for the platform's service registry and service contracts. ServiceFactory resolves a
// contract through one table of contract -> type name, as the host does: the project's services
// by their type names, the platform's own to the stand-ins in this assembly.
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Permission.Objects;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.App.KDSCaculateService.Function;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Contracts
{
    public static class ServiceFactory
    {
        private const string Project = ",Kingdee.BOS.App.KDSService";
        private const string Platform = ",Stubs";

        private static readonly Dictionary<string, string> services = new Dictionary<string, string>
        {
            { typeof(IKDSCommonService).FullName, "Kingdee.BOS.App.KDSService.KDSCommonService" + Project },
            { typeof(IKDSReportInfoService).FullName, "Kingdee.BOS.App.KDSService.KDSReportInfoService" + Project },
            { typeof(IKDSReportUpdateService).FullName, "Kingdee.BOS.App.KDSService.KDSReportUpdateService" + Project },
            { typeof(IDeleteService).FullName, "Kingdee.BOS.App.Core.SaveService" + Platform },
            { typeof(IKDSFunctionInfoService).FullName, "Kingdee.BOS.App.KDSService.KDSFunctionInfoService" + Project },
            { typeof(IComputeService).FullName, "Kingdee.BOS.App.Core.ComputeService" + Platform },
            { typeof(Kingdee.BOS.Contracts.Computing.IBackAppService).FullName, "Kingdee.BOS.App.Core.ComputeService" + Platform },
            { typeof(IKDSBatchReportRecalService).FullName, "Kingdee.BOS.App.KDSService.KDSBatchReportRecalService" + Project },
            { typeof(INetworkCtrlService).FullName, "Kingdee.BOS.App.Core.NetworkCtrlService" + Platform },
            { typeof(IRptExportService).FullName, "Kingdee.BOS.App.KDSService.RptExportService" + Project },
            { typeof(IUserParameterService).FullName, "Kingdee.BOS.App.Core.UserParameterService" + Platform },
            { typeof(Kingdee.BOS.App.KDSCaculateService.IKDSCaculateService).FullName, "Kingdee.BOS.App.KDSCaculateService.KDSCaculateService" + Platform },
            { typeof(IMetaDataService).FullName, "Kingdee.BOS.App.Core.MetaDataService" + Platform },
            { typeof(ISaveService).FullName, "Kingdee.BOS.App.Core.SaveService" + Platform },
            { typeof(IViewService).FullName, "Kingdee.BOS.App.Core.ViewService" + Platform },
            { typeof(IQueryService).FullName, "Kingdee.BOS.App.Core.Query.QueryService" + Platform },
            { typeof(IDBService).FullName, "Kingdee.BOS.App.Core.DBService" + Platform },
            { typeof(ITemporaryTableService).FullName, "Kingdee.BOS.App.Core.DBService" + Platform },
            { typeof(ITimeService).FullName, "Kingdee.BOS.App.Core.TimeService" + Platform },
            { typeof(IPermissionService).FullName, "Kingdee.BOS.App.Security.Permission.PermissionService" + Platform },
            { typeof(IKDSAutoCreateReportService).FullName, "Kingdee.BOS.App.KDSService.KDSAutoCreateReportService" + Project },
            { typeof(IOrganizationService).FullName, "Kingdee.BOS.App.Core.OrganizationService" + Platform },
            { typeof(IKDSAmbService).FullName, "Kingdee.BOS.App.KDSService.AmbService" + Project },
            { typeof(IKDSKPICalculateService).FullName, "Kingdee.BOS.App.KDSService.KDSKPICalculateService" + Project },
            { typeof(ISystemParameterService).FullName, "Kingdee.BOS.App.Core.SystemParameterService" + Platform },
            { typeof(IKDSReportAPIService).FullName, "Kingdee.BOS.App.KDSService.KDSReportAPIService" + Project },
        };

        public static T GetService<T>(Context ctx)
        {
            return Create<T>();
        }

        internal static T Create<T>()
        {
            string typeName;
            if (!services.TryGetValue(typeof(T).FullName, out typeName))
            {
                throw new KDException("", "No service registered for " + typeof(T).FullName);
            }
            return (T)Activator.CreateInstance(Type.GetType(typeName, true));
        }

        public static IKDSCommonService GetKDSCommonService(Context ctx)
        {
            return GetService<IKDSCommonService>(ctx);
        }

        public static IKDSReportInfoService GetKDSReportInfoService(Context ctx)
        {
            return GetService<IKDSReportInfoService>(ctx);
        }

        public static IKDSReportUpdateService GetKDSReportUpdateService(Context ctx)
        {
            return GetService<IKDSReportUpdateService>(ctx);
        }

        public static ISaveService GetSaveService(Context ctx)
        {
            return GetService<ISaveService>(ctx);
        }

        public static IDeleteService GetDeleteService(Context ctx)
        {
            return GetService<IDeleteService>(ctx);
        }

        public static IDBService GetDBService(Context ctx)
        {
            return GetService<IDBService>(ctx);
        }

        public static IKDSFunctionInfoService GetKDSFunctionInfoService(Context ctx)
        {
            return GetService<IKDSFunctionInfoService>(ctx);
        }

        public static IUserParameterService GetUserParameterService(Context ctx)
        {
            return GetService<IUserParameterService>(ctx);
        }

        public static Kingdee.BOS.App.KDSCaculateService.IKDSCaculateService GetKDSCaculateService(Context ctx)
        {
            return GetService<Kingdee.BOS.App.KDSCaculateService.IKDSCaculateService>(ctx);
        }

        public static IKDSAutoCreateReportService GetKDSAutoCreateReportService(Context ctx)
        {
            return GetService<IKDSAutoCreateReportService>(ctx);
        }

        public static ITimeService GetTimeService(Context ctx)
        {
            return GetService<ITimeService>(ctx);
        }

        public static IMetaDataService GetMetaDataService(Context ctx)
        {
            return GetService<IMetaDataService>(ctx);
        }

        public static IPermissionService GetPermissionService(Context ctx)
        {
            return GetService<IPermissionService>(ctx);
        }

        public static IViewService GetViewService(Context ctx)
        {
            return GetService<IViewService>(ctx);
        }

        public static ISystemParameterService GetSystemParameterService(Context ctx)
        {
            return GetService<ISystemParameterService>(ctx);
        }

        public static void CloseService(object service)
        {
            var disposable = service as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }
    }

    public interface IKDSReportInfoService
    {
        DynamicObjectCollection GetSampleList(Context ctx, KDSContext kdsContext);
        DynamicObjectCollection GetAccountSystemList(Context ctx);
        DynamicObjectCollection GetOrganizationList(Context ctx);
        DynamicObjectCollection GetSummaryRptOrg(Context ctx, string rptId);
        bool SampleUsed(Context ctx, KDSContext kdsContext, Guid rptid);
        bool SampleUsed(Context ctx, KDSContext kdsContext, string rptid);
        DynamicObjectCollection GetSampleSheetList(Context ctx, KDSContext kdsContext);
        bool CheckReportExistsById(Context ctx, KDSContext kdsContext, Guid reportId);
        Guid CheckReportExistsByNumber(Context ctx, KDSContext kdsContext, string reportNumber, int reportType);
        EKDReport GetReportDetail(Context ctx, KDSContext kdsContext, Guid greportid, bool hasData = true);
        JSONObject GetReportJSON(Context ctx, KDSContext kdsContext, Guid greportid);
        IList<EKDReport> GetReportDetail(Context ctx, KDSContext kdsContext, IList<Guid> lstRptIds, bool hasContent = true);
        EKDReport GetSheetDetail(Context ctx, KDSContext kdsContext, Guid gsheetid);
        List<object> GetDeleteItemDataInfo(Context ctx, KDSContext kdsContext, Dictionary<string, EKDItem> dctItems, EKDReport report);
        Guid CheckSingleExist(Context ctx, KDSContext kdsContext, EKDReport report);
        Guid CheckSampleExist(Context ctx, KDSContext kdsContext, EKDReport report);
        Guid CheckCustReportExist(Context ctx, KDSContext kdsContext, EKDReport report);
        Guid CheckNewSampleExist(Context ctx, KDSContext kdsContext, Guid rptid);
        DynamicObjectCollection GetOrgIDByAcctSystemId(Context ctx, long acctSystemId);
        string GetReprotShowInformation(Context ctx, KDSContext kdsContext, Guid rptId);
        DynamicObjectCollection GetReportAttachment(Context ctx, KDSContext kdsContext, Guid rptId);
        byte[] GetReportAttachmentBody(Context ctx, KDSContext kdsContext, Guid fileId);
        string GetSampleLockPwd(Context ctx, KDSContext kdsContext, string rptId);
        bool SetSampleLockPwd(Context ctx, KDSContext kdsContext, string rptId, string pwd, string salt);
        Dictionary<string, bool> GetOwnerPermission(Context ctx, KDSContext kdsContext, string formId);
        string GetAuditorByRptId(Context ctx, KDSContext kdsContext, string rptId);
        Dictionary<string, long> GetRptInfo(Context ctx, KDSContext kdsContext, string rptId);
        Dictionary<int, KDDynamicRangeSchemeGroup> GetDynamicReportSchemes(EKDReport report);
        DataTable GetReportVerification(Context ctx, KDSContext kdsContext, Guid rptId);
        DataTable GetReportVerification(Context ctx, KDSContext kdsContext, string rptId, string controlNode);
        bool CheckSheetVerificationCode(Context ctx, KDSContext kdsContext, Guid rptId, Guid sheetId, string verifyCode);
        DataTable GetReportItemRelations(Context ctx, KDSContext kdsContext, Guid rptId);
        DataTable GetReportItemRelation(Context ctx, KDSContext kdsContext, string rptId, string controlNode);
        DataTable GetItemData(Context ctx, KDSContext kdsContext, EKDReport report);
        DataTable GetItemData(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex);
        DataTable GetItemRelationData(Context ctx, KDSContext kdsContext, EKDReport report);
        bool IsNeedRecalcItem(Context ctx, KDSContext kdsContext, Guid rptId);
        Dictionary<string, List<KDDynamicDimensionDataGroup>> GetDynamicReportSummaryDimensionData(Context ctx, KDSContext kdsContext, EKDReport report);
        Dictionary<string, List<KDDynamicDimensionDataGroup>> GetDynamicReportSummaryDimensionData(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex);
        Dictionary<string, string> GetRptDimensionAndFlexItemNumberMap(Context ctx, int[] dimensionIds);
        bool IsReportHasBeforeAdjustEntry(Context ctx, Guid rptId);
        CauseRecalItemCollection GetCauseRptRecalItems(Context ctx, KDSContext kdsContext, Guid rptId);
        DataTable CheckItemFormula(Context ctx, KDSContext kdsContext, EKDReport report);
        IList<RepeatItemData> CheckItemFormula(Context ctx, IList<string> lstRptId);
    }

    public interface IKDSReportUpdateService
    {
        Guid Save(Context ctx, KDSContext kdsContext, Kingdee.BOS.KDSReportEntity.Entity.EKDReport report);
        void Delete(Context ctx, KDSContext kdsContext, Guid reportid);
        IOperationResult BatchDelete(Context ctx, KDSContext kdsContext, string[] reportids, bool isSample);
        void DeleteSheetsInRelation(Context ctx, KDSContext kdsContext, Guid[] sheetIds);
        void DeletePageSetting(Context ctx, KDSContext kdsContext, string sheetId);
        IOperationResult Share(Context ctx, KDSContext kdsContext, string[] sourceRptIds, Int64 acctSysId, IList<DynamicObject> lstOrgs);
        IOperationResult Share(Context ctx, KDSContext kdsContext, string[] sourceRptIds, IList<DynamicObject> lstProfitCenters);
        IOperationResult Share(Context ctx, KDSContext kdsContext, string[] sourceRptIds, Int64 acctSysId, Int64 orgId, IList<DynamicObject> lstProfitCenters);
        void ClearFormula(Context ctx, KDSContext kdsContext, Guid reportId);
        void UpdateCreateStyle(Context ctx, KDSContext kdsContext, Guid reportId, int style);
        string CheckUpSharedSample(Context ctx, KDSContext kdsContext, Guid reportId);
        void UpdateVerifyStatus(Context ctx, KDSContext kdsContext, Guid reportid, bool strNewStatus);
        void UpdateRptVerifyResult(Context ctx, KDSContext kdsContext, Guid reportId, bool isSuccess);
        bool UpdateVerificationFromSample(Context ctx, KDSContext kdsContext, Kingdee.BOS.KDSReportEntity.Entity.EKDReport report);
        int UpdateShowInformation(Context ctx, KDSContext kdsContext, Guid rptId, string info);
        bool SaveReportAttachments(Context ctx, KDSContext kdsContext, List<EKDAttachment> entitys);
        bool SaveReportAttachment(Context ctx, KDSContext kdsContext, EKDAttachment entity);
        void DeleteReportAttachment(Context ctx, KDSContext kdsContext, Guid fileId);
        void DeleteReportAttachments(Context ctx, KDSContext kdsContext, Guid reportId);
        Int64 UpdateOpenMode(Context ctx, KDSContext kdsContext, Guid rptId, Int64 openUserId, int openMode);
        void DeleteOpenMode(Context ctx, KDSContext kdsContext, Guid rptId, Int64 openUserId);
        Int64 CheckOpenMode(Context ctx, KDSContext kdsContext, Guid rptId, Int64 openUserId, int openMode);
        void DeleteAdjustEntryInRpt(Context ctx, KDSContext kdsContext, Guid rptId);
        bool UpdateStyle(Context ctx, KDSContext kdsContext, string rptId, byte[] styleData, Dictionary<string, byte[]> sheetContent);
        void SaveReportBeforeAdjust(Context ctx, KDSContext kdsContext, Guid rptId);
    }

    public interface IKDSFunctionInfoService
    {
        string QueryFunctionInfo(Context ctx, KDSContext kdsContext, string functionName, int iParamCount, string[] args);
        EKDSheet RecalculateSheet(Context ctx, KDSContext kdsContext, KDSRecalcType enuRecalcType, string reportId, int sheetIndex);
        EKDSheet RecalculateSheet(Context ctx, KDSContext kdsContext, KDSRecalcType enuRecalcType, EKDReport report, int sheetIndex);
        EKDReport RecalculateReport(Context ctx, KDSContext kdsContext, KDSRecalcType enuRecalcType, string reportId);
        EKDReport RecalculateReport(Context ctx, KDSContext kdsContext, KDSRecalcType enuRecalcType, EKDReport report);
        string AddRecalculateSheetComputeTask(Context ctx, KDSContext kdsContext, EKDReport report, int sheetIndex);
        Dictionary<string, EKDSheet> GetRecalculateSheetByComputeIds(Context ctx, KDSContext kdsContext, List<string> sComputeTaskIds);
        Dictionary<string, string> AddRecalculateReportComputeTask(Context ctx, KDSContext kdsContext, EKDReport report);
        string VerifyRptRelations(Context ctx, KDSContext kdsApplicantContext, string scopeType, Guid reportId, bool isMonitor = false);
        string VerifyRptRelations(Context ctx, KDSContext kdsContext, string strVerifyType, Guid rptId, string controlNode);
        string VerifyRptRelation(Context ctx, KDSContext kdsContext, string strVerifyType, Guid rptId, string controlNode, bool isSourceReport = false);
        string VerifyRptRelation(Context ctx, KDSContext kdsContext, string strVerifyType, EKDReport report, string controlNode, bool isSourceReport = false);
        long GetDefaultAcctBookId(Context ctx, long acctSysId, long acctOrgId);
        string GetDefaultAcctBookNumber(Context ctx, long acctSysId, long acctOrgId);
        int GetBookMaxPeriod(Context ctx, string bookNumber, bool excludeAdjustVch, int year);
        int GetDigitByCurrencyId(Context ctx, long currencyId);
        bool IsRootScope(Context ctx, long scopeId);
        bool IsDistributeRptAllowEdit(Context ctx, string rptSampleId);
        Dictionary<string, string> GetFunctionGroups(Context ctx);
        List<CustomFuncData> GetCustomFuncDatas(Context ctx);
        List<FunctionElementAdpter> GetFunctionElementAdapters(Context ctx);
        FunctionElementAdpter GetFunctionElementAdapter(Context ctx, string functionName);
        DynamicObjectCollection GetCustomFormulas(Context ctx, string itemIds, string itemDataTypeIds, string useType, long orgIdOrPorfitCenterId);
        int GetCustomFuncSourceType(Context ctx, string funcName);
        ReportProperty GetReportProperty(Context ctx, EKDReport ekdReport);
        ReportProperty GenReportProperty(Context ctx, ReportProperty rptProperty);
        void RefreshFunctionObjectCache(Context ctx);
        void UpdateFunctionObject(Context ctx, DynamicObject obj);
        void DeleteFunctionObject(Context ctx, string functionName);
        Dictionary<string, Dictionary<string, bool>> IsAuthorizeTemplate(Context ctx, long curUserId, string[] templateIds);
        DynamicObjectCollection GetFormulaParaList(Context ctx);
        DynamicObjectCollection GetQSLXParaList(Context ctx);
        List<Tuple<string, string, string, string>> GetAccountYear(Context ctx, string rptId, int startYear, int endYear);
        List<Tuple<string, string, string, string>> GetAccountPeriod(Context ctx, string rptId, int startYear, int startPeriod, int endYear, int endPeriod);
        List<Tuple<string, string, string, string>> GetAccountQuarter(Context ctx, string rptId, int startYear, int startQuarter, int endYear, int endQuarter);
        Dictionary<string, enuControlStrength> GetInReportVerfityControl(Context ctx, IList<string> rptIds, string controlNode);
        Dictionary<string, enuControlStrength> GetItemReportVerfityControl(Context ctx, Dictionary<string, string> Ids, string controlNode);
        Dictionary<string, string> GetRptSamples(Context ctx, IList<string> rptIds);
    }

    public interface IKDSBatchReportRecalService
    {
        bool CreateBatchReportRecal(Context ctx, List<string> RptIdList);
        bool CheckRecalRecords(Context ctx, string rpdId);
        DynamicObjectCollection GetNoRecalReport(Context ctx, bool byUser = true);
        IOperationResult CalculateReport(Context ctx, Guid rptId, KDSEnums.enuReportType fRptType);
        bool SetCalCulateReportState(Context ctx, string rptId, int state, string errormessage="");
        void DeleteQueueReport(Context ctx, List<string> fids);
        void DeleteQueueReportByRptId(Context ctx, List<string> rptIds);
        string GetErrorMsg(Context ctx, string frptid);
        DynamicObjectCollection CheckDeleteReportsInRecalQueue(Context ctx, List<string> rptIds);
        DynamicObjectCollection GetReportInfo(Context ctx, List<string> rptIds);
        string SendBackAppService(Context ctx);
    }

    public interface IKDSAutoCreateReportService
    {
        IOperationResult CreateReport(Context ctx, KDSContext kdsContext, IList<AutoCreateReportParameter> lstSchemeParam, bool isManul);
        string CreateReportWithProgress(Context ctx, KDSContext kdsContext, IList<AutoCreateReportParameter> lstSchemeParam);
        List<int> GetProfitCenterIdByRptId(Context ctx, string RptId);
        void UpdateAutoCreateRptScheme(Context ctx);
    }

    public interface IKDSAmbService
    {
        DynamicObjectCollection GetSummaryReportData(Context ctx, DynamicObjectType dynType, Dictionary<string, Tuple<long, long>> columnAndItemMap, AmbSummaryReportParam param);
        DataTable GetSummaryReportData(Context ctx, AmbSummaryReportParam param);
    }

    public interface IRptExportService
    {
        List<string> ExportRpt(Context ctx, string[] rptIds, KDSEnums.RptExportType exportType, string suffix);
        List<string> ExportToExcelFile(Context ctx, string[] rptIds, string suffix);
        List<string> ExportToExcelFile(Context ctx, string[] rptIds, string suffix, bool isKeepFormulas = false);
        List<string> ExportToExcelFile(Context ctx, string[] rptIds, string suffix, bool isKeepFormulas = false, bool dataOnly = false);
        List<string> ExportToFmlFile(Context ctx, string[] rptIds);
        List<KDSReportPdfFileInfo> ExportToPdfFile(Context ctx, List<string> lstTemplateId, long acctBookId, int year, int period);
        List<string> ExportFixLocalTemplateToExcel(Context ctx, string[] rptIds);
        List<string> ExportRptItemTemplateToExcel(Context ctx, string[] rptIds);
        IOperationResult InputRpt(Context ctx, List<Tuple<string, string>> lstFileInfo, KDSEnums.enuReportType[] filterRptTypes);
    }

    public interface IOrganizationService
    {
        int GetBaseDataType(Context ctx, string formId);
    }

    public interface IUserParameterService
    {
        string Load(Context ctx, string parameterObjectId, long userId, string key);
    }

    public interface IMetaDataService
    {
        object Load(Context ctx, string formId, bool isCache);
    }

    public interface ISaveService
    {
        IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataObjects, OperateOption option = null, string operationNumber = "");
        DynamicObject[] Save(Context ctx, DynamicObject[] dataObjects);
    }

    public interface IDeleteService
    {
        IOperationResult Delete(Context ctx, string formId, object[] pkValues);
    }

    public interface IViewService
    {
        DynamicObject[] LoadFromCache(Context ctx, string formId, List<SelectorItemInfo> selectItems, OQLFilter filter);
        DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selectItems, OQLFilter filter);
        DynamicObject[] Load(Context ctx, object[] pkValues, DynamicObjectType type);
        DynamicObject[] Load(Context ctx, BusinessInfo businessInfo, List<SelectorItemInfo> selectItems, OQLFilter filter);
        DynamicObject[] LoadFromCache(Context ctx, DynamicObjectType type, QueryBuilderParemeter para);
        DynamicObject[] Load(Context ctx, DynamicObjectType type, QueryBuilderParemeter para);
    }

    public interface IQueryService
    {
        QueryObject GetQueryObject(Context ctx, QueryBuilderParemeter para);
        DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter para, List<SqlParam> paramList = null);
    }

    public interface IDBService
    {
        IEnumerable<long> GetSequenceInt64(Context ctx, string tableName, int count);
        string CreateTemporaryTableName(Context ctx);
        void DeleteTemporaryTableName(Context ctx, string[] tableNames);
    }

    public interface ITemporaryTableService
    {
        void DropTable(Context ctx, HashSet<string> tableNames);
    }

    public interface ITimeService
    {
        DateTime GetSystemDateTime(Context ctx);
    }

    public interface IPermissionService
    {
        List<long> GetPermissionOrg(Context ctx, BusinessObject businessObject, string permissionItemId);
        List<UserType> GetUserTypes(Context ctx, bool isCache);
        PermissionAuthResult FuncPermissionAuth(Context ctx, BusinessObject businessObject, string permissionItemId);
        DataRuleFilterObject LoadDataRuleFilter(Context ctx, DataRuleFilterParamenter parameter);
    }

    public interface IKDSReportAPIService
    {
        string GetReportData(Context ctx, string strApiParam);
    }

    public interface ISystemParameterService
    {
        DynamicObject Load(Context ctx, long orgId, long acctBookId, string parameterObjectId, long userId, bool isCache);
    }

    public interface IKDSKPICalculateService
    {
        IOperationResult AutoCalculate(Context ctx);
        IOperationResult AutoCalculate(Context ctx, DateTime excuteTime);
        List<KPIHtml5Item> GetKPITop(Context ctx, List<int> KPIID, int TOP, long acctSystemID, bool recaculate, int queryType, DateTime queryTime);
        List<KPIHtml5Item> GetKPIOrg(Context ctx, List<int> KPIID, List<long> orgID, long acctSystemID, bool recaculate, int queryType, DateTime queryTime);
        AcctCheckOutHtml5Item GetAcctCheckOutDate(Context ctx, List<long> acctBookID, long calendarID);
    }
}

namespace Kingdee.BOS.App
{
    public static class ServiceHelper
    {
        public static T GetService<T>()
        {
            return Kingdee.BOS.Contracts.ServiceFactory.Create<T>();
        }
    }
}

namespace Kingdee.BOS.Core
{
    /// <summary>One scheduled job as the host's scheduler hands it to a schedule service.</summary>
    public class Schedule
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>The time the scheduler runs the job.</summary>
        public DateTime ExecuteTime { get; set; }
        /// <summary>The session the job was scheduled in.</summary>
        public Context Context { get; set; }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IScheduleService
    {
        void Run(Context ctx, Kingdee.BOS.Core.Schedule schedule);
    }
}
