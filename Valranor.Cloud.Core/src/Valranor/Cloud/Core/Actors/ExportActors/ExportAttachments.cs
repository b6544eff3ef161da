using System;
using System.Collections.Generic;

using Valranor.Cloud.Core.Contracts;
using Valranor.Cloud.Core.Providers;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Query;

namespace Valranor.Cloud.Core.Actors.ExportActors
{
    /// <summary>
    /// Exports Attachments to file
    /// </summary>
    internal class ExportAttachments : IRecordProcessor, IRecordValidator
    {
        #region Public Methods

        /// <summary>
        /// Validates the input parameters for exporting attachments.
        /// </summary>
        /// <param name="data">
        /// Input data.
        /// </param>
        public Record Validate(Record data)
        {
            // Called for its effect on the entity name; the returned key is not kept.
            SqlQueryBuilder.LookupFieldKey(data.EntityName);

            // A null field list becomes an empty array, so the record always leaves validation
            // with non-null Fields.
            if (data.Fields == null)
                data.Fields = new Field[] { };
            else
            {
                // Verify filter
                String filterXml;
                // Join fields are merged only when the filter field holds a non-empty string; any
                // other value leaves the fields unchanged.
                if (!String.IsNullOrEmpty(filterXml = data.GetFieldValue(Attributes.filter) as String))
                    data.Fields = SqlQueryBuilder.ApplyJoinFilterFields(new List<Field>(data.Fields), filterXml).ToArray();
            }
            return data;
        }

        /// <summary>
        /// Executes the export for attachments.
        /// </summary>
        /// <param name="data">Input data containing atleast entity to export for.</param>
        public object Perform(Record data)
        {
            // The filter field is read as a Filter here but as a String in Validate; whichever
            // type is not stored yields null.
            Filter filter = data.GetFieldValue(Attributes.filter) as Filter;
            Byte[] attachmentsCompressedData = DataExporter.ZipRecordFiles(data.EntityName, filter);
            // All input fields are replaced by one data field holding the encoded archive.
            data.Fields = new Field[] { new Field { Key = Attributes.data, Value = PayloadCodec.WritePayloadBytes(attachmentsCompressedData, data) } };
            return data;
        }

        #endregion
    }
}
