using Valranor.Cloud.Core.Security;
using Valranor.Cloud.Toolkit.Data;
using System;
using System.IO;

namespace Valranor.Cloud.Core.Actors.AttachmentActors
{
	/// <summary>
	/// Class DeleteAllAttachments
	/// Implements the <see cref="IRecordProcessor" />
	/// Implements the <see cref="IRecordValidator" />
	/// </summary>
	/// <seealso cref="IRecordProcessor" />
	/// <seealso cref="IRecordValidator" />
	internal class DeleteAllAttachments : IRecordProcessor, IRecordValidator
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

            if (!RecordQueries.CheckAccess(data.EntityName, id, PermissionConstant.DELETE,
                PermissionGranularity.Record))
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
            var attachmentFolderPath = FileFieldBinder.BuildFullPath(
                data.EntityName, data.GetRecordId());

            if (Directory.Exists(attachmentFolderPath))
            {
                DomainKeyManager.RecordUsage(attachmentFolderPath, -1);
                Directory.Delete(attachmentFolderPath, true);
            }

            return String.Empty;
        }
        #endregion
    }
}
