using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Caching;
using Valranor.Cloud.AppBase;
using Valranor.Cloud.Web.ActionServiceReference;
using AppContext = Valranor.Cloud.AppBase.AppContext;

/// <summary>
/// Static helper whose shared state (one service client, two serializers and the settings read by
/// the static constructor) is used by every request at once.
/// </summary>
internal static class AuthHelper {
  private const string DomainNameKey = "DomainName";
  private const string SiteNameKey = "SiteName";
  private const string InfoKey = "Info";
  private const string SessionIdSuffix = ".sessionId";
  private const string AuthCssLocation = "Attachment/Auth.css";
  private const string AuthJsLocation = "Attachment/Auth.js";
  /// <summary>
  /// The form is written hidden (zero opacity, hidden visibility); {0} takes the page title.
  /// </summary>
  private const string FormStartTag = "<form id='frmAuth' style='opacity:0;filter:alpha(opacity=0);visibility:hidden;' method='POST'><div id='divHeader'><span>{0}</span><div id='theme-switch'><input type='checkbox' checked='checked' id='theme-toggle' /><label class='theme-mode' for='theme-toggle'><img alt='sun' src='Attachment/auth-sun.svg' class='sun' /><img alt='moon' src='Attachment/auth-moon.svg' class='moon' /></label></div></div>";
  private const string FormEndTag = "</form>";
  private const string NoteTag = "<div id='MessageLabel'>{0}</div>";
  private const string LabelTag = "<div class='lbl'>{0}</div>";
  private const string UserLabelTag = "<div class='lbl-user'>{0}</div>";
  private const string DomainNameTextboxTag = "<div class='elm'><input type='text' id='txtDomainName' name='DomainName' value='{0}'/></div>";
  private const string UserNameTextboxTag = "<div class='elm'><input type='text' id='txtUserName' name='UserName' value='{0}'/></div>";
  private const string PasswordTextboxTag = "<div class='elm'><input type='password' id='txtPassword' name='Password' value=''/></div>";
  private const string SubmitButtonTag = "<div class='btn'><input type='button' id='btnSubmit' value='{0}' onclick='Valranor.performLogin();'/></div>";
  private const string AuthStartLinkTag = "<div class='lnk'>";
  /// <summary>
  /// Placeholders: {0} directory URI, {1} redirect URI, {2} link text, used both as title and as
  /// visible text.
  /// </summary>
  private const string DirectoryLinkTag = "<div class='elm'><a class='lnk-directory' title='{2}' target='_top' href='{0}?redirect_uri={1}'>{2}</a></div>";
  private const string FacebookLinkTag = "<div class='elm'><a class='lnk-facebook' title='{2}' target='_top' href='https://www.facebook.com/dialog/oauth?client_id={0}&redirect_uri={1}&response_type=token&scope=email&state=facebook'>{2}</a></div>";
  private const string GoogleLinkTag = "<div class='elm'><a class='lnk-google' title='{2}' target='_top' href='https://accounts.google.com/o/oauth2/auth?client_id={0}&redirect_uri={1}&response_type=token&scope=email+profile&state=google'>{2}</a></div>";
  /// <summary>
  /// Placeholders: {0} auth URI, {1} '?' or '&amp;' depending on whether the URI already has a
  /// query, {2} client id, {3} the suffix from BuildQuerySuffix, which starts with '&amp;', {4}
  /// redirect URI, {5} state, {6} link text.
  /// </summary>
  private const string GenericLinkTag = "<div class='elm'><a class='lnk-generic' title='{6}' target='_top' href='{0}{1}client_id={2}{3}&redirect_uri={4}&state=authservice-{5}'>{6}</a></div>";
  private const string RegisterLinkTag = "<a class='lnk-register' title='{0}' target='_top' href='Gate.ashx?action=register'>{0}</a>";
  private const string SignInLinkTag = "<a class='lnk-signin' title='{0}' target='_top' href='Gate.ashx?action=signin'>{0}</a>";
  private const string FrameTag = "<iframe name='passFrame' id='passFrame' src='about:blank' style='display:none'></iframe>";
  private const string PasswordCTextboxTag = "<div class='elm'><input type='password' id='txtConfirmPassword' name='ConfirmPassword' value=''/></div>";
  /// <summary>
  /// {0} is used twice, as the id after "hdn" and as the posted name; for example "Mode" gives id
  /// hdnMode and name Mode.
  /// </summary>
  private const string HiddenFieldTag = "<input type='hidden' id='hdn{0}' name='{0}' value='{1}'/>";
  private const string DisplayNameTextboxTag = "<div class='elm'><input type='text' id='txtDisplayName' name='DisplayName' value='{0}'/></div>";
  private const string EmailTextboxTag = "<div class='elm'><input type='text' id='txtEmail' name='Email' value='{0}'/></div>";
  private const string RegisterButtonTag = "<div class='btn'><input type='button' id='btnSubmit' value='{0}' onclick='Valranor.registerUser();'/></div>";

  /// <summary>
  /// One client shared by all requests and background threads, created when the type is first used.
  /// </summary>
  private static readonly ActionServiceClient Service = new ActionServiceClient();
  /// <summary>
  /// Record is passed as a known type so that an ActionResponse whose Output is a Record can be
  /// written as JSON.
  /// </summary>
  private static readonly DataContractJsonSerializer ActionResponseJsonSerializer = new DataContractJsonSerializer(typeof(ActionResponse), new[]{typeof(Record)});
  private static readonly DataContractJsonSerializer DataSheetJsonSerializer = new DataContractJsonSerializer(typeof(DataSheet));
  /// <summary>
  /// One-hour sliding lifetime for entries stored by CacheSessionData.
  /// </summary>
  private static readonly TimeSpan DomainCacheLifetime = new TimeSpan(1, 0, 0);
  /// <summary>
  /// One-hour sliding lifetime for data sheets stored by LoadDataSheet.
  /// </summary>
  private static readonly TimeSpan UserCacheLifetime = new TimeSpan(1, 0, 0);
  /// <summary>
  /// Two minutes; used as an absolute expiry offset for the seven page resources, both after a load
  /// and while a stale file is being refreshed.
  /// </summary>
  private static readonly TimeSpan DefaultSlidingLifetime = new TimeSpan(0, 2, 0);
  /// <summary>
  /// Two minutes; absolute lifetime of a domain id cached by LookupCachedValue.
  /// </summary>
  private static readonly TimeSpan DefaultFixedLifetime = new TimeSpan(0, 2, 0);
  /// <summary>
  /// Label resource names passed to PageMarkup.BuildResourceMarkup by both page renderers.
  /// </summary>
  private static readonly string[] Labels = { "LabelUserName", "LabelPassword", "LabelConfirmPassword", "LabelRegister", "LabelSignIn", "LabelDomainName", "LabelDisplayName", "LabelEmail", "LabelRegister", "LabelSignIn", "LabelUserName", "LabelPassword", "LabelConfirmPassword", "LabelRegister" };
  private static readonly string LogFilePath;
  private static readonly bool EnableUserCache;
  private static readonly string ResourceCacheDirectory;
  private static readonly TimeSpan ResourceCacheLifetime;

