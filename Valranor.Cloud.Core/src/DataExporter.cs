/// <summary>
/// Exports query results and stored files as byte arrays or as zip archives written to a stream.
/// Entity data is loaded through LoadTable, which fills a QueryBuilderState, runs it with
/// SqlQueryBuilder.LoadDataSheet and copies the sheet into a DataTable via ToDataTable.
/// WriteTableCsv then turns each non-empty table into a CSV entry inside a zip. Several exports
/// reuse one Filter object and rename its single condition's field between loads, so the order of
/// LoadTable calls decides which field each table is matched on. File exports walk folders under a
/// per-entity base path and add their top-level files to a zip, joining entry paths with the
/// platform directory separator.
/// </summary>
internal static class DataExporter
{
	/// <summary>
	/// Sixteen extra entity names, set in the static constructor. ExportRelatedZip queries each one
	/// with its shared filter and adds only those that return rows.
	/// </summary>
	private static readonly string[] RelatedEntityNames;

	/// <summary>
	/// Platform directory separator as a string, set once in the static constructor and placed
	/// between folder and file name in zip entry paths.
	/// </summary>
	private static readonly string DirectorySeparator;

	/// <summary>
	/// Runs the caller's query state once, turns the sheet into a table named after its FROM clause
	/// and returns the CSV bytes with a header row.
	/// </summary>
	public static byte[] ExportCsv(QueryBuilderState state)
	{
		Valranor.Cloud.Toolkit.Data.DataSheet sheet = SqlQueryBuilder.LoadDataSheet(state);
		System.Data.DataTable table = ToDataTable(state.FromClause, sheet);
		System.IO.MemoryStream stream = CreateMemoryStream();
		try
		{
			Valranor.Cloud.IO.Csv.CsvWriter writer = CreateCsvWriter(stream);
			try
			{
				WriteCsv(writer, table, true);
			}
			finally
			{
				if (writer != null)
				{
					DisposeResource(writer);
				}
			}
			// The writer is disposed in the inner finally before the bytes are copied, so anything
			// it emits while disposing is included.
			return ToByteArray(stream);
		}
		finally
		{
			if (stream != null)
			{
				DisposeResource(stream);
			}
		}
	}

