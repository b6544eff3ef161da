/// <summary>
/// Query text, cache keys and messages of RecordQueries. The model table holds one row per
/// entity (ModelName) with its data source for each kind of access (a column per kind:
/// GLOBAL applies the model's filters, DIRECT reads the rows as they are, DISABLED refuses);
/// the filter table holds the filter expressions of each model and kind.
/// </summary>
// ReSharper disable once CheckNamespace
internal static class Res
{
	public const string vQueryStart = "SELECT ";
	public const string vRecordQueryEnd = ";";
	public const string vFilterClauseStart = " WHERE ";
	public const string vRowFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'";

	public const string vValueMatchQuery = "SELECT COUNT(1) > 0 FROM System_Attribute";
	public const string vValueMatchCondition = " WHERE Name = '{0}' AND Pattern LIKE '{1}'";
	public const string vValueSearchToken = "*";
	public const string vValueSearchReplacement = "%";

	public const string vSuggestionQuery = "SELECT Name, Value FROM System_Suggestion";
	public const string vSuggestionCondition = " WHERE EntityName = '{0}'";
	public const string vSuggestionQueryEnd = " ORDER BY Name;";

	public const string vDatasourceQuery = "SELECT * FROM System_Model";
	public const string vDefaultSource = " WHERE FolderPath = ''";
	public const string vFolderSource = " WHERE 1 = 1";
	public const string vDatasourceCondition = " AND ModelName = '{0}'";
	public const string vDatasourceFolderCondition = " AND ModelName = '{0}' AND FolderPath = '{1}'";
	public const string vDatasourceRecordFormat = "System_Model";
	public const string vDatasourceFieldSuffix = "DataSource";
	public const string vDatasourceGlobal = "GLOBAL";
	public const string vDatasourceDisabled = "DISABLED";
	public const string vModelDatasource = "ReadDataSource";
	public const string vModelGlobal = "GLOBAL";
	public const string vModelDisabled = "DISABLED";
	public const string vModelDatasourceMissingMessage = "No data source is set for {0} of {1}.";
	public const string vModelDatasourceDisabledMessage = "The data source for {0} of {1} is disabled.";
	public const string vModelMasterDatasourceIsEmptyExceptionMessage = "No data source is set for ";
	public const string vForParameter = ".";
	public const string vRelatedQueryMissingMessage = "No filter can be built for {0} ({1}).";
	public const string vRelatedEntityFormat = "COUNT(1) FROM {0}";
	public const string vRelatedRecordStart = " ";
	public const string vRelatedQueryEnd = ";";
	public const string vJoinsFieldKey = "FTS-Joins";
	public const string vGlobalDataisolatorKey = "FTS-Joins";

	public const string vDatasourceFilterQuery = "SELECT Expression, Name FROM System_ModelFilter WHERE Kind = '{0}'";
	public const string vFilterSource = " AND FolderPath = ''";
	public const string vFilterCondition = " AND ModelName = '{0}' AND Kind = '{1}';";
	public const string vFilterFolderCondition = " AND ModelName = '{0}' AND Kind = '{1}' AND FolderPath = '{2}';";
	public const string vFilterRowFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'";
	public const string vFilterExpressionMissingMessage = "Filter {0} of {1} has no expression.";
	public const string vJoinsCacheSuffix = ":joins:";
	public const string vFilterCacheSuffix = ":filter:";
	public const string vMasterEntity = "ReadDataSource";

	public const string vNamesQuery = "SELECT {0} FROM System_Model";
	public const string vNamesCondition = " AND ModelName = '{0}' AND {1} IS NOT NULL;";
	public const string vNamesFolderSource = " WHERE 1 = 1";
	public const string vNamesFolderCondition = " AND ModelName = '{0}' AND {1} IS NOT NULL AND FolderPath = '{2}';";
	public const string vNamesCacheSuffix = ":names:";

	public const string vHighlightEntity = "HighlightNames";
	public const string vMasterModel = "System_Entity";
	public const string vMasterModelAlternate = "System_Attribute";
	public const string vMasterName = "Name";
	public const string vHighlightPrefixFormat = "{0}\\.";
	public const string vHighlightPatternPart1 = "(";
	public const string vHighlightPatternPart2 = "|\\[";
	public const string vHighlightPatternPart3 = "\\]|\"";
	public const string vHighlightPatternEnd = "\")";
	public const string vHighlightMarker = "~";

