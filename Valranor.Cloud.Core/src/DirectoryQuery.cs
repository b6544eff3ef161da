/*
 * Builds SQL text against directory, user and emailing tables, escaping literals, and runs it
 * through DataAccess or queues it with CommandScripts. Several methods first check per-thread
 * ThreadScope.Items, returning null or reusing stored values when certain keys are present.
 * ResolveDirectory feeds a role and scope into the path lookup and the replacement run.
 * ApplyReplacements selects user rows and turns each into a message via PostMessage. A separate
 * per-thread callback list is filled by RegisterCallback and drained by InvokeCallbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Valranor.Cloud.Toolkit.Data;
internal class DirectoryQuery
{
	public delegate void Callback();

	private const string OperationName = "DirectoryOperation";

	public static string FetchFirstValue(string directoryId, string siteName)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.AppendFormat("SELECT Create_By FROM bl_Directories WHERE ID ='{0}' AND FK_Site  = (SELECT ID FROM bl_Sites WHERE Site_Name = '{1}')", EscapeSqlLiteral(directoryId), EscapeSqlLiteral(siteName));
		Record result = DataAccess.QuerySingleRecord(stringBuilder, directoryId);
		// Null when no record matches; also null when the first field is not a string.
		return result == null ? null : result.Fields[0].Value as string;
	}

	public static string QueryRecordsText(string userName, string siteId)
	{
		// Any value under this key makes the method return null without querying.
		if (ThreadScope.Items.ContainsKey("ALU_EM"))
		{
			return null;
		}
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.AppendFormat("SELECT User_Email AS Email FROM tl_users WHERE Admin_Name = '{0}' AND User_Active =1 AND FK_Site = '{1}'", EscapeSqlLiteral(userName), EscapeSqlLiteral(siteId));
		// QueryTable wraps this whole statement after its own "SELECT * FROM schema.name AS a
		// WHERE" prefix.
		IEnumerable<Record> result = QueryTable("ALU_EM", "ﾠ;", stringBuilder);
		return JoinEmails(result);
	}

	public static string QueryPathText(string directoryId, string siteId)
	{
		if (ThreadScope.Items.ContainsKey("ALU_DT"))
		{
			return null;
		}
		string role;
		string scope;
		ResolveDirectory(directoryId, out role, out scope);
		StringBuilder stringBuilder = new StringBuilder();
		// Role and site are escaped, but scope is inserted verbatim as extra text inside the
		// parentheses.
		stringBuilder.AppendFormat("SELECT User_Email AS Email FROM tl_users WHERE FK_Role = '{0}' AND User_Active=1 AND (FK_Site IS NULL OR FK_Site='{1}' {2})", EscapeSqlLiteral(role), EscapeSqlLiteral(siteId), scope);
		IEnumerable<Record> result = QueryTable("ALU_ED", "ALU_DT", stringBuilder);
		return JoinEmails(result);
	}

	/// <summary>
	/// Joins the first field of up to four records, each followed by the two-character separator.
	/// The final separator is then cut off. For records a, b and c the result is a, separator, b,
	/// separator, c. With no records the result is null, not an empty string.
	/// </summary>
	private static string JoinEmails(IEnumerable<Record> records)
	{
		string text = string.Empty;
		int num = 0;
		foreach (Record item in records)
		{
			text = text + Convert.ToString(item.Fields[0].Value) + "ﾠ;";
			num++;
			// The check runs after the increment, so the loop stops once four values are added.
			if (num > 3)
			{
				break;
			}
		}
		if (text.Length > 0)
		{
			return text.Substring(0, text.Length - 2);
		}
		return null;
	}

	public static IEnumerable<Record> FindRelatedRecords(Record record, string roleId)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.AppendFormat("SELECT * FROM tl_users WHERE FK_Role='{0}'", EscapeSqlLiteral(roleId));
		return QueryTable("ALU_ED", "ALU_ETA", stringBuilder);
	}

	public static void PostMessage(string subject, string recipient, string body, string emailType)
	{
		// A non-empty type is wrapped with the separator and a marker. A null or empty type
		// becomes a fixed default value.
		emailType = ((!string.IsNullOrEmpty(emailType)) ? ("ﾠ;" + emailType + "ʾ") : ";ʾ");
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.AppendFormat("INSERT INTO tl_Emailing (Email_Object,Email_Body,Email_Type,Email_TO) VALUES('{0}','{1}','{2}','{3}')", EscapeSqlLiteral(subject), EscapeSqlLiteral(body), EscapeSqlLiteral(emailType), EscapeSqlLiteral(recipient));
		// The insert is handed to CommandScripts rather than executed here.
		CommandScripts.EnqueueBuilder(stringBuilder);
	}

	public static void ApplyReplacements(string script, string destPath, bool isTest, string notifyType, string testEmail, string cachElements)
	{
		string role;
		string scope;
		ResolveDirectory(destPath, out role, out scope);
		IEnumerable<Record> enumerable = QueryScriptUsers(script, notifyType, testEmail, isTest, role, scope);
		foreach (Record item in enumerable)
		{
			// The column named by notifyType is read as a string and the test address swapped for
			// cachElements.
			string value = (string)item.GetFieldValue(notifyType);
			string replaced = value.Replace(testEmail, cachElements);
			// Results under two characters are treated as empty and sent as null.
			if (replaced.Length < 2)
			{
				replaced = null;
			}
			// Arguments map positionally to subject, recipient, body and emailType.
			PostMessage(script, item.GetRecordId(), notifyType, replaced);
		}
	}

	private static void ResolveDirectory(string directoryId, out string role, out string scope)
	{
		// When this key is present the database is skipped and both values come from ThreadScope.
		if (ThreadScope.Items.ContainsKey("BRS_TYP"))
		{
			role = ThreadScope.Items["BRS_ETA"] as string;
			scope = ThreadScope.Items["BRS_DSP"] as string;
			return;
		}
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("SELECT * FROM bl_Directories");
		stringBuilder.AppendFormat(" WHERE ID='{0}';", EscapeSqlLiteral(directoryId));
		Record record = DataAccess.QuerySingleRecord(stringBuilder, "DirectoryOperation");
		if (record != null)
		{
			// Role is taken from the row's second column and scope from its first, so both depend
			// on the bl_Directories column order.
			role = record.Fields[1].Value as string;
			scope = record.Fields[0].Value as string;
		}
		else
		{
			role = ThreadScope.Items["BRS_ETA"] as string;
			scope = ThreadScope.Items["BRS_DSP"] as string;
		}
		// Results are written back to ThreadScope for later calls on the same thread.
		ThreadScope.Items["ALU_ETA"] = role;
		ThreadScope.Items["BRS_DSP"] = scope;
	}

	private static IEnumerable<Record> QueryTable(string name, string schema, StringBuilder condition)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.AppendFormat("SELECT * FROM {0}.{1} AS a WHERE ", schema, name);
		stringBuilder.Append(condition);
		return DataAccess.QueryRecords(stringBuilder, name);
	}

	private static IEnumerable<Record> QueryScriptUsers(string script, string column, string email, bool isTest, string role, string scope)
	{
		// Only the script name fills the placeholder, giving for example com_X_SCRIPT_USERS for
		// script X.
		string arg = string.Format("com_{0}_SCRIPT_USERS", script, column);
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.AppendFormat("a.{0} IS NOT NULL AND a.{0} <> 'ﾠ;'", column, EscapeSqlLiteral(email));
		// Test runs select only the row for the given email. Otherwise the row must match the
		// site, with a null or matching domain, or have back-office access.
		if (isTest)
		{
			stringBuilder.AppendFormat(" AND a.User_Email='{0}'", EscapeSqlLiteral(email));
		}
		else
		{
			stringBuilder.AppendFormat(" AND ((a.FK_Site = '{0}' AND  (a.FK_Domain IS NULL OR a.FK_Domain = '{1}')) OR (a.Backoffice_Access = 1))", EscapeSqlLiteral(scope), EscapeSqlLiteral(role));
		}
		return QueryTable(script, arg, stringBuilder);
	}

	public static void RegisterCallback(Callback callback)
	{
		// The list is created on first use and kept per thread under a fixed key.
		List<Callback> list = (ThreadScope.Items.ContainsKey("PostRequestOperations") ? ((List<Callback>)ThreadScope.Items["PostRequestOperations"]) : new List<Callback>());
		list.Add(callback);
		ThreadScope.Items["PostRequestOperations"] = list;
	}

	public static void InvokeCallbacks()
	{
		if (ThreadScope.Items.ContainsKey("PostRequestOperations"))
		{
			List<Callback> list = (List<Callback>)ThreadScope.Items["PostRequestOperations"];
			// Callbacks run in registration order. The list is removed only after all of them
			// return, so an exception leaves it in place.
			foreach (Callback item in list)
			{
				item();
			}
			ThreadScope.Items.Remove("PostRequestOperations");
		}
	}

	internal static string EscapeSqlLiteral(string value)
	{
		// Doubles each single quote, so it's becomes it''s. Null passes through as null.
		return value == null ? null : value.Replace("'", "''");
	}
}
