namespace Valranor.Cloud.Core.Actors.DataActors {
    internal partial class RetrieveFormSchema {
        private const string _errParamRecord = "The entity id is required.";
        private const string _errFormNotFound = "The form does not exist.";

        /// <summary>
        /// The field columns of the schema's first row, after the entity's own columns.
        /// </summary>
        private const string desiredFields = ", f.Name, f.Label, f.DataType, f.DefaultValue, f.IsRequired ";
        private const string _fieldAliasPrefix = "f.";
        private const string _serverValuePrefix = "@@";

        private const string _basicInfoFormName = "BasicInfo";
        private const string _selectBasicInfoFieldOrder = "AND f.IsBasicInfo = 1 ORDER BY f.Sequence";
        private const string _selectDefaultFieldOrder = "ORDER BY f.Sequence";
        private const string _selectFieldOrderPrefix = "AND f.Name IN (";
        private const string _fieldNameItem = "'{0}',";
        private const string _selectFieldOrderSuffix = ") ";
        private const string _orderCasePrefix = "ORDER BY CASE f.Name";
        private const string _orderCaseItem = " WHEN '{0}' THEN {1}";
        private const string _orderCaseSuffix = " END";
        private const string _orderByTail = "";

        private const string _selectFormPrefix = "SELECT FormId, EntityId, FieldList, ScriptPrefix, HasAssistScripts FROM Form ";
        private const string _selectFormSuffix = "WHERE EntityName = '{0}' AND Name = '{1}'";
        private const string _formFieldListColumn = "FieldList";
        private const string _formEntityIdColumn = "EntityId";
        private const string _formScriptPrefixColumn = "ScriptPrefix";
        private const string _formAssistColumn = "HasAssistScripts";
        private const string _assistScriptsValue = "true";

        private const string _primaryNamesKey = "PrimaryNames";
        private const string _secondaryNamesKey = "SecondaryNames";
        private const string _specialEntityName = "Users";
        private const string _specialFieldName = "Password";

        private const string _formScriptEntityFilter = "AND e.Name = '{0}' ";
        private const string _basicFormScriptFilter = "AND fo.AliasName IS NULL ";
        private const string _formScriptJoin = "";
        private const string _formScriptFormFilter = "AND fo.AliasName = '{0}' ";
        private const string _formScriptCondition = "AND fo.IsEnabled = 1 ";
        private const string _preScriptFilter = "AND fo.ScriptType = 'BEFORE'";
        private const string _postScriptFilter = "AND fo.ScriptType = 'AFTER'";
        private const string _assistScriptFilter = "AND fo.ScriptType = 'ASSIST'";
        private const string _assistScriptColumn = ", fo.GroupName ";
        private const string _scriptSeparator = "\n";

        private const string _assistGroupHead = "\nValranor.assist['{0}'] = ";
        private const string _assistGroupOpen = "function() {\n";
        private const string _assistGroupClose = "\n};";
        private const string _assistGroupName = "\nValranor.assistNames.push('{0}');";
    }
}