	/// <summary>
	/// Builds one zip for a single record: CSV entries for the fixed tables, then any related
	/// entities that have rows, then one nested zip of stored files for each of the two file
	/// tables.
	/// </summary>
	public static byte[] ExportRelatedZip(string recordId)
	{
		// Equality condition on the record id. It is the filter's only condition, which is why
		// later steps can rename it through index 0.
		Valranor.Cloud.Toolkit.Query.Condition idCondition = CreateCondition(Module.ds<string>(1154384606u), Valranor.Cloud.Toolkit.Query.ConditionOperator.Equal, new object[1] { recordId });
		Valranor.Cloud.Toolkit.Query.Filter filter;
		System.Data.DataTable firstTable;
		System.Data.DataTable secondTable;
		System.Data.DataTable thirdTable;
		System.Data.DataTable fourthTable;
		System.Data.DataTable fifthTable;
		System.Data.DataTable sixthTable;
		System.Data.DataTable seventhTable;
		System.Data.DataTable eighthTable;
		System.Data.DataTable firstFileTable;
		System.Data.DataTable secondFileTable;
		System.IO.MemoryStream stream;
		Valranor.Cloud.IO.Zip.ZipStreamWriter archive;
		System.Data.DataTable relatedTable;
		Valranor.Cloud.Toolkit.Query.Filter newFilter = CreateFilter();
		SetConditions(newFilter, new Valranor.Cloud.Toolkit.Query.Condition[1] { idCondition });
		filter = newFilter;
		firstTable = LoadTable(Module.dr<string>(4042690376u), filter);
		// Renaming mutates the filter shared by every later LoadTable call. The first table is
		// matched on the first field and the second table on this one. Every table loaded after
		// the next rename, including those in the related-entity loop, is matched on the third
		// field.
		SetFieldName(GetConditions(filter)[0], Module.ds<string>(468521244u));
		secondTable = LoadTable(Module.dn<string>(4162728682u), filter);
		SetFieldName(GetConditions(filter)[0], Module.ds<string>(607723176u));
		thirdTable = LoadTable(Module.dp<string>(671720669u), filter);
		fourthTable = LoadTable(Module.dp<string>(2176907913u), filter);
		fifthTable = LoadTable(Module.dq<string>(876834636u), filter);
		sixthTable = LoadTable(Module.dq<string>(776272532u), filter);
		seventhTable = LoadTable(Module.dp<string>(1247683170u), filter);
		eighthTable = LoadTable(Module.ds<string>(3672023673u), filter);
		firstFileTable = LoadTable(Module.ds<string>(326104156u), filter);
		secondFileTable = LoadTable(Module.dp<string>(2425554895u), filter);
		stream = CreateMemoryStream();
		byte[] result;
		try
		{
			archive = CreateZipWriter(stream);
			try
			{
				// Null tables and tables without rows produce no entry, so the archive only holds
				// files for data that exists.
				WriteTableCsv(firstTable, Module.dn<string>(2098372898u), archive);
				WriteTableCsv(secondTable, Module.dr<string>(1089624992u), archive);
				WriteTableCsv(thirdTable, Module.dp<string>(671720669u), archive);
				WriteTableCsv(fourthTable, Module.ds<string>(1631879943u), archive);
				WriteTableCsv(fifthTable, Module.ds<string>(1436254041u), archive);
				WriteTableCsv(sixthTable, Module.dr<string>(3704073521u), archive);
				WriteTableCsv(seventhTable, Module.dr<string>(3877760860u), archive);
				WriteTableCsv(eighthTable, Module.dn<string>(3197514407u), archive);
				WriteTableCsv(firstFileTable, Module.ds<string>(326104156u), archive);
				WriteTableCsv(secondFileTable, Module.dq<string>(2560517204u), archive);
				string[] entityNames = RelatedEntityNames;
				// Each related entity is queried with the filter as last renamed. The test below
				// is the same empty check WriteTableCsv makes.
				foreach (string entityName in entityNames)
				{
					relatedTable = LoadTable(entityName, filter);
					if (relatedTable != null && GetCount(GetRows(relatedTable)) > 0)
					{
						WriteTableCsv(relatedTable, entityName, archive);
					}
				}
				// File archives come after every CSV entry. Each is written as a single nested zip
				// entry rather than as loose files.
				WriteFileArchive(archive, firstFileTable, Module.dn<string>(1830518430u));
				WriteFileArchive(archive, secondFileTable, Module.dp<string>(2425554895u));
			}
			finally
			{
				if (archive != null)
				{
					DisposeResource(archive);
				}
			}
			// Bytes are copied only after the archive has been disposed in the finally above, so
			// the copied bytes hold the completed archive.
			result = ToByteArray(stream);
		}
		finally
		{
			if (stream != null)
			{
				DisposeResource(stream);
			}
		}
		return result;
	}

