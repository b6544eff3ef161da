/*
 * Adapts an ASP.NET HttpContext to the AppContext model by delegating Items, Cache, path rewriting
 * and WebSocket acceptance straight to it, with request and response wrapped once at construction.
 * Unlike NetAppContext, state lives on the HttpContext itself, so Items follow ASP.NET's
 * per-request lifetime and Cache its application cache.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Caching;

namespace Valranor.Cloud.AppBase
{
    public class WebAppContext : AppContext
    {
        private readonly HttpContext _httpContext;
        private readonly IAppRequest _wrappedRequest;
        private readonly IAppResponse _wrappedResponse;

        public override bool IsWebSocketRequest => _httpContext.IsWebSocketRequest;

        public override IDictionary Items => _httpContext.Items;

        public override Cache Cache => _httpContext.Cache;

        public override IAppRequest Request => _wrappedRequest;

        public override IAppResponse Response => _wrappedResponse;

        public WebAppContext(HttpContext context)
            : base(AppContextType.Web)
        {
            _httpContext = context;

            _wrappedRequest = new WebAppRequest(context.Request);
            _wrappedResponse = new WebAppResponse(context.Response);
        }

        public override void RewritePath(string path)
        {
            _httpContext.RewritePath(path);
        }

        public override void AcceptWebSocket(ProcessWebSocket processWebSocket, object state)
        {
            // Hands the callback to ASP.NET rather than waiting on it here, so exceptions from
            // processWebSocket do not pass through HandleException as they do in NetAppContext.
            _httpContext.AcceptWebSocketRequest(async x =>
            {
                await processWebSocket(x.WebSocket, state);
            });
        }
    }
}
