using System;

using Valranor.Cloud.Core.Contracts;
using Valranor.Cloud.Core.Providers;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.ImportActors
{
    /// <summary>
    /// Imports Solution from file
    /// </summary>
    internal class ImportSolution : IRecordProcessor, IRecordValidator
    {
        #region Public Methods

        /// <summary>
        /// Validates the input parameters for importing data.
        /// </summary>
        /// <param name="data">
        /// Input data containing atleast data.
        /// </param>
        public Record Validate(Record data)
        {
            // Validation only requires a non-empty payload.
            Byte[] source = PayloadCodec.ReadPayloadBytes(data);

            if (source == null || source.Length == 0)
                throw new ArgumentException(ResourceStrings.Resource_NotAZipArchive);
            return data;
        }

        /// <summary>
        /// Executes the import for data.
        /// </summary>
        /// <param name="data">
        /// Input data containing atleast data.
        /// </param>
        public object Perform(Record data)
        {
            Byte[] source = data.GetFieldValue(Attributes.data) as Byte[];
            String directory = data.GetFieldValue(Attributes.directory) as String;
            // run is true only when a directory is given and its URI is a configured host; new Uri
            // throws on a malformed or relative string.
            Boolean run = !String.IsNullOrEmpty(directory) ? PayloadCodec.IsConfiguredHost(new Uri(directory)) : false;

            // Returns the import result, not the record.
            return RecordImporter.ImportZipArchive(source, run);
        }

        #endregion
    }
}