  /// <summary>
  /// Runs once, before the first member is used. When the file cache is off, ResourceCacheDirectory
  /// stays null and ResourceCacheLifetime stays zero; file paths are only built when
  /// EnableUserCache is true.
  /// </summary>
  static AuthHelper() {
    LogFilePath = Valranor.Cloud.Web.Handlers.File.AttachmentPath + "Log" + Path.DirectorySeparatorChar + "auth.log";

    // Only the value "true", in any letter case, turns the file cache on; a missing key leaves it
    // off.
    EnableUserCache = "true".Equals(ConfigurationManager.AppSettings["EnableUserCache"], StringComparison.OrdinalIgnoreCase);
    if (EnableUserCache) {
      ResourceCacheDirectory = Valranor.Cloud.Web.Handlers.File.AttachmentPath + "Cache" + Path.DirectorySeparatorChar;
      Int32 lifetime;
      // When the setting is missing or not a number, TryParse leaves lifetime at 0, so each cached
      // file's expiry equals its write time and every read counts as stale and queues a refresh;
      // "300" gives five minutes.
      Int32.TryParse(ConfigurationManager.AppSettings["ResourceCacheLifetimeInSecond"], out lifetime);
      ResourceCacheLifetime = new TimeSpan(0, 0, lifetime);
    }
  }

  /// <summary>
  /// Stores data under a key made of domain, site and id from context.Items, with a one-hour
  /// sliding expiry; for domain "d1", site "s1" and id "AppIconURI" the key is
  /// "&amp;d1&amp;s1&amp;AppIconURI". Null or empty data is ignored and leaves any earlier entry in
  /// place.
  /// </summary>
  public static void CacheSessionData(AppContext context, String id, String data) {
    if (!String.IsNullOrEmpty(data)) {
      var domainName = context.Items[DomainNameKey] as String;
      var siteName = context.Items[SiteNameKey] as String;
      var key = '&'+domainName+'&'+siteName+'&'+id;
      context.Cache.Insert(key, data, null, Cache.NoAbsoluteExpiration, DomainCacheLifetime);
    }
  }

  /// <summary>
  /// Builds the same key as CacheSessionData, so it only finds an entry when context.Items holds
  /// the same domain and site names; returns null when the entry is missing or expired.
  /// </summary>
  public static String ReadSessionData(AppContext context, String id) {
    var domainName = context.Items[DomainNameKey] as String;
    var siteName   = context.Items[SiteNameKey] as String;
    var key        = '&'+domainName+'&'+siteName+'&'+id;
    return context.Cache[key] as String;
  }

  /// <summary>
  /// The session id is the domain's session cookie when present and non-empty; otherwise the domain
  /// id from LookupCachedValue, which may call the service itself before the request is sent.
  /// </summary>
  public static ActionResponse PerformAction(AppContext context, ActionRequest request) {
    AppCookie cookie;
    String domainName;
    request.SessionId = TryGetSessionCookie(context, out domainName, out cookie) ? cookie.Value : LookupCachedValue(context.Cache, domainName);
    return Service.Perform(request);
  }

  /// <summary>
  /// Uses the same cookie rule as PerformAction but leaves the session id null when there is no
  /// cookie, and makes no service call.
  /// </summary>
  public static void ApplySessionId(AppContext context, ActionRequest request) {
    AppCookie cookie;
    String domainName;
    request.SessionId = TryGetSessionCookie(context, out domainName, out cookie) ? cookie.Value : null;
  }

  public static ActionResponse PerformRequest(ActionRequest request) {
    return Service.Perform(request);
  }

  /// <summary>
  /// Wraps the fields in an "Authentication" record for the "authenticate" action; no session id is
  /// attached.
  /// </summary>
  public static ActionResponse SubmitFields(Field[] parameter) {
    var input  = new Record{EntityName = "Authentication", Fields = parameter};
    return Service.Perform(new ActionRequest{ActionName = "authenticate", Input = input});
  }

  /// <summary>
  /// Resolves a domain name to the id used as an anonymous session id. Cache hits under "(" + name
  /// + ")" return at once; a miss asks the service to "find" the Domain by Name.
  /// </summary>
  public static String LookupCachedValue(Cache cache, String domainName) {
    var key      = '(' + domainName + ')';
    var domainId = cache[key] as String;
    if (!String.IsNullOrEmpty(domainId)) {
      return domainId;
    }
    var input    = new Record{EntityName = "Domain", Fields = new[]{new Field{Key = "Name", Value = domainName}}};
    var response = Service.Perform(new ActionRequest{ActionName = "find", Input = input});
    domainId = response.Output as String;
    // A null result is not cached, so every later call asks the service again. An empty string is
    // cached, but the IsNullOrEmpty check above treats it as a miss.
    if (domainId != null) {
      var absoluteExpiration = DateTime.UtcNow.Add(DefaultFixedLifetime);
      // UTC now plus two minutes is converted to local time, the same form every absolute expiry
      // in this class is passed in.
      cache.Insert(key, domainId, null, absoluteExpiration.ToLocalTime(), Cache.NoSlidingExpiration );
    }
    return domainId;
  }

  /// <summary>
  /// The cast throws when Items holds a non-string domain, and a null domain fails at
  /// ToLowerInvariant. The cookie name is the lowercased domain plus ".sessionId"; domainName is
  /// set even when the method returns false, so callers can use it for their fallback.
  /// </summary>
  private static Boolean TryGetSessionCookie(AppContext context, out String domainName, out AppCookie sessionCookie) {
    domainName    = (String)context.Items[DomainNameKey];
    sessionCookie = context.Request.Cookies[domainName.ToLowerInvariant() + SessionIdSuffix];
    return sessionCookie != null && !String.IsNullOrEmpty(sessionCookie.Value);
  }

