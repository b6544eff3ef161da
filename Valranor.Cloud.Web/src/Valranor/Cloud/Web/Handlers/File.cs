/*
 * Serves stored files for an HTTP request, either from a disk store or through a Download action,
 * and can also copy a file into a caller-supplied stream. ProcessRequest reads three query values
 * and passes the request to a script runner, a template renderer or ServeFile. When the store is
 * enabled, ServeFile first tries ProcessStaticFile, which picks a stored copy, may check it with
 * GetFileCache, and sends it through TransferFile. Otherwise ServeFile calls the Download action,
 * writes the bytes and any further chunks, and may save them to disk on a thread-pool thread. The
 * content-type map and store settings are read once in the static constructor and shared by all
 * requests. Marker entries in the ASP.NET Cache record that a stored copy was recently confirmed.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Caching;
using System.Web.Compilation;
using Valranor.Cloud.AppBase;
using Valranor.Cloud.Render.Power;
using Valranor.Cloud.Web.ActionServiceReference;
using Valranor.Cloud.Web.Utilities;

using AppContext = Valranor.Cloud.AppBase.AppContext;
using Module = Valranor.Cloud.Powers.Module;


namespace Valranor.Cloud.Web.Handlers
{
    using Sys;

    public class File : IHttpHandler
    {
        /// <summary>
        /// Query-string key whose value names the requested entity; also used as the parameter name
        /// in the exception thrown when that value is missing.
        /// </summary>
        private const string AttachmentHandler = "file";

        /// <summary>
        /// Maps a lower-case extension, including its leading dot as Path.GetExtension returns it,
        /// to a MIME type; filled once from ContentType.xml and only read afterwards.
        /// </summary>
        private static readonly Dictionary<string, string> ContentTypes;

        /// <summary>
        /// True only when the "file-store-enabled" setting is "true" in any letter case; turns on
        /// the disk store under Module.CachePath.
        /// </summary>
        private static readonly bool CacheEnabled;

        /// <summary>
        /// True when the store is enabled and the expiry setting parses to a positive number; then
        /// a live Cache marker lets a stored copy be served without asking the backend first.
        /// </summary>
        private static readonly bool CacheByUserAgent;

        /// <summary>
        /// Lifetime in seconds of the Cache markers; stays 0 when the store is off or the setting
        /// is missing or not a number.
        /// </summary>
        private static readonly int CacheSeconds;

        /// <summary>
        /// Application base directory plus Module.AttachmentFolder, always ending in a directory
        /// separator.
        /// </summary>
        private static readonly string BasePath;

        public static string AttachmentPath
        {
            get
            {
                return BasePath;
            }
        }

        /// <summary>
        /// Initializes the <see cref="File" /> class.
        /// </summary>
        static File()
        {
            // The trailing separator lets later code append relative paths such as
            // "Resource/ContentType.xml" directly.
            BasePath = AppDomain.CurrentDomain.BaseDirectory + Module.AttachmentFolder + Path.DirectorySeparatorChar;

            CacheEnabled = String.Equals("true", ConfigurationManager.AppSettings["file-store-enabled"], StringComparison.OrdinalIgnoreCase);

            if(CacheEnabled)
            {
                // TryParse leaves CacheSeconds at 0 on failure, and that in turn leaves
                // CacheByUserAgent false.
                Int32.TryParse(ConfigurationManager.AppSettings["file-store-expire-seconds"], out CacheSeconds);

                CacheByUserAgent = CacheSeconds > 0;
            }

            // If this file cannot be opened, the type initializer fails and every later use of the
            // class throws.
            var resourcePath = AttachmentPath + "Resource/ContentType.xml";

            ContentTypes = new Dictionary<string, string>();

            using(StreamReader reader = new StreamReader(resourcePath))
            {
                // Each non-empty line is taken as one element holding "key=value"; the markup is
                // stripped as text, not parsed as XML.
                for(string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    if(line.Length > 0)
                    {
                        // Example: <e v=".txt=text/plain"/> becomes ".txt=text/plain", which is
                        // then split at the first '=' into key ".txt" and value "text/plain".
                        line = line.Replace("<e v=\"", "").Replace("\"/>", "");

                        int index = line.IndexOf('=');

                        // Skips lines with no '=', a '=' in first place (empty key) or a '=' in
                        // last place (empty value).
                        if(index > 0 && index < line.Length - 1)
                        {
                            // Add throws on a repeated key, so a duplicate extension in the file
                            // makes the type initializer fail. Keys are stored as written, so they
                            // must already be lower case to match the lookup in SetContentType.
                            ContentTypes.Add(line.Substring(0, index), line.Substring(index + 1));
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Returns true so ASP.NET may reuse one instance; the handler keeps no per-instance state,
        /// only the static fields above.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }


        /// <summary>
        /// The HttpContext argument is not used; the request is read from AppContext.Current
        /// instead.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            ProcessRequest(AppContext.Current);
        }


        /// <summary>
        /// Requires the "path", "name" and "file" query values. It throws ArgumentNullException for
        /// the first one that is missing or empty, then picks one of three ways to answer.
        /// </summary>
        private static void ProcessRequest(AppContext context)
        {
            string path = context.Request.QueryString["path"];

            if(String.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException(nameof(path));
            }

            string fileName = context.Request.QueryString["name"];

            if(String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            string entityName = context.Request.QueryString[AttachmentHandler];

            if(String.IsNullOrEmpty(entityName))
            {
                throw new ArgumentNullException(AttachmentHandler);
            }

            // An ordinal match on Module.FlatFile hands the request to ScriptRunner instead of
            // serving a file.
            if(String.Equals(Module.FlatFile, path, StringComparison.Ordinal))
            {
                ScriptRunner scriptRunner = new ScriptRunner();

                scriptRunner.HandleRequest(fileName, entityName, context);

            }
            else if(TemplateUtility.IsTemplateFile(entityName) && !String.Equals(Module.ConfigFolder, context.Items[Module.AppPathKey] as string, StringComparison.Ordinal))
            {
                // Reached for template entity names only when the application path item is not
                // Module.ConfigFolder; under that folder, templates fall through to WriteFile and
                // are sent as plain files.
                TemplateUtility.RenderCustomWebPage(context, path, fileName, entityName);

            }
            else
            {
                WriteFile(context, path, fileName, entityName);
            }
        }


        /// <summary>
        /// Passes a null stream, which makes ServeFile set headers and status codes and stream the
        /// chunks to the HTTP response itself.
        /// </summary>
        internal static void WriteFile(AppContext context, string path, string fileName, string entityName)
        {
            ServeFile(context, path, fileName, entityName, null);
        }


        /// <summary>
        /// Returns true when the content was delivered. With output null it writes the HTTP
        /// response; with a stream it only copies bytes into it and sets no headers. Sources are
        /// tried in order: remote URL (stream mode only), then disk store, then the Download
        /// action.
        /// </summary>
        internal static bool ServeFile(AppContext context, string path, string fileName, string entityName, Stream output)
        {
            // In stream mode, an entity name containing '/' is first treated as a URL; if
            // DownloadToStream declines it, only the text after the first '/' is kept as the name.
            if(entityName.IndexOf('/') > -1 && output != null)
            {
                if(DownloadToStream(context, entityName, output))
                {
                    return true;
                }

                entityName = entityName.Substring(entityName.IndexOf('/') + 1);
            }

            string id = null;
            string relativePath = null;
            string lastModified = null;

            if(CacheEnabled)
            {
                char c = Path.DirectorySeparatorChar;

                // Example: application "Shop", path "doc" and fileName "42" on Windows give
                // "\shop\doc/42\", and id is that directory under AttachmentPath +
                // Module.CachePath.
                relativePath = c + Convert.ToString(context.Items["ApplicationName"]).ToLowerInvariant() + c + path + "/" + fileName + c;

                id = AttachmentPath + Module.CachePath + relativePath;

                // The upper-case copy is the Cache key prefix; StoreFile and ProcessStaticFile
                // both build marker keys from it.
                relativePath = relativePath.ToUpperInvariant();

                if(Directory.Exists(id))
                {
                    // Stored copies are named entityName + '.' + timestamp, so the wildcard finds
                    // every stored version of this entity.
                    string[] files = Directory.GetFiles(id, entityName + ".*");

                    var result = (files != null && files.Length > 0) && ProcessStaticFile(context, path, fileName, entityName, relativePath, files, output);

                    if(result == true)
                    {
                        return true;
                    }
                }
            }

            ActionRequest actionRequest = new ActionRequest();

            actionRequest.ActionName = Module.Download;

            ActionResponse actionResponse;

            Record record = new Record();

            record.EntityName = path;

            // Field order matters: later code writes by index, slot 1 ("Name") is reused for chunk
            // tokens, and slots 2 to 4 receive request header values. The response's first field
            // carries the content bytes.
            record.Fields = new[] { new Field { Key = path + ".name", Value = fileName }, 
                                    new Field { Key = "Name", Value = entityName }, 
                                    new Field { Key = RequestHeaders.IfModifiedSince }, 
                                    new Field { Key = RequestHeaders.IfNoneMatch },
                                    new Field { Key = RequestHeaders.Range } };

            Record response;

            // Stream mode makes one Download call and copies only the first field's bytes; further
            // chunks and HTTP caching headers are not handled here.
            if(output != null)
            {
                actionRequest.Input = record;

                actionResponse = AuthHelper.PerformAction(context, actionRequest);

                response = actionResponse.Output as Record;

                if(response == null || response.Fields == null || response.Fields.Length < 1)
                {
                    return false;
                }

                byte[] bytes = response.Fields[0].Value as byte[];

                if(bytes == null || bytes.Length == 0)
                {
                    return false;
                }

                output.Write(bytes, 0, bytes.Length);

                lastModified = GetValue(response.Fields, "LastModified");

                // id is set only when the store is enabled, so only then are the bytes saved to
                // disk.
                if(id != null)
                {
                    StoreFile(context, entityName, relativePath, id, bytes, lastModified);
                }

                return true;
            }

            // Kept to decide later whether to answer 206 Partial Content.
            string range = context.Request.Headers[RequestHeaders.Range];

            // For a HEAD request, slot 2 carries Module.GetPartial instead of the Range header
            // value.
            record.Fields[2].Value = String.Equals(Module.MethodHEAD, context.Request.HttpMethod, StringComparison.OrdinalIgnoreCase) ? Module.GetPartial : range;

            record.Fields[3].Value = context.Request.Headers[RequestHeaders.IfMatch];

            record.Fields[4].Value = context.Request.Headers[RequestHeaders.Range];

            actionRequest.Input = record;

            actionResponse = AuthHelper.PerformAction(context, actionRequest);

            response = actionResponse.Output as Record;

            // A null output means the action failed. A message starting with
            // Module.NotFoundMessage redirects to the log-on page, with the message and the
            // current URL as encoded query parts; any other failure gives 404.
            if(response == null)
            {
                if(actionResponse.ErrorMessage.StartsWith(Module.NotFoundMessage, StringComparison.OrdinalIgnoreCase))
                {
                    string rawUrl = String.Concat(Module.RedirectAfterLogOnFormat, context.Items[Module.LogOnUrlKey], Module.EndOfPath,

                                                  HttpUtility.UrlEncode(actionResponse.ErrorMessage), Module.ReturnUrlFormat,

                                                  HttpUtility.UrlEncode(context.Request.RawUrl));

                    context.Response.Redirect(rawUrl);

                    return false;
                }

                context.Response.StatusCode = 404;

                return false;
            }

            IAppResponse appResponse = context.Response;

            // Clearing the response and turning off buffering before headers are set means bytes
            // go out as they are written, which the chunk loop below relies on.
            appResponse.Clear();

            appResponse.BufferOutput = false;

            // A record with no fields is read as "not modified": the answer is 304 with private
            // caching for 10 hours.
            if(response.Fields == null || response.Fields.Length < 1)
            {
                appResponse.SetCacheControl(HttpCacheability.ServerAndPrivate, new TimeSpan(10, 0, 0));

                appResponse.StatusCode = 304;

                return false;
            }

            bool storeFile = false;

            string cacheControl = GetValue(response.Fields, Module.CacheControl);

            // When the backend sends a cache-control field, the response is public for 10 days,
            // and it is saved to the store only if no Size field came back.
            if(cacheControl != null)
            {
                appResponse.SetCacheControl(HttpCacheability.Public, new TimeSpan(10, 0, 0, 0));

                storeFile = GetValue(response.Fields, CommonFields.Size) == null;
            }
            else
            {
                appResponse.SetCacheControl(HttpCacheability.ServerAndPrivate, new TimeSpan(10, 0, 0));
            }

            SetContentType(appResponse, entityName);

            string eTag = GetValue(response.Fields, FileFields.ETag);

            lastModified = GetValue(response.Fields, Module.LastModified);

            // The backend must return a LastModified value that DateTime.Parse accepts; otherwise
            // this call throws.
            appResponse.SetETagLastModified(eTag, DateTime.Parse(lastModified));

            byte[] btyes = response.Fields[0].Value as byte[];

            if(btyes == null || btyes.Length == 0)
            {
                return false;
            }

            // Text types are gzip-compressed here, and Content-Length is the compressed size.
            // StoreFile later receives these same bytes, so stored text copies hold gzip data,
            // which is why StaticFileTransferFile only adds the Content-Encoding header.
            if(appResponse.ContentType.StartsWith(Module.TextType, StringComparison.Ordinal))
            {
                btyes = CompressData(btyes);

                appResponse.AppendHeader(ResponseHeaders.ContentEncoding, Module.GZip);
            }


            appResponse.ContentLength = btyes.LongLength;

            // When the Encode query value equals Module.Attachment, the response is sent as an
            // octet stream with a Content-Disposition naming entityName.
            if(String.Equals(Module.Attachment, context.Request.QueryString[CommonFields.Encode], StringComparison.OrdinalIgnoreCase))
            {
                appResponse.ContentType = Module.OctetType;

                appResponse.AppendHeader(ResponseHeaders.ContentDisposition, Module.FileNameQuote + entityName + '"');
            }

            if(id != null && storeFile)
            {
                StoreFile(context, entityName, relativePath, id, btyes, lastModified);
            }

            // Any Range request header makes the status 206, with the backend's own Range field
            // copied into Content-Range.
            if(range != null)
            {
                appResponse.StatusCode = 206;

                appResponse.AppendHeader(ResponseHeaders.ContentRange, GetValue(response.Fields, RequestHeaders.Range));
            }

            try
            {
                appResponse.OutputStream.Write(btyes, 0, btyes.Length);
            }
            catch(HttpException)
            {
                return false;
            }

            // Each response may carry a NextChunk token, which is sent back in slot 1 to fetch the
            // next part. The loop stops when the token is absent, a response or its bytes are
            // missing, or the client disconnects.
            string nextChunk = GetValue(response.Fields, CommonFields.NextChunk);

            while(nextChunk != null && appResponse.IsClientConnected)
            {
                record.Fields[1].Value = nextChunk;

                actionRequest.Input = record;

                actionResponse = AuthHelper.PerformRequest(actionRequest);

                response = actionResponse.Output as Record;

                if(response == null)
                {
                    break;
                }

                btyes = response.Fields[0].Value as byte[];

                if(btyes == null || btyes.Length == 0)
                {
                    break;
                }

                if(appResponse.IsClientConnected)
                {
                    appResponse.OutputStream.Write(btyes, 0, btyes.Length);
                }

                nextChunk = GetValue(response.Fields, CommonFields.NextChunk);
            }

            return true;
        }


        /// <summary>
        /// Returns true when the request counts as handled, even for a bad URL, where an error text
        /// is written into the stream instead of content. Returns false only when the URL points at
        /// this server's own data port, so the caller serves the file locally.
        /// </summary>
        internal static bool DownloadToStream(AppContext context, string fileName, Stream output)
        {
            Uri serverUri = new Uri(context.Request.Url, context.Request.RawUrl);

            Uri userUri;

            // fileName may be absolute or relative; a relative name resolves against the current
            // request URL.
            if(!Uri.TryCreate(serverUri, fileName, out userUri))
            {
                var buffer = Encoding.UTF8.GetBytes("Bad file url：" + fileName);

                output.Write(buffer, 0, buffer.Length);

                return true;
            }

            // For a same-host URL, Module.DataPort is resolved against it and compared with this
            // server's root; an exact match means the file is local.
            if(String.Equals(serverUri.Host, userUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                Uri serverUrl = new Uri(serverUri, "/");

                Uri fileUrl = new Uri(userUri, Module.DataPort);

                if(serverUrl == fileUrl)
                {
                    return false;
                }
            }

            // Any other URL is fetched with a direct GET and no proxy, and gzip or deflate
            // encoding is undone automatically; errors from GetResponse propagate to the caller.
            var request = (HttpWebRequest)WebRequest.Create(userUri);

            request.Method = Module.MethodGET;

            request.Proxy = null;

            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            using(var webResponse = (HttpWebResponse)request.GetResponse())
            {
                using(var responseStream = webResponse.GetResponseStream())
                {
                    responseStream.CopyTo(output, 81920);
                }
            }

            return true;
        }


        /// <summary>
        /// Creates the store directory if needed and queues the write on the thread pool, so the
        /// request does not wait for the disk. The file name embeds lastModified with ':' turned
        /// into '_', since ':' is not allowed in Windows file names.
        /// </summary>
        private static void StoreFile(AppContext context, string entityName, string relativePath, string id, byte[] bytes, string lastModified)
        {
            if(!Directory.Exists(id))
            {
                Directory.CreateDirectory(id);
            }

            // CacheId has the same form as the key ProcessStaticFile builds from relativePath and
            // the escaped, upper-case name, so a written file's marker is found by later lookups.
            var item = new CacheFileWrite
            {
                TargetCache = context.Cache,

                FilePath = id + entityName + '.' + lastModified.Replace(':', '_'),

                Data = bytes,

                CacheId = relativePath + Uri.EscapeDataString(entityName).ToUpperInvariant()
            };

            ThreadPool.QueueUserWorkItem(WriteCacheFile, item);
        }


        /// <summary>
        /// Also adds the frame-options and XSS-protection headers named by CommonFields. Example:
        /// "Report.PDF" is looked up as ".pdf"; an unknown or missing extension keeps
        /// Module.DefaultContentType.
        /// </summary>
        private static void SetContentType(IAppResponse response, string fileName)
        {
            response.AppendHeader(CommonFields.XFrameOptions, Module.SameOrigin);

            response.AppendHeader(CommonFields.XXssProtection, Module.BlockMode);

            response.ContentType = Module.DefaultContentType;

            string contentType = Path.GetExtension(fileName);

            if(!String.IsNullOrEmpty(contentType) && ContentTypes.ContainsKey(contentType.ToLowerInvariant()))
            {
                response.ContentType = ContentTypes[contentType.ToLowerInvariant()];
            }
        }


        /// <summary>
        /// Returns the value of the first field whose key matches ignoring case, as a string; null
        /// when no key matches or the value is not a string.
        /// </summary>
        private static string GetValue(IEnumerable<Field> fields, string key)
        {
            foreach(Field field in fields)
            {
                if(String.Equals(key, field.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return field.Value as string;
                }
            }

            return null;
        }


        /// <summary>
        /// Sends a stored copy from disk with public caching for 10 days. An If-None-Match exactly
        /// equal to eTag gives 304; otherwise the whole file is sent, or a single byte range when a
        /// Range header is present.
        /// </summary>
        private static void StaticFileTransferFile(AppContext context, string fileName, string eTag, string path, string lastModified)
        {
            IAppResponse response = context.Response;

            response.Clear();

            response.BufferOutput = false;

            response.SetCacheControl(HttpCacheability.Public, new TimeSpan(10, 0, 0, 0));

            if(String.Equals(eTag, context.Request.Headers[RequestHeaders.IfNoneMatch], StringComparison.Ordinal))
            {
                response.StatusCode = 304;

                return;
            }

            SetContentType(response, fileName);

            if(response.ContentType.StartsWith(Module.TextType, StringComparison.Ordinal))
            {
                response.AppendHeader(ResponseHeaders.ContentEncoding, Module.GZip);
            }

            // Here the download switch triggers when Encode equals Module.OctetType.
            if(String.Equals(Module.OctetType, context.Request.QueryString[CommonFields.Encode], StringComparison.OrdinalIgnoreCase))
            {
                response.ContentType = Module.OctetType;

                response.AppendHeader(ResponseHeaders.ContentDisposition, Module.FileNameQuoteFormat + fileName + '"');
            }

            response.SetETagLastModified(eTag, DateTime.Parse(lastModified));

            FileInfo info = new FileInfo(path);

            string ifRange = context.Request.Headers[RequestHeaders.Range];

            if(String.IsNullOrEmpty(ifRange))
            {
                response.ContentLength = info.Length;

                try
                {
                    response.TransmitFile(path);
                }
                catch(HttpException e)
                {
                    // Only HttpExceptions whose message starts with Module.ConnectionClosed are
                    // swallowed; any other is rethrown.
                    if(!e.Message.StartsWith(Module.ConnectionClosed, StringComparison.Ordinal))
                    {
                        throw;
                    }
                }

                return;
            }

            string ifMatch = context.Request.Headers[RequestHeaders.IfMatch];

            string[] values;

            // The range is honoured only if If-Match is absent or equals eTag; otherwise values
            // holds just Module.EndOfPath, and CalculateLength returns the bytes from start to the
            // end of the file.
            if(String.IsNullOrEmpty(ifMatch) || ifMatch.Equals(eTag, StringComparison.Ordinal))
            {
                // The text after '=' is split at '-', with any Module.GZip text removed first.
                // Example: "bytes=0-499" gives {"0", "499"}.
                values = ifRange.Substring(ifRange.IndexOf('=') + 1).Replace(Module.GZip, "").Split('-');
            }
            else
            {
                values = new[] { Module.EndOfPath };
            }

            long start;

            // A start that does not parse stays 0.
            Int64.TryParse(values[0], out start);

            var length = CalculateLength(values, start, info.Length);

            response.ContentLength = length;

            response.StatusCode = 206;

            // Example: a 1000-byte file with "bytes=0-499" gives length 500 and a Content-Range of
            // "0-499/1000" after Module.BytesFormat.
            response.AppendHeader(ResponseHeaders.ContentRange, Module.BytesFormat + start + '-' + (start + length - 1) + '/' + info.Length);

            try
            {
                response.TransmitFile(path, (int)start, (int)length);
            }
            catch(HttpException e)
            {
                if(!e.Message.StartsWith(Module.ConnectionClosed, StringComparison.Ordinal))
                {
                    throw;
                }
            }
        }


        /// <summary>
        /// Turns the split range parts into a byte count. One part gives the rest of the file from
        /// start, and more than two give 0. With two parts, an end that parses and lies inside the
        /// file gives end - start + 1 (0 if end is before start); otherwise the rest of the file.
        /// For 1000 bytes: {"500",""} → 500, {"200","100"} → 0, {"0","5000"} → 1000.
        /// </summary>
        private static long CalculateLength(string[] values, long start, long fileLength)
        {
            if (values.Length < 2)
            {
                return fileLength - start;
            }

            if (values.Length > 2)
            {
                return 0;
            }

            long end;

            if (long.TryParse(values[1], out end) && end < fileLength)
            {
                return end >= start ? end - start + 1 : 0;
            }

            return fileLength - start;
        }


        /// <summary>
        /// Returns true when a stored copy was sent. Returns false when no copy qualifies or the
        /// backend reports it stale, so ServeFile falls back to the Download action.
        /// </summary>
        private static bool ProcessStaticFile(AppContext context, string path, string fileName, string entityName, string relativePath, 
                                             IEnumerable<String> files, Stream output
                                             )
        {
            string filePath = null;

            string lastModified = null;

            foreach(string value in files)
            {
                // Keeps only names of the form entityName + '.' + exactly 20 characters; the count
                // includes the separator, so 22 = 1 + 1 + 20. A stored timestamp must therefore be
                // 20 characters long for the copy to be found again. The first suffix that parses
                // as a date wins.
                if(value.Length - value.LastIndexOf(Path.DirectorySeparatorChar) - entityName.Length == 22)
                {
                    string time = value.Substring(value.Length - 20).Replace('_', ':');

                    DateTime timeResult;

                    if(DateTime.TryParse(time, out timeResult))
                    {
                        filePath = value;

                        // Converted to RFC 1123 UTC text for the ETag and the Last-Modified
                        // header.
                        lastModified = timeResult.ToUniversalTime().ToString("R");

                        break;
                    }
                }
            }

            if(filePath == null)
            {
                return false;
            }

            var escapedName = Uri.EscapeDataString(entityName).ToUpperInvariant();

            // Example: "a b.txt" gives the ETag "A%20B.TXT" + ' ' + time, so the ETag changes
            // whenever a copy with a different timestamp is picked.
            var eTag = escapedName + ' ' + lastModified;

            var cacheKey = relativePath + escapedName;

            var exist = context.Cache[cacheKey] != null;

            // With markers in use, a live marker means the copy was confirmed recently, so it is
            // sent with no backend call.
            if(CacheByUserAgent)
            {
                if(exist)
                {
                    TransferFile(context, entityName, eTag, filePath, lastModified, output);

                    return true;
                }
            }

            var item = new CacheFillRequest
            {
                ResponseCache = context.Cache,

                EntityName = path,

                FieldValue = fileName,

                FileName = entityName,

                ETag = eTag,

                SourceFile = filePath,

                CacheKey = cacheKey,

                SessionId = context.Items[Module.SessionIdKey] as string
            };

            // With no marker yet, the copy is sent at once while GetFileCache checks it in the
            // background, either renewing the marker or deleting the copy.
            if(CacheByUserAgent && !exist)
            {
                ThreadPool.QueueUserWorkItem(GetFileCache, item);

                TransferFile(context, entityName, eTag, filePath, lastModified, output);

                return true;
            }

            // Reached only when markers are off, because CacheSeconds is 0 or less. The check then
            // runs synchronously, and the copy is sent only if a marker exists afterwards.
            GetFileCache(item);

            if(context.Cache[cacheKey] != null)
            {
                TransferFile(context, entityName, eTag, filePath, lastModified, output);

                return true;
            }

            return false;
        }


        /// <summary>
        /// With a null output, the file goes out as an HTTP response with caching and range
        /// support; otherwise its raw bytes are copied into the stream. FileShare.ReadWrite lets it
        /// be read while another thread has it open for writing.
        /// </summary>
        private static void TransferFile(AppContext context, string fileName, string eTag, string path, string lastModified, Stream output)
        {
            if(output == null)
            {
                StaticFileTransferFile(context, fileName, eTag, path, lastModified);

                return;
            }

            using(var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fileStream.CopyTo(output);
            }
        }


        /// <summary>
        /// Asks the backend whether the copy with item.ETag is still current. A record with null
        /// Fields counts as unchanged and renews the marker; a null record, or one with fields,
        /// deletes the disk file and removes the marker. Exceptions are logged, not rethrown,
        /// because an unhandled exception on a pool thread would end the process.
        /// </summary>
        private static void GetFileCache(object state)
        {
            var item = (CacheFillRequest)state;

            var record = new Record
                {
                    EntityName = item.EntityName,

                    Fields = new[]
                    {
                        new Field { Key = item.EntityName + ".Name", Value = item.FieldValue },

                        new Field { Key = "Name", Value = item.FileName },

                        new Field { Key = RequestHeaders.Range, Value = HttpUnknownHeaderNames.IfRange },

                        new Field { Key = RequestHeaders.IfNoneMatch, Value = item.ETag }
                    }
                };

            var actionRequest = new ActionRequest
            {
                ActionName = Module.Download,

                Input = record
            };

            try
            {
                // Uses the Cache and session id captured in item, since no request context is
                // passed in.
                actionRequest.SessionId = AuthHelper.LookupCachedValue(item.ResponseCache, item.SessionId);

                var actionResponse = AuthHelper.PerformRequest(actionRequest);

                record = actionResponse.Output as Record;

                if(record == null || record.Fields != null)
                {
                    System.IO.File.Delete(item.SourceFile);

                    item.ResponseCache.Remove(item.CacheKey);

                    return;
                }

                InsertCacheEntry(item.ResponseCache, item.CacheKey);
            }
            catch(SystemException e)
            {
                AuthHelper.LogError(e);
            }
        }


        /// <summary>
        /// Pool callback that writes the bytes to disk and, when markers are used, inserts the
        /// marker so the next request serves the copy without a backend check. Errors are only
        /// logged.
        /// </summary>
        private static void WriteCacheFile(object state)
        {
            var item = (CacheFileWrite)state;

            try
            {
                System.IO.File.WriteAllBytes(item.FilePath, item.Data);

                if(CacheByUserAgent)
                {
                    InsertCacheEntry(item.TargetCache, item.CacheId);
                }
            }
            catch(SystemException e)
            {
                AuthHelper.LogError(e);
            }
        }


        /// <summary>
        /// The value "1" only marks presence. Example: CacheSeconds 300 gives an absolute expiry
        /// five minutes after insertion, with no sliding renewal on reads; the time is passed to
        /// the Cache as local time.
        /// </summary>
        private static void InsertCacheEntry(Cache cache, string key)
        {
            DateTime expiration = DateTime.UtcNow.Add(new TimeSpan(0, 0, CacheSeconds));

            cache.Insert(key, "1", null, expiration.ToLocalTime(), Cache.NoSlidingExpiration);
        }


        /// <summary>
        /// Close is called before ToArray so the gzip footer is flushed into memoryStream; ToArray
        /// still works on the closed MemoryStream.
        /// </summary>
        private static byte[] CompressData(byte[] bytes)
        {
            using(var memoryStream = new MemoryStream())
            {
                using(var zipStream = new GZipStream(memoryStream, CompressionMode.Compress))
                {
                    zipStream.Write(bytes, 0, bytes.Length);

                    zipStream.Close();
                    
                    return memoryStream.ToArray();
                }
            }
        }


        /// <summary>
        /// State for GetFileCache: the values that identify the copy to the backend (EntityName,
        /// FieldValue, FileName, ETag), the disk file and marker key to remove when it is stale,
        /// and the Cache and session id used off the request thread.
        /// </summary>
        private class CacheFillRequest
        {
            internal Cache ResponseCache;

            internal string EntityName;

            internal string FieldValue;

            internal string FileName;

            internal string ETag;

            internal string SourceFile;

            internal string CacheKey;

            internal string SessionId;
        }


        /// <summary>
        /// State for WriteCacheFile: the bytes and target path, plus the Cache and key for the
        /// marker inserted after the write.
        /// </summary>
        private class CacheFileWrite
        {
            internal Cache TargetCache;

            internal string FilePath;

            internal byte[] Data;

            internal string CacheId;
        }
    }
}
