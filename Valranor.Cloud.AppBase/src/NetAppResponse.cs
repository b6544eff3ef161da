/*
 * Adapts an HttpListenerResponse to the IAppResponse contract. Text written through Output or the
 * Write overloads goes into a private memory stream through a StreamWriter. TransmitFile and
 * BinaryWrite instead set the declared length and write bytes straight to the listener's output
 * stream. Status, content type, headers, redirects and cache directives are set directly on the
 * wrapped response. Cookies come from a NetAppCookieCollection built over the listener's own
 * cookie collection.
 */
namespace Valranor.Cloud.AppBase
{
    using System;
    using System.IO;
    using System.Net;
    using System.Web;

    /// <summary>
    /// AppResponse Adapter to HttpListener
    /// </summary>
    public class NetAppResponse : IAppResponse
    {
        private readonly HttpListenerResponse response;
        private readonly Stream output;
        private readonly TextWriter writer;
        private readonly AppCookieCollection cookies;

        public NetAppResponse(HttpListenerResponse resp)
        {
            response = resp;
            // OutputStream and every Write overload reach this in-memory stream, not the
            // listener's output stream.
            output = new MemoryStream();
            writer = new StreamWriter(output);
            cookies = new NetAppCookieCollection(resp.Cookies);
        }

        public bool IsClientConnected
        {
            // Always reports a connected client; no check against the listener is made.
            get { return true; }
        }

        /// <summary>
        /// The assigned value is ignored, since text is held in memory either way.
        /// </summary>
        public bool BufferOutput { set { } }

        public string ContentType
        {
            get { return response.ContentType; }
            set { response.ContentType = value; }
        }

        public long ContentLength
        {
            get { return response.ContentLength64; }
            set { response.ContentLength64 = value; }
        }

        public AppCookieCollection Cookies { get { return cookies; } }

        public Stream OutputStream
        {
            get { return output; }
        }

        public TextWriter Output
        {
            get { return writer; }
        }

        /// <summary>
        /// Write-only: the status can be set but not read back through this adapter.
        /// </summary>
        public int StatusCode
        {
            set
            {
                response.StatusCode = value;
            }
        }

        public void AppendHeader(string name, string value)
        {
            response.AppendHeader(name, value);
        }

        public void Write(string s)
        {
            writer.Write(s);
        }

        public void Write(string s, object arg0)
        {
            writer.Write(s, arg0);
        }

        public void Write(string s, object arg0, object arg1)
        {
            writer.Write(s, arg0, arg1);
        }

        public void Write(string s, object arg0, object arg1, object arg2)
        {
            writer.Write(s, arg0, arg1, arg2);
        }

        public void Write(string s, params object[] arg)
        {
            writer.Write(s, arg);
        }

        /// <summary>
        /// Flushing first pushes characters still held inside the StreamWriter into the stream, so
        /// the truncation discards them too instead of letting them appear after it.
        /// </summary>
        public void Clear()
        {
            // The declared length is reset and text already in the memory buffer is discarded.
            writer.Flush();
            output.SetLength(0);
            response.ContentLength64 = 0;
        }

        public void SetCacheControl(HttpCacheability cacheability, TimeSpan maxAge)
        {
            // NoCache and Server give no-cache, Private and ServerAndPrivate give private, and
            // every other value, ServerAndNoCache included, falls to public.
            switch (cacheability)
            {
                case HttpCacheability.NoCache:
                case HttpCacheability.Server:
                    // no-cache
                    response.Headers.Add(HttpResponseHeader.CacheControl, "no-cache");
                    break;
                case HttpCacheability.Private:
                case HttpCacheability.ServerAndPrivate:
                    // Max-age is written as whole seconds in a max-age directive; a TimeSpan of 90.7
                    // seconds gives "private, max-age=90".
                    response.Headers.Add(HttpResponseHeader.CacheControl, "private, max-age=" + (long)maxAge.TotalSeconds);
                    break;
                default:
                    // The same whole-second truncation applies, so one hour gives "public,
                    // max-age=3600".
                    response.Headers.Add(HttpResponseHeader.CacheControl, "public, max-age=" + (long)maxAge.TotalSeconds);
                    break;
            }
        }

        public void SetETagLastModified(string eTag, DateTime lastModified)
        {
            response.Headers.Add("ETag", eTag);
            // The "R" format writes the RFC 1123 pattern, ending in "GMT".
            response.Headers.Add("Last-Modified", lastModified.ToString("R"));
        }

        public void Redirect(string url)
        {
            response.RedirectLocation = url;
            // HttpStatusCode.Redirect is 302.
            response.StatusCode = (int)HttpStatusCode.Redirect;
            response.StatusDescription = "Temporary Redirect";
        }

        public void RedirectPermanent(string url)
        {
            response.RedirectLocation = url;
            // HttpStatusCode.Moved is 301.
            response.StatusCode = (int)HttpStatusCode.Moved;
            response.StatusDescription = "Permanent Redirect";
        }

        public void TransmitFile(string filename)
        {
            using (FileStream fileInput = File.OpenRead(filename))
            {
                // The listener needs the length before any body bytes are written, so it is set
                // ahead of the copy.
                response.ContentLength64 = fileInput.Length;
                fileInput.CopyTo(response.OutputStream);
            }
        }

        public void TransmitFile(string filename, int offset, int length)
        {
            using (Stream fileInput = File.OpenRead(filename))
            {
                // The buffer is sized to the requested length; only the bytes actually read are
                // sent.
                byte[] bytes = new byte[length];
                fileInput.Seek(offset, SeekOrigin.Begin);
                // A single read can return fewer bytes near the end of the file: for a 100-byte
                // file with offset 90 and length 20, len is 10, and that value becomes both the
                // header and the write count.
                int len = fileInput.Read(bytes, 0, length);
                response.ContentLength64 = len;
                response.OutputStream.Write(bytes, 0, len);
            }
        }

        public void BinaryWrite(byte[] buffer)
        {
            // The declared length must match the buffer before writing, so it is set first.
            response.ContentLength64 = buffer.Length;
            response.OutputStream.Write(buffer, 0, buffer.Length);
        }
    }
}
