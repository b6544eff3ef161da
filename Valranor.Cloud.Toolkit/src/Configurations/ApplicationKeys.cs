namespace Valranor.Cloud.Toolkit.Configurations
{
    /// <summary>
    /// Items of a request context that later steps read.
    /// </summary>
    public static class ApplicationKeys
    {
        public const string HAS_EMAIL_EXCEPTION = "HasEmailException";
    }
}
