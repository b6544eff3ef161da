using System;
using System.Collections.Generic;

/// <summary>
/// Per-thread item bag; Items stays null until Initialize runs on that thread and again after
/// Release.
/// </summary>
internal static class ThreadScope
{
    [ThreadStatic] private static IDictionary<string, object> _instance;

    public static IDictionary<string, object> Items => _instance;

    public static void Initialize()
    {
        _instance = new Dictionary<string, object>();
    }

    public static void Release()
    {
        _instance = null;
    }
}
