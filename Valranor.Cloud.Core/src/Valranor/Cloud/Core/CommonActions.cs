namespace Valranor.Cloud.Core
{
    /// <summary>
    /// The action and plug-in tables of a domain and the action the director runs itself.
    /// </summary>
    internal static class CommonActions
    {
        public const string SqlStringForAction = "SELECT * FROM Actions";
        public const string SqlStringForPlugIns = "SELECT * FROM PlugIns";

        internal static class Entities
        {
            public const string Actions = "Actions";
            public const string PlugIns = "PlugIns";
        }

        internal static class Names
        {
            public const string UpdateRecord = "UpdateRecord";
        }
    }

    internal static class SqlTemplates
    {
        public const string ActionNameCriteria = " WHERE Name = '{0}'";

        /// <summary>
        /// {0} the action's plug-in key, {1} '&lt;' for the plug-ins that run before it, '&gt;' after.
        /// </summary>
        public const string PlugInNameCriteria = " WHERE ActionId = '{0}' AND EventType = '{1}' ORDER BY Sequence";
    }
}
