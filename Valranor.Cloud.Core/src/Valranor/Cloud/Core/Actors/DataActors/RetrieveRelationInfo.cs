/*
 * Returns relationship metadata whose shape depends on the prefix: N1_ and N21_ list relations for
 * an entity, and N12_ resolves one related entity. Validate accepts only these three prefixes,
 * ignoring case. It assigns the entity key only for N1_ and N21_, and those two branches read
 * "name". Perform returns a DataSheet with column names in schema[0], plus the entity's field
 * names in schema[1] for N1_ and N21_. An N12_ request that finds nothing gets a sheet whose
 * schema and data are both null.
 */
using System;
using System.Text;

using Valranor.Cloud.Toolkit;

namespace Valranor.Cloud.Core.Actors.DataActors {
    internal partial class RetrieveRelationInfo : IRecordProcessor, IRecordValidator {
        public Toolkit.Data.Record Validate(Toolkit.Data.Record data) {
            string prefix;
            // The prefix is read and checked for emptiness inside the condition. A missing or
            // empty prefix fails here.
            if (data.Fields == null || string.IsNullOrEmpty(prefix = data.GetFieldValue("prefix") as string))
                throw new ArgumentException(_errParamRecord);

            if (prefix.Equals("N1_", StringComparison.OrdinalIgnoreCase) ||
                prefix.Equals("N21_", StringComparison.OrdinalIgnoreCase))
                SqlQueryBuilder.AssignEntityKey(data);
            else if (!prefix.Equals("N12_", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(_errInvalidPrefix);

            return data;
        }

        public object Perform(Toolkit.Data.Record data) {
            // A direct cast is enough because Validate has already ensured a non-empty string.
            string prefix = (string)data.GetFieldValue("prefix");
            // schema[1] is filled only by the N1_ and N21_ branches. For N12_ it stays null.
            string[][] schema = new string[2][];
            string[][] data_1 = new string[1][];

            if (prefix.Equals("N1_", StringComparison.OrdinalIgnoreCase)) {
                string entityName = data.GetFieldValue("name") as string;
                schema[1] = SqlQueryBuilder.GetFieldNameList(entityName).ToArray();
                // The query is built from prefix, escaped entity filter, tail, the condition
                // shared with N21_, and the ordering.
                StringBuilder innerSql = new StringBuilder(_queryN1DataPrefix);
                innerSql.AppendFormat(_queryN1DataSuffix, EscapeSql(entityName));
                innerSql.Append(_queryN1DataTail);
                innerSql.Append(_queryCommonCondition);
                innerSql.Append(_queryN1DataOrder);

                schema[0] = new string[]{
                    "value", "table", "displayProperty", "forceEntity",
                    "primaryKeyProperty", "stateCodeProperty", "iconUrl", "icon", "pageType"
                };

                Toolkit.Data.DataSheet dataSheet = new Toolkit.Data.DataSheet();
                dataSheet.Schema = schema;
                dataSheet.Data = DataAccess.QueryStringRows(innerSql, "DataRows");
                return dataSheet;
            }

            if (prefix.Equals("N21_", StringComparison.OrdinalIgnoreCase)) {
                string entityName = data.GetFieldValue("name") as string;
                schema[1] = SqlQueryBuilder.GetFieldNameList(entityName).ToArray();
                // The query has two halves, joined by _queryN21DataUnion. Each half uses the same
                // join fragment and its own filter on the escaped entity name. The shared
                // condition and the cut tail close the query.
                StringBuilder innerSql = new StringBuilder(_queryN21DataHead);
                innerSql.Append(_queryN21DataBodyPrefix);
                innerSql.Append(_queryN21DataJoin);
                innerSql.Append(_queryN21DataBodySuffix);
                innerSql.AppendFormat(_queryN21DataFilter, EscapeSql(entityName));
                innerSql.Append(_queryN21DataUnion);
                innerSql.Append(_queryN21DataSecondHead);
                innerSql.Append(_queryN21DataSecondBody);
                innerSql.Append(_queryN21DataJoin);
                innerSql.Append(_queryN21DataSecondSuffix);
                innerSql.AppendFormat(_queryN21DataSecondFilter, EscapeSql(entityName));
                innerSql.Append(_queryN21DataTail);
                innerSql.Append(_queryCommonCondition);
                innerSql.Append(_queryN21DataCuttail);

                schema[0] = new string[]{
                    "value", "table", "displayProperty", "relationProperty",
                    "primaryKeyProperty", "stateCodeProperty", "inheritence", "icon", "iconUrl"
                };

                Toolkit.Data.DataSheet dataSheet = new Toolkit.Data.DataSheet();
                dataSheet.Schema = schema;
                dataSheet.Data = DataAccess.QueryStringRows(innerSql, "DataRows");
                return dataSheet;
            }

            if (prefix.Equals("N12_", StringComparison.OrdinalIgnoreCase)) {
                string parentEntity = data.GetFieldValue("parentEntity") as string;
                string relationId = data.GetFieldValue("relationId") as string;
                string[] fourTuple = null;
                // parentEntity takes precedence over relationId. If both are empty, fourTuple
                // stays null and the empty sheet below is returned.
                if (!string.IsNullOrEmpty(parentEntity))
                    fourTuple = GetRelatedEntity("ReferencingEntityName", parentEntity);
                else if (!string.IsNullOrEmpty(relationId))
                    fourTuple = GetRelatedEntity("RelationshipId", relationId);

                if (fourTuple != null) {
                    // The six names line up with the six slots filled by GetRelatedEntity.
                    schema[0] = new string[]{
                        "table","displayProperty","relationProperty","primaryKeyProperty","stateCodeProperty","forceEntity",
                    };
                    data_1[0] = fourTuple;

                    Toolkit.Data.DataSheet dataSheet = new Toolkit.Data.DataSheet();
                    dataSheet.Schema = schema;
                    dataSheet.Data = data_1;
                    return dataSheet;
                }
            }

            Toolkit.Data.DataSheet resultSheet = new Toolkit.Data.DataSheet();
            resultSheet.Schema = null;
            resultSheet.Data = null;
            return resultSheet;
        }

        /// <summary>
        /// Looks up a related entity by column name and value. The cache key includes the column
        /// name, so lookups by parent entity and by relation id are cached apart. On a miss, it
        /// copies the row's fields as strings into a six-slot array and caches it. If no row is
        /// found, it returns null and caches nothing, so the next call queries again. On a hit or a
        /// miss, slots 4 and 5 are then set from the key info of the entity named in slot 3.
        /// </summary>
        private static string[] GetRelatedEntity(string columnName, string relationId) {
            string cacheKey = _queryN12RelationPrefix + columnName + _queryN12RelationInfix + relationId;
            object fourTuple;
            string[] eightTuble;
            if (NamedCache.Current.TryGetItem(cacheKey, out fourTuple)) {
                eightTuble = fourTuple as string[];
            } else {
                StringBuilder innerSql = new StringBuilder(_queryN12Relation);
                // columnName goes into the query unescaped. The callers here pass only the two
                // fixed column names.
                innerSql.AppendFormat(_queryN12RelationFilter, columnName, EscapeSql(relationId));

                Toolkit.Data.Record dataRow = DataAccess.QuerySingleRecord(innerSql, "DataRows");
                if (dataRow == null)
                    return null;

                eightTuble = new string[6];
                for (int i = 0; i < dataRow.Fields.Length; i++) {
                    eightTuble[i] = dataRow.Fields[i].Value as string;
                }

                NamedCache.Current[cacheKey] = eightTuble;
            }

            string[] fourTupleOld = SqlQueryBuilder.GetEntityKeyInfo(eightTuble[3]);
            eightTuble[4] = fourTupleOld[0];
            eightTuble[5] = fourTupleOld[1];

            return eightTuble;
        }

        private static string EscapeSql(string value) {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