	/// <summary>
	/// Packs the stored files of every row in table into an inner zip and writes that zip as one
	/// entry of archive. A null or empty table adds nothing. Each row names its folder through the
	/// column formed from entityName plus a fixed suffix.
	/// </summary>
	private static void WriteFileArchive(Valranor.Cloud.IO.Zip.ZipStreamWriter archive, System.Data.DataTable table, string entityName)
	{
		if (table != null && GetCount(GetRows(table)) > 0)
		{
			string basePath = FileFieldBinder.WithBasePathSeparator(entityName);
			System.IO.MemoryStream stream = CreateMemoryStream();
			try
			{
				Valranor.Cloud.IO.Zip.ZipStreamWriter innerArchive = CreateZipWriter(stream);
				try
				{
					System.Collections.IEnumerator enumerator = GetEnumerator(GetRows(table));
					try
					{
						while (AdvanceEnumerator(enumerator))
						{
							System.Data.DataRow row = (System.Data.DataRow)GetCurrent(enumerator);
							string folderName = GetRowValue(row, ConcatStrings(entityName, Module.dq<string>(536800687u))) as string;
							string directory = ConcatStrings(basePath, folderName);
							// Rows whose folder does not exist are skipped without error. Only
							// files directly inside the folder are added, not subfolders.
							if (DirectoryExists(directory))
							{
								string[] files = GetFiles(directory);
								foreach (string file in files)
								{
									string fileName = GetFileName(file);
									// For example, folder A12 and file scan.pdf give the entry
									// A12\scan.pdf on Windows and A12/scan.pdf on Unix.
									string entryPath = BuildEntryPath(folderName, DirectorySeparator, fileName);
									System.IO.Stream fileStream = OpenFileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read);
									try
									{
										WriteEntry(innerArchive, entryPath, fileStream);
									}
									finally
									{
										if (fileStream != null)
										{
											DisposeResource(fileStream);
										}
									}
								}
							}
						}
					}
					finally
					{
						// A non-generic enumerator may or may not be disposable, so it is disposed
						// only when it implements IDisposable.
						System.IDisposable disposable = enumerator as System.IDisposable;
						if (disposable != null)
						{
							DisposeResource(disposable);
						}
					}
				}
				finally
				{
					if (innerArchive != null)
					{
						DisposeResource(innerArchive);
					}
				}
				// The inner archive was disposed in the finally above, before its stream is copied
				// into the outer entry, so the entry holds a finished inner zip.
				WriteEntry(archive, ConcatStrings(entityName, Module.ds<string>(3515744301u)), stream);
			}
			finally
			{
				if (stream != null)
				{
					DisposeResource(stream);
				}
			}
		}
	}

	/// <summary>
	/// Writes a zip of CSV entries for a set of records directly to output. The archive writer is
	/// disposed, but output itself is never disposed here.
	/// </summary>
	public static void WriteFilteredZip(object[] recordIds, object[] relatedIds, System.IO.Stream output)
	{
		// In condition matching any id in recordIds. As in ExportRelatedZip, its field is renamed
		// in place before the second load.
		Valranor.Cloud.Toolkit.Query.Condition idCondition = CreateCondition(Module.ds<string>(2268000062u), Valranor.Cloud.Toolkit.Query.ConditionOperator.In, recordIds);
		Valranor.Cloud.Toolkit.Query.Filter idFilter;
		System.Data.DataTable firstTable;
		System.Data.DataTable secondTable;
		Valranor.Cloud.Toolkit.Query.Condition relatedCondition;
		Valranor.Cloud.Toolkit.Query.Filter relatedFilter;
		System.Data.DataTable relatedTable;
		Valranor.Cloud.Toolkit.Query.Condition firstLinkCondition;
		Valranor.Cloud.Toolkit.Query.Condition secondLinkCondition;
		Valranor.Cloud.Toolkit.Query.Filter linkFilter;
		System.Data.DataTable linkTable;
		System.Data.DataTable referencedTable;
		System.Data.DataTable secondReferencedTable;
		System.Data.DataRow[] selectedRows;
		object[] referencedIds;
		int index;
		Valranor.Cloud.Toolkit.Query.Condition referencedCondition;
		Valranor.Cloud.Toolkit.Query.Filter referencedFilter;
		Valranor.Cloud.Toolkit.Query.Filter newReferencedFilter;
		Valranor.Cloud.IO.Zip.ZipStreamWriter archive;
		Valranor.Cloud.Toolkit.Query.Filter newIdFilter = CreateFilter();
		SetConditions(newIdFilter, new Valranor.Cloud.Toolkit.Query.Condition[1] { idCondition });
		idFilter = newIdFilter;
		firstTable = LoadTable(Module.dn<string>(3691149685u), idFilter);
		SetFieldName(GetConditions(idFilter)[0], Module.dp<string>(404778828u));
		secondTable = LoadTable(Module.dp<string>(2176907913u), idFilter);
		// A separate filter keyed on relatedIds, so renaming the id condition does not affect it.
		relatedCondition = CreateCondition(Module.dp<string>(332263373u), Valranor.Cloud.Toolkit.Query.ConditionOperator.In, relatedIds);
		Valranor.Cloud.Toolkit.Query.Filter newRelatedFilter = CreateFilter();
		SetConditions(newRelatedFilter, new Valranor.Cloud.Toolkit.Query.Condition[1] { relatedCondition });
		relatedFilter = newRelatedFilter;
		relatedTable = LoadTable(Module.dq<string>(776272532u), relatedFilter);
		firstLinkCondition = CreateCondition(Module.ds<string>(1446400339u), Valranor.Cloud.Toolkit.Query.ConditionOperator.In, recordIds);
		secondLinkCondition = CreateCondition(Module.dq<string>(1986988598u), Valranor.Cloud.Toolkit.Query.ConditionOperator.In, recordIds);
		Valranor.Cloud.Toolkit.Query.Filter newLinkFilter = CreateFilter();
		// The two conditions are joined with Or, so a link row is kept when either of its two
		// fields holds one of the record ids.
		SetConditions(newLinkFilter, new Valranor.Cloud.Toolkit.Query.Condition[2] { firstLinkCondition, secondLinkCondition });
		SetFilterOperator(newLinkFilter, Valranor.Cloud.Toolkit.Query.FilterOperator.Or);
		linkFilter = newLinkFilter;
		linkTable = LoadTable(Module.dp<string>(258584343u), linkFilter);
		referencedTable = null;
		secondReferencedTable = null;
		// The referenced tables are loaded only when the expression selects rows from the second
		// table. Otherwise both stay null and WriteTableCsv skips them.
		selectedRows = SelectRows(secondTable, Module.dq<string>(24162942u));
		if (selectedRows.Length > 0)
		{
			// The id array has one slot per selected row. Slots whose checked column is DBNull
			// stay null.
			referencedIds = new object[selectedRows.Length];
			for (index = 0; index < selectedRows.Length; index++)
			{
				if (!AreEqual(System.DBNull.Value, GetRowValue(selectedRows[index], Module.dp<string>(347010567u))))
				{
					referencedIds[index] = ToText(GetRowValue(selectedRows[index], Module.dr<string>(905983129u)));
				}
			}
			referencedCondition = CreateCondition(Module.dp<string>(3250164378u), Valranor.Cloud.Toolkit.Query.ConditionOperator.In, referencedIds);
			newReferencedFilter = CreateFilter();
			SetConditions(newReferencedFilter, new Valranor.Cloud.Toolkit.Query.Condition[1] { referencedCondition });
			referencedFilter = newReferencedFilter;
			referencedTable = LoadTable(Module.dr<string>(3877760860u), referencedFilter);
			// The field is renamed after the first referenced load, so the second referenced table
			// is matched on a different field with the same ids.
			SetFieldName(GetConditions(referencedFilter)[0], Module.ds<string>(1198435369u));
			secondReferencedTable = LoadTable(Module.dq<string>(1561755756u), referencedFilter);
		}
		// Every query finishes before the archive is opened, so a failing query writes nothing to
		// output.
		archive = CreateZipWriter(output);
		try
		{
			WriteTableCsv(firstTable, Module.dr<string>(1162896763u), archive);
			WriteTableCsv(secondTable, Module.dq<string>(1707845510u), archive);
			WriteTableCsv(relatedTable, Module.dp<string>(2878164623u), archive);
			WriteTableCsv(linkTable, Module.ds<string>(1436254041u), archive);
			WriteTableCsv(referencedTable, Module.dp<string>(1247683170u), archive);
			WriteTableCsv(secondReferencedTable, Module.ds<string>(3672023673u), archive);
		}
		finally
		{
			if (archive != null)
			{
				DisposeResource(archive);
			}
		}
	}

	/// <summary>
	/// Runs a SQL text query for entity records, takes the first field of each record as a folder
	/// name under the entity's base path and zips the files found there.
	/// </summary>
	public static byte[] ZipRecordFiles(string entityName, Valranor.Cloud.Toolkit.Query.Filter filter)
	{
		System.Text.StringBuilder query = CreateStringBuilder();
		System.Text.StringBuilder target = query;
		object formatArgument = entityName;
		// The format string receives entityName as its {0} argument.
		AppendFormatted(target, Module.dn<string>(4139765288u), formatArgument);
		if (filter != null)
		{
			// The filter clause is appended only when a filter is given and BuildFilterClause
			// returns non-null. A null filter runs the query without that clause.
			System.Text.StringBuilder filterClause = SqlQueryBuilder.BuildFilterClause(SqlQueryBuilder.QuoteIdentifierWithDot(entityName), filter, new System.Collections.Generic.Dictionary<string, string>());
			if (filterClause != null)
			{
				AppendFormatted(query, Module.dr<string>(3560249754u), filterClause);
			}
		}
		AppendText(query, Module.dq<string>(4045402355u));
		Valranor.Cloud.Toolkit.Data.Record[] records = DataAccess.QueryRecords(query, entityName);
		string basePath = FileFieldBinder.WithBasePathSeparator(entityName);
		System.IO.MemoryStream stream = CreateMemoryStream();
		try
		{
			Valranor.Cloud.IO.Zip.ZipStreamWriter archive = CreateZipWriter(stream);
			try
			{
				for (int index = 0; index < records.Length; index++)
				{
					// Only the first field is read, so the query's first selected column must hold
					// the folder name. A non-string value becomes null through the as cast.
					string folderName = GetFieldValue(GetFields(records[index])[0]) as string;
					string directory = ConcatStrings(basePath, folderName);
					// Records whose folder is missing add nothing. The loop moves on to the next
					// record.
					if (!DirectoryExists(directory))
					{
						continue;
					}
					string[] files = GetFiles(directory);
					foreach (string file in files)
					{
						string fileName = GetFileName(file);
						string entryPath = BuildEntryPath(folderName, DirectorySeparator, fileName);
						System.IO.Stream fileStream = OpenFileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read);
						try
						{
							WriteEntry(archive, entryPath, fileStream);
						}
						finally
						{
							if (fileStream != null)
							{
								DisposeResource(fileStream);
							}
						}
					}
				}
			}
			finally
			{
				if (archive != null)
				{
					DisposeResource(archive);
				}
			}
			return ToByteArray(stream);
		}
		finally
		{
			if (stream != null)
			{
				DisposeResource(stream);
			}
		}
	}

	/// <summary>
	/// Zips the files directly inside directory, using bare file names as entry names. When the
	/// directory does not exist no zip writer is created, so the result is a zero-length array, not
	/// an empty archive.
	/// </summary>
	public static byte[] ZipDirectory(string directory)
	{
		System.IO.MemoryStream stream = CreateMemoryStream();
		try
		{
			if (DirectoryExists(directory))
			{
				Valranor.Cloud.IO.Zip.ZipStreamWriter archive = CreateZipWriter(stream);
				try
				{
					string[] files = GetFiles(directory);
					foreach (string file in files)
					{
						string fileName = GetFileName(file);
						System.IO.Stream fileStream = OpenFileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read);
						try
						{
							// Entry names carry no folder part, so every entry sits at the root of
							// the archive.
							WriteEntry(archive, fileName, fileStream);
						}
						finally
						{
							if (fileStream != null)
							{
								DisposeResource(fileStream);
							}
						}
					}
				}
				finally
				{
					if (archive != null)
					{
						DisposeResource(archive);
					}
				}
			}
			return ToByteArray(stream);
		}
		finally
		{
			if (stream != null)
			{
				DisposeResource(stream);
			}
		}
	}

	/// <summary>
	/// Builds a distinct, ordered query over one entity with the given filter and returns its rows
	/// as a DataTable named after the entity. SqlBuilder holds the name in double quotes, so Orders
	/// becomes "Orders". The WHERE clause text is the name plus a fixed suffix.
	/// </summary>
	private static System.Data.DataTable LoadTable(string entityName, Valranor.Cloud.Toolkit.Query.Filter filter)
	{
		QueryBuilderState builderState = new QueryBuilderState
		{
			IsDistinct = true,
			FromClause = entityName,
			Filter = filter,
			OrderClause = Module.dq<string>(4192374513u),
			SelectClause = SqlQueryBuilder.LookupFieldKey(entityName),
			SqlBuilder = AppendTrailingChar(AppendText(AppendChar(CreateStringBuilder(), '"'), entityName), '"'),
			WhereClause = ConcatStrings(entityName, Module.dn<string>(4141804192u))
		};
		QueryBuilderState state = builderState;
		Valranor.Cloud.Toolkit.Data.DataSheet sheet = SqlQueryBuilder.LoadDataSheet(state);
		return ToDataTable(entityName, sheet);
	}

	/// <summary>
	/// Adds table as a CSV entry with a header row. Null or empty tables add nothing.
	/// </summary>
	private static void WriteTableCsv(System.Data.DataTable table, string entryName, Valranor.Cloud.IO.Zip.ZipStreamWriter archive)
	{
		if (table != null && GetCount(GetRows(table)) > 0)
		{
			System.IO.MemoryStream stream = CreateMemoryStream();
			try
			{
				Valranor.Cloud.IO.Csv.CsvWriter writer = CreateCsvWriter(stream);
				WriteCsv(writer, table, true);
				try
				{
					// If disposing the writer throws, the stream is disposed before rethrowing,
					// and the outer catch disposes it again. Disposing a MemoryStream twice is
					// harmless.
					DisposeCsvWriter(writer);
				}
				catch
				{
					DisposeStream(stream);
					throw;
				}
				// The writer is disposed first, so all CSV output is in the stream when it is
				// copied. The entry name is the given name plus a fixed suffix.
				WriteEntry(archive, ConcatStrings(entryName, Module.dn<string>(3737378844u)), stream);
			}
			catch
			{
				DisposeStream(stream);
				throw;
			}
		}
	}

	/// <summary>
	/// Copies a sheet into a new DataTable. The first schema entry supplies the column names, and
	/// each data row's strings are set by position.
	/// </summary>
	private static System.Data.DataTable ToDataTable(string tableName, Valranor.Cloud.Toolkit.Data.DataSheet sheet)
	{
		string[][] schema = GetSchema(sheet);
		string[] columnNames = schema[0];
		System.Data.DataTable table = CreateDataTable(tableName);
		try
		{
			for (int columnIndex = 0; columnIndex < columnNames.Length; columnIndex++)
			{
				// Columns are added by name only, so they keep DataColumn's default string type
				// and every value stays text.
				AddColumn(GetColumns(table), columnNames[columnIndex]);
			}
			foreach (string[] values in GetDataRows(sheet))
			{
				System.Data.DataRow row = CreateRow(table);
				for (int valueIndex = 0; valueIndex < values.Length; valueIndex++)
				{
					// A row with more values than columns throws from the index setter. A row with
					// fewer values leaves the remaining columns at DBNull.
					SetRowValue(row, valueIndex, values[valueIndex]);
				}
				AddRow(GetRows(table), row);
			}
			return table;
		}
		catch
		{
			// On any failure the partly built table is disposed and the exception rethrown, so
			// callers never receive a half-filled table.
			DisposeTable(table);
			throw;
		}
	}

	/// <summary>
	/// Builds a condition from a field, an operator and values. Because values is params, callers
	/// can pass single values or a whole id array.
	/// </summary>
	private static Valranor.Cloud.Toolkit.Query.Condition CreateCondition(string fieldName, Valranor.Cloud.Toolkit.Query.ConditionOperator conditionOperator, params object[] values)
	{
		Valranor.Cloud.Toolkit.Query.Condition condition = CreateEmptyCondition();
		SetFieldName(condition, fieldName);
		SetConditionOperator(condition, conditionOperator);
		SetConditionValues(condition, values);
		return condition;
	}

	static DataExporter()
	{
		// Related-entity names, walked in this order by ExportRelatedZip.
		RelatedEntityNames = new string[16]
		{
			Module.dq<string>(3932245033u), Module.dq<string>(1926538939u), Module.dr<string>(4257283721u), Module.dq<string>(758703311u), Module.dp<string>(455173492u), Module.dr<string>(2750452293u), Module.dr<string>(3631998451u), Module.dq<string>(1140173311u), Module.dr<string>(3960987155u), Module.dn<string>(1301833319u),
			Module.dp<string>(3525921658u), Module.ds<string>(1924264592u), Module.dp<string>(1704340157u), Module.dn<string>(2464577718u), Module.dr<string>(546586898u), Module.ds<string>(2713198512u)
		};
		char separator = System.IO.Path.DirectorySeparatorChar;
		DirectorySeparator = separator.ToString();
	}

	internal static System.IO.MemoryStream CreateMemoryStream()
	{
		return new System.IO.MemoryStream();
	}

	internal static Valranor.Cloud.IO.Csv.CsvWriter CreateCsvWriter(System.IO.Stream stream)
	{
		return new Valranor.Cloud.IO.Csv.CsvWriter(stream);
	}

	internal static void WriteCsv(Valranor.Cloud.IO.Csv.CsvWriter writer, System.Data.DataTable table, bool includeHeader)
	{
		writer.Write(table, includeHeader);
	}

	internal static void DisposeResource(System.IDisposable resource)
	{
		resource.Dispose();
	}

	internal static byte[] ToByteArray(System.IO.MemoryStream stream)
	{
		// MemoryStream.ToArray copies the whole contents regardless of the current position.
		return stream.ToArray();
	}

	internal static Valranor.Cloud.Toolkit.Query.Filter CreateFilter()
	{
		return new Valranor.Cloud.Toolkit.Query.Filter();
	}

	internal static void SetConditions(Valranor.Cloud.Toolkit.Query.Filter filter, Valranor.Cloud.Toolkit.Query.Condition[] conditions)
	{
		filter.Conditions = conditions;
	}

	internal static Valranor.Cloud.Toolkit.Query.Condition[] GetConditions(Valranor.Cloud.Toolkit.Query.Filter filter)
	{
		return filter.Conditions;
	}

	internal static void SetFieldName(Valranor.Cloud.Toolkit.Query.Condition condition, string fieldName)
	{
		condition.FieldName = fieldName;
	}

	internal static Valranor.Cloud.IO.Zip.ZipStreamWriter CreateZipWriter(System.IO.Stream stream)
	{
		return new Valranor.Cloud.IO.Zip.ZipStreamWriter(stream);
	}

	internal static System.Data.DataRowCollection GetRows(System.Data.DataTable table)
	{
		return table.Rows;
	}

	/// <summary>
	/// Takes the common base of DataRowCollection and DataColumnCollection, so one helper counts
	/// either.
	/// </summary>
	internal static int GetCount(System.Data.InternalDataCollectionBase collection)
	{
		return collection.Count;
	}

	internal static System.Collections.IEnumerator GetEnumerator(System.Data.InternalDataCollectionBase collection)
	{
		return collection.GetEnumerator();
	}

	internal static object GetCurrent(System.Collections.IEnumerator enumerator)
	{
		return enumerator.Current;
	}

	/// <summary>
	/// C# string concatenation treats a null operand as empty.
	/// </summary>
	internal static string ConcatStrings(string first, string second)
	{
		return first + second;
	}

	internal static object GetRowValue(System.Data.DataRow row, string columnName)
	{
		return row[columnName];
	}

	internal static bool DirectoryExists(string path)
	{
		return System.IO.Directory.Exists(path);
	}

	internal static string[] GetFiles(string path)
	{
		return System.IO.Directory.GetFiles(path);
	}

	internal static string GetFileName(string path)
	{
		return System.IO.Path.GetFileName(path);
	}

	internal static string BuildEntryPath(string folder, string separator, string fileName)
	{
		return folder + separator + fileName;
	}

	/// <summary>
	/// Opens an existing file read-only. FileMode.Open throws if the file is no longer there.
	/// </summary>
	internal static System.IO.FileStream OpenFileStream(string path, System.IO.FileMode mode, System.IO.FileAccess access)
	{
		return new System.IO.FileStream(path, mode, access);
	}

	internal static void WriteEntry(Valranor.Cloud.IO.Zip.ZipStreamWriter archive, string entryName, System.IO.Stream content)
	{
		archive.Write(entryName, content);
	}

	internal static bool AdvanceEnumerator(System.Collections.IEnumerator enumerator)
	{
		return enumerator.MoveNext();
	}

	internal static void SetFilterOperator(Valranor.Cloud.Toolkit.Query.Filter filter, Valranor.Cloud.Toolkit.Query.FilterOperator filterOperator)
	{
		filter.Operator = filterOperator;
	}

	/// <summary>
	/// The expression uses DataTable.Select filter syntax. No match gives a zero-length array, not
	/// null.
	/// </summary>
	internal static System.Data.DataRow[] SelectRows(System.Data.DataTable table, string expression)
	{
		return table.Select(expression);
	}

	/// <summary>
	/// Calls Equals on the first argument, so that argument must not be null. The only caller
	/// passes DBNull.Value there.
	/// </summary>
	internal static bool AreEqual(object first, object second)
	{
		return first.Equals(second);
	}

	internal static string ToText(object value)
	{
		return System.Convert.ToString(value);
	}

	internal static System.Text.StringBuilder CreateStringBuilder()
	{
		return new System.Text.StringBuilder();
	}

	internal static System.Text.StringBuilder AppendFormatted(System.Text.StringBuilder builder, string format, object argument)
	{
		return builder.AppendFormat(format, argument);
	}

	internal static System.Text.StringBuilder AppendText(System.Text.StringBuilder builder, string text)
	{
		return builder.Append(text);
	}

	internal static Valranor.Cloud.Toolkit.Data.Field[] GetFields(Valranor.Cloud.Toolkit.Data.Record record)
	{
		return record.Fields;
	}

	internal static object GetFieldValue(Valranor.Cloud.Toolkit.Data.Field field)
	{
		return field.Value;
	}

	internal static System.Text.StringBuilder AppendChar(System.Text.StringBuilder builder, char value)
	{
		return builder.Append(value);
	}

	/// <summary>
	/// Makes the same Append call as AppendChar. LoadTable uses it for the closing quote.
	/// </summary>
	internal static System.Text.StringBuilder AppendTrailingChar(System.Text.StringBuilder builder, char value)
	{
		return builder.Append(value);
	}

	internal static void DisposeCsvWriter(Valranor.Cloud.IO.Csv.CsvWriter writer)
	{
		writer.Dispose();
	}

	internal static void DisposeStream(System.IO.Stream stream)
	{
		stream.Dispose();
	}

	internal static string[][] GetSchema(Valranor.Cloud.Toolkit.Data.DataSheet sheet)
	{
		return sheet.Schema;
	}

	internal static System.Data.DataTable CreateDataTable(string tableName)
	{
		return new System.Data.DataTable(tableName);
	}

	internal static System.Data.DataColumnCollection GetColumns(System.Data.DataTable table)
	{
		return table.Columns;
	}

	internal static System.Data.DataColumn AddColumn(System.Data.DataColumnCollection columns, string columnName)
	{
		return columns.Add(columnName);
	}

	internal static string[][] GetDataRows(Valranor.Cloud.Toolkit.Data.DataSheet sheet)
	{
		return sheet.Data;
	}

	internal static System.Data.DataRow CreateRow(System.Data.DataTable table)
	{
		return table.NewRow();
	}

	internal static void SetRowValue(System.Data.DataRow row, int columnIndex, object value)
	{
		row[columnIndex] = value;
	}

	internal static void AddRow(System.Data.DataRowCollection rows, System.Data.DataRow row)
	{
		rows.Add(row);
	}

	/// <summary>
	/// DataTable derives from MarshalByValueComponent, so this accepts the tables built in
	/// ToDataTable.
	/// </summary>
	internal static void DisposeTable(System.ComponentModel.MarshalByValueComponent component)
	{
		component.Dispose();
	}

	internal static Valranor.Cloud.Toolkit.Query.Condition CreateEmptyCondition()
	{
		return new Valranor.Cloud.Toolkit.Query.Condition();
	}

	internal static void SetConditionOperator(Valranor.Cloud.Toolkit.Query.Condition condition, Valranor.Cloud.Toolkit.Query.ConditionOperator conditionOperator)
	{
		condition.Operator = conditionOperator;
	}

	internal static void SetConditionValues(Valranor.Cloud.Toolkit.Query.Condition condition, object[] values)
	{
		condition.Values = values;
	}
}
