/*
 * Reads an action's connection settings and API details from the Action, ApplicationEntity and
 * CommandTemplate tables through DataAccess, and builds the log records that
 * ActionDirector.Execute writes. LoadRecordFields fills only the ref arguments that arrive null or
 * empty. BuildInsertRecord produces a CommandLog record whose first five fields UpdateRecordFields
 * later fills by position, so their order there must stay fixed. UpdateRecordFields runs the
 * create action with that record and then records its string result through a second action.
 */
using Valranor.Cloud.Core;
using Valranor.Cloud.Toolkit.Data;
using System.Linq;
using System.Text;

internal static class RecordMapper
{
    /// <summary>
    /// Result fields follow the SELECT order, so Fields[0] is ConnectionString, Fields[1] is
    /// CommandText (assigned to DBServerType), and Fields[2] is ApplicationId.
    /// </summary>
    public static void LoadRecordFields(string appCode, ref string ConnectionString, ref string DBServerType, ref string ApplicationId)
    {
        #region query

        var Query = new StringBuilder();

        Query.Append(@"SELECT AE.ConnectionString, T.CommandText, AE.ApplicationId FROM Action A INNER JOIN ApplicationEntity AE ON AE.Id = A.EntityId INNER JOIN CommandTemplate T ON T.Id = A.CommandTemplateId ");

        // Single quotes in appCode are doubled so the value stays inside the SQL string literal,
        // and a null appCode formats as an empty literal.
        Query.AppendFormat(@"WHERE A.code = '{0}'", appCode?.Replace("'", "''"));

        #endregion query

        #region executes

        var connObject = DataAccess.QuerySingleRecord(Query, @"[AW.Prepare] RetrieveItemRecord");
        if (string.IsNullOrEmpty(ConnectionString))
        {
            ConnectionString = (string)connObject.Fields[0].Value;
        }
        if (string.IsNullOrEmpty(DBServerType))
        {
            DBServerType = (string)connObject.Fields[1].Value;
        }
        if (string.IsNullOrEmpty(ApplicationId))
        {
            ApplicationId = (string)connObject.Fields[2].Value;
        }
        // After this, ApplicationId is either null or non-empty, even when the database returned
        // an empty string.
        if (ApplicationId == string.Empty) ApplicationId = null;
        #endregion
    }

    /// <summary>
    /// Fields 0 to 4 start as null and are overwritten by index in UpdateRecordFields, which relies
    /// on their positions, not their keys; the remaining fields are fixed values, with entityName
    /// stored under Result.
    /// </summary>
    public static Record BuildInsertRecord(string ApplicationId, string entityName)
    {
        var commandLogRecord = new Record
        {
            EntityName = @"CommandLog",
            Fields = new[]
            {
                new Field
                {
                    Key = @"CommandLogTemplateId",
                    Value = null
                },
                new Field
                {
                    Key = @"CorrelationId",
                    Value = null
                },
                new Field
                {
                    Key = @"TransactionDate",
                    Value = null
                },
                new Field
                {
                    Key = @"ByUserId",
                    Value = null
                },
                new Field
                {
                    Key = @"Id",
                    Value = null
                },
                new Field
                {
                    Key = @"ActionCode",
                    Value = @"POST253"
                },
                new Field
                {
                    Key = @"ActionType",
                    Value = @"POST"
                },
                new Field
                {
                    Key = @"ApplicationId",
                    Value = ApplicationId
                },
                new Field
                {
                    Key = @"ActionId",
                    Value = 1
                },
                new Field
                {
                    Key = @"IsActive",
                    Value = 1
                },
                new Field
                {
                    Key = @"IsDeleted",
                    Value = 0
                },
                new Field
                {
                    Key = @"ActionName",
                    Value = @"Log_Create_Database"
                },
                new Field
                {
                    Key = @"CreatedBy",
                    Value = @"2"
                },
                new Field
                {
                    Key = @"Result",
                    Value = entityName
                }
            }
        };
        return commandLogRecord;
    }

    /// <summary>
    /// Builds a CommandLogSave record of nine fields in which the first five start null,
    /// ApplicationId goes under AppId and entityName under Detail.
    /// </summary>
    public static Record BuildSaveRecord(string ApplicationId, string entityName)
    {
        var saveLogRecord = new Record
        {
            EntityName = @"CommandLogSave",
            Fields = new[]
            {
                new Field
                {
                    Key = @"TemplateId",
                    Value = null
                },
                new Field
                {
                    Key = @"RequestId",
                    Value = null
                },
                new Field
                {
                    Key = @"RequestDate",
                    Value = null
                },
                new Field
                {
                    Key = @"UserId",
                    Value = null
                },
                new Field
                {
                    Key = @"RecordId",
                    Value = null
                },
                new Field
                {
                    Key = @"AppId",
                    Value = ApplicationId
                },
                new Field
                {
                    Key = @"Method",
                    Value = @"PUT"
                },
                new Field
                {
                    Key = @"Name",
                    Value = @"Log_Save_Database"
                },
                new Field
                {
                    Key = @"Detail",
                    Value = entityName
                }
            }
        };
        return saveLogRecord;
    }

    /// <summary>
    /// Fills positions 0 to 4 of CommandLogRecord, runs createActionRecord with it, and then runs
    /// LogActionRecord with a new record pairing ApplicationId with the first run's result. The
    /// calls must stay in this order because the second one needs actionResult.
    /// </summary>
    public static void UpdateRecordFields(string actionCode, string urlPath, string resultName, string ApplicationId, Record CommandLogRecord, Record createActionRecord, Record LogActionRecord)
    {
        #region query

        var Query = new StringBuilder();

        Query.Append(@"SELECT AE.EntityApiUrl, A.Name FROM Action A INNER JOIN ApplicationEntity AE ON AE.Id = A.EntityId ");

        // As in LoadRecordFields, single quotes are doubled so actionCode stays inside the
        // literal.
        Query.AppendFormat(@"WHERE A.code = '{0}'", actionCode?.Replace("'", "''"));

        #endregion query

        #region executes

        var actionObject = DataAccess.QuerySingleRecord(Query, @"[RecordMapper.UpdateRecordFields] QuerySingleRecord");
        var apiUrl = (string)actionObject.Fields[0].Value;
        var actionName = (string)actionObject.Fields[1].Value;

        // The parts are joined with no separator added: apiUrl "/api" and urlPath "/items" give
        // "/api/items", and actionName "Orders" with resultName "Created" gives "Orders/Created".
        CommandLogRecord.Fields[0].Value = apiUrl + urlPath;
        CommandLogRecord.Fields[1].Value = actionName + @"/" + resultName;
        CommandLogRecord.Fields[2].Value = actionCode;
        CommandLogRecord.Fields[3].Value = ApplicationId;

        // A new Guid in the hyphenated D format (32 hex digits grouped 8-4-4-4-12) becomes field
        // 4, the Id.
        System.Guid guid = System.Guid.NewGuid();
        CommandLogRecord.Fields[4].Value = guid.ToString("d");
        // The returned value is cast to string and becomes CommandLogId in the record below.
        var actionResult = (string)ActionDirector.Execute(createActionRecord, CommandLogRecord, false);

        // Pairs ApplicationId with the create result under the entity name entity_log_database for
        // the second action.
        var newLogData = new Record
        {
            EntityName = @"entity_log_database",
            Fields = new[]
            {
                new Field
                {
                    Key = @"Id",
                    Value = ApplicationId
                },
                new Field
                {
                    Key = @"CommandLogId",
                    Value = actionResult
                }
            }
        };

        ActionDirector.Execute(LogActionRecord, newLogData, false);

        #endregion
    }
}
