namespace Valranor.Cloud.Core.Actors.DataActors {
    internal partial class RetrieveSiteMap {
        /// <summary>
        /// The site's start page: its navigation groups and links, in the sheet the web module's
        /// Site page shows.
        /// </summary>
        public object Perform(Toolkit.Data.Record data) {
            return LoadMainSite();
        }

        private const string _errParamRecord = "The cookie is required.";

        private const string _querySiteMap = "SELECT NavGroupId, Name FROM NavGroup WHERE IsSiteMap = 1 ORDER BY Sequence";

        private const string _queryNavGroupsPre = "SELECT n.Title, n.Url FROM Navigation AS n ";
        private const string _queryNavGroupsMid = "INNER JOIN SiteNavigation AS sn ON sn.NavigationId = n.NavigationId ";
        private const string _queryNavGroupsMid2 = "AND sn.SiteName = '{0}' ";
        private const string _queryNavGroupsMid3 = "AND sn.IsVisible = 1 ";
        private const string _queryNavGroupsAsst2 = "WHERE n.NavGroupId = '{0}' ";
        private const string _queryNavGroupsMore = "WHERE n.NavGroupId IS NULL ";
        private const string _queryNavGroupsPre2 = "ORDER BY n.Sequence";
        private const string _queryNavGroupsPre2Head = "AND n.IsEnabled = 1 ";

        private const string _queryNavGroupsGroupShow = "SELECT NavGroupId, Name, IsExpanded FROM NavGroup ";
        private const string _queryNavGroupsWhere = "WHERE IsSiteMap = 0 ";
        private const string _queryNavGroupsGroupHide = "ORDER BY Sequence";
        private const string _queryHasNavPrefix = "SELECT Title, Url FROM Navigation ";
        private const string _queryHasNavSuffix = "WHERE NavGroupId = '{0}' ";
        private const string _queryHasNavSuffix2 = "ORDER BY Sequence";
    }
}