  /// <summary>
  /// Loads a data sheet through the given request, serving cached copies for sessions without a
  /// "&lt;domain&gt;User" cookie. Without a session cookie the domain id becomes the session id and
  /// a session cookie carrying it is prepared.
  /// </summary>
  public static DataSheet LoadDataSheet(String entityName, String entityId, AppContext context, ActionRequest request) {
    ActionResponse response;
    AppCookie sessionCookie;
    String domainName;
    String resourceKey = null;
    DataSheet resource;
    var hasSession     = TryGetSessionCookie(context, out domainName, out sessionCookie);
    if (hasSession) {
      request.SessionId = sessionCookie.Value;

      // This cookie name uses the domain as given, not lowercased. When the cookie is present the
      // cache is bypassed and resourceKey stays null.
      if (context.Request.Cookies[domainName + "User"] == null) {
        // String.Join with "(" over the four parts: session "s", entity "Authentication", id
        // "main" give "s(Authentication(main()".
        resourceKey    = String.Join("(", new[]{sessionCookie.Value, entityName, entityId, ")"});
        resource       = context.Cache[resourceKey] as DataSheet;
        if (resource != null) {
          return resource;
        }
      }
      response = Service.Perform(request);
    } else {
      request.SessionId = LookupCachedValue(context.Cache, domainName);
      var newCookie     = new AppCookie(domainName.ToLowerInvariant() + SessionIdSuffix, request.SessionId);
      newCookie.Path    = "/";
      sessionCookie     = newCookie;
      response = Service.Perform(request);
    }

    resource = response.Output as DataSheet;
    if (resource != null) {
      if (resourceKey == null) {
        // Same parts joined with "$": "s$Authentication$main$$".
        resourceKey = String.Join("$", new[]{sessionCookie.Value, entityName, entityId, "$"});
      }

      context.Cache.Insert(resourceKey, resource, null, Cache.NoAbsoluteExpiration, UserCacheLifetime);

      // The prepared cookie is only sent when a sheet came back, so a failed lookup sets no
      // cookie.
      if (!hasSession) {
        context.Response.Cookies.Add(sessionCookie);
      }

      return resource;
    }

    // For a non-sheet result, every entity except "Reauthenticate" gets null.
    if (!entityName.Equals("Reauthenticate", StringComparison.Ordinal)) {
      return null;
    }

    var output = new DataSheet();
    // Row 0 is null and row 1 holds one entry, "Error>" followed by the service's error message.
    output.Schema = new[]{null, new[]{"Error>" + response.ErrorMessage}};
    return output;
  }

  /// <summary>
  /// Picks a value in order: the query string parameter, then the cookie named prefix.name.variant,
  /// then a default. Only the first element of each option row is compared. Null or empty options
  /// give null.
  /// </summary>
  public static String ChooseOption(String name, String prefix, AppContext context, String[][] options, String variant = "") {
    if (options == null || options.Length == 0) {
      return null;
    }
    var value = context.Request.QueryString[name];
    // With prefix "p", name "theme" and the default variant the cookie name is "p.theme." with a
    // trailing dot.
    var cookieKey = prefix + '.' + name + '.' + variant;
    if (String.IsNullOrEmpty(value)) {
      var cookie = context.Request.Cookies[cookieKey];
      if (cookie == null || String.IsNullOrEmpty(cookie.Value)) {
        // The default is the first option, or the second when variant is exactly "alternate" and
        // there are at least two options.
        if (options.Length <= 1 || !"alternate".Equals(variant, StringComparison.Ordinal)) {
          return options[0][0];
        }
        return options[1][0];
      }
      // Only "%20" is turned back into spaces; no other decoding is done.
      value = cookie.Value.Replace("%20", " ");
    }
    for (var i = 0; i < options.Length; i++) {
      // Matching ignores case, and the value is returned as supplied, not in the option's casing.
      // An unknown value falls back to the first option, even for the "alternate" variant.
      if (options[i][0].Equals(value, StringComparison.OrdinalIgnoreCase)) {
        return value;
      }
    }
    return options[0][0];
  }

  public static void WriteResponse(AppContext context, ActionResponse response) {
    // Content type is set before the body is written to the output stream.
    context.Response.ContentType = "application/json";
    ActionResponseJsonSerializer.WriteObject(context.Response.OutputStream, response);
  }

  /// <summary>
  /// Returns a site's data sheet with key '*' + domain + '*' + site. This cookie lookup uses the
  /// domain name with its case as given, while TryGetSessionCookie lowercases it.
  /// </summary>
  public static DataSheet FetchDataSheet(AppContext context, String domainName, String siteName) {
    DataSheet resource;
    var cacheKey = '*' + domainName + '*' + siteName;
    var sessionCookie = context.Request.Cookies[domainName + SessionIdSuffix];
    if (sessionCookie == null) {
      resource = context.Cache[cacheKey] as DataSheet;
      if (resource != null) {
        return resource;
      }
    }

    // CacheLoad carries everything a background refresh needs, including the Cache object rather
    // than the request context, because the refresh may run after the request has ended.
    var load = new CacheLoad {
      Name = domainName,
      Fields = new[]{new Field{Key = SiteNameKey, Value = siteName}},
      Key = cacheKey,
      Cache = context.Cache,
      IsStringResult = false
    };
    if (EnableUserCache) {
      // The file is Cache/<domain>/<site>-data.json, all lowercased, and StoreDataSheet runs after
      // a successful load.
      load.FilePath = ResourceCacheDirectory + domainName.ToLowerInvariant() + Path.DirectorySeparatorChar + siteName.ToLowerInvariant() + "-data.json";
      load.Callback = new WaitCallback(StoreDataSheet);
    }

    String sessionDomain;
    AppCookie cookie;
    if (TryGetSessionCookie(context, out sessionDomain, out cookie)) {
      load.SessionId = cookie.Value;
    }

    // With a session cookie the service is always called and no file or cache entry is read; a
    // service error message goes into Items["Info"].
    if (sessionCookie != null) {
      LoadFromService(load);
      if (load.ErrorMessage != null) {
        context.Items[InfoKey] = load.ErrorMessage;
      }
      return load.Result as DataSheet;
    }

    if (EnableUserCache && File.Exists(load.FilePath)) {
      // Interning makes equal path strings one object, so this read and StoreDataSheet's write of
      // the same file in this process wait for each other.
      var lockTarget = String.Intern(load.FilePath);
      var gotLock    = false;
      try {
        Monitor.Enter(lockTarget, ref gotLock);
        using (var fileStream = File.OpenRead(load.FilePath)) {
          resource = (DataSheet)DataSheetJsonSerializer.ReadObject(fileStream);
        }
      } finally {
        if (gotLock) {
          Monitor.Exit(lockTarget);
        }
      }
      // A file written at 10:00 with a 600-second lifetime expires at 10:10. A stale file is still
      // returned now while a refresh is queued; a fresh one is cached until the same moment, so
      // cache and file expire together.
      var expiration = new FileInfo(load.FilePath).LastWriteTimeUtc.Add(ResourceCacheLifetime);
      if (expiration < DateTime.UtcNow) {
        ThreadPool.QueueUserWorkItem(new WaitCallback(LoadFromService), load);
      } else {
        load.Cache.Insert(cacheKey, resource, null, expiration.ToLocalTime(), Cache.NoSlidingExpiration);
      }
      return resource;
    }

    // No cache hit and no file: loads synchronously; the result is null when the service fails.
    LoadFromService(load);
    if (load.ErrorMessage != null) {
      context.Items[InfoKey] = load.ErrorMessage;
    }
    return load.Result as DataSheet;
  }

