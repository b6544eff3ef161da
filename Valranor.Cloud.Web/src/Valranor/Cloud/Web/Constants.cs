namespace Valranor.Cloud.Web
{
    /// <summary>
    /// Route parts and request items of the main module, and the sign-in fields sent to the service.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// A page ending in this is a handler, served as it is.
        /// </summary>
        public const string AllowIndex = ".ashx";
        public const string ApiPath = "View.ashx?view=";
        public const string FileEntity = "file";
        public const string FilePath = "/File.ashx?file=";
        public const string EntityType = "EntityType";

        public const string ERROR_DOMAIN_NAME = "Domain name is required.";
        public const string ERROR_USER_NAME = "User name is required.";
        public const string ERROR_PASSWORD = "Password is required.";

        public const string FIELD_DOMAIN_NAME = "DomainName";
        public const string FIELD_USER_NAME = "UserName";
        public const string FIELD_PASSWORD = "Password";
        public const string FIELD_CLIENT_ADDRESS = "ClientAddress";
        public const string FIELD_DEVICE_TOKEN = "DeviceToken";
    }

    /// <summary>
    /// Field names and values of the record metadata that the property page reads.
    /// </summary>
    public static class SystemKey
    {
        public const string IDField = "Id";
        public const string GUIDField = "Guid";
        public const string NameField = "Name";
        public const string CategoryField = "Category";
        public const string TemplateCategoryField = "TemplateCategory";
        public const string InternalFields = "InternalFields";
        public const string Template = "Template";
        public const string AutoField = "Auto";
        public const string RequiredField = "Required";
        public const string DataType = "DataType";
        public const string DataTypeString = "String";
        public const string Function = "Id";
        public const string RecordField = "Record";
        public const string FormField = "Form";
        public const string CategorySuffix = "Category";
        public const string PropertySuffix = "Property";
        public const string QuerySuffix = "Query";
        public const string FormSuffix = "Form";
    }

    public static class App
    {
        /// <summary>
        /// Session data key of the site's window stylesheet.
        /// </summary>
        public const string CssPath = "CssPath";
    }

    public static class RenderMode
    {
        public const string EditMode = "edit";
    }
}
