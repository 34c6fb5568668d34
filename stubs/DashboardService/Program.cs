// Stand-in for the dashboard service that Sync posts to, which can't be reached from here: it
// answers DesktopConnect with the account fields and report periods it wants, and stores each
// DesktopUpdate under its company key in the folder that the Storage setting names.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using velveLin;
using velveLin.Data;

var app = WebApplication.CreateBuilder(args).Build();
var storage = app.Configuration["Storage"] ?? "dashboard-data";
var companies = new ConcurrentDictionary<long, string>();
var accountsLastUpdated = new ConcurrentDictionary<long, DateTimeOffset>();

app.MapPost("/api/DesktopConnect", async (HttpRequest request) =>
{
    var company = await ReadAsync(request);
    companies[company.Key] = company.CompanyName;
    var reply = new DesktopConnectDto
    {
        Key = company.Key,
        CompanyName = company.CompanyName,
        AccountsLastUpdated = accountsLastUpdated.TryGetValue(company.Key, out var time) ? time : null
    };
    reply.AccountFields.AddRange(new[] { "Name", "AccountType", "AccountNumber", "IsActive", "Balance" });

    void AddReport(ProfitAndLossType type, DateTime start, DateTime end) =>
        reply.ProfitAndLossReports.Add(new ProfitAndLossReportDto { Type = type, StartDate = start, EndDate = end });
    // The last three whole months and four whole weeks, then this month and this week to date.
    for (var i = 3; i > 0; i--)
    {
        var month = DateHelpers.FirstDayOfMonth.AddMonths(-i);
        AddReport(ProfitAndLossType.Monthly, month, DateHelpers.NextMonth(month).AddDays(-1));
    }
    for (var i = 4; i > 0; i--)
    {
        var week = DateHelpers.FirstDayOfWeek.AddDays(-7 * i);
        AddReport(ProfitAndLossType.Weekly, week, DateHelpers.NextWeek(week).AddDays(-1));
    }
    AddReport(ProfitAndLossType.CurrentMonth, DateHelpers.FirstDayOfMonth, DateHelpers.MonthToDate(DateHelpers.FirstDayOfMonth));
    AddReport(ProfitAndLossType.CurrentWeek, DateHelpers.FirstDayOfWeek, DateHelpers.WeekToDate(DateHelpers.FirstDayOfWeek));
    return Results.Text(JsonConvert.SerializeObject(reply), "application/json");
});

app.MapPost("/api/DesktopUpdate", async (HttpRequest request) =>
{
    var update = await ReadAsync(request);
    if (!companies.ContainsKey(update.Key))
        return Results.NotFound($"Company {update.Key} has not connected.");
    var folder = Directory.CreateDirectory(Path.Combine(storage, update.Key.ToString())).FullName;
    await File.WriteAllTextAsync(Path.Combine(folder, "accounts.xml"), update.AccountXml);
    foreach (var report in update.ProfitAndLossReports)
        await File.WriteAllTextAsync(Path.Combine(folder, $"{report.Type}_{report.StartDate:yyyy-MM-dd}_{report.EndDate:yyyy-MM-dd}.xml"), report.Xml);
    accountsLastUpdated[update.Key] = DateTimeOffset.Now;
    app.Logger.LogInformation("Stored the update of {company} in {folder}", companies[update.Key], folder);
    return Results.Ok();
});

app.Run();

// Sync sends its JSON as text/plain, so the body is read as text rather than bound by content type.
static async Task<DesktopConnectDto> ReadAsync(HttpRequest request) =>
    JsonConvert.DeserializeObject<DesktopConnectDto>(await new StreamReader(request.Body).ReadToEndAsync());
