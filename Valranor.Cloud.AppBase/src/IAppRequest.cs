using System;
using System.Collections.Specialized;
using System.IO;

namespace Valranor.Cloud.AppBase
{
    /// <summary>
    /// HttpRequest
    /// </summary>
    public interface IAppRequest
    {
        string RawUrl { get; }

        Uri Url { get; }

        string HttpMethod { get; }

        NameValueCollection QueryString { get; }

        NameValueCollection Form { get; }

        NameValueCollection Headers { get; }

        long ContentLength { get; }

        string ContentType { get; }

        Stream InputStream { get; }

        string RemoteIPAddress { get; }

        AppCookieCollection Cookies { get; }

        IAppPostedFileCollection Files { get; }
    }
}
