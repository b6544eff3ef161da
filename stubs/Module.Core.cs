// Stand-in for the obfuscator's string accessors (dn-ds) of the core (Valranor.Cloud.Core). The encrypted
// strings behind them are not in the source, so this holds no table and decodes nothing: every call refuses.
using System;

internal static class Module
{
    internal static T dn<T>(uint key) => throw Refuse(nameof(dn), key);

    internal static T dp<T>(uint key) => throw Refuse(nameof(dp), key);

    internal static T dq<T>(uint key) => throw Refuse(nameof(dq), key);

    internal static T dr<T>(uint key) => throw Refuse(nameof(dr), key);

    internal static T ds<T>(uint key) => throw Refuse(nameof(ds), key);

    private static NotSupportedException Refuse(string accessor, uint key)
        => new NotSupportedException("Hidden string Module." + accessor + "(" + key + "u) is not in the source.");
}
