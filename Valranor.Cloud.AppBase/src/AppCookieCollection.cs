/*
 * Keeps a list of AppCookie wrappers built from a host's native cookie collection, in its order,
 * and lets subclasses add cookies to both that list and the native collection.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Valranor.Cloud.AppBase
{
    public abstract class AppCookieCollection
    {
        private readonly List<AppCookie> _items;

        public AppCookieCollection(HttpCookieCollection cookies) 
        {
            _items = new List<AppCookie>();
            for (var i = 0; i < cookies.Count; i++)
            {
                _items.Add(new AppCookie(cookies[i]));
            }
        }

        public AppCookieCollection(System.Net.CookieCollection cookies)
        {
            _items = new List<AppCookie>();
            for (var i = 0; i < cookies.Count; i++)
            {
                _items.Add(new AppCookie(cookies[i]));
            }
        }

        /// <summary>
        /// Subclasses write to their native collection first and then call AddBaseCookie, keeping
        /// both in step.
        /// </summary>
        public abstract void Add(AppCookie cookie);

        protected void AddBaseCookie(AppCookie cookie) 
        {
            _items.Add(cookie);
        }

        public AppCookie this[int index] => _items[index];

        /// <summary>
        /// Returns the first cookie whose name matches exactly and case-sensitively, or null when
        /// none does.
        /// </summary>
        public AppCookie this[string name] => _items.Find(x => name.Equals(x.Name, StringComparison.Ordinal));

        public int Count => _items.Count;
    }
}