  /// <summary>
  /// Same flow as FetchDataSheet for a text resource, keyed '#' + domain + '#' + entity, asking for
  /// the "application-html" entity id.
  /// </summary>
  public static String FetchText(AppContext context, String domainName, String entityName) {
    String resource;
    var cacheKey = '#' + domainName + '#' + entityName;
    var sessionCookie = context.Request.Cookies[domainName + SessionIdSuffix];
    if (sessionCookie == null) {
      resource = context.Cache[cacheKey] as String;
      if (resource != null) {
        return resource;
      }
    }

    var load = new CacheLoad {
      Name = domainName,
      Fields = new[]{new Field{Key = "entityName", Value = entityName}, new Field{Key = "entityId", Value = "application-html"}},
      Key = cacheKey,
      Cache = context.Cache,
      IsStringResult = true
    };
    if (EnableUserCache) {
      // File is Cache/<domain>/<entity>-resource.txt, all lowercased; StoreText writes it after a
      // load.
      load.FilePath = ResourceCacheDirectory + domainName.ToLowerInvariant() + Path.DirectorySeparatorChar + entityName.ToLowerInvariant() + "-resource.txt";
      load.Callback = new WaitCallback(StoreText);
    }

    if (sessionCookie != null) {
      // Unlike FetchDataSheet, a service error message is not put into Items here.
      LoadFromService(load);
      return load.Result as String;
    }

    if (EnableUserCache && File.Exists(load.FilePath)) {
      var lockTarget = load.FilePath;
      var gotLock    = false;
      try {
        Monitor.Enter(lockTarget, ref gotLock);
        resource = File.ReadAllText(load.FilePath);
      } finally {
        if (gotLock) {
          Monitor.Exit(lockTarget);
        }
      }
      var expiration = new FileInfo(load.FilePath).LastWriteTimeUtc.Add(ResourceCacheLifetime);
      if (expiration < DateTime.UtcNow) {
        ThreadPool.QueueUserWorkItem(new WaitCallback(LoadFromService), load);
      } else {
        load.Cache.Insert(cacheKey, resource, null, expiration.ToLocalTime(), Cache.NoSlidingExpiration);
      }
      return resource;
    }

    LoadFromService(load);
    return load.Result as String;
  }

  /// <summary>
  /// Runs inline or as a thread-pool work item with a CacheLoad as state. It uses the load's
  /// session id, or the domain id when there is none.
  /// </summary>
  private static void LoadFromService(Object state) {
    var load  = (CacheLoad)state;
    var input = new Record{EntityName = "Resource", Fields = load.Fields};
    Object output = null;
    ActionResponse response = null;
    try {
      var sessionId = load.SessionId ?? LookupCachedValue(load.Cache, load.Name);
      var request   = new ActionRequest{ActionName = "getResource", Input = input, SessionId = sessionId};
      response      = Service.Perform(request);
      output        = response.Output;
    } catch (SystemException exception) {
      LogError(exception);
    }
    if (output == null) {
      if (response != null) {
        // The service answered without output: the cached file is deleted so it is not served
        // again, and the service's error message is kept. File.Exists returns false for a null
        // path, as when the file cache is off.
        if (File.Exists(load.FilePath)) {
          File.Delete(load.FilePath);
        }
        load.ErrorMessage = response.ErrorMessage;
      }
      return;
    }
    load.Result = output;
    if (load.Callback != null) {
      // On success the store callback is queued, so the caller gets the result without waiting for
      // the cache and file writes.
      ThreadPool.QueueUserWorkItem(load.Callback, load);
    }
  }

  /// <summary>
  /// Stores a freshly loaded sheet when its Schema[2][1] parses as true; the sheet is expected to
  /// have at least three schema rows.
  /// </summary>
  private static void StoreDataSheet(Object state) {
    var load     = (CacheLoad)state;
    var resource = (DataSheet)load.Result;
    bool cacheable;
    if (Boolean.TryParse(resource.Schema[2][1], out cacheable) && cacheable) {
      // Another request has already cached this key, so neither the cache nor the file is
      // rewritten; the file is only replaced once the cache entry has gone.
      if (load.Cache[load.Key] != null) {
        return;
      }
      var expiratedDateTime = DateTime.UtcNow.Add(ResourceCacheLifetime);
      // Cached with an absolute expiry of now plus the configured lifetime, matching the lifetime
      // the file will get from its write time.
      load.Cache.Insert(load.Key, load.Result, null, expiratedDateTime.ToLocalTime(), Cache.NoSlidingExpiration );
      var directoryName       = Path.GetDirectoryName(load.FilePath);
      if (directoryName != null && !Directory.Exists(directoryName)) {
        Directory.CreateDirectory(directoryName);
      }
      var lockTarget          = String.Intern(load.FilePath);
      var gotLock             = false;
      try {
        Monitor.Enter(lockTarget, ref gotLock);
        using (var fileStream = File.Create(load.FilePath)) {
          DataSheetJsonSerializer.WriteObject(fileStream, load.Result);
        }
      } finally {
        if (gotLock) {
          Monitor.Exit(lockTarget);
        }
      }
      return;
    }
    // A sheet marked not cacheable drops the shared cache entry only for anonymous loads, and its
    // file is deleted in every case.
    if (String.IsNullOrEmpty(load.SessionId)) {
      load.Cache.Remove(load.Key);
    }
    if (File.Exists(load.FilePath)) {
      File.Delete(load.FilePath);
    }
  }

  /// <summary>
  /// Same as the cacheable branch of StoreDataSheet but for text, with no cacheable flag; it still
  /// returns early when the key is already cached.
  /// </summary>
  private static void StoreText(Object state) {
    var load              = (CacheLoad)state;
    if (load.Cache[load.Key] != null) {
      return;
    }
    var expiratedDateTime = DateTime.UtcNow.Add(ResourceCacheLifetime);
    load.Cache.Insert(load.Key, load.Result, null, expiratedDateTime.ToLocalTime(), Cache.NoSlidingExpiration );
    var directoryName       = Path.GetDirectoryName(load.FilePath);
    if (directoryName != null && !Directory.Exists(directoryName)) {
      Directory.CreateDirectory(directoryName);
    }
    var lockTarget          = load.FilePath;
    var gotLock             = false;
    try {
      Monitor.Enter(lockTarget, ref gotLock);
      File.WriteAllText(load.FilePath, load.Result as String);
    } finally {
      if (gotLock) {
        Monitor.Exit(lockTarget);
      }
    }
  }

  public static String ResolveDollar(AppContext context, String domainName) {
    return GetPageResource(context, domainName, '$');
  }

  public static String ResolveAt(AppContext context, String domainName) {
    return GetPageResource(context, domainName, '@');
  }

