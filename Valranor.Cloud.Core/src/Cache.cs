/// <summary>
/// Prefixes of the cached action and plug-in records; CommandScripts evicts entries under the same
/// prefixes when actions change.
/// </summary>
internal static class Cache
{
    public const string ActionKeyPrefix = "ActionFromDirector";
    public const string PlugInKeyPrefix = "StatementTag";
}
