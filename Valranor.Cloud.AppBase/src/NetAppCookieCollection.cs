/*
 * Keeps an HttpListener CookieCollection and its AppCookie list in step; Add casts to
 * System.Net.Cookie first, so a cookie backed by HttpCookie throws before either collection
 * changes.
 */
using System.Net;

namespace Valranor.Cloud.AppBase
{
    public class NetAppCookieCollection : AppCookieCollection
    {
        private readonly CookieCollection _cookies;

        public NetAppCookieCollection(CookieCollection netCookies)
            : base(netCookies)
        {
            _cookies = netCookies;
        }

        public override void Add(AppCookie cookie)
        {
            _cookies.Add((System.Net.Cookie)cookie);
            this.AddBaseCookie(cookie);
        }

    }
}
