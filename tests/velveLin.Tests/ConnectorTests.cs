/*
 * Runs the Connector host from Program.CreateHostBuilder, with its settings and storage in a
 * temporary folder and its HTTP traffic sent to an in-process Dashboard that plays the dashboard
 * service. Each test writes its settings JSON and builds the host from it. Company files are
 * written in the JSON shape that the QBFC13 stub deserializes. Scheduled syncs are started by
 * reflection on Worker's private SyncReportsAsync, so no test waits for the schedule. Results are
 * checked in the updates that Dashboard keeps and the entries that LogList captures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using velveLin.Connector;
using velveLin.Data;
using velveLin.Settings;
using Xunit;

namespace velveLin.Tests
{
	/// <summary>
	/// Runs the Connector as Program wires it, with its settings in a folder of the test's own and
	/// the test answering for the dashboard service.
	/// </summary>
	public class ConnectorTests : IDisposable
	{
		readonly string _folder = Directory.CreateTempSubdirectory("velveLin").FullName;
		readonly Dashboard _dashboard = new();
		readonly LogList _logs = new();

		public ConnectorTests()
		{
			// These paths are static, so each test sets them again here; xUnit builds a new
			// instance of the class for every test.
			SyncExtensions.AppStorage = _folder;
			SyncExtensions.UserStorage = Path.Combine(_folder, "user");
		}

		/// <summary>
		/// Removes the whole temporary folder, with the settings file and any company file written
		/// into it.
		/// </summary>
		public void Dispose() => Directory.Delete(_folder, true);

		[Fact]
		public async Task Start_LogsTheNextScheduledSync()
		{
			using var connector = BuildConnector("{}");
			await connector.StartAsync();
			// Polls the captured log for up to ten seconds. The assertion fails only if no entry
			// starting with that text appears in that time.
			Assert.True(SpinWait.SpinUntil(() => _logs.Entries.Any(entry => entry.Message.StartsWith("Next scheduled sync at")),
				TimeSpan.FromSeconds(10)));
			await connector.StopAsync();
		}

		[Fact]
		public void GetCompanyName_ReadsTheFile_AndAMissingFileThrowsWithoutBreakingTheNextCall()
		{
			using var connector = BuildConnector("{}");
			var sync = connector.Services.GetRequiredService<Sync>();

			// The stub's BeginSession reads the file, so the missing path surfaces as
			// FileNotFoundException. The name returned next is CompanyName, "Acme", not the legal
			// name.
			Assert.Throws<FileNotFoundException>(() => sync.GetCompanyName(Path.Combine(_folder, "missing.qbw")));
			Assert.Equal("Acme", sync.GetCompanyName(WriteCompanyFile("Acme LLC")));
		}

		[Theory]
		[InlineData("Acme LLC", "Acme LLC")]
		[InlineData("", "Acme")]
		[InlineData(null, "Acme")]
		public async Task ScheduledSync_SendsTheAccountsAndEachPeriodAskedFor(string legalName, string hashedName)
		{
			// The Theory rows show the key's source: the legal name when it has text, else
			// CompanyName. So "" and null both hash "Acme".
			using var connector = BuildConnector(Settings(WriteCompanyFile(legalName)));

			await RunScheduledSyncAsync(connector);

			var update = Assert.Single(_dashboard.Updates);
			Assert.Equal(hashedName.GetHashCode64(), update.Key);
			var accounts = XDocument.Parse(update.AccountXml).Descendants("AccountRet").ToList();
			// The inactive account 4100 is sent too.
			Assert.Equal(new[] { "4000", "4100", "6000" }, accounts.Select(account => account.Element("AccountNumber")?.Value));
			// Each AccountRet holds exactly Name then AccountNumber. The stub keeps only the
			// requested fields, in the company file's key order.
			Assert.All(accounts, account => Assert.Equal(Dashboard.AccountFields, account.Elements().Select(field => field.Name.LocalName)));
			// September 30 alone, then October: income less expenses, both days of each period included.
			Assert.Equal(new[] { 50m, 90m }, update.ProfitAndLossReports.Select(report =>
				(decimal)XDocument.Parse(report.Xml).Descendants("NetIncome").Single()));
		}

		[Theory]
		[InlineData("no Companies section")]
		[InlineData("server error")]
		[InlineData("update refused")]
		[InlineData("missing file before a good one")]
		public async Task AFailingScheduledSync_IsLogged_AndTheScheduleGoesOn(string failure)
		{
			// Status is for the DesktopConnect reply, where 500 comes with no body. UpdateStatus
			// is for DesktopUpdate, where NotFound leaves the update unrecorded.
			_dashboard.Status = failure == "server error" ? HttpStatusCode.InternalServerError : HttpStatusCode.OK;
			_dashboard.UpdateStatus = failure == "update refused" ? HttpStatusCode.NotFound : HttpStatusCode.OK;
			// "{}" has no companies. The missing-file case lists two companies with the absent one
			// first.
			using var connector = BuildConnector(failure switch
			{
				"no Companies section" => "{}",
				"missing file before a good one" => Settings(Path.Combine(_folder, "missing.qbw"), WriteCompanyFile("Acme LLC")),
				_ => Settings(WriteCompanyFile("Acme LLC"))
			});

			// Returns rather than throws, so the worker's loop waits for the next occurrence.
			await RunScheduledSyncAsync(connector);

			// Matched on the rendered message and the Error level together.
			Assert.Contains(_logs.Entries, entry => entry.Level == LogLevel.Error && entry.Message == "Error while getting data");
			// Only the good company after the failing one is sent.
			Assert.Equal(failure == "missing file before a good one" ? 1 : 0, _dashboard.Updates.Count);
		}

		IHost BuildConnector(string settings)
		{
			// Every test writes this file before the host is built, even "{}" for no companies.
			File.WriteAllText(SyncExtensions.AppConfigFile, settings);
			return Program.CreateHostBuilder(Array.Empty<string>())
				.ConfigureLogging(logging => logging.AddProvider(_logs))
				.ConfigureServices(services => services.ConfigureHttpClientDefaults(client =>
					client.ConfigurePrimaryHttpMessageHandler(() => _dashboard)))
				.Build();
		}

		/// <summary>
		/// What the worker runs at each schedule occurrence.
		/// </summary>
		static Task RunScheduledSyncAsync(IHost connector)
		{
			// Single throws unless exactly one Worker is registered as a hosted service.
			var worker = connector.Services.GetServices<IHostedService>().OfType<Worker>().Single();
			// Looked up by name as a parameterless instance method. If the name or signature
			// differs, GetMethod gives null and this throws.
			return (Task)typeof(Worker).GetMethod("SyncReportsAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
				.Invoke(worker, null);
		}

		/// <summary>
		/// Each file becomes a Company named "Acme", in the order given.
		/// </summary>
		static string Settings(params string[] companyFiles) =>
			JsonConvert.SerializeObject(new AppSettings { Companies = companyFiles.Select(file => new Company { Name = "Acme", FileName = file }).ToArray() });

		string WriteCompanyFile(string legalName)
		{
			// Always the same path, so a second call overwrites the first file.
			var file = Path.Combine(_folder, "Acme.qbw");
			// Dates are ISO strings that the stub reads as DateTime. Amounts are all positive, and
			// the stub subtracts expense totals when it computes NetIncome.
			File.WriteAllText(file, JsonConvert.SerializeObject(new
			{
				CompanyName = "Acme",
				LegalCompanyName = legalName,
				Accounts = new[]
				{
					new { Name = "Sales", AccountType = "Income", AccountNumber = "4000", IsActive = "true" },
					new { Name = "Old Sales", AccountType = "Income", AccountNumber = "4100", IsActive = "false" },
					new { Name = "Rent", AccountType = "Expense", AccountNumber = "6000", IsActive = "true" }
				},
				Postings = new[]
				{
					new { Date = "2026-09-29", Account = "Rent", Amount = 10m },
					new { Date = "2026-09-30", Account = "Sales", Amount = 50m },
					new { Date = "2026-10-01", Account = "Sales", Amount = 100m },
					new { Date = "2026-10-15", Account = "Old Sales", Amount = 20m },
					new { Date = "2026-10-31", Account = "Rent", Amount = 30m },
					new { Date = "2026-11-01", Account = "Rent", Amount = 70m }
				}
			}));
			return file;
		}

		/// <summary>
		/// Answers DesktopConnect with two account fields and two periods, and keeps each DesktopUpdate it accepts.
		/// </summary>
		class Dashboard : HttpMessageHandler
		{
			/// <summary>
			/// Test at 424 compares against this order.
			/// </summary>
			public static readonly string[] AccountFields = { "Name", "AccountNumber" };
			public HttpStatusCode Status = HttpStatusCode.OK;
			public HttpStatusCode UpdateStatus = HttpStatusCode.OK;
			public readonly List<DesktopConnectDto> Updates = new();

			protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
			{
				// Connect and update bodies alike are read as DesktopConnectDto.
				var dto = JsonConvert.DeserializeObject<DesktopConnectDto>(await request.Content!.ReadAsStringAsync(token));
				// Only a path ending in /DesktopUpdate counts as an update. Any other request is
				// answered as DesktopConnect.
				if (request.RequestUri!.AbsolutePath.EndsWith("/DesktopUpdate"))
				{
					if (UpdateStatus == HttpStatusCode.OK)
						Updates.Add(dto);
					return new HttpResponseMessage(UpdateStatus);
				}
				// Echoes the posted dto, keeping its Key and CompanyName, with the fields and
				// periods appended.
				dto.AccountFields.AddRange(AccountFields);
				// This Weekly period spans one day, Sept 30 to Sept 30. The type is only echoed
				// back.
				dto.ProfitAndLossReports.Add(new ProfitAndLossReportDto
					{ Type = ProfitAndLossType.Weekly, StartDate = new DateTime(2026, 9, 30), EndDate = new DateTime(2026, 9, 30) });
				dto.ProfitAndLossReports.Add(new ProfitAndLossReportDto
					{ Type = ProfitAndLossType.Monthly, StartDate = new DateTime(2026, 10, 1), EndDate = new DateTime(2026, 10, 31) });
				// A non-OK reply has no content.
				return Status == HttpStatusCode.OK
					? new HttpResponseMessage(Status) { Content = new StringContent(JsonConvert.SerializeObject(dto)) }
					: new HttpResponseMessage(Status);
			}
		}

		class LogList : ILoggerProvider, ILogger
		{
			/// <summary>
			/// A concurrent queue, since the worker may log on another thread while a test reads.
			/// </summary>
			public readonly ConcurrentQueue<(LogLevel Level, string Message)> Entries = new();
			/// <summary>
			/// One instance serves every category.
			/// </summary>
			public ILogger CreateLogger(string categoryName) => this;
			public IDisposable BeginScope<TState>(TState state) => null;
			public bool IsEnabled(LogLevel logLevel) => true;

			public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
				Func<TState, Exception, string> formatter) => Entries.Enqueue((logLevel, formatter(state, exception)));

			public void Dispose()
			{
			}
		}
	}
}
