// Stand-in for the platform's report plug-in base class: a plain base with nothing to override.
namespace Kingdee.BOS.Core.Report.PlugIn
{
    public abstract class AbstractSysReportPlugIn
    {
    }
}
