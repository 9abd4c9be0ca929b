/*
 * Report creation modes: Auto as 0, Manul as 1.
 */
namespace Kingdee.BOS.App.KDSService
{
#pragma warning disable CS1591
    public enum RptCreateType
    {
        Auto=0,
        Manul=1
    }
#pragma warning restore CS1591
}
