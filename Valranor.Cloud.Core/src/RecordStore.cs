/*
 * Builds SQL text against the directory, site and media-file tables and runs it through
 * DataAccess, escaping each interpolated value with DirectoryQuery.EscapeSqlLiteral. ResolveRecord
 * picks a lookup path from the incoming record's Site_Name, ID and Image_Uid fields. It then hands
 * the query to LoadRecord, which runs it, counts the property rows and checks that count with
 * LicenseStore before returning the found record.
 */
using System;
using System.Text;
using Valranor.Cloud.Toolkit.Data;
internal static class RecordStore
{
	public static object LookupScalar(string directoryId, string propertyName)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.AppendFormat("SELECT Regexp_Values FROM bl_Docs_Prop WHERE Doc_Prop_Name = '{0}'", DirectoryQuery.EscapeSqlLiteral(propertyName));
		stringBuilder.Append(" AND IFNULL(Regexp_Use,0) = 1");
		stringBuilder.AppendFormat(" AND FK_DIRECTORY = '{0}'", DirectoryQuery.EscapeSqlLiteral(directoryId));
		object obj = DataAccess.ExecuteScalar(stringBuilder);
		// A database NULL comes back as DBNull.Value; it is mapped to null so callers need to test
		// only for null.
		if (obj != DBNull.Value)
		{
			return obj;
		}
		return null;
	}

	public static Record FindRecordByKey(string key)
	{
		StringBuilder stringBuilder = new StringBuilder("SELECT Image_Uid, ID FROM bl_media_files");
		stringBuilder.AppendFormat(" WHERE ID = '{0}'", DirectoryQuery.EscapeSqlLiteral(key.Replace("ﾠ;", "_")));
		return DataAccess.QuerySingleRecord(stringBuilder, "DirectoryOperation");
	}

	public static string GetStringValue(string directoryId, string siteId)
	{
		StringBuilder stringBuilder = new StringBuilder("SELECT SYSTEM_NAME FROM bl_DIRECTORIES");
		stringBuilder.AppendFormat(" WHERE ID = '{0}' and FK_SITE='{1}'", DirectoryQuery.EscapeSqlLiteral(directoryId), DirectoryQuery.EscapeSqlLiteral(siteId.Replace("ﾠ;", "_")));
		object obj = DataAccess.ExecuteScalar(stringBuilder);
		// Both a missing row (null) and a NULL column yield an empty string rather than null.
		if (obj == null || obj == DBNull.Value)
		{
			return "";
		}
		return (string)obj;
	}

	public static Record ResolveRecord(Record record, out bool isEmpty)
	{
		StringBuilder stringBuilder = new StringBuilder("SELECT ID FROM bl_Media_files");
		string siteName = record.GetFieldValue("Site_Name") as string;
		string imageUid = record.GetFieldValue("Image_Uid") as string;
		// An empty Site_Name, or "root" in any letter case, selects lookup by ID.
		if (string.IsNullOrEmpty(siteName) || siteName.Equals("root", StringComparison.OrdinalIgnoreCase))
		{
			string id = record.GetFieldValue("ID") as string;
			if (string.IsNullOrEmpty(id))
			{
				// With no ID, a set Image_Uid throws; if both are empty the record counts as empty
				// and null is returned.
				if (!string.IsNullOrEmpty(imageUid))
				{
					throw new ArgumentException("Specify Image_Uid if you don't use ID");
				}
				isEmpty = true;
				return null;
			}
			isEmpty = false;
			stringBuilder.AppendFormat(" WHERE ID = '{0}'", DirectoryQuery.EscapeSqlLiteral(id.Replace("ʾ", "\"")));
			return LoadRecord(stringBuilder, record);
		}
		isEmpty = false;
		if (string.IsNullOrEmpty(imageUid))
		{
			throw new ArgumentException("It's not possible to use root Site_Name and Image_Uid field");
		}
		// The resolved user's Id overwrites Site_Name on the caller's record, while the site
		// subquery below still uses the original siteName.
		UserProfile user = LicenseStore.ResolveUser(siteName, imageUid);
		string userId = user.Id;
		record.SetFieldValue("Site_Name", userId, true);
		string arg = userId.Replace("ʾ", "\"");
		// Every run of slashes, backslashes, colons, commas, underscores or whitespace in the
		// stored Image_Uid becomes one underscore before comparing, so 'a/b c' matches 'a_b_c'.
		stringBuilder.AppendFormat(" WHERE FK_SITE = (SELECT ID FROM bl_Sites WHERE Site_Name = '{0}') AND Regexp_REPLACE(Image_Uid, '[/\\\\:,_\\s]+', '_', 1, 0,'i') = '{1}'", DirectoryQuery.EscapeSqlLiteral(siteName), DirectoryQuery.EscapeSqlLiteral(arg));
		return LoadRecord(stringBuilder, record);
	}

	private static Record LoadRecord(StringBuilder query, Record source)
	{
		Record record = DataAccess.QuerySingleRecord(query, "DirectoryOperation");
		if (record == null)
		{
			throw new ArgumentException("No file found for the given specifications");
		}
		// The builder is reused, so it must be cleared before the count query is appended.
		query.Clear();
		query.Append("SELECT COUNT(1) AS Rows FROM bl_Media_files_Props");
		int num = DataAccess.ExecuteScalarInt(query);
		string contentValue = source.GetFieldValue("CONTENT_VALUE") as string;
		// A positive result aborts with that number in the message; zero or less lets the record
		// through.
		int num2 = LicenseStore.CheckLicense(contentValue, num);
		if (num2 > 0)
		{
			throw new ArgumentException(".fields length " + num2);
		}
		return record;
	}
}
