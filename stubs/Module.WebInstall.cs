// Stand-in for the obfuscator's string accessors (aq-av) of the install module (Valranor.Cloud.WebInstall).
// The encrypted strings behind them are not in the source, so this holds no table and decodes nothing:
// every call refuses.
using System;

internal static class Module
{
    internal static T aq<T>(uint key) => throw Refuse(nameof(aq), key);

    internal static T ar<T>(uint key) => throw Refuse(nameof(ar), key);

    internal static T at<T>(uint key) => throw Refuse(nameof(at), key);

    internal static T au<T>(uint key) => throw Refuse(nameof(au), key);

    internal static T av<T>(uint key) => throw Refuse(nameof(av), key);

    private static NotSupportedException Refuse(string accessor, uint key)
        => new NotSupportedException("Hidden string Module." + accessor + "(" + key + "u) is not in the source.");
}
