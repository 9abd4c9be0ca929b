/*
 * Schedule entry point for report auto-creation: each Run wraps the given context and schedule in
 * an AutoCreateReportBgService and calls its Excuete.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.App.KDSService.Schedule.BgService;

namespace Kingdee.BOS.App.KDSService.Schedule
{
    public class KDSScheduleService : IScheduleService
    {
        public void Run(Context ctx, Kingdee.BOS.Core.Schedule schedule)
        {
            BaseBgService bgService = new AutoCreateReportBgService(ctx, schedule);
            bgService.Excuete();
        }
    }
}
