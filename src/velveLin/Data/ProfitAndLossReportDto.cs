/*
 * One reporting period: Sync fills Xml with the profit and loss report for StartDate to EndDate.
 */
using System;

namespace velveLin.Data
{
    public class ProfitAndLossReportDto
    {
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset EndDate { get; set; }
        public ProfitAndLossType Type { get; set; }
        public string Xml { get; set; }
    }
}
