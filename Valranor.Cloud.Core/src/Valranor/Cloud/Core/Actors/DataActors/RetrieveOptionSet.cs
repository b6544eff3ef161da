/*
 * Returns an option set's values as text/value rows, with their order chosen by GetOrderBy.
 * Validate only requires an "id" field, which Perform then uses as the option set key.
 */
using System;
using System.Text;

namespace Valranor.Cloud.Core.Actors.DataActors {
    internal partial class RetrieveOptionSet : IRecordProcessor, IRecordValidator {
        public Toolkit.Data.Record Validate(Toolkit.Data.Record data) {
            if (data.Fields == null || data.GetFieldValue("id") == null)
                throw new ArgumentException(_errParamRecord);

            return data;
        }

        public object Perform(Toolkit.Data.Record data) {
            string optionSetId = data.GetFieldValue("id") as string;
            string orderBy = GetOrderBy(optionSetId);

            StringBuilder innerSql = new StringBuilder(_queryOptionSetValuesPrefix);
            innerSql.AppendFormat(_queryOptionSetValuesSuffix, EscapeSql(optionSetId), orderBy);

            Toolkit.Data.DataSheet dataSheet = new Toolkit.Data.DataSheet();
            dataSheet.Schema = new string[][] { new string[] { "text", "value" } };
            dataSheet.Data = DataAccess.QueryStringRows(innerSql, "DataRows");
            return dataSheet;
        }

        /// <summary>
        /// A missing row (null), DBNull or a false IsUserDefined value orders by OptionSetValueId.
        /// A user-defined set with no cached site language orders by [Value]. Otherwise the
        /// language code is prefixed to Label: "en" gives " ORDER BY enLabel ASC ".
        /// </summary>
        private static string GetOrderBy(string optionSetId) {
            StringBuilder sql = new StringBuilder("SELECT IsUserDefined FROM OptionSet ");
            sql.AppendFormat("WHERE OptionSetId = '{0}'", EscapeSql(optionSetId));

            object orderByObject = DataAccess.ExecuteScalar(sql);
            if (orderByObject == DBNull.Value || !Convert.ToBoolean(orderByObject))
                return " ORDER BY OptionSetValueId ASC ";

            string shortLang = CommandScripts.LookupCachedValue(_siteLangKey);
            if (string.IsNullOrEmpty(shortLang))
                return " ORDER BY [Value] ASC ";

            return " ORDER BY " + shortLang + "Label ASC ";
        }

        private static string EscapeSql(string value) {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
