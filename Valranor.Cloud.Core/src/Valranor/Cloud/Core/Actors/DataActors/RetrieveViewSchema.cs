/*
 * Builds a seven-row schema that describes a view: template rows from
 * SqlQueryBuilder.GetQueryInfo, field names, distinct names, script URLs and the view's scripts.
 * The scripts come from view_script, which is queried three times through one shared SQL builder
 * whose script_stage value is swapped in place. GetScript collects URLs across all three calls,
 * and no data rows are returned.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.DataActors
{
    class RetrieveViewSchema : IRecordProcessor, IRecordValidator
    {
        public Record Validate(Record data)
        {

            if (data.Fields == null || data.GetFieldValue("entityName") == null)
                throw new ArgumentException("entityName can NOT be null.");

            SqlQueryBuilder.AssignEntityKey(data);

            return data;
        }

        public object Perform(Record data)
        {
            var input = new QueryBuilderState();
            input.FromClause = data.EntityName;
            input.SelectClause = data.GetFieldValue("entityName") as string;
            input.OrderClause = data.GetFieldValue("entityNameOrId") as string;
            input.WhereClause = data.GetFieldValue("viewName") as string;

            // Without viewName the view defaults to "<entity>_list".
            if (string.IsNullOrEmpty(input.WhereClause))
            {
                input.WhereClause = input.FromClause + "_list";
            }

            ReportTemplate template = SqlQueryBuilder.GetQueryInfo(input);

            // Falls back to the first cell of the first template row; at least three template rows
            // are read below.
            if (string.IsNullOrEmpty(template.Description))
            {
                template.Description = template.Rows[0][0];
            }

            List<string> fieldNames = SqlQueryBuilder.GetFieldNameList(input.SelectClause);
            // Template metadata values follow the field names in this fixed order.
            fieldNames.AddRange(new string[] { template.Notes, template.Status, template.Owner, template.CreatedBy, template.Description, template.Category });

            List<string> distinctNames = RecordQueries.GetDistinctNames(input.SelectClause, ",");

            string[][] schema = new string[7][];
            schema[0] = template.Rows[0];
            schema[1] = template.Rows[1];
            schema[2] = template.Rows[2];
            schema[3] = fieldNames.ToArray();
            schema[4] = distinctNames.ToArray();

            var scriptUrls = new List<string>();

            StringBuilder sql = new StringBuilder("SELECT script_content, script_url FROM view_script WHERE ");
            // Single quotes are doubled so the values stay inside their SQL string literals.
            sql.AppendFormat("entity_name = '{0}'", (input.SelectClause ?? string.Empty).Replace("'", "''"));

            // OrderClause may be null here. Any value not listed is treated as a custom view
            // name.
            if (string.Equals(input.OrderClause, "MAIN, VIEW_LIST", StringComparison.OrdinalIgnoreCase))
            {
                sql.Append(" AND view_type = 'MAIN'");
            }
            else if (string.Equals(input.OrderClause, "LIST", StringComparison.OrdinalIgnoreCase))
            {
                sql.Append(" AND view_type = 'LIST'");
            }
            else if (string.Equals(input.OrderClause, "FORM", StringComparison.OrdinalIgnoreCase))
            {
                sql.Append(" AND view_type = 'FORM'");
            }
            else if (string.Equals(input.OrderClause, "DASHBOARD", StringComparison.OrdinalIgnoreCase))
            {
                sql.Append(" AND view_type = 'DASHBOARD'");
            }
            else
            {
                // Custom views also match on view_name and view_entity.
                sql.Append(" AND view_type = 'CUSTOM'");
                sql.AppendFormat(" AND view_name = '{0}' AND view_entity = '{1}'", (input.OrderClause ?? string.Empty).Replace("'", "''"), (input.SelectClause ?? string.Empty).Replace("'", "''"));
            }

            sql.Append(" AND script_stage = '");

            // Marks the end of "script_stage = '" so each stage value and its closing quote can be
            // removed and the next appended at the same place.
            int position = sql.Length;

            sql.Append("BEFORE'");
            StringBuilder beforeScript = GetScript(sql, scriptUrls);
            sql.Remove(position, "BEFORE'".Length);

            sql.Append("AFTER'");
            StringBuilder afterScript = GetScript(sql, scriptUrls);
            sql.Remove(position, "AFTER'".Length);

            sql.Append("READY'");
            StringBuilder readyScript = GetScript(sql, scriptUrls);

            schema[5] = scriptUrls.ToArray();
            // Scripts are stored in before, ready, after order, which differs from the order they
            // were queried.
            schema[6] = new string[] { beforeScript.ToString(), readyScript.ToString(), afterScript.ToString() };

            DataSheet ds = new DataSheet();
            ds.Schema = schema;
            ds.Data = null;

            return ds;

        }

        /// <summary>
        /// Runs the query and appends each script_content value followed by a newline. It adds each
        /// non-empty script_url not already collected, so URLs keep their first-seen order across
        /// the three stages.
        /// </summary>
        private static StringBuilder GetScript(StringBuilder sql, ICollection<string> scriptUrls)
        {
            StringBuilder script = new StringBuilder();

            Record[] records = DataAccess.QueryRecords(sql, "M/d/yyyy");

            foreach (Record record in records)
            {
                script.Append(record.Fields[0].Value);
                script.Append("\n");

                string url = record.Fields[1].Value as string;

                if (!string.IsNullOrEmpty(url) && !scriptUrls.Contains(url))
                {
                    scriptUrls.Add(url);
                }
            }

            return script;
        }


    }

}
