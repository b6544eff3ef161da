namespace Valranor.Cloud.Render.Power
{
    /// <summary>
    /// Request header names; the file handler also uses them as field keys of its download record.
    /// </summary>
    public static class RequestHeaders
    {
        public const string IfMatch = "If-Match";
        public const string IfModifiedSince = "If-Modified-Since";
        public const string IfNoneMatch = "If-None-Match";
        public const string Range = "Range";
    }

    public static class ResponseHeaders
    {
        public const string ContentDisposition = "Content-Disposition";
        public const string ContentEncoding = "Content-Encoding";
        public const string ContentRange = "Content-Range";
    }

    public static class HttpUnknownHeaderNames
    {
        public const string IfRange = "If-Range";
    }
}
