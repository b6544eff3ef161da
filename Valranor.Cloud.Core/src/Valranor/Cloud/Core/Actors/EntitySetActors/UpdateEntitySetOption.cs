/*
 * Resets the attributes tied to an entity set option once the database confirms the option is
 * linked. Perform reads the option name from the entityname field. It picks one of two existence
 * queries: by the parentid field when that is set, otherwise by the record's own id. CheckAndReset
 * runs that query and only continues on a true result. It then runs the reset query and stores any
 * returned name in the invokeactor_applyto field. Every path, including early exits, returns
 * String.Empty.
 */
using System;
using System.Text;

using Valranor.Cloud.Core.Contracts;
using Valranor.Cloud.Core.Providers;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.EntitySetActors
{
    internal class UpdateEntitySetOption : IRecordProcessor
    {
        #region Public Methods

        /// <summary>
        /// Executes the Update flag for EntitySetOption.
        /// </summary>
        /// <param name="data">Input data containing the entity set option name and the parent entity name.</param>
        public object Perform(Record data)
        {
            String entitySetName = data.GetFieldValue(Attributes.entityname) as String;
            // Without an option name there is nothing to reset, so the method stops before any
            // query runs.
            if (String.IsNullOrEmpty(entitySetName))
                return String.Empty;
            String entityName = data.GetFieldValue(Attributes.parentid) as String;
            StringBuilder parentSql;
            // With no parentid the record id is used instead, and that id must also be present or
            // the method exits with String.Empty.
            if (String.IsNullOrEmpty(entityName))
            {
                String entityId = data.GetRecordId();
                if (String.IsNullOrEmpty(entityId))
                    return String.Empty;
                parentSql = new StringBuilder(SqlCommands.SetAttributeValuesByParentEntitySetOption);
                // The id's entity separator is swapped for the SQL separator before it is placed
                // into the query.
                parentSql.AppendFormat(Attributes.entityname, entityId.Replace(Consts.entity_separator, Consts.sql_separator));
            }
            else
            {
                parentSql = new StringBuilder(SqlCommands.SetAttributeValuesByEntitySetOption);
                parentSql.AppendFormat(Attributes.entityname, entityName.Replace(Consts.entity_separator, Consts.sql_separator));
            }
            return CheckAndReset(parentSql, data, entitySetName);
        }

        private Object CheckAndReset(StringBuilder sql, Record data, String sysName)
        {
            // Convert.ToBoolean treats a numeric scalar of 1 as true and 0 as false, so a 0, a
            // null or DBNull ends the call with no reset.
            Object exist = DataAccess.ExecuteScalar(sql);
            if (exist == null || exist == DBNull.Value || !Convert.ToBoolean(exist))
                return String.Empty;
            // The same builder is cleared and reused for the reset query, so the existence SQL is
            // gone after this point.
            sql.Clear();
            sql.Append(SqlCommands.ResetAttributesOfEntitySetOption);
            // Single quotes in the option name are doubled, so O'Neil becomes O''Neil inside the
            // quoted SQL text.
            sql.AppendFormat(Attributes.entityname, sysName.Replace("'", "''"));
            String resultSysName = DataAccess.ExecuteScalar(sql) as String;
            if (!String.IsNullOrEmpty(resultSysName))
                data.SetFieldValue(Attributes.invokeactor_applyto, resultSysName, false);
            return String.Empty;
        }

        #endregion
    }
}
