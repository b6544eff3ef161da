using Valranor.Cloud.Core.Security;
using Valranor.Cloud.Toolkit.Bundles.Attachment;
using Valranor.Cloud.Toolkit.Data;
using System;
using System.IO;

namespace Valranor.Cloud.Core.Actors.AttachmentActors
{
	/// <summary>
	/// Class DeleteAttachment
	/// Implements the <see cref="IRecordProcessor" />
	/// Implements the <see cref="IRecordValidator" />
	/// </summary>
	/// <seealso cref="IRecordProcessor" />
	/// <seealso cref="IRecordValidator" />
	internal class DeleteAttachment : IRecordProcessor, IRecordValidator
    {
        #region Interface Implementations
        /// <summary>
        /// Validates the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>Record.</returns>
        public Record Validate(Record data)
        {
            var id = data.GetRecordId();

            RelationRules.EnsureRecordExists(data.EntityName, id);

            // The record is replaced with one carrying the existing file, and Perform reads the
            // file path from its FK field.
            data = FileFieldBinder.AttachExistingFile(data, id);

            if (!RecordQueries.CheckAccess(data.EntityName, id,
                PermissionConstant.ATTACHMENT_DELETE, PermissionGranularity.Record))
            {
                throw new AccessViolationException(string.Format(Static.MsgNotPermission,
                    data.EntityName));
            }

            return data;
        }

        /// <summary>
        /// Performs the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>System.Object.</returns>
        public object Perform(Record data)
        {
            var filePath = data.GetFieldValue(AttachmentConstant.FK) as string;

            var fileInfo = new FileInfo(filePath);

            // The size is read before the file is removed, because usage is reduced by it. For
            // example, deleting a 2048-byte file lowers usage by 2048.
            var length = fileInfo.Length;

            fileInfo.Delete();

            DomainKeyManager.IncrementUsage(-length);
            
            return String.Empty;
        }
        #endregion
    }
}
