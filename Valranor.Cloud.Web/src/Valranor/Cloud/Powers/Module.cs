namespace Valranor.Cloud.Powers
{
    /// <summary>
    /// Names and values the file handler works with: folders, the download action, HTTP words and
    /// the request items it reads.
    /// </summary>
    public static class Module
    {
        public const string AttachmentFolder = "Attachment";
        public const string CachePath = "FileStore";
        public const string ConfigFolder = "Config";
        public const string FlatFile = "FlatFile";

        public const string Download = "DownloadAttachment";
        public const string NotFoundMessage = "Invalid session";

        public const string AppPathKey = "AppPath";
        public const string LogOnUrlKey = "LogOnUrl";
        public const string SessionIdKey = "SessionId";

        /// <summary>
        /// The sign-in redirect is RedirectAfterLogOnFormat + sign-in url + EndOfPath + message +
        /// ReturnUrlFormat + request url; EndOfPath is also the start of a whole-file range.
        /// </summary>
        public const string RedirectAfterLogOnFormat = "/";
        public const string EndOfPath = "0";
        public const string ReturnUrlFormat = "&ReturnUrl=";

        public const string MethodGET = "GET";
        public const string MethodHEAD = "HEAD";
        public const string GetPartial = "bytes=0-0";
        public const string BytesFormat = "bytes ";
        public const string DataPort = "/";

        public const string CacheControl = "CacheControl";
        public const string LastModified = "LastModified";

        public const string TextType = "text/";
        public const string OctetType = "application/octet-stream";
        public const string DefaultContentType = "application/octet-stream";
        public const string GZip = "gzip";
        public const string Attachment = "attachment";
        public const string FileNameQuote = "attachment; filename=\"";
        public const string FileNameQuoteFormat = "attachment; filename=\"";
        public const string SameOrigin = "SAMEORIGIN";
        public const string BlockMode = "1; mode=block";
        public const string ConnectionClosed = "The remote host closed the connection";
    }
}
