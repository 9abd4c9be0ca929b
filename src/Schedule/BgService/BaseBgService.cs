/*
 * Base class for background schedule tasks. It keeps the Context, which stays settable, and the
 * Schedule, which is fixed at construction. Derived services override Excuete to do their work.
 */
using Kingdee.BOS.Core;
using System;

namespace Kingdee.BOS.App.KDSService.Schedule.BgService
{
    /// <summary>
    /// 后台任务服务基类
    /// </summary>
    public class BaseBgService
    {
        public Context Context
        {
            get { return _ctx; }
            set { _ctx = value; }
        }

        public Kingdee.BOS.Core.Schedule Schedule { get { return _schedule; } }

        private Context _ctx;
        private Kingdee.BOS.Core.Schedule _schedule;
        /// <summary>
        /// 当前执行时间
        /// </summary>
        private DateTime _now = DateTime.MinValue;

        /// <summary>
        /// 构造
        /// </summary>
        public BaseBgService(Context ctx, Kingdee.BOS.Core.Schedule schedule)
        {
            _ctx = ctx;
            _schedule = schedule;
        }

        /// <summary>
        /// Empty here, so a service that does not override it does nothing when run.
        /// </summary>
        public virtual void Excuete()
        {

        }

    }
}
