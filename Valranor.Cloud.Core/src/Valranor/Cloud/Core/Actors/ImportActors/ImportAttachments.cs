using System;

using Valranor.Cloud.Core.Contracts;
using Valranor.Cloud.Core.Providers;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.ImportActors
{
    /// <summary>
    /// Imports Attachments from file
    /// </summary>
    internal class ImportAttachments : IRecordProcessor, IRecordValidator
    {
        #region Public Methods

        /// <summary>
        /// Validates the input parameters for importing attachments.
        /// </summary>
        /// <param name="data">Input data containing atleast entity to import for and data as compressed bytes.</param>
        public Record Validate(Record data)
        {
            SqlQueryBuilder.LookupFieldKey(data.EntityName);
            Byte[] source = PayloadCodec.ReadPayloadBytes(data);

            if (source == null || source.Length == 0)
                throw new ArgumentException(ResourceStrings.Resource_NotAZipArchive);
            DomainKeyManager.EnsureQuotaAvailable(source.Length);
            return data;
        }

        /// <summary>
        /// Executes the import for attachments.
        /// </summary>
        /// <param name="data">Input data containing atleast entity to import for and data as compressed bytes.</param>
        public object Perform(Record data)
        {
            Byte[] source = PayloadCodec.ReadPayloadBytes(data);
            return RecordImporter.ImportZipRecord(data.EntityName, source);
        }

        #endregion
    }
}
