namespace Valranor.Cloud.Core.Contracts
{
    /// <summary>
    /// Field keys that the record, import and export actors read from a request and write into
    /// their results, and the request items they leave for later steps.
    /// </summary>
    internal static class Attributes
    {
        public const string data = "data";
        public const string datachunk = "datachunk";
        public const string deleteupdate = "deleteupdate";
        public const string directory = "directory";
        public const string entityalias = "EntityAlias";
        public const string entityname = "entityname";
        public const string filter = "Filter";
        public const string files = "Files";
        public const string fileName = "fileName";
        public const string filePath = "filePath";
        public const string importmode = "importmode";
        public const string overridemode = "importmode";
        public const string adddata = "AUTO";
        public const string import_format = "import_format";
        public const string export_format = "export_format";
        /// <summary>
        /// The format that asks for an Excel workbook instead of CSV text.
        /// </summary>
        public const string csv = "xlsx";
        public const string invokeactor_applyto = "invokeactor_applyto";
        public const string mimetype = "mimetype";
        public const string orderby = "OrderBy";
        public const string pagenumber = "PageNumber";
        public const string cachepagesize = "PageSize";
        public const string cacheorderdirection = "OrderDirection";
        public const string parentid = "parentid";
        public const string recordid = "recordid";
    }

    internal static class Consts
    {
        /// <summary>
        /// A quote inside an id is doubled before the id goes into SQL.
        /// </summary>
        public const string entity_separator = "'";
        public const string sql_separator = "''";
        public const string suffix_quote = "'";
        public const string suffix_period = ".";
        public const string format_guid = "D";
        public const string export_fileextension = ".csv";

        public const string sql_date_format = "MM/dd/";
        public const string format_sql_shortdatetime = "MM/dd/yyyy";
        public const string separator_dateslash = "/";

        /// <summary>
        /// The import modes, upper-cased as the import request's mode is.
        /// </summary>
        public const string import_add = "AUTO";
        public const string merge_template = "CREATENEW";
        public const string synchronize_entity = "UPDATEEXISTING";
        public const string update_description = "CREATEBYFIELD";
        public const string update_metadata = "UPDATEBYFIELD";
        public const string synchronize_options = "CREATEORUPDATEBYFIELD";
    }

    internal static class Definitions
    {
        internal static class Entities
        {
            public const string users = "Users";
            public const string sessions = "SESSIONS";
            public const string logs = "LOGS";
            public const string auditlogs = "AUDITLOGS";
        }
    }

    internal static class ResourceStrings
    {
        public const string Resource_EntityIllegalExpression = " is not a valid column name.";
        public const string Resource_EntityOperationDenied = " cannot be set.";
        public const string Resource_FilterQueryInvalid = "The filter is not valid.";
        public const string Resource_IllegalExpression = "Column ";
        public const string Resource_ImplictDataAccessError = "Column ";
        public const string Resource_ImportDataModeInvalid = "The import mode is not valid.";
        public const string Resource_ImportRecordInvalid = "The record to import into does not exist.";
        public const string Resource_NotAZipArchive = "No data to import.";
        public const string Resource_RecordCreationFailed = "The record could not be created in ";
        public const string Resource_RecordDeletionFailed = "The record could not be deleted from ";
        public const string Resource_SourcePathRequired = "The source path is required.";
        public const string Resource_SystemDataDeletion = "System data cannot be deleted.";
    }
}
