/*
 * Keeps per-visitor install state in the web application cache, keyed by a value read from a
 * request cookie. It also holds gateway settings that are loaded once and shared by all requests.
 * StoreDomainCookie writes the cookie and caches the domain data. Later requests call
 * GetDomainInfo or GetSystemInstaller, which use FindCachedItem to read the cookie and look up the
 * cache, and they rebuild and re-cache the object when the cookie is present but the entry is
 * gone. StoreSystemInstaller requires that cookie, and ClearInstallerCookies removes the cached
 * entries and expires the cookie.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;

using Valranor.Cloud.AppBase;
using Valranor.Cloud.Install;

using AppContext = Valranor.Cloud.AppBase.AppContext;
using AppCookie = Valranor.Cloud.AppBase.AppCookie;
using AppCookieCollection = Valranor.Cloud.AppBase.AppCookieCollection;

using Cache = System.Web.Caching.Cache;

static class InstallHelper
{
    static readonly string InstallFolder;
    /// <summary>
    /// ReloadGatewayInfo replaces this reference as a whole. Readers get whichever object is
    /// current at the time of the call, and objects already handed out are not updated.
    /// </summary>
    static DomainGatewayInfo CachedGatewayInfo;

    /// <summary>
    /// A missing setting or an unreadable configuration file leaves the class unusable: the
    /// exception surfaces as TypeInitializationException on every later access.
    /// </summary>
    static InstallHelper()
    {
        InstallFolder = GetSetting(GetAppSettings(), Module.at<string>(1705274998u));
        CachedGatewayInfo = new GatewayConfigFile(InstallFolder).LoadGatewayInfo();
    }

    public static DomainGatewayInfo GatewayInfo
    {
        get
        {
            return CachedGatewayInfo;
        }
    }

    public static void ReloadGatewayInfo()
    {
        CachedGatewayInfo = new GatewayConfigFile(InstallFolder).LoadGatewayInfo();
    }

    /// <param name="value"></param>
    public static void StoreDomainCookie(AppContext context, DomainInfo value)
    {
        var key = Module.au<string>(4134054857u);
        // The cache key is the three parts joined by the key text. The cookie holds that same
        // string with its first three characters removed, and FindCachedItem later builds a cache
        // key by putting a fixed prefix in front of the cookie value.
        var cookieName = JoinWithSeparator
        (
            key,
            new[]
            {
                Module.aq<string>(2782052428u),
                value.DomainName,
                value.UserId
            }
        );

        // Make...
        var cookie = new AppCookie(Module.aq<string>(893661026u), cookieName.Substring(3));

        // Add...
        AddCookie(GetResponseCookies(GetResponse(context)), cookie);

        // Add...
        InsertCache(GetCache(context), cookieName, value);
    }

    /// <param name="context"></param>
    /// <returns></returns>
    public static DomainInfo GetDomainInfo(AppContext context)
    {
        // Exist in cache...
        string value;
        // A cache hit returns the stored object at once. A null value means the request carried no
        // cookie, while a non-empty value with nothing cached means the entry has to be rebuilt.
        var result = FindCachedItem(context, Module.aq<string>(2782052428u), out value) as DomainInfo;

        if (result != null)
        {
            return result;
        }
        // No cookie, or an empty cookie value, gives null.
        if (IsEmpty(value))
        {
            return null;
        }

        // Split value...
        var values = SplitString(value, new[] { '.' });

        // Load from installer...
        using (var target = CreateDomainInstaller(InstallFolder))
        {
            // The cookie value is split on every dot and must have at least three parts: index 1
            // is the domain name and index 2 the user id. For example, 'p.site1.u7' looks up
            // domain 'site1' and sets user 'u7'. Fewer parts throw IndexOutOfRangeException. The
            // installer is disposed right after the lookup.
            result = FetchDomainInfo(target, values[1]);
        }

        // A domain the installer does not know is not cached, so each such request repeats the
        // lookup.
        if (result == null)
        {
            return null;
        }

        // Update DomainName and UserId...
        SetDomainName(result, values[1]);
        // The domain name and user id taken from the cookie overwrite whatever the installer
        // returned.
        SetUserId(result, values[2]);

        // Cached under a fixed prefix plus the cookie value, replacing any entry already stored
        // under that key.
        InsertCache(GetCache(context), ConcatStrings(Module.at<string>(1192327451u), value), result);

        return result;
    }

    /// <param name="value"></param>
    public static void StoreSystemInstaller(AppContext context, SystemInstaller value)
    {
        // Load value...
        string encryptedText;

        FindCachedItem(context, Module.av<string>(2005736959u), out encryptedText);

        // Only the cookie value matters here, and whatever is cached under the lookup key is
        // ignored. Without the cookie the call throws ArgumentException and nothing is cached.
        if (IsEmpty(encryptedText))
        {
            throw new ArgumentException(Module.aq<string>(1100470463u), Module.aq<string>(1952492881u));
        }

        InsertCache(GetCache(context), ConcatStrings(Module.au<string>(2447411871u), encryptedText), value);
    }

    public static SystemInstaller GetSystemInstaller(AppContext context)
    {
        // Load value...
        string encryptedText;

        var result = FindCachedItem(context, Module.au<string>(2447411871u), out encryptedText) as SystemInstaller;

        if (result != null)
        {
            return result;
        }
        // No cookie gives null. With a cookie but no cached installer, a new installer is built.
        if (IsEmpty(encryptedText))
        {
            return null;
        }

        // This can be null if the domain cannot be resolved. It is passed to the SystemInstaller
        // constructor as it is, together with the gateway info current at this moment.
        var domainInfo = GetDomainInfo(context);

        // Create...
        result = new SystemInstaller(InstallFolder, domainInfo, GatewayInfo);

        // Add to cache...
        InsertCache(GetCache(context), ConcatStrings(Module.au<string>(2447411871u), encryptedText), result);

        return result;
    }

    /// <param name="context"></param>
    public static void ClearInstallerCookies(AppContext context)
    {
        string encryptedText;

        FindCachedItem(context, Module.au<string>(80036559u), out encryptedText);

        // Nothing happens without the cookie. With it, both cache entries for its value are
        // removed; removing an absent key is not an error. A replacement cookie with an empty
        // value and an expiry one day in the past is then sent, which tells the browser to delete
        // it.
        if (!IsEmpty(encryptedText))
        {
            // Remove cached values...
            RemoveCacheEntry(GetCache(context), ConcatStrings(Module.av<string>(2005736959u), encryptedText));
            RemoveCacheEntry(GetCache(context), ConcatStrings(Module.ar<string>(663714849u), encryptedText));

            // Expire...
            var cookies = GetResponseCookies(GetResponse(context));
            var cookie = new AppCookie(Module.aq<string>(893661026u), "");
            cookie.Expires = DateTime.UtcNow.AddDays(-1);
            AddCookie(cookies, cookie);
        }
    }

    /// <param name="context"></param>
    /// <param name="key"></param>
    /// <returns></returns>
    static object FindCachedItem(AppContext context, string key, out string encryptedText)
    {
        // Every lookup reads the same request cookie. Its value is appended to the caller's key to
        // form the cache key, so each visitor's entries stay separate.
        var cookie = GetCookie(GetRequestCookies(GetRequest(context)), Module.at<string>(2422681193u));

        if (cookie == null)
        {
            // encryptedText is null only when the cookie is absent, which lets callers tell a
            // missing cookie from a cache miss.
            encryptedText = null;
            return null;
        }

        // Load additional value...
        encryptedText = GetCookieValue(cookie);

        // Exist in cache...
        return GetCacheValue(GetCache(context), ConcatStrings(key, encryptedText));
    }

    /// <returns></returns>
    static NameValueCollection GetAppSettings()
    {
        return ConfigurationManager.AppSettings;
    }

    /// <param name="collection"></param>
    /// <param name="key"></param>
    /// <returns></returns>
    static string GetSetting(NameValueCollection collection, string key)
    {
        return collection[key];
    }

    static string JoinWithSeparator(string separator, string[] values)
    {
        return string.Join(separator, values);
    }

    /// <param name="context"></param>
    /// <returns></returns>
    static IAppResponse GetResponse(AppContext context)
    {
        return context.Response;
    }

    /// <param name="response"></param>
    /// <returns></returns>
    static AppCookieCollection GetResponseCookies(IAppResponse response)
    {
        return response.Cookies;
    }

    static void AddCookie(AppCookieCollection cookies, AppCookie cookie)
    {
        cookies.Add(cookie);
    }

    /// <param name="context"></param>
    /// <returns></returns>
    static Cache GetCache(AppContext context)
    {
        return context.Cache;
    }

    static void InsertCache(Cache cache, string key, object value)
    {
        // Insert replaces any existing entry under the same key. No expiration is given, so an
        // entry stays until it is removed or the cache drops it.
        cache.Insert(key, value);
    }

    /// <param name="value"></param>
    /// <returns></returns>
    static bool IsEmpty(string value)
    {
        return string.IsNullOrEmpty(value);
    }

    static string[] SplitString(string value, char[] separators)
    {
        return value.Split(separators);
    }

    static DomainInstaller CreateDomainInstaller(string folder)
    {
        return new DomainInstaller(folder);
    }

    static DomainInfo FetchDomainInfo(DomainInstaller installer, string domainName)
    {
        return installer.GetDomainInfo(domainName);
    }

    static void SetDomainName(DomainInfo info, string value)
    {
        info.DomainName = value;
    }

    static void SetUserId(DomainInfo info, string value)
    {
        info.UserId = value;
    }

    static string ConcatStrings(string value1, string value2)
    {
        return value1 + value2;
    }

    static object RemoveCacheEntry(Cache cache, string key)
    {
        return cache.Remove(key);
    }

    static IAppRequest GetRequest(AppContext context)
    {
        return context.Request;
    }

    static AppCookieCollection GetRequestCookies(IAppRequest request)
    {
        return request.Cookies;
    }

    static AppCookie GetCookie(AppCookieCollection cookies, string name)
    {
        return cookies[name];
    }

    static string GetCookieValue(AppCookie cookie)
    {
        return cookie.Value;
    }

    static object GetCacheValue(Cache cache, string key)
    {
        return cache[key];
    }
}
