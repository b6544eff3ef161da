namespace Valranor.Cloud.Web.Sys
{
    /// <summary>
    /// Field keys of a downloaded file's record, and the headers sent with it.
    /// </summary>
    public static class CommonFields
    {
        public const string Encode = "encode";
        public const string NextChunk = "NextChunk";
        public const string Size = "Size";
        public const string XFrameOptions = "X-Frame-Options";
        public const string XXssProtection = "X-XSS-Protection";
    }

    public static class FileFields
    {
        public const string ETag = "ETag";
    }
}
