/*
 * Creates a record with an INSERT built from the record's fields, then runs an optional related
 * query that must return exactly 1. If it does not, a rollback is issued and the call fails.
 * Validate applies the RelationRules checks and defaults to the fields before Perform builds any
 * SQL. The record id is generated when absent, stored back on the record and returned. Perform may
 * replace the current thread's culture so that values formatted by ToString follow the SQL date
 * pattern.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Dynamic;

using Valranor.Cloud.Core.Contracts;
using Valranor.Cloud.Core.Providers;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.RecordActors
{
    /// <summary>
    /// Creates Record
    /// </summary>
    internal class CreateRecord : IRecordProcessor, IRecordValidator
    {
        #region Public Methods

        /// <summary>
        /// Validates the input parameters for creating the record.
        /// </summary>
        /// <param name="data">Input data containing entity name, recordid, fieldname and fieldvalue.</param>
        public Record Validate(Record data)
        {
            // These rules run in a fixed order, so checks and defaults added by earlier calls are
            // already on the record when the later ones run.
            String recordId = data.GetRecordId();
            RelationRules.ValidateDeleteAllowed(data);
            RelationRules.ValidateUniqueFields(data, recordId, false);
            RelationRules.UpdateRelatedValues(data, recordId, false);
            RelationRules.ValidateRangeLimits(data);
            RelationRules.ValidateMaxLength(data);
            RelationRules.ApplyFieldDefaults(data, recordId, false);
            RelationRules.FlagSensitiveFields(data);
            return data;
        }

        /// <summary>
        /// Executes the record creation.
        /// </summary>
        /// <param name="data">Input data containing atleast entity name and recordid.</param>
        public Object Perform(Record data)
        {
            String recordId = data.GetRecordId();
            // A missing id becomes a new Guid in the format_guid format; a given id has its entity
            // separators swapped for SQL separators.
            recordId = String.IsNullOrEmpty(recordId) ? Guid.NewGuid().ToString(Consts.format_guid) : recordId.Replace(Consts.entity_separator, Consts.sql_separator);
            data.SetRecordId(recordId);

            // Verify entityname
            String entityName = SqlQueryBuilder.LookupFieldKey(data.EntityName);
            StringBuilder sql = RecordQueries.BuildRelatedQuery(entityName, data.EntityName, recordId, SqlCommands.InsertEntitiesDefaults);

            Thread thread = Thread.CurrentThread;
            // The culture is cloned because it may be read-only; the clone keeps the thread's
            // other settings and changes only the short date pattern and the separator.
            if (!thread.CurrentCulture.DateTimeFormat.ShortDatePattern.StartsWith(Consts.sql_date_format, StringComparison.Ordinal))
            {
                CultureInfo ci = (CultureInfo)thread.CurrentCulture.Clone();
                ci.DateTimeFormat.ShortDatePattern = Consts.format_sql_shortdatetime;
                ci.DateTimeFormat.DateSeparator = Consts.separator_dateslash;
                thread.CurrentCulture = ci;
            }

            // Create update data.
            StringBuilder sqlSet = BuildInsertCommand(data, entityName);
            // The main row is inserted before the related query runs, which is why a failure below
            // has to roll it back.
            DataAccess.ExecuteCommand(sqlSet);

            if (sql != null)
            {
                Int32 commit = 0;
                // If the query throws, commit stays 0, so the rollback still runs and the
                // AccessViolationException replaces the original exception.
                try
                {
                    commit = DataAccess.ExecuteScalarInt(sql);
                }
                finally
                {
                    if (commit != 1)
                    {
                        // Setup roll back update.
                        sqlSet.Clear();
                        sqlSet.Append(SqlCommands.RollBackTransaction);
                        sqlSet.AppendFormat(SqlCommands.CreateRecordRollBack, data.EntityName, recordId);
                        DataAccess.ExecuteCommand(sqlSet);
                        throw new AccessViolationException(ResourceStrings.Resource_RecordCreationFailed + data.EntityName + Consts.suffix_period);
                    }
                }
            }
            // Relation synchronization and cascade updates run only after the insert and the
            // related query have succeeded.
            RelationRules.SynchronizeRelations(data, recordId, false);
            RelationRules.ApplyCascadeUpdate(data, recordId);
            return recordId;
        }

        /// <summary>
        /// Every field becomes one column and one value. A field listed in the create exclusions,
        /// or a name failing the pattern check, throws before any SQL runs.
        /// </summary>
        private static StringBuilder BuildInsertCommand(Record data, String entityId)
        {
            List<String> excludeColumns = RecordQueries.GetDistinctNames(entityId, SqlCommands.SetExcludeCreateAttributes);

            // When no user id is in thread scope, callers may not set isuserdefined on a users
            // record.
            if (data.EntityName.Equals(Definitions.Entities.users, StringComparison.OrdinalIgnoreCase) && !ThreadScope.Items.ContainsKey(SqlAttributes.userid))
                excludeColumns.Add(SqlObjects.isuserdefined);

            StringBuilder sqlUpdate = new StringBuilder();
            sqlUpdate.AppendFormat(SqlCommands.InsertInto, data.EntityName);

            StringBuilder sqlValue = new StringBuilder(SqlCommands.InsertValueStart);
            foreach (Field field in data.Fields)
            {
                if (excludeColumns.Contains(field.Key))
                    throw new AccessViolationException(ResourceStrings.Resource_ImplictDataAccessError + field.Key + ResourceStrings.Resource_EntityOperationDenied);

                if (!RelationRules.MatchesNamePattern(field.Key))
                    throw new ArgumentException(ResourceStrings.Resource_IllegalExpression + field.Key + ResourceStrings.Resource_EntityIllegalExpression);
                sqlUpdate.AppendFormat(SqlCommands.InsertColumnDelimited, field.Key);
                // Values are written as text with quotes replaced, and a null value is written as
                // SQL NULL.
                if (field.Value != null)
                    sqlValue.AppendFormat(SqlCvs.QuotationDelimited, field.Value.ToString().Replace(Consts.suffix_quote, SqlCommands.Qousetion));
                else
                    sqlValue.Append(SqlCvs.NULL);
            }

            // Precaution
            sqlUpdate.Remove(sqlUpdate.Length - 2, 2);
            // The two trailing characters are removed from both the column list and the value
            // list; this assumes at least one field was appended.
            sqlValue.Remove(sqlValue.Length - 2, 2);

            sqlUpdate.Append(SqlCommands.InsertValueDelimited);
            sqlUpdate.Append(sqlValue);
            sqlUpdate.Append(SqlCommands.InsertValueEnd);
            return sqlUpdate;
        }

        #endregion
    }
}
