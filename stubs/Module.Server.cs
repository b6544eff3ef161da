// Stand-in for the obfuscator's string accessors (cd-ch) of the host exe (StringResources). The encrypted
// strings behind them are not in the source, so this holds no table and decodes nothing: every call refuses.
using System;

internal static class Module
{
    internal static T cd<T>(uint key) => throw Refuse(nameof(cd), key);

    internal static T ce<T>(uint key) => throw Refuse(nameof(ce), key);

    internal static T cf<T>(uint key) => throw Refuse(nameof(cf), key);

    internal static T cg<T>(uint key) => throw Refuse(nameof(cg), key);

    internal static T ch<T>(uint key) => throw Refuse(nameof(ch), key);

    private static NotSupportedException Refuse(string accessor, uint key)
        => new NotSupportedException("Hidden string Module." + accessor + "(" + key + "u) is not in the source.");
}
