using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Caching;

/// <summary>
/// Per-name state: the indexer and TryGet/Remove use a local dictionary, while AddItem and GetItem
/// use the process-wide MemoryCache, so items in one store cannot be seen through the other.
/// </summary>
internal class NamedCache
{
    private readonly IDictionary<string, object> _variables;
    private readonly ObjectCache cache = MemoryCache.Default;

    private NamedCache(string raw)
    {
        _raw = raw;
        _target = DomainKeyManager.ReadProtectedSetting(raw);
        _methodName = DomainKeyManager.GetDomainDirectory(raw);
        _variables = new ConcurrentDictionary<string, object>();
    }

    public string Name => _raw;

    public string FolderPath => _target;

    public string KeyPrefix => _methodName;

    public static NamedCache Current => RequestContext.Current.Cache;

    public object this[string name]
    {
        get { return _variables[name]; }
        set { _variables[name] = value; }
    }

    public void AddItem(string key, object value, string priority)
    {
        cache.Add(key, value, DomainKeyManager.CreateFileCachePolicy(priority), null);
    }

    public object GetItem(string key)
    {
        return cache[key];
    }

    public void RemoveItem(string key)
    {
        _variables.Remove(key);
    }

    public bool TryGetItem(string key, out object value)
    {
        return _variables.TryGetValue(key, out value);
    }

    /// <summary>
    /// The registry is a plain Dictionary guarded by a lock, and two callers with the same name share
    /// one instance.
    /// </summary>
    public static NamedCache GetOrCreate(string raw)
    {
        NamedCache key;
        lock (CachedKeys)
        {
            if (CachedKeys.TryGetValue(raw, out key))
            {
                return key;
            }

            key = new NamedCache(raw);
            CachedKeys.Add(raw, key);
            return key;
        }
    }

    private static readonly IDictionary<string, NamedCache> CachedKeys = new Dictionary<string, NamedCache>();

    public readonly object LockToken = new object();

    private readonly string _methodName;

    private readonly string _raw;

    private readonly string _target;
}
