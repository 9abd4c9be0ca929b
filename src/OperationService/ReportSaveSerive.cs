/*
 * Declares a public service class with only an empty constructor. It holds no state and offers no
 * operations.
 */
using Kingdee.BOS.KDSReportCommon;

using Kingdee.BOS.KDSReportCommon.Enums;

using Kingdee.BOS.KDSReportEntity.Model;
using Kingdee.BOS.KDSReportEntity;
using Kingdee.BOS.KDSReportEntity.Entity;
using Kingdee.BOS.KDSReportEntity.BusinessClass;
namespace Kingdee.BOS.App.KDSService.OperationService
{
    public class ReportSaveSerive
    {
        public ReportSaveSerive()
        {
           
        }
    }
}
