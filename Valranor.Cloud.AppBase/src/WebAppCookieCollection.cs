/*
 * Keeps an ASP.NET HttpCookieCollection and its AppCookie list in step; Add casts to HttpCookie
 * first, so a cookie backed by System.Net.Cookie throws before either collection changes.
 */
using Valranor.Cloud.AppBase;
using System.Web;

namespace Valranor.Cloud.AppBase
{
    public class WebAppCookieCollection : AppCookieCollection
    {
        private readonly HttpCookieCollection _cookies;

        public WebAppCookieCollection(HttpCookieCollection netCookies)
            : base(netCookies) 
        {
            _cookies = netCookies;
        }

        public override void Add(AppCookie cookie) 
        {
            _cookies.Add((HttpCookie)cookie);
            this.AddBaseCookie(cookie);
        }
    }
}