  public static String ResolvePercent(AppContext context, String domainName) {
    return GetPageResource(context, domainName, '%');
  }

  public static String ResolveCaret(AppContext context, String domainName) {
    return GetPageResource(context, domainName, '^');
  }

  public static String ResolvePlus(AppContext context, String domainName) {
    return GetPageResource(context, domainName, '+');
  }

  public static String ResolveQuestion(AppContext context, String domainName) {
    return GetPageResource(context, domainName, '?');
  }

  public static String ResolveHash(AppContext context, String domainName) {
    return GetPageResource(context, domainName, '#');
  }

  /// <summary>
  /// Key is prefix + domain + prefix + host, e.g. "$d1$example.org". Returns an empty string
  /// instead of null when nothing was loaded.
  /// </summary>
  private static String GetPageResource(AppContext context, String domainName, char prefix) {
    var host = context.Request.Url.Host;
    var cacheKey = prefix + domainName + prefix + host;
    var sessionCookie = context.Request.Cookies[domainName + SessionIdSuffix];
    if (sessionCookie == null) {
      var siteResource = context.Cache[cacheKey] as String;
      if (siteResource != null) {
        return siteResource;
      }
    }

    var page = new PageRequest{Cache = context.Cache, Name = domainName, Host = context.Request.Url.Host};
    if (EnableUserCache) {
      // The file is named after the escaped, lowercased request host plus "-domain-resource.txt",
      // one file per host for all seven resources.
      page.FilePath = ResourceCacheDirectory + domainName.ToLowerInvariant() + Path.DirectorySeparatorChar
        + Uri.EscapeDataString(page.Host).ToLowerInvariant() + "-domain-resource.txt";
    }

    if (sessionCookie != null) {
      // With a session cookie, a synchronous load refreshes all seven cache entries and the wanted
      // one is read back.
      LoadPageResources(page);
      return context.Cache[cacheKey] as String ?? "";
    }

    if (EnableUserCache && File.Exists(page.FilePath)) {
      // No lock is taken here. Lines are URL-decoded because PageFileWriter encodes each one.
      var lines = Array.ConvertAll(File.ReadAllLines(page.FilePath), HttpUtility.UrlDecode);
      var expiration = new FileInfo(page.FilePath).LastWriteTimeUtc.Add(ResourceCacheLifetime);
      // A stale file is still served: its lines are cached for two more minutes while a refresh
      // runs in the background.
      if (expiration < DateTime.UtcNow) {
        expiration = DateTime.UtcNow.Add(DefaultSlidingLifetime);
        ThreadPool.QueueUserWorkItem(new WaitCallback(LoadPageResources), page);
      }
      CachePageResources(page.Cache, expiration.ToLocalTime(), domainName, page.Host, lines);
      return page.Cache[cacheKey] as String ?? "";
    }

    LoadPageResources(page);
    return page.Cache[cacheKey] as String ?? "";
  }

  /// <summary>
  /// Loads all seven page resources of a site with "getResources2", using the domain id as session
  /// even when the caller had a session cookie. Errors are logged; a null sheet or empty schema
  /// caches nothing, so callers return an empty string.
  /// </summary>
  private static void LoadPageResources(Object state) {
    var writer     = new PageFileWriter();
    writer.Request = (PageRequest)state;
    var domainName = writer.Request.Name;
    var host       = writer.Request.Host;
    var input      = new Record{EntityName = "Site", Fields = new[]{new Field{Key = "Name", Value = domainName}, new Field{Key = "Host", Value = host}}};
    DataSheet response = null;
    try {
      var sessionId      = LookupCachedValue(writer.Request.Cache, domainName);
      var actionRequest  = new ActionRequest{ActionName = "getResources2", Input = input, SessionId = sessionId};
      var actionResponse = Service.Perform(actionRequest);
      response           = actionResponse.Output as DataSheet;
    } catch (SystemException exception) {
      LogError(exception);
    }
    if (response == null) {
      return;
    }

    var schema = response.Schema;
    if (schema == null || schema.Length < 1) {
      return;
    }

    // Row 0 of the schema holds the seven resource strings in the order CachePageResources
    // expects.
    writer.Lines = schema[0];

    if (EnableUserCache) {
      // The writer object carries the request and lines, so the work item needs no state argument.
      ThreadPool.QueueUserWorkItem(new WaitCallback(writer.WriteFileLines));
    }

    var expirationDateTime = DateTime.UtcNow.Add(DefaultSlidingLifetime);
    CachePageResources(writer.Request.Cache, expirationDateTime.ToLocalTime(), domainName, host, writer.Lines);
  }

  /// <summary>
  /// Inserts all seven resources with one absolute expiry; body needs at least seven elements.
  /// </summary>
  private static void CachePageResources(Cache cache, DateTime expiration, String domain, String host, String[] body) {
    cache.Insert('$' + domain + '$' + host, body[0], null, expiration, Cache.NoSlidingExpiration);
    cache.Insert('@' + domain + '@' + host, body[1], null, expiration, Cache.NoSlidingExpiration);
    cache.Insert('%' + domain + '%' + host, body[2], null, expiration, Cache.NoSlidingExpiration);
    cache.Insert('^' + domain + '^' + host, body[3], null, expiration, Cache.NoSlidingExpiration);
    cache.Insert('+' + domain + '+' + host, body[4], null, expiration, Cache.NoSlidingExpiration);
    cache.Insert('?' + domain + '?' + host, body[5], null, expiration, Cache.NoSlidingExpiration);
    cache.Insert('#' + domain + '#' + host, body[6], null, expiration, Cache.NoSlidingExpiration);
  }

  /// <summary>
  /// Returns the "&lt;domain&gt;.userSessionId" cookie only when the domain's session cookie is
  /// also present and non-empty; otherwise null.
  /// </summary>
  public static String GetSessionId(AppContext context) {
    String domainName;
    AppCookie cookie;
    if (TryGetSessionCookie(context, out domainName, out cookie)) {
      var sessionCookie = context.Request.Cookies[domainName.ToLowerInvariant() + ".userSessionId"];
      if (sessionCookie != null) {
        return sessionCookie.Value;
      }
    }
    return null;
  }

