/*
 * Builds the navigation menu as a DataSheet. The schema holds group titles, expanded flags and a
 * fixed navigation descriptor, and the data holds one flat link array per group. Validate only
 * requires a "cookie" field. LoadMainSite runs one link query per site descriptor, then a "more"
 * query, then AppendNavGroups for further groups. Titles, flags and link arrays are added
 * together, so index i in each refers to the same group.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Valranor.Cloud.Core.Actors.DataActors {
    internal partial class RetrieveSiteMap : IRecordProcessor, IRecordValidator {
        public Toolkit.Data.Record Validate(Toolkit.Data.Record data) {
            if (data.Fields == null || data.GetFieldValue("cookie") == null)
                throw new ArgumentException(_errParamRecord);

            return data;
        }

        private static Toolkit.Data.DataSheet LoadMainSite() {
            StringBuilder sqlBuilder = new StringBuilder(_querySiteMap);
            string[][] allSiteDescriptor = DataAccess.QueryStringRows(sqlBuilder, "DataRows");
            List<string> navGroupTitles = new List<string>();
            List<string> navGroupExpanded = new List<string>();
            List<string[]> dataLinks = new List<string[]>();
            // The fixed 18-slot descriptor becomes the third schema row. Slot 3 is filled with
            // "nav_more" later, whether or not that group has links.
            List<string> navigationGroups = new List<string>() {
                "nav_common", bool.FalseString, "9999",
                null, null, null, null, null, null, null, null, null, null, null, null,
                bool.TrueString, bool.TrueString, bool.TrueString,
            };

            string currentSite = RequestContext.Current.FolderPath;
            // With no folder path, the method returns empty titles, flags and links, and the
            // descriptor's slot 3 is still null.
            if (string.IsNullOrEmpty(currentSite)) {
                Toolkit.Data.DataSheet dataSheet = new Toolkit.Data.DataSheet();
                dataSheet.Schema = new string[][] { navGroupTitles.ToArray(), navGroupExpanded.ToArray(), navigationGroups.ToArray() };
                dataSheet.Data = dataLinks.ToArray();
                return dataSheet;
            }

            StringBuilder preSql = new StringBuilder(_queryNavGroupsPre);
            StringBuilder preSql2 = new StringBuilder(_queryNavGroupsPre2);
            // When the context is not enabled, a filter on the escaped current site is added to
            // preSql and a head is put at the front of preSql2. This shapes every link query
            // below.
            if (!RequestContext.Current.IsEnabled) {
                preSql.Append(_queryNavGroupsMid);
                preSql.AppendFormat(_queryNavGroupsMid2, EscapeSql(currentSite));
                preSql.Append(_queryNavGroupsMid3);
                preSql2.Insert(0, _queryNavGroupsPre2Head);
            }

            // Each descriptor's first value is placed in the query as is, and its second is the
            // title. A group is listed only when it has links. Only "nav_common" is marked "true";
            // the others get "false" in lowercase, unlike the "False" from bool.FalseString used
            // for the more group.
            foreach (string[] navGroup in allSiteDescriptor) {
                sqlBuilder.Clear();
                sqlBuilder.Append(preSql);
                sqlBuilder.AppendFormat(_queryNavGroupsAsst2, navGroup[0]);
                sqlBuilder.Append(preSql2);

                string[][] navList = DataAccess.QueryStringRows(sqlBuilder, "DataRows");
                if (navList.Length > 0) {
                    navGroupTitles.Add(navGroup[1]);
                    navGroupExpanded.Add(navGroup[1].Equals("nav_common") ? "true" : "false");
                    AppendDataLink(dataLinks, navList, "");
                }
            }

            navigationGroups[3] = "nav_more";

            sqlBuilder.Clear();
            sqlBuilder.Append(preSql);
            sqlBuilder.Append(_queryNavGroupsMore);
            sqlBuilder.Append(preSql2);

            string[][] moreNavList = DataAccess.QueryStringRows(sqlBuilder, "DataRows");
            if (moreNavList.Length > 0) {
                navGroupTitles.Add("nav_more");
                navGroupExpanded.Add(bool.FalseString);
                AppendDataLink(dataLinks, moreNavList, "");
            }

            // AppendNavGroups clears and reuses sqlBuilder, so preSql and preSql2 are not applied
            // to its queries.
            AppendNavGroups(sqlBuilder, _queryNavGroupsWhere, dataLinks, navGroupTitles, navGroupExpanded);

            Toolkit.Data.DataSheet resultSheet = new Toolkit.Data.DataSheet();
            resultSheet.Schema = new string[][] { navGroupTitles.ToArray(), navGroupExpanded.ToArray(), navigationGroups.ToArray() };
            resultSheet.Data = dataLinks.ToArray();
            return resultSheet;
        }

        /// <summary>
        /// Queries the group list with whereClause placed between the show and hide fragments. Each
        /// row gives id, title and expanded flag. Unlike LoadMainSite, a group is added even when
        /// its link query returns nothing, and it then gets an empty link array.
        /// </summary>
        private static void AppendNavGroups(StringBuilder sql, string whereClause, 
            ICollection<string[]> dataList, ICollection<string> navGroupTitles, ICollection<string> navGroupExpanded) {

            sql.Clear();
            sql.Append(_queryNavGroupsGroupShow);
            sql.Append(whereClause);
            sql.Append(_queryNavGroupsGroupHide);
            string[][] groupList = DataAccess.QueryStringRows(sql, "DataRows");

            foreach (string[] navGroup in groupList) {
                navGroupTitles.Add(navGroup[1]);
                navGroupExpanded.Add(navGroup[2]);
                sql.Clear();
                sql.Append(_queryHasNavPrefix);
                sql.AppendFormat(_queryHasNavSuffix, navGroup[0]);
                sql.Append(_queryHasNavSuffix2);
                string[][] navList = DataAccess.QueryStringRows(sql, "DataRows");
                AppendDataLink(dataList, navList, "");
            }
        }

        /// <summary>
        /// Flattens rows into alternating name and link values. For example, [a,x] and [b,y] with
        /// prefix "p" give [a, px, b, py]. An empty navList still adds an empty array.
        /// </summary>
        private static void AppendDataLink(ICollection<string[]> dataList, ICollection<string[]> navList, string linkPrefix = "") {
            // Append the navagation items which are under a certain navigation group
            string[] navItems = new string[navList.Count * 2];
            int index = 0;
            foreach (string[] item in navList) {
                navItems[index] = item[0];
                navItems[index + 1] = linkPrefix + item[1];
                index += 2;
            }

            dataList.Add(navItems);
        }

        /// <summary>
        /// Doubles single quotes for use inside a SQL string literal. Null passes through as null.
        /// </summary>
        private static string EscapeSql(string value) {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
