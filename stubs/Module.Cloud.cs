// Stand-in for the obfuscator's string accessors (ax-bb) of the installer library (Valranor.Cloud). The
// encrypted strings behind them are not in the source, so this holds no table and decodes nothing: every
// call refuses.
using System;

internal static class Module
{
    internal static T ax<T>(uint key) => throw Refuse(nameof(ax), key);

    internal static T ay<T>(uint key) => throw Refuse(nameof(ay), key);

    internal static T az<T>(uint key) => throw Refuse(nameof(az), key);

    internal static T ba<T>(uint key) => throw Refuse(nameof(ba), key);

    internal static T bb<T>(uint key) => throw Refuse(nameof(bb), key);

    private static NotSupportedException Refuse(string accessor, uint key)
        => new NotSupportedException("Hidden string Module." + accessor + "(" + key + "u) is not in the source.");
}
