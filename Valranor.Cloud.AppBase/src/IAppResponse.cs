using System;
using System.IO;
using System.Web;

namespace Valranor.Cloud.AppBase
{
    /// <summary>
    /// HttpResponse
    /// </summary>
    public interface IAppResponse
    {
        bool IsClientConnected { get; }

        bool BufferOutput { set; }

        string ContentType { get; set; }

        long ContentLength { get; set; }

        AppCookieCollection Cookies { get; }

        TextWriter Output { get; }

        Stream OutputStream { get; }

        int StatusCode { set; }

        void AppendHeader(string name, string value);

        void Write(string s);

        void Write(string s, object arg0);

        void Write(string s, object arg0, object arg1);

        void Write(string s, object arg0, object arg1, object arg2);

        void Write(string s, params object[] arg);

        void Clear();

        void SetCacheControl(HttpCacheability cacheability, TimeSpan maxAge);

        void SetETagLastModified(string eTag, DateTime lastModified);

        void Redirect(string url);

        void RedirectPermanent(string url);

        void TransmitFile(string filename);

        void TransmitFile(string filename, int offset, int length);

        void BinaryWrite(byte[] buffer);
    }
}
