/*
 * Deletes a record after checking that it may be changed and that it exists, and after any related
 * records have been cascade-deleted. Validate blocks deletion from the files entity when the
 * record id names sessions, logs or auditlogs, and otherwise stores the id in ThreadScope. Perform
 * runs an optional related query that must return exactly 1. It then saves a snapshot of the row
 * in ThreadScope, deletes the row and cleans up relations. It returns the record id.
 */
using System;
using System.Text;

using Valranor.Cloud.Core.Providers;
using Valranor.Cloud.Core.Contracts;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.RecordActors
{
    internal class DeleteRecord : IRecordProcessor, IRecordValidator
    {
        #region Public Methods

        /// <summary>
        /// Validates the input parameters for deleting the record.
        /// </summary>
        /// <param name="data">Input data containing entity name and recordid.</param>
        public Record Validate(Record data)
        {
            String recordId = data.GetRecordId();
            // The update and existence checks run before the cascade, so related records are
            // deleted only for a valid target.
            RelationRules.ValidateUpdateAllowed(data.EntityName, recordId);
            RelationRules.EnsureRecordExists(data.EntityName, recordId);
            RelationRules.CascadeDeleteRelated(data.EntityName, recordId, data.EntityName);

            // For files, the record id is compared as an entity name; upper-casing it means any
            // casing of those three names is refused.
            if (data.EntityName.Equals(Attributes.files, StringComparison.OrdinalIgnoreCase))
            {
                // Verify data deletion for session or logs
                String entityName = recordId.ToUpperInvariant();
                if ((entityName.Equals(Definitions.Entities.sessions, StringComparison.Ordinal)) || (entityName.Equals(Definitions.Entities.logs, StringComparison.Ordinal)) || (entityName.Equals(Definitions.Entities.auditlogs, StringComparison.Ordinal)))
                    throw new ArgumentException(ResourceStrings.Resource_SystemDataDeletion);
                ThreadScope.Items[Attributes.datachunk] = recordId;
            }
            return data;
        }

        /// <summary>
        /// Executes the record deletion.
        /// </summary>
        /// <param name="data">Input data containing atleast entity name and recordid.</param>
        public object Perform(Record data)
        {
            // Verify entityname
            String entityName = SqlQueryBuilder.LookupFieldKey(data.EntityName);
            String recordId = data.GetRecordId();
            StringBuilder sql = RecordQueries.BuildRelatedQuery(entityName, data.EntityName, recordId, SqlCommands.DeleteEntitiesDefaults);

            if (sql != null)
            {
                // A result other than 1 throws before anything is snapshotted or deleted.
                Int32 commit = DataAccess.ExecuteScalarInt(sql);
                if (commit != 1)
                    throw new AccessViolationException(ResourceStrings.Resource_RecordDeletionFailed + data.EntityName + Consts.suffix_period);
            }

            StringBuilder sqlReset = new StringBuilder();
            sqlReset.AppendFormat(SqlCommands.DeleteRecordRollBack, data.EntityName, recordId);
            // The row is read before the delete so later code can still reach its values in
            // ThreadScope under deleteupdate.
            ThreadScope.Items[Attributes.deleteupdate] = DataAccess.QuerySingleRecord(sqlReset, data.EntityName);

            // Create Delete data
            sqlReset.Clear();
            sqlReset.AppendFormat(SqlCommands.DeleteById, data.EntityName, recordId);
            DataAccess.ExecuteCommand(sqlReset);

            // Relation cleanup and matching-record deletion run only after the row itself is gone.
            RelationRules.ApplyRelationCleanup(data.EntityName, recordId);
            RelationRules.DeleteMatchingRecords(data.EntityName, recordId);
            return recordId;
        }

        #endregion
    }
}
