/*
 * Applies a field-by-field UPDATE to one row after Validate has run a fixed series of
 * RelationRules checks on the record and its id. When BuildRelatedQuery returns a row-count query,
 * Perform requires exactly one matching row before and after the write. It saves the old values of
 * the updated columns in ThreadScope and writes them back if the count after the update is not
 * one. When that query is null, the update runs without these checks. Afterwards relations are
 * synchronized, cascades applied, and the record id is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.RecordActors
{
    internal class UpdateRecord : IRecordProcessor, IRecordValidator
    {
        /// <summary>
        /// Returns the same Record instance it was given, after the checks have run in this order.
        /// </summary>
        public Record Validate(Record data)
        {
            var recordId = data.GetRecordId();
            RelationRules.ValidateDeleteAllowed(data);
            RelationRules.EnsureRecordExists(data.EntityName, recordId);
            RelationRules.ValidateUniqueFields(data, recordId, true);
            RelationRules.UpdateRelatedValues(data, recordId, true);
            RelationRules.ValidateRangeLimits(data);
            RelationRules.ValidateMaxLength(data);
            RelationRules.ApplyFieldDefaults(data, recordId, true);
            RelationRules.FlagSensitiveFields(data);

            return data;
        }

        public object Perform(Record data)
        {
            var tableName = SqlQueryBuilder.LookupFieldKey(data.EntityName);
            var recordId = data.GetRecordId();
            var sbSelect = RecordQueries.BuildRelatedQuery(tableName, data.EntityName, recordId, Field.Id);
            // These are the columns listed as read-only for the table; any of them appearing in
            // the record makes BuildUpdateCommand throw AccessViolationException.
            var preventUpdateColumns = RecordQueries.GetDistinctNames(tableName, Field.ReadOnlyColumns);

            var upperCaseEntityName = data.EntityName.ToUpperInvariant();
            // For entities whose upper-cased name starts with N_ or O_, RecordImporter's column
            // rules are also blocked, but only when rules exist for that entity and IsAllowedFor
            // passes for this record.
            if (upperCaseEntityName.StartsWith("N_", StringComparison.Ordinal) ||
                upperCaseEntityName.StartsWith("O_", StringComparison.Ordinal))
            {
                if (RecordImporter.ColumnRules.ContainsKey(data.EntityName) && 
                    RecordQueries.IsAllowedFor(data.EntityName, recordId))
                    preventUpdateColumns.AddRange(RecordImporter.ColumnRules[data.EntityName]);
            }

            var currentThread = Thread.CurrentThread;
            // Values reach the SQL through ToString, which formats dates with the current culture,
            // so forcing a MM/dd/yyyy pattern with "/" fixes their text form. The cloned culture
            // replaces the thread's culture and stays in effect after this method returns.
            if (!currentThread.CurrentCulture.DateTimeFormat.ShortDatePattern.StartsWith("MM/dd/", StringComparison.Ordinal))
            {
                var newCulture = (CultureInfo)currentThread.CurrentCulture.Clone();
                newCulture.DateTimeFormat.ShortDatePattern = "MM/dd/yyyy";
                newCulture.DateTimeFormat.DateSeparator = "/";
                currentThread.CurrentCulture = newCulture;
            }

            Record storedRecord = null;

            StringBuilder sbUpdate;
            if (sbSelect != null)
            {
                // Before writing, exactly one row must match; zero or several rows are rejected
                // with AccessViolationException and nothing is updated.
                var rowCount = DataAccess.ExecuteScalarInt(sbSelect);
                if (rowCount != 1)
                    throw new AccessViolationException(string.Concat(Resource.MultipleHiddenRowsModified, data.EntityName,
                                                                     Resource.SqlViewRestriction));

                StringBuilder sbRead;
                sbUpdate = BuildUpdateCommand(data, recordId, preventUpdateColumns, out sbRead);
                // A record with no fields produces no command, and Perform returns an empty string
                // without writing.
                if (sbUpdate == null)
                    return string.Empty;

                // The current values of just the columns being changed are read and saved as
                // PreviousRecord, so they can be written back below.
                storedRecord = DataAccess.QuerySingleRecord(sbRead, data.EntityName);
                storedRecord.SetRecordId(recordId);
                ThreadScope.Items[DBHandler.Setup.PreviousRecord] = storedRecord;
            }
            else
            {
                sbUpdate = BuildUpdateCommand(data, recordId, preventUpdateColumns);
                if (sbUpdate == null)
                    return string.Empty;
            }

            DataAccess.ExecuteCommand(sbUpdate);
            if (sbSelect != null)
            {
                var rowsAffected = 0;
                // The recount sits in try/finally so the restore runs even when the count query
                // itself throws. In that case rowsAffected stays 0, the old values are written
                // back with no blocked columns, and the AccessViolationException replaces the
                // original exception.
                try
                {
                    rowsAffected = DataAccess.ExecuteScalarInt(sbSelect);
                }
                finally
                {
                    if (rowsAffected != 1)
                    {
                        sbUpdate = BuildUpdateCommand(storedRecord, recordId, new List<string>());
                        DataAccess.ExecuteCommand(sbUpdate);
                        throw new AccessViolationException(string.Concat(Resource.MultipleHiddenRowsModified,
                                                                         data.EntityName, Resource.SqlViewVisibility));
                    }
                }
            }

            RelationRules.SynchronizeRelations(data, recordId, true);
            RelationRules.ApplyCascadeUpdate(data, recordId);

            return recordId;
        }

        /// <summary>
        /// Builds the UPDATE and, through selectSql, a SELECT of the same columns for the same row.
        /// For example, Name="O'Neil" and Note=null give UPDATE &lt;entity&gt; SET
        /// &lt;Name&gt;='O''Neil', &lt;Note&gt;=null WHERE &lt;entity&gt;Id='&lt;id&gt;' plus
        /// SELECT &lt;Name&gt;, &lt;Note&gt; FROM &lt;entity&gt; WHERE
        /// &lt;entity&gt;Id='&lt;id&gt;'.
        /// </summary>
        private static StringBuilder BuildUpdateCommand(Record data, string recordId,
            List<string> preventUpdateFields, out StringBuilder selectSql)
        {
            selectSql = new StringBuilder("SELECT ");
            // selectSql is assigned before this return, so for an empty record the caller still
            // receives it holding only "SELECT ".
            if (data.Fields.Length < 1)
                return null;

            var sbUpdate = new StringBuilder();
            sbUpdate.AppendFormat("UPDATE {0} SET ", SqlQueryBuilder.QuoteIdentifierWithDot(data.EntityName));
            foreach (var field in data.Fields)
            {
                if (preventUpdateFields.Contains(field.Key))
                    throw new AccessViolationException(string.Concat(Resource.CannotModifyField, field.Key,
                                                              Resource.IneropriateRequest));

                var column = SqlQueryBuilder.QuoteIdentifierWithDot(field.Key);

                // Replace for single quotes in the value.
                if (field.Value != null)
                    sbUpdate.AppendFormat("{0}='{1}', ", column, field.Value.ToString().Replace("'", "''"));
                else // Allow updating to null.
                    sbUpdate.AppendFormat("{0}=null, ", column);

                selectSql.AppendFormat(" {0}, ", column);
            }

            // Drops the trailing ", " left by the last field; at least one field is always
            // appended by this point.
            sbUpdate.Remove(sbUpdate.Length - 2, 2);
            sbUpdate.AppendFormat(" WHERE {0}='{1}'", SqlQueryBuilder.QuoteIdentifierWithDot(data.EntityName + Field.Id), (recordId ?? string.Empty).Replace("'", "''"));

            selectSql.Remove(selectSql.Length - 2, 2);
            selectSql.AppendFormat(" FROM {0}", SqlQueryBuilder.QuoteIdentifierWithDot(data.EntityName));
            selectSql.AppendFormat(" WHERE {0}='{1}'", SqlQueryBuilder.QuoteIdentifierWithDot(data.EntityName + Field.Id), (recordId ?? string.Empty).Replace("'", "''"));

            return sbUpdate;
        }

        /// <summary>
        /// Produces the same UPDATE text without the companion SELECT; Perform uses it when there
        /// is no row-count query and when writing stored values back.
        /// </summary>
        private static StringBuilder BuildUpdateCommand(Record data, string recordId, List<string> preventUpdateFields)
        {
            if (data.Fields.Length < 1)
                return null;

            var sbUpdate = new StringBuilder();
                sbUpdate.AppendFormat("UPDATE {0} SET ", SqlQueryBuilder.QuoteIdentifierWithDot(data.EntityName));
            foreach (var field in data.Fields)
            {
                if (preventUpdateFields.Contains(field.Key))
                    throw new AccessViolationException(string.Concat("Cannot modify ", field.Key, 
                        " field due to inappropriate request."));

                var column = SqlQueryBuilder.QuoteIdentifierWithDot(field.Key);

                // Replace for single quotes in the value.
                if (field.Value != null)
                    sbUpdate.AppendFormat("{0}='{1}', ", column, field.Value.ToString().Replace("'", "''"));
                else // Allow updating to null.
                    sbUpdate.AppendFormat("{0}=null, ", column);
            }

            sbUpdate.Remove(sbUpdate.Length - 2, 2);
            sbUpdate.AppendFormat(" WHERE {0}='{1}'", SqlQueryBuilder.QuoteIdentifierWithDot(data.EntityName + Field.Id), (recordId ?? string.Empty).Replace("'", "''"));
            return sbUpdate;
        }
    }
}
