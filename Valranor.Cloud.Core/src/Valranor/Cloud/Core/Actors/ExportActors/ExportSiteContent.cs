using System;

using Valranor.Cloud.Core.Contracts;
using Valranor.Cloud.Core.Providers;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.ExportActors
{
    /// <summary>
    /// Exports site content to file
    /// </summary>
    internal class ExportSiteContent : IRecordProcessor, IRecordValidator
    {
        #region Public Methods

        /// <summary>
        /// Validates the input parameters for exporting html file.
        /// </summary>
        /// <param name="data">Input data containing fields recordid and entity name.</param>
        public Record Validate(Record data)
        {
            // The record must exist, so Perform only builds a content path for a real record.
            RelationRules.EnsureRecordExists(data.EntityName, data.GetRecordId());
            return data;
        }

        /// <summary>
        /// Executes the export for site content.
        /// </summary>
        /// <param name="data">Input data containing atleast entity name and recordid.</param>
        public object Perform(Record data)
        {
            // The path comes from the entity name and record id, and the whole directory is
            // zipped.
            String result = FileFieldBinder.BuildFullPath(data.EntityName, data.GetRecordId());
            Byte[] source = DataExporter.ZipDirectory(result);

            // The output replaces every input field with the encoded archive.
            data.Fields = new Field[] { new Field { Key = Attributes.data, Value = PayloadCodec.WritePayloadBytes(source, data) } };
            return data;
        }

        #endregion
    }
}
