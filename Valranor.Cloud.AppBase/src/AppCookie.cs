/*
 * Wraps either an ASP.NET HttpCookie or an HttpListener System.Net.Cookie behind one object, so
 * shared code can read and set name, value, path and expiry without knowing which host is running.
 * Each instance holds one adapter that forwards every property to the underlying cookie, so
 * changes land on the native object itself. The name-and-value constructor picks the adapter from
 * AppContext.ContextType. The other two constructors use the kind of cookie passed in. The
 * explicit casts return the native cookie only for the matching kind; casting to the other kind
 * throws TypeAccessException.
 */
using System;
using System.Web;

namespace Valranor.Cloud.AppBase
{
    public class AppCookie
    {
        /// <summary>
        /// Protected so a subclass can supply its own adapter through SetBaseCookie; each
        /// implementation returns its own cookie from one getter and throws from the other.
        /// </summary>
        protected interface IAppCookie
        {
            string Name { get; set; }
            string Value { get; set; }
            string Path { get; set; }
            DateTime Expires { get; set; }
            HttpCookie GetWebCookie();
            System.Net.Cookie GetNetCookie();
        }

        /// <summary>
        /// The only state of an AppCookie; every property and both casts go through it, and
        /// SetBaseCookie may replace it after construction.
        /// </summary>
        private IAppCookie _cookie;

        /// <summary>
        /// Setters write straight into the wrapped HttpCookie, and GetWebCookie returns that same
        /// instance, so edits made through AppCookie are visible on the returned cookie.
        /// </summary>
        private class WebCookieAdapter : IAppCookie
        {
            private readonly HttpCookie _httpCookie;

            string IAppCookie.Name { get { return _httpCookie.Name; } set { _httpCookie.Name = value; } }
            string IAppCookie.Value { get { return _httpCookie.Value; } set { _httpCookie.Value = value; } }
            string IAppCookie.Path { get { return _httpCookie.Path; } set { _httpCookie.Path = value; } }
            DateTime IAppCookie.Expires { get { return _httpCookie.Expires; } set { _httpCookie.Expires = value; } }

            public WebCookieAdapter(HttpCookie cookie)
            {
                _httpCookie = cookie;
            }

            public WebCookieAdapter(string name, string value)
            {
                _httpCookie = new HttpCookie(name, value);
            }

            public HttpCookie GetWebCookie()
            {
                return _httpCookie;
            }

            public System.Net.Cookie GetNetCookie()
            {
                throw new TypeAccessException("Bug: This should not happen");
            }
        }

        private class NetCookieAdapter : IAppCookie
        {
            private readonly System.Net.Cookie _netCookie;

            string IAppCookie.Name { get { return _netCookie.Name; } set { _netCookie.Name = value; } }
            string IAppCookie.Value { get { return _netCookie.Value; } set { _netCookie.Value = value; } }
            string IAppCookie.Path { get { return _netCookie.Path; } set { _netCookie.Path = value; } }
            DateTime IAppCookie.Expires { get { return _netCookie.Expires; } set { _netCookie.Expires = value; } }

            public NetCookieAdapter(System.Net.Cookie cookie)
            {
                _netCookie = cookie;
            }

            public NetCookieAdapter(string name, string value)
            {
                _netCookie = new System.Net.Cookie(name, value);
            }

            public HttpCookie GetWebCookie()
            {
                throw new TypeAccessException("Bug: This should not happen");
            }

            public System.Net.Cookie GetNetCookie()
            {
                return _netCookie;
            }
        }

        public string Name { get { return _cookie.Name; } set { _cookie.Name = value; } }
        public string Value { get { return _cookie.Value; } set { _cookie.Value = value; } }
        public string Path { get { return _cookie.Path; } set { _cookie.Path = value; } }
        public DateTime Expires { get { return _cookie.Expires; } set { _cookie.Expires = value; } }

        /// <summary>
        /// Builds a cookie of the running host's kind: under AppContextType.Net a
        /// System.Net.Cookie, under Web an HttpCookie, so a later cast to that host's cookie type
        /// succeeds.
        /// </summary>
        public AppCookie(string name, string value)
        {
            switch (AppContext.ContextType)
            {
                case AppContextType.Net:
                    _cookie = new NetCookieAdapter(name, value);
                    break;
                case AppContextType.Web:
                    _cookie = new WebCookieAdapter(name, value);
                    break;
            }
        }

        public AppCookie(System.Net.Cookie netCookie)
        {
            _cookie = new NetCookieAdapter(netCookie);
        }

        public AppCookie(HttpCookie httpCookie)
        {
            _cookie = new WebCookieAdapter(httpCookie);
        }

        /// <summary>
        /// Replaces the adapter, so properties and casts afterwards work on the supplied cookie
        /// instead of the one built by the constructor.
        /// </summary>
        protected void SetBaseCookie(IAppCookie cookie)
        {
            this._cookie = cookie;
        }

        /// <summary>
        /// Returns the wrapped instance itself rather than a new cookie; for a cookie backed by
        /// System.Net.Cookie this throws TypeAccessException.
        /// </summary>
        public static explicit operator HttpCookie(AppCookie appCookie)
        {
            return appCookie._cookie.GetWebCookie();
        }

        public static explicit operator System.Net.Cookie(AppCookie appCookie)
        {
            return appCookie._cookie.GetNetCookie();
        }
    }
}
