/*
 * Builds SQL command scripts for record changes by filling placeholders such as %NAME% in
 * StringBuilder templates, and defers both running them and the related cache eviction. Each
 * Append method reads values from a Record, whose field keys are matched ignoring case, and often
 * looks up a stored row by id. It validates names with RelationRules.MatchesNamePattern, hands the
 * filled builder to EnqueueBuilder and queues cache key strings through EnqueueSQLStatement. Both
 * queues live in ThreadScope.Items under "SqlBuilders" and "SqlStatements" and are shared by every
 * call in that scope until FlushBuilders runs the commands in queue order and FlushStatements
 * removes the queued keys from NamedCache.Current. Script templates are read from the scripts
 * table through LookupCachedValue, which caches them in the same NamedCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Core;

internal static class CommandScripts
{
    #region Private Constants

    private const string c_vcActionType_ExecuteDbCommand = "ExecuteDbCommand";
    private const string c_vcActionType_ClearCacheCommand = "ClearCacheCommand";

    #endregion

    #region Public Static Methods

    /// <summary>
    /// Fills %ACTIONFROMDIRECTOR% with the record's command_text and queues the builder; no cache
    /// keys are queued. A missing or empty command_text, or one that fails the name pattern, throws
    /// ArgumentException before the builder is touched, so nothing is queued on failure.
    /// </summary>
    public static void AppendExecuteCommand(Record oRecord, StringBuilder oSQL)
    {
        // Retrieve the value of the command text field
        String nvcCommandText = QueryOperationActionRecordValue(oRecord, "command_text");

        // Validate the command text
        if (IsNullOrEmptyText(nvcCommandText) || !RelationRules.MatchesNamePattern(nvcCommandText))
        {
            throw CreateArgumentException("Command text is invalid.");
        }

        // Close the DB command
        ReplaceText(oSQL, "%ACTIONFROMDIRECTOR%", nvcCommandText);
        EnqueueBuilder(oSQL);
    }

    /// <summary>
    /// Looks up the directors row whose id is this record's id and puts its statement_id into
    /// %ACTIONFROMDIRECTOR%. The cache keys use the uppercased statement id, except DirectorId,
    /// which takes the record id as given.
    /// </summary>
    public static void AppendRecordScript(Record oRecord, StringBuilder oSQL)
    {
        // Isolate the record ID
        String nvcAppId = GetRecordId(oRecord);

        // Query for the desired director record
        Record oDirectorRecord = BuildQueryRecordByIdCommandRecord("directors", nvcAppId, "director");
        String nvcDirectorId = QueryOperationActionRecordValue(oDirectorRecord, "statement_id");

        // Set the statement ID
        ReplaceText(oSQL, "%ACTIONFROMDIRECTOR%", nvcDirectorId);
        EnqueueBuilder(oSQL);

        // Queue the affected cache entries
        nvcDirectorId = ToUpperText(nvcDirectorId);
        EnqueueSQLStatement(ConcatText("ActionFromDirector", nvcDirectorId));
        EnqueueSQLStatement(ConcatText("DirectorId", nvcAppId));
        EnqueueSQLStatement(ConcatText("StatementId", nvcDirectorId));
        EnqueueSQLStatement(ConcatText("AffectedStatementType", nvcDirectorId));
        EnqueueSQLStatement(ConcatText("NewLifecycleState", nvcDirectorId));
        EnqueueSQLStatement(ConcatText("LifecycleStateCommentText", nvcDirectorId));
        EnqueueSQLStatement(ConcatText("AppID", nvcDirectorId));
        EnqueueSQLStatement(ConcatText("Username", nvcDirectorId));
        EnqueueSQLStatement(ConcatText("StatementIsConfigRecord", nvcDirectorId));
        EnqueueSQLStatement(ConcatText("StatementIsDatomGlobalConfig", nvcDirectorId));
        EnqueueSQLStatement(ConcatText("StatementInvocationIsSystem", nvcDirectorId));
        EnqueueSQLStatement(ConcatText("StatementInvocationIsConfigRecord", nvcDirectorId));
    }

    /// <summary>
    /// Renames a statement invocation: the new name comes from the incoming record and the old one
    /// from the statement_invocations row with the same id.
    /// </summary>
    public static void AppendUpdateScript(Record oRecord, StringBuilder oSQL)
    {
        // Obtain and validate the new name
        String nvcNewName = QueryOperationActionRecordValue(oRecord, "name");
        if (IsNullOrEmptyText(nvcNewName) || !RelationRules.MatchesNamePattern(nvcNewName))
        {
            throw CreateArgumentException("Record name is invalid.");
        }

        String nvcRecordId = GetRecordId(oRecord);
        Record oStatementInvocationRecord_ById = BuildQueryRecordByIdCommandRecord("statement_invocations", nvcRecordId, "statement_invocation");
        String nvcOldName = QueryOperationActionRecordValue(oStatementInvocationRecord_ById, "name");

        // The comparison is case-sensitive, so a change of case alone counts as a rename; an
        // unchanged name queues no script and no cache keys.
        if (!TextEquals(nvcOldName, nvcNewName, StringComparison.InvariantCulture))
        {
            // Set the old and new names
            ReplaceText(oSQL, "%OLDNAME%", nvcOldName);
            ReplaceText(oSQL, "%NEWNAME%", nvcNewName);
            EnqueueBuilder(oSQL);

            // A second builder from the RenameScript template is filled by the private
            // AppendRecordStatements with both names suffixed by an underscore. For old Orders and
            // new Sales it gets %RECORDNAME% = Sales, %SOURCEVALUE% = Orders_ and %TARGETVALUE% =
            // Sales_; since the names already differ here, that builder is always queued after the
            // first.
            StringBuilder oRenameSQL = NewBuilder(LookupCachedValue("RenameScript"));
            AppendRecordStatements(oRenameSQL, nvcNewName, ConcatText(nvcNewName, "_"), ConcatText(nvcOldName, "_"));

            // Queue the affected cache entries
            nvcOldName = ToUpperText(nvcOldName);
            EnqueueSQLStatement(ConcatText("InvokedStatementId", nvcOldName));
            EnqueueSQLStatement(ConcatText("DirectorId", nvcRecordId));
            EnqueueSQLStatement(ConcatText("StatementInvocationId", nvcOldName));
            EnqueueSQLStatement(ConcatText("AffectedStatementType", nvcOldName));
            EnqueueSQLStatement(ConcatText("StatementFields", nvcOldName));
            EnqueueSQLStatement(ConcatText("StatementRelations", nvcOldName));
            EnqueueSQLStatement(ConcatText("StatementViews", nvcOldName));
            EnqueueSQLStatement(ConcatText("StatementIndexes", nvcOldName));
            EnqueueSQLStatement(ConcatText("StatementTriggers", nvcOldName));
            EnqueueSQLStatement(ConcatText("StatementScripts", nvcOldName));
            EnqueueSQLStatement(ConcatText("StatementTags", nvcOldName));
            EnqueueSQLStatement(ConcatText("StatementSchema", nvcOldName));
        }
    }

    /// <summary>
    /// Queues a single cache key; nvcName is used as given, not uppercased.
    /// </summary>
    public static void QueueStatement(String nvcName)
    {
        EnqueueSQLStatement(ConcatText("StatementQueue", nvcName));
    }

    /// <summary>
    /// Queues cache keys for the tag on the incoming record, for the stored statement's uppercased
    /// name, and for the stored tag, so entries for both the old and the new tag are evicted. Empty
    /// tags are skipped, and when both tags are equal the repeated keys are dropped by
    /// EnqueueSQLStatement.
    /// </summary>
    public static void QueueTagChecks(Record oRecord)
    {
        String nvcRecordId = GetRecordId(oRecord);
        String nvcTag = QueryOperationActionRecordValue(oRecord, "tag");
        if (!IsNullOrEmptyText(nvcTag))
        {
            WrapInTags(nvcTag);
        }

        Record oStatementRecord = BuildQueryRecordByIdCommandRecord("statements", nvcRecordId, "statement");
        String nvcName = QueryOperationActionRecordValue(oStatementRecord, "name");
        EnqueueSQLStatement(ConcatText("StatementNames", ToUpperText(nvcName)));

        String nvcStoredTag = QueryOperationActionRecordValue(oStatementRecord, "tag");
        if (!IsNullOrEmptyText(nvcStoredTag))
        {
            WrapInTags(nvcStoredTag);
        }
    }

    /// <summary>
    /// Queues two keys per tag, suffixed with &gt; and with &lt;; for tag abc these are
    /// StatementTagabc&gt; and StatementTagabc&lt;. The tag is not uppercased.
    /// </summary>
    public static void WrapInTags(String nvcTag)
    {
        String nvcKey = ConcatText("StatementTag", nvcTag);
        EnqueueSQLStatement(ConcatObjects(nvcKey, '>'));
        EnqueueSQLStatement(ConcatObjects(nvcKey, '<'));
    }

    /// <summary>
    /// Queues the StatementSingle and StatementList keys for the name as given.
    /// </summary>
    public static void QueueDualStatements(String nvcName)
    {
        EnqueueSQLStatement(ConcatText("StatementSingle", nvcName));
        EnqueueSQLStatement(ConcatText("StatementList", nvcName));
    }

    /// <summary>
    /// Creates the Insert and Save action rows for a record when they are missing. Nothing happens
    /// if the record has no action_id or the actions row for it is not found.
    /// </summary>
    public static void ProcessRecordActions(Record oRecord)
    {
        String nvcActionId = QueryOperationActionRecordValue(oRecord, "action_id");
        if (IsNullOrEmptyText(nvcActionId))
        {
            return;
        }

        String nvcRecordId = GetRecordId(oRecord);
        String nvcName = QueryOperationActionRecordValue(oRecord, "name");
        String nvcDescription = QueryOperationActionRecordValue(oRecord, "description");
        String nvcTable = QueryOperationActionRecordValue(oRecord, "table");
        // The three values are passed by ref so RecordMapper.LoadRecordFields can replace what the
        // incoming record supplied before they are used below.
        RecordMapper.LoadRecordFields(nvcRecordId, ref nvcName, ref nvcDescription, ref nvcTable);

        Record oInsertRecord = RecordMapper.BuildInsertRecord(nvcRecordId, nvcTable);
        Record oSaveRecord = RecordMapper.BuildSaveRecord(nvcRecordId, nvcTable);
        Record oActionsRecord = ActionDirector.GetActionRecord("actions");
        Record oActionFieldsRecord = ActionDirector.GetActionRecord("action_fields");

        Record oActionRecord = BuildQueryRecordByIdCommandRecord("actions", nvcActionId, "action");
        if (oActionRecord == null)
        {
            return;
        }

        String nvcInsertTargetId = QueryOperationActionRecordValue(oActionRecord, "insert_target");
        String nvcSaveTargetId = QueryOperationActionRecordValue(oActionRecord, "save_target");

        String nvcInsertActionId;
        // QueryExists counts records rows with this id and action, so each of the two action rows
        // is created only when no such row exists yet.
        if (!QueryExists(nvcRecordId, "Insert"))
        {
            // The first five fields of the insert record are written by position, so the record
            // from RecordMapper.BuildInsertRecord must have at least five fields in that order;
            // the fifth gets a new hyphenated GUID each time.
            SetFieldValue(GetFields(oInsertRecord)[0], "Insert");
            SetFieldValue(GetFields(oInsertRecord)[1], "insert");
            SetFieldValue(GetFields(oInsertRecord)[2], "1");
            SetFieldValue(GetFields(oInsertRecord)[3], "0");
            GetFields(oInsertRecord)[4].Value = Guid.NewGuid().ToString("D");
            // The result of ActionDirector.Execute is cast to String and, when the action defines
            // an insert_target, passed on as the new action id together with the save record.
            nvcInsertActionId = (String)ActionDirector.Execute(oActionsRecord, oInsertRecord, false);
            if (!String.IsNullOrEmpty(nvcInsertTargetId))
            {
                RecordMapper.UpdateRecordFields(nvcInsertTargetId, nvcName, nvcDescription, nvcInsertActionId, oSaveRecord, oActionsRecord, oActionFieldsRecord);
            }
        }

        String nvcSaveActionId;
        if (!QueryExists(nvcRecordId, "Save"))
        {
            // The same insert record is reused for Save; all five positional fields are
            // overwritten, so nothing from the Insert pass carries over.
            oInsertRecord.Fields[0].Value = "Save";
            oInsertRecord.Fields[1].Value = "save";
            oInsertRecord.Fields[2].Value = "1";
            oInsertRecord.Fields[3].Value = "0";
            oInsertRecord.Fields[4].Value = Guid.NewGuid().ToString("D");
            nvcSaveActionId = (String)ActionDirector.Execute(oActionsRecord, oInsertRecord, false);
            if (!String.IsNullOrEmpty(nvcSaveTargetId))
            {
                RecordMapper.UpdateRecordFields(nvcSaveTargetId, nvcName, nvcDescription, nvcSaveActionId, oSaveRecord, oActionsRecord, oActionFieldsRecord);
            }
        }
    }

    /// <summary>
    /// Fills a block script: %ACTIONFROMDIRECTOR% takes nvcName, %ORIGINALNAME% the record's
    /// original_name, and %SCRIPT% the text built from the template named in the record with its
    /// source and target substituted. nvcValue is not read.
    /// </summary>
    public static void AppendRecordBlock(Record oRecord, StringBuilder oSQL, String nvcValue, String nvcName)
    {
        String nvcOriginalName = QueryOperationActionRecordValue(oRecord, "original_name");
        String nvcTemplate = QueryOperationActionRecordValue(oRecord, "template");
        String nvcSource = QueryOperationActionRecordValue(oRecord, "source");
        String nvcTarget = QueryOperationActionRecordValue(oRecord, "target");
        // IsValidNameText accepts null or empty values, so only non-empty names are checked
        // against the name pattern; the template name is not validated here.
        if (!IsValidNameText(nvcName) || !IsValidNameText(nvcOriginalName) || !IsValidNameText(nvcSource) || !IsValidNameText(nvcTarget))
        {
            throw CreateArgumentException("Record name is invalid.");
        }

        String nvcScript = BuildScriptFromTemplate(nvcTemplate, nvcSource, nvcTarget);

        ReplaceText(oSQL, "%ACTIONFROMDIRECTOR%", nvcName);
        ReplaceText(oSQL, "%ORIGINALNAME%", nvcOriginalName);
        ReplaceText(oSQL, "%SCRIPT%", nvcScript);
        EnqueueBuilder(oSQL);

        // Queue the affected cache entries
        nvcName = ToUpperText(nvcName);
        EnqueueSQLStatement(ConcatText("StatementId", nvcName));
        EnqueueSQLStatement(ConcatText("StatementColumns", nvcName));
        EnqueueSQLStatement(ConcatText("StatementBlocks", nvcName));
        EnqueueSQLStatement(ConcatText("StatementRelations", nvcName));
        EnqueueSQLStatement(ConcatText("StatementViews", nvcName));
        EnqueueSQLStatement(ConcatText("StatementIndexes", nvcName));
        EnqueueSQLStatement(ConcatText("StatementIsConfigRecord", nvcName));
        EnqueueSQLStatement(ConcatText("StatementLayouts", nvcName));
        EnqueueSQLStatement(ConcatText("StatementTags", nvcName));
        EnqueueSQLStatement(ConcatText("StatementDefaults", nvcName));
    }

    /// <summary>
    /// Builds a delete script for a record merged with its stored copy. A record whose parent is
    /// marked as system and whose name or original_name is one of the reserved values throws
    /// ArgumentException before anything is queued.
    /// </summary>
    public static void AppendDeleteScript(Record oRecord, StringBuilder oSQL)
    {
        String nvcName;
        Record oStoredRecord = ResolveRecordFields(oRecord, out nvcName);

        Boolean blnIsProtected;
        String nvcCommandText = CheckRecordExists(oStoredRecord, nvcName, out blnIsProtected);
        if (blnIsProtected)
        {
            throw CreateArgumentException("Record cannot be deleted.");
        }

        // The script and cache keys are queued only when the parent row has a non-empty
        // command_text; otherwise the call does nothing. If ResolveRecordFields found no id or no
        // stored row, nvcName is null and StringBuilder.Replace removes %NAME% instead of filling
        // it.
        if (!IsNullOrEmptyText(nvcCommandText))
        {
            ReplaceText(oSQL, "%COMMANDTEXT%", nvcCommandText);
            ReplaceText(oSQL, "%NAME%", nvcName);
            EnqueueBuilder(oSQL);

            // Queue the affected cache entries
            nvcCommandText = ToUpperText(nvcCommandText);
            EnqueueSQLStatement(ConcatText("StatementId", nvcCommandText));
            EnqueueSQLStatement(ConcatText("StatementOptions", nvcCommandText));
            EnqueueSQLStatement(ConcatText("StatementLinks", nvcCommandText));
            EnqueueSQLStatement(ConcatText("StatementRelations", nvcCommandText));
            EnqueueSQLStatement(ConcatText("StatementRules", nvcCommandText));
            EnqueueSQLStatement(ConcatText("StatementForms", nvcCommandText));
            EnqueueSQLStatement(ConcatText("StatementReports", nvcCommandText));
            EnqueueSQLStatement(ConcatText("StatementScripts", nvcCommandText));
            EnqueueSQLStatement(ConcatText("StatementTags", nvcCommandText));
            EnqueueSQLStatement(ConcatText("StatementInvocationIsConfigRecord", nvcCommandText));
        }
    }

    /// <summary>
    /// Validates the names, then uses the record's original_name as the source value. Empty values
    /// pass validation; an empty target makes the private overload do nothing, as does a target
    /// equal to original_name.
    /// </summary>
    public static void AppendRecordStatements(Record oRecord, StringBuilder oSQL, String nvcTargetValue, String nvcName)
    {
        String nvcOriginalName = QueryOperationActionRecordValue(oRecord, "original_name");
        if (!IsValidNameText(nvcName) || !IsValidNameText(nvcTargetValue) || !IsValidNameText(nvcOriginalName))
        {
            throw CreateArgumentException("Record name is invalid.");
        }

        AppendRecordStatements(oSQL, nvcName, nvcTargetValue, nvcOriginalName);
    }

    /// <summary>
    /// Queues one cache key per group of fields present on the record, each under the uppercased
    /// name; a group with several alias field names still queues its key once.
    /// </summary>
    public static void QueueFieldChecks(Record oRecord, String nvcName)
    {
        nvcName = ToUpperText(nvcName);

        if (HasField(oRecord, "options"))
        {
            EnqueueSQLStatement(ConcatText("StatementOptions", nvcName));
        }

        if (HasAnyField(oRecord, new String[] { "state", "lifecycle_state" }))
        {
            EnqueueSQLStatement(ConcatText("NewLifecycleState", nvcName));
        }

        if (HasField(oRecord, "relations"))
        {
            EnqueueSQLStatement(ConcatText("StatementRelations", nvcName));
        }

        if (HasAnyField(oRecord, new String[] { "filter", "filters" }))
        {
            EnqueueSQLStatement(ConcatText("StatementFilters", nvcName));
        }

        if (HasAnyField(oRecord, new String[] { "index", "indexes" }))
        {
            EnqueueSQLStatement(ConcatText("StatementIndexes", nvcName));
        }

        if (HasAnyField(oRecord, new String[] { "setting", "settings" }))
        {
            EnqueueSQLStatement(ConcatText("StatementSettings", nvcName));
        }

        if (HasAnyField(oRecord, new String[] { "global_config", "datom_global_config" }))
        {
            EnqueueSQLStatement(ConcatText("StatementIsDatomGlobalConfig", nvcName));
        }
    }

    /// <summary>
    /// Returns a script text by name, caching it under Script_ plus the uppercased name, so abc and
    /// ABC share one cache entry while the database query uses the name as passed.
    /// </summary>
    public static String LookupCachedValue(String nvcName)
    {
        String nvcCacheKey = ConcatText("Script_", ToUpperText(nvcName));

        // Return the cached value, when present
        Object oCached;
        // A cached null also counts as a hit, so a script missing from the table is not queried
        // again until the entry is removed.
        if (NamedCache.Current.TryGetItem(nvcCacheKey, out oCached))
        {
            return oCached as String;
        }

        // Query the value from the database
        StringBuilder oQuery = NewStringBuilder();
        AppendText(oQuery, "SELECT script_text FROM scripts");
        // Single quotes in the name are doubled by EscapeSqlText before it goes inside the quoted
        // literal.
        AppendFormatText(oQuery, " WHERE name = '{0}'", EscapeSqlText(nvcName));
        Record oScriptRecord = DataAccess.QuerySingleRecord(oQuery, "scripts");
        String nvcValue = oScriptRecord != null ? QueryOperationActionRecordValue(oScriptRecord, "script_text") : null;

        // The value is stored even when null, which is what lets the hit above cover missing
        // scripts.
        NamedCache.Current[nvcCacheKey] = nvcValue;
        return nvcValue;
    }

    /// <summary>
    /// Returns the stored records row with the incoming field values copied over it, and outputs
    /// the stored name. With no id or no stored row, the incoming record comes back unchanged and
    /// nvcName stays null.
    /// </summary>
    public static Record ResolveRecordFields(Record oRecord, out String nvcName)
    {
        nvcName = null;

        String nvcRecordId = GetRecordId(oRecord);
        if (IsNullOrEmptyText(nvcRecordId))
        {
            return oRecord;
        }

        Record oStoredRecord = BuildQueryRecordByIdCommandRecord("records", nvcRecordId, "record");
        if (oStoredRecord == null)
        {
            return oRecord;
        }

        nvcName = QueryOperationActionRecordValue(oStoredRecord, "name");

        if (GetFields(oRecord) != null)
        {
            // Ensure that the parent has not changed
            String nvcParentId = QueryOperationActionRecordValue(oRecord, "parent_id");
            // An empty incoming parent_id skips the check; otherwise it must equal the stored
            // parent_id ignoring case, or ArgumentException is thrown before any field is copied.
            if (!IsNullOrEmptyText(nvcParentId))
            {
                String nvcStoredParentId = QueryOperationActionRecordValue(oStoredRecord, "parent_id");
                if (!TextEquals(nvcParentId, nvcStoredParentId, StringComparison.OrdinalIgnoreCase))
                {
                    throw CreateArgumentException("Parent record does not match.");
                }
            }

            // Copy the provided values onto the stored record
            foreach (Field oField in GetFields(oRecord))
            {
                foreach (Field oStoredField in GetFields(oStoredRecord))
                {
                    if (TextEquals(GetFieldKeyText(oStoredField), GetFieldKeyText(oField), StringComparison.OrdinalIgnoreCase))
                    {
                        SetFieldValue(oStoredField, GetFieldValueObject(oField));
                    }
                }
            }
        }

        return oStoredRecord;
    }

    /// <summary>
    /// Looks up the parent row named by the record's parent_id and returns its command_text, or
    /// null when there is no parent row. Protection is set only when the parent's is_system value
    /// is non-empty: name Insert or System, or original_name Default or System, all compared
    /// ignoring case.
    /// </summary>
    public static String CheckRecordExists(Record oRecord, String nvcName, out Boolean blnIsProtected)
    {
        blnIsProtected = false;

        String nvcParentId = QueryOperationActionRecordValue(oRecord, "parent_id");
        Record oParentRecord = BuildQueryRecordByIdCommandRecord("records", nvcParentId, "record");
        if (oParentRecord == null)
        {
            return null;
        }

        String nvcIsSystem = QueryOperationActionRecordValue(oParentRecord, "is_system");
        if (!IsNullOrEmptyText(nvcIsSystem))
        {
            if (!IsNullOrEmptyText(nvcName))
            {
                if (TextEquals(nvcName, "Insert", StringComparison.OrdinalIgnoreCase) || TextEquals(nvcName, "System", StringComparison.OrdinalIgnoreCase))
                {
                    blnIsProtected = true;
                }
            }

            // The static String.Equals, unlike TextEquals, accepts a null original_name and
            // returns false for it.
            String nvcOriginalName = QueryOperationActionRecordValue(oRecord, "original_name");
            if (String.Equals(nvcOriginalName, "Default", StringComparison.OrdinalIgnoreCase) || String.Equals(nvcOriginalName, "System", StringComparison.OrdinalIgnoreCase))
            {
                blnIsProtected = true;
            }
        }

        return QueryOperationActionRecordValue(oParentRecord, "command_text");
    }

    /// <summary>
    /// Appends the builder instance, not a copy of its text, so later changes to the same instance
    /// before FlushBuilders change what runs. The list is created on first use and stored back each
    /// time.
    /// </summary>
    public static void EnqueueBuilder(StringBuilder oSQL)
    {
        Object oObj;

        // Retrieve the builder queue
        List<StringBuilder> oList = ThreadScope.Items.TryGetValue("SqlBuilders", out oObj) ? oObj as List<StringBuilder> : new List<StringBuilder>();

        // Append the builder to the queue
        oList.Add(oSQL);

        // Store the builders
        ThreadScope.Items["SqlBuilders"] = oList;
    }

    /// <summary>
    /// Executes every queued builder in the order queued, then drops the queue. If a command
    /// throws, the list is not removed, so all of it, including commands that already ran, stays
    /// queued for a later flush.
    /// </summary>
    public static void FlushBuilders()
    {
        Object oObj;
        if (ThreadScope.Items.TryGetValue("SqlBuilders", out oObj))
        {
            List<StringBuilder> oList = oObj as List<StringBuilder>;
            foreach (StringBuilder oSQL in oList)
            {
                DataAccess.ExecuteCommand(oSQL);
            }

            ThreadScope.Items.Remove("SqlBuilders");
        }
    }

    /// <summary>
    /// Evicts each queued key from NamedCache.Current and then clears the queue; it runs
    /// independently of FlushBuilders, and neither method calls the other.
    /// </summary>
    public static void FlushStatements()
    {
        Object oObj;
        if (ThreadScope.Items.TryGetValue("SqlStatements", out oObj))
        {
            List<String> oList = oObj as List<String>;
            NamedCache oCache = NamedCache.Current;
            foreach (String nvcKey in oList)
            {
                oCache.RemoveItem(nvcKey);
            }

            ThreadScope.Items.Remove("SqlStatements");
        }
    }

    #endregion

    #region Private Static Methods

    /// <summary>
    /// Fills %RECORDNAME%, %SOURCEVALUE% and %TARGETVALUE% and queues the builder only when the
    /// target is non-empty and differs from the source in a case-sensitive invariant comparison;
    /// otherwise the builder is left untouched and no keys are queued.
    /// </summary>
    private static void AppendRecordStatements(StringBuilder oSQL, String nvcName, String nvcTargetValue, String nvcSourceValue)
    {
        if (!IsNullOrEmptyText(nvcTargetValue) && !String.Equals(nvcSourceValue, nvcTargetValue, StringComparison.InvariantCulture))
        {
            ReplaceText(oSQL, "%RECORDNAME%", nvcName);
            ReplaceText(oSQL, "%SOURCEVALUE%", nvcSourceValue);
            ReplaceText(oSQL, "%TARGETVALUE%", nvcTargetValue);
            EnqueueBuilder(oSQL);

            // Queue the affected cache entries
            nvcName = ToUpperText(nvcName);
            EnqueueSQLStatement(ConcatText("StatementAliases", nvcName));
            EnqueueSQLStatement(ConcatText("StatementColumns", nvcName));
            EnqueueSQLStatement(ConcatText("StatementFields", nvcName));
            EnqueueSQLStatement(ConcatText("StatementLookups", nvcName));
            EnqueueSQLStatement(ConcatText("StatementRules", nvcName));
            EnqueueSQLStatement(ConcatText("Username", nvcName));
            EnqueueSQLStatement(ConcatText("StatementIsConfigRecord", nvcName));
            EnqueueSQLStatement(ConcatText("StatementScripts", nvcName));
            EnqueueSQLStatement(ConcatText("StatementCommands", nvcName));
            EnqueueSQLStatement(ConcatText("StatementDefaults", nvcName));
        }
    }

    /// <summary>
    /// Loads the named template through LookupCachedValue; a missing template gives an empty
    /// script, since a StringBuilder built from null starts empty.
    /// </summary>
    private static String BuildScriptFromTemplate(String nvcTemplate, String nvcSource, String nvcTarget)
    {
        StringBuilder oScript = NewBuilder(LookupCachedValue(nvcTemplate));
        ReplaceText(oScript, "%SOURCE%", nvcSource);
        ReplaceText(oScript, "%TARGET%", nvcTarget);
        return ToText(oScript);
    }

    /// <summary>
    /// Runs SELECT columns FROM table WHERE id = 'id' and returns the single record from
    /// DataAccess.QuerySingleRecord; only the id goes through EscapeSqlText, while table and column
    /// text are inserted as given.
    /// </summary>
    private static Record BuildQueryRecordByIdCommandRecord(String nvcTable, String nvcRecordId, String nvcColumns)
    {
        StringBuilder oQuery = NewStringBuilder();
        AppendText(oQuery, "SELECT ");
        AppendText(oQuery, nvcColumns);
        AppendFormatPair(oQuery, " FROM {0} WHERE id = '{1}'", nvcTable, EscapeSqlText(nvcRecordId));
        return DataAccess.QuerySingleRecord(oQuery, nvcTable);
    }

    /// <summary>
    /// Finds the first field whose key equals nvcFieldName ignoring case. An absent field gives
    /// null; a present field with a null value gives an empty string through Convert.ToString, so
    /// callers use IsNullOrEmptyText to cover both.
    /// </summary>
    private static String QueryOperationActionRecordValue(Record oRecord, String nvcFieldName)
    {
        Field oField;
        FieldKeyMatcher oMatcher = new FieldKeyMatcher();
        oMatcher.fieldName = nvcFieldName;
        oField = GetFields(oRecord).FirstOrDefault(oMatcher.MatchesFieldName);
        if (oField == null)
        {
            return null;
        }

        return ToStringValue(GetFieldValueObject(oField));
    }

    /// <summary>
    /// True when at least one records row has both this id and this action value.
    /// </summary>
    private static Boolean QueryExists(String nvcRecordId, String nvcAction)
    {
        StringBuilder oQuery = NewBuilder("SELECT COUNT(*) FROM records");
        AppendFormatPair(oQuery, " WHERE id = '{0}' AND action = '{1}'", EscapeSqlText(nvcRecordId), EscapeSqlText(nvcAction));
        return DataAccess.ExecuteScalarInt(oQuery) > 0;
    }

    /// <summary>
    /// Adds a key to the scope's queue unless an equal string is already there; the check is
    /// case-sensitive, which is why callers uppercase names before building keys.
    /// </summary>
    private static void EnqueueSQLStatement(String inSql)
    {
        Object oObj;

        // Retrieve the statement queue
        List<String> oList = ThreadScope.Items.TryGetValue("SqlStatements", out oObj) ? oObj as List<String> : new List<String>();

        // Append the statement to the queue
        if (!oList.Contains(inSql))
        {
            oList.Add(inSql);
        }

        // Store the SQL strings
        ThreadScope.Items["SqlStatements"] = oList;
    }

    /// <summary>
    /// Doubles single quotes, so O'Neil becomes O''Neil; null stays null.
    /// </summary>
    private static String EscapeSqlText(String nvcValue)
    {
        return nvcValue == null ? null : nvcValue.Replace("'", "''");
    }

    /// <summary>
    /// Null or empty counts as valid; any other value must match RelationRules.MatchesNamePattern.
    /// </summary>
    private static Boolean IsValidNameText(String nvcValue)
    {
        return IsNullOrEmptyText(nvcValue) || RelationRules.MatchesNamePattern(nvcValue);
    }

    #endregion

    #region Internal Static Helpers

    internal static bool IsNullOrEmptyText(string x)
    {
        return string.IsNullOrEmpty(x);
    }

    internal static ArgumentException CreateArgumentException(string x)
    {
        return new ArgumentException(x);
    }

    internal static StringBuilder ReplaceText(StringBuilder x, string y, string z)
    {
        return x.Replace(y, z);
    }

    internal static string GetRecordId(Record x)
    {
        return x.GetRecordId();
    }

    internal static string ToUpperText(string x)
    {
        // Invariant uppercasing keeps cache keys the same whatever the current culture.
        return x.ToUpperInvariant();
    }

    internal static string ConcatText(string x, string y)
    {
        return x + y;
    }

    internal static bool TextEquals(string x, string y, StringComparison comparison)
    {
        // Calls Equals on x, so x must not be null; a null y compares unequal.
        return x.Equals(y, comparison);
    }

    internal static StringBuilder NewBuilder(string x)
    {
        return new StringBuilder(x);
    }

    internal static string ConcatObjects(object x, object y)
    {
        // Used to append a char to a key; string.Concat turns the char into its one-character
        // text.
        return string.Concat(x, y);
    }

    internal static Field[] GetFields(Record x)
    {
        return x.Fields;
    }

    internal static void SetFieldValue(Field x, object y)
    {
        x.Value = y;
    }

    internal static bool HasField(Record x, string y)
    {
        return x.ContainsField(y);
    }

    internal static bool HasAnyField(Record x, string[] y)
    {
        return x.ContainsAnyField(y);
    }

    internal static StringBuilder NewStringBuilder()
    {
        return new StringBuilder();
    }

    internal static StringBuilder AppendText(StringBuilder x, string y)
    {
        return x.Append(y);
    }

    internal static StringBuilder AppendFormatText(StringBuilder x, string y, object z)
    {
        return x.AppendFormat(y, z);
    }

    internal static string GetFieldKeyText(Field x)
    {
        return x.Key;
    }

    internal static object GetFieldValueObject(Field x)
    {
        return x.Value;
    }

    internal static string ToText(object x)
    {
        return x.ToString();
    }

    internal static StringBuilder AppendFormatPair(StringBuilder x, string y, object first, object second)
    {
        return x.AppendFormat(y, first, second);
    }

    internal static string ToStringValue(object x)
    {
        // Convert.ToString returns an empty string for a null value.
        return Convert.ToString(x);
    }

    #endregion

    #region Nested Types

    /// <summary>
    /// Holds the field name for the FirstOrDefault predicate in QueryOperationActionRecordValue;
    /// fieldName must be set before MatchesFieldName runs, since Equals is called on it.
    /// </summary>
    private sealed class FieldKeyMatcher
    {
        public string fieldName;

        public bool MatchesFieldName(Field x)
        {
            return KeysEqual(fieldName, GetFieldKey(x), StringComparison.OrdinalIgnoreCase);
        }

        internal static string GetFieldKey(Field x)
        {
            return x.Key;
        }

        internal static bool KeysEqual(string x, string y, StringComparison comparison)
        {
            return x.Equals(y, comparison);
        }
    }

    #endregion
}