  /// <summary>
  /// Sets the domain into Items first so later helpers in this request see it. Without a password
  /// the user's access count is incremented; with one, the Domain entity is queried for a record
  /// with equal Name and Password and the first match is used. Then three cookies are updated.
  /// </summary>
  public static void UpdateUserCookie(AppContext context, String sessionId, String domainName, String userName, String password = null) {
    context.Items[DomainNameKey] = domainName;
    ActionResponse response;
    Record record = null;
    var input = new Record{EntityName = "Update"};
    if (String.IsNullOrEmpty(password)) {
      input.Fields = new[]{new Field{Key = "Action", Value = "incrementAccessCount"}, new Field{Key = "EntityId", Value = userName}};
      var request  = new ActionRequest{ActionName = "perform", Input = input, SessionId = sessionId};
      response     = Service.Perform(request);
      record       = response.Output as Record;
    } else {
      var filter = new Filter {Operator = FilterOperator.And, Conditions = new[]{
        new Condition{FieldName = "Name", Operator = ConditionOperator.Equal, Values = new Object[] {userName}},
        new Condition{FieldName = "Password", Operator = ConditionOperator.Equal, Values = new Object[] {password}}}};

      input.Fields = new[]{new Field{Key = "EntityName", Value = "Domain"},
        new Field{Key = "ConditionList", Value = filter}};
      var request  = new ActionRequest{ActionName = "query", Input = input, SessionId = sessionId};
      response     = Service.Perform(request);
      var records  = response.Output as Record[];
      if (records != null && records.Length > 0) {
        record     = records[0];
      }
    }

    var cookiePrefix   = domainName.ToLowerInvariant();
    var sessionCookie  = context.Request.Cookies[cookiePrefix + SessionIdSuffix];
    if (sessionCookie != null) {
      // Changes the request's copy, which later code in this request reads.
      sessionCookie.Value = sessionId;
    }

    var userSessionCookie  = new AppCookie(cookiePrefix + ".userSessionId", sessionId);
    userSessionCookie.Path = "/";
    context.Response.Cookies.Add(userSessionCookie);

    // The user id is the first field of the found record as a string; with no record or no fields,
    // e.g. when the query matched nothing, it is the user name.
    var userIdValue = record != null && record.Fields.Length > 0 ? Convert.ToString(record.Fields[0].Value) : userName;
    var userCookie  = new AppCookie(cookiePrefix + ".userId", userIdValue);
    userCookie.Path = "/";
    context.Response.Cookies.Add(userCookie);
  }

  /// <summary>
  /// Shows the text after "E:" only when there is exactly one message with that prefix: ["E:Bad
  /// password"] shows "Bad password", while two messages or none show "login".
  /// </summary>
  public static void RenderPage(AppContext context, List<String> messages) {
    var message = messages.Count == 1 && messages[0].StartsWith("E:", StringComparison.Ordinal) ? messages[0].Substring(2) : "login";
    RenderPage(context, message);
  }

  /// <summary>
  /// Clears the response, then either writes a script that redirects the top window to the
  /// configured provider, or writes the full sign-in form.
  /// </summary>
  public static void RenderPage(AppContext context, String message) {
    var domainName = context.Items[DomainNameKey] as String;
    String directoryUri, showAuthLinksFlag, showRegisterFlag, facebookAppId, googleClientId, genericClientId, genericAuthUri, genericState, genericQuery, redirectUri, autoProvider;
    GetAuthSettings(context, out directoryUri, out showAuthLinksFlag, out showRegisterFlag, out facebookAppId, out googleClientId, out genericClientId, out genericAuthUri, out genericState, out genericQuery, out redirectUri, out autoProvider);

    var hasDirectory  = !String.IsNullOrEmpty(directoryUri);
    var hasFacebook   = !String.IsNullOrEmpty(facebookAppId);
    var hasGoogle     = !String.IsNullOrEmpty(googleClientId);
    // The generic provider needs both a client id and an auth URI.
    var hasGeneric    = !String.IsNullOrEmpty(genericClientId) && !String.IsNullOrEmpty(genericAuthUri);
    // Flags must be exactly lowercase "true".
    var hasAuthLink   = "true".Equals(showAuthLinksFlag, StringComparison.Ordinal);
    var hasRegister   = "true".Equals(showRegisterFlag, StringComparison.Ordinal);

    context.Response.Clear();

    // Any value other than empty or "NONE" (in any case) tries an automatic redirect; an unknown
    // name or a provider with no settings falls through to the form.
    if (!String.IsNullOrEmpty(autoProvider) && !autoProvider.Equals("NONE", StringComparison.OrdinalIgnoreCase)) {
      autoProvider = autoProvider.ToUpperInvariant();
      String redirect = null;
      if (autoProvider.Equals("VALRANOR", StringComparison.Ordinal) && hasDirectory) {
        redirect = String.Concat(new[]{"<script>top.location.replace('", directoryUri, "?redirect_uri=",
          redirectUri, "');</script>"});
      } else if (autoProvider.Equals("FACEBOOK", StringComparison.Ordinal) && hasFacebook) {
        redirect = String.Concat(new[]{"<script>top.location.replace('https://www.facebook.com/dialog/oauth?client_id=", facebookAppId, "&redirect_uri=",
          redirectUri, "&response_type=token&scope=email&state=facebook');</script>"});
      } else if (autoProvider.Equals("GOOGLE", StringComparison.Ordinal) && hasGoogle) {
        redirect = String.Concat(new[]{"<script>top.location.replace('https://accounts.google.com/o/oauth2/auth?client_id=", googleClientId, "&redirect_uri=",
          redirectUri, "&response_type=token&scope=email+profile&state=google');</script>"});
      } else if (autoProvider.Equals("GENERIC", StringComparison.Ordinal)) {
        if (hasGeneric) {
          // The separator before client_id depends on whether the auth URI already has a query
          // string.
          redirect = String.Concat(new[]{"<script>top.location.replace('", genericAuthUri, genericAuthUri.IndexOf('?') < 0 ? "?client_id=" : "&client_id=", genericClientId, BuildQuerySuffix(genericQuery),
            "&redirect_uri=", redirectUri, "&state=authservice-", genericState, "');</script>"});
        }
      }
      if (!String.IsNullOrEmpty(redirect)) {
        context.Response.Write(redirect);
        return;
      }
    }

    // Long messages are split so the tail can go in a "msg-more" span. The cut is after the last
    // space at or before index 34; when that space is before index 26, or there is none, the cut
    // is at 34. A 40-character message with a space at index 29 gives a 30-character head and a
    // 10-character tail.
    if (message.Length > 34) {
      var cut = message.LastIndexOf(' ', 34);
      cut = cut < 26 ? 34 : cut + 1;
      var builder = new StringBuilder(message.Substring(cut));
      // The tail also escapes apostrophes and turns newlines into line breaks; the head only
      // escapes &, < and >.
      builder.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&#39;").Replace("\n", "<br/>");
      var head = message.Substring(0, cut).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
      builder.Insert(0, head);
      builder.Insert(head.Length, "<span class='msg-more'>");
      builder.Append("</span>");
      message = builder.ToString();
    } else {
      // Messages of 34 characters or fewer are fully HTML-encoded.
      message = HttpUtility.HtmlEncode(message);
    }

    // Uses the icon URI stored by CacheSessionData under "AppIconURI" for this domain and site,
    // else the built-in icon.
    var appIconUri  = ReadSessionData(context, "AppIconURI") ?? "Attachment/auth-app.png";

    context.Response.Write("<!DOCTYPE html><html><head><meta charset=\"utf-8\" />");
    context.Response.Write("<title>{0}</title>", Valranor.Cloud.Web.Properties.Resources.TitleAuth);
    context.Response.Write("<link type=\"text/css\" rel=\"stylesheet\" href=\"" + AuthCssLocation + "\" />");
    context.Response.Write("<link rel=\"shortcut icon\" href=\"{0}\" />", appIconUri);
    context.Response.Write(PageMarkup.BuildResourceMarkup(Labels));
    context.Response.Write("<script type=\"text/javascript\" src=\"{0}\"></script>", AuthJsLocation);
    context.Response.Write("<style type=\"text/css\">"
      + "#theme-switch {position: absolute;display: flex;top: 10px;right: 20px;border-radius: 50px;}"
      + "input#theme-toggle {visibility: hidden;position: absolute;}"
      + "label.theme-mode {cursor: pointer;display: flex;padding: 0.5rem;border-radius: 50px;}"
      + "label.theme-mode .sun {visibility: hidden;width: 0;height: 32px;}"
      + "label.theme-mode .moon {visibility: visible;width: 32px;height: 32px;}"
      + "body{animation:Visible ease 1.6s;animation-fill-mode:forwards;font-family:\"Segoe UI\",\"Ubuntu\",tahoma,Verdana;}"
      + "@keyframes Visible{ 0%{opacity:0;filter:alpha(opacity=0);} 100%{opacity:1;filter:alpha(opacity=100);} }"
      + "</style></head><body>");

    context.Response.Write(FormStartTag, Valranor.Cloud.Web.Properties.Resources.TitleAuth);
    context.Response.Write(NoteTag, message);
    context.Response.Write(LabelTag, Valranor.Cloud.Web.Properties.Resources.LabelDomainName);
    // The domain name is HTML-encoded; the user name field is always written empty.
    context.Response.Write(DomainNameTextboxTag, HttpUtility.HtmlEncode(domainName));
    if (hasDirectory) {
      // The directory link is shown whenever a directory URI is set; the other provider links also
      // need the auth-links flag.
      context.Response.Write(DirectoryLinkTag, directoryUri, redirectUri, Valranor.Cloud.Web.Properties.Resources.SignInWithDirectory);
    }

    if (hasAuthLink) {
      if (hasFacebook) {
        context.Response.Write(FacebookLinkTag, facebookAppId, redirectUri, Valranor.Cloud.Web.Properties.Resources.SignInWithFacebook);
      }
      if (hasGoogle) {
        context.Response.Write(GoogleLinkTag, googleClientId, redirectUri, Valranor.Cloud.Web.Properties.Resources.SignInWithGoogle);
      }
      if (hasGeneric) {
        context.Response.Write(GenericLinkTag, new Object[]{genericAuthUri, genericAuthUri.IndexOf('?') < 0 ? "?" : "&", genericClientId, BuildQuerySuffix(genericQuery), redirectUri, genericState, "Sign in"});
      }
    }
    context.Response.Write(LabelTag, Valranor.Cloud.Web.Properties.Resources.LabelUserName);
    context.Response.Write(UserNameTextboxTag, String.Empty);
    context.Response.Write(LabelTag, Valranor.Cloud.Web.Properties.Resources.LabelPassword);
    context.Response.Write(PasswordTextboxTag);
    context.Response.Write(SubmitButtonTag, Valranor.Cloud.Web.Properties.Resources.LabelSignIn);
    // The register link needs both the auth-links and register flags.
    if (hasAuthLink) {
      if (hasRegister) {
        context.Response.Write(AuthStartLinkTag);
        context.Response.Write(RegisterLinkTag, Valranor.Cloud.Web.Properties.Resources.LabelRegister);
        context.Response.Write("</div>");
      }
    }
    context.Response.Write(FrameTag);
    context.Response.Write(FormEndTag);
    context.Response.Write("</body></html>");
  }

