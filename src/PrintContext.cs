/*
 * Holds user, report and sheet identities for printing in plain settable properties.
 * HeaderAndFooterParser reads ReportCaption, SheetName, UserName and Auditor from it as keyword
 * values.
 */
using System;

namespace Kingdee.BOS.App.KDSService
{
    public class PrintContext
    {
        public Int64 UserId { get; set; }
        public String UserName { get; set; }

        public Guid ReportId { get; set; }
        public String ReportName { get; set; }
        public String ReportCaption { get; set; }

        public Guid SheetId { get; set; }
        public Boolean IsSample { get; set; }
        public Guid SheetSampleId { get; set; }
        public String SheetName { get; set; }
        public String Auditor { get; set; }
    }
}
