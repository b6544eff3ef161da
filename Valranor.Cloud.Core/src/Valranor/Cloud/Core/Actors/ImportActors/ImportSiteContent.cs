using System;

using Valranor.Cloud.Core.Contracts;
using Valranor.Cloud.Core.Providers;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.ImportActors
{
    /// <summary>
    /// Imports Site Content from file
    /// </summary>
    internal class ImportSiteContent : IRecordProcessor, IRecordValidator
    {
        #region Public Methods

        /// <summary>
        /// Validates the input parameters for importing siteContent.
        /// </summary>
        /// <param name="data">
        /// Input data containing atleast entityname, recordid, sourcepath.
        /// </param>
        public Record Validate(Record data)
        {
            // The record must exist before content is extracted under its path.
            RelationRules.EnsureRecordExists(data.EntityName, data.GetRecordId());
            Byte[] source = PayloadCodec.ReadPayloadBytes(data);

            // Only null or empty payloads are rejected; the archive content is not inspected here.
            if (source == null || source.Length == 0)
                throw new ArgumentException(ResourceStrings.Resource_NotAZipArchive);
            // The quota is checked against the compressed byte count, before anything is
            // extracted.
            DomainKeyManager.EnsureQuotaAvailable(source.Length);

            // Validate source path
            String sourcePath = data.GetFieldValue(Attributes.filePath) as String;
            if (String.IsNullOrEmpty(sourcePath))
                throw new ArgumentException(ResourceStrings.Resource_SourcePathRequired);
            return data;
        }

        /// <summary>
        /// Executes the import for site content.
        /// </summary>
        /// <param name="data">Input data containing atleast entity name and recordid.</param>
        public object Perform(Record data)
        {
            Byte[] source = data.GetFieldValue(Attributes.data) as Byte[];
            String sourcePath = data.GetFieldValue(Attributes.filePath) as String;

            String path = FileFieldBinder.BuildFullPath(data.EntityName, data.GetRecordId());
            // CreateDirectory also creates any missing parent directories, so extraction always
            // has a target.
            if (!System.IO.Directory.Exists(path))
                System.IO.Directory.CreateDirectory(path);
            // The record's fields become whatever the extraction returns.
            data.Fields = RecordImporter.ExtractZipEntries(sourcePath, path, source);

            // Usage is recorded only after extraction has returned without an exception.
            DomainKeyManager.RecordUsage(path, 1);
            return data;
        }

        #endregion
    }
}
