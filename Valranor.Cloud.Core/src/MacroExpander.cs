/*
 * Expands field macros in template text and resolves wildcard field values on a record, building
 * field expressions from entity and field metadata read with DataAccess queries. ExpandTemplate
 * finds regex matches and skips any macro that already has a stored record. It picks the value,
 * flag or lookup evaluator by the match's uppercase prefix and inserts the result in front of the
 * macro text. Each evaluator treats a token made of the entity name plus a suffix as entity-level;
 * other tokens go to ResolveFieldExpression. That method branches on field type and follows
 * lookups through ResolveLookupTarget and multi-entity relations through
 * BuildRelatedFieldsExpression. Two wildcard expressions per entity are cached in
 * NamedCache.Current under case-insensitive keys.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Valranor.Cloud.Toolkit.Data;

/// <summary>
/// Expands field macros in templates.
/// </summary>
internal static class MacroExpander
{
    /// <summary>
    /// Regular expression for finding macros.
    /// </summary>
    private static readonly Regex MacroRegex = new Regex(Module.dn<string>(1579735322u), RegexOptions.IgnoreCase);

    /// <summary>
    /// Replaces a single wildcard value on the record by its field expression.
    /// </summary>
    /// <param name="record">Record to resolve</param>
    /// <returns>The resolved record</returns>
    /// <exception cref="ArgumentException">If the value is missing or still holds a wildcard</exception>
    public static Record ResolveRecordValue(Record record)
    {
        // The value must be a non-empty string; a non-string field value also ends up null here
        // through the as cast and is rejected.
        var value = record.GetFieldValue(Module.dr<string>(3099785209u)) as string;
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException(Module.ds<string>(3229421048u));
        }

        // Every occurrence of this constant is removed before the wildcard test, so only the
        // remaining text counts toward the one-character check below.
        value = value.Replace(Module.dr<string>(3652886618u), "");
        // Only a value that is exactly one character long after the removal is expanded: "*"
        // becomes the all-fields expression and "!" the single-field expression, while any other
        // single character is kept as it is.
        if (value.Length == 1)
        {
            if (value[0] == '*')
            {
                value = BuildAllFieldsExpression(record.EntityName);
            }
            else if (value[0] == '!')
            {
                value = BuildSingleFieldExpression(record.EntityName);
            }
        }

        // A wildcard that survives expansion is rejected. For example, "a*" has length 2, is not
        // expanded, and throws here with the same message as an empty value.
        if (value.IndexOfAny(new[] { '*', '!' }) > -1)
        {
            throw new ArgumentException(Module.ds<string>(3229421048u));
        }

        // The resolved text overwrites the same field it was read from, and the same record
        // instance is returned.
        record.SetFieldValue(Module.dr<string>(3099785209u), value, false);
        return record;
    }

    /// <summary>
    /// Expands all macros of a template.
    /// </summary>
    /// <param name="entityName">Name of the entity</param>
    /// <param name="text">Template text</param>
    /// <param name="expandedMacros">Macros which were expanded and their values</param>
    /// <returns>Template with the macros expanded</returns>
    public static string ExpandTemplate(string entityName, string text, out IDictionary<string, string> expandedMacros)
    {
        // A new dictionary is created on every call, so the caller only sees the macros expanded
        // by this call.
        expandedMacros = new Dictionary<string, string>();
        // All matches are collected from the unmodified text, so their Index values refer to the
        // original positions, and offset is needed to map them onto the growing text.
        var matches = MacroRegex.Matches(text);
        var offset = 0;
        foreach (Match match in matches)
        {
            // A macro that already has a stored record for this entity is left untouched and is
            // not added to expandedMacros.
            if (!MacroRecordExists(entityName, match.Value))
            {
                // The token is the match with its first nine characters dropped; for example, a
                // 15-character match gives a 6-character token.
                var token = match.Value.Substring(9);
                // The match is uppercased so that the ordinal prefix tests below also hold for
                // lower-case input, which the case-insensitive regex accepts.
                var macro = match.Value.ToUpperInvariant();
                // This default is kept when none of the three prefixes matches.
                var value = Module.dq<string>(4086959187u);
                if (macro.StartsWith(Module.dp<string>(2009313558u), StringComparison.Ordinal))
                {
                    value = EvaluateValueMacro(entityName, token);
                }
                else if (macro.StartsWith(Module.dr<string>(3282991908u), StringComparison.Ordinal))
                {
                    value = EvaluateFlagMacro(entityName, token);
                }
                else if (macro.StartsWith(Module.dr<string>(1007377816u), StringComparison.Ordinal))
                {
                    value = EvaluateLookupMacro(entityName, token);
                }

                // end is the position just past the macro in the edited text; anything beyond it
                // is carried over unchanged.
                var end = match.Index + match.Value.Length + offset;
                // The macro is replaced by the value, a constant, and then the macro text itself,
                // so the original macro stays in the text right after its expansion.
                text = string.Concat(
                    text.Substring(0, match.Index + offset),
                    value,
                    Module.dr<string>(1562437463u),
                    match.Value,
                    text.Length > end ? text.Substring(end) : "");
                // offset grows by the value length plus 4 after each insertion. For example, a
                // match at index 10 with value "abc" sets offset to 7, so a later match at
                // original index 30 is cut at 37.
                offset += value.Length + 4;
                // If the same macro text appears more than once, the dictionary keeps the value
                // from its last occurrence.
                expandedMacros[match.Value] = value;
            }
        }

        return text;
    }

    /// <summary>
    /// Builds the expression of the single field of an entity.
    /// </summary>
    /// <param name="entityName">Name of the entity</param>
    /// <returns>The field expression</returns>
    private static string BuildSingleFieldExpression(string entityName)
    {
        // Uppercasing the entity name makes differently cased names share one cache entry.
        var cacheKey = Module.dp<string>(4131599874u) + entityName.ToUpperInvariant();
        object cachedValue;
        if (NamedCache.Current.TryGetItem(cacheKey, out cachedValue))
        {
            // A hit returns the stored string without querying again.
            return cachedValue as string;
        }

        var query = new StringBuilder(Module.dp<string>(488436872u));
        query.AppendFormat(Module.ds<string>(1971530511u), EscapeSql(entityName));
        var record = DataAccess.QuerySingleRecord(query, Module.ds<string>(1631879943u));
        string result;
        // When no row or no columns come back, a default expression is formatted from the entity
        // name.
        if (record == null || record.Fields == null || record.Fields.Length == 0)
        {
            result = string.Format(Module.dq<string>(3234728695u), entityName);
        }
        else if (!string.IsNullOrEmpty(result = record.Fields[0].Value as string))
        {
            // The condition above assigns result from the first column, so this branch runs only
            // when that column holds a non-empty string, which is then wrapped with the entity
            // name.
            result = string.Concat(
                Module.dq<string>(4052141166u),
                entityName,
                Module.ds<string>(3343257235u),
                result,
                Module.dp<string>(2554396769u));
        }
        else
        {
            // A row whose first column is empty or not a string yields null. ResolveRecordValue
            // then passes that null to IndexOfAny.
            result = null;
        }

        // The result is stored even when it is null.
        NamedCache.Current[cacheKey] = result;
        return result;
    }

    /// <summary>
    /// Builds the expression listing all fields of an entity.
    /// </summary>
    /// <param name="entityName">Name of the entity</param>
    /// <returns>The field list expression</returns>
    private static string BuildAllFieldsExpression(string entityName)
    {
        // Same case-insensitive keying as the single-field cache, with a different constant prefix
        // so the two expressions do not collide.
        var cacheKey = Module.dq<string>(4137460840u) + entityName.ToUpperInvariant();
        object cachedValue;
        if (NamedCache.Current.TryGetItem(cacheKey, out cachedValue))
        {
            return cachedValue as string;
        }

        var query = new StringBuilder(Module.ds<string>(1827255430u));
        query.AppendFormat(Module.dp<string>(2845343897u), EscapeSql(entityName));
        // Each returned row contributes its first column as one field name.
        var records = DataAccess.QueryRecords(query, Module.ds<string>(1631879943u));
        var expression = new StringBuilder();
        // For each row, this appends the quoted entity name, a separator, the field name from
        // column 0 and a trailing separator. With zero rows, only the closing part added below
        // remains.
        for (var i = 0; i < records.Length; i++)
        {
            expression.Append('"');
            expression.Append(entityName);
            expression.Append(Module.dr<string>(1294372604u));
            expression.Append('"');
            expression.Append(records[i].Fields[0].Value);
            expression.Append(Module.dn<string>(2416007284u));
        }

        // A closing part containing the entity name is appended after the per-field entries.
        expression.AppendFormat(Module.dp<string>(154690004u), entityName);
        var result = expression.ToString();
        // The expression is cached, so later rows added for the entity are not reflected until the
        // cache entry is replaced.
        NamedCache.Current[cacheKey] = result;
        return result;
    }

    /// <summary>
    /// Checks whether a record exists for the macro of an entity.
    /// </summary>
    /// <param name="entityName">Name of the entity</param>
    /// <param name="macro">The macro</param>
    /// <returns>True if such a record exists</returns>
    private static bool MacroRecordExists(string entityName, string macro)
    {
        var query = new StringBuilder();
        // Both the entity name and the full macro text are escaped before they go into the count
        // query.
        query.AppendFormat(Module.dn<string>(469716858u), EscapeSql(entityName), EscapeSql(macro));
        var count = DataAccess.ExecuteScalarInt(query);
        // Any positive count counts as existing; zero or a negative result counts as absent.
        return count > 0;
    }

    /// <summary>
    /// Evaluates a value macro.
    /// </summary>
    /// <param name="entityName">Name of the entity</param>
    /// <param name="token">Field token of the macro</param>
    /// <returns>The evaluated value</returns>
    private static string EvaluateValueMacro(string entityName, string token)
    {
        // Only a token equal to the entity name plus this suffix, compared without case, is
        // handled at entity level; every other token is resolved as a field.
        if (!token.Equals(entityName + Module.dp<string>(3541611100u), StringComparison.OrdinalIgnoreCase))
        {
            return ResolveFieldExpression(entityName, token, Module.dp<string>(3830673732u), Module.ds<string>(1586590518u));
        }

        // Reads the entity record with a fixed column list; a missing record makes the token
        // itself the result.
        var entityRecord = QueryEntityRecord(entityName, Module.dr<string>(1930156353u));
        if (entityRecord == null)
        {
            return token;
        }

        var primaryField = entityRecord.GetFieldValue(Module.dn<string>(334580140u)) as string;
        var definition = entityRecord.GetFieldValue(Module.dr<string>(3263300442u)) as string;
        var hiddenFields = RecordQueries.GetDistinctNames(definition, Module.dn<string>(2027141441u));
        // The hidden-name check runs before the empty check, so a hidden primary field yields the
        // constant rather than the token.
        if (hiddenFields.Contains(primaryField))
        {
            return Module.dr<string>(607837116u);
        }

        // An entity without a primary field name falls back to the raw token.
        if (string.IsNullOrEmpty(primaryField))
        {
            return token;
        }

        return primaryField;
    }

    /// <summary>
    /// Evaluates a flag macro.
    /// </summary>
    /// <param name="entityName">Name of the entity</param>
    /// <param name="token">Field token of the macro</param>
    /// <returns>The evaluated value</returns>
    private static string EvaluateFlagMacro(string entityName, string token)
    {
        // The flag and lookup evaluators share this suffix for their entity-level case.
        if (!token.Equals(entityName + Module.dr<string>(2741259306u), StringComparison.OrdinalIgnoreCase))
        {
            return ResolveFieldExpression(entityName, token, Module.ds<string>(127632014u), Module.dr<string>(2627190320u));
        }

        var entityRecord = QueryEntityRecord(entityName, Module.ds<string>(3386069336u));
        if (entityRecord == null)
        {
            return token;
        }

        var definition = entityRecord.GetFieldValue(Module.dq<string>(389387327u)) as string;
        // The names parsed from the entity definition decide between two constant results.
        var names = RecordQueries.GetDistinctNames(definition, Module.dr<string>(4063578543u));
        // The name looked up here is the same constant that the field branch above passes as the
        // format argument.
        if (!names.Contains(Module.ds<string>(127632014u)))
        {
            return Module.dq<string>(3762288449u);
        }

        return Module.dp<string>(1070830722u);
    }

    /// <summary>
    /// Evaluates a lookup macro.
    /// </summary>
    /// <param name="entityName">Name of the entity</param>
    /// <param name="token">Field token of the macro</param>
    /// <returns>The evaluated value</returns>
    private static string EvaluateLookupMacro(string entityName, string token)
    {
        // The entity-level lookup needs no query: it wraps the entity name between two constants.
        if (token.Equals(entityName + Module.dr<string>(2741259306u), StringComparison.OrdinalIgnoreCase))
        {
            return Module.dr<string>(3007257136u) + entityName + Module.dp<string>(3644784518u);
        }

        // An unknown field makes the token itself the result.
        var fieldRecord = QueryFieldRecord(entityName, token);
        if (fieldRecord == null)
        {
            return token;
        }

        var fieldType = (string)fieldRecord.GetFieldValue(Module.dq<string>(973305141u));
        // A field of any other type gives the same constant that ResolveFieldExpression returns
        // for unsupported types.
        if (!fieldType.Equals(Module.dn<string>(923317382u), StringComparison.OrdinalIgnoreCase))
        {
            return Module.dr<string>(1888923974u);
        }

        var lookupEntity = fieldRecord.GetFieldValue(Module.dn<string>(2985858940u)) as string;
        var lookupField = fieldRecord.GetFieldValue(Module.dq<string>(955294718u)) as string;
        string targetId;
        // Returns the target name from the lookup, which is null when neither lookup column is set
        // or no target row exists; the target id is discarded.
        return ResolveLookupTarget(lookupEntity, lookupField, out targetId);
    }

    /// <summary>
    /// Queries the entity record.
    /// </summary>
    /// <param name="entityName">Name of the entity</param>
    /// <param name="columns">Columns to read</param>
    /// <returns>The entity record or null</returns>
    private static Record QueryEntityRecord(string entityName, string columns)
    {
        var query = new StringBuilder();
        query.Append(Module.dp<string>(3293906366u));
        // The entity name is escaped, but columns is inserted as given; callers in this class pass
        // constant column lists.
        query.AppendFormat(Module.dr<string>(126049240u), EscapeSql(entityName), columns);
        return DataAccess.QuerySingleRecord(query, Module.dn<string>(2755093209u));
    }

    /// <summary>
    /// Resolves the expression of a field depending on its type.
    /// </summary>
    /// <param name="entityName">Name of the entity</param>
    /// <param name="fieldName">Name of the field</param>
    /// <param name="formatArgument">Argument for formatted fields</param>
    /// <param name="displayColumn">Column holding the display field of a lookup</param>
    /// <returns>The field expression</returns>
    private static string ResolveFieldExpression(string entityName, string fieldName, string formatArgument, string displayColumn)
    {
        // An unknown field resolves to its own name.
        var fieldRecord = QueryFieldRecord(entityName, fieldName);
        if (fieldRecord == null)
        {
            return fieldName;
        }

        var definition = fieldRecord.GetFieldValue(Module.dp<string>(404778828u)) as string;
        // Hidden names are parsed from the field's definition column.
        var hiddenFields = RecordQueries.GetDistinctNames(definition, Module.dn<string>(2027141441u));
        // For two specific entity names, one more name is treated as hidden.
        if (entityName.Equals(Module.dr<string>(3682858981u), StringComparison.OrdinalIgnoreCase)
            || entityName.Equals(Module.dn<string>(970980703u), StringComparison.OrdinalIgnoreCase))
        {
            hiddenFields.Add(Module.dn<string>(2478400690u));
        }

        // A hidden field yields the same constant that the entity-level value macro uses for a
        // hidden primary field.
        if (hiddenFields.Contains(fieldName))
        {
            return Module.dr<string>(607837116u);
        }

        // The type decides the branch. Three types produce an expression directly, any type other
        // than the fourth yields a constant, and the fourth is followed as a lookup.
        var fieldType = (string)fieldRecord.GetFieldValue(Module.dq<string>(973305141u));
        if (fieldType.Equals(Module.dp<string>(519815756u), StringComparison.OrdinalIgnoreCase))
        {
            var scriptName = fieldRecord.GetFieldValue(Module.dn<string>(1653912796u)) as string;
            if (string.IsNullOrEmpty(scriptName))
            {
                // A missing script name falls back to a default script, so a link is always
                // attempted for this type.
                scriptName = Module.dq<string>(2652134487u);
            }

            var link = new StringBuilder();
            AppendDisplayLink(link, scriptName, entityName, fieldName);
            return link.ToString();
        }

        // For this type, two stored values are formatted with the entity and field names; each
        // empty value is replaced by its own default.
        if (fieldType.Equals(Module.dq<string>(3039019692u), StringComparison.OrdinalIgnoreCase))
        {
            var firstValue = fieldRecord.GetFieldValue(Module.dq<string>(3683828367u)) as string;
            if (string.IsNullOrEmpty(firstValue))
            {
                firstValue = Module.ds<string>(3701223905u);
            }

            var secondValue = fieldRecord.GetFieldValue(Module.dp<string>(1873819008u)) as string;
            if (string.IsNullOrEmpty(secondValue))
            {
                secondValue = Module.ds<string>(3046418768u);
            }

            return string.Format(Module.dn<string>(3132174984u), entityName, fieldName, firstValue, secondValue);
        }

        // For this type, a stored format string is used when present; without one, the bare field
        // name is returned.
        if (fieldType.Equals(Module.dq<string>(566203503u), StringComparison.OrdinalIgnoreCase))
        {
            var format = fieldRecord.GetFieldValue(Module.ds<string>(1198435369u)) as string;
            if (!string.IsNullOrEmpty(format))
            {
                return string.Format(Module.dp<string>(2876722781u), entityName, fieldName, format, formatArgument);
            }

            return fieldName;
        }

        // This is reached only for types not handled above; from here on, the field is treated as
        // a lookup.
        if (!fieldType.Equals(Module.dp<string>(2859370170u), StringComparison.OrdinalIgnoreCase))
        {
            return Module.dr<string>(1888923974u);
        }

        // Convert.ToBoolean returns false for a null value, so a field without this flag takes the
        // single-target path.
        if (Convert.ToBoolean(fieldRecord.GetFieldValue(Module.dr<string>(3898213863u))))
        {
            var relationName = fieldRecord.GetFieldValue(Module.dn<string>(361094293u)) as string;
            return BuildRelatedFieldsExpression(relationName, fieldName);
        }

        // The single-target path resolves the lookup to a target entity name and id; without a
        // target name, the field name is returned.
        var lookupEntity = fieldRecord.GetFieldValue(Module.dp<string>(4101662832u)) as string;
        var lookupField = fieldRecord.GetFieldValue(Module.dr<string>(4165734767u)) as string;
        string targetId;
        var targetEntity = ResolveLookupTarget(lookupEntity, lookupField, out targetId);
        if (string.IsNullOrEmpty(targetEntity))
        {
            return fieldName;
        }

        bool isCached;
        // The target record's id comes from ResolveLookupTarget. The isCached flag decides whether
        // the state and hidden-name checks below run.
        var target = RecordQueries.TryGetRecord(targetId, out isCached);
        // When the record is reported as not cached, a missing record or an empty or matching
        // state stops with a constant, and the hidden names are reloaded for the target id. This
        // replaces the field-level list built earlier.
        if (!isCached)
        {
            if (target == null || target.Fields == null)
            {
                return Module.dq<string>(1351245525u);
            }

            var state = target.GetFieldValue(Module.dr<string>(464992468u)) as string;
            if (string.IsNullOrEmpty(state) || state.Equals(Module.dn<string>(823230497u), StringComparison.Ordinal))
            {
                return Module.ds<string>(3246867404u);
            }

            hiddenFields = RecordQueries.GetDistinctNames(targetId, Module.dq<string>(3929035838u));
        }
        else
        {
            // When the record is reported as cached, the target's hidden list starts empty.
            hiddenFields = new List<string>();
        }

        // As on the field side, two target entity names add one extra hidden name.
        if (targetEntity.Equals(Module.dn<string>(3200762795u), StringComparison.OrdinalIgnoreCase)
            || targetEntity.Equals(Module.dq<string>(776272532u), StringComparison.OrdinalIgnoreCase))
        {
            hiddenFields.Add(Module.dq<string>(2139375961u));
        }

        // displayColumn selects which column of the target holds the display field, so value and
        // flag macros can show different fields.
        var displayField = QueryRelatedFieldName(targetId, displayColumn);
        if (hiddenFields.Contains(displayField))
        {
            return Module.dn<string>(2261760302u);
        }

        // An expression is formatted only when both the target entity and its display field are
        // known; otherwise the field name is returned.
        if (!string.IsNullOrEmpty(targetEntity) && !string.IsNullOrEmpty(displayField))
        {
            return string.Format(Module.dp<string>(3963063271u), targetEntity, displayField, entityName, fieldName);
        }

        return fieldName;
    }

    /// <summary>
    /// Builds the expression of a field related to several entities.
    /// </summary>
    /// <param name="relationName">Name of the relation</param>
    /// <param name="fieldName">Name of the field</param>
    /// <returns>The field expression</returns>
    private static string BuildRelatedFieldsExpression(string relationName, string fieldName)
    {
        // Without a relation name there is nothing to expand, so the field name is returned.
        if (string.IsNullOrEmpty(relationName))
        {
            return fieldName;
        }

        var query = new StringBuilder();
        query.AppendFormat(Module.dr<string>(2391382435u), EscapeSql(relationName));
        // The relation row supplies the primary field used in every per-target condition and the
        // related entity whose rows are enumerated.
        var record = DataAccess.QuerySingleRecord(query, Module.ds<string>(1631879943u));
        var primaryField = record.GetFieldValue(Module.dn<string>(334580140u)) as string;
        var relatedEntity = record.GetFieldValue(Module.dr<string>(905983129u)) as string;
        if (string.IsNullOrEmpty(relatedEntity))
        {
            return fieldName;
        }

        // The same builder is cleared and reused for each following query.
        query.Clear();
        query.AppendFormat(Module.dq<string>(3235169897u), EscapeSql(relatedEntity));
        // Each related row's first column is a target id; with no rows, the field name is
        // returned.
        var relatedRecords = DataAccess.QueryRecords(query, Module.dn<string>(3197514407u));
        if (relatedRecords.Length < 1)
        {
            return fieldName;
        }

        // This condition prefix is identical for every target; each target appends its own id
        // after it.
        var condition = Module.dr<string>(3928947763u) + primaryField + Module.dp<string>(721394412u);
        var expression = new StringBuilder(Module.dq<string>(2551131181u));
        // Two strategies follow. When the request context is enabled, only the display-field row
        // is queried for each target. Otherwise, each target record is loaded first and checked
        // for state and hidden names.
        if (RequestContext.Current.IsEnabled)
        {
            // Targets with an empty id are skipped entirely, so they add no condition to the
            // expression.
            for (var i = 0; i < relatedRecords.Length; i++)
            {
                var relatedId = relatedRecords[i].Fields[0].Value as string;
                if (string.IsNullOrEmpty(relatedId))
                {
                    continue;
                }

                expression.Append(condition);
                expression.AppendFormat(Module.dr<string>(1468821480u), relatedId);
                query.Clear();
                query.Append(Module.ds<string>(4122664188u));
                query.AppendFormat(Module.dn<string>(3320564686u), EscapeSql(relatedId));
                // A missing row or an empty display field or entity name adds a fallback segment
                // built from the field name.
                record = DataAccess.QuerySingleRecord(query, Module.ds<string>(1631879943u));
                if (record == null)
                {
                    expression.AppendFormat(Module.dp<string>(3375679914u), fieldName);
                    continue;
                }

                var displayField = record.GetFieldValue(Module.dn<string>(1945033029u)) as string;
                var entityName = record.GetFieldValue(Module.dr<string>(3262321323u)) as string;
                if (string.IsNullOrEmpty(displayField) || string.IsNullOrEmpty(entityName))
                {
                    expression.AppendFormat(Module.dp<string>(3375679914u), fieldName);
                }
                else if ((entityName.Equals(Module.ds<string>(2915505141u), StringComparison.OrdinalIgnoreCase)
                        || entityName.Equals(Module.dn<string>(970980703u), StringComparison.OrdinalIgnoreCase))
                    && displayField.Equals(Module.dr<string>(4012391640u), StringComparison.OrdinalIgnoreCase))
                {
                    // One display field of two specific entities is replaced by a constant instead
                    // of a field reference.
                    expression.Append(Module.dq<string>(1351245525u));
                }
                else
                {
                    expression.AppendFormat(Module.dp<string>(3426074578u), displayField, entityName, fieldName);
                }
            }

            // The expression is closed with a part naming the field; each target contributes
            // exactly one segment between the opening constant and this close.
            expression.AppendFormat(Module.dr<string>(2268338044u), fieldName);
            return expression.ToString();
        }

        for (var i = 0; i < relatedRecords.Length; i++)
        {
            var relatedId = relatedRecords[i].Fields[0].Value as string;
            if (string.IsNullOrEmpty(relatedId))
            {
                continue;
            }

            expression.Append(condition);
            expression.AppendFormat(Module.dr<string>(1468821480u), relatedId);
            // A target whose record cannot be loaded gets a constant segment, but its condition is
            // still part of the expression.
            var relatedRecord = RecordQueries.GetRecord(relatedId);
            if (relatedRecord == null || relatedRecord.Fields == null)
            {
                expression.Append(Module.dq<string>(1351245525u));
                continue;
            }

            var state = relatedRecord.GetFieldValue(Module.dn<string>(1764271894u)) as string;
            // An empty state, or one equal to this constant, hides the target, using the same
            // constant as hidden fields elsewhere.
            if (string.IsNullOrEmpty(state) || state.Equals(Module.dq<string>(2030310238u), StringComparison.Ordinal))
            {
                expression.Append(Module.dr<string>(607837116u));
                continue;
            }

            // Hidden names are read per target id, so each target can hide its own display field.
            var hiddenFields = RecordQueries.GetDistinctNames(relatedId, Module.dq<string>(3929035838u));
            query.Clear();
            query.Append(Module.ds<string>(4122664188u));
            query.AppendFormat(Module.ds<string>(384504620u), EscapeSql(relatedId));
            // This query uses a different column list from the enabled branch and reads the entity
            // name from a different column.
            record = DataAccess.QuerySingleRecord(query, Module.dn<string>(2755093209u));
            if (record == null)
            {
                expression.AppendFormat(Module.dr<string>(1499555380u), fieldName);
                continue;
            }

            var displayField = record.GetFieldValue(Module.dn<string>(1945033029u)) as string;
            var entityName = record.GetFieldValue(Module.dp<string>(332263373u)) as string;
            if (string.IsNullOrEmpty(displayField) || string.IsNullOrEmpty(entityName))
            {
                expression.AppendFormat(Module.dr<string>(1499555380u), fieldName);
            }
            else if (hiddenFields.Contains(displayField))
            {
                // A hidden display field gets a constant, and this check takes precedence over the
                // special entity case below.
                expression.Append(Module.dq<string>(1351245525u));
            }
            else if ((entityName.Equals(Module.dr<string>(3682858981u), StringComparison.OrdinalIgnoreCase)
                    || entityName.Equals(Module.dp<string>(2878164623u), StringComparison.OrdinalIgnoreCase))
                && displayField.Equals(Module.dq<string>(2139375961u), StringComparison.OrdinalIgnoreCase))
            {
                expression.Append(Module.dr<string>(607837116u));
            }
            else
            {
                expression.AppendFormat(Module.ds<string>(1895433276u), displayField, entityName, fieldName);
            }
        }

        // The closing part here differs from the one used in the enabled branch.
        expression.AppendFormat(Module.dq<string>(2360396181u), fieldName);
        return expression.ToString();
    }

    /// <summary>
    /// Appends the display link of a field built from a cached script.
    /// </summary>
    /// <param name="builder">Builder to append to</param>
    /// <param name="scriptName">Name of the script</param>
    /// <param name="entityName">Name of the entity</param>
    /// <param name="fieldName">Name of the field</param>
    public static void AppendDisplayLink(StringBuilder builder, string scriptName, string entityName, string fieldName)
    {
        // The template is looked up under the script name plus a suffix; without a template, the
        // bare field name is appended.
        var template = CommandScripts.LookupCachedValue(scriptName + Module.ds<string>(647689037u));
        if (string.IsNullOrEmpty(template))
        {
            builder.Append(fieldName);
            return;
        }

        // The mode is read from thread-scoped items when set there; otherwise a default mode is
        // used.
        var mode = ThreadScope.Items.ContainsKey(Module.dn<string>(1390740878u))
            ? (string)ThreadScope.Items[Module.dn<string>(1390740878u)]
            : Module.dn<string>(4010218233u);
        builder.Append(template);
        // StringBuilder.Replace works on the whole builder, so placeholders already in it before
        // this call are replaced as well as those in the appended template.
        builder.Replace(Module.dn<string>(3583131862u), mode);
        builder.Replace(Module.ds<string>(315338527u), entityName);
        builder.Replace(Module.dp<string>(1653945493u), fieldName);
    }

    /// <summary>
    /// Queries the record describing a field.
    /// </summary>
    /// <param name="entityName">Name of the entity</param>
    /// <param name="fieldName">Name of the field</param>
    /// <returns>The field record or null</returns>
    private static Record QueryFieldRecord(string entityName, string fieldName)
    {
        var query = new StringBuilder(Module.dp<string>(568547251u));
        // Both the entity name and the field name are escaped; the result is a single row or null.
        query.AppendFormat(Module.ds<string>(90881309u), EscapeSql(entityName), EscapeSql(fieldName));
        return DataAccess.QuerySingleRecord(query, Module.dq<string>(1707845510u));
    }

    /// <summary>
    /// Resolves the target of a lookup.
    /// </summary>
    /// <param name="lookupEntity">Entity of the lookup</param>
    /// <param name="lookupField">Field of the lookup</param>
    /// <param name="targetId">Id of the target</param>
    /// <returns>Name of the target or null</returns>
    private static string ResolveLookupTarget(string lookupEntity, string lookupField, out string targetId)
    {
        // targetId is cleared first, so every early return leaves it null.
        targetId = null;
        var query = new StringBuilder(Module.dr<string>(3067854608u));
        // The lookup entity takes precedence; the lookup field is used only when the entity is
        // empty, and with both empty there is no query.
        if (!string.IsNullOrEmpty(lookupEntity))
        {
            query.AppendFormat(Module.dp<string>(1454972254u), EscapeSql(lookupEntity), Module.dr<string>(1890120675u));
        }
        else
        {
            if (string.IsNullOrEmpty(lookupField))
            {
                return null;
            }

            query.AppendFormat(Module.ds<string>(1875140680u), EscapeSql(lookupField), Module.dn<string>(3433869801u));
        }

        // A row is expected to carry the target id in column 0 and the target name in column 1.
        var record = DataAccess.QuerySingleRecord(query, Module.ds<string>(141243883u));
        if (record == null)
        {
            return null;
        }

        targetId = record.Fields[0].Value as string;
        return record.Fields[1].Value as string;
    }

    /// <summary>
    /// Queries the name of a related field.
    /// </summary>
    /// <param name="targetId">Id of the target</param>
    /// <param name="column">Column holding the field</param>
    /// <returns>Name of the field or null</returns>
    private static string QueryRelatedFieldName(string targetId, string column)
    {
        var query = new StringBuilder(Module.dq<string>(375468503u));
        // The target id is escaped, while column is inserted as given; callers pass constant
        // column names.
        query.AppendFormat(Module.dr<string>(1704520574u), EscapeSql(targetId), column);
        var record = DataAccess.QuerySingleRecord(query, Module.dp<string>(2176907913u));
        if (record == null)
        {
            return null;
        }

        // Only the first column is read, and a non-string value yields null.
        return record.Fields[0].Value as string;
    }

    /// <summary>
    /// Escapes a value for use inside a SQL text literal.
    /// </summary>
    /// <param name="value">Value to escape</param>
    /// <returns>The escaped value</returns>
    private static string EscapeSql(string value)
    {
        // Each single quote is doubled, so "a'b" becomes "a''b". A null input returns null, which
        // AppendFormat then inserts as empty text.
        return value?.Replace("'", "''");
    }
}
