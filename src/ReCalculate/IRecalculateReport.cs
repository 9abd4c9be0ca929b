/*
 * Declares recalculation of a whole report, or of one sheet chosen by index, in a KDS context.
 */
using Kingdee.BOS.KDSReportEntity.Entity;

namespace Kingdee.BOS.App.KDSService.ReCalculate
{
    public interface IRecalculateReport
    {
        EKDReport RecalculateReport(Context ctx, BOS.KDSContext kdsContext, EKDReport report);

        EKDSheet RecalculateSheet(Context ctx, BOS.KDSContext kdsContext, EKDReport report, int sheetIndex);
    }
}
