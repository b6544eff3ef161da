/*
 * Checks and adjusts records against relation rules kept in system tables, and handles the related
 * records when one is saved or deleted. Most public methods first read their rule rows through
 * GetRelations, which caches them per cache prefix and upper-cased entity name in NamedCache. Many
 * then pass the rows to RecordActionFilter, which keeps only rules whose field is present in the
 * submitted record. Failed checks throw ArgumentException or AccessViolationException to stop the
 * operation. ApplyFieldDefaults and FlagSensitiveFields change the record's fields in place. The
 * delete and clean-up paths recurse through related entities, and ExecuteSuppressed adds a
 * ThreadScope item while it runs nested actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Query;
using Valranor.Cloud.Core;

/// <summary>
/// RelationRules Class.
/// </summary>
internal static class RelationRules
{
	#region Constants
	/// <summary>SQL select of relations leaving an entity.</summary>
	private const string ToAllSql = "SELECT R.SystemName as RelationName, TE.SystemName AS RelatedEntity, TA.SystemName As RelatedAttribute FROM (((\"System_Relation\" R INNER JOIN \"System_Entity\" TE ON R.ToEntityId = TE.System_EntityId) INNER JOIN \"System_Entity\" FE ON R.FromEntityId = FE.System_EntityId) INNER JOIN \"System_Attribute\" TA ON R.ToAttributeId = TA.System_AttributeId) ";
	/// <summary>SQL filter of relations leaving an entity.</summary>
	private const string ToAllWhereSql = "WHERE (FE.SystemName = '{0}' AND R.\"FromDeleteType\" = '{1}' AND R.\"RelationType\" <> 'NToN'); ";
	/// <summary>SQL select of relations pointing to an entity.</summary>
	private const string ReverseSql = "SELECT R.SystemName AS RelationName, FE.SystemName AS RelatedEntity, FA.SystemName As RelatedAttribute FROM (((\"System_Relation\" R INNER JOIN \"System_Entity\" TE ON R.ToEntityId = TE.System_EntityId) INNER JOIN \"System_Entity\" FE ON R.FromEntityId = FE.System_EntityId) INNER JOIN \"System_Attribute\" FA ON R.FromAttributeId = FA.System_AttributeId) ";
	/// <summary>SQL filter of relations pointing to an entity.</summary>
	private const string ReverseWhereSql = "WHERE (TE.SystemName = '{0}' AND R.\"ToDeleteType\" = '{1}' AND R.\"RelationType\" = '1To1'); ";
	#endregion

	#region Member Variables
	/// <summary>Name pattern.</summary>
	static readonly Regex _fieldNameRegex = new Regex(Module.dn<string>(270752572u));

	/// <summary>
	/// Predefined patterns by name.
	/// </summary>
	private static readonly Dictionary<string, string> conditionDictionary =
		new Dictionary<string, string>()
		{
			{ Module.ds<string>(874122749u), Module.ds<string>(1843463124u) },
			{ Module.ds<string>(3225336146u), Module.dp<string>(782710338u) },
			{ Module.dn<string>(364947423u), Module.dn<string>(2713624293u) },
			{ Module.dr<string>(1703323873u), Module.dr<string>(2144096952u) },
			{ Module.dr<string>(2708132004u), Module.dr<string>(2144096952u) },
			{ Module.dp<string>(1615414339u), Module.ds<string>(2438009804u) },
			{ Module.ds<string>(2999890681u), Module.dp<string>(713299894u) },
			{ Module.ds<string>(2169752238u), Module.dq<string>(635036000u) },
			{ Module.dp<string>(2835586210u), Module.dn<string>(2493735517u) },
			{ Module.dp<string>(3704658602u), string.Empty },
			{ Module.dn<string>(1688962629u), string.Empty },
			{ Module.dr<string>(4061185141u), Module.dp<string>(1498935569u) },
			{ Module.dq<string>(3948811069u), Module.dr<string>(3620412062u) }
		};

	/// <summary>
	/// Resolves the value of a column.
	/// </summary>
	/// <param name="key">Column name.</param>
	/// <returns>Column value.</returns>
	private delegate string KeyResolver(string key);
	#endregion

	#region Static methods

	/// <summary>
	/// Determines whether a name matches the allowed name pattern.
	/// </summary>
	/// <param name="name">Name to check.</param>
	/// <returns>True if the name matches.</returns>
	public static bool MatchesNamePattern(string name)
	{
		// Regex.IsMatch throws ArgumentNullException when name is null, so callers must pass a
		// string.
		return _fieldNameRegex.IsMatch(name);
	}

	#region Required and unique values
	/// <summary>
	/// Throws when a field is empty although its rule requires it.
	/// </summary>
	/// <param name="entity">Record.</param>
	/// <param name="recordId">Record Id.</param>
	/// <param name="isUpdate">Whether an existing record is updated.</param>
	public static void ValidateUniqueFields(Record entity, string recordId, bool isUpdate)
	{
		// Rule rows come from the cache after the first call for this entity.
		IEnumerable<Record> relationRecords = GetRelations(Module.dn<string>(2410719992u), entity.EntityName, Module.dr<string>(2020834979u), Module.dp<string>(1996229533u));
		// On insert every rule is checked. On update only rules whose field is in the submitted
		// record are checked, so an update that leaves a field out does not re-check it.
		if (isUpdate)
		{
			relationRecords = RecordActionFilter(entity, relationRecords);
		}

		foreach (Record r in relationRecords)
		{
			string fieldName = r.GetFieldValue(Module.dq<string>(2968622027u)) as string;
			string requiredColumns = r.GetFieldValue(Module.dn<string>(2287064971u)) as string;
			// Convert.ToString turns a missing or null field into an empty string, so an absent
			// field counts as empty.
			string currentValue = Convert.ToString(entity.GetFieldValue(fieldName));

			if (string.IsNullOrEmpty(currentValue))
			{
				// A rule with no dependent columns makes the field always required.
				if (string.IsNullOrEmpty(requiredColumns))
				{
					throw new ArgumentException(string.Format(Module.ds<string>(4027262604u), entity.EntityName, fieldName));
				}

				// The leading and trailing bars are trimmed before splitting, so "|A|B|" gives the
				// columns A and B.
				string[] columns = requiredColumns.Trim('|').Split('|');
				// On update, dependent columns that were not submitted are read from the stored
				// record, so the check sees the full row.
				Record source = isUpdate ? LoadMissingFields(entity, recordId, columns) : entity;
				// The field becomes required only when every dependent column has a value. For
				// example, with A = "x" and B = "" the loop stops at B and nothing is thrown. The
				// "as string" cast makes non-string values count as empty.
				bool required = true;
				foreach (string columnName in columns)
				{
					string columnValue = source.GetFieldValue(columnName) as string;
					if (string.IsNullOrEmpty(columnValue))
					{
						required = false;
						break;
					}
				}

				if (required)
				{
					throw new ArgumentException(string.Format(Module.dq<string>(1083694470u), entity.EntityName, fieldName, requiredColumns));
				}
			}
		}
	}

	/// <summary>
	/// Throws when another record already holds a field value that must be unique.
	/// </summary>
	/// <param name="entity">Record.</param>
	/// <param name="recordId">Record Id.</param>
	/// <param name="isUpdate">Whether an existing record is updated.</param>
	public static void UpdateRelatedValues(Record entity, string recordId, bool isUpdate)
	{
		// Despite its name, this method checks uniqueness. It counts the other records that
		// already hold the field's value and throws if any exist.
		IEnumerable<Record> relationRecords = GetRelations(Module.dp<string>(2389407831u), entity.EntityName, Module.dp<string>(4168910513u), Module.ds<string>(2789664663u));
		// Unlike ValidateUniqueFields, the filter runs on insert as well, so only submitted fields
		// are checked.
		relationRecords = RecordActionFilter(entity, relationRecords);
		if (!relationRecords.Any())
		{
			return;
		}

		StringBuilder sqlCmd = new StringBuilder();
		// Base query over the record's entity. On update, a clause built from the record id is
		// added so that the query covers the other rows.
		sqlCmd.AppendFormat(Module.ds<string>(1541920424u), entity.EntityName);
		if (isUpdate)
		{
			sqlCmd.AppendFormat(Module.dr<string>(1795307991u), entity.EntityName, recordId);
		}

		// Each rule rewinds the builder to this length, so conditions from one rule never reach
		// the next rule's query.
		int baseLength = sqlCmd.Length;
		foreach (Record r in relationRecords)
		{
			string fieldName = r.GetFieldValue(Module.dq<string>(2968622027u)) as string;
			string condition = r.GetFieldValue(Module.dq<string>(765883324u)) as string;
			string currentValue = Convert.ToString(entity.GetFieldValue(fieldName));
			sqlCmd.Length = baseLength;

			if (!string.IsNullOrEmpty(condition))
			{
				int columnsLength;
				// When the value is in the condition's exclusion list, the rule is skipped and
				// duplicates are allowed.
				if (IsValueExcluded(condition, currentValue, out columnsLength))
				{
					continue;
				}

				// columnsLength is the length of the column list in front of the exclusion
				// keyword, or the whole condition when there is no keyword. Those columns narrow
				// the count to rows that share their values.
				if (columnsLength > 0)
				{
					AppendColumnConditions(entity, recordId, condition.Substring(0, columnsLength), sqlCmd);
				}
			}

			// An empty value uses a separate clause format, so empty values are also checked for
			// uniqueness.
			if (currentValue.Length < 1)
			{
				sqlCmd.AppendFormat(Module.dr<string>(2031333458u), fieldName);
			}
			else
			{
				sqlCmd.AppendFormat(Module.dr<string>(3866174471u), fieldName, currentValue.Replace(Module.dr<string>(3007257136u), Module.ds<string>(980289962u)));
			}

			// Any positive count means another row already holds the value, and the exception
			// carries the entity, field, condition and value.
			int count = DataAccess.ExecuteScalarInt(sqlCmd);
			if (count > 0)
			{
				throw new ArgumentException(string.Format(Module.dp<string>(2828933534u), entity.EntityName, fieldName, condition, currentValue));
			}
		}
	}

	/// <summary>
	/// Determines whether the value is listed in the exclusion part of a condition.
	/// </summary>
	/// <param name="condition">Condition text.</param>
	/// <param name="value">Current value.</param>
	/// <param name="columnsLength">Length of the column list in front of the exclusion.</param>
	/// <returns>True if the value is excluded.</returns>
	private static bool IsValueExcluded(string condition, string value, out int columnsLength)
	{
		// Defaults to the whole condition, so a condition without the keyword is read entirely as
		// a column list.
		columnsLength = condition.Length;
		int keywordIndex = condition.LastIndexOf(Module.dp<string>(2912370251u), StringComparison.OrdinalIgnoreCase);
		if (keywordIndex < 0)
		{
			return false;
		}

		// The column list ends at the last bar before the keyword. If no bar precedes it, this is
		// -1 and the caller appends no column conditions.
		columnsLength = condition.LastIndexOf('|', keywordIndex);
		// The value list starts six characters after the start of the keyword.
		int start = keywordIndex + 6;
		int end = condition.IndexOf(')', start);
		// Without a closing parenthesis nothing is excluded, but columnsLength has already been
		// shortened to the bar position.
		if (end < 0)
		{
			return false;
		}

		StringBuilder values = new StringBuilder(condition.Substring(start, end - start));
		// Removes three kinds of text from the list before matching.
		values.Replace(Module.ds<string>(2640566848u), "").Replace(Module.ds<string>(3418366223u), "").Replace(Module.dq<string>(3338820415u), "");
		// Commas are added at both ends so that every item, including the first and last, is
		// matched as a whole item. The value "ab" matches the list "ab,cd" but not "abc".
		values.Insert(0, ',');
		values.Append(',');
		return values.ToString().IndexOf("," + value + ",", StringComparison.OrdinalIgnoreCase) > -1;
	}
	#endregion

	#region Value checks
	/// <summary>
	/// Throws when a numeric field is below its minimum or above its maximum.
	/// </summary>
	/// <param name="entity">Record.</param>
	public static void ValidateRangeLimits(Record entity)
	{
		// Reads each rule's field together with its minimum and maximum text.
		IEnumerable<Record> relationRecords = GetRelations(Module.dp<string>(3077580516u), entity.EntityName, Module.dq<string>(1134637325u), Module.dr<string>(2359343043u));
		relationRecords = RecordActionFilter(entity, relationRecords);

		foreach (Record r in relationRecords)
		{
			string fieldName = r.GetFieldValue(Module.dr<string>(475164574u)) as string;
			string minimumText = r.GetFieldValue(Module.dr<string>(2330241008u)) as string;
			string maximumText = r.GetFieldValue(Module.dn<string>(3412418262u)) as string;
			string currentValue = Convert.ToString(entity.GetFieldValue(fieldName));

			// Empty or missing values skip the range check.
			if (currentValue.Length > 0)
			{
				// decimal.Parse uses the current culture and throws FormatException for
				// non-numeric text, so a non-numeric value fails here rather than in the range
				// check.
				decimal value = decimal.Parse(currentValue);

				decimal minimum;
				// A limit that is empty or cannot be parsed is ignored. With a minimum of 10 and a
				// value of 5, this throws.
				if (!string.IsNullOrEmpty(minimumText) && decimal.TryParse(minimumText, out minimum) && value < minimum)
				{
					throw new ArgumentException(string.Format(Module.dq<string>(3248526738u), entity.EntityName, fieldName, minimum, value));
				}

				decimal maximum;
				if (!string.IsNullOrEmpty(maximumText) && decimal.TryParse(maximumText, out maximum) && value > maximum)
				{
					throw new ArgumentException(string.Format(Module.dq<string>(540330303u), entity.EntityName, fieldName, maximum, value));
				}
			}
		}
	}

	/// <summary>
	/// Throws when a field value does not match its pattern.
	/// </summary>
	/// <param name="entity">Record.</param>
	public static void ValidateMaxLength(Record entity)
	{
		// Despite its name, this method checks each rule's regular expression against the field
		// value, not a length.
		IEnumerable<Record> relationRecords = GetRelations(Module.dq<string>(2294090115u), entity.EntityName, Module.dr<string>(2830850022u), Module.dr<string>(3087110910u));
		relationRecords = RecordActionFilter(entity, relationRecords);

		foreach (Record r in relationRecords)
		{
			string fieldName = r.GetFieldValue(Module.dq<string>(2968622027u)) as string;
			string currentValue = Convert.ToString(entity.GetFieldValue(fieldName));

			// Empty values are never matched against the pattern.
			if (currentValue.Length > 0)
			{
				string pattern = r.GetFieldValue(Module.ds<string>(372750744u)) as string;
				if (!string.IsNullOrEmpty(pattern))
				{
					// A known pattern name is replaced by its expression from conditionDictionary;
					// any other text is used as a regular expression as it stands.
					if (conditionDictionary.ContainsKey(pattern))
					{
						pattern = conditionDictionary[pattern];
					}

					// Regex.IsMatch finds a match anywhere in the value unless the pattern itself
					// is anchored.
					if (!Regex.IsMatch(currentValue, pattern))
					{
						throw new ArgumentException(string.Format(Module.dp<string>(673605165u), entity.EntityName, fieldName, pattern, currentValue));
					}
				}
			}
		}
	}

	/// <summary>
	/// Throws when the record id is empty or no such record exists.
	/// </summary>
	/// <param name="entityName">Entity name.</param>
	/// <param name="recordId">Record Id.</param>
	public static void EnsureRecordExists(string entityName, string recordId)
	{
		// A null or empty id fails before any query is run.
		if (string.IsNullOrEmpty(recordId))
		{
			throw new ArgumentException(Module.dn<string>(3776506485u) + entityName + Module.dq<string>(3612868719u));
		}

		StringBuilder sqlCmd = new StringBuilder();
		// Looks up the record by entity name and id. A null result means no such row exists.
		sqlCmd.AppendFormat(Module.ds<string>(248148928u), entityName, recordId);
		Record record = DataAccess.QuerySingleRecord(sqlCmd, entityName);
		if (record == null)
		{
			throw new ArgumentException(Module.dq<string>(1517992914u) + entityName + Module.dn<string>(1597411424u));
		}
	}
	#endregion

	#region Delete checks
	/// <summary>
	/// Throws when records that block deleting still refer to the record, following cascading relations.
	/// </summary>
	/// <param name="entityName">Entity name.</param>
	/// <param name="recordId">Record Id.</param>
	/// <param name="trail">Description of the relation path.</param>
	public static void CascadeDeleteRelated(string entityName, string recordId, string trail)
	{
		// Runs four relation queries in a fixed order. The first two go to
		// CheckRestrictedRelations, so a blocking reference at this level throws before any
		// cascading relation is followed. The last two go to CheckCascadeRelations, which calls
		// back into this method for each record it reaches.
		StringBuilder sqlCmd = new StringBuilder();
		sqlCmd.Append(Module.ds<string>(1837770644u));
		sqlCmd.AppendFormat(Module.dq<string>(2334522981u), entityName, Module.dn<string>(1560322687u));
		// The shared builder is cleared after each call, because the callee leaves its own queries
		// in it.
		CheckRestrictedRelations(sqlCmd, recordId, trail);
		sqlCmd.Clear();
		sqlCmd.Append(Module.dn<string>(2376577272u));
		sqlCmd.AppendFormat(Module.dr<string>(165649754u), entityName, Module.ds<string>(3353772449u));
		CheckRestrictedRelations(sqlCmd, recordId, trail);
		sqlCmd.Clear();
		sqlCmd.Append(Module.ds<string>(1837770644u));
		sqlCmd.AppendFormat(Module.dq<string>(2334522981u), entityName, Module.ds<string>(461221186u));
		CheckCascadeRelations(sqlCmd, recordId, trail);
		sqlCmd.Clear();
		sqlCmd.Append(Module.dr<string>(1641747282u));
		sqlCmd.AppendFormat(Module.dp<string>(1490619724u), entityName, Module.ds<string>(461221186u));
		CheckCascadeRelations(sqlCmd, recordId, trail);
	}

	/// <summary>
	/// Throws when a restricting relation still has referring records.
	/// </summary>
	/// <param name="sqlCmd">Relation query.</param>
	/// <param name="recordId">Record Id.</param>
	/// <param name="trail">Description of the relation path.</param>
	private static void CheckRestrictedRelations(StringBuilder sqlCmd, string recordId, string trail)
	{
		// The relation rows are read into an array first, so the builder can be reused for the
		// count queries below.
		Record[] relations = DataAccess.QueryRecords(sqlCmd, Module.dq<string>(876834636u));
		foreach (Record relation in relations)
		{
			string relatedEntity = relation.GetFieldValue(Module.dn<string>(149136455u)) as string;
			string relatedField = relation.GetFieldValue(Module.dr<string>(4155562661u)) as string;
			sqlCmd.Clear();
			// Counts the rows of the referring entity whose relation field holds recordId.
			sqlCmd.AppendFormat(Module.dn<string>(2910247304u), relatedEntity, relatedField, recordId);
			int count = DataAccess.ExecuteScalarInt(sqlCmd);
			if (count > 0)
			{
				// The message includes the trail, so a failure found several levels deep reports
				// the whole path of relations that led to it.
				throw new ArgumentException(string.Format(Module.dq<string>(2491443145u), trail, relation.GetFieldValue(Module.ds<string>(2952255846u)), relatedEntity, relatedField));
			}
		}
	}

	/// <summary>
	/// Checks the records reached through cascading relations.
	/// </summary>
	/// <param name="sqlCmd">Relation query.</param>
	/// <param name="recordId">Record Id.</param>
	/// <param name="trail">Description of the relation path.</param>
	private static void CheckCascadeRelations(StringBuilder sqlCmd, string recordId, string trail)
	{
		// Reads the cascading relations of the entity that the caller's query selects.
		Record[] relations = DataAccess.QueryRecords(sqlCmd, Module.dr<string>(783047529u));
		foreach (Record relation in relations)
		{
			string relatedEntity = relation.GetFieldValue(Module.dp<string>(1278840727u)) as string;
			string relatedField = relation.GetFieldValue(Module.ds<string>(859153717u)) as string;
			sqlCmd.Clear();
			sqlCmd.AppendFormat(Module.dr<string>(3281795207u), relatedEntity, relatedField, recordId);
			// Loads every record of the related entity that refers to recordId.
			Record[] relatedRecords = DataAccess.QueryRecords(sqlCmd, relatedEntity);
			// Extends the trail with this relation, so deeper checks report how they were reached.
			string relatedTrail = string.Format(Module.dq<string>(2637091697u), trail, relation.GetFieldValue(Module.dn<string>(1664487380u)), relatedEntity, relatedField);
			foreach (Record relatedRecord in relatedRecords)
			{
				// The related record's id is taken from its first field, so the query must return
				// the id first. Each record is checked with the same restricted and cascading
				// rules, as deep as the chain goes.
				CascadeDeleteRelated(relatedEntity, relatedRecord.Fields[0].Value as string, relatedTrail);
			}
		}
	}
	#endregion

	#region Default values
	/// <summary>
	/// Sets default, server, composed and numbered values on a record.
	/// </summary>
	/// <param name="entity">Record.</param>
	/// <param name="recordId">Record Id.</param>
	/// <param name="isUpdate">Whether an existing record is updated.</param>
	public static void ApplyFieldDefaults(Record entity, string recordId, bool isUpdate)
	{
		// Each rule row is read by position: field 0 is the relation id used for numbering, field
		// 1 is the target field and field 2 is the default definition.
		IEnumerable<Record> relationRecords = GetRelations(Module.dr<string>(2924792378u), entity.EntityName, Module.dr<string>(1518702891u), Module.dp<string>(1207267520u));
		// With no rules, the record's fields are left untouched.
		if (!relationRecords.Any())
		{
			return;
		}

		// Make copy as record will be changed later on.
		List<Field> fields = new List<Field>(entity.Fields);
		foreach (Record record in relationRecords)
		{
			string targetKey = record.Fields[1].Value as string;
			string defaultValue = record.Fields[2].Value as string;
			// A rule without a default definition is a configuration error and stops the save.
			if (string.IsNullOrEmpty(defaultValue))
			{
				throw new ArgumentException(string.Format(Module.dp<string>(1341098901u), targetKey));
			}

			// A keyword found after position 0 marks a composed value whose column list comes
			// before it. A keyword at position 0 is not treated as one.
			int index = defaultValue.LastIndexOf(Module.dp<string>(2210171293u), StringComparison.OrdinalIgnoreCase);
			if (index > 0)
			{
				ApplyComposedValue(defaultValue, index, fields, isUpdate, targetKey, entity.EntityName, recordId);
			}
			else if (defaultValue.StartsWith(Module.dq<string>(2368899800u), StringComparison.Ordinal))
			{
				fields.RemoveAll(f => f.Key.Equals(targetKey, StringComparison.OrdinalIgnoreCase));
				fields.Add(new Field
				{
					Key = targetKey,
					Value = ResolveServerValue(defaultValue, 2)
				});
			}
			else if (isUpdate)
			{
				fields.RemoveAll(f => f.Key.Equals(targetKey, StringComparison.OrdinalIgnoreCase));
				if (defaultValue.StartsWith(Module.dq<string>(1526937735u), StringComparison.OrdinalIgnoreCase))
				{
					fields.Add(new Field
					{
						Key = targetKey,
						Value = ResolveServerValue(defaultValue, 10)
					});
				}
			}
			else if (defaultValue.StartsWith(Module.dr<string>(1733948982u), StringComparison.OrdinalIgnoreCase)
				|| defaultValue.StartsWith(Module.dn<string>(1842907240u), StringComparison.OrdinalIgnoreCase))
			{
				fields.RemoveAll(f => f.Key.Equals(targetKey, StringComparison.OrdinalIgnoreCase));
				fields.Add(new Field
				{
					Key = targetKey,
					Value = ResolveServerValue(defaultValue, 10)
				});
			}
			else if (!fields.Exists(f => f.Key.Equals(targetKey, StringComparison.OrdinalIgnoreCase)))
			{
				// Replaces the number placeholder, if any, with the next stored number before
				// formatting.
				ApplySequenceNumber(record.Fields[0].Value as string, ref defaultValue);
				fields.Add(new Field
				{
					Key = targetKey,
					Value = DateTime.UtcNow.ToString(defaultValue)
				});
			}
		}

		// Replaces the record's fields with the working copy in one step.
		entity.Fields = fields.ToArray();
	}

	/// <summary>
	/// Converts the text values of the entity's listed columns into 1 or 0.
	/// </summary>
	/// <param name="entity">Record.</param>
	public static void FlagSensitiveFields(Record entity)
	{
		// The returned names are compared with upper-cased field keys using an ordinal comparer,
		// so they must be stored in upper case to match.
		ICollection<string> columnNames = RecordImporter.GetEntityColumnNames(entity.EntityName);
		IEnumerable<Field> fields = entity.Fields.Where(f => columnNames.Contains(f.Key.ToUpperInvariant(), StringComparer.Ordinal));
		foreach (Field field in fields)
		{
			string text = field.Value as string;
			// Non-string values, such as numbers already converted, are left unchanged.
			if (text != null)
			{
				// The value becomes the integer 1 when it equals the first text exactly or the
				// second text ignoring case; otherwise it becomes 0.
				field.Value = Module.dr<string>(208731580u).Equals(text, StringComparison.Ordinal)
					|| Module.dp<string>(2510876108u).Equals(text.ToUpperInvariant(), StringComparison.Ordinal)
					? 1
					: 0;
			}
		}
	}

	/// <summary>
	/// Builds a value from several columns joined by a separator.
	/// </summary>
	/// <param name="definition">Value definition.</param>
	/// <param name="index">End of the column list in the definition.</param>
	/// <param name="fields">Fields.</param>
	/// <param name="isUpdate">Whether an existing record is updated.</param>
	/// <param name="targetKey">Field to set.</param>
	/// <param name="entityName">Entity name.</param>
	/// <param name="recordId">Record Id.</param>
	private static void ApplyComposedValue(string definition, int index, List<Field> fields, bool isUpdate, string targetKey, string entityName, string recordId)
	{
		// The column list runs up to the keyword, so "|A|B|" followed by the keyword gives the
		// columns A and B.
		string[] columns = definition.Substring(0, index).Trim('|').Split('|');
		// If none of the columns was submitted, the target keeps its current value and nothing is
		// composed.
		if (!columns.Any(c => fields.Exists(f => f.Key.Equals(c, StringComparison.OrdinalIgnoreCase))))
		{
			return;
		}

		// The separator is the text between the first matching pair of single or double quotes
		// after the keyword. For example, "-" gives the separator -.
		int quoteIndex = definition.IndexOfAny(new char[] { '"', '\'' }, index);
		string separator = "";
		bool skipEmpty = false;
		int closeIndex = 0;
		if (quoteIndex > 0)
		{
			if ((closeIndex = definition.IndexOf(definition[quoteIndex], quoteIndex + 1)) > quoteIndex)
			{
				separator = definition.Substring(quoteIndex + 1, closeIndex - quoteIndex - 1);
				// Any occurrence of the flag text after the closing quote turns on skipping of
				// empty parts.
				skipEmpty = definition.IndexOf(Module.dq<string>(678478421u), closeIndex, StringComparison.OrdinalIgnoreCase) > 0;
			}
		}

		// Any submitted value for the target is discarded, because the composed value replaces it.
		fields.RemoveAll(f => f.Key.Equals(targetKey, StringComparison.OrdinalIgnoreCase));
		string[] values = new string[columns.Length];

		// On insert, columns that were not submitted count as empty.
		KeyResolver getServerValue = key => string.Empty;
		// On update, the listed columns are read once from the stored row, so columns that were
		// not submitted keep their saved values in the result.
		if (isUpdate)
		{
			StringBuilder sqlCmd = new StringBuilder();
			sqlCmd.Append(Module.dr<string>(3128016916u));
			sqlCmd.Append(string.Join(Module.ds<string>(342061435u), columns));
			sqlCmd.Append(Module.dn<string>(336091995u));
			sqlCmd.Append(entityName);
			sqlCmd.Append(Module.dp<string>(2344002674u));
			sqlCmd.AppendFormat(Module.ds<string>(1734080755u), entityName, recordId.Replace(Module.dp<string>(3644784518u), Module.ds<string>(980289962u)));
			Record storedRecord = DataAccess.QuerySingleRecord(sqlCmd, entityName);
			getServerValue = key => Convert.ToString(storedRecord.GetFieldValue(key));
		}

		string keyName = SqlQueryBuilder.LookupFieldKey(entityName);
		// Columns named in this list get a fixed text instead of their real value.
		List<string> fixedColumns = RecordQueries.GetDistinctNames(keyName, Module.dr<string>(4063578543u));
		// Two specific entities add one more fixed column.
		if (entityName.Equals(Module.dn<string>(3200762795u), StringComparison.OrdinalIgnoreCase)
			|| entityName.Equals(Module.dp<string>(2878164623u), StringComparison.OrdinalIgnoreCase))
		{
			fixedColumns.Add(Module.dr<string>(4012391640u));
		}

		for (int i = 0; i < columns.Length; i++)
		{
			if (fixedColumns.Contains(columns[i]))
			{
				values[i] = Module.dn<string>(1592953552u);
			}
			else
			{
				Field field = fields.Find(f => f.Key.Equals(columns[i], StringComparison.OrdinalIgnoreCase));
				// A submitted value takes precedence over the stored value.
				values[i] = field != null ? Convert.ToString(field.Value) : getServerValue(columns[i]);
			}
		}

		// With the values "a", "", "c" and the separator "-", the result is "a--c", or "a-c" when
		// empty parts are skipped.
		string composedValue = skipEmpty
			? string.Join(separator, values.Where(v => !string.IsNullOrEmpty(v)))
			: string.Join(separator, values);

		fields.Add(new Field
		{
			Key = targetKey,
			Value = composedValue
		});
	}

	/// <summary>
	/// Get user's value from server, including user's data and system date time.
	/// </summary>
	/// <param name="valueKey">Server value key.</param>
	/// <param name="prefixLength">Length of the prefix in front of the key.</param>
	/// <returns>Server value.</returns>
	public static string ResolveServerValue(string valueKey, int prefixLength)
	{
		// The text after the prefix is parsed as a ConditionServerValue name, ignoring case. With
		// prefixLength 2, parsing starts at the third character. An unknown name makes Enum.Parse
		// throw ArgumentException.
		switch ((ConditionServerValue)Enum.Parse(typeof(ConditionServerValue), valueKey.Substring(prefixLength), true))
		{
			case ConditionServerValue.CurrentUser:
				// Each case returns the RequestContext property as it stands for the current
				// request.
				return RequestContext.Current.FolderPath;
			case ConditionServerValue.CurrentDepartment:
				return RequestContext.Current.SettingValue;
			case ConditionServerValue.CurrentDomain:
				return RequestContext.Current.CacheName;
			case ConditionServerValue.CurrentDateTime:
				// Both date values use UTC, so they agree with the other defaults built from
				// DateTime.UtcNow.
				return DateTime.UtcNow.ToString(Module.ds<string>(221175605u));
			case ConditionServerValue.CurrentDate:
				return DateTime.UtcNow.Date.ToString(Module.dr<string>(1818045605u));
			default:
				// Any other enum member resolves to null, and the field is then stored as null.
				return null;
		}
	}

	/// <summary>
	/// Replaces the number placeholder of a format with the next stored number.
	/// </summary>
	/// <param name="relationId">Relation Id holding the counter.</param>
	/// <param name="format">Format to update.</param>
	private static void ApplySequenceNumber(string relationId, ref string format)
	{
		// If the format has no number placeholder, it is left unchanged and no counter is read or
		// written.
		Match match = Regex.Match(format, Module.ds<string>(4229569233u), RegexOptions.CultureInvariant);
		if (match.Success)
		{
			StringBuilder sqlCmd = new StringBuilder(Module.dn<string>(3255527634u));
			sqlCmd.AppendFormat(Module.ds<string>(3672761505u), relationId);
			// The stored counter for this relation is used when it is an int. A missing or non-int
			// result starts numbering at 1.
			int? storedNumber = DataAccess.ExecuteScalar(sqlCmd) as int?;
			int flagNumber = storedNumber.HasValue ? storedNumber.Value : 1;
			string formatString = string.Empty;
			// The loop adds the same text match.Length + 1 times, and the joined text is parsed as
			// the rollover limit. int.Parse throws if that text does not fit an int.
			for (int i = 0; i <= match.Length; i++)
			{
				formatString = formatString + Module.dr<string>(3692051968u);
			}

			int maximum = int.Parse(formatString);
			// Once the counter passes the limit, numbering starts again at 1.
			if (flagNumber > maximum)
			{
				flagNumber = 1;
			}

			// The placeholder text itself is used as the numeric format. If the placeholder were
			// 000, the number 7 would render as 007.
			format = format.Substring(0, match.Index) + flagNumber.ToString(match.Value) + format.Substring(match.Index + match.Length);
			// The next number, not the one just used, is written back for the following insert.
			flagNumber++;
			sqlCmd.Clear();
			sqlCmd.Append(Module.dp<string>(1969840156u));
			sqlCmd.AppendFormat(Module.dn<string>(3900766248u), flagNumber, relationId);
			DataAccess.ExecuteCommand(sqlCmd);
		}
	}
	#endregion

	#region Related records
	/// <summary>
	/// Updates related records when a flag field of the record is set.
	/// </summary>
	/// <param name="entity">Record.</param>
	/// <param name="recordId">Record Id.</param>
	public static void ApplyCascadeUpdate(Record entity, string recordId)
	{
		// Each rule's field acts as a flag, and only rules whose field was submitted are
		// considered.
		IEnumerable<Record> relationRecords = GetRelations(Module.dp<string>(86221808u), entity.EntityName, Module.ds<string>(1559986111u), Module.dp<string>(933894330u));
		relationRecords = RecordActionFilter(entity, relationRecords);
		if (!relationRecords.Any())
		{
			return;
		}

		StringBuilder sqlCmd = new StringBuilder();
		sqlCmd.AppendFormat(Module.dn<string>(2820735003u), entity.EntityName);
		int baseLength = sqlCmd.Length;
		foreach (Record r in relationRecords)
		{
			string fieldName = r.GetFieldValue(Module.ds<string>(127632014u)) as string;
			// Convert.ToBoolean treats null as false and throws FormatException on text other than
			// True or False.
			if (Convert.ToBoolean(entity.GetFieldValue(fieldName)))
			{
				string columns = r.GetFieldValue(Module.ds<string>(667612717u)) as string;
				// Rewinds to the base statement, so each rule builds its own command.
				sqlCmd.Length = baseLength;
				if (string.IsNullOrEmpty(columns))
				{
					// Without a column list, one command updates the related rows using the field,
					// the entity and the record id.
					sqlCmd.AppendFormat(Module.dq<string>(449716205u), fieldName, entity.EntityName, recordId);
					DataAccess.ExecuteCommand(sqlCmd);
				}
				else
				{
					sqlCmd.AppendFormat(Module.dr<string>(2584978822u), fieldName, entity.EntityName, recordId);
					// Adds one condition per listed column, with values taken from the submitted
					// record or, for missing columns, the stored row.
					AppendColumnConditions(entity, recordId, columns, sqlCmd);
					// Removes the last five characters left by the final appended condition before
					// the closing text is added.
					sqlCmd.Length = sqlCmd.Length - 5;
					sqlCmd.Append(Module.ds<string>(165370966u));
					DataAccess.ExecuteCommand(sqlCmd);
				}
			}
		}
	}

	/// <summary>
	/// Keeps the link records of one-to-one relations in step with the record.
	/// </summary>
	/// <param name="entity">Record.</param>
	/// <param name="recordId">Record Id.</param>
	/// <param name="isUpdate">Whether an existing record is updated.</param>
	public static void SynchronizeRelations(Record entity, string recordId, bool isUpdate)
	{
		// Returns at once while a ThreadScope item with this key is present, so link records
		// written by nested actions do not set off another round of synchronisation.
		if (ThreadScope.Items.ContainsKey(Module.dr<string>(3794534565u)))
		{
			return;
		}

		// The relation field names are cached per entity in upper case, so the match below
		// compares upper-cased keys.
		ICollection<string> relationFields = GetRelationFieldNames(entity.EntityName);
		// The query is lazy and runs once for Any and again for string.Join.
		IEnumerable<string> changedFields = entity.Fields
			.Where(f => relationFields.Contains(f.Key.ToUpperInvariant(), StringComparer.Ordinal))
			.Select(f => f.Key);
		if (!changedFields.Any())
		{
			return;
		}

		// Loads the relation rows only for the relation fields that were submitted.
		StringBuilder sqlCmd = new StringBuilder(Module.dr<string>(1959693552u));
		sqlCmd.AppendFormat(Module.dp<string>(1302346420u), entity.EntityName);
		sqlCmd.AppendFormat(Module.dq<string>(864559839u), string.Join(Module.dq<string>(1857023678u), changedFields));
		Record[] relations = DataAccess.QueryRecords(sqlCmd, Module.dp<string>(258584343u));

		sqlCmd.Clear();
		sqlCmd.Append(Module.ds<string>(137527897u));
		int baseLength = sqlCmd.Length;
		// The action record is fetched once and reused for every link write.
		Record action = ActionDirector.GetActionRecord(Module.dr<string>(1911008842u));
		StringBuilder relatedCmd = new StringBuilder();

		foreach (Record relation in relations)
		{
			string fieldName = relation.GetFieldValue(Module.ds<string>(127632014u)) as string;
			string fromEntityId = relation.GetFieldValue(Module.dp<string>(2658733762u)) as string;
			string toEntityId = relation.GetFieldValue(Module.dr<string>(2092910049u)) as string;
			// For a relation from an entity to itself, the link entity id comes from a separate
			// column; otherwise it is the target entity.
			string linkEntityId = fromEntityId.Equals(toEntityId, StringComparison.OrdinalIgnoreCase)
				? relation.GetFieldValue(Module.dq<string>(1105476071u)) as string
				: toEntityId;

			sqlCmd.Length = baseLength;
			sqlCmd.AppendFormat(Module.ds<string>(4019962546u), linkEntityId);
			// Resolves the link entity's name and the field that holds the back reference.
			Record linkRecord = DataAccess.QuerySingleRecord(sqlCmd, Module.dq<string>(876834636u));
			string linkEntity = linkRecord.GetFieldValue(Module.ds<string>(3856633531u)) as string;
			string linkField = linkRecord.GetFieldValue(Module.dp<string>(1554098413u)) as string;

			// On update, the record that currently points back at this record has its link field
			// set to null first, so an old target loses the link before a new one gains it.
			if (isUpdate)
			{
				relatedCmd.Clear();
				relatedCmd.AppendFormat(Module.dr<string>(2196806929u), linkEntity, linkField, recordId);
				Record existing = DataAccess.QuerySingleRecord(relatedCmd, linkEntity);
				if (existing != null && existing.Fields[0].Value != null)
				{
					// The fields are replaced with the link field alone, set to null, so the
					// action writes only that column.
					existing.Fields = new Field[1]
					{
						new Field()
						{
							Key = linkField,
							Value = null
						}
					};
					ExecuteSuppressed(action, existing);
				}
			}

			// A non-empty target id links the target record back to this record. An empty id
			// leaves only the clearing done above.
			string targetId = entity.GetFieldValue(fieldName) as string;
			if (!string.IsNullOrEmpty(targetId))
			{
				Record linkUpdate = new Record();
				linkUpdate.EntityName = linkEntity;
				linkUpdate.Fields = new Field[2]
				{
					new Field()
					{
						// The key of the target's id field is the link entity name followed by a
						// fixed suffix.
						Key = linkEntity + Module.dn<string>(4141804192u),
						Value = targetId
					},
					new Field()
					{
						Key = linkField,
						Value = recordId
					}
				};
				ExecuteSuppressed(action, linkUpdate);
			}
		}
	}

	/// <summary>
	/// Gets the upper-case names of the entity's relation fields, cached.
	/// </summary>
	/// <param name="entityName">Entity name.</param>
	/// <returns>Field names.</returns>
	private static ICollection<string> GetRelationFieldNames(string entityName)
	{
		// The cache key uses the upper-cased entity name, so lookups ignore case.
		string cacheKey = Module.dq<string>(1497776481u) + entityName.ToUpperInvariant();
		object cached;
		if (NamedCache.Current.TryGetItem(cacheKey, out cached))
		{
			// The cached list is returned as it is and shared by all callers, so callers must not
			// change it.
			return cached as ICollection<string>;
		}

		StringBuilder sqlCmd = new StringBuilder(Module.ds<string>(1827255430u));
		sqlCmd.AppendFormat(Module.dr<string>(2605431825u), entityName);
		Record[] records = DataAccess.QueryRecords(sqlCmd, Module.dp<string>(2176907913u));
		// The first column of each row is the field name, and it is upper-cased for ordinal
		// matching.
		ICollection<string> names = records.Select(r => ((string)r.Fields[0].Value).ToUpperInvariant()).ToList();
		NamedCache.Current[cacheKey] = names;
		return names;
	}

	/// <summary>
	/// Executes an action while relation processing is suppressed.
	/// </summary>
	/// <param name="action">Action record.</param>
	/// <param name="record">Record to process.</param>
	private static void ExecuteSuppressed(Record action, Record record)
	{
		// The ThreadScope item is added for the duration of the action only.
		ThreadScope.Items.Add(Module.dn<string>(775869547u), string.Empty);
		try
		{
			ActionDirector.Execute(action, record, false);
		}
		finally
		{
			ThreadScope.Items.Remove(Module.dp<string>(4059084419u));
		}
	}
	#endregion

	#region Helper Methods
	/// <summary>
	/// Get relationships of an entity, cached.
	/// </summary>
	/// <param name="cachePrefix">Cache key prefix.</param>
	/// <param name="entityName">Entity name.</param>
	/// <param name="relationType">Relation type.</param>
	/// <param name="selectColumns">Columns to read.</param>
	/// <returns>List of relationship.</returns>
	private static IEnumerable<Record> GetRelations(string cachePrefix, string entityName, string relationType, string selectColumns)
	{
		// One cache entry is kept for each prefix and upper-cased entity name. Each public check
		// uses its own prefix, so its rule rows are cached separately.
		string cacheKey = cachePrefix + entityName.ToUpperInvariant();
		object cached;
		if (NamedCache.Current.TryGetItem(cacheKey, out cached))
		{
			return cached as IEnumerable<Record>;
		}

		StringBuilder sqlCmd = new StringBuilder();
		// The entity name, relation type and column list fill the query format.
		sqlCmd.AppendFormat(Module.dp<string>(363863584u), entityName, relationType, selectColumns);
		IEnumerable<Record> relations = DataAccess.QueryRecords(sqlCmd, Module.dp<string>(2176907913u));
		// The array is cached as it is, and every later call for this key returns the same
		// instance.
		NamedCache.Current[cacheKey] = relations;
		return relations;
	}

	/// <summary>
	/// Keeps the relationships whose field is present in the record.
	/// </summary>
	/// <param name="entity">Record.</param>
	/// <param name="relationRecords">List of relationship.</param>
	/// <returns>Filtered relationships.</returns>
	private static IEnumerable<Record> RecordActionFilter(Record entity, IEnumerable<Record> relationRecords)
	{
		// The Where is lazy, so the filter runs again each time callers enumerate, for example
		// once for Any and again in foreach.
		return relationRecords.Where(rr =>
		{
			return entity.ContainsField(rr.GetFieldValue(Module.ds<string>(127632014u)) as string);
		});
	}

	/// <summary>
	/// Appends a condition for each listed column.
	/// </summary>
	/// <param name="entity">Record.</param>
	/// <param name="recordId">Record Id.</param>
	/// <param name="columnList">Columns separated by '|'.</param>
	/// <param name="sqlCmd">SQL statement.</param>
	private static void AppendColumnConditions(Record entity, string recordId, string columnList, StringBuilder sqlCmd)
	{
		string[] columns = columnList.Trim('|').Split('|');
		// With no record id, as on insert, only the submitted record is used. Otherwise missing
		// columns are read from the stored row.
		Record source = string.IsNullOrEmpty(recordId) ? entity : LoadMissingFields(entity, recordId, columns);
		foreach (string columnName in columns)
		{
			string columnValue = source.GetFieldValue(columnName) as string;
			// Values that are null or not strings use a separate clause format for columns without
			// a value.
			if (columnValue == null)
			{
				sqlCmd.AppendFormat(Module.dn<string>(3986425419u), columnName);
			}
			else
			{
				// Conditions are appended in column order, each one formatted from the column name
				// and its value text.
				sqlCmd.AppendFormat(Module.dq<string>(1150441738u), columnName, columnValue.Replace(Module.dr<string>(3007257136u), Module.ds<string>(980289962u)));
			}
		}
	}

	/// <summary>
	/// Reads columns missing from the record from the stored record.
	/// </summary>
	/// <param name="entity">Record.</param>
	/// <param name="recordId">Record Id.</param>
	/// <param name="columns">Columns needed.</param>
	/// <returns>Record with the missing fields added.</returns>
	private static Record LoadMissingFields(Record entity, string recordId, IEnumerable<string> columns)
	{
		// The query is lazy and is evaluated once by Count and again by the loop.
		IEnumerable<string> missingColumns = columns.Where(c => !entity.ContainsField(c));
		// When every column was submitted, the original record is returned and no query runs.
		if (missingColumns.Count() < 1)
		{
			return entity;
		}

		StringBuilder sqlCmd = new StringBuilder();
		sqlCmd.Append(Module.dp<string>(1520835033u));
		foreach (string columnName in missingColumns)
		{
			// Each missing column is wrapped between the same two texts.
			sqlCmd.Append(Module.ds<string>(3418366223u)).Append(columnName).Append(Module.dp<string>(4140857967u));
		}

		// Drops the last two characters, the tail appended after the final column.
		sqlCmd.Remove(sqlCmd.Length - 2, 2);
		sqlCmd.AppendFormat(Module.dn<string>(2756000322u), entity.EntityName, recordId);
		Record storedRecord = DataAccess.QuerySingleRecord(sqlCmd, entity.EntityName);
		// If the stored row is not found, the original record is returned, so the missing columns
		// read as null.
		if (storedRecord == null)
		{
			return entity;
		}

		// Builds a new record with the submitted fields first and the stored fields after them;
		// the submitted record is not changed.
		Field[] fields = new Field[entity.Fields.Length + storedRecord.Fields.Length];
		entity.Fields.CopyTo(fields, 0);
		storedRecord.Fields.CopyTo(fields, entity.Fields.Length);

		Record mergedRecord = new Record();
		mergedRecord.EntityName = entity.EntityName;
		mergedRecord.Fields = fields;
		return mergedRecord;
	}
	#endregion

	#region Clean-up
	/// <summary>
	/// Removes or releases records related to a record unless suppressed.
	/// </summary>
	/// <param name="entityName">Entity name.</param>
	/// <param name="recordId">Record Id.</param>
	public static void ApplyRelationCleanup(string entityName, string recordId)
	{
		// Skipped while the ThreadScope item is present, so records deleted or changed by nested
		// actions do not trigger another round of clean-up.
		if (!ThreadScope.Items.ContainsKey(Module.dr<string>(3794534565u)))
		{
			ClearRelatedRecords(entityName, recordId);
		}
	}

	/// <summary>
	/// Removes dependent records and clears references to a record.
	/// </summary>
	/// <param name="entityName">Entity name.</param>
	/// <param name="recordId">Record Id.</param>
	private static void ClearRelatedRecords(string entityName, string recordId)
	{
		// Dependent records are deleted through two relation queries first, and then references
		// held by other records are cleared through two more.
		StringBuilder sqlCmd = new StringBuilder();
		sqlCmd.Append(Module.dq<string>(3870792189u));
		sqlCmd.AppendFormat(Module.dn<string>(3674985438u), entityName, Module.dq<string>(51238967u));
		DeleteDependentRecords(sqlCmd, recordId);
		sqlCmd.Clear();
		sqlCmd.Append(Module.dn<string>(2376577272u));
		sqlCmd.AppendFormat(Module.dp<string>(1490619724u), entityName, Module.dn<string>(2436327032u));
		DeleteDependentRecords(sqlCmd, recordId);
		sqlCmd.Clear();
		sqlCmd.Append(Module.dn<string>(3946088294u));
		sqlCmd.AppendFormat(Module.ds<string>(445751324u), entityName, Module.dq<string>(2182135618u));
		ClearReferences(sqlCmd, recordId);
		sqlCmd.Clear();
		sqlCmd.Append(Module.dr<string>(1641747282u));
		sqlCmd.AppendFormat(Module.dn<string>(1029598672u), entityName, Module.dq<string>(2182135618u));
		ClearReferences(sqlCmd, recordId);
	}

	/// <summary>
	/// Runs the delete action on all records of the related entities that refer to a record.
	/// </summary>
	/// <param name="entityName">Entity name.</param>
	/// <param name="recordId">Record Id.</param>
	public static void DeleteMatchingRecords(string entityName, string recordId)
	{
		// The delete action runs directly rather than through ExecuteSuppressed, so no ThreadScope
		// item is added around these deletes.
		StringBuilder sqlCmd = new StringBuilder();
		sqlCmd.Append(Module.dq<string>(2787714252u));
		sqlCmd.AppendFormat(Module.dp<string>(80511380u), entityName);
		Record action = ActionDirector.GetActionRecord(Module.dr<string>(1160068197u));
		// Each row names a related entity whose records refer to recordId.
		Record[] relations = DataAccess.QueryRecords(sqlCmd, entityName);
		foreach (Record relation in relations)
		{
			string relatedEntity = relation.GetFieldValue(Module.dr<string>(3179421401u)) as string;
			sqlCmd.Clear();
			sqlCmd.AppendFormat(Module.dq<string>(2378285823u), relatedEntity, recordId);
			Record[] relatedRecords = DataAccess.QueryRecords(sqlCmd, relatedEntity);
			foreach (Record relatedRecord in relatedRecords)
			{
				ActionDirector.Execute(action, relatedRecord, false);
			}
		}
	}

	/// <summary>
	/// Deletes records that depend on a record.
	/// </summary>
	/// <param name="sqlCmd">Relation query.</param>
	/// <param name="recordId">Record Id.</param>
	private static void DeleteDependentRecords(StringBuilder sqlCmd, string recordId)
	{
		// The relation rows are read once, and the delete action record is fetched once per call.
		Record[] relations = DataAccess.QueryRecords(sqlCmd, Module.dq<string>(876834636u));
		Record action = ActionDirector.GetActionRecord(Module.ds<string>(2266142069u));
		foreach (Record relation in relations)
		{
			string relatedEntity = relation.GetFieldValue(Module.dr<string>(1367426793u)) as string;
			string relatedField = relation.GetFieldValue(Module.dr<string>(4155562661u)) as string;
			// A separate builder is used, so the caller's builder keeps its relation query.
			StringBuilder relatedCmd = new StringBuilder();
			relatedCmd.AppendFormat(Module.dq<string>(764118516u), relatedEntity, relatedField, recordId);
			Record[] relatedRecords = DataAccess.QueryRecords(relatedCmd, relatedEntity);
			// Without the ThreadScope item, each dependent record has its own dependents removed
			// first, depth first, before it is deleted itself. With the item present, only the
			// direct dependents are deleted.
			if (!ThreadScope.Items.ContainsKey(Module.dp<string>(4059084419u)))
			{
				foreach (Record relatedRecord in relatedRecords)
				{
					ClearRelatedRecords(relatedEntity, relatedRecord.GetRecordId());
					ExecuteSuppressed(action, relatedRecord);
				}
			}
			else
			{
				foreach (Record relatedRecord in relatedRecords)
				{
					ExecuteSuppressed(action, relatedRecord);
				}
			}
		}
	}

	/// <summary>
	/// Clears the fields of other records that refer to a record.
	/// </summary>
	/// <param name="sqlCmd">Relation query.</param>
	/// <param name="recordId">Record Id.</param>
	private static void ClearReferences(StringBuilder sqlCmd, string recordId)
	{
		Record[] relations = DataAccess.QueryRecords(sqlCmd, Module.ds<string>(1436254041u));
		foreach (Record relation in relations)
		{
			string relatedEntity = relation.GetFieldValue(Module.ds<string>(1276759513u)) as string;
			string relatedField = relation.GetFieldValue(Module.dq<string>(574265920u)) as string;
			// The relation rows are already in an array, so the builder can be reused for the
			// record query.
			sqlCmd.Clear();
			sqlCmd.AppendFormat(Module.ds<string>(2738564257u), relatedEntity, relatedField, recordId);
			// The action record is fetched again for each relation.
			Record action = ActionDirector.GetActionRecord(Module.dn<string>(2963500288u));
			Record[] relatedRecords = DataAccess.QueryRecords(sqlCmd, relatedEntity);
			foreach (Record relatedRecord in relatedRecords)
			{
				// Keeps only the record's first field and the reference field set to null, so the
				// action writes just that column.
				relatedRecord.Fields = new Field[2]
				{
					relatedRecord.Fields[0],
					new Field()
					{
						Key = relatedField,
						Value = null
					}
				};
				ExecuteSuppressed(action, relatedRecord);
			}
		}
	}
	#endregion

	#region Protection
	/// <summary>
	/// Throws when a protected record may not be deleted.
	/// </summary>
	/// <param name="entity">Record.</param>
	public static void ValidateDeleteAllowed(Record entity)
	{
		// The entity name is upper-cased, so the prefix check ignores case.
		string upperName = entity.EntityName.ToUpperInvariant();
		if (upperName.StartsWith(Module.dr<string>(978384572u), StringComparison.Ordinal)
			|| upperName.StartsWith(Module.dq<string>(855615018u), StringComparison.Ordinal))
		{
			string ownerValue = entity.GetFieldValue(Module.dq<string>(1610492601u)) as string;
			// Deletion is refused only when the owner field has a value, the entity has column
			// rules and RecordQueries.IsEnabled accepts the owner value.
			if (!string.IsNullOrEmpty(ownerValue) && RecordImporter.ColumnRules.ContainsKey(entity.EntityName) && RecordQueries.IsEnabled(ownerValue))
			{
				throw new AccessViolationException(Module.dr<string>(94009848u) + entity.EntityName + Module.dr<string>(947433090u));
			}
		}
	}

	/// <summary>
	/// Throws when a protected record may not be changed.
	/// </summary>
	/// <param name="entityName">Entity name.</param>
	/// <param name="recordId">Record Id.</param>
	public static void ValidateUpdateAllowed(string entityName, string recordId)
	{
		// The name is upper-cased before the ordinal prefix checks.
		string upperName = entityName.ToUpperInvariant();
		if (upperName.StartsWith(Module.ds<string>(2631659212u), StringComparison.Ordinal)
			|| upperName.StartsWith(Module.dp<string>(2359470789u), StringComparison.Ordinal))
		{
			// One exact entity name is exempt. For the others, the update is refused when the
			// entity has column rules and RecordQueries.IsAllowedFor returns true for the record.
			if (!upperName.Equals(Module.dq<string>(2081132312u), StringComparison.Ordinal)
				&& RecordImporter.ColumnRules.ContainsKey(entityName)
				&& RecordQueries.IsAllowedFor(entityName, recordId))
			{
				throw new AccessViolationException(Module.dp<string>(348174142u) + entityName + Module.ds<string>(3253798546u));
			}
		}
	}
	#endregion
	#endregion
}
