using System;
using System.Web;
using Valranor.Cloud.AppBase;
using AppContext = Valranor.Cloud.AppBase.AppContext;

namespace Valranor.Cloud.WebInstall
{
    public class MainModule : IHttpModule, IAppRouteModule
    {
        public void Init(HttpApplication context)
        {
            context.BeginRequest += MainRequestHandler;
        }

        void MainRequestHandler(object sender, EventArgs e)
        {
            var app = (HttpApplication)sender;
            var appcontext = new WebAppContext(app.Context);
            RouteRequest(appcontext);
        }

        /// <summary>
        /// Handles only a last segment with no dot. "name/" is rewritten to store.ashx, keeping the
        /// query. "name" gets a permanent redirect to "name/", or to "name.html?query" when a query
        /// exists. Paths ending in a file name pass through untouched. Returns false after a
        /// redirect, so that the host sends it as it is.
        /// </summary>
        public bool RouteRequest(AppContext context)
        {
            //Rewrite URL if needed
            var segments = context.Request.Url.Segments;
            var last = segments[segments.Length - 1];
            if (last.IndexOf('.') < 0)
            {
                // The root path's only segment is "/", so it is served by store.ashx too.
                if (last[last.Length - 1] == '/')
                {
                    context.RewritePath((context.Request.QueryString.Count > 0 ? "store.ashx?" + context.Request.QueryString.ToString() : "store.ashx"));
                }
                else
                {
                    context.Response.RedirectPermanent((context.Request.QueryString.Count > 0 ? last + @".html?" + context.Request.QueryString.ToString() : last + @"/"));
                    return false;
                }
            }

            return true;
        }

        public void Dispose()
        {
        }
    }
}