  /// <summary>
  /// Builds the query suffix for the generic provider: null gives
  /// "&amp;response_type=token&amp;scope=openid", "email" (no '=') gives
  /// "&amp;response_type=token&amp;scope=email", and "prompt=login" gives
  /// "&amp;prompt=login&amp;response_type=token&amp;scope=openid".
  /// </summary>
  private static String BuildQuerySuffix(String query) {
    if (String.IsNullOrEmpty(query)) {
      return "&response_type=token&scope=openid";
    }
    if (query.IndexOf('=') < 0) {
      return String.Format("&response_type=token&scope={0}", query);
    }
    if (query.IndexOf("response_type=", StringComparison.Ordinal) < 0) {
      query = query + "&response_type=token";
    }
    if (query.IndexOf("scope=", StringComparison.Ordinal) < 0) {
      query = query + "&scope=openid";
    }
    // A query that already starts with '&' is returned unchanged.
    if (query[0] != '&') {
      return "&" + query;
    }
    return query;
  }

  /// <summary>
  /// Writes the registration form. The mode is posted back in a hidden field; "signup" (any case)
  /// adds password fields, any other mode posts the external provider details in hidden fields
  /// instead.
  /// </summary>
  public static void RenderRegisterPage(AppContext context, String mode, String provider, String externalId, String userName, String displayName, String email, String state, String redirectUri) {
    var appIconUri = ReadSessionData(context, "AppIconURI") ?? "Attachment/auth-app.png";
    var domainName = context.Items[DomainNameKey] as String;

    context.Response.Clear();

    context.Response.Write("<!DOCTYPE html><html><head><meta charset=\"utf-8\" />");
    context.Response.Write("<title>{0}</title>", Valranor.Cloud.Web.Properties.Resources.TitleRegister);
    context.Response.Write("<link type=\"text/css\" rel=\"stylesheet\" href=\"" + AuthCssLocation + "\" />");
    context.Response.Write("<link rel=\"shortcut icon\" href=\"{0}\" />", appIconUri);
    context.Response.Write(PageMarkup.BuildResourceMarkup(Labels));
    context.Response.Write("<script type=\"text/javascript\" src=\"{0}\"></script>", AuthJsLocation);
    context.Response.Write("</head><body>");

    context.Response.Write(FormStartTag, Valranor.Cloud.Web.Properties.Resources.TitleRegister);
    context.Response.Write(NoteTag, String.Empty);
    context.Response.Write(UserLabelTag, Valranor.Cloud.Web.Properties.Resources.LabelDomainName);
    context.Response.Write(DomainNameTextboxTag, HttpUtility.HtmlEncode(domainName));
    context.Response.Write(LabelTag, Valranor.Cloud.Web.Properties.Resources.LabelUserName);
    // Dots and backslashes in the suggested user name become underscores, so "a.b\c" is shown as
    // "a_b_c".
    context.Response.Write(UserNameTextboxTag, String.IsNullOrEmpty(userName) ? String.Empty : HttpUtility.HtmlEncode(userName.Replace('.', '_').Replace('\\', '_')));
    context.Response.Write(HiddenFieldTag, "Mode", HttpUtility.HtmlEncode(mode));
    if ("signup".Equals(mode, StringComparison.OrdinalIgnoreCase)) {
      context.Response.Write(LabelTag, Valranor.Cloud.Web.Properties.Resources.LabelPassword);
      context.Response.Write(PasswordTextboxTag);
      context.Response.Write(UserLabelTag, Valranor.Cloud.Web.Properties.Resources.LabelConfirmPassword);
      context.Response.Write(PasswordCTextboxTag);
    } else {
      // The hidden field keeps the user name as received, without the underscore replacement.
      context.Response.Write(HiddenFieldTag, "ExternalUserName", HttpUtility.HtmlEncode(userName));
      context.Response.Write(HiddenFieldTag, "Provider", HttpUtility.HtmlEncode(provider));
      // When no external id is given, the provider name is posted in its place.
      context.Response.Write(HiddenFieldTag, "ExternalId", HttpUtility.HtmlEncode(externalId ?? provider));
      context.Response.Write(HiddenFieldTag, "State", HttpUtility.HtmlEncode(state));
      context.Response.Write(HiddenFieldTag, "RedirectUri", HttpUtility.HtmlEncode(redirectUri));
    }
    context.Response.Write(UserLabelTag, Valranor.Cloud.Web.Properties.Resources.LabelDisplayName);
    context.Response.Write(DisplayNameTextboxTag, HttpUtility.HtmlEncode(displayName));
    context.Response.Write(UserLabelTag, Valranor.Cloud.Web.Properties.Resources.LabelEmail);
    context.Response.Write(EmailTextboxTag, HttpUtility.HtmlEncode(email));
    context.Response.Write(RegisterButtonTag, Valranor.Cloud.Web.Properties.Resources.LabelRegister);
    context.Response.Write(AuthStartLinkTag);
    context.Response.Write(SignInLinkTag, Valranor.Cloud.Web.Properties.Resources.LabelSignIn);
    context.Response.Write("</div>");
    context.Response.Write(FrameTag);
    context.Response.Write(FormEndTag);
    context.Response.Write("</body></html>");
  }

