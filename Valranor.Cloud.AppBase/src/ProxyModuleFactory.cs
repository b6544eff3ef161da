/*
 * Hosts a loaded app module in one of two ways. A "WEB" app type gets a ServiceAppHost, which only
 * passes start and stop on to the module. Any other type gets a RouteAppHost, which reads an ashx
 * handler table from the domain configuration file and serves requests from its own HttpListener
 * on a background thread. For each request it lets the module route first, then runs a matching
 * handler or sends a file from the base directory. Handlers are created once in Initialize and
 * shared by all requests, which run concurrently on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Xml;
using Valranor.Cloud.AppBase;

internal static class AppHostFactory
{
    /// <summary>
    /// The match ignores case: "web" or "Web" gives ServiceAppHost, while null, empty or any other
    /// value gives RouteAppHost.
    /// </summary>
    public static IAppHostHandler CreateHost(string appType) 
    {
        if (string.IsNullOrEmpty(appType) || !"WEB".Equals(appType.ToUpperInvariant(), StringComparison.Ordinal))
        {
            return new RouteAppHost();
        }
        return new ServiceAppHost();
    }
}

internal class ServiceAppHost : IAppHostHandler
{
    private IAppServiceModule _webModule;

    public void Initialize(object proxiedWebModule, Assembly proxiedModuleAssembly)
    {
        _webModule = (IAppServiceModule)proxiedWebModule;
    }

    /// <summary>
    /// Only the URL is passed on; the module starts its own serving and the MIME table goes unused.
    /// </summary>
    public void ApplyHeaders(string hostUrl, NameValueCollection mimeTypes)
    {
        _webModule.Start(hostUrl);
    }

    public void Shutdown()
    {
        _webModule.Stop();
    }
}

internal class RouteAppHost : IAppHostHandler
{
    private IAppRouteModule _netModule;
    private HttpListener _listener;
    /// <summary>
    /// Set by Shutdown on the caller's thread and read by the listener loop on its background
    /// thread.
    /// </summary>
    private bool _shutdown;
    private NameValueCollection _mimeTypes;

    /// <summary>
    /// Keyed by the handler file name without folder or extension, compared case-insensitively.
    /// </summary>
    private Dictionary<string, IHttpHandler> _handlersDictionary;

    public void Initialize(object proxiedNetModule, Assembly proxiedModuleAssembly)
    {
        // On Mono, System.Web's first reading of its own settings (a cache insert does it) points
        // ConfigurationManager at web.config; that reading is done here and undone, so the module
        // keeps reading this domain's configuration file.
        var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
        var domainConfig = configSystem?.GetValue(null);
        WebConfigurationManager.GetSection("system.web/caching/cache");
        if (domainConfig != null) configSystem.SetValue(null, domainConfig);

        _netModule = (IAppRouteModule)proxiedNetModule;
        var doc = new XmlDocument();
        // With namespaces off and no resolver, the file is read as plain element names and no
        // external entities are fetched.
        using (var xr = new XmlTextReader(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile))
        {
            xr.Namespaces = false;
            xr.XmlResolver = null;
            doc.Load(xr);
        }
        // The table stands at the root or inside <configuration>, where appSettings live beside it.
        var xpathRoot = doc.SelectSingleNode("//appHandlers");
        if (xpathRoot == null) {
            xpathRoot = doc.SelectSingleNode("//AppHandlers");
        }
        // Requires one of the two element spellings; with neither, xpathRoot is null and this line
        // throws.
        var handlerNodes = xpathRoot.SelectNodes("appHandler");
        this._handlersDictionary = new Dictionary<string, IHttpHandler>(StringComparer.OrdinalIgnoreCase);
        foreach (XmlNode handlerNode in handlerNodes)
        {
            var path = handlerNode.Attributes["path"].Value;
            
            // Keeps the part between the last slash and the last dot: "/handlers/Login.ashx" gives
            // start 10 and the dot at 15, so the key is "Login".
            var start = path.LastIndexOf('/') + 1;
            path = path.Substring(start, path.LastIndexOf('.') - start);
            var typeName = handlerNode.Attributes["type"].Value;
            // Drops the assembly part: "Sample.Handlers.Login, SampleLib" becomes
            // "Sample.Handlers.Login", which is looked up only in the module's assembly.
            typeName = typeName.Substring(0, typeName.IndexOf(','));
            var t = proxiedModuleAssembly.GetType(typeName);
            IHttpHandler httpHandler;
            try
            {
                httpHandler = (IHttpHandler)Activator.CreateInstance(t);
            }
            catch (TargetInvocationException ex)
            {
                // A handler that cannot be created is left out; the others still serve.
                Console.WriteLine(path + ".ashx: " + ex.GetBaseException().Message);
                continue;
            }
            // Add throws on a duplicate key, and keys compare case-insensitively, so two paths
            // that differ only in case clash.
            this._handlersDictionary.Add(path, httpHandler);
        }
    }

    public void ApplyHeaders(string hostUrl, NameValueCollection mimeTypes)
    {
        // Starts serving: the listener begins on hostUrl, and a background thread takes requests
        // so the process can exit without waiting for it.
        this._mimeTypes = mimeTypes;
        this._listener = new HttpListener();
        this._listener.Prefixes.Add(hostUrl);
        this._listener.Start();
        var th = new Thread(this.StartHandler) { IsBackground = true };
        th.Start();
    }

    public void Shutdown()
    {
        this._shutdown = true;
        // Stopping the listener wakes the blocked GetContext call, which then throws or returns;
        // the flag makes the loop exit either way.
        this._listener.Stop();
    }

    private void StartHandler()
    {
        try
        {
            while (!_shutdown)
            {
                var ctx = this._listener.GetContext();
                // A context obtained during shutdown is dropped without being answered.
                if (_shutdown)
                    break;
                // Each request runs on the thread pool so the loop returns to GetContext at once.
                Task.Run(() => this.AnswerRequest(ctx));
            }
        }
        catch (HttpListenerException ex) {
            // Stopping the listener ends GetContext with an error code that differs by platform.
            if (ex.ErrorCode != 995 && !_shutdown) {
                // Any other listener error propagates on the background thread.
                throw;
            }
        }
    }

    private void AnswerRequest(HttpListenerContext httpContext)
    {
        try
        {
            this.ProcessRequest(httpContext);
        }
        catch (Exception ex)
        {
            // A failed request is answered rather than left open, and its cause shown.
            Console.WriteLine(httpContext.Request.RawUrl + ": " + ex.GetBaseException().Message);
            try { httpContext.Response.StatusCode = 500; } catch { }
            try { httpContext.Response.Close(); } catch { httpContext.Response.Abort(); }
        }
    }

    private void ProcessRequest(object state)
    {
        var httpContext = (HttpListenerContext)state;
        var appContext = new NetAppContext(httpContext);
        // The module decides first; false closes the response with whatever the module wrote and
        // skips the handler and file lookup.
        var wasHandled = this._netModule.RouteRequest(appContext);
        if (!wasHandled)
        {
            httpContext.Response.Close();
            return;
        }
        // Uses the last segment of the possibly rewritten URL: "/app/Login.ashx" gives
        // "Login.ashx", which is trimmed and lowercased to "login".
        var appContextUrl = appContext.Request.Url.Segments[appContext.Request.Url.Segments.Length - 1];
        if (appContextUrl.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase))
        {
            appContextUrl = appContextUrl.Substring(0, appContextUrl.Length - 5).ToLowerInvariant();
            if (!_handlersDictionary.TryGetValue(appContextUrl, out var handler))
            {
                httpContext.Response.StatusCode = 404;
                httpContext.Response.Close();
                return;
            }
            handler.ProcessRequest(null);
            // With more than one cookie, each is written as its own Set-Cookie header with path
            // and max-age, and the collection is then replaced with an empty one so the same
            // cookies are not emitted from it as well.
            if (httpContext.Response.Cookies.Count > 1)
            {
                foreach (System.Net.Cookie cookie in httpContext.Response.Cookies)
                {
                    var combinedCookie = cookie.ToString();
                    if (cookie.Path.Length > 0)
                    {
                        combinedCookie += ";path=" + cookie.Path;
                    }
                    if (cookie.Expires > DateTime.MinValue)
                    {
                        // Remaining lifetime in whole seconds: an expiry 90 seconds ahead gives
                        // "max-age=90", and an expiry already past is clamped to 0.
                        var seconds = (int)(cookie.Expires.ToLocalTime() - DateTime.Now).TotalSeconds;
                        if (seconds < 0) { seconds = 0; };
                        combinedCookie += ";max-age=" + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    httpContext.Response.AppendHeader("Set-Cookie", combinedCookie);
                }
                httpContext.Response.Cookies = new CookieCollection();
            }

            // Casts the wrapped response's Output to a StreamWriter over a MemoryStream; the flush
            // moves pending text into that stream before its bytes are copied. An empty buffer
            // sends neither a body nor a length.
            var writer = (System.IO.StreamWriter)appContext.Response.Output;
            writer.Flush();
            var ms = (System.IO.MemoryStream)writer.BaseStream;
            var messageBytes = ms.ToArray();
            if (messageBytes.Length > 0)
            {
                httpContext.Response.ContentLength64 = messageBytes.Length;
                httpContext.Response.OutputStream.Write(messageBytes, 0, messageBytes.Length);
            }
        } else {
            // Maps the URL path onto the base directory: "/css/site.css" becomes BaseDirectory
            // plus "css/site.css".
            var reqPath = AppDomain.CurrentDomain.BaseDirectory + appContext.Request.Url.AbsolutePath.Substring(1);
            if (File.Exists(reqPath))
            {
                this.WriteStreamFile(reqPath, httpContext.Response);
            }
            else {
                appContext.Response.StatusCode = 404;
            }
        }
        // WebSocket responses stay open here; NetAppContext.AcceptWebSocket closes them.
        if (!httpContext.Request.IsWebSocketRequest) {
            httpContext.Response.Close();
        }
    }

    private void WriteStreamFile(string filePath, HttpListenerResponse res)
    {
        try
        {
            var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            // Looks up the MIME type by extension including its dot, such as ".css"; an unknown
            // extension falls back to application/octet-stream.
            res.ContentType = this._mimeTypes[Path.GetExtension(filePath)] ?? "application/octet-stream";
            res.ContentLength64 = fs.Length;
            res.AddHeader("Date", DateTime.UtcNow.ToString("r"));
            res.AddHeader("Last-Modified", System.IO.File.GetLastWriteTime(filePath).ToString("r"));
            res.StatusCode = (int)HttpStatusCode.OK;
            // Copies in 32 KB chunks so a large file is never held in memory all at once.
            byte[] buffer = new byte[32768];
            int read;
            while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
            {
                res.OutputStream.Write(buffer, 0, read);
            }
            fs.Close();
            res.OutputStream.Flush();
        }
        catch (Exception ex)
        {
            // Any open, read or write failure becomes status 500, with the exception message as
            // the description.
            res.StatusCode = 500;
            res.StatusDescription = ex.Message;
        }
    }
}
