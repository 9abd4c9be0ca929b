// Stand-in for the consolidation (CR) subsystem's report services, an assembly of another module
// that ReportServiceTypeManager names for SubSystemName "CR": the KDS services, unchanged.
using Kingdee.BOS.App.KDSService;

namespace Kingdee.K3.FIN.CR.App.Core.Rpt
{
    public class CRRptInfoServiceFunc : KDSRptInfoServiceFunc
    {
    }

    public class CRRptUpdateServiceFunc : KDSRptUpdateServiceFunc
    {
    }
}
