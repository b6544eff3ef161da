/*
 * Validates and runs aggregate-statistics requests over an entity. Validate checks the Columns,
 * time_interval and time_interval_length fields. Perform has BuildSelectCountCommand build one
 * SELECT of aggregate and percentile expressions, optionally grouped by a column or a time bucket,
 * then reads string rows into a DataSheet whose single schema row holds the column labels.
 * Grouping goes through ProcessGroupColumn and GetTimeGroupColumn, which may change the date
 * format used to read rows back. Percentile expressions carry a $FILTER$ placeholder that is
 * filled once the WHERE text is known, and a parsed timezone_diff is stored negated in
 * ThreadScope.Items.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Query;

namespace Valranor.Cloud.Core.Actors.DataActors
{
    /// <summary>
    /// Perform's int.Parse of time_interval_length has only the checks in Validate to guard its
    /// input.
    /// </summary>
    class RetrieveStats : IRecordProcessor, IRecordValidator
    {
        public Record Validate(Record data)
        {
            SqlQueryBuilder.UpsertKeyField(data);

            string statColumns = data.GetFieldValue("Columns") as string;

            if (!string.IsNullOrEmpty(statColumns))
            {
                // Spaces are removed and the text is uppercased only for this check; the field
                // itself is unchanged, so Perform re-reads the original text.
                var columns = statColumns.Replace(" ", "").ToUpperInvariant().Split(',');

                foreach (var column in columns)
                {

                    // Each entry must start with one of these four-character prefixes, or PCT with
                    // optional digits and an underscore; e.g. "avg_avg_price" passes as
                    // "AVG_AVG_PRICE". An empty entry, such as one left by a trailing comma,
                    // matches none of them and throws.
                    if (!column.StartsWith("AVG_", StringComparison.Ordinal) &&
                        !column.StartsWith("GET_", StringComparison.Ordinal) &&
                        !column.StartsWith("CNT_", StringComparison.Ordinal) &&
                        !column.StartsWith("MAX_", StringComparison.Ordinal) &&
                        !column.StartsWith("MIN_", StringComparison.Ordinal) &&
                        !column.StartsWith("SUM_", StringComparison.Ordinal) &&
                        !column.StartsWith("VAR_", StringComparison.Ordinal) &&
                        !Regex.IsMatch(column,@"^PCT\d*_"))
                    {
                        throw new ArgumentException("Invalid column: " + column + ", permitted format: COLUMN_NAME:COLUMN_LABEL");
                    }
                }

            }

            string timeInterval = data.GetFieldValue("time_interval") as string;

            // With no time_interval, time_interval_length is never checked, even if it is present.
            if (string.IsNullOrEmpty(timeInterval))
                return data;

            //Uppercase
            timeInterval = timeInterval.ToUpperInvariant();

            // Only these five names pass, compared after uppercasing, so "day" is accepted.
            if (!timeInterval.Equals("DAY", StringComparison.Ordinal) &&
                !timeInterval.Equals("WEEK", StringComparison.Ordinal) &&
                !timeInterval.Equals("MONTH", StringComparison.Ordinal) &&
                !timeInterval.Equals("YEAR", StringComparison.Ordinal) &&
                !timeInterval.Equals("MINUTE", StringComparison.Ordinal))
            {
                throw new ArgumentException("Unsupported interval detected in time_interval, permitted format: DAY, WEEK, MONTH, YEAR, MINUTE");
            }

            string intervalLength = data.GetFieldValue("time_interval_length") as string;

            if (string.IsNullOrEmpty(intervalLength))
                return data;

            intervalLength = intervalLength.Replace(" ", "").ToUpperInvariant();

            // The last character is the unit; e.g. "30 m" becomes "30M", passes, and its number
            // part "30" is checked below.
            if (!intervalLength.EndsWith("H", StringComparison.Ordinal) &&
                !intervalLength.EndsWith("M", StringComparison.Ordinal) &&
                !intervalLength.EndsWith("S", StringComparison.Ordinal))
            {
                throw new ArgumentException("Unsupported unit detected in time_interval_length, permitted units: H, M, S");
            }

            intervalLength = intervalLength.Substring(0, intervalLength.Length - 1);

            int length;
            // Zero, negatives, non-numeric text and numbers that overflow int are rejected, e.g.
            // "0H" or "XM".
            if (!int.TryParse(intervalLength, out length) || length <= 0)
            {
                throw new ArgumentException("Invalid length detected in time_interval_length, permitted format: 30M");
            }

            return data;

        }

        public object Perform(Record data)
        {
            string[] statColumns;
            string groupColumnName;
            // Default format for reading dates in result rows; BuildSelectCountCommand replaces it
            // with "yyyy" for YEAR and "M/d/yyyy H:mm" for MINUTE with a length.
            string dateTimeFormat = "M/d/yyyy";
            StringBuilder sql = BuildSelectCountCommand(data, out statColumns, out groupColumnName, ref dateTimeFormat);

            var result = DataAccess.QueryStringRows(sql, dateTimeFormat);

            string statLabels = data.GetFieldValue("Columns") as string;

            if (!string.IsNullOrWhiteSpace(statLabels))
            {
                //Extract the label
                var labels = statLabels.Split(',');

                // Labels are the raw comma-separated Columns entries, not trimmed, so a label can
                // keep spaces that were removed from the SQL alias; without Columns the default
                // count alias stays as the label.
                for (int i = 0; i < statColumns.Length && i < labels.Length; i++)
                {
                    statColumns[i] = labels[i];
                }
            }

            string[] newSchema;

            //With group name
            if (!string.IsNullOrEmpty(groupColumnName))
            {
                // The group column takes slot 0 because its select expression is inserted right
                // after SELECT, ahead of every stat column.
                newSchema = new string[statColumns.Length + 1];

                newSchema[0] = groupColumnName;

                //Append the column name
                for (int i = 0; i < statColumns.Length; i++)
                {
                    newSchema[i + 1] = statColumns[i];
                }

            }
            else
            {
                newSchema = statColumns;
            }


            DataSheet ds = new DataSheet();
            // One schema row; Data holds the rows in the same column order.
            ds.Schema = new string[][] { newSchema };
            ds.Data = result;


            return ds;

        }

        /// <summary>
        /// Returns the full SQL text. statColumns receives the spaceless aliases in select order,
        /// groupColumnName gets the GroupBy value or null, and ProcessGroupColumn may overwrite
        /// dateTimeFormat.
        /// </summary>
        private static StringBuilder BuildSelectCountCommand(Record data, out string[] statColumns, out string groupColumnName, ref string dateTimeFormat)
        {
            var input = new QueryBuilderState();
            input.FromClause = data.EntityName;
            input.SelectClause = data.GetFieldValue("entityName") as string;
            input.Filter = data.GetFieldValue("Filter") as Filter;

            data = RecordQueries.AttachJoins(input, data);

            // Names listed in the entityName field; no stat column or group column may use one of
            // them.
            var groupColumns = RecordQueries.GetDistinctNames(input.SelectClause, ",");

            // With no Columns, a single count over the entity's id column is produced.
            string statColumnText = data.GetFieldValue("Columns") as string ?? "CNT_COUNT_" + data.EntityName + "_id";

            //Split by comma
            statColumns = statColumnText.Replace(" ", "").Split(',');

            StringBuilder sql = new StringBuilder("SELECT ");

            // Maps each alias to its SQL expression so ORDER BY can repeat the expression and
            // percentile entries can have their filter filled in later. A duplicate alias makes
            // Add throw.
            var columnNames = new Dictionary<string, string>();
            var percentileColumns = new List<string>();

            bool hasPercentile = false;
            foreach (var statColumn in statColumns)
            {
                // The alias goes into the SQL as written, so anything beyond letters, digits and
                // underscores is refused.
                if (!Regex.IsMatch(statColumn, @"^\w+$"))
                {
                    throw new ArgumentException("Invalid column: " + statColumn);
                }

                double percentile;

                //Extract the stat and column name
                var columnName = GetStatColumn(statColumn, out string stat, out percentile);

                // A stat over one of the entityName field's names throws AccessViolationException,
                // not ArgumentException.
                if (groupColumns.Contains(columnName))
                {
                    throw new System.AccessViolationException("Invalid stat name detected: " + columnName + ".");
                }

                string column;

                // E.g. "AVG_AVG_price" on entity orders gives "AVG(orders.price) AS
                // AVG_AVG_price". A PCT stat instead fills the cached percentile template and
                // leaves $FILTER$ for later.
                if (percentile < 0)
                    column = string.Format("{0}({1}.{2})", stat, data.EntityName, columnName);
                else
                {
                    hasPercentile = true;
                    string percentileTemplate = CommandScripts.LookupCachedValue("stats_percentile_column");
                    column = string.Format(percentileTemplate, data.EntityName, columnName, percentile, "$FILTER$");
                    percentileColumns.Add(statColumn);
                }

                sql.AppendFormat("{0} AS {1}, ", column, statColumn);

                //Preserve the original stat column for order by clause
                columnNames.Add(statColumn, column);

            }

            //Remove last ', '
            sql.Remove(sql.Length - 2, 2);

            //Deal with group by
            string groupColumn = data.GetFieldValue("GroupBy") as string;
            groupColumnName = null;

            //Group by none doesn't take group column
            if (string.IsNullOrEmpty(groupColumn) || groupColumn.Equals("NONE", StringComparison.Ordinal))
            {
                string filter = AppendFromWhere(sql, data, input);

                // Without grouping, percentile subqueries reuse the WHERE text with the entity
                // name replaced by the cached alias; with no filter the placeholder becomes empty.
                if (hasPercentile)
                {
                    if (!string.IsNullOrWhiteSpace(filter))
                    {
                        string alias = CommandScripts.LookupCachedValue("stats_percentile_alias");
                        filter = " AND " + filter.Replace(data.EntityName, alias);
                    }

                    // Replaces every $FILTER$ in the statement, one per percentile column.
                    sql.Replace("$FILTER$", filter);

                    string distinctSelect = CommandScripts.LookupCachedValue("stats_percentile_select");
                    sql.AppendFormat(distinctSelect, 0, 1);
                }

                sql.Append(";");

                return sql;
            }

            if (!Regex.IsMatch(groupColumn, @"^\w+$"))
            {
                throw new ArgumentException("Invalid group column: " + groupColumn);
            }

            bool hasMacro = false;
            string groupSpecialDisplay = null;
            groupColumnName = groupColumn;

            string timezoneText = Convert.ToString(data.GetFieldValue("timezone_diff"));
            int timezoneDiff = 0;

            // Non-numeric text leaves timezoneDiff at 0 and ThreadScope untouched.
            if (!string.IsNullOrEmpty(timezoneText) && int.TryParse(timezoneText, out timezoneDiff))
            {
                ThreadScope.Items["timezone_diff"] = Convert.ToString(timezoneDiff * -1);
            }

            // E.g. "DATETRUNCcreated": if the expander returns any macros, the macro text for the
            // full name becomes the special display and the first nine characters are cut off,
            // leaving "created".
            if (groupColumn.StartsWith("DATETRUNC", StringComparison.OrdinalIgnoreCase))
            {
                IDictionary<string, string> macros;
                MacroExpander.ExpandTemplate(data.EntityName, groupColumn, out macros);
                hasMacro = macros.Count > 0;

                if (hasMacro)
                {
                    groupSpecialDisplay = macros[groupColumn];
                    groupColumn = groupColumn.Substring(9);
                }
            }

            // Checked after any prefix is stripped, so the bare column name is tested.
            if (groupColumns.Contains(groupColumn))
            {
                throw new System.AccessViolationException("Invalid group column detected: " + groupColumn + ".");
            }

            bool hasInterval;
            // timezoneDiff is negated again here, so GetTimeGroupColumn gets the same sign that
            // was stored in ThreadScope.
            string groupExpression = ProcessGroupColumn(data, groupColumn, timezoneDiff * -1, ref groupSpecialDisplay, ref dateTimeFormat, out hasInterval);

            // The macro display is selected only when both a time_interval and a macro exist;
            // GROUP BY always uses groupExpression.
            string groupColumnSelect = hasInterval && hasMacro ? groupSpecialDisplay : groupExpression;

            //Group column select right after "SELECT "
            sql.Insert(7, groupColumnSelect + " AS " + groupColumnName + ", ");

            string filter2 = AppendFromWhere(sql, data, input);

            if (hasPercentile)
            {
                string alias = CommandScripts.LookupCachedValue("stats_percentile_alias");

                if (!string.IsNullOrWhiteSpace(filter2))
                {
                    filter2 = " AND " + filter2.Replace(data.EntityName, alias);
                }

                //Add group filter
                filter2 = filter2 + string.Format(" AND {0}.{1} = {2}", alias, groupColumn, groupExpression);

                sql.Replace("$FILTER$", filter2);

                //Each percentile column must add the group as criteria
                foreach (var percentileColumn in percentileColumns)
                {
                    // columnNames still holds the unfilled templates, so they are filled too;
                    // ORDER BY on a percentile alias then matches the SELECT.
                    columnNames[percentileColumn] = columnNames[percentileColumn].Replace("$FILTER$", filter2);
                }
            }

            //With group_by
            sql.Append(" GROUP BY ");
            sql.Append(groupExpression);
            sql.Append(" ORDER BY ");

            string orderBy = data.GetFieldValue("order_by") as string;

            // Without order_by, rows are sorted by the group select expression.
            if (string.IsNullOrEmpty(orderBy))
            {
                sql.Append(groupColumnSelect);
                sql.Append(";");
                return sql;
            }

            int spaceIndex = orderBy.IndexOf(' ');
            string direction = string.Empty;

            // E.g. "total desc" splits into "total" and " DESC", and any other suffix gives "
            // ASC". A leading space (index 0) or no space leaves the whole text as the name, with
            // no direction.
            if (spaceIndex > 0)
            {
                string sortOrder = orderBy.Substring(spaceIndex + 1);
                direction = " " + (sortOrder.Equals("DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC");
                orderBy = orderBy.Substring(0, spaceIndex);
            }

            // A name matching the group column sorts by the bare column, a stat alias sorts by its
            // expression, and any other name falls back to the group select expression, so the
            // order_by text itself is not written into the SQL.
            if (orderBy.Equals(groupColumn, StringComparison.OrdinalIgnoreCase))
            {
                sql.Append(groupColumn);
            }
            else if (columnNames.ContainsKey(orderBy))
            {
                sql.Append(columnNames[orderBy]);
            }
            else
            {
                sql.Append(groupColumnSelect);
            }

            sql.Append(direction);
            sql.Append(";");

            return sql;

        }

        /// <summary>
        /// Splits an alias made of a four-character prefix, a stat name and a column; e.g.
        /// "AVG_AVG_price" gives stat "AVG" and column "price", with percentile left at -1. An
        /// alias with no underscore after position 4 makes IndexOf return -1 and Substring throw.
        /// </summary>
        private static string GetStatColumn(string column, out string stat, out double percentile)
        {
            percentile = -1;
            var pos = column.IndexOf('_', 4);

            stat = column.Substring(4, pos - 4).ToUpperInvariant();

            column = column.Substring(pos + 1);

            // COUNT uses the cached stats_count name when one exists.
            if (stat.Equals("COUNT", StringComparison.Ordinal))
            {
                stat = CommandScripts.LookupCachedValue("stats_count") ?? "COUNT";
            }
            else if (stat.StartsWith("PCT", StringComparison.Ordinal))
            {

                // E.g. stat "PCT90" yields 0.9. With no digits TryParse fails and sets percentile
                // to 0, which still takes the percentile path.
                if (double.TryParse(stat.Substring("PCT".Length), out percentile))
                    //DB methods expects percent values in fractional format
                    percentile = percentile / 100d;

                stat = "PERCENTILE";
            }

            return column;

        }

        /// <summary>
        /// Appends FROM and, when a filter is set, WHERE. Returns the WHERE text so percentile
        /// subqueries can reuse it, or an empty string when there is no filter.
        /// </summary>
        private static string AppendFromWhere(StringBuilder sql, Record data, QueryBuilderState input)
        {
            sql.Append(" FROM ");
            sql.Append(SqlQueryBuilder.BuildRecordQuery(data));

            //Apply filter
            if (input.Filter != null)
            {
                var wherePart = SqlQueryBuilder.BuildFilterClause(SqlQueryBuilder.QuoteIdentifierWithDot(input.FromClause), input.Filter, new Dictionary<string, string>());

                if (wherePart == null)
                {
                    throw new ArgumentException("Missing filter detected.");
                }

                sql.Append(" WHERE ");
                sql.Append(wherePart);

                return wherePart.ToString();
            }

            return string.Empty;

        }

        //Return SQL expression to represent the group by columns
        private static string ProcessGroupColumn(Record data, string groupColumn, int timezoneDiff, ref string groupSpecialDisplay, ref string dateTimeFormat, out bool hasInterval)
        {
            // Returns the GROUP BY expression and may set groupSpecialDisplay and dateTimeFormat;
            // hasInterval is true only when time_interval is set and the TIMEZONEDIFF branch is
            // not taken.
            hasInterval = false;

            //Skip DATETRUNC
            var valueStart = "DATETRUNC".Length;

            // For a TIMEZONEDIFF display, the text from position 9 up to the next double quote
            // becomes the seconds offset in DATEADD.
            if (!string.IsNullOrEmpty(groupSpecialDisplay) && groupSpecialDisplay.StartsWith("TIMEZONEDIFF", StringComparison.OrdinalIgnoreCase))
            {
                var valueEnd = groupSpecialDisplay.IndexOf('"', valueStart);
                var special = groupSpecialDisplay.Substring(valueStart, valueEnd - valueStart);

                return string.Format(@"DATEADD(second, {2}, {0}.{1})", data.EntityName, groupColumn, special);
            }

            string groupInterval = data.GetFieldValue("time_interval") as string;

            if (string.IsNullOrEmpty(groupInterval))
            {
                // Without an interval, the column is cast to text, trimmed of '-', '{' and '}' at
                // both ends, and normalized to a lowercase UUID string; the doubled braces are
                // format escapes.
                return string.Format("LOWER(UUID(upper(TRIM(BOTH '-}}{{' FROM {0}.{1}::varchar))))", data.EntityName, groupColumn);
            }

            hasInterval = true;

            //Need to convert date to display value

            groupInterval = groupInterval.ToUpperInvariant();
            // YEAR groups by the extracted year, sets the display to the same expression, and
            // reads rows back as "yyyy".
            if (groupInterval.Equals("YEAR", StringComparison.Ordinal))
            {
                var sb = new StringBuilder();
                MacroExpander.AppendDisplayLink(sb, "EXTRACT(YEAR FROM {0}.{1})", data.EntityName, groupColumn);
                dateTimeFormat = "yyyy";

                return groupSpecialDisplay = sb.ToString();
            }

            if (groupInterval.Equals("MINUTE", StringComparison.Ordinal))
            {
                // The length is parsed with int.Parse, relying on Validate's checks; e.g. "30M"
                // becomes 1800 seconds and "2H" becomes 7200.
                string intervalLength = data.GetFieldValue("time_interval_length") as string;

                if (!string.IsNullOrEmpty(intervalLength))
                {
                    dateTimeFormat = "M/d/yyyy H:mm";

                    intervalLength = intervalLength.Replace(" ", "").ToUpperInvariant();
                    int length = int.Parse(intervalLength.Substring(0, intervalLength.Length - 1));

                    if (intervalLength.EndsWith("H", StringComparison.Ordinal))
                    {
                        return RetrieveStats.GetTimeGroupColumn(data.EntityName, groupColumn, length * 3600, timezoneDiff);
                    }

                    if (intervalLength.EndsWith("M", StringComparison.Ordinal))
                    {
                        return RetrieveStats.GetTimeGroupColumn(data.EntityName, groupColumn, length * 60, timezoneDiff);
                    }

                    if (intervalLength.EndsWith("S", StringComparison.Ordinal))
                    {
                        return RetrieveStats.GetTimeGroupColumn(data.EntityName, groupColumn, length, timezoneDiff);
                    }
                }

                // MINUTE without a length truncates to the minute.
                var minuteDisplay = new StringBuilder();
                MacroExpander.AppendDisplayLink(minuteDisplay, "date_trunc('minute', {0}.{1})", data.EntityName, groupColumn);

                return groupSpecialDisplay = minuteDisplay.ToString();
            }

            // Any other interval name goes into date_trunc uppercased, e.g. date_trunc('DAY',
            // orders.created).
            groupSpecialDisplay = string.Format(@"date_trunc('{2}', {0}.{1})", data.EntityName, groupColumn, groupInterval);

            return groupSpecialDisplay;

        }

        /// <summary>
        /// Fills the placeholders of the cached stats_time_group template; tzDiff gets the offset
        /// times 60, e.g. timezone_diff 120 arrives here as -120 and is written as -7200.
        /// </summary>
        private static string GetTimeGroupColumn(string entityName, string groupColumn, int secInterval, int timeZoneDiff)
        {
            StringBuilder sql = new StringBuilder(CommandScripts.LookupCachedValue("stats_time_group"));

            sql.Replace("{entity}", entityName);
            sql.Replace("{groupCol}", groupColumn);
            sql.Replace("{tzDiff}", (timeZoneDiff * 60).ToString());
            sql.Replace("{sec}", secInterval.ToString());

            return sql.ToString();
        }

    }

}
