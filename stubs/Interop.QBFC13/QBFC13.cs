// Stand-in for the QuickBooks SDK's COM interop assembly Interop.QBFC13. QuickBooks Desktop is a
// Windows host program that can't run here, so this answers the queries that Sync makes from a
// small company file: JSON under a .qbw name (see stubs/sample.qbw), holding the company name, the
// legal name, the accounts (their fields) and the amounts posted to them by date.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace Interop.QBFC13
{
	public enum ENConnectionType { ctLocalQBD }
	public enum ENOpenMode { omDontCare }
	public enum ENRqOnError { roeContinue }
	public enum ENActiveStatus { asAll }
	public enum ENGeneralSummaryReportType { gsrtProfitAndLossStandard }

	public interface IBSTRList
	{
		void Add(string value);
	}

	public interface ICompanyRet
	{
		QBString CompanyName { get; }
		QBString LegalCompanyName { get; }
	}

	public interface IMsgSetRequest
	{
		RequestAttributes Attributes { get; }
		CompanyQuery AppendCompanyQueryRq();
		AccountQuery AppendAccountQueryRq();
		GeneralSummaryReportQuery AppendGeneralSummaryReportQueryRq();
	}

	public class QBSessionManagerClass
	{
		string _appName;
		CompanyFile _companyFile;

		/// <summary>
		/// The app ID and connection type are ignored here, whereas the SDK uses the connection
		/// type to choose how it reaches QuickBooks.
		/// </summary>
		public void OpenConnection2(string appId, string appName, ENConnectionType connectionType)
		{
			if (_appName != null)
				throw new InvalidOperationException("A connection is already open.");
			_appName = appName;
		}

		/// <summary>
		/// Throws, as the host refuses, when no connection is open or the file is missing or unreadable.
		/// </summary>
		public void BeginSession(string quickBooksFile, ENOpenMode openMode)
		{
			if (_appName == null)
				throw new InvalidOperationException("No connection is open.");
			_companyFile = JsonSerializer.Deserialize<CompanyFile>(File.ReadAllText(quickBooksFile))
				?? throw new InvalidDataException($"{quickBooksFile} is not a company file.");
		}

		public void EndSession() =>
			_companyFile = _companyFile != null ? null : throw new InvalidOperationException("No session is open.");

		public void CloseConnection() => _appName = null;

		/// <summary>
		/// Country and version are ignored in this stub; the SDK builds the request for that
		/// country and qbXML version.
		/// </summary>
		public IMsgSetRequest CreateMsgSetRequest(string country, short majorVersion, short minorVersion) => new MsgSetRequest();

		public MsgSetResponse DoRequests(IMsgSetRequest request)
		{
			if (_companyFile == null)
				throw new InvalidOperationException("No session is open.");
			// Queries run in order, and one that throws aborts the whole call whatever
			// Attributes.OnError holds. In the SDK, roeContinue lets the remaining requests run
			// and reports the failure as a status in that request's own response.
			return new MsgSetResponse(((MsgSetRequest)request).Queries.Select(query => query.Run(_companyFile)).ToList());
		}
	}

	class CompanyFile
	{
		public string CompanyName { get; set; }
		public string LegalCompanyName { get; set; }
		/// <summary>Each account's fields by name; AccountType, and IsActive "false" for an inactive one.</summary>
		public List<Dictionary<string, string>> Accounts { get; set; } = new();
		public List<Posting> Postings { get; set; } = new();
	}

	class Posting
	{
		public DateTime Date { get; set; }
		public string Account { get; set; }
		public decimal Amount { get; set; }
	}

	class MsgSetRequest : IMsgSetRequest
	{
		internal readonly List<Query> Queries = new();
		public RequestAttributes Attributes { get; } = new();
		public CompanyQuery AppendCompanyQueryRq() => Append(new CompanyQuery());
		public AccountQuery AppendAccountQueryRq() => Append(new AccountQuery());
		public GeneralSummaryReportQuery AppendGeneralSummaryReportQueryRq() => Append(new GeneralSummaryReportQuery());

		T Append<T>(T query) where T : Query
		{
			Queries.Add(query);
			return query;
		}
	}

	public class RequestAttributes
	{
		public ENRqOnError OnError { get; set; }
	}

	public class BSTRList : List<string>, IBSTRList
	{
	}

	public class QBValue<T>
	{
		internal T Value;
		internal bool HasValue;

		public void SetValue(T value)
		{
			Value = value;
			HasValue = true;
		}
	}

	public class QBString
	{
		readonly string _value;
		internal QBString(string value) => _value = value;
		public string GetValue() => _value;
		public bool IsSet() => _value != null;
		public bool IsEmpty() => _value == string.Empty;
	}

	public abstract class Query
	{
		/// <summary>Only the fields named here are returned; all of them when it is left empty.</summary>
		public BSTRList IncludeRetElementList { get; } = new();

		internal bool Includes(string field) => IncludeRetElementList.Count == 0 || IncludeRetElementList.Contains(field);

		internal abstract Response Run(CompanyFile companyFile);
	}

	public class CompanyQuery : Query
	{
		internal override Response Run(CompanyFile companyFile)
		{
			var company = new CompanyRet(new QBString(Includes("CompanyName") ? companyFile.CompanyName : null),
				new QBString(Includes("LegalCompanyName") ? companyFile.LegalCompanyName : null));
			return new Response(company, new XElement("CompanyQueryRs", new XElement("CompanyRet",
				new XElement("CompanyName", company.CompanyName.GetValue()),
				new XElement("LegalCompanyName", company.LegalCompanyName.GetValue()))));
		}
	}

	record CompanyRet(QBString CompanyName, QBString LegalCompanyName) : ICompanyRet;

	public class AccountQuery : Query
	{
		public AccountListQuery ORAccountListQuery { get; } = new();

		/// <summary>Active accounts only, unless the filter asks for all.</summary>
		internal override Response Run(CompanyFile companyFile)
		{
			var accounts = companyFile.Accounts.Where(account => ORAccountListQuery.AccountListFilter.ActiveStatus.HasValue
				|| account.GetValueOrDefault("IsActive") != "false");
			return new Response(null, new XElement("AccountQueryRs", accounts.Select(account => new XElement("AccountRet",
				account.Where(field => Includes(field.Key)).Select(field => new XElement(field.Key, field.Value))))));
		}
	}

	public class AccountListQuery
	{
		public AccountListFilter AccountListFilter { get; } = new();
	}

	public class AccountListFilter
	{
		public QBValue<ENActiveStatus> ActiveStatus { get; } = new();
	}

	public class GeneralSummaryReportQuery : Query
	{
		public QBValue<ENGeneralSummaryReportType> GeneralSummaryReportType { get; } = new();
		public ReportPeriodChoice ORReportPeriod { get; } = new();

		/// <summary>
		/// Each income and expense account's total of the amounts dated From..To, both days included,
		/// and the net income.
		/// </summary>
		internal override Response Run(CompanyFile companyFile)
		{
			if (!GeneralSummaryReportType.HasValue)
				throw new InvalidOperationException("GeneralSummaryReportType is required.");
			var from = ORReportPeriod.ReportPeriod.FromReportDate.Value.Date;
			var to = ORReportPeriod.ReportPeriod.ToReportDate.Value.Date;
			var rows = companyFile.Accounts
				.Where(account => account.GetValueOrDefault("AccountType") is "Income" or "Expense")
				.Select(account => (Name: account["Name"], Type: account["AccountType"], Total: companyFile.Postings
					.Where(posting => posting.Account == account["Name"] && posting.Date.Date >= from && posting.Date.Date <= to)
					.Sum(posting => posting.Amount)))
				.ToList();
			return new Response(null, new XElement("GeneralSummaryReportQueryRs", new XElement("ReportRet",
				new XElement("ReportType", GeneralSummaryReportType.Value),
				new XElement("FromReportDate", from.ToString("yyyy-MM-dd")),
				new XElement("ToReportDate", to.ToString("yyyy-MM-dd")),
				rows.Select(row => new XElement("DataRow", new XAttribute("Account", row.Name),
					new XAttribute("AccountType", row.Type), row.Total)),
				new XElement("NetIncome", rows.Sum(row => row.Type == "Income" ? row.Total : -row.Total)))));
		}
	}

	public class ReportPeriodChoice
	{
		public ReportPeriod ReportPeriod { get; } = new();
	}

	public class ReportPeriod
	{
		public QBValue<DateTime> FromReportDate { get; } = new();
		public QBValue<DateTime> ToReportDate { get; } = new();
	}

	public class Response
	{
		internal readonly XElement Xml;

		internal Response(object detail, XElement xml)
		{
			Detail = detail;
			Xml = xml;
		}

		public object Detail { get; }
	}

	public class ResponseList
	{
		internal readonly List<Response> Items;
		internal ResponseList(List<Response> items) => Items = items;
		public Response GetAt(int index) => Items[index];
	}

	public class MsgSetResponse
	{
		internal MsgSetResponse(List<Response> responses) => ResponseList = new ResponseList(responses);

		public ResponseList ResponseList { get; }

		public string ToXMLString() =>
			new XElement("QBXML", new XElement("QBXMLMsgsRs", ResponseList.Items.Select(response => response.Xml))).ToString();
	}
}
