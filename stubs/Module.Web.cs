// Stand-in for the obfuscator's string accessors (bh-bl) of the web module (Form.ashx.cs, View.cs). The
// encrypted strings behind them are not in the source, so this holds no table and decodes nothing: every
// call refuses. It sits in Valranor.Cloud.AppBase, which Form and View import, so that File.cs's alias of
// Module to Valranor.Cloud.Powers.Module still wins there.
using System;

namespace Valranor.Cloud.AppBase
{
    internal static class Module
    {
        internal static T bh<T>(uint key) => throw Refuse(nameof(bh), key);

        internal static T bi<T>(uint key) => throw Refuse(nameof(bi), key);

        internal static T bj<T>(uint key) => throw Refuse(nameof(bj), key);

        internal static T bk<T>(uint key) => throw Refuse(nameof(bk), key);

        internal static T bl<T>(uint key) => throw Refuse(nameof(bl), key);

        private static NotSupportedException Refuse(string accessor, uint key)
            => new NotSupportedException("Hidden string Module." + accessor + "(" + key + "u) is not in the source.");
    }
}
