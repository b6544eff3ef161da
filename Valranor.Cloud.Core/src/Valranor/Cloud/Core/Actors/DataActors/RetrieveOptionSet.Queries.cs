namespace Valranor.Cloud.Core.Actors.DataActors {
    internal partial class RetrieveOptionSet {
        private const string _errParamRecord = "The option set id is required.";

        private const string _queryOptionSetValuesPrefix = "SELECT Label AS text, Value AS value FROM OptionSetValue ";

        /// <summary>
        /// {0} the option set id, {1} its ORDER BY clause.
        /// </summary>
        private const string _queryOptionSetValuesSuffix = "WHERE OptionSetId = '{0}'{1}";

        /// <summary>
        /// The scripts row holding the site language's column prefix.
        /// </summary>
        private const string _siteLangKey = "SiteLanguage";
    }
}
