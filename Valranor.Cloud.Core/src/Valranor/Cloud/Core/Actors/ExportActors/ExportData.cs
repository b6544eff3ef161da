/*
 * Builds a distinct, ordered query over an entity and renders its rows as CSV bytes. Unless CSV is
 * requested, those bytes are converted to Excel. Validate lets SqlQueryBuilder adjust the key
 * field first. Perform then fills a QueryBuilderState from the record's fields and joins and
 * builds the SQL from the record after the joins are attached. The record's fields are replaced by
 * a single data field that holds the encoded file bytes.
 */
using System;
using System.Data;
using System.Dynamic;

using Valranor.Cloud.Core.Providers;
using Valranor.Cloud.Core.Contracts;
using Valranor.Cloud.IO;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Query;

namespace Valranor.Cloud.Core.Actors.ExportActors
{
    /// <summary>
    /// Exports Data to file
    /// </summary>
    internal class ExportData : IRecordProcessor, IRecordValidator
    {
        #region Public Methods

        /// <summary>
        /// Validates the input parameters for exporting data.
        /// </summary>
        /// <param name="data">Input data containing entity to export data.</param>
        public Record Validate(Record data)
        {
            SqlQueryBuilder.UpsertKeyField(data);
            return data;
        }

        /// <summary>
        /// Executes the export for data.
        /// </summary>
        /// <param name="data">Input data containing atleast entity to export for.</param>
        public object Perform(Record data)
        {
            QueryBuilderState converter = new QueryBuilderState
            {
                FromClause = data.EntityName,
                SelectClause = data.GetFieldValue(Attributes.recordid) as String,
                Filter = data.GetFieldValue(Attributes.filter) as Filter
            };

            // AttachJoins may return a different record, so data is reassigned before any later
            // field is read from it.
            data = RecordQueries.AttachJoins(converter, data);
            converter.IsDistinct = true;
            // With no orderby field the rows are sorted by modifiedon.
            converter.OrderClause = data.GetFieldValue(Attributes.orderby) as String ?? SqlObjects.modifiedon;
            
            // Setup fields
            converter.SqlBuilder = SqlQueryBuilder.BuildRecordQuery(data);
            // WhereClause carries the output file name here, not a SQL filter; the filter travels
            // in Filter.
            converter.WhereClause = data.GetFieldValue(Attributes.fileName) as String;

            // With no file name, the entity name plus the export extension is used.
            if (String.IsNullOrEmpty(converter.WhereClause))
                converter.WhereClause = converter.FromClause + Consts.export_fileextension;

            Byte[] convertedBytes = DataExporter.ExportCsv(converter);

            // Any value other than csv, in any casing, including a missing format, produces Excel
            // output.
            if (!Attributes.csv.Equals(data.GetFieldValue(Attributes.export_format) as String, StringComparison.OrdinalIgnoreCase))
                convertedBytes = ConvertSheet.ConvertToExcelData(convertedBytes);
            // Replacing Fields drops every input field, so the caller gets back only the encoded
            // payload.
            data.Fields = new Field[] {
                new Field {
                    Key = Attributes.data,
                    Value = PayloadCodec.WritePayloadBytes(convertedBytes, data)
                }
            };
            return data;
        }

        #endregion
    }
}
