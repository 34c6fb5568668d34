/*
 * Carries a company's identity to the dashboard service, which answers with the account fields and
 * report periods for Sync to fill in.
 */
using System;
using System.Collections.Generic;

namespace velveLin.Data
{
    public class DesktopConnectDto
    {
        public long Key { get; set; }
        
        public string CompanyName { get; set; }
        public DateTimeOffset? AccountsLastUpdated { get; set; }
        
        /// <summary>
        /// Get-only and preset, so it is never null.
        /// </summary>
        public List<string> AccountFields { get; } = new List<string>();
        public string AccountXml { get; set; }
        
        public List<ProfitAndLossReportDto> ProfitAndLossReports { get; } =
            new List<ProfitAndLossReportDto>();
    }
}
