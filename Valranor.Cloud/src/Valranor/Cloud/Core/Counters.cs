/*
 * Declares a process-wide static map from string keys to integer counts.
 */
using System.Collections.Generic;

namespace Valranor.Cloud.Core
{
	internal class Counters
	{
		internal static Dictionary<string, int> ValueCounts;
	}
}
