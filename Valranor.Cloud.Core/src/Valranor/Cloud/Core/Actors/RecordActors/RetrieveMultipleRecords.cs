/*
 * Validates and runs a multi-record retrieval: Validate upserts a key field and resolves macro
 * values, and Perform builds SQL text with BuildSelectCommand and hands it, with the entity name,
 * to DataAccess.QueryRecords. BuildSelectCommand gathers the from name, select alias and filter
 * into a QueryBuilderState, attaches joins and stores any page number in the thread-scoped item
 * store. When an ordering and both cache settings are present it tries a paged query first;
 * otherwise, or if that yields null, it assembles the select, where, filter and order-by pieces
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

using Valranor.Cloud.Core.Contracts;
using Valranor.Cloud.Core.Providers;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Query;

namespace Valranor.Cloud.Core.Actors.RecordActors
{
    /// <summary>
    /// Retrieves Records
    /// </summary>
    internal class RetrieveMultipleRecords : IRecordProcessor, IRecordValidator
    {
        #region Public Methods

        /// <summary>
        ///     Validates the input parameters for retrieving multiple records.
        /// </summary>
        /// <param name="data">Input data containing the entity name.</param>
        public Record Validate(Record data)
        {
            SqlQueryBuilder.UpsertKeyField(data);
            // Validate returns whatever ResolveRecordValue returns, so callers should use the
            // returned record rather than the one passed in.
            return MacroExpander.ResolveRecordValue(data);
        }

        /// <summary>
        /// Executes the record retrieval for multiple records.
        /// </summary>
        /// <param name="data">Input data containing atleast entity name.</param>
        public object Perform(Record data)
        {
            StringBuilder sql = BuildSelectCommand(data);
            Object outData = DataAccess.QueryRecords(sql, data.EntityName);
            return outData;
        }

        /// <summary>
        /// The data parameter is reassigned to the record returned by AttachJoins, so every later
        /// field read sees that record.
        /// </summary>
        public static StringBuilder BuildSelectCommand(Record data)
        {
            String entityName = data.GetFieldValue(Field.TableKey) as String;

            QueryBuilderState queryData = new QueryBuilderState
            {
                FromClause = data.EntityName,
                SelectClause = data.GetFieldValue(Attributes.entityalias) as String,
                Filter = data.GetFieldValue(Attributes.filter) as Filter
            };
            data = RecordQueries.AttachJoins(queryData, data);

            // Setup Page information:
            String pageNumberValue = Convert.ToString(data.GetFieldValue(Attributes.pagenumber));
            Int32 pageNumber = 0;
            // A parsable page number is stored negated as a string, so "3" becomes "-3"; an empty
            // or non-numeric value stores nothing.
            if (!String.IsNullOrEmpty(pageNumberValue) && Int32.TryParse(pageNumberValue, out pageNumber))
                ThreadScope.Items[Attributes.pagenumber] = Convert.ToString(pageNumber * -1);
            entityName = RecordQueries.HighlightTerms(queryData, entityName);

            // entityName starts as the table key value and is rewritten twice; aliasColumns from
            // this expansion feeds both the paged query and the filter builder.
            entityName = MacroExpander.ExpandTemplate(data.EntityName, entityName, out IDictionary<String, String> aliasColumns);
            // The orderby field goes into GroupClause, which later becomes the ORDER BY list.
            queryData.GroupClause = data.GetFieldValue(Attributes.orderby) as String;
            queryData.SqlBuilder = SqlQueryBuilder.BuildRecordQuery(data);

            if (!String.IsNullOrEmpty(queryData.GroupClause))
            {
                queryData.GroupClause = SqlQueryBuilder.NormalizeColumnList(queryData.GroupClause);
                // HavingClause and LimitClause here carry the cache page size and cache order
                // direction.
                queryData.HavingClause = Convert.ToString(data.GetFieldValue(Attributes.cachepagesize));
                queryData.LimitClause = Convert.ToString(data.GetFieldValue(Attributes.cacheorderdirection));

                // The paged path runs only when the ordering and both cache values are non-empty;
                // a null result falls through to the plain query.
                if (!String.IsNullOrEmpty(queryData.HavingClause) && !String.IsNullOrEmpty(queryData.LimitClause))
                {
                    StringBuilder sqlCache = SqlQueryBuilder.BuildPagedQuery(queryData, entityName, aliasColumns, out Int32 count);
                    if (sqlCache != null)
                        return sqlCache;
                }
            }

            StringBuilder sqlSet = new StringBuilder();
            sqlSet.Append(SqlCommands.SelectWhere);
            sqlSet.Append(entityName);
            sqlSet.Append(SqlCommands.WhereClause);
            sqlSet.Append(queryData.SqlBuilder);

            if (queryData.Filter != null)
            {
                // A null filter result throws ArgumentException rather than running the query
                // unfiltered.
                StringBuilder sqlFilter = SqlQueryBuilder.BuildFilterClause(SqlQueryBuilder.QuoteIdentifierWithDot(queryData.FromClause), queryData.Filter, aliasColumns);
                if (sqlFilter == null)
                    throw new ArgumentException(ResourceStrings.Resource_FilterQueryInvalid);
                sqlSet.Append(SqlCommands.AndClause);
                sqlSet.Append(sqlFilter);
            }

            if (!String.IsNullOrEmpty(queryData.GroupClause))
            {
                sqlSet.Append(SqlCommands.OrderByClause);
                sqlSet.Append(queryData.GroupClause);
            }
            // The closing fragment is appended on every plain-query path.
            sqlSet.Append(SqlCommands.SelectGroupEnd);
            return sqlSet;
        }
        #endregion
    }
}