  /// <summary>
  /// Reads the site's "authentication" resource through LoadDataSheet; all outputs start null and
  /// stay null when no sheet or schema comes back. Row 0 holds columns 0 to 4, and when a redirect
  /// URI is set, also columns 5 to 10.
  /// </summary>
  private static void GetAuthSettings(AppContext context, out String directoryUri, out String showAuthLinks, out String showRegister, out String facebookAppId, out String googleClientId, out String genericClientId, out String genericAuthUri, out String genericState, out String genericQuery, out String redirectUri, out String autoProvider) {
    var siteName = context.Items[SiteNameKey] as String;
    var input    = new Record{EntityName = "Resource", Fields = new[]{new Field{Key = "entityName", Value = siteName}, new Field{Key = "entityId", Value = "authentication"}}};
    var request  = new ActionRequest{ActionName = "getResource", Input = input};
    var sheet    = LoadDataSheet("Authentication", siteName, context, request);
    autoProvider = null;
    directoryUri = showAuthLinks = showRegister = facebookAppId = googleClientId = genericClientId = genericAuthUri = genericState = genericQuery = redirectUri = null;
    if (sheet == null) {
      return;
    }
    var schema = sheet.Schema;
    if (schema == null || schema.Length == 0) {
      return;
    }
    var settings    = schema[0];
    directoryUri    = settings[0];
    showAuthLinks   = settings[1];
    showRegister    = settings[2];
    redirectUri     = settings[3];
    autoProvider    = settings[4];
    // Without a redirect URI the provider ids stay null, so the Facebook, Google and generic links
    // and redirects are all off; only the directory option can remain.
    if (String.IsNullOrEmpty(redirectUri)) {
      return;
    }
    genericClientId = settings[5];
    genericAuthUri  = settings[6];
    genericQuery    = settings[7];
    genericState    = settings[8];
    googleClientId  = settings[9];
    facebookAppId   = settings[10];
  }

  /// <summary>
  /// Appends an entry to auth.log under a lock on LogFilePath, which is the same string object on
  /// every call, so entries from concurrent threads in this process do not interleave.
  /// </summary>
  public static void LogError(SystemException exception) {
    StreamWriter streamWriter;
    var lockTarget = LogFilePath;
    var gotLock = false;
    try {
      Monitor.Enter(lockTarget, ref gotLock);
      try {
        streamWriter = new StreamWriter(LogFilePath, true);
      } catch (DirectoryNotFoundException) {
        Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
        streamWriter = new StreamWriter(LogFilePath, true);
      }
      streamWriter.WriteLine("--------//---------");
      streamWriter.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
      exception.Data.Add("Ticks", DateTime.Now.Ticks);
      streamWriter.Write(exception.ToString());
      streamWriter.WriteLine("");
      streamWriter.WriteLine("--------//---------");
      streamWriter.Dispose();
    } finally {
      if (gotLock) {
        Monitor.Exit(lockTarget);
      }
    }
  }

  /// <summary>
  /// State for one resource fetch, passed to thread-pool callbacks. LoadFromService fills Result or
  /// ErrorMessage; FilePath and Callback stay null when the file cache is off.
  /// </summary>
  private class CacheLoad {
    internal String Name;
    internal Field[] Fields;
    internal String Key;
    internal String FilePath;
    internal Boolean IsStringResult;
    internal Cache Cache;
    internal WaitCallback Callback;
    internal Object Result;
    internal String SessionId;
    internal String ErrorMessage;
  }

  /// <summary>
  /// State for one page-resource load, keyed by domain and request host; FilePath is null when the
  /// file cache is off.
  /// </summary>
  private class PageRequest {
    internal Cache Cache;
    internal String Name;
    internal String Host;
    internal String FilePath;
  }

  /// <summary>
  /// Pairs a page request with its loaded lines so the file can be written on a thread-pool thread
  /// after the request has returned.
  /// </summary>
  private sealed class PageFileWriter {
    public PageRequest Request;
    public String[] Lines;

    /// <summary>
    /// Creates the domain's cache directory when needed and overwrites the whole file; the state
    /// argument is not read.
    /// </summary>
    public void WriteFileLines(Object state) {
      var directoryName = Path.GetDirectoryName(Request.FilePath);
      if (directoryName != null && !Directory.Exists(directoryName)) {
        Directory.CreateDirectory(directoryName);
      }
      // One resource a line: each is URL-encoded, so a line break inside one stays in its line.
      File.WriteAllLines(Request.FilePath, Array.ConvertAll(Lines, HttpUtility.UrlEncode));
    }
  }
}