	public const string vAnyModel = "*";
	public const string vAllowedCacheSuffix = ":allowed:";
	public const string vAllowedQuery = "SELECT COUNT(1) > 0 FROM System_Model";
	public const string vAllowedCondition = " WHERE ModelName = '{0}'";
	public const string vAllowedSeparator = " AND";
	public const string vAllowedMatchCondition = " (OwnerName = '{1}' OR ModelName <> '{0}');";
	public const string vEnabledCacheSuffix = ":enabled";
	public const string vEnabledQuery = "SELECT IsEnabled FROM System_Owner";
	public const string vEnabledCondition = " WHERE Name = '{0}';";

	public const string vRelatedRowsQuery = "SELECT Name, Label FROM ";
	public const string vRelatedRowsCondition = " WHERE EntityName = '{0}'";
	public const string vRelatedRowsQueryEnd = " ORDER BY Name;";
	public const string vRelatedRowFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'";
	public const string vRelatedDisabled = "DISABLED";
	public const string vRelatedDirect = "DIRECT";
	public const string vRelatedDirectCondition = " WHERE EntityName = '{0}'";
	public const string vRelatedDirectQueryEnd = " ORDER BY Name;";
	public const string vRelatedDirectRowFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'";
	public const string vRelatedKeyField = "Name";
	public const string vRelatedValueField = "Label";

	public const string vCachedRowsSource = " FROM System_Model m";
	public const string vCachedRowsJoin = " INNER JOIN {0} r ON r.{1} = m.ModelName";
	public const string vCachedRowsPart1 = " WHERE m.FolderPath = ''";
	public const string vCachedRowsPart2 = " AND m.ReadDataSource <> 'DISABLED'";
	public const string vCachedRowsPart3 = " AND r.Name IS NOT NULL";
	public const string vCachedRowsFolderSource = " FROM System_Model m";
	public const string vCachedRowsFolderJoin = " INNER JOIN {0} r ON r.{1} = m.ModelName";
	public const string vCachedRowsFolderPart1 = " WHERE 1 = 1";
	public const string vCachedRowsFolderPart2 = " AND m.ReadDataSource <> 'DISABLED'";
	public const string vCachedRowsFolderPart3 = " AND r.Name IS NOT NULL";
	public const string vCachedRowsFolderPart4 = "";
	public const string vCachedRowsFolderCondition = " AND m.FolderPath = '{0}'";
	public const string vCachedRowsValueCondition = " AND r.{0} IS NOT NULL";
	public const string vValuePrefix = "r.";
	public const string vValueSuffix = "";
	public const string vCachedRowsEntityCondition = " AND m.ModelName = '{0}'";
	public const string vCachedRowsOrder = " ORDER BY {0}, {1};";

	public const string vAccessCacheSeparator = ":";
	public const string vAccessJoinsSeparator = ":";
	public const string vAccessFilterKey = "FTS-Filter";
	public const string vAccessQuery = "SELECT {0} FROM System_Model";
	public const string vAccessSource = " WHERE FolderPath = ''";
	public const string vAccessCondition = " AND ModelName = '{0}' AND '{1}' <> ''";
	public const string vAccessFolderCondition = " AND ModelName = '{0}' AND '{1}' <> '' AND FolderPath = '{2}'";
	public const string vAccessRecordFormat = "System_Model";
	public const string vAccessFilterCondition = " AND ModelName = '{0}' AND Name = '{1}'";
	public const string vAccessFilterFolderCondition = " AND ModelName = '{0}' AND Name = '{1}' AND FolderPath = '{2}'";
	public const string vAccessFilterQueryEnd = " ORDER BY Name;";
	public const string vAccessFilterMissingMessage = "Access filter {0} of {1} has no expression.";
	public const string vAccessKeySuffix = "Id";
	public const string vAccessCheckQuery = "SELECT ";
	public const string vAccessEntityFormat = "COUNT(1) FROM {0}";
	public const string vAccessRecordStart = " ";
	public const string vAccessCheckQueryEnd = ";";
}
