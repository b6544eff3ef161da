/*
 * Imports CSV or spreadsheet data into an entity. Validate runs before Perform and checks the
 * payload, the entity, an optional target record and the import mode. If no mode is given,
 * Validate sets overridemode to adddata but leaves importmode empty. Perform hands the entity, the
 * raw importmode value, the fileName field (used as the key field) and the bytes to
 * RecordImporter. It converts the bytes first when the import format is csv.
 */
using System;
using System.Text;

using Valranor.Cloud.Core.Contracts;
using Valranor.Cloud.Core.Providers;
using Valranor.Cloud.IO;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.ImportActors
{
    /// <summary>
    /// Imports Data from file
    /// </summary>
    internal class ImportData : IRecordProcessor, IRecordValidator
    {
        #region Public Methods

        /// <summary>
        /// Validates the input parameters for importing data.
        /// </summary>
        /// <param name="data">
        /// Input data containing atleast entityname and data.
        /// </param>
        public Record Validate(Record data)
        {
            // A missing or zero-length payload is rejected before any database lookup runs.
            Byte[] source = PayloadCodec.ReadPayloadBytes(data);
            if (source == null || source.Length == 0)
                throw new ArgumentException(ResourceStrings.Resource_NotAZipArchive);

            SqlQueryBuilder.LookupFieldKey(data.EntityName);

            // Verify data
            String recordId = data.GetFieldValue(Attributes.recordid) as String;
            // The record id is optional, but when it is given it must match at least one row, or
            // validation fails.
            if (!String.IsNullOrEmpty(recordId))
            {
                // Verify count
                StringBuilder sql = new StringBuilder(SqlCommands.SelectCountByRecord);
                // The record id's entity separator is replaced with the SQL separator, and the id
                // is formatted in together with the entity name.
                sql.AppendFormat(Attributes.entityname, recordId.Replace(Consts.entity_separator, Consts.sql_separator), data.EntityName);
                Int32 count = DataAccess.ExecuteScalarInt(sql);
                if (count < 1)
                    throw new ArgumentException(ResourceStrings.Resource_ImportRecordInvalid);
            }

            // Fetch import mode
            String mode = data.GetFieldValue(Attributes.importmode) as String;
            // Validation returns early here, so the mode checks below never run for an empty mode.
            if (String.IsNullOrEmpty(mode))
            {
                // Set to default import mode
                data.SetFieldValue(Attributes.overridemode, Attributes.adddata, true);
                return data;
            }

            // Only this local copy is upper-cased; the record keeps the caller's casing, and
            // Perform reads that original value.
            mode = mode.ToUpperInvariant();
            // The mode must equal one of six constants exactly after upper-casing; any other value
            // throws.
            if (!Consts.import_add.Equals(mode, StringComparison.Ordinal) && !Consts.merge_template.Equals(mode, StringComparison.Ordinal) && !Consts.synchronize_entity.Equals(mode, StringComparison.Ordinal)
                && !Consts.update_description.Equals(mode, StringComparison.Ordinal) && !Consts.update_metadata.Equals(mode, StringComparison.Ordinal) && !Consts.synchronize_options.Equals(mode, StringComparison.Ordinal))
                throw new ArgumentException(ResourceStrings.Resource_ImportDataModeInvalid);
            return data;
        }

        /// <summary>
        /// Executes the import for data.
        /// </summary>
        /// <param name="data">
        /// Input data containing atleast entityname and data.
        /// </param>
        public object Perform(Record data)
        {
            String importMode = data.GetFieldValue(Attributes.importmode) as String;
            String keyField = data.GetFieldValue(Attributes.fileName) as String;
            // Perform reads the data field directly as a byte array, unlike Validate, which
            // decodes it through PayloadCodec.
            Byte[] source = data.GetFieldValue(Attributes.data) as Byte[];

            // The format comparison ignores case, so CSV and csv both trigger ConvertToCsvData.
            if (Attributes.csv.Equals(data.GetFieldValue(Attributes.import_format) as String, StringComparison.OrdinalIgnoreCase))
                source = ConvertSheet.ConvertToCsvData(source);
            return RecordImporter.ImportCsvRecord(data.EntityName, importMode, keyField, source);
        }

        #endregion
    }
}
