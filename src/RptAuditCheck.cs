/*
 * Report audit states UnCheck, Pass and UnPass, stored as 0, 1 and 2.
 */
namespace Kingdee.BOS.App.KDSService
{
#pragma warning disable CS1591
    /// <summary>
    /// 报表审核类型，是否需要审核
    /// </summary>
    public enum RptAuditCheck
    {
        UnCheck=0,
        Pass=1,
        UnPass=2
    }
#pragma warning restore CS1591
}
