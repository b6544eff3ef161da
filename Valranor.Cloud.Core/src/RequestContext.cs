using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.Caching;

internal class RequestContext
{
    /// <summary>
    /// Separator placed between token parts before encryption.
    /// </summary>
    private const string Manual = "\\ni.";

    [ThreadStatic] private static RequestContext _instance;

    private static readonly ObjectCache CachedContexts;

    private static readonly CacheItemPolicy CachedPolicy;

    private readonly string _handle;

    private readonly string _cacheName;

    private readonly NamedCache _key;

    private readonly string _folderPath;

    private readonly IList<string> _names;

    private readonly IList<string> _scopes;

    private readonly IDictionary<string, object> _variables;

    static RequestContext()
    {
        CachedContexts = MemoryCache.Default;
        var policy = new CacheItemPolicy();
        policy.SlidingExpiration = new TimeSpan(0, 30, 0);
        CachedPolicy = policy;
    }

    /// <summary>
    /// args[0] holds the creation ticks and is not stored; entries from index 3 onward are allowed
    /// callers.
    /// </summary>
    private RequestContext(string raw, params string[] args)
    {
        _handle = raw;
        _cacheName = args[1];
        _folderPath = args[2];
        _names = new List<string>();
        for (var i = 3; i < args.Length; i++)
        {
            _names.Add(args[i]);
        }

        _key = NamedCache.GetOrCreate(_cacheName);

        // ExposableKeys lists callers, separated by commas, that are allowed in every context.
        var configurationKeys = ConfigurationManager.AppSettings["ExposableKeys"];
        _scopes = !string.IsNullOrEmpty(configurationKeys) //
            ? new List<string>(configurationKeys.Split(','))
            : new List<string>();

        _variables = new ConcurrentDictionary<string, object>();
    }

    public string Name => _handle;

    public string CacheName => _cacheName;

    public NamedCache Cache => _key;

    public string FolderPath => _folderPath;

    public bool IsEnabled => Convert.ToBoolean(GetValue("IsManual"));

    public string SettingValue => GetValue("ManualDate") as string;

    public object this[string name]
    {
        get { return _variables[name]; }
        set { _variables[name] = value; }
    }

    public static RequestContext Current => _instance;

    /// <summary>
    /// A missing value is loaded once from the record store and cached, null included.
    /// </summary>
    private object GetValue(string name)
    {
        object value;
        if (_variables.TryGetValue(name, out value))
        {
            return value;
        }

        value = RecordStore.LookupScalar(_folderPath, name);
        _variables[name] = value;
        return value;
    }

    public bool Contains(string name)
    {
        return _variables.ContainsKey(name);
    }

    public void AddValue(string name, object value)
    {
        _variables.Add(name, value);
    }

    public void RemoveValue(string name)
    {
        _variables.Remove(name);
    }

    public static string Create(string cacheName, string folderPath, string caller, params string[] callers)
    {
        // An empty or blank first extra caller means only the primary caller is allowed.
        var count = callers.Length < 1 || string.IsNullOrEmpty(callers[0]) ? 4 : callers.Length + 4;
        var parts = new string[count];
        // The ticks make each token unique, so a cache hit here is unlikely.
        parts[0] = Convert.ToString(DateTime.UtcNow.Ticks);
        parts[1] = cacheName;
        parts[2] = folderPath;
        parts[3] = caller;
        for (var i = 4; i < count; i++)
        {
            parts[i] = callers[i - 4];
        }

        var key = LicenseStore.Encrypt(string.Join(Manual, parts));
        if (CachedContexts.Contains(key))
        {
            _instance = CachedContexts.Get(key) as RequestContext;
        }
        else
        {
            _instance = new RequestContext(key, parts);
            CachedContexts.Add(key, _instance, CachedPolicy);
        }

        return key;
    }

    public static void Enter(string key, string caller)
    {
        // A context that expired from the cache after 30 idle minutes is rebuilt from the token
        // itself; a wildcard caller entry admits anyone.
        _instance = CachedContexts.Contains(key) ? CachedContexts.Get(key) as RequestContext : Restore(key);
        if (!_instance._names.Contains("*") && !_instance._names.Contains(caller) && !_instance._scopes.Contains(caller))
        {
            throw new ArgumentException(string.Format("Caller '{0}' is not allowed in this context", caller));
        }
    }

    private static RequestContext Restore(string key)
    {
        // A length that is not a multiple of 4 is rejected before decryption.
        if (key.Length % 4 > 0)
        {
            throw new ArgumentException("Invalid context key");
        }

        var raw = LicenseStore.Decrypt(key);
        var parts = raw.Split(new[] {Manual}, StringSplitOptions.None);
        if (parts.Length < 3)
        {
            throw new ArgumentException("Invalid context content");
        }

        var context = new RequestContext(key, parts);
        CachedContexts.Add(key, context, CachedPolicy);
        return context;
    }

    public static void Evict(string key)
    {
        if (CachedContexts.Contains(key))
        {
            CachedContexts.Remove(key);
        }
    }
}
