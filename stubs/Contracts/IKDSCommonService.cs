// Stand-in for the platform's contract of the common service (the host calls the project's
// KDSCommonService through it).
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.App.KDSService.Master;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.KDSReportCommon.Enums;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Contracts
{
    public interface IKDSCommonService
    {
        bool HaveRptSamplePermission(Context ctx, Guid sampleId);
        bool IsRptPermissionSetting(Context ctx);
        bool OpenRptInMultiClient(Context ctx);
        bool IsDynamicRptNotSaveZeroValue(Context ctx);
        Dictionary<long, bool> GetSystemParamterRptSubmitCtrl(Context ctx, string key, string subSystemId);
        string GetSystemParamter4CR(Context ctx, long scopeTypeId, string key);
        string GetSystemParamter4KDS(Context ctx, long acctSystemId, string key);
        string GetCycleNameByID(KDSEnums.enuCycle cycle);
        string GetAcctSystemNameByID(Context ctx, long acctSystemId);
        string GetOrgNameByID(Context ctx, long orgId);
        string GetProfitCenterNameByID(Context ctx, long profitCenterId);
        DataTable GetCurrencyNumberAndName(Context ctx, long currencyId);
        DataTable GetCurrUnitNumberAndName(Context ctx, long currUnitId);
        string GetReportTitleInfo(Context ctx, KDSContext kdsContext, Guid rptId);
        string GetReportTitleInfo(Context ctx, EKDReport report);
        Tuple<Dictionary<Guid, string>, Dictionary<Guid, EKDReport>> GetEKDReports(Context ctx, KDSContext kdsContext, Guid[] rptIds);
        Dictionary<string, string> GetRptDimensionAndFlexItemNumberMap(Context ctx, int[] dimensionIds);
        Tuple<int, int> GetYearPeriodByDate(Context ctx, long acctPolicyId, int rptCycle, DateTime date);
        Tuple<DateTime, DateTime> GetDateByYearAndPeriod(Context ctx, long acctPolicyId, int rptCycle, int year, int period);
        DateTime GetAccountMaxPeriodEndDate(Context ctx, long acctPolicyId, int year);
        bool IsStartPermButNotSetUserPermitedRule(Context ctx);
        bool HaveReportPermission(Context ctx, string rptId);
        string GetReportPermissionFilter(Context ctx);
        string GetRptSamplePemissionFilter(Context ctx);
        bool IsRptPermissionSetting4CR(Context ctx);
        bool GetAuthoredScopeId(Context ctx, long scopeTypeId, long scopeId);
        List<string> GetKPIByOrgId(Context ctx, string OrgId);
        List<Tuple<int, string>> GetSchemeByKPIName(Context ctx, int kpiID, int OrgId, int SchemeId);
        List<Tuple<int, string, string>> GetPermissionSchemeBySchemeId(Context ctx, int SchemeId);
        void DeleteKPIAuthByKPIName(Context ctx, int kpiID, int FID, int OrgId, int SchemeId);
        void DeleteKPIAuthByKPIScheme(Context ctx, int SchemeId);
        bool CheckKPISchemeIDIsUsed(Context ctx, string schemeID);
        List<int> GetParamIdsByFormulaName(Context ctx, string formulaName);
        List<Tuple<string, int, int>> GetKPIParamScheme(Context ctx);
        IOperationResult ImportKPIDefFromItemDataFormula(Context ctx, List<Tuple<string, int, int, string>> LstFormular);
        List<Tuple<int, string>> GetKPIParamSchemeByKPIID(Context ctx, int kpiID);
        void DeleteKPIUsedInParamScheme(Context ctx, int kpiID, string SchemeIds);
        int GetCustomFuncId(Context ctx, string customFuncName);
        List<int> GetCustomFuncItemDataTypeIDList(Context ctx, long customFuncId);
        long GetMainAcctBookForOrg(Context ctx, long accountOrgID);
        long GetDefaultAccountSystemID(Context ctx);
        long GetMainAcctBookForOrg(Context ctx, long accountSystemID, long accountOrgID);
        long GetMainOrgIDBySubOrgID(Context ctx, long subOrgID);
        long GetRightAcctBookId(IDynamicFormView view, Context ctx, long acctBookId);
        List<long> GetPermissionOrgIdList(Context ctx, string formId);
        DynamicObjectCollection GetAcctBookUnderDataRight(Context ctx, string formID, string strOrgID);
        int GetAccountBookCurrentYear(Context ctx, long accountBookID);
        int GetAccountBookCurrentPeriod(Context ctx, long accountBookID);
        int GetMaxPeriod(Context ctx, long bookId);
        string GetRptSampleId(Context ctx, string rptSampleInfo);
        Tuple<int, int> GetGLPeriodByPolicyAndDate(Context ctx, long policyId, DateTime date);
        List<MainRptItemData> GetMainRptItemData(Context ctx, int year, int period);
        List<MainRptItemData> GetMainRptItemData(Context ctx, int year, int period, string rptType);
        Dictionary<string, bool> GetOwnerPermission(Context ctx, string formId);
        long GetMaterialMasterIdByNumber(Context ctx, string number);
        bool CopyPageSetting(Context ctx, string oldSheetId, string newSheetId);
        bool OpenRptClientUseLocalAction(Context ctx);
        string GetDetailType(Context ctx, string valueSource, bool isFlexItemId = false);
        bool DetailStrategytypeStatus(Context ctx, string valueSource);
        List<long> GetOrgIdsdByAccountOrgId(Context ctx, long acctSystemId, long OrgId);
        Dictionary<string, string> GetNumberFieldName(Context ctx);
        bool GetNotSameRejectMaker(Context ctx, string[] rptIds);
        Dictionary<string, string> GetItemNameByNumber(Context ctx, IList<string> itemNumber);
        Dictionary<string, string> GetLocaleShowName(Context ctx, IList<string> showName);
        Dictionary<long, Dictionary<int, LocaleValue>> GetMultLocaleShowName(Context ctx, IList<string> showName, int curLocaleId = 0);
        bool UpdateNotItemInfo(Context ctx, string rptId, string sheetId, IList<Tuple<long, int, string>> CellInfo);
        bool DealFlexFillMul(Context ctx, string rptId, string sheetId, Dictionary<string, IList<long>> formInfo);
        List<CSRptSampleModel> GetCSRptSample(Context ctx, KDSEnums.enuReportType rptType);
        Dictionary<string, byte[]> GetUpgradeXMLSample(string strDBId, KDSEnums.enuReportType rptType);
        Dictionary<string, Tuple<int, int, int>> GetGLAcctBookCurrentYearPeriodMaxPeriod(Context ctx);
        List<string> GetAllFlexItemNumber(Context ctx);
        List<string> GetAllAcctNumber(Context ctx);
        List<string> GetAllCurrencyNumber(Context ctx);
        void WriteOperateLog(Context ctx, KDSContext kdsContext, Guid reportId, KDSEnums.KDOperNumber operNumber);
        int GetItemDataFiledYear(Context ctx, int startYear, int endYear = 0);
        List<string> GetAuditedRptList(Context ctx, int acctSystemId, int orgId, int policyId, int year, int period);
        List<string> GetSubmitedRptList(Context ctx, int acctSystemId, int orgId, int policyId, int year, int period);
        void CheckIsViewOnlyUser(Context ctx, KDSEnums.KDOperNumber operNumber);
        void CommitNetCtrlByUser(Context ctx, List<string> interList);
        DataTable GetDataFromVch(Context ctx, long acctBookId, long currencyId, string startDate, string endDate, string acctMinNumber, string acctMaxNumber, bool includeUnPostVch, bool excludeAdjustVch, bool includeFlexItem, long acctTableId);
        List<long> GetVchIdExistsToFilter(Context ctx, List<long> vchIdHS, string acctNumber, string vchGroupNo, string vchGroupId, string vchSDate, string vchEDate, List<string> lstFlexNumber, List<string> AcctDems);
        DynamicObject GetCloseAccount(Context ctx, CloseAccountEntry closeAccountEntry);
    }
}
