namespace Valranor.Cloud.Core.Actors
{
    /// <summary>
    /// Messages and result words of the record and SMS actors.
    /// </summary>
    internal static class Resource
    {
        public const string NotRepresentedSufficiently = "No unique key identifies the record in the ";
        public const string MultipleHiddenRowsModified = "The update would change rows of ";
        public const string SqlViewRestriction = " outside the caller's data.";
        public const string SqlViewVisibility = " that the caller cannot see.";
        public const string CannotModifyField = "Column ";
        public const string IneropriateRequest = " cannot be changed.";
        public const string Transmitted = "Transmitted";
        public const string Failed = "Failed";
        public const string Dispatched = "Dispatched";
        public const string Mismatched = "Mismatched";
    }

    internal static class Setting
    {
        public const string SelectSuffix = ";";
        /// <summary>
        /// Callers of the contexts the SMS webhook opens.
        /// </summary>
        public const string CloudScope = "cloud";
        public const string SmsScope = "sms";
        public const string Pull = "Pull";
        public const string Hyphen = "-";
    }

    internal static class Setup
    {
        public const string CloudTable = "Cloud";
        public const string Success = "Success";
    }

    internal static class DBHandler
    {
        /// <summary>
        /// Request items left for the steps after the actor.
        /// </summary>
        internal static class Setup
        {
            public const string PreviousRecord = "PreviousRecord";
            public const string TableAlias = "TableAlias";
        }
    }

    internal static class Storage
    {
        internal static class Sms
        {
            public const string SmsComponent = "System_SMS";
            public const string SmsEvent = "System_SMSEvent";
            public const string Properties = "System_SMSProperties";
        }

        internal static class Tables
        {
            public const string Cloud = "Cloud";
        }
    }

    internal static class SchemaHandler
    {
        /// <summary>
        /// Names of the scripts rows that hold each DDL template.
        /// </summary>
        internal static class Queries
        {
            public const string CreateTable = "CreateTable";
            public const string AlterTable = "AlterTable";
            public const string ModifyTable = "ModifyTable";
            public const string RenameColumn = "RenameColumn";
            public const string DropColumn = "DropColumn";
            public const string DropTable = "DropTable";
        }
    }
}
