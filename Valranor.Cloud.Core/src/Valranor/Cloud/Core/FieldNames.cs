namespace Valranor.Cloud.Core
{
    /// <summary>
    /// Field names of the sign-in record, the user record and the action and plug-in records.
    /// </summary>
    internal static class FieldNames
    {
        public const string DomainName = "DomainName";
        public const string Application = "Application";
        public const string UserName = "UserName";
        public const string UserId = "UserId";
        public const string LastLogin = "LastLogin";
        public const string SingleSignOnId = "SingleSignOnId";
        public const string AdminOnly = "AdminOnly";
        public const string Validator = "Validator";
        public const string Disabled = "Disabled";
        public const string EntityName = "EntityName";
        public const string ActionNames = "ActionNames";
    }

    internal static class ApplicationNames
    {
        /// <summary>
        /// Signing in to the main application only resolves the caller's address.
        /// </summary>
        public const string Main = "Main";
    }

    internal static class Default
    {
        internal static class Entities
        {
            public const string Users = "Users";
        }
    }

    internal static class PrimitiveNames
    {
        public const string DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'";
        public const string SkipActionValidation = "SkipActionValidation";
        public const string DeactivateAuditing = "DeactivateAuditing";
    }

    internal static class Literals
    {
        public const string Space = " ";
    }

    internal static class PlugInOrdering
    {
        public const string ProceedOnError = "ProceedOnError";
    }
}
