/*
 * Requires entityNameOrId, then copies record fields into a QueryBuilderState and passes it to
 * SqlQueryBuilder.LoadDataSheet. Several fields go into state slots whose names differ from the
 * field names, so read the assignments as they stand rather than by slot name. A parsed
 * timezone_diff is stored negated in ThreadScope.Items before the record query is built.
 */
using System;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Query;

namespace Valranor.Cloud.Core.Actors.DataActors
{
    class RetrieveViewData : IRecordProcessor, IRecordValidator
    {
        public Record Validate(Record data)
        {

            if (data.Fields == null || data.GetFieldValue("entityNameOrId") == null)
                throw new ArgumentException("entityNameOrId can NOT be null.");

            SqlQueryBuilder.UpsertKeyField(data);
            return data;
        }

        public object Perform(Record data)
        {
            var input = new QueryBuilderState();
            input.FromClause = data.EntityName;
            input.SelectClause = data.GetFieldValue("columns") as string;
            input.Filter = data.GetFieldValue("filter") as Filter;

            data = RecordQueries.AttachJoins(input, data);

            input.OrderClause = data.GetFieldValue("entityNameOrId") as string;
            input.GroupClause = data.GetFieldValue("order_by") as string;
            // Convert.ToString turns a missing value into an empty string, unlike the as-string
            // casts, which yield null.
            input.HavingClause = Convert.ToString(data.GetFieldValue("show_column"));
            input.LimitClause = Convert.ToString(data.GetFieldValue("$limit"));
            input.OffsetClause = data.GetFieldValue("$pagination") as string;

            string timezoneText = Convert.ToString(data.GetFieldValue("timezone_diff"));
            int timezoneDiff = 0;

            // Text that does not parse is ignored and nothing is stored.
            if (!string.IsNullOrEmpty(timezoneText) && int.TryParse(timezoneText, out timezoneDiff))
            {
                ThreadScope.Items["timezone_diff"] = Convert.ToString(timezoneDiff * -1);
            }

            input.SqlBuilder = SqlQueryBuilder.BuildRecordQuery(data);

            //Change to defaultform if no form defined
            input.WhereClause = data.GetFieldValue("viewname") as string;

            // Without viewname the view defaults to "<entity>/defaultform".
            if (string.IsNullOrEmpty(input.WhereClause))
            {
                input.WhereClause = input.FromClause + "/defaultform";
            }

            return SqlQueryBuilder.LoadDataSheet(input);

        }


    }

}
