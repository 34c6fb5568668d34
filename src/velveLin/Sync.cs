/*
 * Reads a QuickBooks Desktop company file over a QBFC session and exchanges the results with the
 * dashboard service. SyncReportsAsync runs the round trip: it queries the company names, posts a
 * keyed DesktopConnectDto to the connect endpoint, replaces it with the server's reply, fills in
 * account and profit and loss XML as that reply asks, then posts it to the update endpoint.
 * GetCompanyName reuses the instance's one session manager, while SyncReportsAsync opens its own
 * on each call. Both public methods start a session with StartSession and end it in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using velveLin.Data;
using Interop.QBFC13;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace velveLin
{
    public class Sync
    {
        private readonly ILogger<Sync> _logger;
        private readonly IHttpClientFactory _clientFactory;
        /// <summary>
        /// Used by every GetCompanyName call on this instance; SyncReportsAsync does not touch it.
        /// </summary>
        private readonly QBSessionManagerClass _sessionManager;

        // VELVELIN_DASHBOARD_URL, when set, points both URLs at another server, such as the stand-in.
        private static readonly string DashboardUrl =
            Environment.GetEnvironmentVariable("VELVELIN_DASHBOARD_URL") ?? "https://reports-api.example";

        private static readonly string DesktopConnectUrl =
            DashboardUrl + "/api/DesktopConnect?code=YOUR_FUNCTION_KEY";

        private static readonly string DesktopUpdateUrl =
            DashboardUrl + "/api/DesktopUpdate?code=YOUR_FUNCTION_KEY";

        public Sync(ILogger<Sync> logger, IHttpClientFactory clientFactory)
        {
            _logger = logger;
            _clientFactory = clientFactory;

            _sessionManager = new QBSessionManagerClass();
        }

        public string GetCompanyName(string quickBooksFile)
        {
            // Started before the try, since a session that fails to start leaves nothing to end.
            _sessionManager.StartSession(quickBooksFile, _logger);
            try
            {
                return GetCompany(_sessionManager).CompanyName.GetValue();
            }
            finally
            {
                _sessionManager.EndSession(_logger);
            }
        }

        public async Task SyncReportsAsync(string quickBooksFile)
        {
            var sessionManager = new QBSessionManagerClass();
            sessionManager.StartSession(quickBooksFile, _logger);
            try
            {
                _logger.LogDebug("Getting company");
                var company = GetCompany(sessionManager);

                // The legal name is used when it is set and non-empty, otherwise the display name,
                // so editing only the display name leaves the Key unchanged while a legal name
                // exists.
                var companyNameToHash =  !company.LegalCompanyName.IsSet() || company.LegalCompanyName.IsEmpty()
                    ? company.CompanyName.GetValue() 
                    : company.LegalCompanyName.GetValue();

                var dto = new DesktopConnectDto
                {
                    Key = companyNameToHash.GetHashCode64(),
                    CompanyName = company.CompanyName.GetValue()
                };

                _logger.LogDebug("Connecting company");
                var response = await _clientFactory.CreateClient()
                    .PostAsync(DesktopConnectUrl,
                        new StringContent(JsonConvert.SerializeObject(dto)));
                response.EnsureSuccessStatusCode();

                // The server's reply replaces dto, so the AccountFields and ProfitAndLossReports
                // used below come from the server, not from the object just sent.
                dto = JsonConvert.DeserializeObject<DesktopConnectDto>(
                    await response.Content.ReadAsStringAsync());

                _logger.LogDebug("Getting Accounts");
                dto.AccountXml = GetAccountsXml(sessionManager, dto);

                // Reports are queried one at a time on the same session; an exception from any
                // query skips the update post, while the finally block still ends the session.
                foreach (var profitAndLoss in dto.ProfitAndLossReports)
                {
                    _logger.LogDebug("Getting P&L for {start} to {end}", profitAndLoss.StartDate, profitAndLoss.EndDate);
                    profitAndLoss.Xml = GetProfitAndLossXml(sessionManager, profitAndLoss);
                }

                // We don't need these, so don't waste any bandwidth sending them
                dto.CompanyName = null;
                // AccountFields is get-only, so it is emptied rather than set to null.
                dto.AccountFields.Clear();

                _logger.LogDebug("Sending updates");
                (await _clientFactory.CreateClient().PostAsync(DesktopUpdateUrl,
                    new StringContent(JsonConvert.SerializeObject(dto)))).EnsureSuccessStatusCode();
            }
            finally
            {
                sessionManager.EndSession(_logger);
            }
        }

        /// <summary>
        /// Only one request is appended, so its reply is at index 0; the element list limits the
        /// returned company record to the two names.
        /// </summary>
        private static ICompanyRet GetCompany(QBSessionManagerClass sessionManager)
        {
            var msgSetRequest = sessionManager.CreateRequest();
            var companyQuery = msgSetRequest.AppendCompanyQueryRq();
            companyQuery.IncludeRetElementList.AddRange("LegalCompanyName", "CompanyName");

            return (ICompanyRet)sessionManager.DoRequests(msgSetRequest).ResponseList.GetAt(0).Detail;
        }

        private static string GetAccountsXml(QBSessionManagerClass sessionManager, DesktopConnectDto dto)
        {
            var msgSetRequest = sessionManager.CreateRequest();
            var accountQuery = msgSetRequest.AppendAccountQueryRq();
            // Includes inactive accounts as well as active ones.
            accountQuery.ORAccountListQuery.AccountListFilter.ActiveStatus.SetValue(ENActiveStatus.asAll);
            // Returned elements are limited to the fields the server asked for in its reply.
            accountQuery.IncludeRetElementList.AddRange(dto.AccountFields);

            var response = sessionManager.DoRequests(msgSetRequest);

            // The whole response set goes out as XML rather than as parsed values.
            return response.ToXMLString();
        }

        private static string GetProfitAndLossXml(QBSessionManagerClass sessionManager,
            ProfitAndLossReportDto dto)
        {
            var msgSetRequest = sessionManager.CreateRequest();
            var reportQuery = msgSetRequest.AppendGeneralSummaryReportQueryRq();
            reportQuery.GeneralSummaryReportType.SetValue(ENGeneralSummaryReportType.gsrtProfitAndLossStandard);
            // DateTime drops the offset and keeps the clock time as written, so the server's dates
            // are used unshifted.
            reportQuery.ORReportPeriod.ReportPeriod.FromReportDate.SetValue(dto.StartDate.DateTime);
            reportQuery.ORReportPeriod.ReportPeriod.ToReportDate.SetValue(dto.EndDate.DateTime);
            
            var response = sessionManager.DoRequests(msgSetRequest);
            
            return response.ToXMLString();
        }
    }
}
