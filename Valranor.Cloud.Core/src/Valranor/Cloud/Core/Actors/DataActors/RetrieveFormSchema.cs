/*
 * Builds a DataSheet that tells a client how to lay out one entity's form: the field rows, the
 * field names, two lists of distinct names, script URLs and three blocks of script text. Validate
 * runs first, checking that an id exists and assigning the entity key on the record that Perform
 * then reads. Perform orders the field query one way for the basic-info form and another way for a
 * named form, which it looks up first. It then reuses a single StringBuilder for the pre, post and
 * assist script queries, swapping a filter in and out at a saved position. All script URLs go into
 * one shared list.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Valranor.Cloud.Core.Actors.DataActors {
    internal partial class RetrieveFormSchema : IRecordProcessor, IRecordValidator {
        /// <summary>
        /// Base query for form scripts. It must stay at the very start of the builder, because
        /// _fromPos is an offset into this text. Later filters are appended after its WHERE clause.
        /// </summary>
        private static readonly string _selectFormScriptPrefix
            = @"SELECT fo.ScriptName, fo.ScriptBytes, fo.AssistScripts 
            FROM Form AS fo 
            INNER JOIN Entity AS e ON fo.HandledBy = e.EntityId 
            WHERE e.Name = @entityName AND fo.AliasName = @formName ";

        private static readonly int _fromPos
            = _selectFormScriptPrefix.IndexOf("FROM", StringComparison.Ordinal);

        /// <summary>
        /// Rejects a record that has no fields or no "id" value. AssignEntityKey then changes the
        /// record in place, and the same instance is returned for Perform.
        /// </summary>
        public Toolkit.Data.Record Validate(Toolkit.Data.Record data) {
            if (data.Fields == null || data.GetFieldValue("id") == null)
                throw new ArgumentException(_errParamRecord);

            SqlQueryBuilder.AssignEntityKey(data);

            return data;
        }

        public object Perform(Toolkit.Data.Record data) {
            string entityName = data.GetFieldValue("name") as string;
            string formName = data.GetFieldValue("formName") as string;
            string entityId = null;
            string scriptPrefix = null;
            string assistScripts = null;
            bool isBasicInfoForm = false;

            StringBuilder tmpSql = new StringBuilder();
            tmpSql.Append("SELECT e.EntityId, e.PrimaryKeyColumn, e.StateCodeColumn, e.OrderBy, depInfo.ParentEntity, preDepInfo.ParentEntity ");
            tmpSql.Append(desiredFields);
            tmpSql.Append("FROM (Entity AS e LEFT JOIN EntityInheritance AS ei ON e.EntityId = ei.EntityId) ");
            // Matches either the entity's own name or an inheritance alias. EscapeSql doubles
            // quotes so the value fits inside the literal.
            tmpSql.AppendFormat("WHERE (e.Name = '{0}' OR ei.Alias = '{0}') ", EscapeSql(entityName));

            // The basic-info form needs no form lookup, so entityId, scriptPrefix and
            // assistScripts stay null in the schema.
            if (formName != null && formName == _basicInfoFormName) {
                tmpSql.Append(_selectBasicInfoFieldOrder);
                isBasicInfoForm = true;
            } else {
                StringBuilder formSql = new StringBuilder(_selectFormPrefix);
                formSql.AppendFormat(_selectFormSuffix, EscapeSql(entityName), EscapeSql(formName));
                // A named form must exist; otherwise the request fails with _errFormNotFound
                // before any field rows are read.
                Toolkit.Data.Record formRecord = DataAccess.QuerySingleRecord(formSql, "DataRecords");
                if (formRecord == null)
                    throw new ArgumentException(_errFormNotFound);

                string fieldList = formRecord.GetFieldValue(_formFieldListColumn) as string;
                if (string.IsNullOrEmpty(fieldList)) {
                    tmpSql.Append(_selectDefaultFieldOrder);
                } else {
                    // The field list is pipe-delimited, and edge pipes may be present. For
                    // example, "|A|B|" becomes ["A","B"]. A is added with CASE index 0 and B with
                    // index 1, so the fields sort in the order the list gives. Split always yields
                    // at least one element, so the loop runs at least once.
                    string[] fieldNames = fieldList.Trim('|').Split('|');
                    tmpSql.Append(_selectFieldOrderPrefix);
                    StringBuilder orderSql = new StringBuilder(_orderCasePrefix);
                    for (int i = 0; i < fieldNames.Length; i++) {
                        tmpSql.AppendFormat(_fieldNameItem, fieldNames[i]);
                        orderSql.AppendFormat(_orderCaseItem, fieldNames[i], i);
                    }
                    // Drops the last character written by the loop before the suffix closes the
                    // select list.
                    tmpSql.Remove(tmpSql.Length - 1, 1);
                    tmpSql.Append(_selectFieldOrderSuffix);
                    orderSql.Append(_orderCaseSuffix);
                    tmpSql.Append(orderSql);
                    tmpSql.Append(_orderByTail);
                }

                entityId = formRecord.GetFieldValue(_formEntityIdColumn) as string;
                scriptPrefix = formRecord.GetFieldValue(_formScriptPrefixColumn) as string;
                // A true flag stores _assistScriptsValue in the schema. Any other value leaves the
                // slot null.
                assistScripts = Convert.ToBoolean(formRecord.GetFieldValue(_formAssistColumn)) ? _assistScriptsValue : null;
            }

            string[][] rows = DataAccess.QueryStringRows(tmpSql, "DataRows");
            // Only the fourth column (e.OrderBy in the select) is rewritten, and only when it
            // starts with the server-value prefix. Other rows are left unchanged.
            foreach (string[] row in rows) {
                string value = row[3];
                if (!string.IsNullOrEmpty(value) && value.StartsWith(_serverValuePrefix, StringComparison.Ordinal))
                    row[3] = RelationRules.ResolveServerValue(value, 2);
            }

            // Schema slots hold: [0] the result column names with the alias prefix stripped, [1]
            // the entity field names plus six trailing values, [2] and [3] the distinct name
            // lists, [4] the script URLs, and [5] the pre, assist and post script text.
            string[][] schema = new string[6][];
            schema[0] = desiredFields.Replace(_fieldAliasPrefix, string.Empty).Split(',');

            List<string> allFields = SqlQueryBuilder.GetFieldNameList(entityName);
            tmpSql.Clear();
            tmpSql.Append("SELECT f.FieldMaxLength FROM Field AS f ");
            tmpSql.AppendFormat("WHERE f.EntityId = '{0}' AND f.Name = 'lastscannedstatus' ", EscapeSql(entityName));

            string fieldTmp = DataAccess.ExecuteScalar(tmpSql) as string;
            // The six trailing values sit in fixed positions after the field names. The nulls keep
            // the other four in place.
            allFields.AddRange(new string[] { entityId, null, scriptPrefix, null, fieldTmp, assistScripts });
            schema[1] = allFields.ToArray();

            List<string> primaryNames = RecordQueries.GetDistinctNames(entityName, _primaryNamesKey);
            List<string> secondaryNames = RecordQueries.GetDistinctNames(entityName, _secondaryNamesKey);
            // The check uses the record's EntityName, not the "name" field, and compares
            // case-insensitively. The special field is added to both lists.
            if (data.EntityName.Equals(_specialEntityName, StringComparison.OrdinalIgnoreCase)) {
                primaryNames.Add(_specialFieldName);
                secondaryNames.Add(_specialFieldName);
            }
            schema[2] = primaryNames.ToArray();
            schema[3] = secondaryNames.ToArray();

            List<string> scriptUrls = new List<string>();
            StringBuilder assistScript = new StringBuilder();
            StringBuilder assistNames = new StringBuilder();

            tmpSql.Clear();
            // The query is rebuilt from the prefix after Clear, so _fromPos still points at FROM.
            tmpSql.Append(_selectFormScriptPrefix);
            tmpSql.AppendFormat(_formScriptEntityFilter, EscapeSql(entityName));
            if (isBasicInfoForm) {
                tmpSql.Append(_basicFormScriptFilter);
            } else {
                tmpSql.Append(_formScriptJoin);
                tmpSql.AppendFormat(_formScriptFormFilter, EscapeSql(formName), EscapeSql(entityName));
            }
            tmpSql.Append(_formScriptCondition);

            // Each pass appends its filter at filterPos, runs, and removes exactly that many
            // characters. Nothing is inserted before filterPos until after the post pass, so each
            // removal hits the right text. The column insert at _fromPos comes last, once
            // filterPos is no longer needed.
            int filterPos = tmpSql.Length;
            tmpSql.Append(_preScriptFilter);
            StringBuilder preScripts = GetScript(tmpSql, scriptUrls);
            tmpSql.Remove(filterPos, _preScriptFilter.Length);
            tmpSql.Append(_postScriptFilter);
            StringBuilder postScripts = GetScript(tmpSql, scriptUrls);
            tmpSql.Remove(filterPos, _postScriptFilter.Length);
            tmpSql.Append(_assistScriptFilter);
            tmpSql.Insert(_fromPos, _assistScriptColumn);

            Toolkit.Data.Record[] assistRecords = DataAccess.QueryRecords(tmpSql, "DataRecords");
            Dictionary<string, StringBuilder> assistGroups = new Dictionary<string, StringBuilder>();
            // Assist rows are grouped by their third field, and scripts in the same group are
            // concatenated in query order. A row with an empty group name is skipped entirely,
            // including its URL.
            foreach (Toolkit.Data.Record assist in assistRecords) {
                string script = assist.Fields[0].Value as string;
                string scriptUrl = assist.Fields[1].Value as string;
                string groupName = assist.Fields[2].Value as string;
                if (!string.IsNullOrEmpty(groupName)) {
                    StringBuilder groupScript = new StringBuilder();
                    if (!assistGroups.ContainsKey(groupName)) {
                        groupScript.Append(script);
                        assistGroups.Add(groupName, groupScript);
                    } else {
                        groupScript = assistGroups[groupName];
                        groupScript.Append(script);
                        assistGroups[groupName] = groupScript;
                    }

                    if (!string.IsNullOrEmpty(scriptUrl) && !scriptUrls.Contains(scriptUrl))
                        scriptUrls.Add(scriptUrl);
                }
            }

            // Each group becomes a head, an opening, its scripts and a closing. All group names
            // are appended once, after every group body.
            foreach (KeyValuePair<string, StringBuilder> group in assistGroups) {
                assistScript.AppendFormat(_assistGroupHead, group.Key);
                assistScript.Append(_assistGroupOpen);
                assistScript.Append(group.Value);
                assistScript.Append(_assistGroupClose);
                assistNames.AppendFormat(_assistGroupName, group.Key);
            }
            assistScript.Append(assistNames);

            schema[4] = scriptUrls.ToArray();
            schema[5] = new string[] { preScripts.ToString(), assistScript.ToString(), postScripts.ToString() };

            Toolkit.Data.DataSheet dataSheet = new Toolkit.Data.DataSheet();
            dataSheet.Schema = schema;
            dataSheet.Data = rows;
            return dataSheet;
        }

        /// <summary>
        /// Runs the query and appends each row's first field followed by the separator, including
        /// after the last row. It adds every non-empty URL from the second field that the shared
        /// collection does not already hold. No rows gives an empty builder.
        /// </summary>
        private static StringBuilder GetScript(StringBuilder sql, ICollection<string> scriptUrls) {
            StringBuilder scripts = new StringBuilder();
            Toolkit.Data.Record[] records = DataAccess.QueryRecords(sql, "DataRecords");
            foreach (Toolkit.Data.Record record in records) {
                scripts.Append(record.Fields[0].Value);
                scripts.Append(_scriptSeparator);
                string scriptUrl = record.Fields[1].Value as string;
                if (!string.IsNullOrEmpty(scriptUrl) && !scriptUrls.Contains(scriptUrl))
                    scriptUrls.Add(scriptUrl);
            }

            return scripts;
        }

        /// <summary>
        /// Doubles single quotes for use inside a SQL string literal: O'Neil becomes O''Neil. Null
        /// stays null, and AppendFormat writes it as empty text.
        /// </summary>
        private static string EscapeSql(string value) {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
