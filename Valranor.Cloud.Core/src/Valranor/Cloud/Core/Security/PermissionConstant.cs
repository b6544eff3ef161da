namespace Valranor.Cloud.Core.Security
{
    /// <summary>
    /// Permissions that the attachment actors check: each names the model column that holds the
    /// data source for that access.
    /// </summary>
    internal static class PermissionConstant
    {
        public const string LIST = "List";
        public const string DELETE = "Delete";
        public const string ATTACHMENT_GET = "AttachmentGet";
        public const string ATTACHMENT_DELETE = "AttachmentDelete";
        public const string ATTACHMENT_SET = "AttachmentSet";
    }

    internal static class PermissionGranularity
    {
        public const string Record = "Record";
    }

    internal static class Static
    {
        public const string MsgNotPermission = "You have no permission on {0}.";
        public const string COMMON_DATE_FORMAT = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'";
    }
}
