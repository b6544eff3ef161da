namespace Valranor.Cloud.Core.Common.Enum
{
    /// <summary>
    /// Field keys of the attachment requests and results; the request keys are the HTTP headers
    /// the web handler passes on.
    /// </summary>
    internal static class RequestHeaderKey
    {
        public const string RANGE = "Range";
        public const string RANGES = "Ranges";
        public const string IF_MATCH = "If-Match";
        public const string IF_NONE_MATCH = "If-None-Match";
        public const string IF_MODIFIED_SINCE = "If-Modified-Since";
        public const string CONTENT_LENGTH = "Content-Length";
        public const string FILE_WRITE_OPTION = "FileWriteOption";
    }

    internal static class RequestHeaderValue
    {
        public const string NEW = "NEW";
        public const string APPEND = "APPEND";
    }

    internal static class RequestMethodKey
    {
        public const string GET = "GET";
        public const string HEAD = "HEAD";
    }

    internal static class ResponseHeaderKey
    {
        public const string E_TAG = "ETag";
        public const string CONTENT_RANGE = "Content-Range";
        public const string CONTENT_LENGTH = "ContentLength";
        public const string PARTIAL_CONTENT = "PartialContent";
        public const string CONTENT_TYPE = "Content-Type";
    }

    internal static class ResponseStatusText
    {
        public const string INVALID_RANGE = "The requested range is not valid.";
        public const string INVALID_RANGE_100 = "The requested range starts past the end of the file.";
    }

    internal static class DataConstant
    {
        public const string CONTENTS = "Contents";
        public const string DATA_LENGTH = "Size";
        public const string REQUESTED_LENGTH = "RequestedLength";
        public const string PERMISSION_OWN = "PermissionOwn";
    }

    internal static class FileConstant
    {
        public const string NAME = "FileName";

        /// <summary>
        /// The file length that the download's validation stores.
        /// </summary>
        public const string SIZE = "Content-Length";
    }
}
