/*
 * Loads one record by building a single SELECT statement and running it through
 * DataAccess.QuerySingleRecord. Validate prepares the record first, and Perform turns it into SQL
 * in BuildSelectCommand. The filter uses the record id when one is present and the unique id
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Query;

namespace Valranor.Cloud.Core.Actors.RecordActors
{
    internal class RetrieveRecord : IRecordProcessor, IRecordValidator
    {
        /// <summary>
        /// Order matters: the key is assigned on the incoming record before values are resolved,
        /// and the record returned by ResolveRecordValue, not the input, is what comes back.
        /// </summary>
        public Record Validate(Record data)
        {
            SqlQueryBuilder.AssignEntityKey(data);
            return MacroExpander.ResolveRecordValue(data);
        }

        public object Perform(Record data)
        {
            var sbSelect = BuildSelectCommand(data);
            return DataAccess.QuerySingleRecord(sbSelect, data.EntityName);
        }

        private static StringBuilder BuildSelectCommand(Record data)
        {
            var tableKey = data.GetFieldValue(Field.TableKey) as string;
            var condition = new Condition
                                   {
                                       Operator = ConditionOperator.Equal
                                   };
            var recordId = data.GetRecordId();


            // A record id takes priority, and the filter becomes <entity>Id = id. Without one, the
            // unique id is matched against the hash key column; having neither raises
            // ArgumentException.
            if (!string.IsNullOrEmpty(recordId))
            {
                condition.FieldName = data.EntityName + Field.Id;
                condition.Values = new object[] { recordId };
            }
            else
            {
                var uniqueId = data.GetFieldValue(Field.UniqueId) as string;
                if (string.IsNullOrEmpty(uniqueId))
                    throw new ArgumentException(string.Concat(Resource.NotRepresentedSufficiently, data.EntityName, " table."));

                condition.FieldName = Field.HashKey;
                condition.Values = new object[] { uniqueId };
            }

            var query = new QueryBuilderState
                            {
                                FromClause = data.EntityName,
                                SelectClause = data.GetFieldValue(Field.ColumnList) as string
                            };
            query.Filter = new Filter { Conditions = new[] { condition } };
            // Joins are added for every entity except the Tables and Columns entities, compared
            // case-insensitively. AttachJoins can hand back a different record, and all later
            // steps use that one.
            if (!data.EntityName.Equals(Field.Tables, StringComparison.OrdinalIgnoreCase) &&
                !data.EntityName.Equals(Field.Columns, StringComparison.OrdinalIgnoreCase))
            {
                data = RecordQueries.AttachJoins(query, data);
            }

            var tableAlias = Convert.ToString(data.GetFieldValue(Field.TableAlias));
            int iTableAlias = 0;
            // Only an integer alias is stored, and it is negated: "3" becomes "-3" in ThreadScope.
            // Empty or non-numeric text leaves that slot untouched.
            if (!string.IsNullOrEmpty(tableAlias) && int.TryParse(tableAlias, out iTableAlias))
                ThreadScope.Items[DBHandler.Setup.TableAlias] = Convert.ToString(iTableAlias * -1);

            tableKey = RecordQueries.HighlightTerms(query, tableKey);
            query.SqlBuilder = SqlQueryBuilder.BuildRecordQuery(data);
            IDictionary<string, string> mappedValuesHolder;
            // ExpandTemplate must run before the filter clause is built, because the value map it
            // outputs is what BuildFilterClause receives.
            tableKey = MacroExpander.ExpandTemplate(data.EntityName, tableKey, out mappedValuesHolder);
            var whereClause = SqlQueryBuilder.BuildFilterClause(SqlQueryBuilder.QuoteIdentifierWithDot(query.FromClause), query.Filter, mappedValuesHolder);

            // The result has the shape " SELECT <columns> FROM <joined source> WHERE <filter>"
            // followed by Setting.SelectSuffix.
            var sbSelect = new StringBuilder();
            sbSelect.Append(" SELECT ");
            sbSelect.Append(tableKey);
            sbSelect.Append(" FROM ");
            sbSelect.Append(query.SqlBuilder);
            sbSelect.Append(" WHERE ");
            sbSelect.Append(whereClause);
            sbSelect.Append(Setting.SelectSuffix);

            return sbSelect;
        }
    }
}
