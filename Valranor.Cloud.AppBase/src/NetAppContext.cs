/*
 * Adapts an HttpListenerContext to the AppContext model used by modules, wrapping its request and
 * response and giving each request its own Items dictionary. RouteAppHost builds one per incoming
 * request. WebSocket requests are accepted and served synchronously on the calling thread, and the
 * response is closed here, because the host leaves WebSocket responses open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Web;
using System.Web.Caching;

namespace Valranor.Cloud.AppBase
{
    public class NetAppContext : AppContext
    {
        private readonly HttpListenerContext _httpContext;
        private readonly NetAppRequest _wrappedRequest;
        private readonly NetAppResponse _wrappedResponse;
        private readonly IDictionary _items;
        /// <summary>
        /// Static, so every request in this AppDomain shares one cache, unlike Items, which is new
        /// per context.
        /// </summary>
        private static readonly Cache _cache = new Cache();

        public override bool IsWebSocketRequest => _httpContext.Request.IsWebSocketRequest;

        public override IDictionary Items => _items;

        public override Cache Cache => _cache;

        public override IAppRequest Request => _wrappedRequest;

        public override IAppResponse Response => _wrappedResponse;

        public NetAppContext(HttpListenerContext context)
            : base(AppContextType.Net)
        {
            _httpContext = context;
            _wrappedRequest = new NetAppRequest(context.Request);
            _wrappedResponse = new NetAppResponse(context.Response);
            _items = new Dictionary<string, object>();
        }

        /// <summary>
        /// Changes only the wrapped request's URL; the host reads appContext.Request.Url after
        /// routing, so a rewrite there decides which handler or file is served.
        /// </summary>
        public override void RewritePath(string path)
        {
            _wrappedRequest.UpdateUrl(path);
        }

        public override void AcceptWebSocket(ProcessWebSocket processWebSocket, object state)
        {
            HttpListenerWebSocketContext webSocketContext;
            try
            {
                // Blocks until the handshake completes; a failed handshake aborts the response and
                // is reported through HandleException instead of throwing.
                webSocketContext = _httpContext.AcceptWebSocketAsync(null).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                try { _httpContext.Response.Abort(); } catch { }
                this.HandleException(ex);
                return;
            }

            try
            {
                processWebSocket(webSocketContext.WebSocket, state).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            finally
            {
                // Runs whether the callback succeeded or threw, ending the exchange that the host
                // left open for WebSocket requests.
                try { _httpContext.Response.Close(); } catch { }
            }
        }
    }
}
