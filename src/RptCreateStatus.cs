/*
 * Report creation outcome codes: Error 0, Sucess 1, Warn 2.
 */
namespace Kingdee.BOS.App.KDSService
{
    public enum RptCreateStatus
    {
        Error =0,
        Sucess = 1,
        Warn=2,
    }
}
